/*
 * Drives the firmware page for the Shakebelt device: it reads the device's port and version,
 * compares them with the firmware catalog, and runs a flash only when the Update or Recover
 * command is invoked. Detection goes through DetectCoreAsync, which either trusts the runtime's
 * reported device or scans for flash candidates, then fills the status texts and the target image.
 * A flash stops the feedback runtime so the port is free, hands a FlashRequest to the flasher, and
 * shows progress and the result. After a successful flash it saves the port and version to
 * settings and restarts the runtime. Whatever the outcome, the flash ends with a fresh scanning
 * detect. IsBusy is shared by every path, so a detect and a flash never overlap.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GaldaVan.Application.Orchestration;
using GaldaVan.Application.State;
using GaldaVan.Core.Devices.Firmware;
using GaldaVan.Core.Settings;
using GaldaVan.Core.State;
using GaldaVan.Infrastructure.Localization;

namespace GaldaVan.App.ViewModels.Pages;

/// <summary>
/// Firmware page. Detects the connected Shakebelt, updates it through a modal flow, and offers
/// an on-demand Advanced recovery. Flashing triggers only on the explicit Update/Recover action.
/// </summary>
public sealed partial class FirmwareViewModel : ViewModelBase
{
    /// <summary>
    /// Lowercase product code. It is the default when a scan gives no product code, and Describe
    /// compares lowercased codes against it.
    /// </summary>
    private const string ShakebeltProduct = "shakebelt";

    private readonly IFirmwareFlasher _flasher;
    private readonly IFirmwareCatalog _catalog;
    private readonly FeedbackRuntimeService _runtime;
    private readonly IAppStateService _state;
    private readonly ISettingsStore _settings;
    private readonly IFirmwareUpdateService _firmwareUpdates;
    private readonly ILocalizationService _localization;
    private readonly ILogger<FirmwareViewModel> _logger;
    /// <summary>
    /// Every catalog, flasher, runtime and settings call receives this token. Dispose cancels it,
    /// and the resulting OperationCanceledException is swallowed by each catch block.
    /// </summary>
    private readonly CancellationTokenSource _disposeCts = new();

    /// <summary>Port of the device the last detect showed; the one Update flashes.</summary>
    private string? _detectedPortName;

    /// <summary>
    /// Dependencies are only stored here. The one side effect is a detect that uses state alone and
    /// does not scan.
    /// </summary>
    public FirmwareViewModel(
        IFirmwareFlasher flasher,
        IFirmwareCatalog catalog,
        FeedbackRuntimeService runtime,
        IAppStateService state,
        ISettingsStore settings,
        IFirmwareUpdateService firmwareUpdates,
        ILocalizationService localization,
        ILogger<FirmwareViewModel> logger)
        : base(localization)
    {
        _flasher = flasher;
        _catalog = catalog;
        _runtime = runtime;
        _state = state;
        _settings = settings;
        _firmwareUpdates = firmwareUpdates;
        _localization = localization;
        _logger = logger;

        // Page entry shows the runtime/app state only. It does not scan USB or enter the
        // bootloader; explicit hardware detection remains a separate user action.
        _ = RefreshFromStateAsync();
    }

    // ---- Read-only status ----

    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// True only when a detect found a device with a usable port. CanUpdate requires it.
    /// </summary>
    [ObservableProperty] private bool _hasDevice;

    /// <summary>
    /// One-line "product on port" text, or the localized no-device text.
    /// </summary>
    [ObservableProperty] private string _detectedSummary = "—";

    // Each status panel answers several questions; split the answers across stacked rows
    // instead of one crammed "Key: value" line (the confirmed-working state must read at a
    // glance: which version, whether updates were checked, and what the check concluded).
    [ObservableProperty] private string _currentVersionText = "—";
    /// <summary>
    /// The evaluator's verdict as localized text. It stays empty when no device is detected.
    /// </summary>
    [ObservableProperty] private string _assessmentText = string.Empty;
    [ObservableProperty] private bool _assessmentIsWarning;
    [ObservableProperty] private string _latestVersionText = "—";
    [ObservableProperty] private bool _updateAvailable;
    /// <summary>
    /// The catalog's newest image for the detected product and preferred channel. It may be a
    /// placeholder, which CanUpdate rejects.
    /// </summary>
    [ObservableProperty] private FirmwareImage? _targetImage;

    /// <summary>Enabled only with a detected device, a real (non-placeholder) target image and
    /// the explicit de-energised confirmation.</summary>
    public bool CanUpdate =>
        HasDevice && TargetImage is not null && !TargetImage.IsPlaceholder && DeEnergisedConfirmed && !IsBusy;

    /// <summary>
    /// Recovery does not need a detected device. It needs only its own checkbox, an idle page and a
    /// real recovery image.
    /// </summary>
    public bool CanRecover =>
        RecoverDeEnergisedConfirmed && !IsBusy && RecoveryImage is not null && !RecoveryImage.IsPlaceholder;

    // An explicit user checkbox confirmation may remain checked while the page is revisited; the
    // action remains unavailable until a real image and device are present.
    [ObservableProperty]
    private bool _deEnergisedConfirmed;

    /// <summary>Advanced recovery — separate modal flow.</summary>
    [ObservableProperty]
    private bool _showRecover;

    /// <summary>
    /// Rebuilt on each rescan, one entry per recover-mode candidate.
    /// </summary>
    public ObservableCollection<RecoverPortOption> RecoverPorts { get; } = new();

    /// <summary>
    /// Keeps the same port by name across rescans when that port is still listed.
    /// </summary>
    [ObservableProperty]
    private RecoverPortOption? _selectedRecoverPort;

    [ObservableProperty]
    private bool _recoverDeEnergisedConfirmed;

    /// <summary>Recovery always attempts the newest image in the preferred channel.</summary>
    private FirmwareImage? RecoveryImage => _catalog.GetLatest(ShakebeltProduct, PreferredChannel());

    // ---- Progress ----

    [ObservableProperty]
    private bool _showProgress;

    /// <summary>
    /// True whenever the flasher reports a negative fraction, i.e. no measurable progress.
    /// </summary>
    [ObservableProperty]
    private bool _isIndeterminate = true;

    [ObservableProperty]
    private double _progressFraction;

    [ObservableProperty]
    private string _progressText = string.Empty;

    /// <summary>
    /// Set by ClearStatus, SetError and SetSuccess, which keep the error and success flags mutually
    /// exclusive.
    /// </summary>
    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _statusIsError;

    [ObservableProperty]
    private bool _statusIsSuccess;

    /// <summary>
    /// Clears the last message first, unlike RefreshAsync, then runs a detect that may scan.
    /// </summary>
    [RelayCommand]
    private Task DetectAsync()
    {
        ClearStatus();
        return DetectCoreAsync(allowScan: true);
    }

    /// <summary>
    /// Detect/refresh. Never flashes: uses the runtime's connected device or a candidate scan,
    /// and reads the catalog manifest.
    /// </summary>
    private async Task DetectCoreAsync(bool allowScan)
    {
        // Returning early lets a second detect click during a detect or flash do nothing.
        // RunFlashAsync clears IsBusy before its own re-detect so that re-detect is not skipped.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The manifest is loaded before any lookups, so ResolveTarget and BuildAssessment
            // below see current catalog data.
            await _catalog.LoadAsync(_disposeCts.Token).ConfigureAwait(true);
            var state = _state.Current;
            // Starting, Running and Stopping count as busy. In those states a connected device is
            // taken from runtime state and no scan is made.
            var runtimeBusy = state.Status is RuntimeStatus.Starting
                or RuntimeStatus.Running
                or RuntimeStatus.Stopping;
            FirmwareVersion? currentVersion;
            string? portName;
            string productCode;

            // Runtime data is used when the device is connected and either the runtime is busy or
            // scanning is off. For example, a connected device with the runtime Stopped and
            // allowScan true falls through to a scan instead.
            if (state.DeviceState.IsConnected && (runtimeBusy || !allowScan))
            {
                portName = state.DeviceState.PortName;
                productCode = ShakebeltProduct;
                currentVersion = FirmwareVersion.TryParse(state.DeviceState.FirmwareVersion, out var version)
                    ? version
                    : null;
                // A connected device with a blank port name still counts as no device.
                HasDevice = !string.IsNullOrWhiteSpace(portName);
            }
            else if (allowScan)
            {
                // ReFlash mode is used here. Recovery listing uses Recover mode instead.
                var candidates = await _flasher
                    .EnumerateCandidatesAsync(FlashMode.ReFlash, _disposeCts.Token)
                    .ConfigureAwait(true);

                // Only the first candidate flagged as a GaldaVan application is used. When none is
                // flagged, no device is detected.
                var candidate = candidates.FirstOrDefault(c => c.IsGaldaVanApplication);
                portName = candidate?.PortName;
                // A candidate without a product code is treated as a Shakebelt.
                productCode = candidate?.ProductCode ?? ShakebeltProduct;
                currentVersion = candidate?.CurrentVersion;
                HasDevice = candidate is not null;
            }
            else
            {
                // Taken only on the state-only refresh with no connected device. No hardware is
                // touched.
                portName = null;
                productCode = ShakebeltProduct;
                currentVersion = null;
                HasDevice = false;
            }

            // Passes null when there is no device or the version string could not be parsed.
            _firmwareUpdates.NotifyDeviceFirmware(currentVersion?.ToString());
            // Cleared when nothing is detected, so a stale port never reaches ResolveTargetPort.
            _detectedPortName = HasDevice ? portName : null;
            if (HasDevice)
            {
                DetectedSummary = string.Format(
                    _localization.Get("firmware.detected"), Describe(productCode), portName);
                CurrentVersionText = currentVersion?.ToString() ?? _localization.Get("firmware.versionUnknown");
                // Must run before BuildAssessment, which reads TargetImage to decide
                // UpdateAvailable.
                ResolveTarget(productCode);
                BuildAssessment(productCode, currentVersion);
            }
            else
            {
                DetectedSummary = _localization.Get("firmware.noDevice");
                // Resets every derived field so nothing from an earlier detect remains visible.
                CurrentVersionText = "—";
                LatestVersionText = "—";
                AssessmentText = string.Empty;
                UpdateAvailable = false;
                TargetImage = null;
            }
        }
        catch (OperationCanceledException)
        {
            // Navigation away cancels detection.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Firmware detect failed");
            SetError(_localization.Get("firmware.detectFailed"));
        }
        finally
        {
            // IsBusy is cleared even on cancel or failure. The extra notification also reflects
            // the catalog's recovery image, which has no change hook of its own.
            IsBusy = false;
            RaiseCanChanged();
        }
    }

    /// <summary>
    /// Public entry for scanning refreshes. It keeps the current status message.
    /// </summary>
    public Task RefreshAsync() => DetectCoreAsync(allowScan: true);

    /// <summary>
    /// Used from the constructor. It never scans, so opening the page leaves the hardware alone.
    /// </summary>
    private Task RefreshFromStateAsync() => DetectCoreAsync(allowScan: false);

    /// <summary>Open the Advanced recovery modal (used by tray shortcuts and the Firmware page).</summary>
    public async Task PrepareRecoverAsync()
    {
        // The modal opens only after the port list is refreshed. A failed scan leaves the previous
        // list in place.
        await RescanRecoverPortsAsync().ConfigureAwait(true);
        ShowRecover = true;
    }

    [RelayCommand]
    private Task OpenRecover() => PrepareRecoverAsync();

    [RelayCommand]
    private void CloseRecover() => ShowRecover = false;

    [RelayCommand]
    private Task UpdateAsync() => RunFlashAsync(FlashMode.ReFlash);

    [RelayCommand]
    private Task RecoverAsync() => RunFlashAsync(FlashMode.Recover);

    [RelayCommand]
    private async Task RescanRecoverPortsAsync()
    {
        try
        {
            // The list is cleared only after enumeration succeeds, so an exception keeps the old
            // entries.
            var candidates = await _flasher
                .EnumerateCandidatesAsync(FlashMode.Recover, _disposeCts.Token)
                .ConfigureAwait(true);

            var previous = SelectedRecoverPort?.PortName;
            RecoverPorts.Clear();
            foreach (var c in candidates)
            {
                RecoverPorts.Add(new RecoverPortOption(c.PortName, DescribeRecoverPort(c)));
            }

            // Matching is case-insensitive, with a fallback to the first port. For example, a
            // previous "COM5" and a scan of "com5","COM3" selects com5. An empty scan gives null.
            SelectedRecoverPort = RecoverPorts.FirstOrDefault(
                p => string.Equals(p.PortName, previous, StringComparison.OrdinalIgnoreCase))
                ?? RecoverPorts.FirstOrDefault();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Rescanning recover ports failed");
        }
    }

    /// <summary>The USB friendly name when present, otherwise just the port.</summary>
    private static string DescribeRecoverPort(FlashTargetCandidate c) =>
        string.IsNullOrWhiteSpace(c.FriendlyName) ? c.PortName : c.FriendlyName;

    private async Task RunFlashAsync(FlashMode mode)
    {
        // Each mode re-checks its own Can* gate here, so an invoked command with stale UI state
        // still does nothing.
        if (IsBusy)
        {
            return;
        }
        if (mode == FlashMode.ReFlash && !CanUpdate)
        {
            return;
        }

        if (mode == FlashMode.Recover && !CanRecover)
        {
            return;
        }

        // RecoveryImage queries the catalog again on this read, using the current channel setting.
        var image = mode == FlashMode.ReFlash ? TargetImage : RecoveryImage;
        if (image is null)
        {
            SetError(_localization.Get("firmware.noImage"));
            return;
        }

        // Progress starts indeterminate at zero until the flasher reports a fraction.
        IsBusy = true;
        ShowProgress = true;
        IsIndeterminate = true;
        ProgressFraction = 0;
        ClearStatus();
        RaiseCanChanged();

        try
        {
            // Release the serial port so the flasher can own the device.
            await _runtime.StopAsync(_disposeCts.Token).ConfigureAwait(true);

            // IsolationConfirmed is always true here. Only the de-energised flag comes from the
            // checkbox for the chosen mode.
            var request = new FlashRequest
            {
                Mode = mode,
                Image = image,
                TargetPortName = mode == FlashMode.ReFlash ? ResolveTargetPort() : SelectedRecoverPort?.PortName,
                IsolationConfirmed = true,
                DeEnergisedConfirmed = mode == FlashMode.ReFlash ? DeEnergisedConfirmed : RecoverDeEnergisedConfirmed,
            };

            // Progress<T> posts callbacks to the context captured here, so OnFlashProgress updates
            // bindable properties on that context.
            var progress = new Progress<FlashProgress>(OnFlashProgress);
            var result = await _flasher.FlashAsync(request, progress, _disposeCts.Token).ConfigureAwait(true);

            // The result is shown before reconnecting, so the message stays visible even if the
            // reconnect fails.
            ApplyResult(result, image);

            if (result.Success)
            {
                // The runtime is restarted only on success. After a failed or thrown flash it
                // stays stopped within this class.
                await ReconnectAfterFlashAsync(result);
            }
        }
        catch (OperationCanceledException)
        {
            // App shutting down or navigation away.
        }
        catch (Exception ex)
        {
            // Unexpected exceptions are logged and shown with the generic unknown-result text.
            _logger.LogError(ex, "Firmware flash failed unexpectedly");
            SetError(_localization.Get("firmware.result.unknown"));
        }
        finally
        {
            // These flags are cleared before the re-detect, which otherwise would return at its
            // IsBusy guard.
            IsBusy = false;
            ShowProgress = false;
            RaiseCanChanged();
            // The re-detect runs after every flash outcome and may scan, so the page shows the
            // device as it is after the reset; it keeps the flash result text.
            await DetectCoreAsync(allowScan: true).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// After a successful flash, store the final port for future sessions and restart the
    /// runtime so the device is connected again.
    /// </summary>
    private async Task ReconnectAfterFlashAsync(FlashResult result)
    {
        try
        {
            // A blank final port leaves the saved serial port unchanged, but the runtime is still
            // started.
            if (!string.IsNullOrWhiteSpace(result.FinalPortName))
            {
                await _settings.UpdateAsync(s =>
                {
                    s.Device.Serial.PortName = result.FinalPortName;
                    return s;
                }, _disposeCts.Token).ConfigureAwait(true);
            }

            // Cancellation and failures here are only logged. ApplyResult has already set the
            // flash result message.
            await _runtime.StartAsync(_disposeCts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reconnect after flash failed");
        }
    }

    private void OnFlashProgress(FlashProgress p)
    {
        // A negative fraction switches to indeterminate and keeps the last fraction. For example,
        // 0.4 shows 40%, then -1 shows a spinner while ProgressFraction stays 0.4.
        IsIndeterminate = p.Fraction < 0;
        if (p.Fraction >= 0)
        {
            ProgressFraction = p.Fraction;
        }

        // The phase text changes with every report, whether or not the fraction is known.
        ProgressText = PhaseText(p.Phase);
    }

    private void ApplyResult(FlashResult result, FirmwareImage image)
    {
        // On success, settings and the update service are updated before the message is chosen.
        // The confirmed version wins over the image version when present.
        if (result.Success)
        {
            // Persist the last target port and the flashed image's version as last-known-good.
            PersistSuccess(image, result);
            _firmwareUpdates.NotifyDeviceFirmware((result.ConfirmedVersion ?? image.Version).ToString());

            // Three success outcomes are possible: version confirmed, a version reported but not
            // confirmed, or no version at all. Only the third is shown as an error.
            if (result.VersionConfirmed)
            {
                SetSuccess(string.Format(
                    _localization.Get("firmware.result.confirmed"), result.ConfirmedVersion));
            }
            else if (result.ConfirmedVersion is not null)
            {
                // The flash succeeded but the reported firmware differs from the expected one.
                SetSuccess(string.Format(
                    _localization.Get("firmware.result.doneUnverified"), result.ConfirmedVersion));
            }
            else
            {
                // Success with no firmware evidence: the write completed, but the version
                // can't be verified.
                SetError(_localization.Get("firmware.result.notConfirmed"));
            }
        }
        else
        {
            // Failures map to localized text through FailureText. Unlisted values get the unknown
            // text.
            SetError(FailureText(result.Failure));
        }
    }

    /// <summary>Record the achieved port and the flashed image's version as last-known-good.</summary>
    private void PersistSuccess(FirmwareImage image, FlashResult result)
    {
        try
        {
            var port = result.FinalPortName;
            // The returned task is discarded, so this catch sees only exceptions raised before
            // UpdateAsync returns its task.
            _ = _settings.UpdateAsync(s =>
            {
                if (!string.IsNullOrWhiteSpace(port))
                {
                    s.Firmware.LastTargetPort = port;
                }

                // Overwrites any earlier last-known-good entry for the same product code with the
                // image's version, not the reported one.
                s.Firmware.LastKnownGood[image.ProductCode] = image.Version.ToString();
                return s;
            }, _disposeCts.Token);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Persisting firmware success metadata failed (non-fatal)");
        }
    }
    /// <summary>
    /// An absent image shows a dash, and a placeholder shows the placeholder label. Only a real
    /// image shows its version.
    /// </summary>
    private void ResolveTarget(string productCode)
    {
        var image = _catalog.GetLatest(productCode, PreferredChannel());
        TargetImage = image;
        LatestVersionText = image is null
            ? "—"
            : (image.IsPlaceholder
                ? _localization.Get("firmware.placeholder")
                : image.Version.ToString());
    }

    private void BuildAssessment(string productCode, FirmwareVersion? current)
    {
        var latest = _catalog.GetLatest(productCode, PreferredChannel());
        // The verdict depends on whether the catalog was confirmed online and when it was last
        // checked, so the same versions can give different statuses offline.
        var assessment = FirmwareUpdateEvaluator.Evaluate(
            current,
            latest?.Version,
            _catalog.ConfirmedOnline,
            _catalog.LastCheckedUtc,
            userPinnedOlder: false);

        // Unknown and UpdateAvailable are shown as warnings. UpdateAvailable also needs a real
        // target image, so a placeholder never advertises an update.
        AssessmentIsWarning = assessment.Status is FirmwareUpdateStatus.Unknown or FirmwareUpdateStatus.UpdateAvailable;
        UpdateAvailable = assessment.Status == FirmwareUpdateStatus.UpdateAvailable
            && TargetImage is not null && !TargetImage.IsPlaceholder;

        // The update-available text is formatted with the current and latest versions. Any status
        // not listed falls back to the unknown text.
        AssessmentText = assessment.Status switch
        {
            FirmwareUpdateStatus.UpToDate => _localization.Get("firmware.state.upToDate"),
            FirmwareUpdateStatus.UpToDateOffline => _localization.Get("firmware.state.upToDateOffline"),
            FirmwareUpdateStatus.UpdateAvailable => string.Format(
                _localization.Get("firmware.state.updateAvailable"), current, latest?.Version),
            FirmwareUpdateStatus.RolledBack => _localization.Get("firmware.state.rolledBack"),
            FirmwareUpdateStatus.NewerThanCatalog => _localization.Get("firmware.state.newerThanCatalog"),
            _ => _localization.Get("firmware.state.unknown"),
        };
    }

    private string? ResolveTargetPort()
    {
        // Prefer the port the runtime currently reports; fall back to the detected or last target port.
        var state = _state.Current;
        // Prefer the runtime's current port (gone once the runtime is stopped for the flash), then
        // the port detect showed, then the last successful target port. The result is null when
        // none is set.
        if (!string.IsNullOrWhiteSpace(state.DeviceState.PortName))
        {
            return state.DeviceState.PortName;
        }

        // The detected port takes precedence over the last saved target port. The result is null
        // when neither is set.
        return _detectedPortName ?? _settings.Current.Firmware.LastTargetPort;
    }

    /// <summary>
    /// The channel setting is parsed case-insensitively. A null or unparseable value falls back to
    /// Stable.
    /// </summary>
    private FirmwareChannel PreferredChannel() =>
        Enum.TryParse<FirmwareChannel>(_settings.Current.Firmware.Channel, ignoreCase: true, out var ch)
            ? ch
            : FirmwareChannel.Stable;

    /// <summary>
    /// The comparison lowercases the code, so "ShakeBelt" also gets the localized product name.
    /// Other codes are shown as given.
    /// </summary>
    private string Describe(string productCode) =>
        productCode.ToLowerInvariant() == ShakebeltProduct
            ? _localization.Get("firmware.product.shakebelt")
            : productCode;

    /// <summary>
    /// Any phase not listed, including new values, is shown as failed.
    /// </summary>
    private string PhaseText(FlashPhase phase) => phase switch
    {
        FlashPhase.Preparing => _localization.Get("firmware.phase.preparing"),
        FlashPhase.WaitingForBootloader => _localization.Get("firmware.phase.waiting"),
        FlashPhase.Writing => _localization.Get("firmware.phase.writing"),
        FlashPhase.Verifying => _localization.Get("firmware.phase.verifying"),
        FlashPhase.Rebooting => _localization.Get("firmware.phase.rebooting"),
        FlashPhase.Confirming => _localization.Get("firmware.phase.confirming"),
        FlashPhase.Done => _localization.Get("firmware.phase.done"),
        _ => _localization.Get("firmware.phase.failed"),
    };

    /// <summary>
    /// VersionNotConfirmed reuses the text that ApplyResult shows for a success with no reported
    /// version.
    /// </summary>
    private string FailureText(FlashFailure failure) => failure switch
    {
        FlashFailure.PlaceholderImage => _localization.Get("firmware.fail.placeholder"),
        FlashFailure.ImageIntegrity => _localization.Get("firmware.fail.integrity"),
        FlashFailure.NotConfirmedSafe => _localization.Get("firmware.fail.notSafe"),
        FlashFailure.IsolationNotConfirmed => _localization.Get("firmware.fail.isolation"),
        FlashFailure.MultipleDevices => _localization.Get("firmware.fail.multiple"),
        FlashFailure.NoTarget => _localization.Get("firmware.fail.noTarget"),
        FlashFailure.NoBootloader => _localization.Get("firmware.fail.noBootloader"),
        FlashFailure.WrongMcu => _localization.Get("firmware.fail.wrongMcu"),
        FlashFailure.ImageTooLarge => _localization.Get("firmware.fail.tooLarge"),
        FlashFailure.WriteFailed => _localization.Get("firmware.fail.write"),
        FlashFailure.VerifyFailed => _localization.Get("firmware.fail.verify"),
        FlashFailure.VersionNotConfirmed => _localization.Get("firmware.result.notConfirmed"),
        FlashFailure.PortLost => _localization.Get("firmware.fail.portLost"),
        FlashFailure.Cancelled => _localization.Get("firmware.fail.cancelled"),
        _ => _localization.Get("firmware.result.unknown"),
    };

    private void ClearStatus()
    {
        StatusMessage = string.Empty;
        StatusIsError = false;
        StatusIsSuccess = false;
    }

    private void SetError(string message)
    {
        StatusMessage = message;
        StatusIsError = true;
        StatusIsSuccess = false;
    }

    private void SetSuccess(string message)
    {
        StatusMessage = message;
        StatusIsSuccess = true;
        StatusIsError = false;
    }

    /// <summary>
    /// CanUpdate and CanRecover are computed properties, so their bindings refresh only through
    /// these explicit notifications.
    /// </summary>
    private void RaiseCanChanged()
    {
        OnPropertyChanged(nameof(CanUpdate));
        OnPropertyChanged(nameof(CanRecover));
    }

    /// <summary>
    /// Each input of CanUpdate or CanRecover that is an observable field re-raises both properties
    /// when it changes.
    /// </summary>
    partial void OnIsBusyChanged(bool value) => RaiseCanChanged();

    partial void OnHasDeviceChanged(bool value) => RaiseCanChanged();

    partial void OnTargetImageChanged(FirmwareImage? value) => RaiseCanChanged();

    partial void OnDeEnergisedConfirmedChanged(bool value) => RaiseCanChanged();

    partial void OnRecoverDeEnergisedConfirmedChanged(bool value) => RaiseCanChanged();

    public override void Dispose()
    {
        try
        {
            // Cancel can throw from registered callbacks or after an earlier dispose. Those
            // exceptions are swallowed so disposal always continues.
            _disposeCts.Cancel();
        }
        catch
        {
        }

        // In-flight awaits observe the cancellation and end through their
        // OperationCanceledException handlers.
        _disposeCts.Dispose();
        base.Dispose();
    }
}
