namespace GaldaVan.Core.Devices.Firmware;

public enum FirmwareChannel
{
    Stable,
    Beta,
}

/// <summary>Source of the available firmware images and of whether that list was confirmed online.</summary>
public interface IFirmwareCatalog
{
    IReadOnlyList<FirmwareImage> Images { get; }

    /// <summary>
    /// Separates a catalog confirmed online from one that was not; FirmwareUpdateEvaluator takes
    /// this distinction as a separate flag.
    /// </summary>
    bool ConfirmedOnline { get; }

    DateTimeOffset? LastCheckedUtc { get; }

    Task LoadAsync(CancellationToken cancellationToken);

    IReadOnlyList<FirmwareImage> GetImagesFor(string productCode);

    /// <summary>
    /// A null result makes FirmwareUpdateEvaluator report up to date, not Unknown.
    /// </summary>
    FirmwareImage? GetLatest(string productCode, FirmwareChannel channel);
}

/// <summary>Opens a bundled resource by name; returns null when it is not present.</summary>
public interface IFirmwareResourceSource
{
    Stream? Open(string resourceName);
}
