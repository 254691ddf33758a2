/*
 * Turns deceleration in g into brake motor intensity: zero up to onset, then a curved ramp scaled
 * by strength and clamped.
 */
using GaldaVan.Core.Presets;

namespace GaldaVan.Application.Effects;

/// <summary>
/// Linear brake motor intensity before release-curve shaping.
/// </summary>
public static class BrakeResponseMap
{
    public static double Intensity(double decelG, BrakeMotorSettings settings)
    {
        if (!double.IsFinite(decelG) || decelG <= settings.OnsetG)
            return 0;

        var span = Math.Max(0.01, settings.FullScaleG - settings.OnsetG);
        // Example: onset 0.2, full scale 1.2, curve 2 and decel 0.7 give (0.5/1.0)^2 = 0.25 before
        // strength.
        var response = Math.Pow(Math.Clamp((decelG - settings.OnsetG) / span, 0.0, 1.0), settings.Curve);
        // Ordering min and max first keeps Math.Clamp from throwing when the settings have them
        // reversed.
        var min = Math.Min(settings.MinIntensity, settings.MaxIntensity);
        var max = Math.Max(settings.MinIntensity, settings.MaxIntensity);
        return Math.Clamp(settings.Strength * response, min, max);
    }
}
