/*
 * Describes DiRT Rally and DiRT 4 to the telemetry host, one descriptor per game. Each descriptor
 * supplies a game id, a display-name key, UDP transport, and a process detector built from its own
 * list of process names. IsGameRunning asks that detector. Create builds a
 * DirtRallyTelemetryProvider from the same logger, settings store and detector. Both games
 * therefore share one packet parser and differ only in ids, names and process names.
 */
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Telemetry.Shared;
using GaldaVan.Telemetry.Shared.Udp;

namespace GaldaVan.Telemetry.DirtRally;

internal sealed class DirtRallyTelemetryDescriptor : ITelemetryProviderDescriptor
{
    private readonly ILogger<DirtRallyTelemetryProvider> _logger;
    private readonly ISettingsStore _settings;
    private readonly GameProcessDetector _processDetector;

    public DirtRallyTelemetryDescriptor(ILoggerFactory loggerFactory, ISettingsStore settings)
    {
        // The logger is typed for the provider rather than the descriptor, because it is only
        // handed to providers built by Create.
        _logger = loggerFactory.CreateLogger<DirtRallyTelemetryProvider>();
        _settings = settings;
        // The descriptor builds this detector once and passes the same instance to every provider
        // it creates, so IsGameRunning and those providers consult one detector.
        _processDetector = GameProcessDetector.ForGame(
            "dirt-rally",
            "DiRT Rally",
            ["dirtrally2", "drt"],
            settings,
            loggerFactory);
    }

    public string GameId => "dirt-rally";
    public string DisplayNameKey => "telemetry.game.dirtRally";
    public TelemetryTransport Transport => TelemetryTransport.Udp;
    public bool NeedsUdpConfig => true;

    public bool IsGameRunning() => _processDetector.IsRunning();

    public ITelemetryProvider Create(TelemetrySettings settings) => new DirtRallyTelemetryProvider(
        _logger,
        _settings,
        _processDetector,
        "dirt-rally",
        "DiRT Rally 2.0 / DiRT Rally");
}

internal sealed class Dirt4TelemetryDescriptor : ITelemetryProviderDescriptor
{
    private readonly ILogger<DirtRallyTelemetryProvider> _logger;
    private readonly ISettingsStore _settings;
    private readonly GameProcessDetector _processDetector;

    public Dirt4TelemetryDescriptor(ILoggerFactory loggerFactory, ISettingsStore settings)
    {
        _logger = loggerFactory.CreateLogger<DirtRallyTelemetryProvider>();
        _settings = settings;
        _processDetector = GameProcessDetector.ForGame(
            "dirt-4",
            "DiRT 4",
            ["dirt4"],
            settings,
            loggerFactory);
    }

    public string GameId => "dirt-4";
    public string DisplayNameKey => "telemetry.game.dirt4";
    public TelemetryTransport Transport => TelemetryTransport.Udp;
    public bool NeedsUdpConfig => true;

    public bool IsGameRunning() => _processDetector.IsRunning();

    /// <summary>
    /// Identical to the DiRT Rally descriptor apart from the game id, display name and process
    /// names.
    /// </summary>
    public ITelemetryProvider Create(TelemetrySettings settings) => new DirtRallyTelemetryProvider(
        _logger,
        _settings,
        _processDetector,
        "dirt-4",
        "DiRT 4");
}
