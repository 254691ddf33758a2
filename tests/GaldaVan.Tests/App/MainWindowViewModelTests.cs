/*
 * These tests drive the main window's view-model through the real container that AppRig builds.
 * Each test gets a fresh temporary data root, fake telemetry and an in-memory belt port. The tests
 * cover sidebar navigation, Start and Stop against the belt, the device error band when the port
 * cannot open, and theme toggling with its saved setting.
 */
using Avalonia.Styling;
using GaldaVan.App.ViewModels;
using GaldaVan.App.ViewModels.Pages;

namespace GaldaVan.Tests.App;

/// <summary>The main window's jobs: the sidebar pages, Start/Stop through the runtime, the device band and the theme.</summary>
public class MainWindowViewModelTests
{
    [Fact]
    public Task Navigate_OpensEachSidebarPage_AndAPageCanAskForAnother() => AppRig.Run(async rig =>
    {
        using var vm = rig.Get<MainWindowViewModel>();
        Assert.IsType<HomeViewModel>(vm.CurrentPage);
        // The titles come from the en-US texts the rig loads at bootstrap, in sidebar order.
        Assert.Equal(["Home", "Games", "Device", "Effects", "Presets", "Settings", "Diagnostics"], vm.NavItems.Select(n => n.Title));

        // Home comes last, so every step changes the page and the loop ends where it began.
        var pages = new (NavKey Key, Type Page)[]
        {
            (NavKey.Games, typeof(GamesViewModel)), (NavKey.Device, typeof(DeviceViewModel)),
            (NavKey.Effects, typeof(EffectsViewModel)), (NavKey.Presets, typeof(PresetsViewModel)),
            (NavKey.Settings, typeof(SettingsViewModel)), (NavKey.Diagnostics, typeof(DiagnosticsViewModel)),
            (NavKey.Home, typeof(HomeViewModel)),
        };
        foreach (var (key, page) in pages)
        {
            vm.NavigateCommand.Execute(key);
            Assert.IsType(page, vm.CurrentPage);
            // Exactly one item is marked active, and it is the one just navigated to.
            Assert.Equal(key, Assert.Single(vm.NavItems, n => n.IsActive).Key);
        }

        // The Effects page's ManageProfiles command makes the main window switch to Presets.
        vm.NavigateCommand.Execute(NavKey.Effects);
        ((EffectsViewModel)vm.CurrentPage!).ManageProfilesCommand.Execute(null);
        Assert.IsType<PresetsViewModel>(vm.CurrentPage);
        // Run takes an async lambda, and nothing else in this test awaits.
        await Task.CompletedTask;
    });

    [Fact]
    public Task StartAndStop_RunTheFeedbackAgainstTheBelt_AndTheStatusFollows() => AppRig.Run(async rig =>
    {
        using var vm = rig.Get<MainWindowViewModel>();
        var home = (HomeViewModel)vm.CurrentPage!;

        await vm.StartCommand.ExecuteAsync(null);
        // Start finishes asynchronously, so both view-models are polled until they report running
        // or 15 s pass.
        await AppRig.Until(() => vm.IsRunning && home.IsRunning);
        Assert.False(vm.CanStart);
        Assert.True(vm.IsDeviceConnected);
        Assert.False(vm.ShowDeviceWarning);
        Assert.Equal("Running", home.RuntimeStatusText);
        // Belt.Written records what reached the in-memory port; IDENTIFY shows the device was
        // contacted.
        Assert.Contains("IDENTIFY", rig.Belt.Written);

        await vm.StopCommand.ExecuteAsync(null);
        await AppRig.Until(() => !vm.IsRunning && home.RuntimeStatusText == "Stopped");
        Assert.True(vm.CanStart);
        // SAFE_STOP must be the last line written after Stop.
        Assert.Equal("SAFE_STOP", rig.Belt.Written[^1]);
    });

    [Fact]
    public Task Start_WithoutTheBelt_ShowsTheDeviceErrorBand_AndStartStaysOffered() => AppRig.Run(async rig =>
    {
        // Opening the in-memory port now throws, and its message is expected verbatim as
        // DeviceWarning.
        rig.Belt.OpenError = new InvalidOperationException("No COM port configured or detected.");
        using var vm = rig.Get<MainWindowViewModel>();
        var home = (HomeViewModel)vm.CurrentPage!;

        await vm.StartCommand.ExecuteAsync(null);
        await AppRig.Until(() => vm.ShowDeviceWarning && home.IsRuntimeDanger);
        Assert.Equal("No COM port configured or detected.", vm.DeviceWarning);
        Assert.False(vm.IsRunning);
        Assert.True(vm.CanStart);
        Assert.Equal("Error", home.RuntimeStatusText);
    });

    [Fact]
    public Task ToggleTheme_SwitchesTheVariant_AndSavesIt() => AppRig.Run(async rig =>
    {
        using var vm = rig.Get<MainWindowViewModel>();
        // The test works from either starting theme by comparing against the initial value.
        var wasDark = vm.IsDarkTheme;

        await vm.ToggleThemeCommand.ExecuteAsync(null);
        Assert.Equal(!wasDark, vm.IsDarkTheme);
        Assert.Equal(wasDark ? ThemeVariant.Light : ThemeVariant.Dark, Avalonia.Application.Current!.RequestedThemeVariant);
        // The toggle is also written to the settings file as JSON.
        Assert.Contains($"\"theme\": \"{(wasDark ? "light" : "dark")}\"", File.ReadAllText(rig.Paths.SettingsFile));

        // A second toggle restores the original variant.
        await vm.ToggleThemeCommand.ExecuteAsync(null);
        Assert.Equal(wasDark, vm.IsDarkTheme);
    });
}
