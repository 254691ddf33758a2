/*
 * Describes the EA WRC provider to the telemetry host: a fixed game id, a display-name key, and a
 * UDP transport that needs a port setting. One process detector is built in the constructor.
 * IsGameRunning uses it, and so does every provider that Create returns.
 */
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Telemetry.Shared;

namespace GaldaVan.Telemetry.Wrc;

internal sealed class WrcTelemetryDescriptor : ITelemetryProviderDescriptor
{
    private readonly ILogger<WrcTelemetryProvider> _logger;
    private readonly ISettingsStore _settings;
    private readonly GameProcessDetector _processDetector;

    public WrcTelemetryDescriptor(
        ILoggerFactory loggerFactory,
        ISettingsStore settings)
    {
        _logger = loggerFactory.CreateLogger<WrcTelemetryProvider>();
        _settings = settings;
        _processDetector = GameProcessDetector.ForGame(
            "wrc",
            "EA SPORTS WRC",
            new[] { "WRC" },
            settings,
            loggerFactory);
    }

    public string GameId => "wrc";

    public string DisplayNameKey => "telemetry.game.wrc";

    public TelemetryTransport Transport => TelemetryTransport.Udp;

    public bool NeedsUdpConfig => true;

    public bool IsGameRunning() => _processDetector.IsRunning();

    /// <summary>
    /// Each call builds a new provider that reuses this descriptor's logger, settings store and
    /// detector.
    /// </summary>
    public ITelemetryProvider Create(TelemetrySettings settings)
        => new WrcTelemetryProvider(_logger, _settings, _processDetector);
}
