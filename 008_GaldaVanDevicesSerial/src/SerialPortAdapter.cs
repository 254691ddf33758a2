using System.IO.Ports;
using System.Text;
using GaldaVan.Core.Devices;

namespace GaldaVan.Devices.Serial
{
    /// <summary>
    /// The underlying SerialPort is created on the first Open and reused on later Opens.
    /// </summary>
    public sealed class SerialPortAdapter : ISerialPort
    {
        private readonly string _portName;
        private readonly int _baudRate;
        private SerialPort? _port;

        public string PortName => _portName;
        public int BaudRate => _baudRate;
        public bool IsOpen => _port?.IsOpen == true;

        public SerialPortAdapter(string portName, int baudRate)
        {
            _portName = portName ?? string.Empty;
            _baudRate = baudRate;
        }

        public void Open()
        {
            // An empty or whitespace name comes from ResolvePortName when no port exists, and it
            // is rejected before any SerialPort is built.
            if (string.IsNullOrWhiteSpace(_portName))
            {
                throw new InvalidOperationException("No COM port configured or detected. Select a port on the Device page.");
            }

            if (_port is null)
            {
                _port = CreateConfiguredPort(_portName, _baudRate);
            }

            _port.Open();
        }

        /// <summary>
        /// Builds the GaldaVan serial transport: 8N1, ASCII, newline-framed lines,
        /// DTR asserted, RTS deasserted and no handshake.
        /// </summary>
        public static SerialPort CreateConfiguredPort(string portName, int baudRate)
        {
            // ReadTimeout bounds each TryReadLine to about 100 ms. A write stalled past 500 ms
            // throws TimeoutException.
            return new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
            {
                NewLine = "\n",
                ReadTimeout = 100,
                WriteTimeout = 500,
                Encoding = Encoding.ASCII,
                DtrEnable = true,
                RtsEnable = false,
                Handshake = Handshake.None
            };
        }

        public void Close()
        {
            // Close does nothing when the port was never opened or is already closed.
            if (_port?.IsOpen == true)
            {
                // The stream is closed first. Off Windows, SerialPort.Close waits until the write
                // queue is empty, and a write made after the device vanished (its I/O loop has
                // ended) never leaves the queue, so that close would never return. Every write here
                // has finished or timed out before Close, so nothing is lost.
                _port.BaseStream.Close();
                _port.Close();
            }
        }

        public void WriteLine(string line)
        {
            // Writing before the first Open throws here.
            if (_port is null)
            {
                throw new InvalidOperationException("Serial port is not open");
            }

            _port.WriteLine(line);
        }

        /// <summary>
        /// This returns null when the port was never opened or no full line arrives within
        /// ReadTimeout. Other exceptions propagate.
        /// </summary>
        public string? TryReadLine()
        {
            if (_port is null)
            {
                return null;
            }

            try
            {
                return _port.ReadLine();
            }
            catch (TimeoutException)
            {
                return null;
            }
        }

        public void Dispose()
        {
            _port?.Dispose();
        }
    }
}
