/*
 * Registers the iRacing descriptor as a singleton, so one process detector serves every provider
 * it creates.
 */
using Microsoft.Extensions.DependencyInjection;
using GaldaVan.Core.Telemetry;

namespace GaldaVan.Telemetry.IRacing;

public static class IRacingTelemetryRegistration
{
    public static IServiceCollection AddIRacingTelemetry(this IServiceCollection services)
    {
        return services.AddSingleton<ITelemetryProviderDescriptor, IRacingTelemetryDescriptor>();
    }
}
