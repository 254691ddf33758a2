/*
 * Builds a telemetry provider from the given telemetry settings.
 */
using GaldaVan.Core.Settings;

namespace GaldaVan.Core.Telemetry;

public interface ITelemetryProviderFactory
{
    ITelemetryProvider Create(TelemetrySettings settings);
}
