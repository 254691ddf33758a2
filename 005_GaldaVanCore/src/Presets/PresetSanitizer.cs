namespace GaldaVan.Core.Presets;

/// <summary>
/// Local range validation applied before a preset ever reaches the ESP32. The device runs
/// its own identical pass on a CATALOG'd preset (firmware presets.cpp does not trust the
/// host — a malicious or buggy host could otherwise push an over-cap number), so this is a
/// belt-and-braces copy of the same rules, on purpose.
/// </summary>
public static class PresetSanitizer
{
    private const double MaxG = 10.0;
    private const double MaxCurve = 10.0;
    private const double MaxSpeedKmh = 1000.0;
    private const int MaxRampMs = 2000;
    private const int MaxPulseMs = 2000;
    private const int MaxTimeoutMs = 60000;
    private const int MaxTelemetryTimeoutMs = 5000;
    private const int MaxCooldownMs = 60000;
    private const int MaxSmoothingMs = 10000;

    /// <summary>
    /// Returns a copy with every numeric field clamped and null sections replaced with defaults.
    /// Id, names, flags and creation time pass through unchanged.
    /// </summary>
    public static PresetDefinition Sanitize(PresetDefinition preset)
    {
        var effects = preset.Effects ?? new EffectsSettings();
        return preset with
        {
            MasterIntensity = Unit(preset.MasterIntensity, 0.75),
            Safety = SanitizeSafety(preset.Safety ?? new SafetySettings()),
            Effects = new EffectsSettings
            {
                GearChangeKick = SanitizeGear(effects.GearChangeKick ?? new GearChangeKickSettings()),
                BrakeMotor = SanitizeBrake(effects.BrakeMotor ?? new BrakeMotorSettings()),
            },
        };
    }

    /// <summary>
    /// TelemetryTimeoutMs has a 50 ms floor; the pulse and device limits may be 0.
    /// </summary>
    private static SafetySettings SanitizeSafety(SafetySettings s) => new()
    {
        MaxIntensity = Unit(s.MaxIntensity, 0.85),
        MinPulseIntensity = Unit(s.MinPulseIntensity, 0.30),
        MaxPulseDurationMs = Clamp(s.MaxPulseDurationMs, 0, MaxPulseMs),
        TelemetryTimeoutMs = Clamp(s.TelemetryTimeoutMs, 50, MaxTelemetryTimeoutMs),
        DeviceTimeoutMs = Clamp(s.DeviceTimeoutMs, 0, MaxTimeoutMs),
        StopOnTelemetryLost = s.StopOnTelemetryLost,
        StopOnDeviceError = s.StopOnDeviceError,
    };

    private static GearChangeKickSettings SanitizeGear(GearChangeKickSettings g) => new()
    {
        Enabled = g.Enabled,
        Strength = Unit(g.Strength, 0.65),
        PulseDurationMs = Clamp(g.PulseDurationMs, 0, MaxPulseMs),
        RampUpMs = Clamp(g.RampUpMs, 0, MaxPulseMs),
        RampDownMs = Clamp(g.RampDownMs, 0, MaxPulseMs),
        CooldownMs = Clamp(g.CooldownMs, 0, MaxCooldownMs),
    };

    private static BrakeMotorSettings SanitizeBrake(BrakeMotorSettings b)
    {
        // Out-of-range values clamp to the nearest limit, and only NaN or infinity takes the
        // fallback. If full scale is not above onset, it is pushed just past it: onset 2.0 with
        // full scale 1.5 becomes 2.0 and 2.01.
        var onsetG = Range(b.OnsetG, 0.0, MaxG, 0.30);
        var fullScaleG = Range(b.FullScaleG, 0.0, MaxG, 1.10);
        if (fullScaleG <= onsetG)
            fullScaleG = Math.Min(MaxG, onsetG + 0.01);

        // The two handoff-relevant intensities must keep floor < ceiling, or setting
        // either in a hand-edited file could flip which band the handoff selects — a
        // silent semantic change, not just a clamped value. See firmware
        // effect_models.cpp brake_decode_amp().
        var feltFloor = Unit(b.ReleaseFeltFloor, 0.10);
        var feltCeiling = Unit(b.ReleaseFeltCeiling, 0.85);
        // Both are reset together rather than swapped, so an inverted pair returns to the stock
        // band.
        if (feltCeiling <= feltFloor)
        {
            feltFloor = 0.10;
            feltCeiling = 0.85;
        }

        var minIntensity = Unit(b.MinIntensity, 0.05);
        var maxIntensity = Unit(b.MaxIntensity, 1.0);
        // Min is lowered to max and max is never raised, so the headroom cap holds.
        if (minIntensity > maxIntensity)
            minIntensity = maxIntensity;

        return new BrakeMotorSettings
        {
            Enabled = b.Enabled,
            Strength = Unit(b.Strength, 1.0),
            OnsetG = onsetG,
            FullScaleG = fullScaleG,
            Curve = Range(b.Curve, 0.1, MaxCurve, 1.35),
            MinSpeedKmh = Range(b.MinSpeedKmh, 0.0, MaxSpeedKmh, 10.0),
            MinIntensity = minIntensity,
            MaxIntensity = maxIntensity,
            SmoothingMs = Clamp(b.SmoothingMs, 0, MaxSmoothingMs),
            ReleaseMs = Clamp(b.ReleaseMs, 0, MaxSmoothingMs),
            ReleaseCurve = Enum.IsDefined(typeof(BrakeReleaseCurve), b.ReleaseCurve)
                ? b.ReleaseCurve
                : BrakeReleaseCurve.EaseOut,
            ReleaseFeltFloor = feltFloor,
            ReleaseFeltCeiling = feltCeiling,
            RampUpMs = Clamp(b.RampUpMs, 0, MaxPulseMs),
            RampDownMs = Clamp(b.RampDownMs, 0, MaxPulseMs),
        };
    }

    private static double Unit(double value, double fallback) => Range(value, 0.0, 1.0, fallback);

    /// <summary>
    /// Clamps to [min, max]. NaN and ±infinity take the fallback, since comparisons cannot place
    /// NaN and clamping infinity would hide a corrupt value.
    /// </summary>
    private static double Range(double value, double min, double max, double fallback)
    {
        if (!double.IsFinite(value))
            return fallback;
        if (value < min)
            return min;
        if (value > max)
            return max;
        return value;
    }

    /// <summary>
    /// Integer fields cannot be NaN or infinite, so there is no fallback here.
    /// </summary>
    private static int Clamp(int value, int min, int max)
    {
        if (value < min)
            return min;
        if (value > max)
            return max;
        return value;
    }
}
