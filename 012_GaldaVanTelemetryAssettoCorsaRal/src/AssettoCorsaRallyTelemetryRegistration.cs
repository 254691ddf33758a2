/*
 * Adds the Assetto Corsa Rally descriptor as a singleton ITelemetryProviderDescriptor, so the
 * container builds one instance and one process detector.
 */
using Microsoft.Extensions.DependencyInjection;
using GaldaVan.Core.Telemetry;

namespace GaldaVan.Telemetry.AssettoCorsaRally;

public static class AssettoCorsaRallyTelemetryRegistration
{
    public static IServiceCollection AddAssettoCorsaRallyTelemetry(this IServiceCollection services)
        => services.AddSingleton<ITelemetryProviderDescriptor, AssettoCorsaRallyTelemetryDescriptor>();
}
