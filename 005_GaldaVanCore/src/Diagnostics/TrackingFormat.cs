using GaldaVan.Core.Effects;
using GaldaVan.Core.Telemetry;

namespace GaldaVan.Core.Diagnostics;

/// <summary>
/// Pure formatting helpers for the developer Tracking panel — kept pure so the
/// UI layer stays free of string logic and the strings stay unit-testable.
/// </summary>
public static class TrackingFormat
{
    /// <summary>Placeholder when nothing has been observed yet.</summary>
    public const string None = "—";

    /// <summary>Compact one-line summary of a telemetry frame.</summary>
    public static string Telemetry(TelemetryFrame frame) =>
        $"speed={frame.SpeedKmh:F0} km/h  decel={frame.LongitudinalG:F2}g  gear={frame.Gear}";

    /// <summary>Compact one-line summary of a shakebelt command.</summary>
    public static string Command(ShakebeltCommand command) =>
        $"{command.Type} ({command.Intensity:P0}) — {command.SourceEffect}";
}
