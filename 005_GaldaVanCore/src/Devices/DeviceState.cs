namespace GaldaVan.Core.Devices;

/// <summary>
/// Snapshot of one GaldaVan device connection for diagnostics and Settings UI.
/// </summary>
public sealed record DeviceState
{
    /// <summary>Serial session is open.</summary>
    public bool IsConnected { get; init; }

    /// <summary>Logical IO path (default <c>Serial</c>).</summary>
    public string DeviceMode { get; init; } = "Serial";

    /// <summary>Usually the COM port name.</summary>
    public string? PortName { get; init; }

    /// <summary>Firmware version reported by the device.</summary>
    public string? FirmwareVersion { get; init; }

    /// <summary>Device type reported by the device.</summary>
    public string? DeviceType { get; init; }

    /// <summary>Last command submitted by the app to the device driver.</summary>
    public string? LastCommand { get; init; }

    /// <summary>Last connection or protocol error reported to the user.</summary>
    public string? LastError { get; init; }

    /// <summary>When <see cref="LastCommand"/> was sent.</summary>
    public DateTimeOffset? LastCommandAt { get; init; }

    /// <summary>Idle state when no device is open.</summary>
    public static DeviceState Disconnected(string mode) => new() { IsConnected = false, DeviceMode = mode };
}
