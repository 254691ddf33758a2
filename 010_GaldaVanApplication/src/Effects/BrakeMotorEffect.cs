/*
 * Turns braking deceleration from telemetry frames into SetIntensity commands for the shakebelt,
 * smoothing the value across frames. Process maps positive longitudinal G through BrakeResponseMap
 * and moves the smoothed value toward that target. When braking drops below onset, speed is too
 * low or the data is non-finite, Decay moves it toward zero instead. Advance uses a linear attack
 * for rising targets and a configurable release curve for falling ones, computed on the perceptual
 * scale of BrakeFeltMap. State is kept in instance fields across calls, and Reset returns it to
 * its starting values.
 */
using GaldaVan.Core.Effects;
using GaldaVan.Core.Presets;
using GaldaVan.Core.Telemetry;

namespace GaldaVan.Application.Effects;

public sealed class BrakeMotorEffect : IEffectProcessor
{
    public string EffectId => "brakeMotor";

    /// <summary>
    /// Last output intensity, carried between frames; both attack and release step from it.
    /// </summary>
    private double _smoothed;
    /// <summary>
    /// MinValue means no sample has been taken yet, so the first attack after construction or Reset
    /// holds the current value instead of moving.
    /// </summary>
    private DateTimeOffset _lastSample = DateTimeOffset.MinValue;

    /// <summary>
    /// Release state for the eased curves: the flag marks a release in progress, the anchor is the
    /// value it started from, and the elapsed time adds up across frames.
    /// </summary>
    private bool _releasing;
    private double _releaseAnchor;
    private double _releaseElapsedMs;

    public ShakebeltCommand? Process(
        TelemetryFrame currentFrame,
        TelemetryFrame? previousFrame,
        PresetDefinition preset,
        DateTimeOffset now)
    {
        var settings = preset.Effects.BrakeMotor;
        if (!settings.Enabled)
            return null;

        // A non-finite value would otherwise carry into every later frame through the smoothing
        // math.
        if (!double.IsFinite(_smoothed))
            _smoothed = 0;

        if (!double.IsFinite(currentFrame.LongitudinalG) || !double.IsFinite(currentFrame.SpeedKmh))
            return Decay(settings, now);

        // Only positive longitudinal G counts as braking; negative values become 0 and then
        // normally fall under OnsetG.
        var brakingG = Math.Max(0, currentFrame.LongitudinalG);
        if (currentFrame.SpeedKmh < settings.MinSpeedKmh || brakingG <= settings.OnsetG)
            return Decay(settings, now);

        var raw = BrakeResponseMap.Intensity(brakingG, settings);

        // _lastSample moves only after Advance, because Advance measures elapsed time from the
        // previous sample.
        _smoothed = Advance(raw, settings, now);
        _lastSample = now;

        return new ShakebeltCommand
        {
            Type = ShakebeltCommandType.SetIntensity,
            Intensity = Math.Clamp(_smoothed, 0, 1),
            RampUpMs = settings.RampUpMs,
            RampDownMs = settings.RampDownMs,
            SourceEffect = EffectId,
        };
    }

    private ShakebeltCommand? Decay(BrakeMotorSettings settings, DateTimeOffset now)
    {
        // Once the value settles under 0.001 it snaps to zero, and no command is sent until
        // braking resumes. The sample time still moves on, so that attack starts from this frame.
        if (_smoothed <= 0.001)
        {
            _smoothed = 0;
            _lastSample = now;
            return null;
        }

        // The target 0 is below the current value here, so Advance always takes the release path.
        _smoothed = Advance(0, settings, now);
        _lastSample = now;

        return new ShakebeltCommand
        {
            Type = ShakebeltCommandType.SetIntensity,
            Intensity = Math.Clamp(_smoothed, 0, 1),
            RampUpMs = settings.RampUpMs,
            RampDownMs = settings.RampDownMs,
            SourceEffect = EffectId,
        };
    }

