/*
 * Shared helpers for the telemetry tests. They provide a settings store kept only in memory, a
 * process detector for a test game and a free loopback UDP port. A first-frame reader stops the
 * provider in every case.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Telemetry.Shared;
using Microsoft.Extensions.Logging.Abstractions;

namespace GaldaVan.Tests.Telemetry;

/// <summary>In-memory settings store for the telemetry tests.</summary>
internal sealed class MemorySettingsStore : ISettingsStore
{
    public AppSettings Current { get; set; } = AppSettings.CreateDefault();

    /// <summary>
    /// Handlers are accepted and dropped, so this store never raises the event.
    /// </summary>
    public event EventHandler<AppSettings>? SettingsChanged { add { } remove { } }

    public Task<AppSettings> LoadAsync(CancellationToken cancellationToken) => Task.FromResult(Current);

    public Task SaveAsync(AppSettings settings, CancellationToken cancellationToken)
    {
        Current = settings;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The delegate receives the current instance itself, and its result is stored as is, with no
    /// copy and no normalising.
    /// </summary>
    public Task UpdateAsync(Func<AppSettings, AppSettings> mutate, CancellationToken cancellationToken = default)
    {
        Current = mutate(Current);
        return Task.CompletedTask;
    }
}

internal static class TelemetryTestSupport
{
    /// <summary>A process name that is surely running: this test host's own.</summary>
    public static string OwnProcessName { get; } = Process.GetCurrentProcess().ProcessName;

    /// <summary>
    /// The id test-game ties this detector to GameExecutables entries with the same GameId.
    /// </summary>
    public static GameProcessDetector Detector(MemorySettingsStore settings, params string[] names) =>
        GameProcessDetector.ForGame("test-game", "Test Game", names, settings, NullLoggerFactory.Instance);

    public static int FreeUdpPort()
    {
        // Binding to port 0 lets the system choose a free port; the probe is disposed on return,
        // which releases the port for the test.
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>Starts the provider and returns its first frame (5 s guard).</summary>
    public static async Task<TelemetryFrame> FirstFrameAsync(ITelemetryProvider provider, Action? afterStart = null)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await provider.StartAsync(cts.Token);
        try
        {
            // afterStart runs once the provider has started and before the first frame is awaited.
            afterStart?.Invoke();
            await foreach (var frame in provider.ReadFramesAsync(cts.Token))
            {
                return frame;
            }

            throw new InvalidOperationException("no frame");
        }
        finally
        {
            await provider.StopAsync(CancellationToken.None);
        }
    }
}
