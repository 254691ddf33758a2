/*
 * Table tests for two pure rules: when an update may install by itself, and how the last-seen and
 * pending firmware versions move as embedded firmware changes.
 */
using GaldaVan.Application.Orchestration;
using GaldaVan.Core.Devices.Firmware;
using GaldaVan.Core.Updates;

namespace GaldaVan.Tests.Application;

public class OrchestrationRulesTests
{
    /// <summary>
    /// Only the first row, opted in with an app update and nothing busy, returns true; every other
    /// row flips exactly one condition.
    /// </summary>
    [Theory]
    [InlineData(true, UpdateAvailability.UpdateAvailable, false, false, false, false, true)]
    [InlineData(false, UpdateAvailability.UpdateAvailable, false, false, false, false, false)]
    [InlineData(true, UpdateAvailability.UpToDate, false, false, false, false, false)]
    [InlineData(true, UpdateAvailability.UpdateAvailable, true, false, false, false, false)]
    [InlineData(true, UpdateAvailability.UpdateAvailable, false, true, false, false, false)]
    [InlineData(true, UpdateAvailability.UpdateAvailable, false, false, true, false, false)]
    [InlineData(true, UpdateAvailability.UpdateAvailable, false, false, false, true, false)]
    public void AutoInstall_OnlyOptedInNonFirmwareUpdateWithNothingBusy(bool autoInstall, UpdateAvailability availability,
        bool firmware, bool gameRunning, bool runtimeBusy, bool flashing, bool expected) =>
        Assert.Equal(expected, AutoUpdateCoordinator.EvaluateAutoInstall(autoInstall, availability, firmware, gameRunning, runtimeBusy, flashing));

    /// <summary>
    /// A first sighting is just recorded. A newer embedded version becomes pending, while an equal
    /// one does not. Unparseable last-seen keeps pending. A placeholder or missing embedded version
    /// changes nothing.
    /// </summary>
    [Theory]
    [InlineData("1.2.0", false, null, "", "1.2.0", "")]
    [InlineData("1.2.0", false, "1.1.0", "", "1.2.0", "1.2.0")]
    [InlineData("1.2.0", false, "1.2.0", "", "1.2.0", "")]
    [InlineData("1.2.0", false, "junk", "1.0.0", "1.2.0", "1.0.0")]
    [InlineData("1.2.0", true, "1.1.0", "", "1.1.0", "")]
    [InlineData(null, false, "1.1.0", "1.0.0", "1.1.0", "1.0.0")]
    public void FirmwareReconciler_FlagsOnlyANewerEmbeddedVersion(string? embedded, bool placeholder, string? lastSeen,
        string pending, string expectedLastSeen, string expectedPending)
    {
        // Null or unparseable text leaves version null, the no-embedded-firmware case.
        FirmwareVersion.TryParse(embedded, out var version);
        Assert.Equal((expectedLastSeen, expectedPending),
            FirmwareUpdateReconciler.Reconcile(version, placeholder, lastSeen, pending));
    }
}
