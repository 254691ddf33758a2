using GaldaVan.Core.Presets;

namespace GaldaVan.Application.Effects;

public static class BrakeReleaseShaper
{
    /// <summary>
    /// Maps release progress 0..1 to eased progress. At p=0.5, EaseIn gives 0.875, EaseOut gives
    /// 0.125 and SCurve gives 0.5. Unknown curves act linear.
    /// </summary>
    public static double Ease(BrakeReleaseCurve curve, double p)
    {
        static double Cube(double x) => x * x * x;

        p = Math.Clamp(p, 0d, 1d);
        return curve switch
        {
            BrakeReleaseCurve.Linear => p,
            BrakeReleaseCurve.EaseIn => 1d - Cube(1d - p),
            BrakeReleaseCurve.EaseOut => Cube(p),
            BrakeReleaseCurve.SCurve => p * p * p * ((p * ((p * 6d) - 15d)) + 10d),
            _ => p,
        };
    }
}
