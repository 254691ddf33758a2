/*
 * Provides dependency-injection extension methods that register each game's descriptor as a
 * singleton ITelemetryProviderDescriptor. The two are separate, so a host can call one or both.
 */
using Microsoft.Extensions.DependencyInjection;
using GaldaVan.Core.Telemetry;

namespace GaldaVan.Telemetry.DirtRally;

public static class DirtRallyTelemetryRegistration
{
    public static IServiceCollection AddDirtRallyTelemetry(this IServiceCollection services) =>
        services.AddSingleton<ITelemetryProviderDescriptor, DirtRallyTelemetryDescriptor>();

    public static IServiceCollection AddDirt4Telemetry(this IServiceCollection services) =>
        services.AddSingleton<ITelemetryProviderDescriptor, Dirt4TelemetryDescriptor>();
}
