/*
 * Declares the hardware abstractions the core works through: a serial port with line-based writes
 * and reads, a lister of available ports, a shakebelt device that is connected, sent commands and
 * queried for state asynchronously, a factory building such a device from device settings, and a
 * device discovery service.
 */
namespace GaldaVan.Core.Devices;

public interface ISerialPort : IDisposable
{
    string PortName { get; }

    bool IsOpen { get; }

    void Open();

    void Close();

    void WriteLine(string line);

    /// <summary>
    /// Unlike the other members, the result is nullable, so a read can yield no line at all.
    /// </summary>
    string? TryReadLine();
}

public interface ISerialPortEnumerator
{
    IReadOnlyList<SerialPortInfo> List();
}

public interface IShakebeltDevice
{
    string Mode { get; }

    event EventHandler<string>? FaultReported;

    Task ConnectAsync(CancellationToken cancellationToken);

    Task DisconnectAsync(CancellationToken cancellationToken);

    Task SendAsync(GaldaVan.Core.Effects.ShakebeltCommand command, CancellationToken cancellationToken);

    Task<DeviceState> GetStateAsync(CancellationToken cancellationToken);
}

public interface IShakebeltDeviceFactory
{
    IShakebeltDevice Create(GaldaVan.Core.Settings.DeviceSettings settings);
}

public interface IGaldaVanDeviceDiscovery
{
    Task<IReadOnlyList<DiscoveredDevice>> DiscoverAsync(DeviceDiscoveryOptions options,
        CancellationToken cancellationToken);
}
