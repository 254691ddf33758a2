using Avalonia.Media;

namespace GaldaVan.App.Controls;

/// <summary>
/// A value-to-colour gradient over three colours: a fixed colour up to a cool range, a cool-to-mid mix
/// through the middle, then a mid-to-hot mix up to the max. The colours are interpolated in *perceptual* luminance
/// space (a gamma-2.2 average), so the mid-range mix looks like a gradient rather than washing out the way a naive
/// sRGB average does.
/// </summary>
internal readonly record struct MeterGradient(Color Cool, Color Mid, Color Hot, double WarnStop, double DangerStop)
{
    /// <summary>
    /// Input is clamped to 0..1. At or below WarnStop the result is exactly Cool, and at 1 it is
    /// exactly Hot.
    /// </summary>
    public Color ColorAt(double position)               // position is 0..1
    {
        position = Math.Clamp(position, 0.0, 1.0);
        if (position <= WarnStop) return Cool;
        if (position >= 1.0) return Hot;
        if (position <= DangerStop)
        {
            var span = DangerStop - WarnStop;
            // The span guard only keeps the division defined, because a zero or negative span
            // never reaches this branch.
            return Lerp(Cool, Mid, span <= 0 ? 1.0 : (position - WarnStop) / span);
        }
        var tail = 1.0 - DangerStop;
        return Lerp(Mid, Hot, tail <= 0 ? 1.0 : (position - DangerStop) / tail);
    }

    // Interpolate in linear light (gamma 2.2 in, gamma 2.2 out) for perceptual luminance, with an ease-out curve.
    static Color Lerp(Color a, Color b, double t)
    {
        t = Math.Clamp(t, 0.0, 1.0);
        // Example: t = 0.5 becomes 0.75.
        t = 1.0 - (1.0 - t) * (1.0 - t);   // ease-out, so the colour moves quickly away from the start and settles into the target
        // Alpha is mixed straight, without the gamma step.
        return new Color(
            (byte)Math.Round(a.A + (b.A - a.A) * t),
            LerpChannel(a.R, b.R, t),
            LerpChannel(a.G, b.G, t),
            LerpChannel(a.B, b.B, t));
    }

    static byte LerpChannel(byte from, byte to, double t) =>
        ToSrgb(ToLinear(from) + (ToLinear(to) - ToLinear(from)) * t);

    static double ToLinear(byte srgb) => Math.Pow(srgb / 255.0, 2.2);

    /// <summary>
    /// The clamp keeps the power and the byte cast in range. Example: mixing black to white at 0.5
    /// gives about 186, not 128.
    /// </summary>
    static byte ToSrgb(double linear) => (byte)Math.Round(Math.Pow(Math.Clamp(linear, 0.0, 1.0), 1.0 / 2.2) * 255.0);
}
