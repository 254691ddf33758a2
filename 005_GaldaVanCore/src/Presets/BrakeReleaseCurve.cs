/*
 * The curve shapes a brake release can follow, starting at Instant.
 */
namespace GaldaVan.Core.Presets;

public enum BrakeReleaseCurve
{
    Instant = 0,
    Exponential,
    Linear,
    EaseOut,
    EaseIn,
    SCurve,
}
