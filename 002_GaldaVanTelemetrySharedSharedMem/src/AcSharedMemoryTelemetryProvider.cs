/*
 * Polls a shared-memory reader on a periodic timer and turns each new physics packet into a
 * telemetry frame. StartAsync must run before ReadFramesAsync: it fixes the timer interval from
 * the configured processing rate, clears the packet id and warning timestamps, and resets the
 * attach gate and the speed-based estimator. While detached, each tick asks the attach gate
 * whether to try mapping and yields an empty frame that records why no data is available. Once
 * attached, a failed read detaches, and later ticks go back through the gate to attach again.
 */
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;

namespace GaldaVan.Telemetry.Shared.SharedMemory;

/// <summary>
/// Edge telemetry provider backed by a Windows named memory-mapped file (the
/// Assetto Corsa shared-memory layout). Polls the game on a fixed cadence,
/// emitting data frames only when the engine advances its physics packet id.
///
/// Gates on the shared game-process detector. When the game is forced or has no
/// known process names, <c>CreateFile</c> probes run on a throttled cadence, so
/// launchers such as Content Manager that start the game later still catch the
/// mapping on the next probe.
/// </summary>
public sealed class AcSharedMemoryTelemetryProvider : ITelemetryProvider, IDisposable
{
    /// <summary>
    /// Minimum gap between two warnings of the same kind; each kind keeps its own timestamp below.
    /// </summary>
    private const int WarningThrottleMs = 5_000;

    private readonly ILogger _logger;
    private readonly AcSharedMemoryReader _reader;
    private readonly SharedMemoryAttachGate _attachGate;
    private readonly ISettingsStore _settings;
    private readonly AcSharedMemoryProviderOptions _options;
    private readonly LongitudinalGEstimator _longitudinalEstimator = new();

    /// <summary>
    /// Records that an earlier tick attached, so the detach warning and estimator reset happen once
    /// per lost attachment.
    /// </summary>
    private bool _wasAttached;
    private int _frameIntervalMs = 10;
    /// <summary>
    /// Starts at -1 so the first packet read is emitted; each tick compares against it to skip
    /// unchanged packets.
    /// </summary>
    private int _lastPhysicsPacketId = -1;
    /// <summary>
    /// MinValue lets the first warning of each kind log immediately.
    /// </summary>
    private DateTimeOffset _lastNoProcessWarnAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastNoMemoryWarnAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastReadFailWarnAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Defaults to the z axis until StartAsync copies the configured axis from settings.
    /// </summary>
    private int _longitudinalAxisIndex = 2;
    private bool _invertLongitudinal;

    public AcSharedMemoryTelemetryProvider(
        ILogger logger,
        GameProcessDetector processDetector,
        ISettingsStore settings,
        AcSharedMemoryProviderOptions options)
    {
        _logger = logger;
        _settings = settings;
        _options = options;
        _reader = new AcSharedMemoryReader(options.MapPrefix);
        _attachGate = new SharedMemoryAttachGate(processDetector);
    }

    public string GameId => _options.GameId;
    public string DisplayName => _options.DisplayName;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Example: 60 Hz gives 1000/60 = 16 ms; 500 Hz gives 2 ms, which the 5 ms floor raises to
        // 5 ms; a zero or negative rate is treated as 1 Hz, which gives 1000 ms.
        var hz = Math.Max(1, _settings.Current.Telemetry.ProcessingHz);
        _frameIntervalMs = Math.Max(5, 1000 / hz);
        _lastPhysicsPacketId = -1;
        _lastNoProcessWarnAt = DateTimeOffset.MinValue;
        _lastNoMemoryWarnAt = DateTimeOffset.MinValue;
        _lastReadFailWarnAt = DateTimeOffset.MinValue;
        _wasAttached = false;
        _longitudinalEstimator.Reset();

        var telemetry = _settings.Current.Telemetry;
        _longitudinalAxisIndex = telemetry.LongitudinalAxisIndex;
        _invertLongitudinal = telemetry.LongitudinalInvert;
        // A forced game makes the gate probe for the mapping even when no known process is seen.
        _attachGate.Reset(telemetry.IsGameForced(_options.GameId));

