using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Telemetry.Shared;
using GaldaVan.Telemetry.Shared.SharedMemory;

namespace GaldaVan.Telemetry.RaceRoom;

/// <summary>
/// RaceRoom Racing Experience telemetry provider over map "$R3E"
/// (<see cref="RaceRoomSharedMemoryReader"/>). Polls at the configured processing rate: yields
/// empty frames until the map is attached and while the player is in menus or a replay, then
/// one frame per read.
/// </summary>
public sealed class RaceRoomTelemetryProvider : ITelemetryProvider, IDisposable
{
    private const int WarningThrottleMs = 5000;
    // Used while the game reports no maximum engine speed.
    private const double PlaceholderMaxRpm = 9000;

    private readonly ILogger<RaceRoomTelemetryProvider> _logger;
    private readonly SharedMemoryAttachGate _attachGate;
    private readonly ISettingsStore _settings;
    private readonly RaceRoomSharedMemoryReader _reader = new();
    private readonly LongitudinalGEstimator _longitudinalEstimator = new();

    private int _frameIntervalMs = 10;
    private bool _wasAttached;
    private DateTimeOffset _lastNoProcessWarnAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastNoMemoryWarnAt = DateTimeOffset.MinValue;

    public RaceRoomTelemetryProvider(
        ILogger<RaceRoomTelemetryProvider> logger,
        GameProcessDetector processDetector,
        ISettingsStore settings)
    {
        _logger = logger;
        _attachGate = new SharedMemoryAttachGate(processDetector);
        _settings = settings;
    }

    public string GameId => GameIds.RaceRoom;

    public string DisplayName => "RaceRoom Racing Experience";

    public Task StartAsync(CancellationToken cancellationToken)
    {
        var processingHz = Math.Max(1, _settings.Current.Telemetry.ProcessingHz);
        _frameIntervalMs = Math.Max(5, 1000 / processingHz);
        _attachGate.Reset(_settings.Current.Telemetry.IsGameForced(GameId));
        _wasAttached = false;
        _lastNoProcessWarnAt = DateTimeOffset.MinValue;
        _lastNoMemoryWarnAt = DateTimeOffset.MinValue;
        _longitudinalEstimator.Reset();
        _logger.LogInformation("{Game} provider started at ~{Hz} Hz; waiting for the game…", DisplayName, 1000 / _frameIntervalMs);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _reader.Detach();
        _logger.LogInformation("{Game} provider stopped", DisplayName);
        return Task.CompletedTask;
    }

    public async IAsyncEnumerable<TelemetryFrame> ReadFramesAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(_frameIntervalMs));

        while (!cancellationToken.IsCancellationRequested && await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            if (!_reader.IsAttached)
            {
                if (_wasAttached)
                {
                    _logger.LogWarning("Detached from {Game} shared memory", DisplayName);
                    _wasAttached = false;
                    _longitudinalEstimator.Reset();
                }

                var gate = _attachGate.Evaluate();
                if (!gate.TryAttach)
                {
                    if (!gate.Probing)
                    {
                        LogThrottled(ref _lastNoProcessWarnAt, $"{DisplayName} is not running — start the game to begin receiving telemetry");
                    }
                    yield return EmptyFrame(gameRunning: false);
                    continue;
                }

                if (!_reader.TryAttach())
                {
                    LogThrottled(ref _lastNoMemoryWarnAt, $"{DisplayName} is running but shared memory is not available yet — load a session");
                    yield return EmptyFrame(gameRunning: gate.ProcessRunning, waitReason: gate.ProcessRunning ? TelemetryWaitReason.SharedMemoryUnavailable : TelemetryWaitReason.None);
                    continue;
                }

                _logger.LogInformation("Attached to {Game} shared memory", DisplayName);
                _wasAttached = true;
                _lastNoMemoryWarnAt = DateTimeOffset.MinValue;
                _lastNoProcessWarnAt = DateTimeOffset.MinValue;
            }

            if (!_reader.TryRead(out var sample))
            {
                // The game closed mid-read - fall back to the detached probe.
                _reader.Detach();
                yield return EmptyFrame(gameRunning: true);
                continue;
            }

            // Menus, replays or memory not written yet: the game still runs but nobody is driving.
            if (!sample.Connected || !sample.IsDriving)
            {
                yield return EmptyFrame(gameRunning: true);
                continue;
            }

            var speedKmh = sample.SpeedMs * 3.6;
            yield return new TelemetryFrame
            {
                Timestamp = DateTimeOffset.UtcNow,
                GameId = GameId,
                IsGameRunning = true,
                IsSessionActive = true,
                IsPaused = sample.IsPaused,
                SpeedKmh = speedKmh,
                Brake = Math.Clamp(sample.Brake, 0, 1),
                Throttle = Math.Clamp(sample.Throttle, 0, 1),
                LongitudinalG = _longitudinalEstimator.Update(speedKmh, DateTimeOffset.UtcNow),
                Gear = sample.Gear,
                Rpm = sample.Rpm,
                MaxRpm = sample.MaxRpm > 0 ? sample.MaxRpm : PlaceholderMaxRpm,
            };
        }
    }

    private TelemetryFrame EmptyFrame(bool gameRunning, TelemetryWaitReason waitReason = TelemetryWaitReason.None) =>
        new()
        {
            Timestamp = DateTimeOffset.UtcNow,
            GameId = GameId,
            IsGameRunning = gameRunning,
            WaitReason = waitReason,
        };

    private void LogThrottled(ref DateTimeOffset lastAt, string message)
    {
        var now = DateTimeOffset.UtcNow;
        if ((now - lastAt).TotalMilliseconds < WarningThrottleMs)
        {
            return;
        }

        lastAt = now;
        _logger.LogWarning("{Message}", message);
    }

    public void Dispose() => _reader.Dispose();
}
