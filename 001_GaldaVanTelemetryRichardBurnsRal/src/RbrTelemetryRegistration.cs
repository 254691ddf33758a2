/*
 * Registers RBR with dependency injection as a telemetry provider descriptor. The descriptor
 * reports the game id, display key and UDP transport, checks whether the game process is running,
 * and creates providers on demand. It builds one logger and one process detector when it is
 * constructed. It hands those same instances to every provider that Create returns, so process
 * detection is shared between them.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Telemetry.Shared;

namespace GaldaVan.Telemetry.RichardBurnsRally;

/// <summary>Describes RBR as a selectable telemetry provider — it needs GaldaVan to host the UDP listener
/// (<see cref="ITelemetryProviderDescriptor.NeedsUdpConfig" />).</summary>
internal sealed class RbrTelemetryDescriptor : ITelemetryProviderDescriptor
{
    private readonly ILogger<RbrTelemetryProvider> _logger;
    private readonly ISettingsStore _settings;
    private readonly GameProcessDetector _processDetector;

    public RbrTelemetryDescriptor(ILoggerFactory loggerFactory, ISettingsStore settings)
    {
        _logger = loggerFactory.CreateLogger<RbrTelemetryProvider>();
        _settings = settings;
        // Both executable names are watched, matching the two executables the install locator
        // accepts.
        _processDetector = GameProcessDetector.ForGame("richard-burns-rally", "Richard Burns Rally", ["RichardBurnsRally_SSE", "RichardBurnsRally"], settings, loggerFactory);
    }

    public string GameId => "richard-burns-rally";
    public string DisplayNameKey => "telemetry.game.richardBurnsRally";
    public TelemetryTransport Transport => TelemetryTransport.Udp;
    public bool NeedsUdpConfig => true;

    public bool IsGameRunning() => _processDetector.IsRunning();

    public ITelemetryProvider Create(TelemetrySettings settings)
        => new RbrTelemetryProvider(_logger, _settings, _processDetector);
}

public static class RbrTelemetryRegistration
{
    /// <summary>
    /// As a singleton, one descriptor and its detector exist for the container's lifetime.
    /// </summary>
    public static IServiceCollection AddRichardBurnsRallyTelemetry(this IServiceCollection services)
        => services.AddSingleton<ITelemetryProviderDescriptor, RbrTelemetryDescriptor>();
}
