namespace GaldaVan.Core.Devices;

/// <summary>One serial port row as listed by the OS.</summary>
public sealed record SerialPortInfo
{
    /// <summary>OS path (e.g. <c>COM3</c>).</summary>
    public required string PortName { get; init; }

    /// <summary>Human-readable port description when available.</summary>
    public string? FriendlyName { get; init; }

    /// <summary>USB vendor ID, if resolved.</summary>
    public string? Vid { get; init; }

    /// <summary>USB product ID, if resolved.</summary>
    public string? Pid { get; init; }
}

/// <summary>Options for device discovery probing.</summary>
public sealed record DeviceDiscoveryOptions
{
    /// <summary>USB-serial baud rate for device open (default <c>115200</c>).</summary>
    public int BaudRate { get; init; } = 115200;

    /// <summary>Port to skip in candidate ordering (e.g. the already-open session port).</summary>
    public string? ExcludePort { get; init; }

    /// <summary>When true, sort known GaldaVan VID/PID pairs before unknown USB serial (default on).</summary>
    public bool KnownChipsFirst { get; init; } = true;

    /// <summary>When true, stop probing after the first matching device (Wizard / quick scan).</summary>
    public bool StopAtFirstMatch { get; init; }

    /// <summary>
    /// When set, also constrain the match to one specific peripheral type.
    /// Null = any device whose vendor is
    /// <see cref="GaldaVanPeripheral.VendorName"/>.
    /// </summary>
    public GaldaVanPeripheralType? DesiredType { get; init; }

    /// <summary>
    /// When set, probe ONLY this one COM port (ignores <see cref="ExcludePort"/>
    /// and candidate ordering). Used by the Settings Ports list's per-port
    /// Flash, so flashing one device never disturbs an already-open connection
    /// to a different port.
    /// </summary>
    public string? OnlyPort { get; init; }

    /// <summary>
    /// When true, skips the flash-mode gate so a device in flash mode still
    /// qualifies. Used only when the user explicitly asked to re-flash a
    /// selected port (Settings Ports list) — never by the plain "Discover"
    /// path, which keeps the gate's protection.
    /// </summary>
    public bool IgnoreFlashGate { get; init; }
}

/// <summary>
/// Peripheral identity GaldaVan devices self-report over the serial protocol
/// (e.g. <c>SHAKEBELT</c>, <c>PEDALS</c>, <c>WHEEL</c>, <c>H-SHIFTER</c>). This is
/// the substitute for a fixed USB VID/PID: the wizard's DEVICE step identifies
/// and initializes whatever the user plugged in and shows its model.
/// </summary>
public enum GaldaVanPeripheralType
{
    /// <summary>Reply not recognised or not yet received.</summary>
    Unknown,

    /// <summary>Driver seat shakebelt.</summary>
    Shakebelt,

    /// <summary>Racing wheel rim.</summary>
    Wheel,

    /// <summary>Three-pedal set.</summary>
    Pedals,

    /// <summary>Sequential manual shifter.</summary>
    Shifter,

    /// <summary>Hydraulic-style handbrake sensor.</summary>
    Handbrake
}

/// <summary>
/// One USB serial port that identified itself as a GaldaVan device by
/// replying to the identity protocol, now that several peripheral types
/// share the transport instead of one.
/// </summary>
public sealed record DiscoveredDevice
{
    /// <summary>OS serial port name, e.g. <c>COM3</c>.</summary>
    public required string PortName { get; init; }

    /// <summary>Human-readable port description when available.</summary>
    public string? FriendlyName { get; init; }

    /// <summary>USB VID reported by the driver — the value on the GaldaVan allowlist.</summary>
    public string? VendorId { get; init; }

    /// <summary>USB PID reported by the driver (identity, no longer the sole distinguisher).</summary>
    public string? ProductId { get; init; }

    /// <summary>
    /// True when the host firmware identified itself as GaldaVan hardware — see
    /// <see cref="GaldaVanPeripheral.IsGaldaVanIdentity"/>.
    /// </summary>
    public bool IsGaldaVan { get; init; }

    /// <summary>Host firmware vendor string (<c>GALDAVAN</c>), when probed.</summary>
    public string? Vendor { get; init; }