        _logger.LogInformation(
            "{Game} provider started at ~{Hz} Hz; waiting for the game process and shared memory…",
            _options.DisplayName,
            1000 / _frameIntervalMs);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _reader.Detach();
        _logger.LogInformation("{Game} provider stopped", _options.DisplayName);
        return Task.CompletedTask;
    }

    public async IAsyncEnumerable<TelemetryFrame> ReadFramesAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The interval is read when enumeration begins, so StartAsync must run first for the
        // configured rate to apply.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(_frameIntervalMs));
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            if (!_reader.IsAttached)
            {
                if (_wasAttached)
                {
                    _logger.LogWarning("Detached from {Game} shared memory", _options.DisplayName);
                    _wasAttached = false;
                    _longitudinalEstimator.Reset();
                }

                var decision = _attachGate.Evaluate();
                if (!decision.TryAttach)
                {
                    // Only the no-process case warns; a throttled probe wait yields its empty
                    // frame silently.
                    if (!decision.Probing)
                    {
                        LogThrottled(ref _lastNoProcessWarnAt,
                            $"{_options.DisplayName} is not running — start the game to begin receiving telemetry");
                    }
                    yield return AcTelemetryMapper.EmptyFrame(
                        _options.GameId,
                        gameRunning: false,
                        sessionActive: false,
                        waitReason: TelemetryWaitReason.None);
                    continue;
                }

                // ProcessRunning picks the message and the wait reason; only a seen process
                // reports SharedMemoryUnavailable.
                if (!_reader.TryAttach())
                {
                    LogThrottled(ref _lastNoMemoryWarnAt,
                        decision.ProcessRunning
                            ? $"{_options.DisplayName} is running but shared memory is not yet available — load any session to publish telemetry"
                            : $"{_options.DisplayName}: waiting for shared memory — start the game and load a session");
                    yield return AcTelemetryMapper.EmptyFrame(
                        _options.GameId,
                        gameRunning: decision.ProcessRunning,
                        sessionActive: false,
                        waitReason: decision.ProcessRunning
                            ? TelemetryWaitReason.SharedMemoryUnavailable
                            : TelemetryWaitReason.None);
                    continue;
                }

                _logger.LogInformation("Attached to {Game} shared memory", _options.DisplayName);
                _wasAttached = true;
                // Clearing both timestamps lets the next loss of the process or the mapping warn
                // at once.
                _lastNoMemoryWarnAt = DateTimeOffset.MinValue;
                _lastNoProcessWarnAt = DateTimeOffset.MinValue;
            }

            if (!_reader.TryRead(out var physics, out var graphics))
            {
                LogThrottled(ref _lastReadFailWarnAt,
                    "Shared-memory read failed — detaching and will retry");
                // Detaching sends the next tick back through the gate and a fresh attach.
                _reader.Detach();
                yield return AcTelemetryMapper.EmptyFrame(
                    _options.GameId,
                    gameRunning: true,
                    sessionActive: false,
                    waitReason: TelemetryWaitReason.None);
                continue;
            }

            // An unchanged packet id yields nothing for this tick, so consumers get no frame until
            // the simulation steps again.
            if (physics.PacketId == _lastPhysicsPacketId)
            {
                continue;
            }

            _lastPhysicsPacketId = physics.PacketId;
            yield return BuildFrame(physics, graphics);
        }
    }

    private TelemetryFrame BuildFrame(in AcPhysics physics, in AcGraphics graphics)
    {
        // Either option routes to the overload where this class decides the G value and the
        // session flag; otherwise the graphics status decides both the session and the pause
        // state.
        if (_options.SynthesizeLongitudinalG || _options.UsePacketIdForSession)
        {
            var gForce = _options.SynthesizeLongitudinalG
                ? _longitudinalEstimator.Update(physics.SpeedKmh, DateTimeOffset.UtcNow)
                : AcTelemetryMapper.LongitudinalGFromAccG(physics, _longitudinalAxisIndex, _invertLongitudinal);
            // With UsePacketIdForSession every frame reaching here counts as active, because only
            // a changed packet id gets this far; IsPaused is always false on this path.
            var sessionActive = _options.UsePacketIdForSession || graphics.Status == AcTelemetryMapper.AcStatusLive;
            return AcTelemetryMapper.FromAcStructs(_options.GameId, physics, gForce, sessionActive);
        }

        return AcTelemetryMapper.FromAcStructs(
            _options.GameId,
            physics,
            graphics,
            _longitudinalAxisIndex,
            _invertLongitudinal);
    }

    private void LogThrottled(ref DateTimeOffset lastAt, string message)
    {
        var now = DateTimeOffset.UtcNow;
        // Example: a warning at t and another at t+3 s gives 3000 < 5000, so the second is
        // dropped; one at t+6 s logs and restarts the window.
        if ((now - lastAt).TotalMilliseconds < WarningThrottleMs)
        {
            return;
        }

        lastAt = now;
        _logger.LogWarning("{Message}", message);
    }

    /// <summary>
    /// Disposes only the reader; StopAsync detaches it without disposing it.
    /// </summary>
    public void Dispose() => _reader.Dispose();
}
