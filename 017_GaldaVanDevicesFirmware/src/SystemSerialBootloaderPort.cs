using System.IO.Ports;

namespace GaldaVan.Devices.Firmware;

/// <summary>
/// <see cref="IAvrBootloaderPort"/> over a System.IO.Ports serial port: 8N1, DTR asserted, no
/// handshake, at the bootloader's baud rate.
/// </summary>
public sealed class SystemSerialBootloaderPort : IAvrBootloaderPort
{
    private readonly SerialPort _port;

    public SystemSerialBootloaderPort(string portName, int baud)
    {
        _port = new SerialPort(portName, baud, Parity.None, 8, StopBits.One)
        {
            DtrEnable = true,
            RtsEnable = false,
            Handshake = Handshake.None,
            WriteTimeout = 3000
        };
    }

    /// <summary>Opens the port and drops anything already buffered.</summary>
    public void Open()
    {
        _port.Open();
        _port.DiscardInBuffer();
    }

    public void Write(byte[] data) => _port.Write(data, 0, data.Length);

    public byte[]? ReadExact(int count, int timeoutMs)
    {
        var buffer = new byte[count];
        var read = 0;
        var deadline = Environment.TickCount64 + timeoutMs;
        while (read < count)
        {
            var remaining = deadline - Environment.TickCount64;
            if (remaining <= 0)
            {
                return null;
            }

            _port.ReadTimeout = (int)remaining;
            try
            {
                read += _port.Read(buffer, read, count - read);
            }
            catch (TimeoutException)
            {
                return null;
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException)
            {
                // The board resets and its port vanishes right after it answers 'E' (the answer
                // may be lost with it): no reply, as after a timeout.
                return null;
            }
        }

        return buffer;
    }

    public void Dispose() => _port.Dispose();
}
