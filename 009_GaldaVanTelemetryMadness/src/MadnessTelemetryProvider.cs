using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Telemetry.Shared;
using GaldaVan.Telemetry.Shared.SharedMemory;

namespace GaldaVan.Telemetry.Madness;

/// <summary>
/// Project CARS 2 / Automobilista 2 telemetry provider. Both games expose the
/// pCARS2 layout through map "$pcars2$"; the provider reads speed, throttle, brake, gear and engine
/// RPM plus the game state. Register one instance per game via
/// <c>MadnessTelemetryRegistration</c>.
/// </summary>
/// <remarks>
/// <see cref="MadnessTelemetryProvider.StartAsync"/> captures the configured processing rate
/// as the frame interval and resets attach state. <see cref="MadnessTelemetryProvider.ReadFramesAsync"/> polls at that interval: while the game
/// isn't attachable it yields empty frames, re-probing each tick until shared memory is attached,
/// yields empty frames while not driving, then yields one fully populated frame per game read
/// with a placeholder MaxRpm. <see cref="MadnessTelemetryProvider.Dispose"/> releases the mapping.
/// </remarks>
public sealed class MadnessTelemetryProvider : ITelemetryProvider, IDisposable
{
	/// <summary>
	/// Minimum gap between repeats of one warning; each warning keeps its own timestamp.
	/// </summary>
	private const int WarningThrottleMs = 5000;
	// No max-RPM signal is read, so a generic value is used.
	private const double PlaceholderMaxRpm = 9000;

	private readonly ILogger<MadnessTelemetryProvider> _logger;
	private readonly SharedMemoryAttachGate _attachGate;
	private readonly ISettingsStore _settings;

	public string GameId { get; }

	public string DisplayName { get; }
	private readonly MadnessSharedMemoryReader _reader = new();
	private readonly LongitudinalGEstimator _longitudinalEstimator = new();

	/// <summary>
	/// Used only until StartAsync recomputes it from settings.
	/// </summary>
	private int _frameIntervalMs = 10;
	private bool _wasAttached;
	private DateTimeOffset _lastNoProcessWarnAt = DateTimeOffset.MinValue;
	private DateTimeOffset _lastNoMemoryWarnAt = DateTimeOffset.MinValue;
	public MadnessTelemetryProvider(
		ILogger<MadnessTelemetryProvider> logger,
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

	public Task StartAsync(CancellationToken cancellationToken)
	{
		var processingHz = Math.Max(1, _settings.Current.Telemetry.ProcessingHz);
		// At 60 Hz this gives 1000/60 = 16 ms. At 500 Hz it gives 2 ms, raised to the 5 ms floor.
		// A setting of 0 or below becomes 1 Hz, so 1000 ms.
		_frameIntervalMs = Math.Max(5, 1000 / processingHz);
		var forced = _settings.Current.Telemetry.IsGameForced(GameId);
		_attachGate.Reset(forced);
		_wasAttached = false;
		_lastNoProcessWarnAt = DateTimeOffset.MinValue;
		_lastNoMemoryWarnAt = DateTimeOffset.MinValue;
		_longitudinalEstimator.Reset();
		// The logged rate comes back from the rounded interval, so a 60 Hz setting shows as 62.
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
		// The interval is fixed when enumeration starts, so a new rate needs StartAsync and a new
		// enumeration.
		using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(_frameIntervalMs));

		while (!cancellationToken.IsCancellationRequested && await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
		{
			if (!_reader.IsAttached)
			{
				if (_wasAttached)
				{
					_logger.LogWarning("Detached from {Game} shared memory", DisplayName);
					_wasAttached = false;
					// Resetting the estimator keeps a speed jump across the detach from feeding
					// the G estimate.
					_longitudinalEstimator.Reset();
				}

				var gate = _attachGate.Evaluate();
				if (!gate.TryAttach)
				{
					// The "not running" warning stays quiet while the gate reports probing.
					if (!gate.Probing)
					{
						LogThrottled(ref _lastNoProcessWarnAt, $"{DisplayName} is not running — start the game to begin receiving telemetry");
					}
					yield return EmptyFrame(gameRunning: false, sessionActive: false);
					continue;
				}

				if (!_reader.TryAttach())
				{
					LogThrottled(ref _lastNoMemoryWarnAt, $"{DisplayName} is running but shared memory is not available — set Options > System > Shared Memory = \"Project CARS 2\"");
					// SharedMemoryUnavailable is reported only when the game process is actually seen.
					yield return EmptyFrame(gameRunning: gate.ProcessRunning, sessionActive: false, waitReason: gate.ProcessRunning ? TelemetryWaitReason.SharedMemoryUnavailable : TelemetryWaitReason.None);
					continue;
				}

				_logger.LogInformation("Attached to {Game} shared memory", DisplayName);
				_wasAttached = true;
				// Clearing both timestamps makes the next loss of the game warn right away.
				_lastNoMemoryWarnAt = DateTimeOffset.MinValue;
				_lastNoProcessWarnAt = DateTimeOffset.MinValue;
			}

			if (!_reader.TryRead(out var d))
			{
				// Game closed mid-read or the values kept changing - fall back to detached probe.
				_reader.Detach();
				yield return EmptyFrame(gameRunning: true, sessionActive: false);
				continue;
			}

			// Paused (state 3) does not count as playing, so paused time also yields empty frames.
			// The mapping is kept here.
			if (!d.Connected || !d.IsPlaying)
			{
				// Not driving (menus, paused or memory not ours): the game is still running.
				yield return EmptyFrame(gameRunning: true, sessionActive: false);
				continue;
			}

			// Converts m/s to km/h, e.g. 25 m/s × 3.6 = 90 km/h.
			var speedKmh = d.SpeedMs * 3.6;
			// Fed with wall-clock time at this poll rather than a game timestamp.
			var lateralG = _longitudinalEstimator.Update(speedKmh, DateTimeOffset.UtcNow);

			yield return new TelemetryFrame
			{
				Timestamp = DateTimeOffset.UtcNow,
				GameId = GameId,
				IsGameRunning = true,
				IsSessionActive = true,
				IsPaused = d.IsPaused,
				SpeedKmh = speedKmh,
				Brake = Math.Clamp(d.Brake, 0, 1),
				Throttle = Math.Clamp(d.Throttle, 0, 1),
				LongitudinalG = lateralG,
				Gear = d.Gear,
				Rpm = d.Rpm,
				MaxRpm = PlaceholderMaxRpm,
			};
		}
	}

	/// <summary>Builds a frame carrying only the game/session state and an optional wait reason.</summary>
	private TelemetryFrame EmptyFrame(bool gameRunning, bool sessionActive, TelemetryWaitReason waitReason = TelemetryWaitReason.None) =>
		new()
		{
			Timestamp = DateTimeOffset.UtcNow,
			GameId = GameId,
			IsGameRunning = gameRunning,
			IsSessionActive = sessionActive,
			WaitReason = waitReason,
		};

	private void LogThrottled(ref DateTimeOffset lastAt, string message)
	{
		var now = DateTimeOffset.UtcNow;
		// The MinValue start makes the first call always log.
		if ((now - lastAt).TotalMilliseconds < WarningThrottleMs) return;
		lastAt = now;
		_logger.LogWarning("{Message}", message);
	}

	/// <summary>
	/// Disposing releases only the mapping; StopAsync detaches as well.
	/// </summary>
	public void Dispose() => _reader.Dispose();
}
