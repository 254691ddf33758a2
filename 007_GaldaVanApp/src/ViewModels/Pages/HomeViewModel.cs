/*
 * Home page view model that mirrors runtime state, the active preset and update-check results into
 * bindable properties, and writes the master intensity slider back to the preset library. Events
 * from the state, active-preset and update services are handled by posting work to
 * Dispatcher.UIThread before any bound property is set. Each slider change restarts a 400 ms
 * DispatcherTimer, and when it fires, SaveMasterAsync stores the clamped value and then sets the
 * saved preset active. RefreshPreset raises _isInitializing while it loads a preset's intensity,
 * so loading does not schedule a save. Dispose unsubscribes all three handlers and flushes a save
 * that is still pending.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GaldaVan.Application.Orchestration;
using GaldaVan.Application.Services;
using GaldaVan.Application.State;
using GaldaVan.Core.Presets;
using GaldaVan.Core.Settings;
using GaldaVan.Core.State;
using GaldaVan.Core.Updates;
using GaldaVan.Infrastructure.Localization;

namespace GaldaVan.App.ViewModels.Pages;

public sealed partial class HomeViewModel : ViewModelBase
{
    private readonly IAppStateService _state;
    private readonly IActivePresetService _activePreset;
    private readonly IPresetRepository _presetRepository;
    private readonly ISettingsStore _settings;
    private readonly IUpdateService _updates;
    private readonly IUpdateInstaller _installer;
    private readonly ILocalizationService _localization;
    private readonly ILogger<HomeViewModel> _logger;
    /// <summary>
    /// The handlers are kept in fields so Dispose can unsubscribe the same delegate instances; a
    /// new lambda there would not match and would not detach.
    /// </summary>
    private readonly EventHandler<PresetDefinition> _onActivePresetChanged;
    private readonly EventHandler<UpdateCheckResult> _onUpdateStateChanged;
    /// <summary>
    /// Debounce timer for the master slider: each change restarts it, so only the value left after
    /// 400 ms without further changes is saved.
    /// </summary>
    private readonly DispatcherTimer _masterSaveTimer;
    /// <summary>
    /// True only while RefreshPreset writes MasterIntensity; OnMasterIntensityChanged checks it so
    /// a value read from the preset is not saved back.
    /// </summary>
    private bool _isInitializing;
    /// <summary>
    /// Prevents overlapping saves: a tick that arrives during a save returns at once and is not
    /// queued.
    /// </summary>
    private bool _isSaving;

    /// <summary>
    /// How long a game hint condition must hold before the hint is shown. Defaults to 3 s;
    /// may be set on the constructed instance before any refresh.
    /// </summary>
    internal TimeSpan GameHintDelay { get; set; } = TimeSpan.FromSeconds(3);

    [ObservableProperty]
    private string _gameStatusText = "—";

    [ObservableProperty]
    private string _deviceStatusText = "—";

    [ObservableProperty]
    private string _activePresetName = "—";

    [ObservableProperty]
    private double _masterIntensity;

    [ObservableProperty]
    private string _runtimeStatusText = "Stopped";

    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private bool _hasGameHint;

    [ObservableProperty]
    private string _gameHintText = string.Empty;

    // Defer gate for the "telemetry not reaching the app" hint. The raw condition
    // re-evaluates on every state publish; showing the hint waits for it to have held
    // for GameHintDelay. `_pendingHintKey` identifies the in-flight condition by its
    // text, so a condition switch (e.g. "not running" → "waiting for data") restarts
    // the hold instead of inheriting the previous one.
    private string _pendingHintKey = string.Empty;
    /// <summary>
    /// Environment.TickCount64 reading taken when the current _pendingHintKey condition was first
    /// seen; it is a monotonic millisecond count, so wall-clock changes do not shift the hold.
    /// </summary>
    private long _pendingHintSinceTick;

    [ObservableProperty]
    private bool _isGameOk;

    [ObservableProperty]
    private bool _isGameWarn;

    /// <summary>
    /// The game, device and runtime indicators start muted, so they stay neutral until the first
    /// Refresh.
    /// </summary>
    [ObservableProperty]
    private bool _isGameMuted = true;

    [ObservableProperty]
    private bool _isDeviceOk;

    [ObservableProperty]
    private bool _isDeviceDanger;

    [ObservableProperty]
    private bool _isDeviceMuted = true;

    [ObservableProperty]
    private bool _isDeviceConnected;

    [ObservableProperty]
    private bool _isRuntimeOk;

    [ObservableProperty]
    private bool _isRuntimeDanger;

    [ObservableProperty]
    private bool _isRuntimeMuted = true;

    public HomeViewModel(
        IAppStateService state,
        IActivePresetService activePreset,
        IPresetRepository presetRepository,
        ISettingsStore settings,
        IUpdateService updates,
        IUpdateInstaller installer,
        ILocalizationService localization,
        ILogger<HomeViewModel> logger) : base(localization)
    {
        _state = state;
        _activePreset = activePreset;
        _presetRepository = presetRepository;
        _settings = settings;
        _updates = updates;
        _installer = installer;
        _localization = localization;
        _logger = logger;

        _masterSaveTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(400)
        };
        _masterSaveTimer.Tick += OnMasterSaveTick;

        // Posting moves the refresh onto the UI thread, whichever thread raises the event.
        _onActivePresetChanged = (_, _) =>
            Dispatcher.UIThread.Post(RefreshPreset);

        _onUpdateStateChanged = (_, r) =>
            Dispatcher.UIThread.Post(() => ApplyUpdateResult(r));

        _state.StateChanged += OnStateChanged;
        _activePreset.ActivePresetChanged += _onActivePresetChanged;
        _updates.StateChanged += _onUpdateStateChanged;

        // The preset is loaded before the runtime state, so the page shows current values before
        // any event arrives.
        RefreshPreset();
        Refresh(_state.Current);

        // The background check may have resolved before this page was constructed,
        // so apply the last result directly instead of waiting for the next state change.
        ApplyUpdateResult(_updates.LastResult);
    }

    /// <summary>
    /// Updates the Home banner flags and text from an update check result.
    /// </summary>
    private void ApplyUpdateResult(UpdateCheckResult r)
    {
        bool available = r.Availability == UpdateAvailability.UpdateAvailable;
        UpdateSettings u = _settings.Current.Updates;
        // The banner hides only when the update installs itself: updates enabled, auto-install on
        // and no firmware. For example, Enabled and AutoInstall true with IncludesFirmware true
        // gives autoApplies false, so the banner shows with the firmware flag set.
        bool autoApplies = u.Enabled && u.AutoInstall && !r.IncludesFirmware;

        UpdateIncludesFirmware = available && r.IncludesFirmware;

        UpdateBannerVisible = available && !autoApplies;
        // The text is formatted even while the banner is hidden; a null AvailableVersion is shown
        // as "?".
        UpdateBannerText = string.Format(_localization.Get("home.update.available"), r.AvailableVersion ?? "?");
    }

    [ObservableProperty]
    private bool _updateBannerVisible;

    [ObservableProperty]
    private bool _updateIncludesFirmware;

    [ObservableProperty]
    private string _updateBannerText = string.Empty;

    [ObservableProperty]
    private bool _updateInstalling;

    /// <summary>Set when the last install from the banner failed.</summary>
    [ObservableProperty]
    private bool _hasBannerError;

    [RelayCommand]
    private async Task InstallUpdateAsync()
    {
        // Clicks made while an install is running return at once instead of starting a second
        // install.
        if (UpdateInstalling)
        {
            return;
        }

        UpdateInstalling = true;
        // Clears the previous failure so a retry starts without the error showing.
        HasBannerError = false;
        try
        {
            // On success the installer restarts the app, so this only returns on a
            // declined/failed install — in which case the banner stays actionable.
            await _installer
                .InstallAndRestartAsync(System.Threading.CancellationToken.None)
                .ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Installing the update from the Home banner failed");
            // Only a thrown exception sets the error; a normal return leaves HasBannerError false.
            HasBannerError = true;
        }
        finally
        {
            UpdateInstalling = false;
        }
    }

    private void OnMasterSaveTick(object? sender, EventArgs e)
    {
        // Stopping makes the timer one-shot; the next slider change arms it again.
        _masterSaveTimer.Stop();
        // The save is not awaited; SaveMasterAsync catches and logs its own exceptions.
        _ = SaveMasterAsync();
    }

    private async Task SaveMasterAsync()
    {
        if (_isSaving)
        {
            return;
        }

        PresetDefinition? activePreset = _activePreset.Current;
        // With no active preset there is nowhere to save, so the slider value stays on the page
        // only.
        if (activePreset is null)
        {
            return;
        }

        _isSaving = true;

        try
        {
            string targetLibraryId;
            PresetDefinition presetToSave;

            // Home's Master slider is the single writer for master intensity.
            if (activePreset.IsBuiltIn)
            {
                // Built-in presets are not stored in the library, so the change is
                // saved to the library's "custom" slot instead.
                PresetDefinition? customPreset = await _presetRepository.GetPresetAsync("custom", System.Threading.CancellationToken.None);
                targetLibraryId = "custom";
                // The name, description and creation time come from the existing custom slot when
                // it has them, so overwriting keeps that slot's naming; CreatedUtc is null when
                // the slot is empty.
                presetToSave = activePreset with
                {
                    PresetId = "custom",
                    IsBuiltIn = false,
                    DisplayName = customPreset?.DisplayName ?? activePreset.DisplayName,
                    Description = customPreset?.Description ?? activePreset.Description,
                    CreatedUtc = customPreset?.CreatedUtc,
                    MasterIntensity = Math.Clamp(MasterIntensity, 0.0, 1.0)
                };
            }
            else
            {
                // A user preset is overwritten under its own id.
                targetLibraryId = activePreset.PresetId;
                presetToSave = activePreset with
                {
                    MasterIntensity = Math.Clamp(MasterIntensity, 0.0, 1.0)
                };
            }

            // Saving comes before activation, so the id passed to SetActiveAsync refers to the
            // entry just written.
            await _presetRepository.SaveCustomPresetAsync(presetToSave, System.Threading.CancellationToken.None);
            await _activePreset.SetActiveAsync(targetLibraryId, System.Threading.CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to persist master intensity from Home");
        }
        finally
        {
            _isSaving = false;
        }
    }

    /// <summary>
    /// Reloads the preset after a language change, so the display name is shown in the new culture.
    /// </summary>
    protected override void OnLocalizationChanged()
    {
        RefreshPreset();
    }

    private void OnStateChanged(object? sender, AppRuntimeState state)
    {
        // Each posted refresh captures the state object of its own event.
        Dispatcher.UIThread.Post(() => Refresh(state));
    }

    private void Refresh(AppRuntimeState s)
    {
        GameStatusText = BuildGameStatusText(s);
        // The hint is evaluated on every publish, and that is what lets its hold period run out.
        RefreshGameHint(s);
        DeviceStatusText = BuildDeviceStatusText(s);
        IsRunning = s.Status == RuntimeStatus.Running;
        RuntimeStatusText = _localization.Get(RuntimeStatusKey(s.Status));

        // Health status flags
        IsGameOk = s.GameStatus.IsRunning && s.GameStatus.IsSessionActive;
        IsGameWarn = s.GameStatus.IsRunning && !s.GameStatus.IsSessionActive;
        IsGameMuted = !s.GameStatus.IsDetected || !s.GameStatus.IsRunning;

        // A device error is either the device's own LastError, or a runtime LastError while
        // disconnected and not stopped. For example, stopped and disconnected with a runtime error
        // gives muted, not danger.
        bool hasDeviceError = s.DeviceState.LastError != null
                              || (!s.DeviceState.IsConnected && !string.IsNullOrWhiteSpace(s.LastError) && s.Status != RuntimeStatus.Stopped);
        IsDeviceDanger = hasDeviceError;
        // With these conditions exactly one of the OK, danger and muted flags is true for any
        // device state.
        IsDeviceOk = s.DeviceState.IsConnected && s.DeviceState.LastError == null;
        IsDeviceMuted = !s.DeviceState.IsConnected && !hasDeviceError;
        IsDeviceConnected = s.DeviceState.IsConnected;

        IsRuntimeOk = s.Status == RuntimeStatus.Running;
        IsRuntimeDanger = s.Status == RuntimeStatus.Faulted;
        // Starting, Stopping and any status not listed are shown muted.
        IsRuntimeMuted = s.Status != RuntimeStatus.Running && s.Status != RuntimeStatus.Faulted;
    }

    /// <summary>
    /// Drives <see cref="GameHintText"/>/<see cref="HasGameHint"/>. The hint shows only
    /// once the same condition has held continuously for <see cref="GameHintDelay"/>,
    /// and hides immediately once it clears; a changed condition starts the hold over,
    /// so a flapping condition never shows at all.
    /// </summary>
    private void RefreshGameHint(AppRuntimeState s)
    {
        (string text, string detail) ambient = GameSetupHint.Build(
            s.GameStatus,
            _settings.Current.Telemetry,
            GameSetupHint.IsLive(s.GameStatus, DateTimeOffset.UtcNow),
            _localization);
        string text = ambient.text;
        string detail = ambient.detail;

        // No condition: hide immediately and drop any in-flight hold.
        if (text.Length == 0)
        {
            // Clearing the key means the same condition, if it returns later, starts a fresh hold.
            _pendingHintKey = string.Empty;
            GameHintText = string.Empty;
            HasGameHint = false;
            return;
        }

        long now = Environment.TickCount64;
        if (text != _pendingHintKey)
        {
            // A different condition: (re)start the hold rather than inheriting the
            // previous condition's elapsed time.
            _pendingHintKey = text;
            _pendingHintSinceTick = now;
            GameHintText = string.Empty;
            HasGameHint = false;
        }

        // The hold is checked only when a state is published, so the hint appears at the first
        // publish after the delay. With a 3 s delay and the condition first seen at tick 10000, a
        // publish at 12500 keeps it hidden and one at 13100 shows it. A zero delay shows it on the
        // first publish.
        if (now - _pendingHintSinceTick >= (long)GameHintDelay.TotalMilliseconds)
        {
            GameHintText = detail;
            HasGameHint = true;
        }
    }

    private string BuildGameStatusText(AppRuntimeState s)
    {
        if (!s.GameStatus.IsRunning)
        {
            return _localization.Get("home.game.notRunning");
        }

        // An empty or null game name falls back to the localized unknown-game text.
        string gameName = string.IsNullOrEmpty(s.GameStatus.DisplayName)
            ? _localization.Get("home.unknownGame")
            : s.GameStatus.DisplayName;

        return s.GameStatus.IsSessionActive
            ? gameName + " • " + _localization.Get("home.session.active")
            : gameName + " • " + _localization.Get("home.session.idle");
    }

    private string BuildDeviceStatusText(AppRuntimeState s)
    {
        string? error = s.DeviceState.LastError;
        // The runtime error is used only under the same conditions as the second clause of
        // hasDeviceError in Refresh.
        if (string.IsNullOrWhiteSpace(error) && !s.DeviceState.IsConnected && s.Status != RuntimeStatus.Stopped)
        {
            error = s.LastError;
        }

        if (!string.IsNullOrWhiteSpace(error))
        {
            return s.DeviceState.DeviceMode + " • " + error;
        }

        if (!s.DeviceState.IsConnected)
        {
            return s.DeviceState.DeviceMode + " • " + _localization.Get("home.disconnected");
        }

        // When connected with no error, a null DeviceType is shown as "—".
        return s.DeviceState.DeviceMode + " • " + (s.DeviceState.DeviceType ?? "—");
    }

    /// <summary>
    /// Any status not listed maps to the stopped text.
    /// </summary>
    private static string RuntimeStatusKey(RuntimeStatus status) => status switch
    {
        RuntimeStatus.Running => "home.runtime.running",
        RuntimeStatus.Stopped => "home.runtime.stopped",
        RuntimeStatus.Starting => "home.runtime.starting",
        RuntimeStatus.Stopping => "home.runtime.stopping",
        RuntimeStatus.Faulted => "home.runtime.faulted",
        _ => "home.runtime.stopped"
    };

    private void RefreshPreset()
    {
        PresetDefinition? p = _activePreset.Current;
        // Without an active preset, the name and intensity keep their previous values.
        if (p is null)
        {
            return;
        }

        _isInitializing = true;
        try
        {
            ActivePresetName = p.GetDisplayName(_localization.CurrentCulture);
            MasterIntensity = p.MasterIntensity;
        }
        finally
        {
            _isInitializing = false;
        }
    }

    partial void OnMasterIntensityChanged(double value)
    {
        if (_isInitializing)
        {
            return;
        }

        // Stop followed by Start restarts the full 400 ms countdown.
        _masterSaveTimer.Stop();
        _masterSaveTimer.Start();
    }

    public override void Dispose()
    {
        _state.StateChanged -= OnStateChanged;
        _activePreset.ActivePresetChanged -= _onActivePresetChanged;
        _updates.StateChanged -= _onUpdateStateChanged;

        // A save that is still pending runs now instead of being dropped; it is started and not
        // awaited.
        if (_masterSaveTimer.IsEnabled)
        {
            _masterSaveTimer.Stop();
            _ = SaveMasterAsync();
        }

        _masterSaveTimer.Tick -= OnMasterSaveTick;

        base.Dispose();
    }
}
