// Stand-in for System.IO.Ports, which reaches no device here: a port is a Unix domain socket in
// the folder named by SERIAL_PORT_DIR, such as one that stubs/VibeManDevice serves.
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace System.IO.Ports
{
    public enum Parity { None }

    public enum StopBits { One }

    public enum Handshake { None }

    public class SerialPort : IDisposable
    {
        private readonly string path;
        private Socket socket;

        /// <summary>
        /// This stub ignores baud rate, parity, data bits and stop bits, unlike .NET, which applies
        /// them to the port when it opens.
        /// </summary>
        public SerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            // "\\.\COM3" is the Win32 device name of COM3.
            path = Path.Combine(Environment.GetEnvironmentVariable("SERIAL_PORT_DIR") ?? "", portName.Replace(@"\\.\", ""));
        }

        public Handshake Handshake { get; set; }
        public int ReadTimeout { get; set; } = -1;
        public int WriteTimeout { get; set; } = -1;
        public bool RtsEnable { get; set; }
        public bool DtrEnable { get; set; }
        public string NewLine { get; set; } = "\n";
        public bool IsOpen => socket != null;

        /// <summary>
        /// Here the port names are the file names in SERIAL_PORT_DIR, while .NET lists the
        /// machine's serial devices.
        /// </summary>
        public static string[] GetPortNames()
        {
            var dir = Environment.GetEnvironmentVariable("SERIAL_PORT_DIR");
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                return new string[0];
            }
            var names = Array.ConvertAll(Directory.GetFiles(dir), Path.GetFileName);
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }

        /// <summary>
        /// Calling Open on an open port replaces the socket in this stub, unlike .NET, which throws
        /// InvalidOperationException.
        /// </summary>
        public void Open()
        {
            var s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try
            {
                s.Connect(new UnixDomainSocketEndPoint(path));
            }
            catch
            {
                s.Dispose();
                throw;
            }
            socket = s;
        }

        public int ReadByte()
        {
            return Read(Deadline());
        }

        public string ReadLine()
        {
            var deadline = Deadline();
            var line = new StringBuilder();
            while (!line.ToString().EndsWith(NewLine))
            {
                line.Append((char)Read(deadline));
            }
            return line.ToString(0, line.Length - NewLine.Length);
        }

        public void WriteLine(string text)
        {
            OpenSocket().SendTimeout = WriteTimeout < 0 ? 0 : WriteTimeout;
            try
            {
                socket.Send(Encoding.ASCII.GetBytes(text + NewLine));
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut)
            {
                throw new TimeoutException("The write timed out.", e);
            }
        }

        public void DiscardInBuffer()
        {
            var buffer = new byte[4096];
            while (OpenSocket().Available > 0)
            {
                socket.Receive(buffer);
            }
        }

        /// <summary>
        /// Unsent bytes are not dropped in this stub, which only checks that the port is open.
        /// </summary>
        public void DiscardOutBuffer()
        {
            OpenSocket();
        }

        public void Close()
        {
            socket?.Dispose();
            socket = null;
        }

        public void Dispose()
        {
            Close();
        }

        private DateTime Deadline()
        {
            return ReadTimeout < 0 ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(ReadTimeout);
        }

        // Waits for one byte until the deadline.
        private int Read(DateTime deadline)
        {
            var wait = deadline == DateTime.MaxValue ? Timeout.InfiniteTimeSpan : deadline - DateTime.UtcNow;
            if (!OpenSocket().Poll(wait < TimeSpan.Zero ? TimeSpan.Zero : wait, SelectMode.SelectRead))
            {
                throw new TimeoutException("The read timed out.");
            }
            var buffer = new byte[1];
            if (socket.Receive(buffer) == 0)
            {
                throw new IOException("The device closed the port.");
            }
            return buffer[0];
        }

        private Socket OpenSocket()
        {
            if (socket == null)
            {
                throw new InvalidOperationException("The port is closed.");
            }
            return socket;
        }
    }
}
