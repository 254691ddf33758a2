/*
 * Registers RaceRoom as a shared-memory telemetry source. The descriptor is a container singleton.
 * It builds one logger and one process detector in its constructor, and it hands that same pair to
 * every provider that Create makes. The running-check and the providers therefore use a single
 * detector.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Telemetry.Shared;

namespace GaldaVan.Telemetry.RaceRoom;

internal sealed class RaceRoomTelemetryDescriptor : ITelemetryProviderDescriptor
{
    private readonly ILogger<RaceRoomTelemetryProvider> _logger;
    private readonly ISettingsStore _settings;
    private readonly GameProcessDetector _processDetector;

    public RaceRoomTelemetryDescriptor(ILoggerFactory loggerFactory, ISettingsStore settings)
    {
        _logger = loggerFactory.CreateLogger<RaceRoomTelemetryProvider>();
        _settings = settings;
        // The detector is built once for the descriptor's lifetime, with the listed process names
        // and the shared settings and logger factory.
        _processDetector = GameProcessDetector.ForGame(
            GameIds.RaceRoom,
            "RaceRoom Racing Experience",
            ["RRRE64", "RRRE"],
            settings,
            loggerFactory);
    }

    public string GameId => GameIds.RaceRoom;
    public string DisplayNameKey => "telemetry.game.raceRoom";
    public TelemetryTransport Transport => TelemetryTransport.SharedMemory;
    public bool NeedsUdpConfig => false;

    public bool IsGameRunning() => _processDetector.IsRunning();

    /// <summary>
    /// Each call builds a new provider; only the logger, detector and settings store are shared.
    /// </summary>
    public ITelemetryProvider Create(TelemetrySettings settings)
        => new RaceRoomTelemetryProvider(_logger, _processDetector, _settings);
}

public static class RaceRoomTelemetryRegistration
{
    public static IServiceCollection AddRaceRoomTelemetry(this IServiceCollection services)
        => services.AddSingleton<ITelemetryProviderDescriptor, RaceRoomTelemetryDescriptor>();
}
