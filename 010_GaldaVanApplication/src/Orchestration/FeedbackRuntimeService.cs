using Microsoft.Extensions.Logging;
using GaldaVan.Application.Services;
using GaldaVan.Application.State;
using GaldaVan.Core.Devices;
using GaldaVan.Core.Devices.Firmware;
using GaldaVan.Core.Effects;
using GaldaVan.Core.Settings;
using GaldaVan.Core.State;
using GaldaVan.Core.Telemetry;

namespace GaldaVan.Application.Orchestration;

/// <summary>
/// Runs one feedback session at a time: connects the shakebelt, reads telemetry frames, turns each
/// frame into at most one command through the effects engine and sends it, and publishes what it
/// sees into app state. The watchdog SAFE_STOPs the motor when frames stop while it may be running.
/// </summary>
public sealed class FeedbackRuntimeService
{
    private readonly IEffectsEngine _engine;
    private readonly Func<ITelemetryProvider> _telemetryFactory;
    private readonly Func<IShakebeltDevice> _deviceFactory;
    private readonly IAppStateService _state;
    private readonly IActivePresetService _activePreset;
    private readonly ILogger<FeedbackRuntimeService> _logger;
    private readonly IFlashInProgressGate _flashGate;
    private readonly Func<bool> _firmwareCriticalUpdatePending;
    private readonly TelemetryWatchdog _watchdog;
    private readonly TrackingLogWriter _tracking;
    private readonly OutputSuppressionWindow _suppression = new();

    /// <summary>One start, stop, hardware change or one-off command at a time.</summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);

    /// <summary>One write to the device at a time, from the frame loop or a one-off command.</summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    private volatile Session? _session;
    private volatile ShakebeltCommand? _lastSent;

    public FeedbackRuntimeService(
        IEffectsEngine engine,
        Func<ITelemetryProvider> telemetryFactory,
        Func<IShakebeltDevice> deviceFactory,
        IAppStateService state,
        IActivePresetService activePreset,
        ISettingsStore settings,
        ILogger<FeedbackRuntimeService> logger,
        IFlashInProgressGate flashGate,
        Func<bool> firmwareCriticalUpdatePending)
    {
        _engine = engine;
        _telemetryFactory = telemetryFactory;
        _deviceFactory = deviceFactory;
        _state = state;
        _activePreset = activePreset;
        _logger = logger;
        _flashGate = flashGate;
        _firmwareCriticalUpdatePending = firmwareCriticalUpdatePending;
        _watchdog = new TelemetryWatchdog(activePreset, state, logger);
        _tracking = new TrackingLogWriter(settings, state, logger);
    }

