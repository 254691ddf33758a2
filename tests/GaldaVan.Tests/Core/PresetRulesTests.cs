/*
 * Tests the preset rules that guard against bad data: the sanitizer that clamps and repairs loaded
 * presets, the JSON converter for the release curve, the display-name fallback, and SafetyLimiter,
 * which scales and clamps commands by the preset's master and safety values.
 */
using System.Text.Json;
using GaldaVan.Core.Effects;
using GaldaVan.Core.Presets;

namespace GaldaVan.Tests.Core;

public class PresetRulesTests
{
    [Fact]
    public void Sanitize_ClampsRangesReplacesNaNAndRepairsInvertedPairs()
    {
        // Every field here is out of range, NaN, inverted or undefined, so one Sanitize call
        // exercises each repair.
        var preset = new PresetDefinition
        {
            MasterIntensity = double.NaN,
            Safety = new SafetySettings { MaxIntensity = 3, TelemetryTimeoutMs = 1, MaxPulseDurationMs = 99_999 },
            Effects = new EffectsSettings
            {
                GearChangeKick = new GearChangeKickSettings { Strength = -1, CooldownMs = -10 },
                BrakeMotor = new BrakeMotorSettings
                {
                    OnsetG = 2.0, FullScaleG = 1.5, ReleaseFeltFloor = 0.9, ReleaseFeltCeiling = 0.2,
                    MinIntensity = 0.8, MaxIntensity = 0.5, ReleaseCurve = (BrakeReleaseCurve)42,
                },
            },
        };

        var clean = PresetSanitizer.Sanitize(preset);

        // NaN master becomes 0.75. A ceiling of 3 clamps to 1.0. A 1 ms timeout is raised to 50
        // and 99999 ms is cut to 2000. Negative strength and cooldown become 0.
        Assert.Equal(0.75, clean.MasterIntensity);
        Assert.Equal(1.0, clean.Safety.MaxIntensity);
        Assert.Equal(50, clean.Safety.TelemetryTimeoutMs);
        Assert.Equal(2000, clean.Safety.MaxPulseDurationMs);
        Assert.Equal(0, clean.Effects.GearChangeKick.Strength);
        Assert.Equal(0, clean.Effects.GearChangeKick.CooldownMs);
        var brake = clean.Effects.BrakeMotor;
        // Onset 2.0 is kept and full scale is pushed just above it to 2.01. The inverted felt band
        // is replaced by 0.10/0.85 rather than swapped. Minimum is lowered to 0.5, and curve 42
        // becomes EaseOut.
        Assert.Equal(2.0, brake.OnsetG);
        Assert.Equal(2.01, brake.FullScaleG, 6);
        Assert.Equal((0.10, 0.85), (brake.ReleaseFeltFloor, brake.ReleaseFeltCeiling));
        Assert.Equal(0.5, brake.MinIntensity);
        Assert.Equal(BrakeReleaseCurve.EaseOut, brake.ReleaseCurve);
    }

    [Fact]
    public void Sanitize_ReplacesNullSectionsFromJson()
    {
        // Explicit JSON nulls replace the default sections, so Sanitize must refill them while
        // keeping the id.
        var preset = JsonSerializer.Deserialize<PresetDefinition>("""{"presetId":"x","safety":null,"effects":{"brakeMotor":null}}""")!;

        var clean = PresetSanitizer.Sanitize(preset);

        Assert.NotNull(clean.Safety);
        Assert.NotNull(clean.Effects.BrakeMotor);
        Assert.Equal("x", clean.PresetId);
    }

    /// <summary>
    /// Names are read regardless of case and defined numbers are accepted; undefined numbers,
    /// unknown names and objects fall back to EaseOut. releaseMs after it still reads 7, so the
    /// whole value, nested object included, is consumed.
    /// </summary>
    [Theory]
    [InlineData("\"sCurve\"", BrakeReleaseCurve.SCurve)]
    [InlineData("2", BrakeReleaseCurve.Linear)]
    [InlineData("99", BrakeReleaseCurve.EaseOut)]
    [InlineData("\"bogus\"", BrakeReleaseCurve.EaseOut)]
    [InlineData("{\"a\":[1,2]}", BrakeReleaseCurve.EaseOut)]
    public void ReleaseCurveConverter_ReadsNamesAndDefinedNumbersElseDefault(string json, BrakeReleaseCurve expected)
    {
        var settings = JsonSerializer.Deserialize<BrakeMotorSettings>($$"""{"releaseCurve":{{json}},"releaseMs":7}""")!;

        Assert.Equal(expected, settings.ReleaseCurve);
        Assert.Equal(7, settings.ReleaseMs);
    }

