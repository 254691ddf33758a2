namespace GaldaVan.Application.Orchestration;

using GaldaVan.Core.Effects;

/// <summary>
/// Dedup comparison for continuous (per-tick) commands. Intensities are clamped to [0, 1]
/// and compared as integer percent, so levels above 1.0 all count as 100. A Stop after a Stop (the
/// engine's answer to every frame of an inactive session) is a duplicate too.
/// </summary>
internal static class CommandDedup
{
    public static bool IsDuplicate(ShakebeltCommand? current, ShakebeltCommand? last)
    {
        // With no previous command there is nothing to repeat, so it is always sent.
        if (last is null) return false;
        if (last.Type != current.Type) return false;
        return current.Type switch
        {
            ShakebeltCommandType.SetIntensity or ShakebeltCommandType.ChannelSpeeds =>
                RoundPct(last.Intensity) == RoundPct(current.Intensity),
            ShakebeltCommandType.Stop => true,
            _ => false
        };
    }

    /// <summary>
    /// Example: 0.125 gives 12.5, rounded to 13, and 0.129 also gives 13, so the two count as
    /// duplicates.
    /// </summary>
    public static int RoundPct(double v) =>
        (int)Math.Round(Math.Clamp(v, 0, 1) * 100, MidpointRounding.AwayFromZero);
}
