using GaldaVan.Core.Settings;

namespace GaldaVan.Core.Telemetry;

/// <summary>
/// Describes one telemetry-integrated game: its identity, UI label, transport family, and
/// how to detect + construct a provider. See <see cref="ITelemetryProviderRegistry"/>.
/// </summary>
public interface ITelemetryProviderDescriptor
{
    string GameId { get; }
    /// <summary>
    /// Holds a key rather than text, unlike ITelemetryProvider.DisplayName.
    /// </summary>
    string DisplayNameKey { get; }
    TelemetryTransport Transport { get; }

    /// <summary>True when this transport can take per-game UDP port/enabled settings.</summary>
    bool NeedsUdpConfig { get; }
    /// <summary>
    /// Synchronous check, so callers can poll it without awaiting.
    /// </summary>
    bool IsGameRunning();
    ITelemetryProvider Create(TelemetrySettings settings);
}
