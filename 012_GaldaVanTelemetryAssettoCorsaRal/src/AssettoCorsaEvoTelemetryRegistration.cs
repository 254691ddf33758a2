/*
 * Registers a singleton descriptor that describes Assetto Corsa EVO to the telemetry host and
 * builds its shared-memory providers. The descriptor creates one logger and one process detector
 * in its constructor. IsGameRunning and every provider returned by Create reuse that detector, the
 * settings store and the one static options object.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Telemetry.Shared;
using GaldaVan.Telemetry.Shared.SharedMemory;

namespace GaldaVan.Telemetry.AssettoCorsaEvo;

/// <summary>
/// Assetto Corsa EVO publishes the AC shared-memory pages; like AC Rally, session state follows
/// the physics packet id and longitudinal G is derived from speed.
/// </summary>
internal sealed class AssettoCorsaEvoTelemetryDescriptor : ITelemetryProviderDescriptor
{
    /// <summary>
    /// Static, so every descriptor instance and every provider it creates share these exact
    /// settings.
    /// </summary>
    private static readonly AcSharedMemoryProviderOptions Options = new()
    {
        GameId = GameIds.AssettoCorsaEvo,
        DisplayName = "Assetto Corsa EVO",
        ProcessNames = ["AssettoCorsaEVO"],
        UsePacketIdForSession = true,
        SynthesizeLongitudinalG = true
    };

    private readonly ILogger<AcSharedMemoryTelemetryProvider> _logger;
    private readonly ISettingsStore _settings;
    private readonly GameProcessDetector _processDetector;

    public AssettoCorsaEvoTelemetryDescriptor(ILoggerFactory loggerFactory, ISettingsStore settings)
    {
        // Logs go under the provider's category, because this one logger is handed to each
        // provider.
        _logger = loggerFactory.CreateLogger<AcSharedMemoryTelemetryProvider>();
        _settings = settings;
        _processDetector = GameProcessDetector.ForGame(
            Options.GameId,
            Options.DisplayName,
            Options.ProcessNames,
            settings,
            loggerFactory);
    }

    public string GameId => Options.GameId;

    /// <summary>
    /// This is a localization key, unlike Options.DisplayName, which is passed to the detector.
    /// </summary>
    public string DisplayNameKey => "telemetry.game.assettoCorsaEvo";

    public TelemetryTransport Transport => TelemetryTransport.SharedMemory;

    /// <summary>
    /// The transport is shared memory, so no port settings are asked for.
    /// </summary>
    public bool NeedsUdpConfig => false;

    public bool IsGameRunning() => _processDetector.IsRunning();

    public ITelemetryProvider Create(TelemetrySettings settings)
        => new AcSharedMemoryTelemetryProvider(_logger, _processDetector, _settings, Options);
}

public static class AssettoCorsaEvoTelemetryRegistration
{
    public static IServiceCollection AddAssettoCorsaEvoTelemetry(this IServiceCollection services)
        => services.AddSingleton<ITelemetryProviderDescriptor, AssettoCorsaEvoTelemetryDescriptor>();
}
