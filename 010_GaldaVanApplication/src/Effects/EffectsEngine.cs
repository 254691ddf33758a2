/*
 * Runs every registered effect processor on a sanitized telemetry frame and reduces their commands
 * to one. An inactive or paused session stops the belt and resets the processors. Stale telemetry
 * gives a safe stop when the preset allows it. Otherwise the highest-ranked command passes through
 * SafetyLimiter, and a pulse opens a hold window during which continuous intensity commands are
 * dropped so the pulse can finish. The previous frame is kept for processors that compare frames,
 * so calls are expected in frame order.
 */
using GaldaVan.Core.Effects;
using GaldaVan.Core.Presets;
using GaldaVan.Core.Telemetry;

namespace GaldaVan.Application.Effects;

/// <summary>
/// Evaluates all effect processors for a telemetry frame and returns at most one winning command.
/// </summary>
public sealed class EffectsEngine : IEffectsEngine
{
    private readonly IReadOnlyList<IEffectProcessor> _processors;
    private readonly Func<PresetDefinition> _presetProvider;
    private readonly TimeProvider _timeProvider;
    private TelemetryFrame? _previousFrame;
    private DateTimeOffset _pulseHoldUntil = DateTimeOffset.MinValue;

    public EffectsEngine(
        IEnumerable<IEffectProcessor> processors,
        Func<PresetDefinition> presetProvider,
        TimeProvider? timeProvider = null)
    {
        // The array fixes iteration order to registration order, which Prioritize relies on to
        // break ties.
        _processors = processors.ToArray();
        _presetProvider = presetProvider;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public ShakebeltCommand? ProcessFrame(TelemetryFrame frame)
    {
        var preset = _presetProvider();
        if (preset is null) return null;

        var now = _timeProvider.GetUtcNow();
        frame = Sanitize(frame);

        if (!frame.IsGameRunning || !frame.IsSessionActive || frame.IsPaused)
        {
            ResetEffects();
            return ShakebeltCommand.Stop("session-inactive");
        }

        // Frame age is checked against the preset timeout. With a 500 ms timeout, a frame stamped
        // 600 ms ago gives SafeStop, but only when StopOnTelemetryLost is set.
        if ((now - frame.Timestamp).TotalMilliseconds > preset.Safety.TelemetryTimeoutMs &&
            preset.Safety.StopOnTelemetryLost)
        {
            ResetEffects();
            return ShakebeltCommand.SafeStop("telemetry-stale");
        }

        ShakebeltCommand? winner = null;
        foreach (var processor in _processors)
        {
            var cmd = processor.Process(frame, _previousFrame, preset, now);
            if (cmd is not null)
                winner = Prioritize(winner, cmd);
        }

        // Stored even when no command wins, so the next frame's processors compare against this
        // one.
        _previousFrame = frame;

        if (winner is null) return null;

        // While a pulse plays, SetIntensity commands are suppressed; Stop, SafeStop and new pulses
        // still pass, and a new pulse restarts the hold.
        if (winner.Type == ShakebeltCommandType.SetIntensity && now < _pulseHoldUntil)
            return null;

        var safe = SafetyLimiter.Apply(winner, preset);
        if (safe.Type == ShakebeltCommandType.Pulse)
        {
            // The hold covers ramp-up, body and ramp-down as returned by SafetyLimiter. For
            // example, 20 + 80 + 40 gives a 140 ms hold.
            var holdMs = safe.RampUpMs + safe.DurationMs + safe.RampDownMs;
            _pulseHoldUntil = now.AddMilliseconds(holdMs);
        }

        return safe;
    }

    public void Reset()
    {
        _previousFrame = null;
        ResetEffects();
    }

    private static TelemetryFrame Sanitize(TelemetryFrame f)
    {
        double Finite(double v) => double.IsFinite(v) ? v : 0;
        // Returns the original frame when every numeric field is finite; otherwise it builds a
        // copy with non-finite values replaced by 0.
        if (double.IsFinite(f.SpeedKmh) && double.IsFinite(f.Brake) && double.IsFinite(f.Throttle) &&
            double.IsFinite(f.LongitudinalG) && double.IsFinite(f.Rpm) && double.IsFinite(f.MaxRpm))
            return f;
        return new TelemetryFrame
        {
            Timestamp = f.Timestamp,
            GameId = f.GameId,
            IsGameRunning = f.IsGameRunning,
            IsSessionActive = f.IsSessionActive,
            IsPaused = f.IsPaused,
            SpeedKmh = Finite(f.SpeedKmh),
            Brake = Finite(f.Brake),
            Throttle = Finite(f.Throttle),
            LongitudinalG = Finite(f.LongitudinalG),
            Gear = f.Gear,
            Rpm = Finite(f.Rpm),
            MaxRpm = Finite(f.MaxRpm)
        };
    }

    private void ResetEffects()
    {
        _pulseHoldUntil = DateTimeOffset.MinValue;
        foreach (var p in _processors)
            p.Reset();
    }

    /// <summary>Higher-priority command wins; ties keep the earlier processor in registration order.</summary>
    private static ShakebeltCommand? Prioritize(ShakebeltCommand? current, ShakebeltCommand incoming)
    {
        if (current is null) return incoming;

        var currentRank = Rank(current);
        var incomingRank = Rank(incoming);
        return incomingRank > currentRank ? incoming : current;
    }

    /// <summary>
    /// Stop outranks SafeStop, then Pulse, then SetIntensity; unknown types rank 0 and win only
    /// when no earlier command exists.
    /// </summary>
    private static int Rank(ShakebeltCommand cmd) => cmd.Type switch
    {
        ShakebeltCommandType.Stop => 100,
        ShakebeltCommandType.SafeStop => 90,
        ShakebeltCommandType.Pulse => 50,
        ShakebeltCommandType.SetIntensity => 30,
        _ => 0
    };
}
