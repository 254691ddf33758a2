namespace GaldaVan.Devices.Serial;

/// <summary>
/// One parsed device reply line. <see cref="Raw"/> keeps the line as received (trimmed);
/// the other members are filled only for the <see cref="Kind"/> that carries them.
/// </summary>
public sealed record DeviceResponse(DeviceResponseKind Kind, string Raw)
{
    /// <summary><c>ERR CODE=</c> value.</summary>
    public string? ErrorCode { get; init; }

    /// <summary><c>ERR MESSAGE=</c> text, up to the end of the line.</summary>
    public string? Message { get; init; }

    /// <summary><c>DEVICE VENDOR=</c> value.</summary>
    public string? Vendor { get; init; }

    /// <summary><c>DEVICE PRODUCT=</c> value.</summary>
    public string? ProductCode { get; init; }

    /// <summary><c>DEVICE TYPE=</c> value.</summary>
    public string? DeviceType { get; init; }

    /// <summary><c>DEVICE FW=</c> value.</summary>
    public string? FirmwareVersion { get; init; }

    /// <summary><c>DEVICE CHANNELS=</c> value when it is an integer.</summary>
    public int? Channels { get; init; }

    /// <summary><c>DEVICE CAP=</c> comma-separated tokens.</summary>
    public IReadOnlyList<string>? Capabilities { get; init; }

    /// <summary><c>STATUS READY=</c> value.</summary>
    public bool? Ready { get; init; }

    /// <summary><c>STATUS FAULT=</c> value.</summary>
    public bool? Fault { get; init; }

    /// <summary><c>STATUS CURRENT_INTENSITY=</c> value, in percent.</summary>
    public int? CurrentIntensity { get; init; }
}
