namespace GaldaVan.Telemetry.Shared.SharedMemory;

/// <summary>
/// Per-game settings of <see cref="AcSharedMemoryTelemetryProvider"/>: identity, process names
/// and how session state and longitudinal G are derived from the AC shared-memory pages.
/// </summary>
public sealed class AcSharedMemoryProviderOptions
{
    public string GameId { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    /// <summary>Process names without ".exe".</summary>
    public IReadOnlyList<string> ProcessNames { get; init; } = [];

    /// <summary>Counts every advancing physics packet as an active session instead of reading the graphics status.</summary>
    public bool UsePacketIdForSession { get; init; }

    /// <summary>Derives longitudinal G from speed changes instead of reading an accG axis.</summary>
    public bool SynthesizeLongitudinalG { get; init; }

    /// <summary>Prefix of the map names; the reader appends "physics" and "graphics".</summary>
    public string MapPrefix { get; init; } = "Local\\acpmf_";
}
