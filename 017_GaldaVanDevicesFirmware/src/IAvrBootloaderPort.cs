namespace GaldaVan.Devices.Firmware;

/// <summary>
/// Raw byte transport to an AVR bootloader, as <see cref="Avr109Programmer"/> drives it.
/// </summary>
public interface IAvrBootloaderPort : IDisposable
{
    void Open();

    void Write(byte[] data);

    /// <summary>
    /// Exactly <paramref name="count"/> bytes, or null when they have not all arrived within
    /// <paramref name="timeoutMs"/>.
    /// </summary>
    byte[]? ReadExact(int count, int timeoutMs);
}
