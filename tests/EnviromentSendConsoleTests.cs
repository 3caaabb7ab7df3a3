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
                server.StandardOutput.ReadLine();
                var (code, output) = Programs.Run("EnviromentSendConsole", new Dictionary<string, string> { ["UPLOAD_URL"] = url }, "TestGame", "1.2.3");
                server.Kill();
                var received = server.StandardOutput.ReadToEnd().Split('\n');

                var memTotal = long.Parse(Regex.Match(File.ReadAllText("/proc/meminfo"), @"MemTotal:\s*(\d+)").Groups[1].Value);
                Assert.Equal(0, code);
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
    }
}
