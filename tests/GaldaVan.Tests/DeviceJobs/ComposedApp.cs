using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GaldaVan.App;
using GaldaVan.App.Composition;
using GaldaVan.Application.Orchestration;
using GaldaVan.Application.Services;
using GaldaVan.Application.State;
using GaldaVan.Core.Devices;
using GaldaVan.Core.Settings;
using GaldaVan.Devices.Serial;
using GaldaVan.Tests.Devices;
using GaldaVan.Tests.Infrastructure;

namespace GaldaVan.Tests.DeviceJobs;

/// <summary>
/// The program's container as <see cref="CompositionRoot"/> registers it over a temporary data
/// root, bootstrapped as Program does (settings with TEST0 saved as the port, command-line
/// overrides, active preset). Only the belt is replaced: the port list names TEST0, and the prober
/// and the device factory open in-memory ports answered by <see cref="Belt"/>. With realDevices
/// the program's own device factory (and so its serial port adapter) stays.
/// </summary>
internal sealed class ComposedApp : IAsyncDisposable
{
    private readonly TempRoot _root = new();
    private readonly ServiceProvider _services;

    private ComposedApp(bool realDevices)
    {
        var services = new ServiceCollection();
        CompositionRoot.Register(services, _root.Paths);
        services.AddSingleton<ISerialPortEnumerator>(new StaticPortEnumerator(("TEST0", null)));
        services.AddSingleton(sp => new SerialDeviceProber(
            sp.GetRequiredService<ILogger<SerialDeviceProber>>(), (name, _) => Open(name)));
        if (!realDevices)
            services.AddSingleton<IShakebeltDeviceFactory>(sp => new BeltFactory(this, sp.GetRequiredService<ILogger<SerialShakebeltDevice>>()));
        _services = services.BuildServiceProvider();
    }

    /// <summary>How the belt answers each written line; a test may silence or break it.</summary>
    public Func<string, IEnumerable<string>> Belt { get; set; } = InMemorySerialPort.Belt();

    /// <summary>Every port opened, in order.</summary>
    public ConcurrentQueue<InMemorySerialPort> Ports { get; } = new();

    /// <summary>Every line the belt received, port after port.</summary>
    public string[] Lines => Ports.SelectMany(p => p.Written).ToArray();

    public FeedbackRuntimeService Runtime => Get<FeedbackRuntimeService>();

    public IAppStateService State => Get<IAppStateService>();

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    public static async Task<ComposedApp> StartAsync(string[]? args = null, bool realDevices = false)
    {
        var app = new ComposedApp(realDevices);
        var settings = app.Get<ISettingsStore>();
        await settings.LoadAsync(CancellationToken.None);
        await settings.UpdateAsync(s =>
        {
            s.Device.Serial.PortName = "TEST0";
            return s;
        });
        Program.ApplyCliOverrides(args ?? [], settings.Current);
        await app.Get<IActivePresetService>().LoadAsync(CancellationToken.None);
        return app;
    }

    public static async Task Until(Func<bool> condition, int timeoutMs = 15000)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.ElapsedMilliseconds < timeoutMs, $"condition not reached in {timeoutMs} ms");
            await Task.Delay(5);
        }
    }

    private InMemorySerialPort Open(string name)
    {
        var port = new InMemorySerialPort(name, line => Belt(line));
        Ports.Enqueue(port);
        return port;
    }

    public async ValueTask DisposeAsync()
    {
        await Runtime.StopAsync(CancellationToken.None);
        await _services.DisposeAsync();
        _root.Dispose();
    }

    /// <summary>
    /// The real device over an in-memory port, with no reboot delay and a 1 s device timeout, so
    /// an unanswered line holds the frame loop past the presets' 500 ms telemetry timeout.
    /// </summary>
    private sealed class BeltFactory(ComposedApp app, ILogger<SerialShakebeltDevice> logger) : IShakebeltDeviceFactory
    {
        public IShakebeltDevice Create(DeviceSettings settings) =>
            new SerialShakebeltDevice(logger, app.Open(settings.Serial.PortName ?? string.Empty), 0, 1000);
    }
}
