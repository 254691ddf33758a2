/*
 * Backs the profiles page: it mirrors the repository's presets as a collection of PresetItem cards
 * and keeps their active flag, the custom-profile counter and a timed status band in step with the
 * active-preset service. The constructor subscribes to active-preset changes and starts an
 * unawaited load. Each command that changes data writes through the repository or the
 * active-preset service and then calls LoadAsync, which rebuilds every card. The rename and delete
 * commands only flip per-card flags until they are committed. Dispose must run to detach the
 * service handler and stop the status timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GaldaVan.App.Services;
using GaldaVan.Application.Services;
using GaldaVan.Core.Presets;
using GaldaVan.Infrastructure.Localization;

namespace GaldaVan.App.ViewModels.Pages;

/// <summary>
/// View model for the Presets page (R15.3): the grid of reusable profiles, the active/standby state
/// and the profile management actions (activate, rename, duplicate, delete, add). Active selection is
/// delegated to the process-wide <see cref="IActivePresetService"/>; edits go through
/// <see cref="IPresetRepository"/>.
/// </summary>
public sealed partial class PresetsViewModel : ViewModelBase
{
    private readonly IPresetRepository _repository;
    private readonly IActivePresetService _activePreset;
    private readonly INavigationService _navigation;
    private readonly ILocalizationService _localization;
    private readonly ILogger<PresetsViewModel> _logger;
    /// <summary>
    /// Kept as a field so that Dispose can remove the same delegate instance it added.
    /// </summary>
    private readonly EventHandler<PresetDefinition> _onActivePresetChanged;
    /// <summary>
    /// Clears the status band four seconds after the most recent SetStatus call.
    /// </summary>
    private readonly DispatcherTimer _statusTimer;

    /// <summary>
    /// New profiles start from this preset's settings, and deleting the active profile falls back
    /// to the same id.
    /// </summary>
    private const string NewProfileBaseId = "balanced";
    private const string FallbackActiveId = "balanced";

    public PresetsViewModel(
        IPresetRepository repository,
        IActivePresetService activePreset,
        INavigationService navigation,
        ILocalizationService localization,
        ILogger<PresetsViewModel> logger) : base(localization)
    {
        _repository = repository;
        _activePreset = activePreset;
        _navigation = navigation;
        _localization = localization;
        _logger = logger;

        _statusTimer = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(4) };
        _statusTimer.Tick += OnStatusTimerTick;

        // The handler ignores the preset it is given and queues UpdateActiveState on the UI
        // thread, which then reads the service's Current.
        _onActivePresetChanged = (_, _) => Dispatcher.UIThread.Post(UpdateActiveState);
        _activePreset.ActivePresetChanged += _onActivePresetChanged;

        // The task is discarded because LoadAsync catches its own exceptions and reports them
        // through HasError.
        _ = LoadAsync();
    }

    /// <summary>The grid of profiles.</summary>
    public ObservableCollection<PresetItem> Presets { get; } = [];

    /// <summary>The profile currently active.</summary>
    [ObservableProperty]
    private PresetItem? _selectedPreset;

    /// <summary>Whether the preset list is being (re)loaded.</summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>Whether the list failed to load.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmptyState))]
    private bool _hasError;

    /// <summary>Whether no profiles are present.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmptyState))]
    private bool _isEmpty;

    /// <summary>Whether the card for the load error or the empty list is shown.</summary>
    public bool ShowEmptyState => HasError || IsEmpty;

    /// <summary>Whether another custom profile can still be added.</summary>
    [ObservableProperty]
    private bool _canAddProfile;

    /// <summary>Human-readable "used / max" counter for custom profiles.</summary>
    [ObservableProperty]
    private string _profileCountLabel = string.Empty;

    /// <summary>Transient status message (save confirmations, guard rails).</summary>
    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>Whether the status band is rendered.</summary>
    public bool HasStatus => !string.IsNullOrEmpty(StatusMessage);

    /// <summary>Whether the transient status message is an error (rendered in the danger tone) or a confirmation.</summary>
    [ObservableProperty]
    private bool _statusIsError;

    /// <summary>Maximum number of custom profiles allowed (from the repository).</summary>
    public int MaxCustomProfiles => _repository.MaxCustomPresets;

    /// <summary>
    /// HasStatus is a computed property, so its change has to be raised by hand whenever
    /// StatusMessage changes.
    /// </summary>
    partial void OnStatusMessageChanged(string value) => OnPropertyChanged(nameof(HasStatus));

    /// <summary>Makes the given profile the active one.</summary>
    [RelayCommand]
    public async Task ActivateAsync(PresetItem? item)
    {
        // Clicking the card that is already active does nothing.
        if (item is null || item.IsActive)
        {
            return;
        }

        try
        {
            await _activePreset.SetActiveAsync(item.PresetId);
            // The flags are refreshed at once instead of waiting for the posted change handler to
            // run.
            UpdateActiveState();
        }
        catch (Exception ex)
        {
            // A failed activation is only logged, and no status message is shown.
            _logger.LogError(ex, "Failed to activate preset {Id}", item.PresetId);
        }
    }

    /// <summary>Creates a new editable custom profile starting from the Balanced defaults.</summary>
    [RelayCommand]
    public async Task AddProfileAsync()
    {
        // CanAddProfile comes from UpdateCounts. The repository can still refuse with
        // PresetLimitReachedException, which is handled below.
        if (!CanAddProfile)
        {
            return;
        }

        try
        {
            // If the base preset is not found, a default PresetDefinition is used instead.
            var source = await _repository.GetPresetAsync(NewProfileBaseId) ?? new PresetDefinition();
            var id = GenerateCustomId();
            var name = GenerateCustomName();
            // The record copy keeps every setting of the source and replaces only its identity
            // fields: a new id, the custom flag, a name shared by both cultures, an empty
            // description and the creation time.
            var draft = source with
            {
                PresetId = id,
                IsBuiltIn = false,
                DisplayName = NameDict(name),
                Description = new Dictionary<string, string>(),
                CreatedUtc = System.DateTimeOffset.UtcNow,
            };
            await _repository.SaveCustomPresetAsync(draft);
            // The reload selects the new card and opens it straight into inline rename so the user
            // can name it.
            await LoadAsync(selectId: id, renameSelected: true);
        }
        catch (PresetLimitReachedException)
        {
            // The localized message is filled with the limit, so with a limit of 5 it reports 5.
            SetStatus(string.Format(L["presets.limitReached"], MaxCustomProfiles), error: true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add a custom profile");
            SetStatus(L["common.saveError"], error: true);
        }
    }

    /// <summary>Creates an editable copy of the given profile.</summary>
    [RelayCommand]
    public async Task DuplicateAsync(PresetItem? item)
    {
        if (item is null || !CanAddProfile)
        {
            return;
        }

        try
        {
            var source = await _repository.GetPresetAsync(item.PresetId);
            if (source is null)
            {
                // If the source preset vanished between listing and copying, the command ends
                // quietly without a status message.
                return;
            }

            var id = GenerateCustomId();
            var name = MakeCopyName(item.DisplayName);
            var copy = source with
            {
                PresetId = id,
                IsBuiltIn = false,
                DisplayName = NameDict(name),
                Description = new Dictionary<string, string>(),
                CreatedUtc = System.DateTimeOffset.UtcNow,
            };
            await _repository.SaveCustomPresetAsync(copy);
            await LoadAsync(selectId: id, renameSelected: true);
        }
        catch (PresetLimitReachedException)
        {
            SetStatus(string.Format(L["presets.limitReached"], MaxCustomProfiles), error: true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to duplicate preset {Id}", item.PresetId);
            SetStatus(L["common.saveError"], error: true);
        }
    }

    /// <summary>Activates the profile and opens its effect stack so it can be edited.</summary>
    [RelayCommand]
    public async Task EditAsync(PresetItem? item)
    {
        if (item is null || item.IsBuiltIn)
        {
            return;
        }

        try
        {
            // Editing needs the profile to be active, so it is activated first when it is not.
            if (!item.IsActive)
            {
                await _activePreset.SetActiveAsync(item.PresetId);
                UpdateActiveState();
            }

            _navigation.RequestNavigate(NavKey.Effects);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open preset {Id} for editing", item.PresetId);
        }
    }

    /// <summary>Begins inline rename of the given profile name field.</summary>
    [RelayCommand]
    public void BeginRename(PresetItem? item)
    {
        if (item is null || item.IsBuiltIn)
        {
            return;
        }

        // Only one card may be in an edit or delete prompt at a time, so every card's prompts are
        // closed before this one opens.
        foreach (var p in Presets)
        {
            p.IsEditing = false;
            p.IsConfirmingDelete = false;
        }

        // The text box starts from the current name.
        item.EditName = item.DisplayName;
        item.IsEditing = true;
    }

    /// <summary>Cancels the inline rename editing.</summary>
    [RelayCommand]
    public void CancelRename(PresetItem? item)
    {
        if (item is null)
        {
            return;
        }

        item.IsEditing = false;
    }

    /// <summary>Commits the inline rename, validates the name and closes the editing state.</summary>
    [RelayCommand]
    public async Task CommitRenameAsync(PresetItem? item)
    {
        if (item is null || item.IsBuiltIn)
        {
            return;
        }

        // The name is trimmed and then clipped to 40 characters, so "  Night  " becomes "Night"
        // and a 50-character name keeps its first 40 characters.
        var newName = (item.EditName ?? string.Empty).Trim();
        if (newName.Length > 40)
        {
            newName = newName[..40];
        }

        // Rejected input (empty name) or unchanged name: just close the inline editor.
        if (string.IsNullOrWhiteSpace(newName) ||
            string.Equals(newName, item.DisplayName, System.StringComparison.Ordinal))
        {
            item.IsEditing = false;
            return;
        }

        try
        {
            var def = await _repository.GetPresetAsync(item.PresetId);
            if (def is null)
            {
                item.IsEditing = false;
                return;
            }

            var updated = def with { DisplayName = NameDict(newName) };
            // The renamed definition is saved under the same PresetId.
            await _repository.SaveCustomPresetAsync(updated);

            if (item.IsActive)
            {
                // When the renamed profile is active, its id is set again after the save so the
                // active-preset service is asked for it afresh.
                await _activePreset.SetActiveAsync(item.PresetId);
            }

            // The reload replaces every card, the edited one included.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to rename preset {Id}", item.PresetId);
            SetStatus(L["common.saveError"], error: true);
            // On failure the editor is closed, and the name shown stays the old one.
            item.IsEditing = false;
        }
    }

    /// <summary>Asks for permanent-delete confirmation for the given profile.</summary>
    [RelayCommand]
    public void RequestDelete(PresetItem? item)
    {
        if (item is null || item.IsBuiltIn)
        {
            return;
        }

        foreach (var p in Presets)
        {
            p.IsEditing = false;
            // Every card leaves rename, but only the other cards lose a pending delete prompt.
            if (!ReferenceEquals(p, item))
            {
                p.IsConfirmingDelete = false;
            }
        }

        item.IsConfirmingDelete = true;
    }

    /// <summary>Cancels the pending delete prompt.</summary>
    [RelayCommand]
    public void CancelDelete(PresetItem? item)
    {
        if (item is null)
        {
            return;
        }

        item.IsConfirmingDelete = false;
    }

    /// <summary>Permanently deletes the given profile after confirmation, no undo (D3).</summary>
    [RelayCommand]
    public async Task ConfirmDeleteAsync(PresetItem? item)
    {
        if (item is null || item.IsBuiltIn)
        {
            return;
        }

        try
        {
            // Deleting the active profile reverts to Balanced before removing it.
            if (item.IsActive)
            {
                // The active profile is switched away before the delete, so the service is never
                // left pointing at a removed id.
                await _activePreset.SetActiveAsync(FallbackActiveId);
            }

            await _repository.DeleteCustomPresetAsync(item.PresetId);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete preset {Id}", item.PresetId);
            SetStatus(L["common.saveError"], error: true);
        }
    }

    /// <summary>
    /// Cards hold culture-dependent text such as the custom subtitle, so a language change rebuilds
    /// them.
    /// </summary>
    protected override void OnLocalizationChanged() => _ = LoadAsync();

    public override void Dispose()
    {
        // Without this the service's event would keep referencing this view model.
        _activePreset.ActivePresetChanged -= _onActivePresetChanged;
        _statusTimer.Stop();
        _statusTimer.Tick -= OnStatusTimerTick;
        base.Dispose();
    }

    /// <summary>
    /// Rebuilds the card list from the repository. When selectId names a card and renameSelected is
    /// set, it opens that card in rename mode.
    /// </summary>
    private async Task LoadAsync(string? selectId = null, bool renameSelected = false)
    {
        IsLoading = true;
        HasError = false;
        try
        {
            var presets = await _repository.GetAllPresetsAsync();
            // The old cards are discarded, so any PresetItem reference held from before a load no
            // longer belongs to Presets.
            Presets.Clear();
            foreach (var p in presets)
            {
                Presets.Add(new PresetItem(p, _localization.CurrentCulture, L["presets.customSubtitle"]));
            }

            // Active flags and counts are derived from the freshly filled list, so they must
            // follow the loop.
            UpdateActiveState();
            UpdateCounts();
            IsEmpty = Presets.Count == 0;

            if (selectId is not null)
            {
                // Ids are compared without case. If the id is not found, nothing is selected for
                // rename.
                var item = Presets.FirstOrDefault(p => string.Equals(p.PresetId, selectId, System.StringComparison.OrdinalIgnoreCase));
                if (item is not null && renameSelected)
                {
                    BeginRename(item);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load presets");
            HasError = true;
            // On error IsEmpty is cleared, yet ShowEmptyState stays true through HasError, so the
            // card shows the load error rather than an empty list.
            IsEmpty = false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void UpdateActiveState()
    {
        var activeId = _activePreset.Current?.PresetId;
        // If no card matches the service's current id, or Current is null, SelectedPreset stays
        // null. If several cards match, the last one wins.
        SelectedPreset = null;
        foreach (var p in Presets)
        {
            p.IsActive = string.Equals(p.PresetId, activeId, System.StringComparison.OrdinalIgnoreCase);
            if (p.IsActive)
            {
                SelectedPreset = p;
            }
        }
    }

    private void UpdateCounts()
    {
        // Example: with 3 custom profiles and a limit of 5, the label reads "3 / 5" and
        // CanAddProfile is true. With 5 of 5 it becomes false.
        var customCount = Presets.Count(p => !p.IsBuiltIn);
        CanAddProfile = customCount < MaxCustomProfiles;
        ProfileCountLabel = string.Format(CultureInfo.CurrentCulture, "{0} / {1}", customCount, MaxCustomProfiles);
    }

    private void SetStatus(string message, bool error = false)
    {
        StatusMessage = message;
        StatusIsError = error;
        // Stop followed by Start restarts the interval, so a new message always gets the full four
        // seconds.
        _statusTimer.Stop();
        _statusTimer.Start();
    }

    private void OnStatusTimerTick(object? sender, System.EventArgs e)
    {
        // The timer fires once per message and then stops until the next SetStatus.
        _statusTimer.Stop();
        StatusMessage = string.Empty;
        StatusIsError = false;
    }

    /// <summary>
    /// A custom name is stored under both the en-US and es-ES keys, so it reads the same in either
    /// language.
    /// </summary>
    private static Dictionary<string, string> NameDict(string name) => new()
    {
        ["en-US"] = name,
        ["es-ES"] = name,
    };

    /// <summary>
    /// Only custom profiles count, so a custom name may match a built-in one. The comparison
    /// ignores case.
    /// </summary>
    private bool IsNameTaken(string name)
        => Presets.Any(p => !p.IsBuiltIn && string.Equals(p.DisplayName, name, System.StringComparison.OrdinalIgnoreCase));

    private string GenerateCustomName()
    {
        // "New profile N" — first free number; falls back to a numbered name past the list size if everything is taken.
        for (var i = 1; i <= MaxCustomProfiles + 1; i++)
        {
            // Example: if the names for 1 and 2 are taken by custom profiles, the name for 3 is
            // returned. Trying one more number than the limit allows for one candidate beyond the
            // limit before the fallback.
            var candidate = string.Format(CultureInfo.CurrentCulture, L["presets.newProfileFormat"], i);
            if (!IsNameTaken(candidate))
            {
                return candidate;
            }
        }

        // The fallback numbers from the total card count, built-ins included, and is not checked
        // for clashes.
        return string.Format(CultureInfo.CurrentCulture, L["presets.newProfileFormat"], Presets.Count + 1);
    }

    private string MakeCopyName(string baseName)
    {
        // The first choice is the localized copy name with no number. After that come " 2", " 3"
        // and onward.
        var candidate = string.Format(CultureInfo.CurrentCulture, L["presets.copyFormat"], baseName);
        if (!IsNameTaken(candidate))
        {
            return candidate;
        }

        for (var i = 2; i <= MaxCustomProfiles + 2; i++)
        {
            var numbered = $"{candidate} {i}";
            if (!IsNameTaken(numbered))
            {
                return numbered;
            }
        }

        // If every numbered variant is taken, the unnumbered copy name is returned even though it
        // clashes.
        return candidate;
    }

    private string GenerateCustomId()
    {
        for (var attempt = 0; attempt < 12; attempt++)
        {
            // The "N" format yields 32 hex digits without hyphens, and the first 8 are kept. The
            // result must not be a built-in id or an id already shown, compared without case.
            var id = "custom-" + System.Guid.NewGuid().ToString("N")[..8];
            if (!_repository.IsBuiltInId(id) && !Presets.Any(p => string.Equals(p.PresetId, id, System.StringComparison.OrdinalIgnoreCase)))
            {
                return id;
            }
        }

        // After 12 clashes, the full 32-digit GUID is used without a further check.
        return "custom-" + System.Guid.NewGuid().ToString("N");
    }
}
