namespace GaldaVan.Core.Effects;

/// <summary>
/// The only command shape effects and managers pass around. A device driver
/// translates this to whatever its firmware speaks.
/// </summary>
public sealed class ShakebeltCommand
{
    /// <summary>What the shakebelt should do.</summary>
    public ShakebeltCommandType Type { get; init; }

    /// <summary>
    /// Requested output strength, 0.0 (off) .. 1.0 (full). Safety limiting may
    /// clamp this.
    /// </summary>
    public double Intensity { get; init; }

    /// <summary>How long the command is wanted for, in ms, when applicable.</summary>
    public int DurationMs { get; init; }

    /// <summary>Optional ramp-up time, in ms.</summary>
    public int RampUpMs { get; init; }

    /// <summary>Optional ramp-down time, in ms.</summary>
    public int RampDownMs { get; init; }

    /// <summary>Which effect produced this command (effect id or a system source name).</summary>
    public string SourceEffect { get; init; } = string.Empty;

    /// <summary>Convenience factory for a stop command.</summary>
    public static ShakebeltCommand Stop(string source = "system") =>
        new() { Type = ShakebeltCommandType.Stop, SourceEffect = source };

    /// <summary>Convenience factory for the "nothing sent yet" command.</summary>
    public static ShakebeltCommand IdleCommand() =>
        new() { Type = ShakebeltCommandType.None, SourceEffect = "idle" };

    /// <summary>Convenience factory for a safe-stop command.</summary>
    public static ShakebeltCommand SafeStop(string source = "safety") =>
        new() { Type = ShakebeltCommandType.SafeStop, SourceEffect = source };
}
