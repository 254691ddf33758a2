/*
 * Adds singleton provider descriptors that share one descriptor class and differ only in game id,
 * display-name key, display name and the process names used to detect the game; each factory pulls
 * the logger factory and settings store from the container.
 */
using Microsoft.Extensions.DependencyInjection;
using GaldaVan.Core.Telemetry;

namespace GaldaVan.Telemetry.Madness;

/// <summary>
/// Registers the Project CARS 2 / Automobilista 2 provider descriptors (shared-memory only,
/// map $pcars2$). Each resolves once per <see cref="System.IServiceProvider"/>.
/// </summary>
public static class MadnessTelemetryRegistration
{
	/// <summary>
	/// Both methods register under the same service type, so calling both yields two descriptor
	/// entries rather than one replacing the other.
	/// </summary>
	public static IServiceCollection AddAutomobilista2Telemetry(this IServiceCollection services) =>
		services.AddSingleton<ITelemetryProviderDescriptor>(sp => new MadnessTelemetryDescriptor(
			sp.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>(),
			sp.GetRequiredService<Core.Settings.ISettingsStore>(),
			"automobilista-2",
			"telemetry.game.automobilista2",
			"Automobilista 2",
			new[] { "AMS2AVX", "AMS2" }));

	/// <summary>
	/// Mirrors the Automobilista 2 registration with Project CARS 2 values.
	/// </summary>
	public static IServiceCollection AddProjectCars2Telemetry(this IServiceCollection services) =>
		services.AddSingleton<ITelemetryProviderDescriptor>(sp => new MadnessTelemetryDescriptor(
			sp.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>(),
			sp.GetRequiredService<Core.Settings.ISettingsStore>(),
			"project-cars-2",
			"telemetry.game.projectCars2",
			"Project CARS 2",
			new[] { "pCARS2AVX", "pCARS2" }));
}
