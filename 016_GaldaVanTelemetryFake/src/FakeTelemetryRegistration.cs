/*
 * Registers a singleton descriptor that advertises the synthetic provider. Its logger and settings
 * store come from the container. Each Create call builds a new FakeTelemetryProvider from them.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Telemetry;

namespace GaldaVan.Telemetry.Fake;

internal sealed class FakeTelemetryDescriptor : ITelemetryProviderDescriptor
{
    private readonly ILogger<FakeTelemetryProvider> _logger;
    private readonly GaldaVan.Core.Settings.ISettingsStore _settings;
    public FakeTelemetryDescriptor(ILogger<FakeTelemetryProvider> logger, GaldaVan.Core.Settings.ISettingsStore settings)
    {
        _logger = logger;
        _settings = settings;
    }

    public string GameId => FakeTelemetryProvider.Id;
    public string DisplayNameKey => "telemetry.game.fake";
    public TelemetryTransport Transport => TelemetryTransport.Synthetic;
    public bool NeedsUdpConfig => false;

    /// <summary>
    /// Returns false whatever the state.
    /// </summary>
    public bool IsGameRunning() => false;

    /// <summary>
    /// The settings argument is ignored. The provider reads the store's current settings when
    /// StartAsync runs.
    /// </summary>
    public ITelemetryProvider Create(GaldaVan.Core.Settings.TelemetrySettings settings)
        => new FakeTelemetryProvider(_logger, _settings);
}

public static class FakeTelemetryRegistration
{
    public static IServiceCollection AddFakeTelemetry(this IServiceCollection services)
        => services.AddSingleton<ITelemetryProviderDescriptor, FakeTelemetryDescriptor>();
}
