/*
 * Tests the longitudinal g estimator, which turns successive speed samples into braking or
 * acceleration. It also tests the game process detector, which matches process names given in code
 * or located by the user in settings.
 */
using GaldaVan.Core.Settings;
using GaldaVan.Telemetry.Shared;
using static GaldaVan.Tests.Telemetry.TelemetryTestSupport;

namespace GaldaVan.Tests.Telemetry;

public class TelemetrySharedTests
{
    [Fact]
    public void Estimator_IsPositiveWhenBraking_NegativeWhenAccelerating_AndRestartsOnResetOrGap()
    {
        var estimator = new LongitudinalGEstimator();
        var t0 = DateTimeOffset.UnixEpoch;

        Assert.Equal(0, estimator.Update(100, t0));
        // 10 km/h lost in 100 ms is 2.778 m/s over 0.1 s, or 27.78 m/s², which divided by 9.80665
        // gives 2.833 g, positive because speed fell.
        Assert.Equal(2.833, estimator.Update(90, t0.AddMilliseconds(100)), 3);
        Assert.Equal(-2.833, estimator.Update(100, t0.AddMilliseconds(200)), 3);

        estimator.Reset();
        Assert.Equal(0, estimator.Update(0, t0.AddMilliseconds(300)));
        // A 1.7 s gap since the previous sample restarts the estimate, so the jump from 0 to 50
        // km/h gives 0.
        Assert.Equal(0, estimator.Update(50, t0.AddSeconds(2)));
    }

    [Fact]
    public void Detector_FindsKnownOrLocatedProcessNames()
    {
        var settings = new MemorySettingsStore();
        Assert.True(Detector(settings, "no-such-game-process", OwnProcessName).IsRunning());

        var none = Detector(settings, "no-such-game-process");
        Assert.True(none.HasProcessNames);
        Assert.False(none.IsRunning());

        var unnamed = Detector(settings);
        Assert.False(unnamed.HasProcessNames);
        // The detector built earlier sees this path added to the shared settings afterwards,
        // taking the process name from the file name without .exe.
        settings.Current.Telemetry.GameExecutables =
            [new GameExecutableSetting { GameId = "test-game", Path = $"/games/{OwnProcessName}.exe" }];
        Assert.True(unnamed.HasProcessNames);
        Assert.True(unnamed.IsRunning());
    }
}
