/*
 * Outcome of an update check, in which only availability and current version are required.
 */
namespace GaldaVan.Core.Updates;

public sealed record UpdateCheckResult(
    UpdateAvailability Availability,
    string CurrentVersion,
    string? AvailableVersion = null,
    string? Error = null,
    bool IncludesFirmware = false,
    string? BundledFirmwareVersion = null);
