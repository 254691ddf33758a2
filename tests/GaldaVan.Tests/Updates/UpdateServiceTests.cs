/*
 * Tests the Velopack update service's check against the settings, and the install path of
 * AutoUpdateCoordinator. The check cases vary the provider, enabled flag and feed URL and expect
 * an availability and an error text. They also expect the same result object to be raised through
 * StateChanged and kept as LastResult. The install cases drive the coordinator with
 * FakeUpdateService and a real FeedbackRuntimeService, counting downloads and restarts.
 */
using GaldaVan.Application.Orchestration;
using GaldaVan.Application.Services;
using GaldaVan.Application.State;
using GaldaVan.Core.Devices.Firmware;
using GaldaVan.Core.Effects;
using GaldaVan.Core.Telemetry;
using GaldaVan.Core.Updates;
using GaldaVan.Infrastructure.Updates;
using Microsoft.Extensions.Logging.Abstractions;
using Velopack;

namespace GaldaVan.Tests.Updates;

public class UpdateServiceTests
{
    // As the program's Main does first: Velopack finds (or does not find) its install from here.
    static UpdateServiceTests() => VelopackApp.Build().Run();

    /// <summary>
    /// The last two rows show that loopback http passes the https rule and that a manual check runs
    /// even while updates are disabled; both reach Velopack and report NotInstalled. The automatic
    /// check with updates off stops at Disabled.
    /// </summary>
    [Theory]
    // Another provider, or an automatic check while updates are off: nothing is asked of Velopack.
    [InlineData("github", true, true, "https://updates.vendor.example/", UpdateAvailability.Disabled, null)]
    [InlineData("velopack", false, false, "https://updates.vendor.example/", UpdateAvailability.Disabled, null)]
    [InlineData("velopack", true, true, " ", UpdateAvailability.Failed, "No update feed URL is configured.")]
    // Refused before any connection: the host name is never resolved.
    [InlineData("velopack", true, true, "http://updates.vendor.example/", UpdateAvailability.Failed, "must use https")]
    // Loopback http and https pass; this test host is no Velopack install (as under `dotnet run`).
    [InlineData("velopack", true, true, "http://127.0.0.1:9/", UpdateAvailability.NotInstalled, null)]
    [InlineData("velopack", false, true, "https://updates.vendor.example/", UpdateAvailability.NotInstalled, null)]
    public async Task Check_ReportsAvailabilityForSettingsAndInstall(
        string provider, bool enabled, bool manual, string feed, UpdateAvailability expected, string? error)
    {
        var settings = new FakeSettingsStore();
        settings.Current.Updates.Provider = provider;
        settings.Current.Updates.Enabled = enabled;
        settings.Current.Updates.FeedUrl = feed;
        var service = new VelopackUpdateService(settings, Inert.Of<IFirmwareCatalog>(), NullLogger<VelopackUpdateService>.Instance);
        UpdateCheckResult? raised = null;
        service.StateChanged += (_, r) => raised = r;

        var result = await service.CheckForUpdatesAsync(manual);

        // Assert.True is used so that, when the availability differs, the result's error text
        // shows up as the failure message.
        Assert.True(expected == result.Availability, result.Error);
        Assert.Equal(service.CurrentVersion, result.CurrentVersion);
        if (error is null) Assert.Null(result.Error);
        else Assert.Contains(error, result.Error);
        Assert.Same(result, raised);
        Assert.Same(result, service.LastResult);
        // Nothing is pending, so an install request downloads nothing.
        Assert.False(await service.DownloadUpdatesAsync());
        Assert.False(service.IsUpdateReady);
    }

    [Theory]
    [InlineData(true, "--minimized")]
    [InlineData(false, null)]
    public async Task Install_DownloadsStopsRuntimeAndRestarts_MinimizedWhenWindowHidden(bool hidden, string? arg)
    {
        var updates = new FakeUpdateService();
        var coordinator = Coordinator(updates);
        // With the window hidden, the restart is expected to carry the single argument
        // --minimized. Otherwise RestartArgs stays null, and the null-conditional Single then
        // yields null.
        coordinator.NotifyWindowHidden(hidden);

        await coordinator.InstallAndRestartAsync();

        Assert.Equal(1, updates.Downloads);
        Assert.Equal(1, updates.Restarts);
        Assert.Equal(arg, updates.RestartArgs?.Single());
    }

    [Fact]
    public async Task Install_FailedDownloadOrRuntimeStop_DoesNotRestart_AndALaterInstallMayRun()
    {
        // Every fake download fails and sets IsUpdateReady back to false.
        var updates = new FakeUpdateService { DownloadSucceeds = false };
        var coordinator = Coordinator(updates);

        await coordinator.InstallAndRestartAsync();
        Assert.Equal(0, updates.Restarts);

        // Downloaded, but the runtime stop fails (cancelled): the restart is aborted.
        updates.IsUpdateReady = true;
        // The token is already cancelled, so stopping the runtime cannot complete, and no restart
        // follows even though an update is marked ready.
        await coordinator.InstallAndRestartAsync(new CancellationToken(canceled: true));
        Assert.Equal(0, updates.Restarts);

        // DownloadSucceeds is still false, and each fake download would clear IsUpdateReady. This
        // restart therefore shows that the earlier failed calls left nothing that blocks a later
        // install.
        await coordinator.InstallAndRestartAsync();
        Assert.Equal(1, updates.Restarts);
    }

    private static AutoUpdateCoordinator Coordinator(FakeUpdateService updates)
    {
        var settings = new FakeSettingsStore();
        var state = new AppStateService();
        // Both factory delegates throw, so the test fails loudly if stopping the runtime invokes
        // either of them.
        var runtime = new FeedbackRuntimeService(Inert.Of<IEffectsEngine>(),
            () => throw new InvalidOperationException("not started"), () => throw new InvalidOperationException("not started"),
            state, Inert.Of<IActivePresetService>(), settings, NullLogger<FeedbackRuntimeService>.Instance,
            Inert.Of<IFlashInProgressGate>(), () => false);
        return new AutoUpdateCoordinator(updates, settings, Inert.Of<ITelemetryProviderRegistry>(), state,
            Inert.Of<IFlashInProgressGate>(), Inert.Of<IFirmwareCatalog>(), runtime, NullLogger<AutoUpdateCoordinator>.Instance);
    }
}
