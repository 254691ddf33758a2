/*
 * Tests the brake and gear-kick effects and the engine that combines them, using hand-built frames
 * at chosen offsets from one instant so every timing rule can be traced. Brake tests run from the
 * pure maps (response, release easing, felt scale) up to BrakeMotorEffect, whose Process keeps
 * state between calls. The engine test uses a settable clock and reads the preset through a
 * lambda, so pulse overlap and staleness depend only on the test's times and settings.
 */
using GaldaVan.Application.Effects;
using GaldaVan.Core.Effects;
using GaldaVan.Core.Presets;
using GaldaVan.Core.Telemetry;

namespace GaldaVan.Tests.Application;

public class EffectsRulesTests
{
    /// <summary>
    /// Every frame time is an offset from this instant, so cooldowns, smoothing and releases are
    /// measured in exact milliseconds.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Cases are traced with onset 0.3, full scale 1.3 and curve 2: at the onset, or for NaN, the
    /// result is 0. Just above the onset it is lifted to the 0.05 minimum. At 0.80, halfway, 0.5²
    /// gives 0.25. At full scale the result is capped at the 0.9 maximum.
    /// </summary>
    [Theory]
    [InlineData(0.30, 0.0)]
    [InlineData(0.31, 0.05)]
    [InlineData(0.80, 0.25)]
    [InlineData(1.30, 0.9)]
    [InlineData(double.NaN, 0.0)]
    public void BrakeResponse_OnsetCurveFullScaleAndBounds(double decelG, double expected)
    {
        var settings = new BrakeMotorSettings { OnsetG = 0.3, FullScaleG = 1.3, Curve = 2, MinIntensity = 0.05, MaxIntensity = 0.9 };
        Assert.Equal(expected, BrakeResponseMap.Intensity(decelG, settings), 6);
    }

    [Fact]
    public void BrakeMotor_IsSilentAtOnsetOrBelowMinSpeed_AndFollowsTheResponseAbove()
    {
        var preset = Preset(BrakeReleaseCurve.Linear);
        var brake = new BrakeMotorEffect();
        // A frame exactly at the 0.3 onset, or any frame at 5 km/h, gives no command at all rather
        // than a zero intensity.
        Assert.Null(brake.Process(Frame(0.3), null, preset, T0));
        Assert.Null(brake.Process(Frame(1.0, speedKmh: 5), null, preset, T0));

        var cmd = brake.Process(Frame(1.0), null, preset, T0);
        Assert.Equal(ShakebeltCommandType.SetIntensity, cmd!.Type);
        Assert.Equal(BrakeResponseMap.Intensity(1.0, preset.Effects.BrakeMotor), cmd.Intensity, 9);
    }

    [Fact]
    public void BrakeRelease_FollowsTheChosenCurveAndEndsAtZero()
    {
        // Each call uses a fresh effect: 1.4 g is above full scale, so the first level is 1.0.
        // Dropping to 0 g then starts the 200 ms release, and 100 ms is the halfway point.
        double ReleaseAt(BrakeReleaseCurve curve, int ms)
        {
            var brake = new BrakeMotorEffect();
            var preset = Preset(curve);
            Assert.Equal(1.0, brake.Process(Frame(1.4), null, preset, T0)!.Intensity);
            return brake.Process(Frame(0), null, preset, T0.AddMilliseconds(ms))!.Intensity;
        }

        Assert.Equal(0, ReleaseAt(BrakeReleaseCurve.Instant, 100));
        var linear = ReleaseAt(BrakeReleaseCurve.Linear, 100);
        // Linear halfway lands at the felt value 0.5 inside the 0.10 to 0.85 band, mapped back to
        // intensity; ease-in must come out lower than that and ease-out higher.
        Assert.Equal(BrakeFeltMap.Intensity(0.5, 0.10, 0.85), linear, 9);
        Assert.InRange(ReleaseAt(BrakeReleaseCurve.EaseIn, 100), 0.0001, linear - 0.01);
        Assert.InRange(ReleaseAt(BrakeReleaseCurve.EaseOut, 100), linear + 0.01, 0.9999);
        // After the full 200 ms release the output is exactly 0.
        Assert.Equal(0, ReleaseAt(BrakeReleaseCurve.Linear, 200));
    }

    [Fact]
    public void BrakeMotor_AfterIdlingAtZero_SmoothsTheNextAttackFromTheLastFrame()
    {
        // Curve 1 and an instant release leave only the 100 ms smoothing shaping the output.
        var preset = new PresetDefinition
        {
            Effects = new EffectsSettings { BrakeMotor = new BrakeMotorSettings { SmoothingMs = 100, ReleaseCurve = BrakeReleaseCurve.Instant, Curve = 1 } },
        };
        var brake = new BrakeMotorEffect();
        ShakebeltCommand? At(double g, int ms) => brake.Process(Frame(g), null, preset, T0.AddMilliseconds(ms));

        // The first frame only sets the time base. Twenty ms later the output has covered 20/100 =
        // 0.2 of the way toward 1.0.
        At(1.4, 0);
        Assert.Equal(0.2, At(1.4, 20)!.Intensity, 9);
        Assert.Equal(0, At(0, 40)!.Intensity);
        // A long idle at zero sends nothing. The attack at 5020 ms is again 0.2, so smoothing
        // counts from the 5000 ms frame rather than from 40 ms, which would have jumped straight
        // to full.
        Assert.Null(At(0, 5000));
        Assert.Equal(0.2, At(1.4, 5020)!.Intensity, 9);
    }

