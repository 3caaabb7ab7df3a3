// Stand-in for a VibeMan device on a serial port: it serves a Unix domain socket, the port that
// stubs/System.IO.Ports opens. Mode b1 streams comma-separated readings, mode b2 answers
// "areyouvibeman", any other mode never answers.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace VibeManDevice
{
    class Program
    {
        const string Version = "0.3";

        static void Main(string[] args)
        {
            string path = args[0];
            string mode = args[1];
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.Delete(path);
            var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(path));
            listener.Listen(1);
            Console.WriteLine("Serving " + path + " as " + mode);
            var random = new Random();
            while (true)
            {
                using (var stream = new NetworkStream(listener.Accept(), true))
                using (var reader = new StreamReader(stream))
                using (var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" })
                {
                    try
                    {
                        while (mode == "b1")
                        {
                            writer.WriteLine(string.Join(",", random.Next(1024), random.Next(1024), random.Next(1024)));
                            Thread.Sleep(20);
                        }
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (mode == "b2" && line == "areyouvibeman")
                            {
                                writer.WriteLine("iamvibeman2-" + Version);
                            }
                        }
                    }
                    catch (IOException)
                    {
                        // The port was closed on the other end.
                    }
                }
            }
        }
    }
}
