/*
 * These tests exercise the Home, Games, Effects, Settings and Diagnostics view-models against the
 * real services on a fresh AppRig. Each test checks presets, settings or files afterwards.
 * Asynchronous saves are awaited by polling with AppRig.Until. The curve test is the exception: it
 * runs on the UI thread without a container and only renders controls.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using GaldaVan.App.Controls;
using GaldaVan.App.ViewModels;
using GaldaVan.App.ViewModels.Pages;
using GaldaVan.Core.Games;
using GaldaVan.Infrastructure.Localization;

namespace GaldaVan.Tests.App;

/// <summary>The jobs of the Home, Games, Effects, Settings and Diagnostics pages through the real services.</summary>
public class PageViewModelTests
{
    [Fact]
    public Task Home_MasterOnABuiltIn_IsSavedToTheCustomSlot_AndThatBecomesActive() => AppRig.Run(async rig =>
    {
        using var home = rig.Get<HomeViewModel>();
        // After bootstrap the active preset is Balanced.
        Assert.Equal("Balanced", home.ActivePresetName);

        // Changing master on a built-in writes to the "custom" slot, which becomes active. The
        // shown name stays "Balanced", and the built-in keeps 0.75.
        home.MasterIntensity = 0.3;
        // The save runs asynchronously, so the test waits for the active id to change.
        await AppRig.Until(() => rig.ActivePreset.Current!.PresetId == "custom");
        var saved = await rig.Presets.GetPresetAsync("custom");
        Assert.Equal(0.3, saved!.MasterIntensity);
        Assert.False(saved.IsBuiltIn);
        Assert.Equal("Balanced", home.ActivePresetName);
        Assert.Equal(0.3, home.MasterIntensity);
        Assert.Equal(0.75, (await rig.Presets.GetPresetAsync("balanced"))!.MasterIntensity);
    });

    [Fact]
    public Task Home_MasterOnACustomPreset_IsSavedInPlace() => AppRig.Run(async rig =>
    {
        var balanced = (await rig.Presets.GetPresetAsync("balanced"))!;
        // A copy of balanced under a new id with IsBuiltIn false makes a custom preset.
        await rig.Presets.SaveCustomPresetAsync(balanced with { PresetId = "custom-night", IsBuiltIn = false });
        await rig.ActivePreset.SetActiveAsync("custom-night");
        using var home = rig.Get<HomeViewModel>();

        home.MasterIntensity = 0.5;
        await AppRig.Until(() => rig.ActivePreset.Current!.MasterIntensity == 0.5);
        Assert.Equal("custom-night", rig.ActivePreset.Current!.PresetId);
        Assert.Equal(0.5, (await rig.Presets.GetPresetAsync("custom-night"))!.MasterIntensity);
        // Editing a custom preset saves it in place, so no "custom" slot appears.
        Assert.Null(await rig.Presets.GetPresetAsync("custom"));
    });

    [Fact]
    public Task Games_FilterShowsOneSupportStatus_AndTheRunningGameIsMarked() => AppRig.Run(async rig =>
    {
        using var games = rig.Get<GamesViewModel>();
        var all = games.Games.Count;
        // There are three filters in this order, and the All count equals the full list.
        Assert.Equal([GameFilter.All, GameFilter.Supported, GameFilter.Beta], games.Filters.Select(f => f.Kind));
        Assert.Equal(all, games.Filters[0].Count);

        games.SelectFilterCommand.Execute(GameFilter.Beta);
        Assert.NotEmpty(games.Games);
        Assert.All(games.Games, g => Assert.Equal(GameSupportStatus.Beta, g.Status));
        // Each filter's count matches the list it produces.
        Assert.Equal(games.Filters[2].Count, games.Games.Count);
        Assert.Equal(GameFilter.Beta, Assert.Single(games.Filters, f => f.IsActive).Kind);

        games.SelectFilterCommand.Execute(GameFilter.All);
        Assert.Equal(all, games.Games.Count);

        // The state reports "DIRT-RALLY" but the marked entry's id is "dirt-rally", so detection
        // ignores case.
        rig.State.Update(s => s with { GameStatus = s.GameStatus with { GameId = "DIRT-RALLY", IsRunning = true } });
        await AppRig.Until(() => games.Games.Any(g => g.IsDetected));
        Assert.Equal("dirt-rally", Assert.Single(games.Games, g => g.IsDetected).Id);
    });

    [Fact]
    public Task Effects_AnEditIsAutoSaved_ToTheCustomSlot_AndResetRestoresBalanced() => AppRig.Run(async rig =>
    {
        using var fx = rig.Get<EffectsViewModel>();
        // Balanced's gear-change strength is 0.65.
        Assert.Equal(0.65, fx.GearChangeStrength);

        fx.GearChangeStrength = 0.4;
        fx.ReleaseMs = 180;
        // Both edits are saved without a Save command, and success shows once they are stored.
        await AppRig.Until(() => fx.StatusIsSuccess);
        var saved = (await rig.Presets.GetPresetAsync("custom"))!;
        Assert.Equal(0.4, saved.Effects.GearChangeKick.Strength);
        Assert.Equal(180, saved.Effects.BrakeMotor.ReleaseMs);
        Assert.Equal("custom", rig.ActivePreset.Current!.PresetId);
        Assert.Equal("Changes saved.", fx.StatusMessage);
        // The built-in Balanced is left untouched.
        Assert.Equal(0.65, (await rig.Presets.GetPresetAsync("balanced"))!.Effects.GearChangeKick.Strength);

        // Reset restores Balanced's values both in the view-model and in the custom slot.
        await fx.ResetCommand.ExecuteAsync(null);
        Assert.Equal(0.65, fx.GearChangeStrength);
        Assert.Equal(0.65, (await rig.Presets.GetPresetAsync("custom"))!.Effects.GearChangeKick.Strength);
    });

    [Fact]
    public Task Effects_ProfilePicker_SwitchesTheActivePreset_AndShowsItsValues() => AppRig.Run(async rig =>
    {
        using var fx = rig.Get<EffectsViewModel>();
        // The picker is filled asynchronously, so the test waits for the Balanced selection.
        await AppRig.Until(() => fx.SelectedProfile?.Id == "balanced");

        fx.SelectedProfile = fx.ProfileOptions.Single(o => o.Id == "aggressive");
        // Picking Aggressive (master 0.9) activates it without writing the custom slot.
        await AppRig.Until(() => fx.MasterIntensity == 0.9);
        Assert.Equal("aggressive", rig.ActivePreset.Current!.PresetId);
        Assert.Null(await rig.Presets.GetPresetAsync("custom"));
    });

    [Fact]
    public Task Effects_CurvesDraw_WhenThePlotIsSmallerThanALabel() => AppRig.OnUiThread(() =>
    {
        // One curve is 40 wide and the other 30 high, smaller than a label. The test passes if
        // measure, arrange and render throw nothing.
        CurveField[] curves =
        [
            new BrakeReleaseCurve { ReleaseCurve = GaldaVan.Core.Presets.BrakeReleaseCurve.Exponential, Width = 40, Height = 100 },
            new BrakeResponseCurve { Width = 300, Height = 30 },
        ];
        foreach (var curve in curves)
        {
            // The brushes are set directly on each control; the rig's application is a bare
            // Avalonia.Application.
            curve.LabelBrush = curve.GuideBrush = curve.GridBrush = Brushes.Gray;
            curve.Measure(Size.Infinity);
            curve.Arrange(new Rect(curve.DesiredSize));
            // A 300 by 100 target covers the larger dimension of both curves.
            using var bitmap = new RenderTargetBitmap(new PixelSize(300, 100));
            bitmap.Render(curve);
        }
        return Task.CompletedTask;
    });

    [Fact]
    public Task Settings_LanguageChoice_IsSaved_AndEveryOpenViewModelSwitchesItsTexts() => AppRig.Run(async rig =>
    {
        using var main = rig.Get<MainWindowViewModel>();
        main.NavigateCommand.Execute(NavKey.Settings);
        var settings = (SettingsViewModel)main.CurrentPage!;

        // Picking Spanish switches the texts of every open view-model, which the test detects
        // through the main window's first nav title.
        settings.SelectedLanguage = settings.LanguageOptions.Single(o => o.Id == "es-ES");
        await AppRig.Until(() => main.NavItems[0].Title == "Inicio");
        Assert.Equal("es-ES", rig.Get<ILocalizationService>().CurrentCulture);
        Assert.Equal("Ajustes", settings.L["nav.settings"]);
        Assert.Equal("Español", settings.SelectedLanguage.Label);
        // The choice is also persisted to the settings file.
        Assert.Contains("\"language\": \"es-ES\"", File.ReadAllText(rig.Paths.SettingsFile));
    });

    [Fact]
    public Task Settings_Save_StoresTheValues() => AppRig.Run(async rig =>
    {
        using var settings = rig.Get<SettingsViewModel>();
        // These setters only change the view-model; SaveCommand writes them.
        settings.UdpPort = 20800;
        settings.MinimizeToTray = true;
        settings.SelectThemeCommand.Execute("light");

        await settings.SaveCommand.ExecuteAsync(null);
        Assert.True(settings.StatusIsSuccess);
        var file = File.ReadAllText(rig.Paths.SettingsFile);
        Assert.Contains("\"udpPort\": 20800", file);
        Assert.Contains("\"minimizeToTray\": true", file);
        Assert.Contains("\"theme\": \"light\"", file);
    });

    [Fact]
    public Task Settings_AnEditMadeWhileASaveAwaitsTheStore_IsSavedToo() => AppRig.Run(async rig =>
    {
        using var settings = rig.Get<SettingsViewModel>();
        // The save is started but not awaited, so CloseToTray is edited while the store is still
        // busy. The file is polled because that edit may land in a later save.
        var saving = settings.SaveAsync();
        settings.CloseToTray = true;
        await saving;
        await AppRig.Until(() => File.ReadAllText(rig.Paths.SettingsFile).Contains("\"closeToTray\": true"));
    });

    [Fact]
    public Task Diagnostics_CreateZip_WritesItIntoTheDataFolder_AndAFailureIsShown() => AppRig.Run(async rig =>
    {
        using var diagnostics = rig.Get<DiagnosticsViewModel>();

        await diagnostics.CreateZipCommand.ExecuteAsync(null);
        // The zip goes into the data folder's diagnostics directory and contains settings.json.
        Assert.Equal(rig.Paths.DiagnosticsDirectory, Path.GetDirectoryName(diagnostics.LastZipPath));
        using (var zip = ZipFile.OpenRead(diagnostics.LastZipPath))
            Assert.Contains(zip.Entries, e => e.FullName == "settings.json");
        Assert.False(diagnostics.HasError);

        Directory.Delete(rig.Paths.DiagnosticsDirectory, recursive: true);
        // A file now occupies the directory's path, so the next zip cannot be written there.
        await File.WriteAllTextAsync(rig.Paths.DiagnosticsDirectory, "not a folder");
        await diagnostics.CreateZipCommand.ExecuteAsync(null);
        Assert.True(diagnostics.HasError);
        Assert.StartsWith("The diagnostics zip could not be created:", diagnostics.LastError);
        // After the failure the error text is shown and the busy flag is cleared.
        Assert.False(diagnostics.IsBusy);
    });
}
