/*
 * Backs the game settings page. It lists automatic detection plus each registered telemetry game
 * as selectable options, and keeps a second list of games whose executables can be located by
 * hand. It loads the current choice from the settings store and writes changes back. Changing
 * SelectedGame runs OnSelectedGameChanged, which refreshes the mode hint and starts a save tracked
 * in PendingSave, unless _isInitializing marks the change as made by the code itself. Locating
 * picks a file, validates it and stores it first in the settings' executable list, after which the
 * shown list is rebuilt from the stored settings.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GaldaVan.App.Services;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Infrastructure.Localization;

namespace GaldaVan.App.ViewModels.Pages;

/// <summary>
/// Pairs a port name with the label shown for it.
/// </summary>
public sealed record RecoverPortOption(string PortName, string Label);

public sealed partial class GameSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Id of the automatic-detection entry, which RebuildOptions always adds as the first item of
    /// GameOptions.
    /// </summary>
    public const string AutoOptionId = "auto";

    private readonly ISettingsStore _settings;
    private readonly ITelemetryProviderRegistry _registry;
    private readonly IExecutablePicker _picker;
    private readonly ILogger<GameSettingsViewModel> _logger;
    /// <summary>
    /// While true, OnSelectedGameChanged still refreshes the mode hint but neither saves nor
    /// changes LocateTarget.
    /// </summary>
    private bool _isInitializing;

    [ObservableProperty]
    private OptionItem? _selectedGame;

    /// <summary>
    /// Never empty after RebuildOptions, which LoadFromSettings relies on when it falls back to
    /// First().
    /// </summary>
    public ObservableCollection<OptionItem> GameOptions { get; } = new();

    /// <summary>
    /// Shares its OptionItem instances with GameOptions, without the automatic entry and the
    /// simulated source.
    /// </summary>
    public ObservableCollection<OptionItem> LocatableGames { get; } = new();

    [ObservableProperty]
    private OptionItem? _locateTarget;

    [ObservableProperty]
    private bool _isManual;

    [ObservableProperty]
    private string _modeHint = string.Empty;

    public ObservableCollection<LocatedExecutableItem> LocatedExecutables { get; } = new();

    [ObservableProperty]
    private bool _hasLocatedExecutables;

    [ObservableProperty]
    private bool _isLocating;

    [ObservableProperty]
    private string _locateStatus = string.Empty;

    [ObservableProperty]
    private bool _locateStatusIsSuccess;

    [ObservableProperty]
    private bool _locateStatusIsError;

    /// <summary>The most recently started settings save.</summary>
    internal Task PendingSave { get; private set; } = Task.CompletedTask;

    public GameSettingsViewModel(
        ISettingsStore settings,
        ITelemetryProviderRegistry registry,
        IExecutablePicker picker,
        ILocalizationService localization,
        ILogger<GameSettingsViewModel> logger)
        : base(localization)
    {
        _settings = settings;
        _registry = registry;
        _picker = picker;
        _logger = logger;

        // RebuildOptions must fill GameOptions first, because LoadFromSettings chooses the
        // selection from it.
        RebuildOptions();
        LoadFromSettings();
    }

    protected override void OnLocalizationChanged()
    {
        // Labels are rebuilt in the new language, and the status message is cleared because it was
        // formatted in the old one.
        RebuildOptions();
        ReloadLocated();
        UpdateModeState();
        SetLocateStatus(string.Empty);
    }

    /// <summary>Resets the game selection to the automatic detection mode.</summary>
    public Task ResetToAutomaticAsync()
    {
        // Suppresses the save that the selection change would start, so that the one explicit save
        // below is the task returned to the caller.
        _isInitializing = true;
        try
        {
            SelectedGame = GameOptions.FirstOrDefault(o => o.Id == AutoOptionId);
        }
        finally
        {
            _isInitializing = false;
        }

        // The same task is stored in PendingSave and returned.
        return PendingSave = SaveSelectionAsync(AutoOptionId);
    }

    [RelayCommand]
    private async Task LocateAsync()
    {
        var target = LocateTarget;
        // Blocks re-entry while a picker is open; the finally block resets IsLocating.
        if (target is null || IsLocating)
        {
            return;
        }

        IsLocating = true;
        try
        {
            var path = await _picker.PickExecutableAsync(
                string.Format(L["settings.game.locate.pickerTitle"], target.Label),
                L["settings.game.locate.fileType"]);

            // An empty or whitespace path is taken as a cancelled dialog.
            if (string.IsNullOrWhiteSpace(path))
            {
                return; // User cancelled the dialog.
            }

            // Save failures are reported inside AddExecutableAsync; this catch covers the picker
            // and the validation.
            await AddExecutableAsync(target.Id, path);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Locating a game executable failed");
            SetLocateStatus(string.Format(L["settings.game.locate.failed"], ex.Message), error: true);
        }
        finally
        {
            IsLocating = false;
        }
    }

    /// <summary>
    /// Validates an executable and stores it as a manual location for a game.
    /// </summary>
    internal async Task AddExecutableAsync(string gameId, string path)
    {
        var descriptor = _registry.Find(gameId);
        // Rejects unknown game ids, paths that yield no process name, and files that do not exist.
        if (descriptor is null || !GameExecutableSetting.TryGetProcessName(path, out var processName) || !File.Exists(path))
        {
            SetLocateStatus(L["settings.game.locate.invalid"], error: true);
            return;
        }

        try
        {
            await _settings.UpdateAsync(s =>
            {
                // Drops any entry for the same game and process name, ignoring case, so locating
                // C:\A\game.exe after D:\B\game.exe replaces the older entry. The new entry goes
                // to index 0 and carries the registry's casing of the game id.
                s.Telemetry.GameExecutables.RemoveAll(e =>
                    string.Equals(e.GameId, gameId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(e.ProcessName, processName, StringComparison.OrdinalIgnoreCase));
                s.Telemetry.GameExecutables.Insert(0, new GameExecutableSetting
                {
                    GameId = descriptor.GameId,
                    Path = path,
                });
                return s;
            });

            _logger.LogInformation("Located {Game} executable: {Path}", descriptor.GameId, path);
            // Rebuilt from the settings so the list matches what was stored.
            ReloadLocated();
            SetLocateStatus(
                string.Format(L["settings.game.locate.added"], L[descriptor.DisplayNameKey], Path.GetFileName(path)),
                success: true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Saving a located game executable failed");
            SetLocateStatus(string.Format(L["settings.game.locate.failed"], ex.Message), error: true);
        }
    }

    [RelayCommand]
    private async Task RemoveLocatedAsync(LocatedExecutableItem? item)
    {
        if (item is null)
        {
            return;
        }

        try
        {
            await _settings.UpdateAsync(s =>
            {
                // Unlike adding, removal matches on the exact path, ignoring case, rather than on
                // the process name.
                s.Telemetry.GameExecutables.RemoveAll(e =>
                    string.Equals(e.GameId, item.GameId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(e.Path, item.Path, StringComparison.OrdinalIgnoreCase));
                return s;
            });

            ReloadLocated();
            SetLocateStatus(string.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Removing a located game executable failed");
            SetLocateStatus(string.Format(L["settings.game.locate.failed"], ex.Message), error: true);
        }
    }

    // ---------- internals ----------

    private async Task SaveSelectionAsync(string optionId)
    {
        try
        {
            await _settings.UpdateAsync(s =>
            {
                // Choosing automatic only sets the flag, so the earlier PreferredGameId remains
                // stored.
                if (optionId == AutoOptionId)
                {
                    s.Telemetry.AutoDetectGame = true;
                }
                else
                {
                    s.Telemetry.AutoDetectGame = false;
                    s.Telemetry.PreferredGameId = optionId;
                }

                return s;
            });

            _logger.LogInformation("Game selection changed to {Selection}", optionId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Saving the game selection failed");
            // Selection save failures use the locate status line as well.
            SetLocateStatus(string.Format(L["settings.game.locate.failed"], ex.Message), error: true);
        }
    }

    private void LoadFromSettings()
    {
        _isInitializing = true;
        try
        {
            var telemetry = _settings.Current.Telemetry;
            // If the stored preferred id matches no option, for example a simulated source that is
            // no longer forced, the selection falls back to the automatic entry.
            var selectedId = telemetry.AutoDetectGame ? AutoOptionId : telemetry.PreferredGameId;
            SelectedGame = GameOptions.FirstOrDefault(o =>
                               string.Equals(o.Id, selectedId, StringComparison.OrdinalIgnoreCase))
                           ?? GameOptions.First();

            // The locate target follows the selected game when that game is locatable, otherwise
            // the first locatable game, or null when there is none.
            LocateTarget = LocatableGames.FirstOrDefault(o => o.Id == SelectedGame.Id)
                           ?? LocatableGames.FirstOrDefault();

            ReloadLocated();
            // Called directly because the toolkit skips the change handler when the assigned value
            // equals the current one.
            UpdateModeState();
        }
        finally
        {
            _isInitializing = false;
        }
    }

    private void RebuildOptions()
    {
        // Restores the caller's flag afterwards, so a call nested inside another initializing
        // section does not clear it early.
        var wasInitializing = _isInitializing;
        _isInitializing = true;
        try
        {
            // Captured before Clear because new OptionItem instances replace the old ones and are
            // matched by id. On the first call from the constructor both ids are null and nothing
            // is restored.
            var selectedId = SelectedGame?.Id;
            var targetId = LocateTarget?.Id;
            var telemetry = _settings.Current.Telemetry;

            GameOptions.Clear();
            LocatableGames.Clear();
            GameOptions.Add(new OptionItem(AutoOptionId, L["settings.game.auto"]));
            foreach (var descriptor in _registry.Descriptors)
            {
                // The descriptor with id fake is treated as the simulated source.
                var isSim = string.Equals(descriptor.GameId, "fake", StringComparison.OrdinalIgnoreCase);

                // The simulated source is only listed when it is forced by the settings.
                if (isSim && !telemetry.IsGameForced(descriptor.GameId))
                {
                    continue;
                }

                var option = new OptionItem(descriptor.GameId, L[descriptor.DisplayNameKey]);
                GameOptions.Add(option);
                // The simulated source can be selected when forced, but is never offered for
                // locating.
                if (!isSim)
                {
                    LocatableGames.Add(option);
                }
            }

            // Restore selection by id.
            if (selectedId is not null)
            {
                SelectedGame = GameOptions.FirstOrDefault(o => o.Id == selectedId) ?? GameOptions.First();
            }

            if (targetId is not null)
            {
                LocateTarget = LocatableGames.FirstOrDefault(o => o.Id == targetId)
                               ?? LocatableGames.FirstOrDefault();
            }
        }
        finally
        {
            _isInitializing = wasInitializing;
        }
    }

    private void ReloadLocated()
    {
        LocatedExecutables.Clear();
        foreach (var setting in _settings.Current.Telemetry.GameExecutables)
        {
            var descriptor = _registry.Find(setting.GameId);
            // Entries whose game id is not in the registry show the raw id.
            var name = descriptor is null ? setting.GameId : L[descriptor.DisplayNameKey];
            LocatedExecutables.Add(new LocatedExecutableItem(setting.GameId, name, setting.Path));
        }

        HasLocatedExecutables = LocatedExecutables.Count > 0;
    }

    private void UpdateModeState()
    {
        var selected = SelectedGame;
        // A null selection counts as automatic mode.
        IsManual = selected is not null && selected.Id != AutoOptionId;
        ModeHint = IsManual
            ? string.Format(L["settings.game.manualHint"], selected!.Label)
            : L["settings.game.autoHint"];
    }

    private void SetLocateStatus(string message, bool success = false, bool error = false)
    {
        // Passing only a message clears both flags; an empty message hides the status.
        LocateStatus = message;
        LocateStatusIsSuccess = success;
        LocateStatusIsError = error;
    }

    partial void OnSelectedGameChanged(OptionItem? value)
    {
        UpdateModeState();
        // The hint is refreshed even during initialization; saving and retargeting are not.
        if (_isInitializing || value is null)
        {
            return;
        }

        // Selecting a game also makes it the target for locating executables.
        if (value.Id != AutoOptionId)
        {
            // Keeps the current target when the chosen game cannot be located, such as the
            // simulated source.
            LocateTarget = LocatableGames.FirstOrDefault(o => o.Id == value.Id) ?? LocateTarget;
        }

        // Not awaited here; each new selection replaces PendingSave, so it always holds the latest
        // save only.
        PendingSave = SaveSelectionAsync(value.Id);
    }
}
