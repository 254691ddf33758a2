using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Telemetry.Shared;

namespace GaldaVan.Telemetry.Madness;

/// <summary>
/// One entry per Project-CARS-2 / Automobilista-2 provider (the pCARS2 shared-memory layout
/// is shared by both). <see cref="IsGameRunning"/> delegates to the game's process detector;
/// the provider it creates does the actual shared-memory reads.
/// </summary>
internal sealed class MadnessTelemetryDescriptor : ITelemetryProviderDescriptor
{
	private readonly ILogger<MadnessTelemetryProvider> _logger;
	private readonly ISettingsStore _settings;
	private readonly GameProcessDetector _processDetector;
	private readonly string _displayName;

	public MadnessTelemetryDescriptor(
		ILoggerFactory loggerFactory,
		ISettingsStore settings,
		string gameId,
		string displayNameKey,
		string displayName,
		string[] processNames)
	{
		// Created once and shared by every provider this descriptor creates.
		_logger = loggerFactory.CreateLogger<MadnessTelemetryProvider>();
		_settings = settings;
		_displayName = displayName;
		GameId = gameId;
		DisplayNameKey = displayNameKey;
		// One detector per game, shared by every provider created here through their attach gates.
		_processDetector = GameProcessDetector.ForGame(gameId, displayName, processNames, settings, loggerFactory);
	}

	public string GameId { get; }
	public string DisplayNameKey { get; }
	public TelemetryTransport Transport => TelemetryTransport.SharedMemory;
	public bool NeedsUdpConfig => false;
	/// <summary>
	/// This checks only the process and never opens shared memory.
	/// </summary>
	public bool IsGameRunning() => _processDetector.IsRunning();

	/// <summary>
	/// Each call builds a fresh provider with its own reader and mapping. Settings are read from
	/// the injected store at StartAsync.
	/// </summary>
	public ITelemetryProvider Create(TelemetrySettings settings) =>
		new MadnessTelemetryProvider(_logger, _processDetector, _settings, GameId, _displayName);
}
