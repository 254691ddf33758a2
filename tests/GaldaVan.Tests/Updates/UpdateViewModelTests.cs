/*
 * Checks how the settings and home view models turn update results into status text, banner state
 * and error flags. Each test runs on the UI thread through AppRig.OnUiThread and builds the view
 * model over FakeUpdateService, whose LastResult it sets. Expected strings come from the English
 * localization loaded from the app assembly. Installs go through a delegate-backed
 * IUpdateInstaller, so a test can count calls or make them throw.
 */
using GaldaVan.App.ViewModels.Pages;
using GaldaVan.Application.Orchestration;
using GaldaVan.Application.Services;
using GaldaVan.Application.State;
using GaldaVan.Core.Hosting;
using GaldaVan.Core.Presets;
using GaldaVan.Core.Updates;
using GaldaVan.Infrastructure.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using GaldaVan.Tests.App;

namespace GaldaVan.Tests.Updates;

public class UpdateViewModelTests
{
    [Theory]
    [InlineData(UpdateAvailability.UpdateAvailable, "Version 1.1.0 is available.", false)]
    [InlineData(UpdateAvailability.UpToDate, "GaldaVan is up to date.", false)]
    [InlineData(UpdateAvailability.NotInstalled, "Updates need an installed copy of GaldaVan.", false)]
    [InlineData(UpdateAvailability.Disabled, "Updates are turned off.", false)]
    [InlineData(UpdateAvailability.Failed, "The update check failed.", true)]
    public Task SettingsCheck_ShowsTextAndInstallButtonPerResult(
        UpdateAvailability availability, string text, bool isError) => AppRig.OnUiThread(async () =>
    {
        var updates = new FakeUpdateService();
        using var vm = Settings(updates);
        // LastResult is set after construction, and the fake's CheckForUpdatesAsync returns it, so
        // the view model sees it through the check. Only the UpdateAvailable row carries a new
        // version.
        updates.LastResult = new UpdateCheckResult(availability, "1.0.0",
            availability == UpdateAvailability.UpdateAvailable ? "1.1.0" : null);

        await vm.CheckForUpdatesAsync();

        Assert.Equal(text, vm.UpdateStatusMessage);
        Assert.Equal(isError, vm.UpdateStatusIsError);
        Assert.Equal(availability == UpdateAvailability.UpdateAvailable, vm.UpdateAvailable);
        Assert.False(vm.IsCheckingUpdates);
    });

    [Fact]
    public Task SettingsInstall_ThatReturnsWithoutRestart_ReportsFailure() => AppRig.OnUiThread(async () =>
    {
        var updates = new FakeUpdateService { LastResult = new(UpdateAvailability.UpdateAvailable, "1.0.0", "1.1.0") };
        var installs = 0;
        // The installer only counts and returns, so no restart happens. The view model is expected
        // to treat that return as a failure, showing the error message and clearing its
        // in-progress flag.
        using var vm = Settings(updates, new Installer(() => { installs++; return Task.CompletedTask; }));

        await vm.InstallUpdateAsync();

        Assert.Equal(1, installs);
        Assert.Equal("The update check failed.", vm.UpdateStatusMessage);
        Assert.True(vm.UpdateStatusIsError);
        Assert.False(vm.UpdateActionInProgress);
    });

    /// <summary>
    /// The table expects the banner only for UpdateAvailable, and then only with auto-install off
    /// or when the update includes firmware. An available update without firmware stays hidden
    /// while auto-install is on.
    /// </summary>
    [Theory]
    // availability, includes firmware, auto-install on -> banner shown
    [InlineData(UpdateAvailability.UpdateAvailable, false, false, true)]
    [InlineData(UpdateAvailability.UpdateAvailable, false, true, false)]
    [InlineData(UpdateAvailability.UpdateAvailable, true, true, true)]
    [InlineData(UpdateAvailability.UpToDate, false, false, false)]
    [InlineData(UpdateAvailability.NotInstalled, false, false, false)]
    [InlineData(UpdateAvailability.Disabled, false, false, false)]
    [InlineData(UpdateAvailability.Failed, false, false, false)]
    public Task HomeBanner_ShowsOnlyAnUpdateTheUserMustInstall(
        UpdateAvailability availability, bool firmware, bool autoInstall, bool shown) => AppRig.OnUiThread(() =>
    {
        // No check runs in this test, so the view model must take the availability from the
        // service's LastResult when it is built.
        var updates = new FakeUpdateService { LastResult = new(availability, "1.0.0", "1.1.0", null, firmware) };
        var settings = new FakeSettingsStore();
        settings.Current.Updates.AutoInstall = autoInstall;
        using var vm = Home(updates, settings, Inert.Of<IUpdateInstaller>());

        Assert.Equal(shown, vm.UpdateBannerVisible);
        Assert.Equal(shown && firmware, vm.UpdateIncludesFirmware);
        // The banner text is expected even when the banner is hidden; every row uses version
        // 1.1.0.
        Assert.Equal("Version 1.1.0 is available.", vm.UpdateBannerText);
        return Task.CompletedTask;
    });

    [Fact]
    public Task HomeBannerInstall_Failure_MarksTheBanner() => AppRig.OnUiThread(async () =>
    {
        var updates = new FakeUpdateService { LastResult = new(UpdateAvailability.UpdateAvailable, "1.0.0", "1.1.0") };
        // The installer throws IOException. The command is expected to catch it, set the banner
        // error and clear UpdateInstalling.
        using var vm = Home(updates, new FakeSettingsStore(), new Installer(() => throw new IOException("disk full")));

        await vm.InstallUpdateCommand.ExecuteAsync(null);

        Assert.True(vm.HasBannerError);
        Assert.False(vm.UpdateInstalling);
    });

    private static SettingsViewModel Settings(FakeUpdateService updates, IUpdateInstaller? installer = null) =>
        new(new FakeSettingsStore(), Localization(), Inert.Of<IStartupService>(), updates,
            installer ?? Inert.Of<IUpdateInstaller>(), NullLogger<SettingsViewModel>.Instance);

    private static HomeViewModel Home(FakeUpdateService updates, FakeSettingsStore settings, IUpdateInstaller installer) =>
        new(new AppStateService(), Inert.Of<IActivePresetService>(), Inert.Of<IPresetRepository>(), settings, updates,
            installer, Localization(), NullLogger<HomeViewModel>.Instance);

    private static JsonLocalizationService Localization()
    {
        var localization = new JsonLocalizationService(
            new EmbeddedLocalizationSource(typeof(HomeViewModel).Assembly, "GaldaVan.App.Resources.Localization"),
            NullLogger<JsonLocalizationService>.Instance);
        // Loads en-US synchronously, so the expected English strings are in place before any view
        // model is built.
        localization.LoadAsync("en-US").GetAwaiter().GetResult();
        return localization;
    }

    /// <summary>
    /// Adapts a delegate to IUpdateInstaller and ignores the cancellation token.
    /// </summary>
    private sealed class Installer(Func<Task> install) : IUpdateInstaller
    {
        public Task InstallAndRestartAsync(CancellationToken cancellationToken = default) => install();
    }
}
