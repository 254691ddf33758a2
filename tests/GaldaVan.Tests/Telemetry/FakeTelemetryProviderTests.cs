/*
 * Reads three frames from the fake provider and checks that each is an active, unpaused session
 * with gear, speed and rpm inside fixed bounds. It also checks that real braking never coincides
 * with throttle. The in-memory settings store and a five-second guard keep it self-contained.
 */
using GaldaVan.Telemetry.Fake;
using Microsoft.Extensions.Logging.Abstractions;

namespace GaldaVan.Tests.Telemetry;

public class FakeTelemetryProviderTests
{
    [Fact]
    public async Task YieldsADrivingSessionOfPlausibleFrames()
    {
        var provider = new FakeTelemetryProvider(NullLogger<FakeTelemetryProvider>.Instance, new MemorySettingsStore());
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await provider.StartAsync(cts.Token);

        var count = 0;
        await foreach (var f in provider.ReadFramesAsync(cts.Token))
        {
            Assert.Equal(("fake", true, true, false), (f.GameId, f.IsGameRunning, f.IsSessionActive, f.IsPaused));
            Assert.InRange(f.Gear, 1, 6);
            Assert.InRange(f.SpeedKmh, 0, 200);
            Assert.InRange(f.Rpm, 3800, 8000);
            Assert.True(f.Brake <= 0.05 || f.Throttle == 0);
            if (++count == 3) break;
        }

        await provider.StopAsync(CancellationToken.None);
    }
}