    /// <summary>
    /// Connects the device and starts the telemetry provider, then runs the frame loop. A failure
    /// leaves the status Faulted with the error; a call while running does nothing.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await StartCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Sends SAFE_STOP, disconnects the device (releasing the port, e.g. for the flasher) and stops
    /// the provider. Throws when the stop failed; the status is then Faulted.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_session is { } session)
                await StopCoreAsync(session, "runtime-stop", cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Last-resort SAFE_STOP to the connected device for unclean shutdown paths. It does not wait for
    /// a start or stop in progress, and does nothing when no device is connected.
    /// </summary>
    public async Task SafeStopDeviceAsync(CancellationToken cancellationToken)
    {
        if (_session is { } session)
            await SendAsync(session.Device, ShakebeltCommand.SafeStop("shutdown"), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Stops the motor at once: a running session is stopped (SAFE_STOP, disconnect); otherwise the
    /// device is opened just to receive SAFE_STOP.
    /// </summary>
    public async Task EmergencyStopAsync()
    {
        _logger.LogWarning("Emergency stop requested");
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_session is { } session)
                await StopCoreAsync(session, "emergency-stop", CancellationToken.None).ConfigureAwait(false);
            else
                await SendOneOffAsync(ShakebeltCommand.SafeStop("emergency-stop"), CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Sends one pulse, clamped to the active preset's safety caps. While running, effect output is
    /// held back for the pulse's length so the next frame does not cut it short.
    /// </summary>
    public async Task SendManualTestPulseAsync(double intensity, int durationMs)
    {
        var pulse = SafetyLimiter.ClampToSafety(new ShakebeltCommand
        {
            Type = ShakebeltCommandType.Pulse,
            Intensity = intensity,
            DurationMs = durationMs,
            SourceEffect = "manual-test",
        }, _activePreset.Current);

        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_session is { } session)
            {
                _suppression.SuppressFor(TimeSpan.FromMilliseconds(pulse.DurationMs));
                await SendAsync(session.Device, pulse, CancellationToken.None).ConfigureAwait(false);
            }
            else
            {
                await SendOneOffAsync(pulse, CancellationToken.None).ConfigureAwait(false);
            }
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Applies changed device or telemetry settings: a running session is restarted on them, an
    /// idle runtime picks them up on its next start.
    /// </summary>
    public async Task<HardwareChangeResult> ApplyHardwareChangeAsync()
    {
        if (!await _lifecycle.WaitAsync(0).ConfigureAwait(false))
            return HardwareChangeResult.Busy;
        try
        {
            if (_session is not { } session)
                return HardwareChangeResult.AppliedWhileIdle;

            _state.Update(s => s with { Status = RuntimeStatus.Stopping });
            try
            {
                await EndSessionAsync(session, "hardware-change", CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The old connection is gone either way; the new settings still get their start.
                _logger.LogWarning(ex, "Stopping the previous device for a hardware change failed");
            }

            await StartCoreAsync(CancellationToken.None).ConfigureAwait(false);
            return _session is null ? HardwareChangeResult.Faulted : HardwareChangeResult.Applied;
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    private async Task StartCoreAsync(CancellationToken cancellationToken)
    {
        if (_session is not null)
            return;

        // The flasher owns the port while it writes; opening it now would break the flash.
        if (_flashGate.IsFlashing)
        {
            _logger.LogWarning("Feedback start refused: a firmware flash is in progress");
            _state.Update(s => s with
            {
                Status = RuntimeStatus.Stopped,
                LastError = "A firmware flash is in progress; start feedback when it has finished.",
            });
            return;
        }

        _state.Update(s => s with { Status = RuntimeStatus.Starting, LastError = string.Empty });
        IShakebeltDevice? device = null;
        ITelemetryProvider? provider = null;
        DeviceState deviceState;
        try
        {
            device = _deviceFactory();
            await device.ConnectAsync(cancellationToken).ConfigureAwait(false);
            deviceState = await device.GetStateAsync(cancellationToken).ConfigureAwait(false);
            provider = _telemetryFactory();
            await provider.StartAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Whatever opened is closed again so the port and socket are free for the next try.
            if (device is not null)
                await CloseQuietlyAsync(() => device.DisconnectAsync(CancellationToken.None), device).ConfigureAwait(false);
            if (provider is not null)
                await CloseQuietlyAsync(() => provider.StopAsync(CancellationToken.None), provider).ConfigureAwait(false);

            if (ex is OperationCanceledException && cancellationToken.IsCancellationRequested)
            {
                _state.Update(s => s with { Status = RuntimeStatus.Stopped });
                throw;
            }

            _logger.LogError(ex, "Feedback start failed");
            PublishEnded(device, RuntimeStatus.Faulted, ex.Message);
            return;
        }

        _engine.Reset();
        _lastSent = null;
        _suppression.Clear();
        _tracking.Reset();
        _watchdog.Reset();
        var session = new Session(device, provider);
        session.FaultHandler = (_, message) => OnDeviceError(session, message);
        device.FaultReported += session.FaultHandler;
        _session = session;

        // Publishing the device's state is what lets the firmware update service learn its live
        // version, so the critical-update flag is read after this status change.
        _state.Update(s => s with
        {
            Status = RuntimeStatus.Running,
            DeviceState = deviceState,
            GameStatus = new GameStatus { GameId = provider.GameId, DisplayName = provider.DisplayName },
        });
        if (_firmwareCriticalUpdatePending())
        {
            const string error = "The device firmware must be updated before feedback can start.";
            _logger.LogWarning("Feedback start refused: a critical firmware update is pending");
            try
            {
                await EndSessionAsync(session, "firmware-update-required", CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Closing the device after the firmware check failed");
            }

            PublishEnded(device, RuntimeStatus.Faulted, error);
            return;
        }

        session.Watchdog = _watchdog.RunAsync(device, session.Cts.Token);
        session.Loop = Task.Run(() => RunLoopAsync(session));
        _logger.LogInformation("Feedback running: {Game} on {Port}", provider.DisplayName, deviceState.PortName);
    }

    private async Task StopCoreAsync(Session session, string reason, CancellationToken cancellationToken)
    {
        _state.Update(s => s with { Status = RuntimeStatus.Stopping });
        try
        {
            await EndSessionAsync(session, reason, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Stopping feedback failed");
            PublishEnded(session.Device, RuntimeStatus.Faulted, ex.Message);
            throw;
        }

        PublishEnded(session.Device, RuntimeStatus.Stopped, null);
        _logger.LogInformation("Feedback stopped ({Reason})", reason);
    }

    /// <summary>
    /// Ends the frame loop and watchdog, sends SAFE_STOP, then disconnects and stops the provider even
    /// when the SAFE_STOP failed. The first device error is rethrown after the cleanup.
    /// </summary>
    private async Task EndSessionAsync(Session session, string reason, CancellationToken cancellationToken)
    {
        _session = null;
        session.Device.FaultReported -= session.FaultHandler;
        session.Cts.Cancel();
        await Task.WhenAll(session.Loop, session.Watchdog).ConfigureAwait(false);
        session.Cts.Dispose();

        Exception? failure = null;
        try
        {
            await SendAsync(session.Device, ShakebeltCommand.SafeStop(reason), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        try
        {
            await session.Device.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            failure ??= ex;
        }

        await CloseQuietlyAsync(() => Task.CompletedTask, session.Device).ConfigureAwait(false);
        await CloseQuietlyAsync(() => session.Provider.StopAsync(CancellationToken.None), session.Provider).ConfigureAwait(false);

        if (failure is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure);
    }

    private async Task RunLoopAsync(Session session)
    {
        var token = session.Cts.Token;
        string error;
        try
        {
            await foreach (var frame in session.Provider.ReadFramesAsync(token).ConfigureAwait(false))
            {
                _watchdog.NoteFrame();
                // After a watchdog SAFE_STOP the motor is off, so the same level must be sent again.
                if (_watchdog.ConsumeDedupReset())
                    _lastSent = null;

                var command = _engine.ProcessFrame(frame);
                if (command is not null && !_suppression.IsActive && !CommandDedup.IsDuplicate(command, _lastSent))
                {
                    try
                    {
                        await SendAsync(session.Device, command, token).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (!token.IsCancellationRequested)
                    {
                        if (OnDeviceError(session, ex.Message))
                            return;
                    }
                }

                var deviceState = await session.Device.GetStateAsync(token).ConfigureAwait(false);
                _state.Update(s => s with
                {
                    LatestTelemetry = frame,
                    DeviceState = deviceState,
                    GameStatus = new GameStatus
                    {
                        GameId = frame.GameId,
                        DisplayName = session.Provider.DisplayName,
                        IsDetected = true,
                        IsRunning = frame.IsGameRunning,
                        IsSessionActive = frame.IsSessionActive,
                        WaitReason = frame.WaitReason,
                        LastFrameAt = frame.Timestamp,
                    },
                });
                _tracking.MaybeLog();
            }

            if (token.IsCancellationRequested)
                return;
            error = "The telemetry stream ended.";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Telemetry loop failed");
            error = ex.Message;
        }

        _ = Task.Run(() => FaultAsync(session, error));
    }

    /// <summary>
    /// Records a device error. With the preset's StopOnDeviceError (or no preset) the session is
    /// ended as Faulted; returns whether it will be.
    /// </summary>
    private bool OnDeviceError(Session session, string message)
    {
        _logger.LogError("Device error: {Error}", message);
        _state.Update(s => s with { LastError = message });
        if (!(_activePreset.Current?.Safety.StopOnDeviceError ?? true))
            return false;
        _ = Task.Run(() => FaultAsync(session, message));
        return true;
    }

    private async Task FaultAsync(Session session, string error)
    {
        await _lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            // A session already stopped or replaced is left alone.
            if (_session != session)
                return;
            try
            {
                await EndSessionAsync(session, "runtime-fault", CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "SAFE_STOP after a runtime fault failed");
            }

            PublishEnded(session.Device, RuntimeStatus.Faulted, error);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>Opens the device only for this command, used while no session is running.</summary>
    private async Task SendOneOffAsync(ShakebeltCommand command, CancellationToken cancellationToken)
    {
        if (_flashGate.IsFlashing)
            throw new InvalidOperationException("A firmware flash is in progress.");

        var device = _deviceFactory();
        try
        {
            await device.ConnectAsync(cancellationToken).ConfigureAwait(false);
            await SendAsync(device, command, cancellationToken).ConfigureAwait(false);
            // The port stays open until a pulse has played out.
            if (command.DurationMs > 0)
                await Task.Delay(command.RampUpMs + command.DurationMs + command.RampDownMs, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            await CloseQuietlyAsync(() => device.DisconnectAsync(CancellationToken.None), device).ConfigureAwait(false);
        }
    }

    private async Task SendAsync(IShakebeltDevice device, ShakebeltCommand command, CancellationToken cancellationToken)
    {
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await device.SendAsync(command, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }

        _watchdog.NoteSent(command);
        _lastSent = command;
        _state.Update(s => s with { LastCommand = command });
    }

    private void PublishEnded(IShakebeltDevice? device, RuntimeStatus status, string? error) =>
        _state.Update(s => s with
        {
            Status = status,
            LastError = error ?? s.LastError,
            DeviceState = DeviceState.Disconnected(device?.Mode ?? s.DeviceState.DeviceMode) with { LastError = error },
        });

    /// <summary>Runs a stop or disconnect, then disposes the part; failures are only logged.</summary>
    private async Task CloseQuietlyAsync(Func<Task> close, object part)
    {
        try
        {
            await close().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Closing {Part} failed", part.GetType().Name);
        }

        try
        {
            switch (part)
            {
                case IAsyncDisposable asyncDisposable:
                    await asyncDisposable.DisposeAsync().ConfigureAwait(false);
                    break;
                case IDisposable disposable:
                    disposable.Dispose();
                    break;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Disposing {Part} failed", part.GetType().Name);
        }
    }

    private sealed class Session(IShakebeltDevice device, ITelemetryProvider provider)
    {
        public IShakebeltDevice Device { get; } = device;
        public ITelemetryProvider Provider { get; } = provider;
        public CancellationTokenSource Cts { get; } = new();
        public EventHandler<string>? FaultHandler { get; set; }
        public Task Loop { get; set; } = Task.CompletedTask;
        public Task Watchdog { get; set; } = Task.CompletedTask;
    }
}
