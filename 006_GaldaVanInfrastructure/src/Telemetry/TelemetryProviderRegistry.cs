using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using Microsoft.Extensions.Logging;

namespace GaldaVan.Infrastructure.Telemetry;

/// <summary>
/// Holds every registered game descriptor, in registration order, and builds providers from them.
/// Providers for "auto" and for the runtime go through <see cref="AutoDetectingTelemetryProvider"/>,
/// which binds the forced game when the settings name one and the first running game otherwise.
/// </summary>
public sealed class TelemetryProviderRegistry :
    ITelemetryProviderRegistry, ITelemetryProviderFactory, IGameStatusProviderFactory
{
    private readonly IReadOnlyList<ITelemetryProviderDescriptor> _descriptors;
    private readonly IReadOnlyList<ITelemetryProviderDescriptor> _statusDescriptors;
    private readonly ILogger<TelemetryProviderRegistry> _logger;
    private readonly ISettingsStore _settings;

    public TelemetryProviderRegistry(
        IEnumerable<ITelemetryProviderDescriptor> descriptors,
        ILogger<TelemetryProviderRegistry> logger,
        ISettingsStore settings)
    {
        _descriptors = descriptors.ToList();
        _statusDescriptors = _descriptors.Select(d => new ProcessOnlyTelemetryDescriptor(d)).ToList();
        _logger = logger;
        _settings = settings;
    }

    public IReadOnlyList<ITelemetryProviderDescriptor> Descriptors => _descriptors;

    public ITelemetryProviderDescriptor? Find(string gameId) =>
        _descriptors.FirstOrDefault(d => string.Equals(d.GameId, gameId, StringComparison.OrdinalIgnoreCase));

    /// <summary>A descriptor whose detection throws counts as not running.</summary>
    public bool IsAnyGameRunning() => _descriptors.Any(d =>
    {
        try
        {
            return d.IsGameRunning();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Process detection failed for {Game}", d.GameId);
            return false;
        }
    });

    /// <summary>
    /// "auto" gives the auto-detecting provider; any other id that of its game.
    /// </summary>
    /// <exception cref="ArgumentException">No descriptor has the id.</exception>
    public ITelemetryProvider Create(string gameId, TelemetrySettings settings)
    {
        if (string.Equals(gameId, AutoDetectingTelemetryProvider.AutoGameId, StringComparison.OrdinalIgnoreCase))
            return CreateAutoDetecting(_descriptors, settings);

        var descriptor = Find(gameId) ?? throw new ArgumentException($"No telemetry provider for game '{gameId}'.", nameof(gameId));
        return descriptor.Create(settings);
    }

    /// <summary>The runtime's provider: the forced game, or whichever game runs.</summary>
    public ITelemetryProvider Create(TelemetrySettings settings) => CreateAutoDetecting(_descriptors, settings);

    /// <summary>
    /// The same choice as <see cref="Create(TelemetrySettings)"/>, but every game's provider only
    /// reports whether its process runs.
    /// </summary>
    public ITelemetryProvider CreateStatusOnly(TelemetrySettings settings) => CreateAutoDetecting(_statusDescriptors, settings);

    /// <summary>
    /// The given settings are used until the store holds others; from then on the provider follows
    /// the store, so a game chosen in Settings takes effect without a restart.
    /// </summary>
    private AutoDetectingTelemetryProvider CreateAutoDetecting(
        IReadOnlyList<ITelemetryProviderDescriptor> candidates, TelemetrySettings settings)
    {
        var store = _settings;
        var initial = store.Current;
        return new AutoDetectingTelemetryProvider(
            candidates,
            () => ReferenceEquals(store.Current, initial) ? settings : store.Current.Telemetry,
            _logger);
    }
}
