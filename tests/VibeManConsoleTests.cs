using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class VibeManConsoleTests
    {
        [Theory]
        [InlineData("COM1:silent COM3:b2", "VibemMan_Find\nPort_COM3\nVer_β2\n")]
        [InlineData("COM4:b1", "VibemMan_Find\nPort_COM4\nVer_β1\n")]
        [InlineData("COM1:silent", "VibemMan_NotFind\n")]
        public void ScansTheSerialPortsForAVibeMan(string devices, string report)
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var started = new List<Process>();
            try
            {
                foreach (var device in devices.Split(' '))
                {
                    var portAndMode = device.Split(':');
                    started.Add(Programs.Start("VibeManDevice", null, Path.Combine(dir, portAndMode[0]), portAndMode[1]));
                    // Reading the "Serving" line first means the socket is bound before the
                    // console lists the folder.
                    started[started.Count - 1].StandardOutput.ReadLine();
                }
                var (_, output) = Programs.Run("VibeManConsole", new Dictionary<string, string> { ["SERIAL_PORT_DIR"] = dir });

                Assert.EndsWith(report, output);
            }
            finally
            {
                // The devices are killed and the folder is deleted even when the assertion fails.
                started.ForEach(device => device.Kill());
                Directory.Delete(dir, true);
            }
        }
    }
}
