/*
 * Polls iRacing shared memory on a fixed timer and turns each new sample into a TelemetryFrame.
 * While the sim is absent, memory is unavailable or the car is off track, it yields empty frames
 * instead. StartAsync must run before ReadFramesAsync: it derives the timer interval from settings
 * and resets the attach gate, tick tracking, warning timestamps and G estimator. Inside the loop
 * the attach gate decides when to try attaching, and losing attachment resets state. The
 * descriptor builds one process detector and hands it to every provider it creates.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Telemetry.Shared;
using GaldaVan.Telemetry.Shared.SharedMemory;

namespace GaldaVan.Telemetry.IRacing;

public sealed class IRacingTelemetryProvider : ITelemetryProvider
{
    /// <summary>
    /// Minimum gap between repeats of a warning; each warning kind keeps its own timestamp field,
    /// so they throttle independently.
    /// </summary>
    private const int WarningThrottleMs = 5000;
    /// <summary>
    /// Fixed value sent as MaxRpm on every live frame, whatever the car.
    /// </summary>
    private const double PlaceholderMaxRpm = 9000;

    private readonly ILogger<IRacingTelemetryProvider> _logger;
    private readonly IRacingSharedMemoryReader _reader = new();
    private readonly LongitudinalGEstimator _longitudinalEstimator = new();
    private readonly SharedMemoryAttachGate _attachGate;
    private readonly ISettingsStore _settings;
    private int _frameIntervalMs = 10;
    /// <summary>
    /// int.MinValue means no tick seen yet, so the first sample after start or attach always
    /// differs and yields a frame.
    /// </summary>
    private int _lastTickCount = int.MinValue;
    private bool _wasAttached;
    private DateTimeOffset _lastNoProcessWarnAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastNoMemoryWarnAt = DateTimeOffset.MinValue;

    public IRacingTelemetryProvider(
        ILogger<IRacingTelemetryProvider> logger,
        GameProcessDetector processDetector,
        ISettingsStore settings)
    {
        _logger = logger;
        _attachGate = new SharedMemoryAttachGate(processDetector);
        _settings = settings;
    }

    public string GameId => "iracing";

    public string DisplayName => "iRacing";

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Zero or negative settings become 1 Hz. Example: 60 Hz gives 1000/60 = 16 ms, while 500
        // Hz gives 2 ms, which the floor raises to 5 ms.
        var hz = Math.Max(1, _settings.Current.Telemetry.ProcessingHz);
        _frameIntervalMs = Math.Max(5, 1000 / hz);
        _attachGate.Reset(_settings.Current.Telemetry.IsGameForced(GameId));
        _lastTickCount = int.MinValue;
        _wasAttached = false;
        _lastNoProcessWarnAt = DateTimeOffset.MinValue;
        _lastNoMemoryWarnAt = DateTimeOffset.MinValue;
        _longitudinalEstimator.Reset();
        // The logged rate comes from the rounded interval, so a 60 Hz setting logs 62.
        _logger.LogInformation("iRacing provider started at ~{Hz} Hz; waiting for the sim…", 1000 / _frameIntervalMs);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _reader.Detach();
        _logger.LogInformation("iRacing provider stopped");
        return Task.CompletedTask;
    }

    public async IAsyncEnumerable<TelemetryFrame> ReadFramesAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The interval is read once here, so settings changes apply only after StartAsync runs and
        // enumeration restarts.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(_frameIntervalMs));
        while (!cancellationToken.IsCancellationRequested && await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            if (!_reader.IsAttached)
            {
                // Only the attached-to-detached transition logs and resets the estimator, once per
                // loss of attachment.
                if (_wasAttached)
                {
                    _logger.LogWarning("Detached from iRacing shared memory");
                    _wasAttached = false;
                    _longitudinalEstimator.Reset();
                }

                var attachDecision = _attachGate.Evaluate();
                if (!attachDecision.TryAttach)
                {
                    // While the gate is only probing, the not-running warning is suppressed.
                    if (!attachDecision.Probing)
                        LogThrottled(ref _lastNoProcessWarnAt, "iRacing is not running — start the sim to begin receiving telemetry");
                    yield return TelemetryFrame.Empty("iracing");
                    continue;
                }

                if (!_reader.TryAttach())
                {
                    LogThrottled(ref _lastNoMemoryWarnAt, "iRacing is running but telemetry memory is not available — ensure irsdkEnableMem=1 in app.ini");
                    // A wait reason is reported only when the process is detected; otherwise it
                    // stays None.
                    yield return EmptyFrame(attachDecision.ProcessRunning, false,
                        attachDecision.ProcessRunning ? TelemetryWaitReason.SharedMemoryUnavailable : TelemetryWaitReason.None);
                    continue;
                }

                _logger.LogInformation("Attached to iRacing shared memory");
                _wasAttached = true;
                // Resetting tick and warning state makes the first post-attach sample emit a frame
                // and lets later failures warn at once.
                _lastTickCount = int.MinValue;
                _lastNoMemoryWarnAt = DateTimeOffset.MinValue;
                _lastNoProcessWarnAt = DateTimeOffset.MinValue;
            }

            // A failed read drops the mapping, so the next tick goes back through the gate and
            // reattaches.
            if (!_reader.TryRead(out var sample))
            {
                _reader.Detach();
                yield return EmptyFrame(true, false);
                continue;
            }

            // The game counts as running but with no active session while disconnected, without
            // data or off track.
            if (!sample.Connected || !sample.HasData || !sample.IsOnTrack)
            {
                yield return EmptyFrame(true, false);
                continue;
            }

            // An unchanged tick count means no new sim sample, so this timer tick yields nothing
            // and frames arrive no faster than the sim updates.
            if (sample.TickCount != _lastTickCount)
            {
                _lastTickCount = sample.TickCount;
                // m/s to km/h: 50 m/s becomes 180 km/h.
                var speedKmh = sample.SpeedMs * 3.6;
                var g = _longitudinalEstimator.Update(speedKmh, DateTimeOffset.UtcNow);
                yield return new TelemetryFrame
                {
                    Timestamp = DateTimeOffset.UtcNow,
                    GameId = GameId,
                    IsGameRunning = true,
                    IsSessionActive = true,
                    IsPaused = false,
                    SpeedKmh = speedKmh,
                    Brake = Math.Clamp(sample.Brake, 0.0, 1.0),
                    Throttle = Math.Clamp(sample.Throttle, 0.0, 1.0),
                    LongitudinalG = g,
                    Gear = sample.Gear,
                    Rpm = sample.Rpm,
                    MaxRpm = PlaceholderMaxRpm
                };
            }
        }
    }

    private TelemetryFrame EmptyFrame(
        bool gameRunning,
        bool sessionActive,
        TelemetryWaitReason waitReason = TelemetryWaitReason.None) => new()
    {
        Timestamp = DateTimeOffset.UtcNow,
        GameId = GameId,
        IsGameRunning = gameRunning,
        IsSessionActive = sessionActive,
        WaitReason = waitReason
    };

    private void LogThrottled(ref DateTimeOffset lastAt, string message)
    {
        var now = DateTimeOffset.UtcNow;
        // lastAt starts at MinValue, so the first call always logs. Example: after a warning at
        // t=0, a call at 3 s is dropped and one at 5 s logs.
        if ((now - lastAt).TotalMilliseconds < WarningThrottleMs)
            return;

        lastAt = now;
        _logger.LogWarning("{Message}", message);
    }

    public void Dispose()
    {
        _reader.Dispose();
    }
}

internal sealed class IRacingTelemetryDescriptor : ITelemetryProviderDescriptor
{
    private readonly ILogger<IRacingTelemetryProvider> _logger;
    private readonly ISettingsStore _settings;
    private readonly GameProcessDetector _processDetector;

    public IRacingTelemetryDescriptor(ILoggerFactory loggerFactory, ISettingsStore settings)
    {
        _logger = loggerFactory.CreateLogger<IRacingTelemetryProvider>();
        _settings = settings;
        // Any of the three listed process names counts as iRacing running.
        _processDetector = GameProcessDetector.ForGame(
            "iracing",
            "iRacing",
            new[] { "iRacingSim64DX11", "iRacingSim64DX9", "iRacingSim" },
            settings,
            loggerFactory);
    }

    public string GameId => "iracing";
    public string DisplayNameKey => "telemetry.game.iracing";
    public TelemetryTransport Transport => TelemetryTransport.SharedMemory;
    public bool NeedsUdpConfig => false;

    public bool IsGameRunning() => _processDetector.IsRunning();

    /// <summary>
    /// The settings argument is not used; the provider reads current settings from the store when
    /// started.
    /// </summary>
    public ITelemetryProvider Create(TelemetrySettings settings)
    {
        return new IRacingTelemetryProvider(_logger, _processDetector, _settings);
    }
}
