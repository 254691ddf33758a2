using GaldaVan.Core.Presets;

namespace GaldaVan.Application.Effects;

/// <summary>
/// Shared timing for the brake-release tail after a pedal release.
/// </summary>
public static class BrakeReleaseTrace
{
    /// <summary>
    /// Hold-off window (ms) after pedal travel resumes — matches <c>ReleaseMs</c>,
    /// ×3 for the exponential tail.
    /// </summary>
    public static double WindowMs(BrakeMotorSettings settings)
    {
        // A floor of 1 ms keeps the window positive when ReleaseMs is zero or negative. For
        // example, ReleaseMs 200 with the exponential curve gives 600 ms, where exp(-3) leaves
        // about 5% of the starting level.
        var releaseMs = Math.Max(1, (double)settings.ReleaseMs);
        return settings.ReleaseCurve == BrakeReleaseCurve.Exponential
            ? releaseMs * 3.0
            : releaseMs;
    }

    /// <summary>
    /// Virtual trace age (ms) after the release edge: 0 = same shape as the pedal trace at edge,
    /// larger = earlier on the felt intensity curve (exponential), or further along the timer
    /// (step/logistic). Always 0 for <see cref="BrakeReleaseCurve.Instant"/>.
    /// </summary>
    public static double MarkerMs(BrakeMotorSettings settings) =>
        settings.ReleaseCurve == BrakeReleaseCurve.Instant
            ? 0
            : Math.Max(0, (double)settings.ReleaseMs);

    /// <summary>
    /// Normalized release engagement [0..1] at trace age <paramref name="tMs"/> (ms after release).
    /// </summary>
    public static double Intensity(double tMs, BrakeMotorSettings settings)
    {
        // A NaN or infinite age gives no engagement, so the value never reaches the felt map.
        if (!double.IsFinite(tMs))
            return 0;

        var floor = settings.ReleaseFeltFloor;
        var ceiling = settings.ReleaseFeltCeiling;
        var releaseMs = settings.ReleaseMs;

        switch (settings.ReleaseCurve)
        {
            case BrakeReleaseCurve.Instant:
                return tMs <= 0 ? 1.0 : 0;

            case BrakeReleaseCurve.Exponential:
            {
                // A zero or negative ReleaseMs would divide by zero, so it falls back to
                // immediate-release behaviour.
                if (releaseMs <= 0)
                    return tMs <= 0 ? 1.0 : 0;
                var t = Math.Max(0, tMs);
                var normalized = Math.Exp(-t / releaseMs);
                return BrakeFeltMap.Intensity(normalized, floor, ceiling);
            }

            default:
            {
                if (releaseMs <= 0)
                    return tMs <= 0 ? 1.0 : 0;
                // Progress is clamped to [0..1] for the easing, then flipped with 1.0 - eased so
                // engagement starts full and falls to the floor.
                var t = Math.Clamp(tMs / releaseMs, 0.0, 1.0);
                var eased = BrakeReleaseShaper.Ease(settings.ReleaseCurve, t);
                return BrakeFeltMap.Intensity(1.0 - eased, floor, ceiling);
            }
        }
    }
}
