/*
 * Scans every serial port name for a device that answers one of two probes, keeps the first
 * matching port open in a static field, and prints whether one was found, with its port name and
 * version tag. Main creates a fresh cancellation source and blocks on the async scan. The scan
 * runs on a worker task and leaves its results in static fields, which the report callback reads
 * once the task has finished. The first probe counts 0x2C bytes that arrive unprompted; the second
 * sends a text query and checks up to two reply lines.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace VibeMan_Console
{
    internal class Program
    {
        /// <summary>
        /// Created in ViveManSerch_Init, then disposed and set to null in the finally block of
        /// VibeManSerch after the report.
        /// </summary>
        static CancellationTokenSource tokenSource;
        private static String _portname = "";
        /// <summary>
        /// Once true, every later loop pass skips its port, so only the first match is kept.
        /// </summary>
        private static Boolean vibeman_found_flag = false;
        /// <summary>
        /// Holds the matched port still open, since the cleanup in finally closes only ports that
        /// did not match.
        /// </summary>
        private static SerialPort serial_port = null;
        private static String vibeman_ver = "";
        static void Main(string[] args)
        {
            ViveManSerch_Init();
        }

        private static void ViveManSerch_Init()
        {
            // Cancels and disposes any earlier source, so a repeated call starts from a clean
            // state.
            if (tokenSource != null)
            {
                tokenSource.Cancel();
                tokenSource.Dispose();
                tokenSource = null;
            }

            tokenSource = new CancellationTokenSource();
            var token = tokenSource.Token;

            vibeman_found_flag = false;

            // Wait blocks Main until the scan and its report finish; without it the process would
            // exit before any port is probed.
            VibeManSerch(token).Wait();
        }

        private static async Task VibeManSerch(CancellationToken c_t)
        {
            // Captured before the first await. With no context set, as in a plain console app,
            // this is null and the report runs inline.
            SynchronizationContext main_thread = SynchronizationContext.Current;

            var _portList = new List<String>();
            _portList.AddRange(SerialPort.GetPortNames());

            // Stays as the port name if no port matches.
            _portname = "NotFound_VibeMan";

            await Task.Run(async () =>
            {
                foreach (var _portName in _portList)
                {
                    // Cancellation is checked only between ports, never in the middle of a probe.
                    if (c_t.IsCancellationRequested)
                    {
                        c_t.ThrowIfCancellationRequested();
                    }

                    if (!vibeman_found_flag)
                    {
                        // The \\.\ prefix forms the Win32 device path, which also lets names such
                        // as COM10 and above open.
                        var port = new SerialPort(@"\\.\" + _portName, 9600, Parity.None, 8, StopBits.One);

                        //β1
                        try
                        {
                            port.Handshake = Handshake.None;
                            port.ReadTimeout = 2000;
                            port.RtsEnable = true;
                            port.DtrEnable = true;
                            int _wait = 0;
                            port.Open();
                            // Reads up to 255 bytes, each with up to 2000 ms to arrive. Five 0x2C
                            // bytes accept the port, and they need not be consecutive. A read
                            // timeout throws, is caught below, and the same open port then goes on
                            // to the second probe.
                            for (int i = 0; i < 255; i++)
                            {
                                if (port.ReadByte() == 0x2C)
                                {
                                    _wait = _wait + 1;
                                }

                                if (_wait == 5)
                                {
                                    serial_port = port;
                                    // The 1 ms timeout applies to reads made after detection.
                                    port.ReadTimeout = 1;
                                    vibeman_found_flag = true;

                                    port.DiscardInBuffer();

                                    _portname = _portName;
                                    vibeman_ver = "β1";
                                    // Returning leaves the whole Task.Run lambda, so the remaining
                                    // ports are never probed.
                                    return;
                                }
                            }
                            port.DiscardInBuffer();
                            port.DiscardOutBuffer();
                        }
                        catch (System.Exception e)
                        {
                            Console.WriteLine("Exception_" + e);
                        }

                        //β2
                        try
                        {
                            port.Handshake = Handshake.None;
                            port.ReadTimeout = 2000;
                            port.WriteTimeout = 500;
                            port.RtsEnable = true;
                            port.DtrEnable = true;
                            port.NewLine = "\n";

                            await Task.Delay(1500);

                            port.WriteLine("areyouvibeman");
                            var reply = port.ReadLine();
                            // Only the text before the first '-' is compared, so "iamvibeman2-x"
                            // gives "iamvibeman2".
                            var parts = reply.Split('-');
                            if (parts[0] == "iamvibeman2")
                            {
                                serial_port = port;
                                port.ReadTimeout = 1;
                                vibeman_found_flag = true;

                                _portname = _portName;
                                vibeman_ver = "β2";

                                return;
                            }
                            // A second line is read in case the first was not the expected reply.
                            reply = port.ReadLine();
                            parts = reply.Split('-');
                            if (parts[0] == "iamvibeman2")
                            {
                                serial_port = port;
                                port.ReadTimeout = 1;
                                vibeman_found_flag = true;

                                _portname = _portName;
                                vibeman_ver = "β2";

                                return;
                            }
                            port.DiscardInBuffer();
                            port.DiscardOutBuffer();
                        }
                        catch (System.Exception e)
                        {
                            Console.WriteLine("Exception_" + e);
                        }
                        finally
                        {
                            // A port that did not match is closed and disposed here; a matched
                            // port is left open.
                            if (vibeman_found_flag == false)
                            {
                                if (port.IsOpen)
                                {
                                    port.Close();
                                    port.Dispose();
                                }
                            }
                        }


                    }
                }//loop
            }).ConfigureAwait(false);

            try
            {
                // Runs only after the scan task has completed, so it sees the final flag, port
                // name and version.
                SendOrPostCallback report = _ =>
                {
                    if (vibeman_found_flag == true)
                    {
                        Console.WriteLine("VibemMan_Find");
                        Console.WriteLine("Port_" + _portname);
                        Console.WriteLine("Ver_" + vibeman_ver);
                    }
                    else
                    {
                        Console.WriteLine("VibemMan_NotFind");
                    }
                };
                if (main_thread != null)
                {
                    main_thread.Post(report, null);
                }
                else
                {
                    report(null);
                }
            }
            catch (System.Exception e)
            {
                Console.WriteLine("Exception_" + e);
            }
            finally
            {
                // Setting the field to null lets a later init skip cancelling a source that is
                // already disposed.
                tokenSource?.Dispose();
                tokenSource = null;
            }



        }
    }
}
