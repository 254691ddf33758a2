/*
 * Creates a status-only telemetry provider from the telemetry settings.
 */
using GaldaVan.Core.Settings;

namespace GaldaVan.Core.Telemetry;

public interface IGameStatusProviderFactory
{
    ITelemetryProvider CreateStatusOnly(TelemetrySettings settings);
}
