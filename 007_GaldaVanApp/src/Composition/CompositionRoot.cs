/*
 * Registers the whole application with the dependency-injection container: logging, settings and
 * preset storage, device discovery, firmware, every game telemetry provider, the effects pipeline,
 * the feedback runtime, updates and the page view-models. Almost everything is a singleton, so one
 * instance of each runtime service is shared by every consumer, while page view-models are
 * transient. Several registrations pass lambdas instead of values, so settings, the active preset
 * and app state are read when the lambda runs rather than once at startup. The file also holds the
 * factory that turns the current device settings into a serial shakebelt device whenever a
 * connection is made.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using GaldaVan.Application.Devices;
using GaldaVan.Application.Effects;
using GaldaVan.Application.Orchestration;
using GaldaVan.Application.Services;
using GaldaVan.Application.State;
using GaldaVan.App.Services;
using GaldaVan.App.ViewModels;
using GaldaVan.App.ViewModels.Pages;
using GaldaVan.Core.Devices;
using GaldaVan.Core.Devices.Firmware;
using GaldaVan.Core.Effects;
using GaldaVan.Core.Games;
using GaldaVan.Core.Presets;
using GaldaVan.Core.Diagnostics;
using GaldaVan.Core.Hosting;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Core.Updates;
using GaldaVan.Devices.Serial;
using GaldaVan.Devices.Firmware;
using GaldaVan.Infrastructure.Devices;
using GaldaVan.Infrastructure.Diagnostics;
using GaldaVan.Infrastructure.Games;
using GaldaVan.Infrastructure.Localization;
using GaldaVan.Infrastructure.Paths;
using GaldaVan.Infrastructure.Presets;
using GaldaVan.Infrastructure.Settings;
using GaldaVan.Infrastructure.Startup;
using GaldaVan.Infrastructure.Telemetry;
using GaldaVan.Infrastructure.Updates;
using GaldaVan.Telemetry.AssettoCorsa;
using GaldaVan.Telemetry.AssettoCorsaCompetizione;
using GaldaVan.Telemetry.AssettoCorsaEvo;
using GaldaVan.Telemetry.AssettoCorsaRally;
using GaldaVan.Telemetry.DirtRally;
using GaldaVan.Telemetry.F1;
using GaldaVan.Telemetry.Fake;
using GaldaVan.Telemetry.Forza;
using GaldaVan.Telemetry.IRacing;
using GaldaVan.Telemetry.Madness;
using GaldaVan.Telemetry.RaceRoom;
using GaldaVan.Telemetry.RFactor2;
using GaldaVan.Telemetry.RichardBurnsRally;
using GaldaVan.Telemetry.Wrc;

namespace GaldaVan.App.Composition;

/// <summary>
/// Single composition root: infrastructure, runtime services and UI view-models.
/// Runtime services stay alive while the Avalonia window is open/closed to tray.
/// </summary>
internal static class CompositionRoot
{
    public static void Register(IServiceCollection services, AppPaths paths)
    {
        // dispose: false leaves the static Serilog logger open when the container disposes its
        // logging provider, so its lifetime stays with whoever configured it.
        services.AddLogging(b => b.AddSerilog(dispose: false));

        services.AddSingleton(paths);
        // Presets, localization, the game catalog and firmware all come from embedded resources of
        // this assembly, each under its own resource-name prefix.
        services.AddSingleton<IPresetSource>(_ => new EmbeddedPresetSource(
            Assembly.GetExecutingAssembly(),
            "GaldaVan.App.Resources.Presets"));
        services.AddSingleton<ILocalizationSource>(_ => new EmbeddedLocalizationSource(
            Assembly.GetExecutingAssembly(),
            "GaldaVan.App.Resources.Localization"));
        services.AddSingleton<ISettingsStore, JsonSettingsStore>();
        services.AddSingleton<IPresetRepository, JsonPresetRepository>();
        services.AddSingleton<ILocalizationService, JsonLocalizationService>();
        services.AddSingleton<IActivePresetService, ActivePresetService>();
        services.AddSingleton<INavigationService, NavigationService>();
        // The UI refresh rate is read from settings only once, when this singleton is first
        // resolved. A later settings change does not reach this constructor argument.
        services.AddSingleton<IAppStateService>(sp => new AppStateService(
            sp.GetRequiredService<ISettingsStore>().Current.Telemetry.UiRefreshHz));
        // The state and preset arguments are lambdas, so each call fetches the current value from
        // the live singletons instead of a snapshot taken at construction.
        services.AddSingleton<IDiagnosticsService>(sp => new DiagnosticsService(
            sp.GetRequiredService<AppPaths>(),
            sp.GetRequiredService<ISettingsStore>(),
            () => sp.GetRequiredService<IAppStateService>().Current,
            () => sp.GetRequiredService<IActivePresetService>().Current,
            sp.GetRequiredService<ILogger<DiagnosticsService>>()));
        services.AddSingleton<IUpdateService, VelopackUpdateService>();
        services.AddSingleton<IStartupService>(sp =>
        {
            // On non-Windows systems a no-op service is returned, so callers can use
            // IStartupService without checking the platform.
            if (!OperatingSystem.IsWindows())
                return new NoopStartupService();

            // Windows startup entries point at the real exe. When launched as dotnet app.dll,
            // Environment.ProcessPath would be dotnet.exe instead, so fall back to the assembly path.
            var startupExePath = Environment.ProcessPath ?? Assembly.GetExecutingAssembly().Location;
            return new WindowsStartupService(sp.GetRequiredService<ILogger<WindowsStartupService>>(), startupExePath);
        });
        services.AddSingleton<ITrayService>(sp => OperatingSystem.IsWindows()
            ? new TrayService(
                    sp.GetRequiredService<ILocalizationService>(),
                    "avares://GaldaVan/Assets/Logo/favicon-256.png")
            : new NoopTrayService());
        services.AddSingleton<IShakebeltDeviceFactory, ShakebeltDeviceFactory>();
        // On Windows, ports are listed through WMI. Other platforms use the basic enumerator.
        services.AddSingleton<ISerialPortEnumerator>(sp => OperatingSystem.IsWindows()
            ? new WindowsWmiSerialPortEnumerator(sp.GetRequiredService<ILogger<WindowsWmiSerialPortEnumerator>>())
            : new BasicSerialPortEnumerator());
        services.AddSingleton(sp => new SerialDeviceProber(
            sp.GetRequiredService<ILogger<SerialDeviceProber>>()));
        services.AddSingleton<IGaldaVanDeviceDiscovery, GaldaVanDeviceDiscoveryService>();
        services.AddSingleton<SerialPortAutoResolver>();
        services.AddFirmwareServices(
            typeof(CompositionRoot).Assembly,
            "GaldaVan.App.Resources.Firmware");

        // Each extension adds its game's telemetry registrations. The registry below picks up
        // every ITelemetryProviderDescriptor that ends up in the container.
        services.AddAssettoCorsaTelemetry();
        services.AddAssettoCorsaCompetizioneTelemetry();
        services.AddAssettoCorsaRallyTelemetry();
        services.AddAssettoCorsaEvoTelemetry();
        services.AddIRacingTelemetry();
        services.AddAutomobilista2Telemetry();
        services.AddProjectCars2Telemetry();
        services.AddRaceRoomTelemetry();
        services.AddRFactor2Telemetry();
        services.AddLeMansUltimateTelemetry();
        services.AddF1Telemetry();
        services.AddDirtRallyTelemetry();
        services.AddDirt4Telemetry();
        services.AddWrcTelemetry();
        services.AddRichardBurnsRallyTelemetry();
        services.AddForzaTelemetry();
        services.AddFakeTelemetry();

        // The registry is registered once as its concrete type. The three interface registrations
        // below forward to that one instance, whereas mapping each interface straight to the type
        // would build three separate registries.
        services.AddSingleton(sp => new TelemetryProviderRegistry(
            sp.GetServices<ITelemetryProviderDescriptor>(),
            sp.GetRequiredService<ILogger<TelemetryProviderRegistry>>(),
            sp.GetRequiredService<ISettingsStore>()));
        services.AddSingleton<ITelemetryProviderRegistry>(sp => sp.GetRequiredService<TelemetryProviderRegistry>());
        services.AddSingleton<ITelemetryProviderFactory>(sp => sp.GetRequiredService<TelemetryProviderRegistry>());
        services.AddSingleton<IGameStatusProviderFactory>(sp => sp.GetRequiredService<TelemetryProviderRegistry>());
        services.AddSingleton<GameStatusMonitor>();

        services.AddSingleton<IGameCatalogSource>(_ => new EmbeddedGameCatalogSource(
            Assembly.GetExecutingAssembly(),
            "GaldaVan.App.Resources.Games",
            "catalog"));
        services.AddSingleton<IGameCatalog, JsonGameCatalog>();

        services.AddSingleton<IEffectProcessor, GearChangeKickEffect>();
        services.AddSingleton<IEffectProcessor, BrakeMotorEffect>();
        // The engine receives every IEffectProcessor in registration order, here the gear-change
        // kick and then the brake motor effect. The active preset is read through a lambda on each
        // use.
        services.AddSingleton<IEffectsEngine>(sp => new EffectsEngine(
            sp.GetServices<IEffectProcessor>(),
            () => sp.GetRequiredService<IActivePresetService>().Current));

        // Both factories read settings.Current each time they are invoked, so a reconnect picks up
        // changed telemetry or device settings without rebuilding the container.
        services.AddSingleton<FeedbackRuntimeService>(sp =>
        {
            var settings = sp.GetRequiredService<ISettingsStore>();
            var deviceFactory = sp.GetRequiredService<IShakebeltDeviceFactory>();
            var providerFactory = sp.GetRequiredService<ITelemetryProviderFactory>();

            return new FeedbackRuntimeService(
                sp.GetRequiredService<IEffectsEngine>(),
                telemetryFactory: () => providerFactory.Create(settings.Current.Telemetry),
                deviceFactory: () => deviceFactory.Create(settings.Current.Device),
                sp.GetRequiredService<IAppStateService>(),
                sp.GetRequiredService<IActivePresetService>(),
                settings,
                sp.GetRequiredService<ILogger<FeedbackRuntimeService>>(),
                sp.GetRequiredService<IFlashInProgressGate>(),
                firmwareCriticalUpdatePending: () => sp.GetRequiredService<IFirmwareUpdateService>().CriticalUpdatePending);
        });
        services.AddSingleton<IFirmwareUpdateService, FirmwareUpdateService>();
        services.AddSingleton<AutoUpdateCoordinator>();
        // IUpdateInstaller forwards to the single AutoUpdateCoordinator instance rather than
        // creating a second one.
        services.AddSingleton<IUpdateInstaller>(sp => sp.GetRequiredService<AutoUpdateCoordinator>());

        // Transient view-models produce a new instance on every resolution. The executable picker
        // below is the one singleton in this group.
        services.AddTransient<HomeViewModel>();
        services.AddTransient<GamesViewModel>();
        services.AddTransient<DeviceViewModel>();
        services.AddTransient<FirmwareViewModel>();
        services.AddTransient<EffectsViewModel>();
        services.AddTransient<PresetsViewModel>();
        services.AddTransient<GameSettingsViewModel>();
        services.AddSingleton<IExecutablePicker, StorageExecutablePicker>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<DiagnosticsViewModel>();
        services.AddTransient<MainWindowViewModel>();
    }
}

/// <summary>
/// Builds an <see cref="IShakebeltDevice"/> from <see cref="DeviceSettings"/> so connect does not rebuild the
/// composition root.
/// </summary>
internal sealed class ShakebeltDeviceFactory : IShakebeltDeviceFactory
{
    /// <summary>
    /// The logger is handed to every device this factory creates. The preset service is read on
    /// each Create call.
    /// </summary>
    readonly ILogger<Devices.Serial.SerialShakebeltDevice> _serialLogger;
    readonly IActivePresetService _activePreset;

    public ShakebeltDeviceFactory(
        ILogger<Devices.Serial.SerialShakebeltDevice> serialLogger,
        IActivePresetService activePreset)
    {
        _serialLogger = serialLogger;
        _activePreset = activePreset;
    }

    /// <summary>
    /// Builds a new device on every call from the given settings and the preset active at that
    /// moment. It never fails on a missing port: with no port configured, it logs what is available
    /// and still returns a device bound to an empty port name.
    /// </summary>
    public IShakebeltDevice Create(DeviceSettings settings)
    {
        var serial = settings.Serial;
        // A null or whitespace-only port name becomes an empty string, and that is the value the
        // port adapter receives.
        var configuredPort = serial.PortName?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(configuredPort))
        {
            var available = Devices.Serial.SerialPortDiscovery.GetAvailablePorts();
            _serialLogger.LogInformation(
                "No GaldaVan serial port resolved; staying disconnected until one is identified (available: {Ports})",
                available.Count == 0 ? "<none>" : string.Join(", ", available));
        }

        // A null preset gives 0. Any value that is not positive falls back to 1500 ms below: for
        // example a preset timeout of 0 yields 1500, while 2000 yields 2000.
        var deviceTimeoutMs = _activePreset.Current?.Safety.DeviceTimeoutMs ?? 0;
        var port = new Devices.Serial.SerialPortAdapter(configuredPort, serial.BaudRate);
        var device = deviceTimeoutMs > 0
            ? new Devices.Serial.SerialShakebeltDevice(_serialLogger, port, serial.RebootDelayMs, deviceTimeoutMs)
            : new Devices.Serial.SerialShakebeltDevice(_serialLogger, port, serial.RebootDelayMs, 1500);

        return device;
    }
}
