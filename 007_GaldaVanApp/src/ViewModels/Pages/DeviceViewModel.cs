/*
 * Backs a device page: it mirrors the app runtime state into display properties, sends a manual
 * test pulse or an emergency stop through the feedback runtime, and finds a Shakebelt by serial
 * discovery so its port can be saved in settings. The constructor subscribes to state changes,
 * renders the current state at once, and starts a background auto-fill that probes only when
 * auto-detect is on and the saved port is blank or not among the available ports. Manual detection
 * and auto-fill share the IsDetecting flag, so neither starts while the other runs. Both use a
 * token that Dispose cancels, so results that arrive after teardown are dropped.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GaldaVan.App.ViewModels;
using GaldaVan.Application.Orchestration;
using GaldaVan.Application.State;
using GaldaVan.Core.Settings;
using GaldaVan.Core.State;
using GaldaVan.Core.Devices;
using GaldaVan.Infrastructure.Localization;

namespace GaldaVan.App.ViewModels.Pages;

public sealed partial class DeviceViewModel : ViewModelBase
{
    private readonly FeedbackRuntimeService _runtime;
    private readonly IAppStateService _state;
    private readonly GaldaVan.Core.Settings.ISettingsStore _settings;
    private readonly IGaldaVanDeviceDiscovery _discovery;
    private readonly ILogger<DeviceViewModel> _logger;
    /// <summary>
    /// Cancelled in Dispose. Its token reaches both discovery paths, so they stop, or ignore late
    /// results, once the view model is torn down.
    /// </summary>
    private readonly CancellationTokenSource _disposeCts = new();
    private readonly ILocalizationService _localization;

    public DeviceViewModel(FeedbackRuntimeService runtime, IAppStateService state,
        GaldaVan.Core.Settings.ISettingsStore settings, IGaldaVanDeviceDiscovery discovery,
        FirmwareViewModel firmware,
        ILocalizationService localization,
        ILogger<DeviceViewModel> logger)
        : base(localization)
    {
        _runtime = runtime;
        _state = state;
        _settings = settings;
        _discovery = discovery;
        Firmware = firmware;
        _localization = localization;
        _logger = logger;
        // Subscribing before the first Refresh means a state change raised between the two calls
        // is still delivered.
        _state.StateChanged += OnStateChanged;
        Refresh(_state.Current);
        // Fire-and-forget: the method catches its own exceptions, so the discarded task never
        // carries an unobserved failure.
        _ = TryAutoFillPortOnLoadAsync();
    }

    [ObservableProperty]
    private string _portText = "—";
    [ObservableProperty]
    private string _firmwareText = "—";
    [ObservableProperty]
    private string _lastCommandText = "—";
    [ObservableProperty]
    private string _lastErrorText = "—";
    [ObservableProperty]
    private bool _isConnected;
    [ObservableProperty]
    private bool _isDeviceOk;
    [ObservableProperty]
    private bool _isDeviceError;
    [ObservableProperty]
    private bool _isDeviceMuted = true;

    public FirmwareViewModel Firmware { get; }

public override void Dispose()
    {
        // Cancel is wrapped so that a failure there cannot skip the rest of the teardown.
        // Unsubscribing afterwards stops the state service from calling into a disposed instance.
        try { _disposeCts.Cancel(); } catch { }
        _disposeCts.Dispose();
        _state.StateChanged -= OnStateChanged;
        Firmware.Dispose();
        base.Dispose();
    }
    [ObservableProperty]
    private double _testPulseIntensity = 0.5;
    [ObservableProperty]
    private int _testPulseDurationMs = 140;
    [ObservableProperty]
    private bool _pulseSentFlash;
    [ObservableProperty]
    private bool _isEmergencyStopped;
    [ObservableProperty]
    private bool _isDetecting;
    [ObservableProperty]
    private string _detectStatusMessage = string.Empty;
    [ObservableProperty]
    private bool _detectStatusIsSuccess;
    [ObservableProperty]
    private bool _detectStatusIsError;

    [RelayCommand]
    public async Task TestPulseAsync()
    {
        try
        {
            await _runtime.SendManualTestPulseAsync(TestPulseIntensity, TestPulseDurationMs);
            // The flag is set only after the send succeeds and clears itself 900 ms later. A
            // failed send is only logged and leaves the flag untouched.
            PulseSentFlash = true;
            DispatcherTimer.RunOnce(() => PulseSentFlash = false, TimeSpan.FromMilliseconds(900));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Test pulse failed");
        }
    }

    [RelayCommand]
    public async Task EmergencyStopAsync()
    {
        try
        {
            await _runtime.EmergencyStopAsync();
            _logger.LogWarning("Emergency stop triggered from UI");
            IsEmergencyStopped = true;
            // The stopped indicator stays on for 2200 ms, then resets on its own whatever the
            // runtime does next.
            DispatcherTimer.RunOnce(() => IsEmergencyStopped = false, TimeSpan.FromMilliseconds(2200));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Emergency stop failed");
        }
    }

    [RelayCommand]
    public async Task DetectDeviceAsync()
    {
        // Guards against re-entry, for example from a second click or while the load-time
        // auto-fill is still probing.
        if (IsDetecting)
            return;

        IsDetecting = true;
        DetectStatusIsSuccess = false;
        DetectStatusIsError = false;
        DetectStatusMessage = _localization.Get("device.detecting");

        var ct = _disposeCts.Token;
        try
        {
            var match = await DiscoverShakebeltAsync(ct);
            // After disposal, returns without touching settings or the runtime.
            if (ct.IsCancellationRequested)
                return;

            if (match is null)
            {
                DetectStatusIsError = true;
                DetectStatusMessage = _localization.Get("device.noDeviceFound");
                // When no device is found, the firmware view model is prepared for recovery. A
                // successful detection clears ShowRecover further down.
                await Firmware.PrepareRecoverAsync();
                return;
            }

            // The port is saved before the runtime is told about the hardware change, so the
            // runtime's follow-up sees the new value.
            await _settings.UpdateAsync(settings =>
            {
                settings.Device.Serial.PortName = match.PortName;
                return settings;
            });

            await _runtime.ApplyHardwareChangeAsync();
            Firmware.ShowRecover = false;
            DetectStatusIsSuccess = true;
            // The localized template receives the peripheral description first and the port name
            // second.
            DetectStatusMessage =
                string.Format(_localization.Get("device.deviceFound"), DescribePeripheral(match.PeripheralType),
                    match.PortName);
            await Firmware.RefreshAsync();
        }
        catch (OperationCanceledException)
        {
            // Disposed during discovery.
        }
        catch (Exception ex)
        {
            // Other failures are logged and reported as no device found. Unlike the null-match
            // path, this one does not prepare firmware recovery.
            _logger.LogError(ex, "GaldaVan device detection failed");
            DetectStatusIsError = true;
            DetectStatusMessage = _localization.Get("device.noDeviceFound");
        }
        finally
        {
            IsDetecting = false;
        }
    }

    private async Task TryAutoFillPortOnLoadAsync()
    {
        if (!_settings.Current.Device.Serial.AutoDetectPort)
            return;

        var existing = _settings.Current.Device.Serial.PortName;
        // For example, a saved "COM3" that appears in the available ports skips probing entirely.
        // A blank value, or a port that has disappeared, falls through to discovery.
        if (!string.IsNullOrWhiteSpace(existing)
            && GaldaVan.Devices.Serial.SerialPortDiscovery.GetAvailablePorts().Contains(existing))
            return;

        if (IsDetecting)
            return;

        IsDetecting = true;

        var ct = _disposeCts.Token;
        try
        {
            var match = await DiscoverShakebeltAsync(ct);
            // A missing match on load is silent, unlike manual detection, which shows an error.
            if (ct.IsCancellationRequested || match is null)
                return;

            await _settings.UpdateAsync(s =>
            {
                s.Device.Serial.PortName = match.PortName;
                return s;
            }, ct).ConfigureAwait(true);

            if (ct.IsCancellationRequested)
                return;

            // Unlike manual detection, this path only saves the port and reports it. It neither
            // applies a hardware change nor refreshes the firmware view.
            DetectStatusIsSuccess = true;
            DetectStatusMessage =
                string.Format(_localization.Get("device.deviceFound"), DescribePeripheral(match.PeripheralType),
                    match.PortName);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Auto-fill serial port on load failed");
        }
        finally
        {
            IsDetecting = false;
        }
    }

    private async Task<DiscoveredDevice?> DiscoverShakebeltAsync(CancellationToken cancellationToken)
    {
        // Discovery tries known chips first and stops at the first match, asking for a Shakebelt.
        // ResolveExcludePort supplies the port to skip.
        var discoveryOptions = new DeviceDiscoveryOptions
        {
            BaudRate = _settings.Current.Device.Serial.BaudRate,
            ExcludePort = ResolveExcludePort(),
            KnownChipsFirst = true,
            StopAtFirstMatch = true,
            DesiredType = GaldaVanPeripheralType.Shakebelt
        };

        // Task.Run starts discovery off the calling thread. ConfigureAwait(true) brings the result
        // back to the caller's context, where UI-bound properties are then set.
        var discovered = await Task.Run(
                () => _discovery.DiscoverAsync(discoveryOptions, cancellationToken),
                cancellationToken)
            .ConfigureAwait(true);

        // Prefers a Shakebelt, then any GaldaVan device. Returns null when discovery finds
        // nothing.
        return discovered.FirstOrDefault(d => d.PeripheralType == GaldaVanPeripheralType.Shakebelt)
               ?? discovered.FirstOrDefault(d => d.IsGaldaVan);
    }

    private string? ResolveExcludePort()
    {
        var state = _state.Current;
        // While the runtime is Running or Faulted, discovery skips the port it reports, or
        // the configured port if it reports none. In any other status nothing is excluded.
        if (state.Status is RuntimeStatus.Running or RuntimeStatus.Faulted)
        {
            if (string.IsNullOrWhiteSpace(state.DeviceState.PortName))
                return _settings.Current.Device.Serial.PortName;
            return state.DeviceState.PortName;
        }

        return null;
    }

    /// <summary>
    /// Any peripheral type not listed maps to the unknown text rather than throwing.
    /// </summary>
    private string DescribePeripheral(GaldaVanPeripheralType type) =>
        type switch
        {
            GaldaVanPeripheralType.Shakebelt => _localization.Get("device.peripheral.shakebelt"),
            GaldaVanPeripheralType.Wheel => _localization.Get("device.peripheral.wheel"),
            GaldaVanPeripheralType.Pedals => _localization.Get("device.peripheral.pedals"),
            GaldaVanPeripheralType.Shifter => _localization.Get("device.peripheral.shifter"),
            GaldaVanPeripheralType.Handbrake => _localization.Get("device.peripheral.handbrake"),
            _ => _localization.Get("device.peripheral.unknown")
        };

    private void OnStateChanged(object? sender, AppRuntimeState state)
    {
        // The refresh is posted to the UI dispatcher, so the bound properties change there
        // whichever thread raised the event.
        Dispatcher.UIThread.Post(() => Refresh(state));
    }

    private void Refresh(AppRuntimeState s)
    {
        // Each missing value is shown as a dash.
        PortText = s.DeviceState.PortName ?? "—";
        FirmwareText = s.DeviceState.FirmwareVersion ?? "—";
        // The device's own last-command text wins. Otherwise the type of the app's last command is
        // shown, and a dash if neither exists.
        LastCommandText = s.DeviceState.LastCommand ?? s.LastCommand?.Type.ToString() ?? "—";
        // A device error takes priority. Otherwise the app-level error is shown unless it is
        // blank.
        LastErrorText = s.DeviceState.LastError ?? (string.IsNullOrWhiteSpace(s.LastError) ? "—" : s.LastError);
        IsConnected = s.DeviceState.IsConnected;
        // For example, disconnected with LastError "timeout" and status Running gives error true.
        // The same case with status Stopped gives error false, so the indicator falls to muted.
        var error = s.DeviceState.LastError != null
                    || (!s.DeviceState.IsConnected && !string.IsNullOrWhiteSpace(s.LastError) && s.Status != RuntimeStatus.Stopped);
        IsDeviceError = error;
        // OK, error and muted are derived together. Connected with a device error counts as error,
        // not OK, and muted needs both disconnected and no error.
        IsDeviceOk = s.DeviceState.IsConnected && s.DeviceState.LastError == null;
        IsDeviceMuted = !s.DeviceState.IsConnected && !error;
    }
}