    [Fact]
    public void ReleaseCurveConverter_WritesTheName()
    {
        // The curve is written as its name, not its number.
        var json = JsonSerializer.Serialize(new BrakeMotorSettings { ReleaseCurve = BrakeReleaseCurve.Linear });
        Assert.Contains("\"releaseCurve\":\"Linear\"", json);
    }

    [Fact]
    public void DisplayName_FallsBackToEnglishThenId()
    {
        // With no es-ES entry the en-US name is used; with no names at all the id is returned.
        var preset = new PresetDefinition { PresetId = "p", DisplayName = new() { ["en-US"] = "Punchy" } };
        Assert.Equal("Punchy", preset.GetDisplayName("es-ES"));
        Assert.Equal("p", new PresetDefinition { PresetId = "p" }.GetDisplayName("es-ES"));
    }

    [Theory]
    [InlineData(ShakebeltCommandType.Stop)]
    [InlineData(ShakebeltCommandType.SafeStop)]
    [InlineData(ShakebeltCommandType.EmergencyStop)]
    public void SafetyLimiter_PassesStopLikeCommandsUnclamped(ShakebeltCommandType type)
    {
        // Stop-like commands come back as the same instance, so intensity 5 and 99999 ms pass
        // untouched.
        var stop = new ShakebeltCommand { Type = type, Intensity = 5, DurationMs = 99_999 };
        Assert.Same(stop, SafetyLimiter.Apply(stop, new PresetDefinition()));
    }

    [Fact]
    public void SafetyLimiter_ScalesByMasterThenCapsAtCeiling()
    {
        // 0.4 × master 0.5 = 0.2, under the 0.3 ceiling, while 0.9 × 0.5 = 0.45 is capped to 0.3.
        // RampUp 5000 is cut to AbsoluteMaxRampMs, and NaN becomes 0.
        var preset = new PresetDefinition { MasterIntensity = 0.5, Safety = new SafetySettings { MaxIntensity = 0.3, MaxPulseDurationMs = 100 } };

        var scaled = SafetyLimiter.Apply(new ShakebeltCommand { Type = ShakebeltCommandType.SetIntensity, Intensity = 0.4 }, preset);
        var capped = SafetyLimiter.Apply(new ShakebeltCommand { Type = ShakebeltCommandType.SetIntensity, Intensity = 0.9, RampUpMs = 5000 }, preset);

        Assert.Equal(0.2, scaled.Intensity, 6);
        Assert.Equal(0.3, capped.Intensity, 6);
        Assert.Equal(SafetyLimiter.AbsoluteMaxRampMs, capped.RampUpMs);
        Assert.Equal(0, SafetyLimiter.Apply(new ShakebeltCommand { Type = ShakebeltCommandType.SetIntensity, Intensity = double.NaN }, preset).Intensity);
    }

    [Fact]
    public void SafetyLimiter_LiftsWeakPulsesToTheFloorButNeverAboveTheCeiling()
    {
        // A 0.1 pulse is lifted to the 0.3 floor and 400 ms is cut to 100; when the 0.4 floor
        // exceeds the 0.2 ceiling, the ceiling wins.
        var preset = new PresetDefinition { MasterIntensity = 1, Safety = new SafetySettings { MaxIntensity = 0.8, MinPulseIntensity = 0.3, MaxPulseDurationMs = 100 } };
        var pulse = new ShakebeltCommand { Type = ShakebeltCommandType.Pulse, Intensity = 0.1, DurationMs = 400 };

        var lifted = SafetyLimiter.Apply(pulse, preset);
        var ceilingWins = SafetyLimiter.Apply(pulse, preset with { Safety = new SafetySettings { MaxIntensity = 0.2, MinPulseIntensity = 0.4 } });

        Assert.Equal(0.3, lifted.Intensity, 6);
        Assert.Equal(100, lifted.DurationMs);
        Assert.Equal(0.2, ceilingWins.Intensity, 6);
    }
}