    /// <summary>
    /// A rising or equal target cancels any release in progress and attacks. A falling target
    /// releases. With no earlier sample, or no elapsed time, the value stays as it is.
    /// </summary>
    private double Advance(double target, BrakeMotorSettings settings, DateTimeOffset now)
    {
        if (target >= _smoothed)
        {
            _releasing = false;
            return Attack(_smoothed, target, settings.SmoothingMs, now);
        }

        if (_lastSample == DateTimeOffset.MinValue)
            return _smoothed;

        var headDtMs = (now - _lastSample).TotalMilliseconds;
        if (headDtMs <= 0)
            return _smoothed;

        return Release(target, settings, headDtMs);
    }

    /// <summary>
    /// Linear step: the share of the gap closed is elapsed ms over attackMs, capped at 1. For
    /// example, current 0.2, target 0.8 and 25 ms into a 100 ms window give 0.2 + 0.6 × 0.25 =
    /// 0.35. A zero or negative attack time jumps straight to the target.
    /// </summary>
    private double Attack(double current, double target, int attackMs, DateTimeOffset now)
    {
        if (attackMs <= 0)
            return target;
        if (_lastSample == DateTimeOffset.MinValue)
            return current;

        var dtMs = (now - _lastSample).TotalMilliseconds;
        if (dtMs <= 0)
            return current;

        var k = Math.Clamp(dtMs / attackMs, 0d, 1d);
        return current + ((target - current) * k);
    }

    private double Release(double target, BrakeMotorSettings settings, double dtMs)
    {
        var releaseMs = settings.ReleaseMs;
        var floor = settings.ReleaseFeltFloor;
        var ceiling = settings.ReleaseFeltCeiling;

        switch (settings.ReleaseCurve)
        {
            case BrakeReleaseCurve.Instant:
                _releasing = false;
                return target;

            // Each frame closes a dtMs/releaseMs share of the remaining perceptual gap, so the
            // value approaches the target ever more slowly. This path keeps no anchor, so
            // _releasing stays false.
            case BrakeReleaseCurve.Exponential:
            {
                _releasing = false;
                if (releaseMs <= 0)
                    return target;
                var k = Math.Clamp(dtMs / releaseMs, 0d, 1d);
                var felt = BrakeFeltMap.Perceptual(_smoothed, floor, ceiling);
                var feltTarget = BrakeFeltMap.Perceptual(target, floor, ceiling);
                var nextFelt = felt + ((feltTarget - felt) * k);
                // Clamping between target and the current value keeps a release from overshooting
                // the target or rising.
                return Math.Clamp(BrakeFeltMap.Intensity(nextFelt, floor, ceiling), target, _smoothed);
            }

            // For the remaining curves, progress is time since the release began over releaseMs,
            // eased, and then interpolated on the perceptual scale from the anchor rather than
            // from the current value, so one curve shape spans the whole release.
            default:
            {
                if (releaseMs <= 0)
                {
                    _releasing = false;
                    return target;
                }

                // The anchor is taken at the first falling frame. Any rise in between clears
                // _releasing in Advance, so the next fall takes a fresh anchor.
                if (!_releasing)
                {
                    _releasing = true;
                    _releaseAnchor = _smoothed;
                    _releaseElapsedMs = 0d;
                }

                // For example, with ReleaseMs 400, frames adding up to 200 ms give progress 0.5,
                // and EaseOut then covers 0.125 of the perceptual distance.
                _releaseElapsedMs += dtMs;
                var progress = Math.Clamp(_releaseElapsedMs / releaseMs, 0d, 1d);
                var eased = BrakeReleaseShaper.Ease(settings.ReleaseCurve, progress);

                var anchorFelt = BrakeFeltMap.Perceptual(_releaseAnchor, floor, ceiling);
                var targetFelt = BrakeFeltMap.Perceptual(target, floor, ceiling);
                var nextFelt = anchorFelt + ((targetFelt - anchorFelt) * eased);
                return Math.Clamp(BrakeFeltMap.Intensity(nextFelt, floor, ceiling), target, _smoothed);
            }
        }
    }

    /// <summary>
    /// Restores the state of a new instance: zero output and no sample time, so the first attack
    /// afterwards holds at zero for one frame.
    /// </summary>
    public void Reset()
    {
        _smoothed = 0;
        _lastSample = DateTimeOffset.MinValue;
        _releasing = false;
        _releaseAnchor = 0;
        _releaseElapsedMs = 0;
    }
}
