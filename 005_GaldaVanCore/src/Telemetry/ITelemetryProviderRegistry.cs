/*
 * Registry of telemetry descriptors offering lookup by game id, a check for any running game, and
 * provider creation by id.
 */
using GaldaVan.Core.Settings;

namespace GaldaVan.Core.Telemetry;

public interface ITelemetryProviderRegistry
{
    IReadOnlyList<ITelemetryProviderDescriptor> Descriptors { get; }
    ITelemetryProviderDescriptor? Find(string gameId);
    bool IsAnyGameRunning();
    ITelemetryProvider Create(string gameId, TelemetrySettings settings);
}
