/*
 * Registers the WRC descriptor as a singleton ITelemetryProviderDescriptor and returns the
 * collection so registrations can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using GaldaVan.Core.Telemetry;

namespace GaldaVan.Telemetry.Wrc;

public static class WrcTelemetryRegistration
{
    public static IServiceCollection AddWrcTelemetry(
        this IServiceCollection services)
    {
        services.AddSingleton<ITelemetryProviderDescriptor, WrcTelemetryDescriptor>();
        return services;
    }
}
