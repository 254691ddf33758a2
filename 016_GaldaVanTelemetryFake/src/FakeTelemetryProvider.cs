/*
 * Produces synthetic driving telemetry as a provider that needs no game. StartAsync turns the
 * configured processing rate into a frame interval, and ReadFramesAsync then uses that interval
 * for its timer. If StartAsync has not run first, frames arrive every 10 ms. Each frame is built
 * from elapsed seconds with sine waves, plus a random gear walk.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;

namespace GaldaVan.Telemetry.Fake;

public sealed class FakeTelemetryProvider : ITelemetryProvider
{
    public const string Id = "fake";
    private readonly ILogger<FakeTelemetryProvider> _logger;
    private readonly ISettingsStore _settings;
    public string GameId => Id;
    public string DisplayName => "Fake Telemetry";
    private int _frameIntervalMs = 10;

    public FakeTelemetryProvider(ILogger<FakeTelemetryProvider> logger, ISettingsStore settings)
    {
        _logger = logger;
        _settings = settings;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The rate is kept at least 1 Hz and the interval at least 5 ms. For example, 60 Hz gives
        // 16 ms, which is logged as ~62 Hz; 500 Hz clamps to 5 ms; 0 becomes 1000 ms.
        int hz = Math.Max(1, _settings.Current.Telemetry.ProcessingHz);
        _frameIntervalMs = Math.Max(5, 1000 / hz);
        _logger.LogInformation("FakeTelemetryProvider started at ~{Hz} Hz", 1000 / _frameIntervalMs);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("FakeTelemetryProvider stopped");
        return Task.CompletedTask;
    }

    public async IAsyncEnumerable<TelemetryFrame> ReadFramesAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        DateTimeOffset start = DateTimeOffset.UtcNow;
        // The fixed seed gives the same sequence of random draws on every run.
        var random = new Random(42);
        int gear = 1;
        DateTimeOffset lastGearChange = start;

        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(_frameIntervalMs));
        while (!cancellationToken.IsCancellationRequested && await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            double t = (now - start).TotalSeconds;

            // This ranges from 20 to 200 km/h over a period of about 41 s.
            double speedKmh = 110.0 + 90.0 * Math.Sin(t / 6.5);
            speedKmh = Math.Max(0.0, speedKmh);

            double braking = Math.Sin(t / 3.2);
            // Brake stays at 0 until the sine passes 0.55, then rises linearly to 1 at 0.9; for
            // example, a sine of 0.725 gives 0.5.
            double brake = braking > 0.55 ? Math.Clamp((braking - 0.55) / 0.35, 0.0, 1.0) : 0.0;
            // Throttle drops to zero whenever brake exceeds 0.05.
            double throttle = brake > 0.05 ? 0.0 : Math.Clamp(0.5 + 0.5 * Math.Sin(t / 2.7), 0.0, 1.0);

            // The gear shifts after a random gap of 2.5 to 3.5 s, one step up or down, and is held
            // within 1 to 6.
            if ((now - lastGearChange).TotalSeconds > 2.5 + random.NextDouble())
            {
                gear = Math.Clamp(gear + (random.NextDouble() > 0.5 ? 1 : -1), 1, 6);
                lastGearChange = now;
            }

            // Full brake gives +1.3 and full throttle gives -0.4.
            double longitudinalG = brake * 1.3 - throttle * 0.4;

            // Rpm runs from 3800 at zero throttle to 8000 at full throttle.
            yield return new TelemetryFrame
            {
                Timestamp = now,
                GameId = Id,
                IsGameRunning = true,
                IsSessionActive = true,
                IsPaused = false,
                SpeedKmh = speedKmh,
                Brake = brake,
                Throttle = throttle,
                LongitudinalG = longitudinalG,
                Gear = gear,
                Rpm = 2000 + 6000 * (throttle * 0.7 + 0.3),
                MaxRpm = 9000
            };
        }
    }
}
