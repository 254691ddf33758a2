/*
 * Classifies the running firmware version against the catalog's latest version. The result is an
 * immutable record that also carries whether the catalog was confirmed online and when it was last
 * checked, so a caller can tell how fresh the verdict is. The evaluator is a static function with
 * no state of its own.
 */
namespace GaldaVan.Core.Devices.Firmware;

public enum FirmwareUpdateStatus
{
    Unknown,
    UpToDate,
    UpToDateOffline,
    UpdateAvailable,
    RolledBack,
    NewerThanCatalog,
}

public sealed record FirmwareUpdateAssessment
{
    public required FirmwareUpdateStatus Status { get; init; }

    public FirmwareVersion? Running { get; init; }

    public FirmwareVersion? Latest { get; init; }

    public bool CatalogConfirmedOnline { get; init; }

    public DateTimeOffset? LastCheckedUtc { get; init; }
}

public static class FirmwareUpdateEvaluator
{
    public static FirmwareUpdateAssessment Evaluate(FirmwareVersion? running, FirmwareVersion? latest,
        bool catalogConfirmedOnline, DateTimeOffset? lastCheckedUtc, bool userPinnedOlder = false)
    {
        // Without a running version nothing can be compared, so the status is Unknown and Running
        // stays null while Latest is still passed through.
        if (running is null)
        {
            return new FirmwareUpdateAssessment
            {
                Status = FirmwareUpdateStatus.Unknown, Latest = latest,
                CatalogConfirmedOnline = catalogConfirmedOnline, LastCheckedUtc = lastCheckedUtc,
            };
        }

        // With no catalog entry, the running build counts as current. The online flag only decides
        // between UpToDate and UpToDateOffline, and Latest stays null.
        if (latest is null)
        {
            return new FirmwareUpdateAssessment
            {
                Status = catalogConfirmedOnline ? FirmwareUpdateStatus.UpToDate : FirmwareUpdateStatus.UpToDateOffline,
                Running = running, CatalogConfirmedOnline = catalogConfirmedOnline, LastCheckedUtc = lastCheckedUtc,
            };
        }

        var comparison = running.CompareTo(latest);
        FirmwareUpdateStatus status;
        // Running ahead of the catalog gives NewerThanCatalog, and an equal version again splits
        // on the online flag. Running behind gives UpdateAvailable, unless userPinnedOlder is set,
        // in which case it is RolledBack.
        if (comparison > 0)
            status = FirmwareUpdateStatus.NewerThanCatalog;
        else if (comparison == 0)
            status = catalogConfirmedOnline ? FirmwareUpdateStatus.UpToDate : FirmwareUpdateStatus.UpToDateOffline;
        else
            status = userPinnedOlder ? FirmwareUpdateStatus.RolledBack : FirmwareUpdateStatus.UpdateAvailable;

        return new FirmwareUpdateAssessment
        {
            Status = status, Running = running, Latest = latest,
            CatalogConfirmedOnline = catalogConfirmedOnline, LastCheckedUtc = lastCheckedUtc,
        };
    }
}