    [Theory]
    [InlineData(BrakeReleaseCurve.Linear, 0.5)]
    [InlineData(BrakeReleaseCurve.EaseIn, 0.875)]
    [InlineData(BrakeReleaseCurve.EaseOut, 0.125)]
    [InlineData(BrakeReleaseCurve.SCurve, 0.5)]
    public void ReleaseShaper_EasesHalfwayProgress(BrakeReleaseCurve curve, double expected) =>
        Assert.Equal(expected, BrakeReleaseShaper.Ease(curve, 0.5), 9);

    [Theory]
    [InlineData(0.0)]
    [InlineData(0.1)]
    [InlineData(0.5)]
    [InlineData(0.9)]
    [InlineData(1.0)]
    public void FeltMap_RoundTrips(double x) =>
        Assert.Equal(x, BrakeFeltMap.Intensity(BrakeFeltMap.Perceptual(x, 0.2, 0.8), 0.2, 0.8), 9);

    [Fact]
    public void FeltMap_CompressesTheOuterBands_AndIsIdentityWithoutABand()
    {
        Assert.Equal(0.05, BrakeFeltMap.Perceptual(0.2, 0.2, 0.8), 9);
        Assert.Equal(0.95, BrakeFeltMap.Perceptual(0.8, 0.2, 0.8), 9);
        Assert.Equal(0.3, BrakeFeltMap.Perceptual(0.3, 0.8, 0.2), 9);
    }

    [Fact]
    public void GearKick_NeedsNeutralForTheFirstGear_AndKeepsItsCooldown()
    {
        var preset = new PresetDefinition();
        var kick = new GearChangeKickEffect();
        ShakebeltCommand? At(int gear, int ms) => kick.Process(Frame(0, gear), null, preset, T0.AddMilliseconds(ms));

        // The first frame only records gear 3. The shift to 4 kicks with a 0.65 pulse of 120 ms,
        // and the shift at 1100 ms falls inside the cooldown.
        Assert.Null(At(3, 0));
        var pulse = At(4, 1000);
        Assert.Equal((ShakebeltCommandType.Pulse, 0.65, 120), (pulse!.Type, pulse.Intensity, pulse.DurationMs));
        Assert.Null(At(5, 1100));
        Assert.Null(At(0, 2000));
        Assert.Null(At(5, 2100));
        Assert.NotNull(At(4, 3000));

        // Reset clears what the effect remembers, so after it a shift from neutral into first
        // kicks again.
        kick.Reset();
        Assert.Null(At(0, 4000));
        Assert.NotNull(At(1, 4100));
    }

    [Fact]
    public void Engine_HoldsContinuousOutputWhileAPulsePlays_AndStalenessNeedsItsSwitch()
    {
        var clock = new Clock { Now = T0 };
        var preset = new PresetDefinition { Effects = new EffectsSettings { BrakeMotor = new BrakeMotorSettings { SmoothingMs = 0 } } };
        // Because the engine reads the preset through a lambda, reassigning preset below changes
        // what it uses; the clock makes timing depend only on the values At sets.
        var engine = new EffectsEngine([new GearChangeKickEffect(), new BrakeMotorEffect()], () => preset, clock);
        ShakebeltCommand? At(int ms, int gear, double g = 1.0)
        {
            clock.Now = T0.AddMilliseconds(ms);
            return engine.ProcessFrame(Frame(g, gear, clock.Now));
        }

        // At 10 ms the gear change plays a pulse, so the changed g at 100 ms yields nothing while
        // it plays; by 300 ms continuous intensity is sent again.
        Assert.Equal(ShakebeltCommandType.SetIntensity, At(0, 0)!.Type);
        Assert.Equal(ShakebeltCommandType.Pulse, At(10, 1)!.Type);
        Assert.Null(At(100, 1, 1.2));
        Assert.Equal(ShakebeltCommandType.SetIntensity, At(300, 1, 1.2)!.Type);

        // With StopOnTelemetryLost off, a frame ten seconds older than the clock still gives an
        // intensity instead of a stop.
        preset = preset with { Safety = new SafetySettings { StopOnTelemetryLost = false } };
        Assert.Equal(ShakebeltCommandType.SetIntensity, engine.ProcessFrame(Frame(1.0, 1, T0.AddSeconds(-10)))!.Type);
    }

    private static PresetDefinition Preset(BrakeReleaseCurve curve) => new()
    {
        Effects = new EffectsSettings
        {
            BrakeMotor = new BrakeMotorSettings { SmoothingMs = 0, ReleaseMs = 200, ReleaseCurve = curve, Curve = 1 },
        },
    };

    private static TelemetryFrame Frame(double g, int gear = 3, DateTimeOffset? at = null, double speedKmh = 100) => new()
    {
        GameId = "fake", Timestamp = at ?? T0, IsGameRunning = true, IsSessionActive = true,
        SpeedKmh = speedKmh, LongitudinalG = g, Gear = gear,
    };

    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now;
        public override DateTimeOffset GetUtcNow() => Now;
    }
}
