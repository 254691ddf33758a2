using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Telemetry.Shared;
using GaldaVan.Telemetry.Shared.SharedMemory;

namespace GaldaVan.Telemetry.RFactor2;

/// <summary>
/// rFactor 2 / Le Mans Ultimate telemetry provider over the rF2 Shared Memory Map Plugin's maps
/// (<see cref="Rf2SharedMemoryReader"/>). Polls at the configured processing rate: yields empty
/// frames until the maps are attached and while the player is not on track, then one frame per
/// read with a placeholder MaxRpm. Register one instance per game via
/// <c>Rf2TelemetryRegistration</c>.
/// </summary>
public sealed class Rf2TelemetryProvider : ITelemetryProvider, IDisposable
{
    private const int WarningThrottleMs = 5000;
    // The reader does not read the rev limit, so a generic value is used.
    private const double PlaceholderMaxRpm = 9000;

    private readonly ILogger<Rf2TelemetryProvider> _logger;
    private readonly SharedMemoryAttachGate _attachGate;
    private readonly ISettingsStore _settings;
    private readonly Rf2SharedMemoryReader _reader = new();
    private readonly LongitudinalGEstimator _longitudinalEstimator = new();

    private int _frameIntervalMs = 10;
    private bool _wasAttached;
    private DateTimeOffset _lastNoProcessWarnAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastNoMemoryWarnAt = DateTimeOffset.MinValue;

    public Rf2TelemetryProvider(
        ILogger<Rf2TelemetryProvider> logger,
        GameProcessDetector processDetector,
        ISettingsStore settings,
        string gameId,
        string displayName)
    {
        _logger = logger;
        _attachGate = new SharedMemoryAttachGate(processDetector);
        _settings = settings;
        GameId = gameId;
        DisplayName = displayName;
    }

    public string GameId { get; }

    public string DisplayName { get; }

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
                    LogThrottled(ref _lastNoMemoryWarnAt, $"{DisplayName} is running but shared memory is not available — enable the rF2 Shared Memory Map plugin");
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
                // No consistent page could be read - fall back to the detached probe.
                _reader.Detach();
                yield return EmptyFrame(gameRunning: true);
                continue;
            }

            // Menus, pits or no resolved player: the game still runs but nobody is driving.
            if (!sample.Connected || !sample.OnTrack)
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
                SpeedKmh = speedKmh,
                Brake = Math.Clamp(sample.Brake, 0, 1),
                Throttle = Math.Clamp(sample.Throttle, 0, 1),
                LongitudinalG = _longitudinalEstimator.Update(speedKmh, DateTimeOffset.UtcNow),
                Gear = sample.Gear,
                Rpm = sample.EngineRpm,
                MaxRpm = PlaceholderMaxRpm,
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
