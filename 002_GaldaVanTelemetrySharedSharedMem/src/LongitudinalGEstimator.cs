namespace GaldaVan.Telemetry.Shared;

/// <summary>
/// Derives longitudinal G from successive speed samples for games that send no acceleration:
/// the speed change over the time between arrivals, in g, positive while decelerating.
/// </summary>
public sealed class LongitudinalGEstimator
{
    private const double StandardGravity = 9.80665;

    /// <summary>Samples closer than this are too close to differentiate; the last estimate stands.</summary>
    private const double MinIntervalSeconds = 0.005;

    /// <summary>A longer gap (pause, lost packets) starts over instead of spanning it.</summary>
    private const double MaxIntervalSeconds = 0.5;

    private bool _hasSample;
    private double _lastSpeedMs;
    private DateTimeOffset _lastAt;
    private double _estimate;

    /// <summary>Forgets the previous sample, so the next update starts a new baseline.</summary>
    public void Reset()
    {
        _hasSample = false;
        _estimate = 0;
    }

    /// <summary>Feeds one speed sample (km/h) taken at <paramref name="now"/>; returns the deceleration in g.</summary>
    public double Update(double speedKmh, DateTimeOffset now)
    {
        var speedMs = speedKmh / 3.6;
        if (!_hasSample)
        {
            _hasSample = true;
            _lastSpeedMs = speedMs;
            _lastAt = now;
            _estimate = 0;
            return 0;
        }

        var seconds = (now - _lastAt).TotalSeconds;
        if (seconds < MinIntervalSeconds)
        {
            return _estimate;
        }

        _estimate = seconds > MaxIntervalSeconds ? 0 : (_lastSpeedMs - speedMs) / seconds / StandardGravity;
        _lastSpeedMs = speedMs;
        _lastAt = now;
        return _estimate;
    }
}
