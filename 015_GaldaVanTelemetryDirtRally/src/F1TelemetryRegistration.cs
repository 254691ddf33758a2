using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Telemetry.DirtRally;
using GaldaVan.Telemetry.Shared;

namespace GaldaVan.Telemetry.F1;

/// <summary>
/// F1 over the Codemasters legacy UDP packet that the DiRT provider reads (the titles up to
/// F1 2017, and F1 2018 with its UDP format set to "Legacy"). Logs use the
/// DirtRallyTelemetryProvider category, as Dirt4TelemetryDescriptor's do.
/// </summary>
internal sealed class F1TelemetryDescriptor : ITelemetryProviderDescriptor
{
    private readonly ILogger<DirtRallyTelemetryProvider> _logger;
    private readonly ISettingsStore _settings;
    private readonly GameProcessDetector _processDetector;

    public F1TelemetryDescriptor(ILoggerFactory loggerFactory, ISettingsStore settings)
    {
        _logger = loggerFactory.CreateLogger<DirtRallyTelemetryProvider>();
        _settings = settings;
        _processDetector = GameProcessDetector.ForGame(
            GameIds.F1,
            "F1",
            ["F1_2018", "F1_2017", "F1_2016", "F1_2015"],
            settings,
            loggerFactory);
    }

    public string GameId => GameIds.F1;
    public string DisplayNameKey => "telemetry.game.f1";
    public TelemetryTransport Transport => TelemetryTransport.Udp;
    public bool NeedsUdpConfig => true;

    public bool IsGameRunning() => _processDetector.IsRunning();

    public ITelemetryProvider Create(TelemetrySettings settings) => new DirtRallyTelemetryProvider(
        _logger,
        _settings,
        _processDetector,
        GameIds.F1,
        "F1");
}

public static class F1TelemetryRegistration
{
    public static IServiceCollection AddF1Telemetry(this IServiceCollection services) =>
        services.AddSingleton<ITelemetryProviderDescriptor, F1TelemetryDescriptor>();
}
