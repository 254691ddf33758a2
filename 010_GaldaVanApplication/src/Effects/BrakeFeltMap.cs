/*
 * Converts a motor intensity in 0..1 to a perceptual scale and back, using a piecewise-linear map
 * with three bands: below floor, between floor and ceiling, and above ceiling. Each outer band
 * counts one sixth as much per unit as the middle band, so the middle band fills most of the
 * perceptual range. Intensity inverts Perceptual for the same floor and ceiling. Non-finite
 * bounds, or a ceiling at or below the floor, make both return the clamped input unchanged.
 */
namespace GaldaVan.Application.Effects;

public static class BrakeFeltMap
{
    private const double DeadZoneSpeed = 6d;

    public static double Perceptual(double x, double floor, double ceiling)
    {
        x = Math.Clamp(x, 0d, 1d);
        if (!double.IsFinite(floor) || !double.IsFinite(ceiling))
            return x;

        floor = Math.Clamp(floor, 0d, 1d);
        ceiling = Math.Clamp(ceiling, 0d, 1d);
        var residency = ceiling - floor;
        if (residency <= 0d)
            return x;

        var lo = Math.Max(0d, floor);
        var hi = Math.Max(0d, 1d - ceiling);

        // With floor 0.2 and ceiling 0.8, residency is 0.6 and total is 0.6 + 0.4/6 ≈ 0.667. That
        // gives r = 0.05 and jo = 0.9, so x 0.2 maps to 0.05, x 0.5 to 0.5 and x 0.8 to 0.95.
        var total = residency + (lo + hi) / 6d;
        var r = (lo / 6d) / total;
        var jo = residency / total;

        if (x <= floor)
            return lo > 0d ? r * (x / floor) : 0d;
        if (x >= ceiling)
            return hi > 0d ? r + jo + (1d - r - jo) * ((x - ceiling) / hi) : 1d;
        return r + jo * ((x - floor) / residency);
    }

    public static double Intensity(double p, double floor, double ceiling)
    {
        p = Math.Clamp(p, 0d, 1d);
        if (!double.IsFinite(floor) || !double.IsFinite(ceiling))
            return p;

        floor = Math.Clamp(floor, 0d, 1d);
        ceiling = Math.Clamp(ceiling, 0d, 1d);
        var residency = ceiling - floor;
        if (residency <= 0d)
            return p;

        var lo = Math.Max(0d, floor);
        var hi = Math.Max(0d, 1d - ceiling);

        var total = residency + (lo + hi) / 6d;
        var r = (lo / 6d) / total;
        var jo = residency / total;
        var bottom = r + jo;

        // Each branch undoes the matching Perceptual branch, with r and bottom as the band edges
        // on the perceptual side.
        if (p <= r)
            return r > 0d ? floor * (p / r) : 0d;
        if (p >= bottom)
            return 1d - bottom > 0d ? ceiling + hi * ((p - bottom) / (1d - bottom)) : ceiling;
        return floor + residency * ((p - r) / jo);
    }
}
