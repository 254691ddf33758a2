using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;

namespace GaldaVan.Telemetry.Shared.SharedMemory;

/// <summary>
/// Polls a game's shared memory at the configured processing rate, in the pattern of the Madness
/// and iRacing providers: yields empty frames until the memory is attached and while nobody is
/// driving, then one frame per read. Subclasses supply the reader calls and the frame mapping.
/// </summary>
public abstract class SharedMemoryPollingProvider<TSample> : ITelemetryProvider, IDisposable
{
    private const int WarningThrottleMs = 5000;

    private readonly ILogger _logger;
    private readonly SharedMemoryAttachGate _attachGate;
    private readonly ISettingsStore _settings;

    private int _frameIntervalMs = 10;
    private bool _wasAttached;
    private DateTimeOffset _lastNoProcessWarnAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastNoMemoryWarnAt = DateTimeOffset.MinValue;

    protected SharedMemoryPollingProvider(ILogger logger, GameProcessDetector processDetector, ISettingsStore settings)
    {
        _logger = logger;
        _attachGate = new SharedMemoryAttachGate(processDetector);
        _settings = settings;
    }

    public abstract string GameId { get; }

    public abstract string DisplayName { get; }

    protected LongitudinalGEstimator LongitudinalEstimator { get; } = new();

    /// <summary>Logged (throttled) while the game runs but its memory is not available.</summary>
    protected abstract string NoMemoryHint { get; }

    protected abstract bool IsAttached { get; }

    protected abstract bool TryAttach();

    /// <summary>False when no consistent page could be read.</summary>
    protected abstract bool TryRead(out TSample sample);

    protected abstract void Detach();

    /// <summary>The frame for one read, or null while the game runs but nobody is driving.</summary>
    protected abstract TelemetryFrame? ToFrame(TSample sample);

    public Task StartAsync(CancellationToken cancellationToken)
    {
        var processingHz = Math.Max(1, _settings.Current.Telemetry.ProcessingHz);
        _frameIntervalMs = Math.Max(5, 1000 / processingHz);
        _attachGate.Reset(_settings.Current.Telemetry.IsGameForced(GameId));
        _wasAttached = false;
        _lastNoProcessWarnAt = DateTimeOffset.MinValue;
        _lastNoMemoryWarnAt = DateTimeOffset.MinValue;
        LongitudinalEstimator.Reset();
        _logger.LogInformation("{Game} provider started at ~{Hz} Hz; waiting for the game…", DisplayName, 1000 / _frameIntervalMs);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Detach();
        _logger.LogInformation("{Game} provider stopped", DisplayName);
        return Task.CompletedTask;
    }

    public async IAsyncEnumerable<TelemetryFrame> ReadFramesAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(_frameIntervalMs));

        while (!cancellationToken.IsCancellationRequested && await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            if (!IsAttached)
            {
                if (_wasAttached)
                {
                    _logger.LogWarning("Detached from {Game} shared memory", DisplayName);
                    _wasAttached = false;
                    LongitudinalEstimator.Reset();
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

                if (!TryAttach())
                {
                    LogThrottled(ref _lastNoMemoryWarnAt, NoMemoryHint);
                    yield return EmptyFrame(gameRunning: gate.ProcessRunning, waitReason: gate.ProcessRunning ? TelemetryWaitReason.SharedMemoryUnavailable : TelemetryWaitReason.None);
                    continue;
                }

                _logger.LogInformation("Attached to {Game} shared memory", DisplayName);
                _wasAttached = true;
                _lastNoMemoryWarnAt = DateTimeOffset.MinValue;
                _lastNoProcessWarnAt = DateTimeOffset.MinValue;
            }

            if (!TryRead(out var sample))
            {
                // Fall back to the detached probe.
                Detach();
                yield return EmptyFrame(gameRunning: true);
                continue;
            }

            yield return ToFrame(sample) ?? EmptyFrame(gameRunning: true);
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

    public abstract void Dispose();
}
