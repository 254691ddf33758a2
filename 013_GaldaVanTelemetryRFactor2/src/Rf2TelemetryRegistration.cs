/*
 * Registers the rF2-plugin games as telemetry descriptors. rFactor 2 and Le Mans Ultimate use the
 * same descriptor class and differ only in the id, localization key, display name and process
 * names that each factory passes in. Each descriptor builds one process detector up front. It
 * shares that detector, its logger and the settings store with IsGameRunning and with every
 * Rf2TelemetryProvider that Create returns.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Telemetry.Shared;

namespace GaldaVan.Telemetry.RFactor2;

/// <summary>
/// One entry per game reading the rF2 Shared Memory Map Plugin's maps (rFactor 2 and Le Mans
/// Ultimate share the layout). <see cref="IsGameRunning"/> delegates to the game's process detector.
/// </summary>
internal sealed class Rf2TelemetryDescriptor : ITelemetryProviderDescriptor
{
    private readonly ILogger<Rf2TelemetryProvider> _logger;
    private readonly ISettingsStore _settings;
    private readonly GameProcessDetector _processDetector;
    /// <summary>
    /// The readable name is used by the detector and the provider, while the descriptor itself
    /// exposes only the key.
    /// </summary>
    private readonly string _displayName;

    public Rf2TelemetryDescriptor(
        ILoggerFactory loggerFactory,
        ISettingsStore settings,
        string gameId,
        string displayNameKey,
        string displayName,
        string[] processNames)
    {
        _logger = loggerFactory.CreateLogger<Rf2TelemetryProvider>();
        _settings = settings;
        _displayName = displayName;
        GameId = gameId;
        DisplayNameKey = displayNameKey;
        _processDetector = GameProcessDetector.ForGame(gameId, displayName, processNames, settings, loggerFactory);
    }

    public string GameId { get; }
    public string DisplayNameKey { get; }
    public TelemetryTransport Transport => TelemetryTransport.SharedMemory;
    public bool NeedsUdpConfig => false;
    public bool IsGameRunning() => _processDetector.IsRunning();

    public ITelemetryProvider Create(TelemetrySettings settings) =>
        new Rf2TelemetryProvider(_logger, _processDetector, _settings, GameId, _displayName);
}

public static class Rf2TelemetryRegistration
{
    /// <summary>
    /// A factory is needed because the constructor takes plain strings that the container cannot
    /// supply. Each call adds a separate ITelemetryProviderDescriptor registration rather than
    /// replacing the other game's.
    /// </summary>
    public static IServiceCollection AddRFactor2Telemetry(this IServiceCollection services) =>
        services.AddSingleton<ITelemetryProviderDescriptor>(sp => new Rf2TelemetryDescriptor(
            sp.GetRequiredService<ILoggerFactory>(),
            sp.GetRequiredService<ISettingsStore>(),
            GameIds.RFactor2,
            "telemetry.game.rFactor2",
            "rFactor 2",
            ["rFactor2"]));

    /// <summary>
    /// The process name is passed exactly as written, spaces included.
    /// </summary>
    public static IServiceCollection AddLeMansUltimateTelemetry(this IServiceCollection services) =>
        services.AddSingleton<ITelemetryProviderDescriptor>(sp => new Rf2TelemetryDescriptor(
            sp.GetRequiredService<ILoggerFactory>(),
            sp.GetRequiredService<ISettingsStore>(),
            GameIds.LeMansUltimate,
            "telemetry.game.leMansUltimate",
            "Le Mans Ultimate",
            ["Le Mans Ultimate"]));
}
