/*
 * Registers the Forza descriptor as a singleton, so its process detector lasts for the container's
 * lifetime.
 */
using Microsoft.Extensions.DependencyInjection;
using GaldaVan.Core.Telemetry;

namespace GaldaVan.Telemetry.Forza;

public static class ForzaTelemetryRegistration
{
    public static IServiceCollection AddForzaTelemetry(this IServiceCollection services)
    {
        return services.AddSingleton<ITelemetryProviderDescriptor, ForzaTelemetryDescriptor>();
    }
}
