/*
 * Describes Assetto Corsa Rally to the telemetry system as a shared-memory source that needs no
 * UDP setup. One static options record feeds both the process detector, built once in the
 * constructor, and every provider that Create returns, so IsGameRunning and all those providers
 * share that single detector.
 */
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Telemetry.Shared;
using GaldaVan.Telemetry.Shared.SharedMemory;

namespace GaldaVan.Telemetry.AssettoCorsaRally;

internal sealed class AssettoCorsaRallyTelemetryDescriptor : ITelemetryProviderDescriptor
{
    /// <summary>
    /// Static, so every descriptor instance and every provider it creates read the same game
    /// settings.
    /// </summary>
    private static readonly AcSharedMemoryProviderOptions Options = new()
    {
        GameId = "ac-rally",
        DisplayName = "Assetto Corsa Rally",
        ProcessNames = ["acr", "acr-Win64-Shipping"],
        UsePacketIdForSession = true,
        SynthesizeLongitudinalG = true
    };

    private readonly ILogger<AcSharedMemoryTelemetryProvider> _logger;
    private readonly ISettingsStore _settings;
    private readonly GameProcessDetector _processDetector;

    public AssettoCorsaRallyTelemetryDescriptor(ILoggerFactory loggerFactory, ISettingsStore settings)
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

    public string GameId => Options.GameId;

    public string DisplayNameKey => "telemetry.game.assettoCorsaRally";

    public TelemetryTransport Transport => TelemetryTransport.SharedMemory;

    public bool NeedsUdpConfig => false;

    public bool IsGameRunning() => _processDetector.IsRunning();

    public ITelemetryProvider Create(TelemetrySettings settings)
    {
        // Each call returns a new provider, reusing the one logger, detector and settings store
        // that this descriptor holds.
        return new AcSharedMemoryTelemetryProvider(_logger, _processDetector, _settings, Options);
    }
}
