/*
 * Drives the Presets page view model through the shared AppRig. The rig hands out the view model
 * and exposes the preset repository, the active-preset service and the settings, so each test can
 * check both the page's rows and what was stored. Every test first opens the page and waits for
 * loading to end. It then runs page commands and compares the resulting PresetItem rows with the
 * repository, the active preset and the saved settings.
 */
using GaldaVan.App.ViewModels.Pages;

namespace GaldaVan.Tests.App;

/// <summary>The Presets page's jobs through the real preset repository and active-preset service.</summary>
public class PresetsViewModelTests
{
    /// <summary>
    /// Waits until the list is filled and loading has ended, because lookups on an empty or
    /// half-loaded list would throw or find stale rows.
    /// </summary>
    private static async Task<PresetsViewModel> OpenAsync(AppRig rig)
    {
        var vm = rig.Get<PresetsViewModel>();
        await AppRig.Until(() => vm.Presets.Count > 0 && !vm.IsLoading);
        return vm;
    }

    /// <summary>
    /// Single throws when the id is missing or appears twice, so every lookup also checks that the
    /// list holds exactly one row per preset id.
    /// </summary>
    private static PresetItem Item(PresetsViewModel vm, string id) => vm.Presets.Single(p => p.PresetId == id);

    [Fact]
    public Task Activate_MakesTheProfileActive_AndSavesTheChoice() => AppRig.Run(async rig =>
    {
        using var vm = await OpenAsync(rig);
        Assert.True(Item(vm, "balanced").IsActive);

        // Activation must move four things together: the service's current preset, the page
        // selection, the single IsActive flag, and the id stored in settings.
        await vm.ActivateCommand.ExecuteAsync(Item(vm, "comfort"));
        Assert.Equal("comfort", rig.ActivePreset.Current!.PresetId);
        Assert.Same(Item(vm, "comfort"), vm.SelectedPreset);
        Assert.Equal(["comfort"], vm.Presets.Where(p => p.IsActive).Select(p => p.PresetId));
        Assert.Equal("comfort", rig.Settings.Current.ActivePresetId);
    });

    [Fact]
    public Task Duplicate_OpensTheCopyForRename_AndRenameSavesTheName() => AppRig.Run(async rig =>
    {
        using var vm = await OpenAsync(rig);

        await vm.DuplicateCommand.ExecuteAsync(Item(vm, "balanced"));
        // Only built-ins exist at the start, so the duplicate is the sole custom row; "1 / 10" is
        // the custom count against the limit of 10.
        var copy = Assert.Single(vm.Presets, p => p.IsCustom);
        Assert.True(copy.IsEditing);
        Assert.Equal("Balanced (copy)", copy.EditName);
        Assert.Equal("1 / 10", vm.ProfileCountLabel);

        // The padding checks that rename trims the text before saving, both in the repository and
        // in the refreshed row.
        copy.EditName = "  Night drive  ";
        await vm.CommitRenameCommand.ExecuteAsync(copy);
        var saved = await rig.Presets.GetPresetAsync(copy.PresetId);
        Assert.Equal("Night drive", saved!.GetDisplayName("es-ES"));
        Assert.Equal("Night drive", Assert.Single(vm.Presets, p => p.IsCustom).DisplayName);
        // Renaming must leave the rest of the stored copy untouched, checked here through its
        // master intensity.
        Assert.Equal(0.75, saved.MasterIntensity);
    });

    [Fact]
    public Task Delete_AfterConfirmation_RemovesTheActiveProfile_AndFallsBackToBalanced() => AppRig.Run(async rig =>
    {
        using var vm = await OpenAsync(rig);
        await vm.AddProfileCommand.ExecuteAsync(null);
        var added = Assert.Single(vm.Presets, p => p.IsCustom);
        Assert.Equal("New profile 1", added.DisplayName);
        await vm.ActivateCommand.ExecuteAsync(added);

        // RequestDelete only switches the row into a confirming state; nothing is removed until
        // ConfirmDelete, and removing the active profile must make "balanced" active again.
        vm.RequestDeleteCommand.Execute(added);
        Assert.True(added.IsConfirmingDelete);
        Assert.False(added.IsNormalMode);
        await vm.ConfirmDeleteCommand.ExecuteAsync(added);

        Assert.DoesNotContain(vm.Presets, p => p.IsCustom);
        Assert.Null(await rig.Presets.GetPresetAsync(added.PresetId));
        Assert.Equal("balanced", rig.ActivePreset.Current!.PresetId);
        Assert.True(Item(vm, "balanced").IsActive);
    });

    [Fact]
    public Task BuiltInProfiles_CannotBeRenamedOrDeleted() => AppRig.Run(async rig =>
    {
        using var vm = await OpenAsync(rig);
        var balanced = Item(vm, "balanced");

        // Rename, delete request and confirm are all tried on a built-in; none may change its
        // mode, remove it from the repository, or change the three-row list.
        vm.BeginRenameCommand.Execute(balanced);
        vm.RequestDeleteCommand.Execute(balanced);
        await vm.ConfirmDeleteCommand.ExecuteAsync(balanced);

        Assert.True(balanced.IsNormalMode);
        Assert.NotNull(await rig.Presets.GetPresetAsync("balanced"));
        Assert.Equal(3, vm.Presets.Count);
    });

    [Fact]
    public Task Limit_StopsAdding_AndARefusedSaveShowsTheLimit() => AppRig.Run(async rig =>
    {
        // Nine customs are saved before the page opens, so it loads with room for one more; the
        // tenth is then saved behind its back, leaving its CanAddProfile out of date.
        var balanced = (await rig.Presets.GetPresetAsync("balanced"))!;
        for (var i = 0; i < 9; i++)
            await rig.Presets.SaveCustomPresetAsync(balanced with { PresetId = $"custom-{i}", IsBuiltIn = false });
        using var stale = await OpenAsync(rig);
        Assert.True(stale.CanAddProfile);

        await rig.Presets.SaveCustomPresetAsync(balanced with { PresetId = "custom-9", IsBuiltIn = false });
        // The stale page still lets Duplicate reach the repository, whose refusal must surface as
        // an error status carrying the limit text.
        await stale.DuplicateCommand.ExecuteAsync(Item(stale, "balanced"));
        Assert.True(stale.StatusIsError);
        Assert.Equal("You can keep up to 10 custom profiles.", stale.StatusMessage);

        // A freshly opened page sees all ten customs, disables adding, and AddProfile must not
        // create an eleventh.
        using var vm = await OpenAsync(rig);
        Assert.False(vm.CanAddProfile);
        Assert.Equal("10 / 10", vm.ProfileCountLabel);
        await vm.AddProfileCommand.ExecuteAsync(null);
        Assert.Equal(10, (await rig.Presets.GetCustomPresetsAsync()).Count);
    });
}
