/*
 * Turns a ShakebeltCommand into one ASCII protocol line, formatting numbers with invariant culture
 * and sending intensity as an integer percent.
 */
using GaldaVan.Core.Effects;

namespace GaldaVan.Devices.Serial;

/// <summary>
/// Encodes protocol commands as ASCII lines.
/// </summary>
public static class SerialProtocolEncoder
{
    public static string Encode(ShakebeltCommand command)
    {
        return command.Type switch
        {
            ShakebeltCommandType.Pulse => FormattableString.Invariant(
                $"PULSE {Pct(command.Intensity)} {command.DurationMs} {command.RampUpMs} {command.RampDownMs}"),
            ShakebeltCommandType.SetIntensity => FormattableString.Invariant(
                $"SET_INTENSITY {Pct(command.Intensity)}"),
            ShakebeltCommandType.Stop => "STOP",
            ShakebeltCommandType.SafeStop => "SAFE_STOP",
            ShakebeltCommandType.Ping => "PING",
            _ => throw new ArgumentOutOfRangeException(nameof(command.Type), command.Type, "Unknown command")
        };
    }

    private static int Pct(double intensity)
    {
        // Intensity is clamped to 0..1 and then rounded half away from zero, so 0.125 becomes 12.5
        // and then 13, and 1.7 becomes 100.
        return (int)Math.Round(Math.Clamp(intensity, 0.0, 1.0) * 100.0, MidpointRounding.AwayFromZero);
    }
}
