// Stand-in for WMI (System.Management), which is Windows-only: the WMI classes that the program
// asks for are answered from this Linux machine (/etc/os-release, /proc/meminfo, lscpu, xrandr).
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementClass
    {
        private readonly string name;

        public ManagementClass(string name)
        {
            this.name = name;
        }

        public List<ManagementObject> GetInstances()
        {
            var instances = new List<ManagementObject>();
            // An unmatched class name gives an empty list in this stub, unlike WMI, which throws
            // ManagementException for an unknown class.
            switch (name)
            {
                case "Win32_OperatingSystem":
                    var os = File.ReadAllText("/etc/os-release");
                    var meminfo = File.ReadAllText("/proc/meminfo");
                    instances.Add(new ManagementObject
                    {
                        ["Caption"] = Regex.Match(os, "^PRETTY_NAME=\"?(.*?)\"?$", RegexOptions.Multiline).Groups[1].Value,
                        ["TotalVisibleMemorySize"] = Kilobytes(meminfo, "MemTotal"),
                        ["FreePhysicalMemory"] = Kilobytes(meminfo, "MemAvailable"),
                    });
                    break;
                case "Win32_Processor":
                    var lscpu = Run("lscpu", "");
                    instances.Add(new ManagementObject
                    {
                        ["Name"] = Regex.Match(lscpu ?? "", @"^\s*Model name:\s*(.*?)\s*$", RegexOptions.Multiline).Groups[1].Value,
                    });
                    break;
                case "Win32_VideoController":
                    // Without DISPLAY this stub lists no controller, whereas WMI lists video
                    // controllers whether or not a display session exists.
                    if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
                    {
                        break;
                    }
                    // An output's mode lines are indented below it; its current mode is marked '*'.
                    // A connected output with no current mode is an inactive controller, whose
                    // current values are null, as WMI gives them.
                    ManagementObject output = null;
                    foreach (var line in (Run("xrandr", "--current") ?? "").Split('\n'))
                    {
                        if (!line.StartsWith(" "))
                        {
                            // Each connected xrandr output becomes one instance, captioned with
                            // the output's name, where WMI gives one instance per display adapter,
                            // captioned with the adapter's name.
                            var connected = Regex.Match(line, @"^(\S+) connected");
                            output = connected.Success ? new ManagementObject
                            {
                                ["Caption"] = connected.Groups[1].Value,
                                ["CurrentHorizontalResolution"] = null,
                                ["CurrentVerticalResolution"] = null,
                                ["CurrentRefreshRate"] = null,
                            } : null;
                            if (output != null)
                            {
                                instances.Add(output);
                            }
                            continue;
                        }
                        var mode = Regex.Match(line, @"^\s+(\d+)x(\d+)\S*\s.*?([\d.]+)\*");
                        if (output != null && mode.Success)
                        {
                            output["CurrentHorizontalResolution"] = uint.Parse(mode.Groups[1].Value);
                            output["CurrentVerticalResolution"] = uint.Parse(mode.Groups[2].Value);
                            output["CurrentRefreshRate"] = (uint)Math.Round(double.Parse(mode.Groups[3].Value, Globalization.CultureInfo.InvariantCulture));
                        }
                    }
                    break;
            }
            return instances;
        }

        private static ulong Kilobytes(string meminfo, string field)
        {
            return ulong.Parse(Regex.Match(meminfo, "^" + field + @":\s*(\d+) kB", RegexOptions.Multiline).Groups[1].Value);
        }

        // Prints nothing and gives null when the command is not installed.
        private static string Run(string command, string arguments)
        {
            try
            {
                var start = new ProcessStartInfo(command, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
                start.Environment["LC_ALL"] = "C";
                using (var process = Process.Start(start))
                {
                    var text = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    return text;
                }
            }
            catch (ComponentModel.Win32Exception)
            {
                return null;
            }
        }
    }

    public class ManagementObject : Dictionary<string, object>
    {
    }
}
