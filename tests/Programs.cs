using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Tests
{
    // Starts the programs and stand-ins that are built beside the tests.
    static class Programs
    {
        public static Process Start(string name, Dictionary<string, string> environment, params string[] arguments)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, name + ".dll"));
            foreach (var argument in arguments)
            {
                start.ArgumentList.Add(argument);
            }
            foreach (var pair in environment ?? new Dictionary<string, string>())
            {
                start.Environment[pair.Key] = pair.Value;
            }
            return Process.Start(start);
        }

        // Runs a program to its end and gives its exit code and output.
        public static (int, string) Run(string name, Dictionary<string, string> environment, params string[] arguments)
        {
            using (var process = Start(name, environment, arguments))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        // A loopback port that nothing listens on.
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
