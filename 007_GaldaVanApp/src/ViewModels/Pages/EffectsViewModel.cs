/*
 * Connects an effects settings page to the active preset. The gear-change kick, brake motor and
 * safety values are copied into bindable properties, and edits are written back as a non-built-in
 * preset. Any property change except status, profile selection and localization restarts a 400 ms
 * timer, and that timer's tick calls SaveAsync. While the code assigns properties itself (Refresh,
 * ResetAsync, rebuilding the profile list), _isInitializing suppresses both autosave and profile
 * switching. When ActivePresetChanged fires, the page reloads its values and resyncs the profile
 * selection on the UI thread.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GaldaVan.App.Services;
using GaldaVan.Application.Services;
using GaldaVan.Core.Presets;
using GaldaVan.Infrastructure.Localization;

namespace GaldaVan.App.ViewModels.Pages;

public sealed partial class EffectsViewModel : ViewModelBase
{
    private readonly IActivePresetService _activePreset;
    private readonly IPresetRepository _presetRepository;
    private readonly ILocalizationService _localization;
    private readonly INavigationService _navigation;
    /// <summary>
    /// Kept in a field so Dispose can unsubscribe the exact delegate instance that the constructor
    /// attached.
    /// </summary>
    private readonly EventHandler<PresetDefinition> _onActivePresetChanged;
    private readonly DispatcherTimer _autoSaveTimer;
    private readonly DispatcherTimer _statusTimer;
    /// <summary>
    /// A plain flag, not a counter, so guarded blocks must not nest: an inner finally would clear
    /// it while an outer block still expects suppression.
    /// </summary>
    private bool _isInitializing;
    /// <summary>
    /// Blocks overlapping saves; a call made while a save runs returns at once and is not queued.
    /// </summary>
    private bool _isSaving;

    /// <summary>
    /// Each generated property raises PropertyChanged, which OnViewModelPropertyChanged turns into
    /// a debounced autosave.
    /// </summary>
    [ObservableProperty] private double _masterIntensity;
    [ObservableProperty] private bool _gearChangeEnabled;
    [ObservableProperty] private double _gearChangeStrength;
    [ObservableProperty] private bool _brakeEnabled;
    [ObservableProperty] private double _brakeStrength;
    [ObservableProperty] private int _pulseDurationMs;
    [ObservableProperty] private int _rampUpMs;
    [ObservableProperty] private int _rampDownMs;
    [ObservableProperty] private double _onsetG;
    [ObservableProperty] private double _fullScaleG;
    [ObservableProperty] private int _smoothingMs;
    [ObservableProperty] private int _releaseMs;
    /// <summary>
    /// Item Ids are BrakeReleaseCurve member names, which is how this selection maps to and from
    /// the enum.
    /// </summary>
    [ObservableProperty] private OptionItem? _selectedReleaseCurve;
    [ObservableProperty] private double _releaseFeltFloor;
    [ObservableProperty] private double _releaseFeltCeiling;
    [ObservableProperty] private double _minSpeedKmh;
    [ObservableProperty] private double _maxIntensity;
    [ObservableProperty] private double _minIntensity;
    [ObservableProperty] private double _curve;
    [ObservableProperty] private double _minPulseIntensity;
    [ObservableProperty] private double _safetyMaxIntensity;
    /// <summary>
    /// The three status properties are excluded from autosave, so showing a message never triggers
    /// a save.
    /// </summary>
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool _statusIsSuccess;
    [ObservableProperty] private bool _statusIsError;

    public ObservableCollection<OptionItem> ReleaseCurveOptions { get; } = [];
    public ObservableCollection<OptionItem> ProfileOptions { get; } = [];
    /// <summary>
    /// A user change runs OnSelectedProfileChanged, which switches the active preset.
    /// </summary>
    [ObservableProperty] private OptionItem? _selectedProfile;

    public EffectsViewModel(
        IActivePresetService activePreset,
        IPresetRepository presetRepository,
        ILocalizationService localization,
        INavigationService navigation)
        : base(localization)
    {
        _activePreset = activePreset;
        _presetRepository = presetRepository;
        _localization = localization;
        _navigation = navigation;

        // Debounce: every edit restarts the countdown, so slider moves 100 ms apart produce one
        // save 400 ms after the last move.
        _autoSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        _autoSaveTimer.Tick += OnAutoSaveTick;

        // Clears the success and limit-reached messages after 3 seconds; the generic save error
        // does not start it and stays visible.
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _statusTimer.Tick += OnStatusTimerTick;

        _onActivePresetChanged = (_, _) =>
        {
            // Posting queues the reload on the UI thread whatever thread raises the event, so
            // bound properties change there.
            Dispatcher.UIThread.Post(() =>
            {
                Refresh();
                SyncProfileSelection();
            });
        };
        _activePreset.ActivePresetChanged += _onActivePresetChanged;

        // The curve options must exist before Refresh, or FindReleaseCurve would find nothing to
        // select.
        BuildReleaseCurveOptions();
        Refresh();
        // Fire-and-forget is acceptable here because RefreshProfilesAsync catches its own failures
        // and reports them as a status message.
        _ = RefreshProfilesAsync();
        // Attached last, so the constructor's own assignments never schedule an autosave.
        PropertyChanged += OnViewModelPropertyChanged;
    }

    protected override void OnLocalizationChanged()
    {
        // Guarded so that property changes raised while the option list is rebuilt do not schedule
        // a save; Refresh then reselects the curve from the new localized items.
        _isInitializing = true;
        try { BuildReleaseCurveOptions(); } finally { _isInitializing = false; }
        Refresh();
        _ = RefreshProfilesAsync();
    }

    private void BuildReleaseCurveOptions()
    {
        // The order sets the fallback: FindReleaseCurve uses the first item, EaseOut, when no Id
        // matches.
        ReleaseCurveOptions.Clear();
        ReleaseCurveOptions.Add(new OptionItem(nameof(BrakeReleaseCurve.EaseOut), L["effects.releaseCurve.easeOut"]));
        ReleaseCurveOptions.Add(new OptionItem(nameof(BrakeReleaseCurve.SCurve), L["effects.releaseCurve.scurve"]));
        ReleaseCurveOptions.Add(new OptionItem(nameof(BrakeReleaseCurve.Linear), L["effects.releaseCurve.linear"]));
        ReleaseCurveOptions.Add(new OptionItem(nameof(BrakeReleaseCurve.EaseIn), L["effects.releaseCurve.easeIn"]));
        ReleaseCurveOptions.Add(new OptionItem(nameof(BrakeReleaseCurve.Exponential), L["effects.releaseCurve.exponential"]));
        ReleaseCurveOptions.Add(new OptionItem(nameof(BrakeReleaseCurve.Instant), L["effects.releaseCurve.instant"]));
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_isInitializing)
            return;
        if (e.PropertyName is null)
            return;
        // Every other property counts as an edit, including the derived SelectedReleaseCurveEnum
        // notification, which only restarts the same countdown.
        if (e.PropertyName is not (nameof(StatusMessage) or nameof(StatusIsSuccess) or nameof(StatusIsError) or nameof(SelectedProfile) or nameof(L)))
            ScheduleAutoSave();
    }

    private void ScheduleAutoSave()
    {
        // Stop then Start resets the interval, so the countdown begins again from the full 400 ms.
        _autoSaveTimer.Stop();
        _autoSaveTimer.Start();
    }

    private void OnAutoSaveTick(object? sender, EventArgs e)
    {
        // Stopped first so the timer fires once per burst of edits instead of every 400 ms.
        _autoSaveTimer.Stop();
        _ = SaveAsync();
    }

    private void OnStatusTimerTick(object? sender, EventArgs e)
    {
        _statusTimer.Stop();
        SetStatus(string.Empty);
    }

    private void SetStatus(string message, bool success = false, bool error = false)
    {
        StatusMessage = message;
        StatusIsSuccess = success;
        StatusIsError = error;
    }

    private void Refresh()
    {
        // With no current preset the method returns early and leaves the previous values; the
        // finally still clears the flag.
        _isInitializing = true;
        try
        {
            var preset = _activePreset.Current;
            if (preset is null)
                return;

            MasterIntensity = preset.MasterIntensity;
            GearChangeEnabled = preset.Effects.GearChangeKick.Enabled;
            GearChangeStrength = preset.Effects.GearChangeKick.Strength;
            BrakeEnabled = preset.Effects.BrakeMotor.Enabled;
            BrakeStrength = preset.Effects.BrakeMotor.Strength;
            PulseDurationMs = preset.Effects.GearChangeKick.PulseDurationMs;
            RampUpMs = preset.Effects.GearChangeKick.RampUpMs;
            RampDownMs = preset.Effects.GearChangeKick.RampDownMs;
            OnsetG = preset.Effects.BrakeMotor.OnsetG;
            FullScaleG = preset.Effects.BrakeMotor.FullScaleG;
            SmoothingMs = preset.Effects.BrakeMotor.SmoothingMs;
            ReleaseMs = preset.Effects.BrakeMotor.ReleaseMs;
            // A curve not present in the options falls back to the first option rather than
            // leaving the selection empty.
            SelectedReleaseCurve = FindReleaseCurve(preset.Effects.BrakeMotor.ReleaseCurve);
            ReleaseFeltFloor = preset.Effects.BrakeMotor.ReleaseFeltFloor;
            ReleaseFeltCeiling = preset.Effects.BrakeMotor.ReleaseFeltCeiling;
            MinSpeedKmh = preset.Effects.BrakeMotor.MinSpeedKmh;
            MaxIntensity = preset.Effects.BrakeMotor.MaxIntensity;
            MinIntensity = preset.Effects.BrakeMotor.MinIntensity;
            Curve = preset.Effects.BrakeMotor.Curve;
            MinPulseIntensity = preset.Safety.MinPulseIntensity;
            SafetyMaxIntensity = preset.Safety.MaxIntensity;
            // Clearing the status here means any caller that wants a message after a refresh must
            // set it afterwards, as SaveAsync does.
            SetStatus(string.Empty);
        }
        finally
        {
            _isInitializing = false;
        }
    }

    private async Task RefreshProfilesAsync()
    {
        try
        {
            var presets = await _presetRepository.GetAllPresetsAsync(CancellationToken.None);
            var activeId = _activePreset.Current?.PresetId;

            // The flag is raised only after the await, so it covers the synchronous rebuild and
            // not the wait on the repository.
            _isInitializing = true;
            try
            {
                ProfileOptions.Clear();
                foreach (var p in presets)
                    ProfileOptions.Add(new OptionItem(p.PresetId, p.GetDisplayName(_localization.CurrentCulture)));

                // Ids compare case-insensitively; with no active preset or no match, the selection
                // becomes null.
                SelectedProfile = ProfileOptions.FirstOrDefault(o =>
                    string.Equals(o.Id, activeId, StringComparison.OrdinalIgnoreCase));
            }
            finally
            {
                _isInitializing = false;
            }
        }
        catch
        {
            // Catches failures from loading and from rebuilding alike; the error message is not
            // timed and stays until the next status change.
            SetStatus(L["presets.loadError"], error: true);
        }
    }

    private void SyncProfileSelection()
    {
        var activeId = _activePreset.Current?.PresetId;
        var match = ProfileOptions.FirstOrDefault(o =>
            string.Equals(o.Id, activeId, StringComparison.OrdinalIgnoreCase));
        // An active preset absent from the list, such as a newly created custom one, triggers a
        // full reload; that reload also sets the selection.
        if (match is null)
        {
            _ = RefreshProfilesAsync();
            return;
        }

        // Guarded so that selecting the already-active profile does not start a switch or an
        // autosave.
        _isInitializing = true;
        try { SelectedProfile = match; }
        finally { _isInitializing = false; }
    }

    private async Task SwitchProfileAsync(string presetId)
    {
        // Pending debounced edits are saved first, so they land on the preset they were made on
        // and not on the one being switched to.
        if (_autoSaveTimer.IsEnabled)
        {
            _autoSaveTimer.Stop();
            await SaveAsync();
        }
        try
        {
            await _activePreset.SetActiveAsync(presetId, CancellationToken.None);
        }
        catch
        {
            SetStatus(L["common.saveError"], error: true);
        }
    }

    [RelayCommand]
    public void ManageProfiles()
    {
        _navigation.RequestNavigate(NavKey.Presets);
    }

    [RelayCommand]
    public async Task SaveAsync()
    {
        // A caller arriving mid-save, for example a timer tick during ResetAsync's save, does
        // nothing.
        if (_isSaving)
            return;
        var current = _activePreset.Current;
        if (current is null)
            return;
        _isSaving = true;
        try
        {
            // SaveCustomAsync ends with Refresh, which clears the status, so the success message
            // is set only after it returns.
            await SaveCustomAsync(current);
            SetStatus(L["common.changesSaved"], success: true);
            _statusTimer.Stop();
            _statusTimer.Start();
        }
        catch (PresetLimitReachedException)
        {
            // The repository's custom-preset limit is formatted into the localized message.
            SetStatus(string.Format(L["presets.limitReached"], _presetRepository.MaxCustomPresets), error: true);
            _statusTimer.Stop();
            _statusTimer.Start();
        }
        catch
        {
            SetStatus(L["common.saveError"], error: true);
        }
        finally
        {
            _isSaving = false;
        }
    }

    private OptionItem? FindReleaseCurve(BrakeReleaseCurve curve)
    {
        // Matches on the enum's member name; if nothing matches, it uses the first option, and it
        // returns null only when the list is empty.
        return ReleaseCurveOptions.FirstOrDefault(o => o.Id == curve.ToString())
               ?? ReleaseCurveOptions.FirstOrDefault();
    }

    private static BrakeReleaseCurve ParseReleaseCurve(string? id, BrakeReleaseCurve fallback)
    {
        // A null or unknown Id fails TryParse and yields the fallback.
        return Enum.TryParse<BrakeReleaseCurve>(id, out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// Reports Exponential when no curve is selected.
    /// </summary>
    public BrakeReleaseCurve SelectedReleaseCurveEnum =>
        ParseReleaseCurve(SelectedReleaseCurve?.Id, BrakeReleaseCurve.Exponential);

    private async Task SaveCustomAsync(PresetDefinition current)
    {
        // Built-in presets are never overwritten: edits go to the id "custom". Name, description
        // and creation time come from an existing custom preset, or from the built-in one when
        // none exists, in which case CreatedUtc is null.
        var isBuiltIn = current.IsBuiltIn;
        var targetId = isBuiltIn ? "custom" : current.PresetId;
        var existing = isBuiltIn ? await _presetRepository.GetPresetAsync("custom", CancellationToken.None) : current;
        // Settings not shown on this page are copied from the current preset so a save keeps them:
        // schema version, pulse duration limit, timeouts, stop flags, kick cooldown and brake
        // ramps. Only the two safety intensities are clamped to 0–1 (1.3 becomes 1); other fields
        // are stored as entered.
        var preset = new PresetDefinition
        {
            SchemaVersion = current.SchemaVersion,
            PresetId = targetId,
            IsBuiltIn = false,
            DisplayName = existing?.DisplayName ?? current.DisplayName,
            Description = existing?.Description ?? current.Description,
            CreatedUtc = existing?.CreatedUtc,
            MasterIntensity = MasterIntensity,
            Safety = new SafetySettings
            {
                MaxIntensity = Math.Clamp(SafetyMaxIntensity, 0, 1),
                MinPulseIntensity = Math.Clamp(MinPulseIntensity, 0, 1),
                MaxPulseDurationMs = current.Safety.MaxPulseDurationMs,
                TelemetryTimeoutMs = current.Safety.TelemetryTimeoutMs,
                DeviceTimeoutMs = current.Safety.DeviceTimeoutMs,
                StopOnTelemetryLost = current.Safety.StopOnTelemetryLost,
                StopOnDeviceError = current.Safety.StopOnDeviceError
            },
            Effects = new EffectsSettings
            {
                GearChangeKick = new GearChangeKickSettings
                {
                    Enabled = GearChangeEnabled,
                    Strength = GearChangeStrength,
                    PulseDurationMs = PulseDurationMs,
                    RampUpMs = RampUpMs,
                    RampDownMs = RampDownMs,
                    CooldownMs = current.Effects.GearChangeKick.CooldownMs
                },
                BrakeMotor = new BrakeMotorSettings
                {
                    Enabled = BrakeEnabled,
                    Strength = BrakeStrength,
                    OnsetG = OnsetG,
                    FullScaleG = FullScaleG,
                    Curve = Curve,
                    MinSpeedKmh = MinSpeedKmh,
                    MaxIntensity = MaxIntensity,
                    MinIntensity = MinIntensity,
                    SmoothingMs = SmoothingMs,
                    ReleaseMs = ReleaseMs,
                    ReleaseCurve = ParseReleaseCurve(SelectedReleaseCurve?.Id, current.Effects.BrakeMotor.ReleaseCurve),
                    ReleaseFeltFloor = ReleaseFeltFloor,
                    ReleaseFeltCeiling = ReleaseFeltCeiling,
                    RampUpMs = current.Effects.BrakeMotor.RampUpMs,
                    RampDownMs = current.Effects.BrakeMotor.RampDownMs
                }
            }
        };
        // Activating targetId after saving makes "custom" the active preset when a built-in was
        // edited. Refresh then reloads the fields from the active preset, so clamped values show
        // up on screen.
        await _presetRepository.SaveCustomPresetAsync(preset, CancellationToken.None);
        await _activePreset.SetActiveAsync(targetId, CancellationToken.None);
        Refresh();
    }

    [RelayCommand]
    public async Task ResetAsync()
    {
        // Resets to the preset with id "balanced"; if it is missing, the page does not change.
        var preset = await _presetRepository.GetPresetAsync("balanced", CancellationToken.None);
        if (preset is null)
            return;

        // Suppresses the autosave that each of the 21 assignments would schedule; the single
        // explicit SaveAsync below persists them, into "custom" if the current preset is built-in.
        _isInitializing = true;
        try
        {
            MasterIntensity = preset.MasterIntensity;
            GearChangeEnabled = preset.Effects.GearChangeKick.Enabled;
            GearChangeStrength = preset.Effects.GearChangeKick.Strength;
            BrakeEnabled = preset.Effects.BrakeMotor.Enabled;
            BrakeStrength = preset.Effects.BrakeMotor.Strength;
            PulseDurationMs = preset.Effects.GearChangeKick.PulseDurationMs;
            RampUpMs = preset.Effects.GearChangeKick.RampUpMs;
            RampDownMs = preset.Effects.GearChangeKick.RampDownMs;
            OnsetG = preset.Effects.BrakeMotor.OnsetG;
            FullScaleG = preset.Effects.BrakeMotor.FullScaleG;
            SmoothingMs = preset.Effects.BrakeMotor.SmoothingMs;
            ReleaseMs = preset.Effects.BrakeMotor.ReleaseMs;
            SelectedReleaseCurve = FindReleaseCurve(preset.Effects.BrakeMotor.ReleaseCurve);
            ReleaseFeltFloor = preset.Effects.BrakeMotor.ReleaseFeltFloor;
            ReleaseFeltCeiling = preset.Effects.BrakeMotor.ReleaseFeltCeiling;
            MinSpeedKmh = preset.Effects.BrakeMotor.MinSpeedKmh;
            MaxIntensity = preset.Effects.BrakeMotor.MaxIntensity;
            MinIntensity = preset.Effects.BrakeMotor.MinIntensity;
            Curve = preset.Effects.BrakeMotor.Curve;
            MinPulseIntensity = preset.Safety.MinPulseIntensity;
            SafetyMaxIntensity = preset.Safety.MaxIntensity;
        }
        finally
        {
            _isInitializing = false;
        }

        await SaveAsync();
    }

    public override void Dispose()
    {
        // Unsubscribing first stops reloads and new autosaves after disposal; an edit still
        // pending on the timer is saved fire-and-forget.
        _activePreset.ActivePresetChanged -= _onActivePresetChanged;
        PropertyChanged -= OnViewModelPropertyChanged;
        if (_autoSaveTimer.IsEnabled)
        {
            _autoSaveTimer.Stop();
            _ = SaveAsync();
        }
        _autoSaveTimer.Tick -= OnAutoSaveTick;
        _statusTimer.Stop();
        _statusTimer.Tick -= OnStatusTimerTick;
        base.Dispose();
    }

    /// <summary>
    /// Raises a notification for the derived enum property, which bindings see only through this
    /// call.
    /// </summary>
    partial void OnSelectedReleaseCurveChanged(OptionItem? value) =>
        OnPropertyChanged(nameof(SelectedReleaseCurveEnum));

    partial void OnSelectedProfileChanged(OptionItem? value)
    {
        // Ignores programmatic selections made under the flag, cleared selections, and reselection
        // of the profile that is already active.
        if (_isInitializing || value is null)
            return;
        if (string.Equals(value.Id, _activePreset.Current?.PresetId, StringComparison.OrdinalIgnoreCase))
            return;
        _ = SwitchProfileAsync(value.Id);
    }
}
