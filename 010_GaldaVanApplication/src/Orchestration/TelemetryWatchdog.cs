/*
 * Safe-stops the shakebelt when telemetry frames stop arriving while the motor may still be
 * running. Callers record each frame with NoteFrame and each sent command with NoteSent. RunAsync
 * checks every 100 ms: if the motor may be engaged and the gap since the last frame exceeds the
 * preset timeout, it sends SafeStop and flags a dedup reset for the caller to take through
 * ConsumeDedupReset. Reset starts the gap from now and clears both flags.
 */
using Microsoft.Extensions.Logging;
using GaldaVan.Application.Services;
using GaldaVan.Application.State;
using GaldaVan.Core.Devices;
using GaldaVan.Core.Effects;

namespace GaldaVan.Application.Orchestration;

internal sealed class TelemetryWatchdog
{
    private const int TickMs = 100;
    /// <summary>
    /// Timeouts below 250 ms are raised to 250; with no active preset, 500 ms is used.
    /// </summary>
    private const int MinTimeoutMs = 250;
    private const int FallbackTimeoutMs = 500;

    private readonly IActivePresetService _activePreset;
    private readonly IAppStateService _state;
    private readonly ILogger _logger;

    /// <summary>
    /// UTC ticks of the last frame, accessed through Interlocked so the 64-bit value is always read
    /// whole.
    /// </summary>
    private long _lastFrameTicks;
    private volatile bool _motorPotentiallyEngaged;
    private volatile bool _dedupResetRequested;

    public TelemetryWatchdog(IActivePresetService activePreset, IAppStateService state, ILogger logger)
    {
        _activePreset = activePreset;
        _state = state;
        _logger = logger;
    }

    public void Reset()
    {
        Interlocked.Exchange(ref _lastFrameTicks, DateTimeOffset.UtcNow.UtcTicks);
        _motorPotentiallyEngaged = false;
        _dedupResetRequested = false;
    }

    public void NoteFrame()
        => Interlocked.Exchange(ref _lastFrameTicks, DateTimeOffset.UtcNow.UtcTicks);

    /// <summary>
    /// Returns true once per request and clears the flag as it does.
    /// </summary>
    public bool ConsumeDedupReset()
    {
        if (!_dedupResetRequested) return false;
        _dedupResetRequested = false;
        return true;
    }

    public void NoteSent(ShakebeltCommand command)
    {
        // SetIntensity counts as engaged only when it rounds to a non-zero percentage; unknown
        // command types keep the previous state.
        _motorPotentiallyEngaged = command.Type switch
        {
            ShakebeltCommandType.SafeStop => false,
            ShakebeltCommandType.Stop => false,
            ShakebeltCommandType.SetIntensity => CommandDedup.RoundPct(command.Intensity) > 0,
            ShakebeltCommandType.Pulse => true,
            _ => _motorPotentiallyEngaged,
        };
    }

    public async Task RunAsync(IShakebeltDevice device, CancellationToken cancellationToken)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(TickMs));
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                // With the motor idle, the timeout is never checked, so telemetry gaps while
                // stopped never trigger SafeStop.
                if (!_motorPotentiallyEngaged)
                    continue;

                var timeout = Math.Max(
                    MinTimeoutMs,
                    _activePreset.Current?.Safety.TelemetryTimeoutMs ?? FallbackTimeoutMs);
                // For example, with a 300 ms timeout and the last frame 420 ms ago, 420 > 300
                // sends SafeStop; at exactly 300 ms the loop keeps waiting.
                var sinceMs = (DateTimeOffset.UtcNow.UtcTicks - Interlocked.Read(ref _lastFrameTicks)) / TimeSpan.TicksPerMillisecond;
                if (sinceMs <= timeout)
                    continue;

                _logger.LogError(
                    "Telemetry watchdog: no frame for {Ms}ms while motor engaged — forcing SAFE_STOP", sinceMs);
                // Both flags are set before sending, so even a failed send leaves the motor marked
                // idle and the dedup reset pending.
                _motorPotentiallyEngaged = false;
                _dedupResetRequested = true;
                try
                {
                    var safeStop = ShakebeltCommand.SafeStop("telemetry-watchdog");
                    // CancellationToken.None, so the stop is not abandoned part-way if the run is
                    // cancelled.
                    await device.SendAsync(safeStop, CancellationToken.None).ConfigureAwait(false);
                    _state.Update(s => s with
                    {
                        LastCommand = safeStop,
                        LastError = "Telemetry lost — motor safe-stopped",
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Watchdog SAFE_STOP failed");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Telemetry watchdog faulted");
        }
    }
}
