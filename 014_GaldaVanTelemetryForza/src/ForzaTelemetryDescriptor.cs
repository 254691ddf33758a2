/*
 * Describes the Forza source to the host as a UDP game with id "forza" that needs UDP settings.
 * The constructor builds one process detector over the listed executable names, and every provider
 * from Create reuses that detector along with the held settings store and logger. So game
 * detection and providers share state.
 */
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Telemetry.Shared;

namespace GaldaVan.Telemetry.Forza;

internal sealed class ForzaTelemetryDescriptor : ITelemetryProviderDescriptor
{
    private readonly ILogger<ForzaTelemetryProvider> _logger;
    private readonly ISettingsStore _settings;
    private readonly GameProcessDetector _processDetector;

    public ForzaTelemetryDescriptor(ILoggerFactory loggerFactory, ISettingsStore settings)
    {
        // The logger category is the provider type, so provider log lines carry that category even
        // though the descriptor creates the logger.
        _logger = loggerFactory.CreateLogger<ForzaTelemetryProvider>();
        _settings = settings;
        _processDetector = GameProcessDetector.ForGame(
            "forza",
            "Forza",
            new[] { "ForzaMotorsport", "forza_steamworks_release_final", "ForzaHorizon6", "ForzaHorizon5", "forza_gaming.desktop.x64_rwdi" },
            settings,
            loggerFactory);
    }

    public string GameId => "forza";

    public string DisplayNameKey => "telemetry.game.forza";

    public TelemetryTransport Transport => TelemetryTransport.Udp;

    public bool NeedsUdpConfig => true;

    public bool IsGameRunning() => _processDetector.IsRunning();

    /// <summary>
    /// The settings argument is not used; the provider gets the settings store passed to the
    /// constructor instead.
    /// </summary>
    public ITelemetryProvider Create(TelemetrySettings settings) =>
        new ForzaTelemetryProvider(_logger, _settings, _processDetector);
}
