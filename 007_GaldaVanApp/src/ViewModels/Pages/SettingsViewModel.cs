/*
 * Backs the settings page by copying stored settings into observable properties and writing user
 * edits back through a debounced save. Each edit restarts a 300 ms timer, and when it fires one
 * SaveAsync writes every field to the store, applies the theme and reloads the language. The
 * _isInitializing flag silences change handling while values are loaded, reset or the option lists
 * are rebuilt, so those bulk assignments never start a save. Update state arrives through the
 * update service's StateChanged event and LastResult and is turned into localized status text.
 * Manual update checks and installs are blocked from overlapping by busy flags.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GaldaVan.Application.Orchestration;
using GaldaVan.Core.Hosting;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Updates;
using GaldaVan.Infrastructure.Localization;

namespace GaldaVan.App.ViewModels.Pages;

public sealed partial class SettingsViewModel : ViewModelBase
{
    private readonly ISettingsStore _settings;
    private readonly ILocalizationService _localization;
    private readonly IStartupService _startup;
    private readonly IUpdateService _updates;
    private readonly IUpdateInstaller _installer;
    private readonly ILogger<SettingsViewModel> _logger;
    /// <summary>
    /// Restarted on every edit, so a burst of changes inside 300 ms produces a single save.
    /// </summary>
    private readonly DispatcherTimer _autoSaveTimer;
    /// <summary>
    /// Clears the success message three seconds after a save succeeds.
    /// </summary>
    private readonly DispatcherTimer _statusTimer;
    /// <summary>
    /// While true, OnSettingsPropertyChanged ignores every change. LoadFromSettings,
    /// InitializeOptions and ResetAsync set it.
    /// </summary>
    private bool _isInitializing;
    /// <summary>
    /// Together with _saveAgain, this lets only one SaveAsync run at a time, with at most one rerun
    /// queued behind it.
    /// </summary>
    private bool _isSaving;
    private bool _saveAgain;

    /// <summary>
    /// Optional. When present it is disposed with this view model and reset to automatic by
    /// ResetAsync.
    /// </summary>
    public GameSettingsViewModel? Game { get; }

    public ObservableCollection<OptionItem> LanguageOptions { get; } = new();
    public ObservableCollection<OptionItem> ThemeOptions { get; } = new();

    /// <summary>
    /// These placeholder selections exist so that InitializeOptions can read an Id before any
    /// option list has been built.
    /// </summary>
    [ObservableProperty] private OptionItem _selectedLanguage = new("system", "System");
    [ObservableProperty] private OptionItem _selectedTheme = new("system", "System");
    [ObservableProperty] private bool _launchOnStartup;
    [ObservableProperty] private bool _minimizeToTray;
    [ObservableProperty] private bool _closeToTray;
    [ObservableProperty] private bool _startMinimized;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool _statusIsSuccess;
    [ObservableProperty] private bool _statusIsError;
    /// <summary>
    /// Holds only until LoadFromSettings overwrites it with the stored port.
    /// </summary>
    [ObservableProperty] private int _udpPort = 20777;
    [ObservableProperty] private bool _updatesEnabled;
    [ObservableProperty] private bool _checkUpdatesOnStartup;
    [ObservableProperty] private bool _autoInstallUpdates;
    [ObservableProperty] private string _appVersion = string.Empty;
    [ObservableProperty] private string _updateStatusMessage = string.Empty;
    [ObservableProperty] private bool _updateStatusIsError;
    [ObservableProperty] private bool _updateAvailable;
    [ObservableProperty] private bool _isCheckingUpdates;
    [ObservableProperty] private bool _updateActionInProgress;

    /// <summary>
    /// Order matters here. The option lists must exist before LoadFromSettings looks up ids. The
    /// PropertyChanged handler is attached after every initial assignment, so none of those
    /// assignments can schedule a save.
    /// </summary>
    public SettingsViewModel(
        ISettingsStore settings,
        ILocalizationService localization,
        IStartupService startup,
        IUpdateService updates,
        IUpdateInstaller installer,
        ILogger<SettingsViewModel> logger,
        GameSettingsViewModel? game = null)
        : base(localization)
    {
        _settings = settings;
        Game = game;
        _localization = localization;
        _startup = startup;
        _updates = updates;
        _installer = installer;
        _logger = logger;
        _autoSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _autoSaveTimer.Tick += OnAutoSaveTick;
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _statusTimer.Tick += OnStatusTimerTick;

        InitializeOptions();
        LoadFromSettings();
        AppVersion = _updates.CurrentVersion;
        _updates.StateChanged += OnUpdateStateChanged;
        ApplyUpdateResult(_updates.LastResult);
        PropertyChanged += OnSettingsPropertyChanged;
        SetStatus(string.Empty, error: false);
    }

    /// <summary>
    /// Rebuilds the option labels in the new language while keeping the selected ids, then
    /// re-renders the update status text.
    /// </summary>
    protected override void OnLocalizationChanged()
    {
        InitializeOptions();
        ApplyUpdateResult(_updates.LastResult);
    }

    /// <summary>
    /// The change handler is detached first so that the flush below cannot reschedule a save. A
    /// pending auto-save is started but not awaited.
    /// </summary>
    public override void Dispose()
    {
        _updates.StateChanged -= OnUpdateStateChanged;
        PropertyChanged -= OnSettingsPropertyChanged;
        if (_autoSaveTimer.IsEnabled)
        {
            _autoSaveTimer.Stop();
            _ = SaveAsync();
        }
        _autoSaveTimer.Tick -= OnAutoSaveTick;
        _statusTimer.Stop();
        _statusTimer.Tick -= OnStatusTimerTick;
        Game?.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// A stored language or theme id with no matching option falls back to the first entry, which
    /// is "system".
    /// </summary>
    private void LoadFromSettings()
    {
        _isInitializing = true;

        try
        {
            var settingsValue = _settings.Current;

            SelectedLanguage = LanguageOptions.FirstOrDefault(option => option.Id == settingsValue.Language)
                ?? LanguageOptions.First();

            SelectedTheme = ThemeOptions.FirstOrDefault(option => option.Id == settingsValue.Theme)
                ?? ThemeOptions.First();

            LaunchOnStartup = settingsValue.LaunchOnStartup;
            MinimizeToTray = settingsValue.MinimizeToTray;
            CloseToTray = settingsValue.CloseToTray;
            StartMinimized = settingsValue.StartMinimized;
            UdpPort = settingsValue.Telemetry.Network.UdpPort;
            UpdatesEnabled = settingsValue.Updates.Enabled;
            CheckUpdatesOnStartup = settingsValue.Updates.CheckOnStartup;
            AutoInstallUpdates = settingsValue.Updates.AutoInstall;
        }
        finally
        {
            _isInitializing = false;
        }
    }

    private void InitializeOptions()
    {
        // Restores the caller's value instead of clearing it, so a rebuild during LoadFromSettings
        // or ResetAsync does not re-enable auto-save early. A rebuild during SaveAsync is muted
        // here too, so it starts no new save.
        var previous = _isInitializing;
        _isInitializing = true;
        try
        {
            // The ids are captured before the lists are cleared because the rebuild creates new
            // OptionItem instances. The selections are then re-pointed at the new instances so
            // each one matches an item in its list.
            var selectedLanguageId = SelectedLanguage?.Id ?? "system";
            var selectedThemeId = SelectedTheme?.Id ?? "system";

            LanguageOptions.Clear();
            LanguageOptions.Add(new OptionItem("system", L["settings.language.system"]));
            LanguageOptions.Add(new OptionItem("en-US", L["settings.language.en"]));
            LanguageOptions.Add(new OptionItem("es-ES", L["settings.language.es"]));

            ThemeOptions.Clear();
            ThemeOptions.Add(new OptionItem("system", L["settings.theme.system"]));
            ThemeOptions.Add(new OptionItem("light", L["settings.theme.light"]));
            ThemeOptions.Add(new OptionItem("dark", L["settings.theme.dark"]));

            SelectedLanguage = LanguageOptions.FirstOrDefault(option => option.Id == selectedLanguageId)
                ?? LanguageOptions.First();

            SelectedTheme = ThemeOptions.FirstOrDefault(option => option.Id == selectedThemeId)
                ?? ThemeOptions.First();
        }
        finally
        {
            _isInitializing = previous;
        }
    }

    /// <summary>
    /// Only user-editable fields schedule a save. Status and update display properties, and L, are
    /// skipped; otherwise the SetStatus call at the end of each save would schedule the next save,
    /// looping forever.
    /// </summary>
    private void OnSettingsPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_isInitializing)
        {
            return;
        }

        // A null name means that all properties changed. It is ignored rather than treated as an
        // edit.
        if (e.PropertyName is null)
        {
            return;
        }

        switch (e.PropertyName)
        {
            case nameof(StatusMessage):
            case nameof(StatusIsError):
            case nameof(StatusIsSuccess):
            case nameof(UpdateAvailable):
            case nameof(AppVersion):
            case nameof(UpdateStatusMessage):
            case nameof(UpdateStatusIsError):
            case nameof(IsCheckingUpdates):
            case nameof(UpdateActionInProgress):
            case nameof(L):
                return;
        }

        ScheduleAutoSave();
    }

    private void OnStatusTimerTick(object? sender, EventArgs e)
    {
        _statusTimer.Stop();
        SetStatus(string.Empty, error: false);
    }

    /// <summary>
    /// Stopping and then starting restarts the full interval. For example, three toggles 100 ms
    /// apart lead to one save 300 ms after the last toggle.
    /// </summary>
    private void ScheduleAutoSave()
    {
        _autoSaveTimer.Stop();
        _autoSaveTimer.Start();
    }

    /// <summary>
    /// DispatcherTimer repeats until stopped, so it is stopped here to make each scheduled save
    /// fire only once.
    /// </summary>
    private void OnAutoSaveTick(object? sender, EventArgs e)
    {
        _autoSaveTimer.Stop();
        _ = SaveAsync();
    }

    private void SetStatus(string message, bool success = false, bool error = false)
    {
        StatusMessage = message;
        StatusIsSuccess = success;
        StatusIsError = error;
    }

    /// <summary>
    /// This generated hook is not muted by _isInitializing. The theme is therefore applied at once
    /// on every selection, including during load and reset, before any save stores it.
    /// </summary>
    partial void OnSelectedThemeChanged(OptionItem value)
    {
        ApplyTheme();
    }

    [RelayCommand]
    public async Task SaveAsync()
    {
        // A save requested while another is running runs once that one ends, so an edit made
        // during the save is stored too.
        if (_isSaving)
        {
            _saveAgain = true;
            return;
        }

        _isSaving = true;
        try
        {
            try
            {
                // Startup registration sits outside the store update, and its failure is only
                // logged, so the remaining settings are still saved when it fails.
                _startup.SetEnabled(LaunchOnStartup);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Startup toggle failed");
            }

            // Every field is written on each save, not just the one that changed.
            await _settings.UpdateAsync(settings =>
            {
                settings.Language = SelectedLanguage.Id;
                settings.Theme = SelectedTheme.Id;
                settings.LaunchOnStartup = LaunchOnStartup;
                settings.MinimizeToTray = MinimizeToTray;
                settings.CloseToTray = CloseToTray;
                settings.StartMinimized = StartMinimized;
                settings.Telemetry.Network.UdpPort = UdpPort;
                settings.Updates.Enabled = UpdatesEnabled;
                settings.Updates.CheckOnStartup = CheckUpdatesOnStartup;
                settings.Updates.AutoInstall = AutoInstallUpdates;
                return settings;
            });

            ApplyTheme();
            // If loading the language throws, the settings are already stored, yet the page shows
            // the save error.
            await _localization.LoadAsync(SelectedLanguage.Id);
            SetStatus(L["common.changesSaved"], success: true);
            _statusTimer.Stop();
            _statusTimer.Start();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save settings");
            // A success timer still running would clear this error.
            _statusTimer.Stop();
            SetStatus(L["common.saveError"], error: true);
        }
        finally
        {
            _isSaving = false;
            // The queued rerun is started without awaiting and picks up the values as they stand
            // at that point.
            if (_saveAgain)
            {
                _saveAgain = false;
                _ = SaveAsync();
            }
        }
    }

    [RelayCommand]
    public async Task ResetAsync()
    {
        // The defaults are assigned under the guard so that each assignment does not schedule its
        // own save. One explicit save follows instead.
        var defaults = AppSettings.CreateDefault();

        _isInitializing = true;
        try
        {
            SelectedLanguage = LanguageOptions.FirstOrDefault(option => option.Id == defaults.Language)
                ?? LanguageOptions.First();

            SelectedTheme = ThemeOptions.FirstOrDefault(option => option.Id == defaults.Theme)
                ?? ThemeOptions.First();

            LaunchOnStartup = defaults.LaunchOnStartup;
            MinimizeToTray = defaults.MinimizeToTray;
            CloseToTray = defaults.CloseToTray;
            StartMinimized = defaults.StartMinimized;
            UdpPort = defaults.Telemetry.Network.UdpPort;
            UpdatesEnabled = defaults.Updates.Enabled;
            CheckUpdatesOnStartup = defaults.Updates.CheckOnStartup;
            AutoInstallUpdates = defaults.Updates.AutoInstall;
        }
        finally
        {
            _isInitializing = false;
        }

        // The game settings are reset only after the app settings have been saved.
        await SaveAsync();
        if (Game is not null)
            await Game.ResetToAutomaticAsync();
    }

    /// <summary>
    /// A null or unknown id is ignored. A match sets SelectedTheme, which applies the theme at once
    /// and schedules an auto-save.
    /// </summary>
    [RelayCommand]
    private void SelectTheme(string? id)
    {
        if (id is null)
        {
            return;
        }

        var option = ThemeOptions.FirstOrDefault(themeOption => themeOption.Id == id);
        if (option is not null)
        {
            SelectedTheme = option;
        }
    }

    private void ApplyTheme()
    {
        // The id is compared case-insensitively, and any id other than light or dark, "system"
        // included, maps to ThemeVariant.Default.
        var variant = SelectedTheme.Id.ToLowerInvariant() switch
        {
            "light" => ThemeVariant.Light,
            "dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };

        // When no Application instance exists, nothing is applied.
        var application = Avalonia.Application.Current;
        if (application is not null)
        {
            application.RequestedThemeVariant = variant;
        }
    }

    /// <summary>
    /// The event may be raised off the UI thread. Bound properties are only updated on it, either
    /// directly or through a posted callback.
    /// </summary>
    private void OnUpdateStateChanged(object? sender, UpdateCheckResult result)
    {
        if (Dispatcher.UIThread.CheckAccess())
        {
            ApplyUpdateResult(result);
        }
        else
        {
            Dispatcher.UIThread.Post(() => ApplyUpdateResult(result));
        }
    }

    [RelayCommand]
    public async Task CheckForUpdatesAsync()
    {
        // The check returns early while another check or an install is running, so the two never
        // overlap.
        if (IsCheckingUpdates || UpdateActionInProgress)
        {
            return;
        }

        IsCheckingUpdates = true;
        UpdateStatusIsError = false;
        // The progress text is set before the await so that it is visible while the check runs.
        UpdateStatusMessage = L["settings.updates.checking"];
        try
        {
            var result = await _updates.CheckForUpdatesAsync(manual: true);
            ApplyUpdateResult(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Manual update check failed");
            UpdateAvailable = false;
            UpdateStatusIsError = true;
            UpdateStatusMessage = L["settings.updates.failed"];
        }
        finally
        {
            IsCheckingUpdates = false;
        }
    }

    [RelayCommand]
    public async Task InstallUpdateAsync()
    {
        // A second install request is ignored while one is in progress.
        if (UpdateActionInProgress)
        {
            return;
        }

        UpdateActionInProgress = true;
        try
        {
            UpdateStatusIsError = false;
            UpdateStatusMessage = L["settings.updates.downloading"];
            await _installer.InstallAndRestartAsync();
            // If InstallAndRestartAsync returns normally, the page reports a failure, the same as
            // it does for an exception.
            UpdateStatusIsError = true;
            UpdateStatusMessage = L["settings.updates.failed"];
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Installing update failed");
            UpdateStatusIsError = true;
            UpdateStatusMessage = L["settings.updates.failed"];
        }
        finally
        {
            UpdateActionInProgress = false;
        }
    }

    /// <summary>
    /// Maps the availability value to the two flags and the localized text. A null AvailableVersion
    /// is formatted as an empty string, and any unlisted availability value clears the message.
    /// </summary>
    private void ApplyUpdateResult(UpdateCheckResult result)
    {
        UpdateAvailable = result.Availability == UpdateAvailability.UpdateAvailable;
        UpdateStatusIsError = result.Availability == UpdateAvailability.Failed;
        UpdateStatusMessage = result.Availability switch
        {
            UpdateAvailability.UpdateAvailable => string.Format(L["settings.updates.available"], result.AvailableVersion ?? string.Empty),
            UpdateAvailability.UpToDate => L["settings.updates.upToDate"],
            UpdateAvailability.Disabled => L["settings.updates.disabled"],
            UpdateAvailability.NotInstalled => L["settings.updates.notInstalled"],
            UpdateAvailability.Failed => L["settings.updates.failed"],
            _ => string.Empty
        };
    }
}