    /// <summary>Classified peripheral type when self-reported.</summary>
    public GaldaVanPeripheralType PeripheralType { get; init; }

    /// <summary>Host firmware model code when self-reported.</summary>
    public string? ProductCode { get; init; }

    /// <summary>Host firmware version when self-reported.</summary>
    public string? FirmwareVersion { get; init; }

    /// <summary>Advertised vibration motor count when firmware provides it.</summary>
    public int? Channels { get; init; }

    /// <summary>Capability tokens from firmware identity.</summary>
    public IReadOnlyList<string> Capabilities { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Helpers for the GaldaVan host-firmware peripheral identity protocol.
/// </summary>
public static class GaldaVanPeripheral
{
    /// <summary>
    /// Vendor string reported by all GaldaVan peripherals. Wire code uses this
    /// name for consistency across docs and enums.
    /// </summary>
    public const string VendorName = "GALDAVAN";

    /// <summary>
    /// Maps firmware <c>DEVICE?</c> product (or Wizard lower-case aliases) to
    /// <see cref="GaldaVanPeripheralType.Shakebelt"/>, <c>Wheel</c>, <c>Pedals</c>, <c>Shifter</c>,
    /// <c>Handbrake</c>, else <see cref="GaldaVanPeripheralType.Unknown"/>.
    /// </summary>
    /// <remarks>
    /// Host Product Identity: parseability / display only — never used as the
    /// gate for opening a device; <see cref="IsGaldaVanIdentity"/> uniquely
    /// identifies GaldaVan-produced hardware.
    /// </remarks>
    public static GaldaVanPeripheralType ParseType(string? product, string? type)
    {
        // A non-blank product wins outright, and type is read only when product is null, empty or
        // whitespace. So product "XYZ" with type "wheel" gives Unknown, not Wheel.
        var key = !string.IsNullOrWhiteSpace(product) ? product : type;
        if (string.IsNullOrWhiteSpace(key))
        {
            // When both inputs are blank there is nothing to classify, and the result is Unknown
            // rather than an error.
            return GaldaVanPeripheralType.Unknown;
        }

        // Matching uses the trimmed, culture-invariant lower-case form, so " Pedals " and "PEDAL"
        // both give Pedals, and "H-SHIFTER" and "sequential" both give Shifter. Spellings not
        // listed, such as "steering wheel" with a space, fall to Unknown.
        return key.Trim().ToLowerInvariant() switch
        {
            "shakebelt" => GaldaVanPeripheralType.Shakebelt,
            "wheel" or "steering-wheel" or "steeringwheel" => GaldaVanPeripheralType.Wheel,
            "pedal" or "pedals" => GaldaVanPeripheralType.Pedals,
            "h-shifter" or "shifter" or "sequential" => GaldaVanPeripheralType.Shifter,
            "handbrake" or "hand-brake" => GaldaVanPeripheralType.Handbrake,
            _ => GaldaVanPeripheralType.Unknown
        };
    }

    /// <summary>
    /// True when a host-firmware vendor string identifies GaldaVan hardware.
    /// When no vendor is available, accepts the historical <c>SHAKEBELT</c> type.
    /// </summary>
    public static bool IsGaldaVanIdentity(string? vendor, string? type)
    {
        // A non-blank vendor decides on its own. Any vendor other than GALDAVAN rejects the device
        // even when type reads SHAKEBELT, so the type fallback below cannot override a foreign
        // vendor.
        if (!string.IsNullOrWhiteSpace(vendor))
        {
            // Surrounding whitespace and letter case are ignored, so " galdavan " is accepted.
            return string.Equals(vendor.Trim(), VendorName, StringComparison.OrdinalIgnoreCase);
        }

        // This is reached only when the vendor is null, empty or whitespace. A null type stays
        // null through ?.Trim() and compares unequal, so a device reporting neither vendor nor
        // type is rejected.
        return string.Equals(type?.Trim(), "SHAKEBELT", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when the vendor string identifies a GaldaVan product.</summary>
    public static bool IsGaldaVanFlashTarget(string? vendor) =>
        !string.IsNullOrWhiteSpace(vendor)
        && string.Equals(vendor.Trim(), VendorName, StringComparison.OrdinalIgnoreCase);
}
