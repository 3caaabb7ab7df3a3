using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class EnviromentSendConsoleTests
    {
        [Fact]
        public void PrintsTheEnvironmentAndPostsItToTheUploadServer()
        {
            var url = "http://127.0.0.1:" + Programs.FreePort() + "/eyemot/";
            using (var server = Programs.Start("UploadServer", null, url))
            {
                // Reading the "Listening on" line first means the server is accepting before the
                // console posts.
                server.StandardOutput.ReadLine();
                var (code, output) = Programs.Run("EnviromentSendConsole", new Dictionary<string, string> { ["UPLOAD_URL"] = url }, "TestGame", "1.2.3");
                server.Kill();
                var received = server.StandardOutput.ReadToEnd().Split('\n');

                var memTotal = long.Parse(Regex.Match(File.ReadAllText("/proc/meminfo"), @"MemTotal:\s*(\d+)").Groups[1].Value);
                Assert.Equal(0, code);
                // Memory is MemTotal in MB by integer division; for example, MemTotal 16384000 kB
                // gives 16000, so the line is Memory::16000MB.
                foreach (var field in new[] { "Game::TestGame", "Version::1.2.3", "Memory::" + memTotal / 1024 + "MB" })
                {
                    Assert.Contains(field, output.Split('\n'));
                    Assert.Contains(field, received);
                }
            }
        }

        [Fact]
        public void ReportsAFailedUploadAndStillExitsZero()
        {
            var url = "http://127.0.0.1:" + Programs.FreePort() + "/eyemot/";
            var (code, output) = Programs.Run("EnviromentSendConsole", new Dictionary<string, string> { ["UPLOAD_URL"] = url }, "TestGame", "1.2.3");

            Assert.Equal(0, code);
            Assert.Contains("System.Net.WebException", output);
        }

        [Fact]
        public void KeepsTheActiveVideoControllerBesideAnInactiveOne()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            // DP-1 has a current mode of 1920x1080 at 60.00, marked '*', and HDMI-1 has none, so
            // only DP-1 can give Width::1920 and FPS::60.
            File.WriteAllText(Path.Combine(dir, "xrandr"), "#!/bin/sh\nprintf 'Screen 0:\\nDP-1 connected\\n   1920x1080     60.00*+\\nHDMI-1 connected\\n   1280x720      60.00 +\\n'\n");
            File.SetUnixFileMode(Path.Combine(dir, "xrandr"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
            var environment = new Dictionary<string, string> { ["PATH"] = dir + ":" + Environment.GetEnvironmentVariable("PATH"), ["DISPLAY"] = ":9", ["UPLOAD_URL"] = "http://127.0.0.1:" + Programs.FreePort() + "/eyemot/" };
            var (code, output) = Programs.Run("EnviromentSendConsole", environment, "TestGame", "1.2.3");
            Directory.Delete(dir, true);

            Assert.Equal(0, code);
            Assert.Contains("Width::1920", output.Split('\n'));
            Assert.Contains("FPS::60", output.Split('\n'));
        }
    }
}
