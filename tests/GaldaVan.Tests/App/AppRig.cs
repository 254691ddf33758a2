using System.Diagnostics;
using Avalonia;
using Avalonia.Headless;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using GaldaVan.App.Composition;
using GaldaVan.Application.Orchestration;
using GaldaVan.Application.Services;
using GaldaVan.Application.State;
using GaldaVan.Core.Devices;
using GaldaVan.Core.Presets;
using GaldaVan.Core.Settings;
using GaldaVan.Devices.Serial;
using GaldaVan.Infrastructure.Localization;
using GaldaVan.Infrastructure.Paths;
using GaldaVan.Tests.Devices;

namespace GaldaVan.Tests.App;

/// <summary>
/// The program's container as <see cref="CompositionRoot.Register"/> builds it, over a temporary
/// data root, loaded as Program's bootstrap loads it (the game forced to "fake" as
/// <c>--telemetry=fake</c> does); only the device factory is replaced, by a belt on an in-memory
/// port. Each test runs on the UI thread of one headless Avalonia session, as the view-models
/// post to it.
/// </summary>
internal sealed class AppRig : IAsyncDisposable
{
    private static readonly HeadlessUnitTestSession Session =
        HeadlessUnitTestSession.StartNew(typeof(AppRig), AvaloniaTestIsolationLevel.PerAssembly);

    private readonly ServiceProvider _services;

    private AppRig(string root)
    {
        Paths = new AppPaths(root);
        var services = new ServiceCollection();
        CompositionRoot.Register(services, Paths);
        services.AddSingleton<IShakebeltDeviceFactory>(new BeltFactory(Belt));
        _services = services.BuildServiceProvider();
    }

    /// <summary>The headless platform with a plain application, for the session.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Avalonia.Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public AppPaths Paths { get; }

    public InMemorySerialPort Belt { get; } = new("BELT0", InMemorySerialPort.Belt());

    public ISettingsStore Settings => Get<ISettingsStore>();

    public IPresetRepository Presets => Get<IPresetRepository>();

    public IActivePresetService ActivePreset => Get<IActivePresetService>();

    public IAppStateService State => Get<IAppStateService>();

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>Runs <paramref name="test"/> on the UI thread with a fresh rig.</summary>
    public static Task Run(Func<AppRig, Task> test) => Session.Dispatch(async () =>
    {
        var rig = new AppRig(Directory.CreateTempSubdirectory("galdavan-app-").FullName);
        try
        {
            await rig.BootstrapAsync();
            await test(rig);
        }
        finally
        {
            await rig.DisposeAsync();
        }
        return true;
    }, CancellationToken.None);

    /// <summary>Runs <paramref name="test"/> on the session's UI thread, without a container.</summary>
    public static Task OnUiThread(Func<Task> test) =>
        Session.Dispatch(async () => { await test(); return true; }, CancellationToken.None);

    /// <summary>Waits, letting the dispatcher run posted work and timers, until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, int timeoutMs = 15000)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > timeoutMs)
                throw new TimeoutException("Condition not met in time");
            await Task.Delay(10);
        }
    }

    private async Task BootstrapAsync()
    {
        var settings = Get<ISettingsStore>();
        await settings.LoadAsync(CancellationToken.None);
        settings.Current.Language = "en-US";
        settings.Current.Telemetry.PreferredGameId = "fake";
        settings.Current.Telemetry.AutoDetectGame = false;
        // No scan of this machine's serial ports when the Device page opens.
        settings.Current.Device.Serial.AutoDetectPort = false;
        await Get<ILocalizationService>().LoadAsync(settings.Current.Language, CancellationToken.None);
        await Get<IActivePresetService>().LoadAsync(CancellationToken.None);
    }

    public async ValueTask DisposeAsync()
    {
        await Get<FeedbackRuntimeService>().StopAsync(CancellationToken.None);
        await _services.DisposeAsync();
        Directory.Delete(Paths.RootDirectory, recursive: true);
    }

    /// <summary>A serial belt on the rig's in-memory port, with no reboot wait.</summary>
    private sealed class BeltFactory(InMemorySerialPort port) : IShakebeltDeviceFactory
    {
        public IShakebeltDevice Create(DeviceSettings settings) =>
            new SerialShakebeltDevice(NullLogger<SerialShakebeltDevice>.Instance, port, 0, 500);
    }
}
