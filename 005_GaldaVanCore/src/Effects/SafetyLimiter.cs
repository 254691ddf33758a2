using GaldaVan.Core.Presets;

namespace GaldaVan.Core.Effects;

/// <summary>
/// Final gate between any effect and the shakebelt. Every effect-emitted
/// command passes through <see cref="Apply"/>, which clamps intensity and
/// pulse duration to both the preset's safety block and the app-wide
/// absolute ceiling. Stop / SafeStop always pass through unclamped — the
/// safety system must never block a stop.
/// </summary>
public static class SafetyLimiter
{
    /// <summary>Hard application ceiling for shakebelt intensity (0..1).</summary>
    public const double AbsoluteMaxIntensity = 1.0;

    /// <summary>Hard application ceiling for a single pulse's duration, in ms.</summary>
    public const int AbsoluteMaxPulseDurationMs = 2000;

    /// <summary>Hard application ceiling for ramp-up / ramp-down times, in ms.</summary>
    public const int AbsoluteMaxRampMs = 2000;

    /// <summary>
    /// Clamp an effect's command against both the preset's safety block and
    /// the app-wide ceiling. Returns a new command — never mutates the input.
    /// </summary>
    public static ShakebeltCommand Apply(ShakebeltCommand command, PresetDefinition preset)
    {
        // Stop-like commands come back as the same instance, with intensity and timings left
        // exactly as given.
        if (IsStopLike(command.Type))
        {
            return command;
        }

        var master = Finite(preset.MasterIntensity);
        var safetyCeiling = SafetyCeiling(preset);
        // Master scales the intensity before the cap, so 0.8 × 0.5 = 0.4, and a 0.3 ceiling then
        // gives 0.3. A master above 1 can raise output only up to the ceiling.
        var clampedIntensity = Math.Clamp(Finite(command.Intensity) * master, 0.0, safetyCeiling);
        if (command.Type == ShakebeltCommandType.Pulse)
        {
            var minPulse = Math.Clamp(Finite(preset.Safety.MinPulseIntensity), 0.0, 1.0);
            // The ceiling is applied after the floor, so when a preset's pulse floor is above its
            // ceiling the ceiling wins. For example, a floor of 0.4 with a ceiling of 0.3 gives
            // 0.3.
            clampedIntensity = Math.Min(Math.Max(clampedIntensity, minPulse), safetyCeiling);
        }
        var durationCeiling = DurationCeiling(preset);
        return Rebuild(command, clampedIntensity, durationCeiling, command.DurationMs);
    }

    /// <summary>
    /// Clamp <paramref name="command"/> to a preset's safety caps (or the app
    /// ceiling when the preset is null). Keeps the command type and also
    /// clamps duration and ramps; master intensity and the pulse floor are not applied.
    /// </summary>
    public static ShakebeltCommand ClampToSafety(ShakebeltCommand command, PresetDefinition? preset)
    {
        if (IsStopLike(command.Type))
        {
            return command;
        }

        // With no preset, the app-wide ceilings stand in, and master intensity is never applied on
        // this path.
        var safetyCeiling = preset is null ? AbsoluteMaxIntensity : SafetyCeiling(preset);
        var durationCeiling = preset is null ? AbsoluteMaxPulseDurationMs : DurationCeiling(preset);
        var clampedIntensity = Math.Clamp(Finite(command.Intensity), 0.0, safetyCeiling);
        return Rebuild(command, clampedIntensity, durationCeiling, command.DurationMs);
    }

    /// <summary>
    /// Clamp <paramref name="command"/> to absolute application/hardware
    /// ceilings only — no preset context.
    /// </summary>
    public static ShakebeltCommand ClampToHardware(ShakebeltCommand command)
    {
        if (IsStopLike(command.Type))
        {
            return command;
        }

        var clampedIntensity = Math.Clamp(Finite(command.Intensity), 0.0, AbsoluteMaxIntensity);
        return Rebuild(command, clampedIntensity, AbsoluteMaxPulseDurationMs, command.DurationMs);
    }

    // Stop / SafeStop must never be intercepted by the safety system.
    private static bool IsStopLike(ShakebeltCommandType type)
    {
        return type is ShakebeltCommandType.Stop or ShakebeltCommandType.SafeStop
            or ShakebeltCommandType.EmergencyStop;
    }

    // A missing/NaN/Infinity cap can never disable the safety clamp: it falls
    // back to zero rather than propagating NaN into Math.Clamp.
    private static double SafetyCeiling(PresetDefinition preset) =>
        Math.Clamp(Finite(preset.Safety.MaxIntensity), 0.0, 1.0);

    private static int DurationCeiling(PresetDefinition preset) =>
        Clamp(preset.Safety.MaxPulseDurationMs, 0, AbsoluteMaxPulseDurationMs);

    /// <summary>
    /// Ramps are capped only by the app ceiling, never by a preset value. Type and SourceEffect are
    /// carried over unchanged.
    /// </summary>
    private static ShakebeltCommand Rebuild(ShakebeltCommand command, double intensity, int durationCeiling, int requestedDuration) =>
        new()
        {
            Type = command.Type,
            Intensity = intensity,
            DurationMs = Clamp(requestedDuration, 0, durationCeiling),
            RampUpMs = Clamp(command.RampUpMs, 0, AbsoluteMaxRampMs),
            RampDownMs = Clamp(command.RampDownMs, 0, AbsoluteMaxRampMs),
            SourceEffect = command.SourceEffect
        };

    /// <summary>
    /// A NaN or infinite intensity becomes 0, so a bad value produces no vibration rather than full
    /// output.
    /// </summary>
    private static double Finite(double value) => double.IsFinite(value) ? value : 0.0;

    private static int Clamp(int value, int min, int max)
    {
        // A max below min is raised to min, so a negative preset duration cap gives a DurationMs
        // of 0 instead of throwing, as Math.Clamp does when max < min.
        if (max < min)
        {
            max = min;
        }

        return value < min ? min : value > max ? max : value;
    }
}
