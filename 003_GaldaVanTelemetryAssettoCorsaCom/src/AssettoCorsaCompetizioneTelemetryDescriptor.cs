/*
 * Plugs Assetto Corsa Competizione into the telemetry system as a shared-memory game, using the
 * common AcSharedMemoryTelemetryProvider configured by one static options object. The descriptor
 * builds one process detector in its constructor and hands it to IsGameRunning and every provider
 * it creates, so they all share the same detector.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Telemetry.Shared;
using GaldaVan.Telemetry.Shared.SharedMemory;

namespace GaldaVan.Telemetry.AssettoCorsaCompetizione;

internal sealed class AssettoCorsaCompetizioneTelemetryDescriptor : ITelemetryProviderDescriptor
{
    /// <summary>
    /// Shared by all instances; both feature flags stay false for this game, and both process names
    /// go to the detector.
    /// </summary>
    private static readonly AcSharedMemoryProviderOptions Options = new()
    {
        GameId = "acc",
        DisplayName = "Assetto Corsa Competizione",
        ProcessNames = ["AC2-Win64-Shipping", "acc"],
        UsePacketIdForSession = false,
        SynthesizeLongitudinalG = false
    };

    private readonly ILogger<AcSharedMemoryTelemetryProvider> _logger;
    private readonly ISettingsStore _settings;
    private readonly GameProcessDetector _processDetector;

    public AssettoCorsaCompetizioneTelemetryDescriptor(ILoggerFactory loggerFactory, ISettingsStore settings)
    {
        _logger = loggerFactory.CreateLogger<AcSharedMemoryTelemetryProvider>();
        _settings = settings;
        _processDetector = GameProcessDetector.ForGame(
            Options.GameId,
            Options.DisplayName,
            Options.ProcessNames,
            settings,
            loggerFactory);
    }

    /// <summary>
    /// Same literal as Options.GameId; changing only one would make them disagree.
    /// </summary>
    public string GameId => "acc";

    public string DisplayNameKey => "telemetry.game.assettoCorsaCompetizione";

    public TelemetryTransport Transport => TelemetryTransport.SharedMemory;

    public bool NeedsUdpConfig => false;

    public bool IsGameRunning() => _processDetector.IsRunning();

    /// <summary>
    /// The settings argument is unused; the provider receives the injected settings store instead.
    /// </summary>
    public ITelemetryProvider Create(TelemetrySettings settings)
        => new AcSharedMemoryTelemetryProvider(_logger, _processDetector, _settings, Options);
}

public static class AssettoCorsaCompetizioneTelemetryRegistration
{
    /// <summary>
    /// Singleton registration means one descriptor, detector and logger for the container's
    /// lifetime.
    /// </summary>
    public static IServiceCollection AddAssettoCorsaCompetizioneTelemetry(this IServiceCollection services)
        => services.AddSingleton<ITelemetryProviderDescriptor, AssettoCorsaCompetizioneTelemetryDescriptor>();
}
