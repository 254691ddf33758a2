/*
 * Registers an Assetto Corsa telemetry source with dependency injection and creates providers that
 * read its shared memory. At construction the descriptor builds one logger and one process
 * detector, and every provider that Create returns receives both, along with the static options,
 * so all providers share that detector. IsGameRunning asks the same detector.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Telemetry.Shared;
using GaldaVan.Telemetry.Shared.SharedMemory;

namespace GaldaVan.Telemetry.AssettoCorsa;

internal sealed class AssettoCorsaTelemetryDescriptor : ITelemetryProviderDescriptor
{
    /// <summary>
    /// One options object, built once, feeds both the detector setup and every provider.
    /// </summary>
    private static readonly AcSharedMemoryProviderOptions Options = new()
    {
        GameId = "assetto-corsa",
        DisplayName = "Assetto Corsa",
        ProcessNames = new[] { "acs", "AssettoCorsa" },
        UsePacketIdForSession = false,
        SynthesizeLongitudinalG = false
    };

    private readonly ILogger<AcSharedMemoryTelemetryProvider> _logger;
    private readonly ISettingsStore _settings;
    private readonly GameProcessDetector _processDetector;

    public AssettoCorsaTelemetryDescriptor(ILoggerFactory loggerFactory, ISettingsStore settings)
    {
        // The logger is typed for the provider class because providers receive this logger rather
        // than creating their own.
        _logger = loggerFactory.CreateLogger<AcSharedMemoryTelemetryProvider>();
        _settings = settings;
        _processDetector = GameProcessDetector.ForGame(
            Options.GameId, Options.DisplayName, Options.ProcessNames, settings, loggerFactory);
    }

    public string GameId => "assetto-corsa";
    public string DisplayNameKey => "telemetry.game.assettoCorsa";
    public TelemetryTransport Transport => TelemetryTransport.SharedMemory;
    public bool NeedsUdpConfig => false;

    public bool IsGameRunning() => _processDetector.IsRunning();

    public ITelemetryProvider Create(TelemetrySettings settings)
        => new AcSharedMemoryTelemetryProvider(_logger, _processDetector, _settings, Options);
}

public static class AssettoCorsaTelemetryRegistration
{
    /// <summary>
    /// Singleton registration means the constructor, and so the detector, runs once per container.
    /// </summary>
    public static IServiceCollection AddAssettoCorsaTelemetry(this IServiceCollection services) =>
        services.AddSingleton<ITelemetryProviderDescriptor, AssettoCorsaTelemetryDescriptor>();
}
