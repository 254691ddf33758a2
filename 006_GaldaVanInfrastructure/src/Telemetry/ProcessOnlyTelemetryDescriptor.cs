using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;

namespace GaldaVan.Infrastructure.Telemetry;

/// <summary>
/// Wraps an existing <see cref="ITelemetryProviderDescriptor"/> so that it is used for
/// process detection (<see cref="IsGameRunning"/>) while the provider it creates is a
/// <see cref="ProcessOnlyTelemetryProvider"/> for the same game.
/// </summary>
internal sealed class ProcessOnlyTelemetryDescriptor : ITelemetryProviderDescriptor
{
    private readonly ITelemetryProviderDescriptor _inner;
    private readonly int _pollIntervalMs;

    public ProcessOnlyTelemetryDescriptor(ITelemetryProviderDescriptor inner, int pollIntervalMs = 250)
    {
        _inner = inner;
        _pollIntervalMs = Math.Max(1, pollIntervalMs);
    }

    public string GameId => _inner.GameId;

    public string DisplayNameKey => _inner.DisplayNameKey;

    public TelemetryTransport Transport => _inner.Transport;

    public bool NeedsUdpConfig => _inner.NeedsUdpConfig;

    /// <summary>
    /// Detection is passed straight through, so auto-detection picks this game exactly when the
    /// inner descriptor would.
    /// </summary>
    public bool IsGameRunning() => _inner.IsGameRunning();

    public ITelemetryProvider Create(TelemetrySettings settings)
    {
        // Build a one-shot inner provider only to read its DisplayName; dispose it
        // before attaching the wrapper.
        var probe = _inner.Create(settings);
        var displayName = probe.DisplayName;
        (probe as IDisposable)?.Dispose();

        // The wrapper is built from the inner descriptor and keeps no reference to the disposed
        // probe.
        return new ProcessOnlyTelemetryProvider(_inner, displayName, _pollIntervalMs);
    }
}
