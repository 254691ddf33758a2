/*
 * Runs the UDP games end to end as the application registers them. A registry is built from the
 * real service registrations on a free loopback port. A hand-built packet in each game's layout
 * goes out every 20 ms, and the tests check the frames from the registry's provider. One theory
 * forces each game by id. Another lets auto-detection bind the game whose located executable runs,
 * then expects the auto id once that process exits.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Infrastructure.Telemetry;
using GaldaVan.Telemetry.DirtRally;
using GaldaVan.Telemetry.F1;
using GaldaVan.Telemetry.Forza;
using GaldaVan.Telemetry.RichardBurnsRally;
using GaldaVan.Telemetry.Wrc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using static GaldaVan.Tests.Telemetry.TelemetryTestSupport;

namespace GaldaVan.Tests.Telemetry;

/// <summary>The UDP games as the program registers them: packet in on loopback, frame out of the runtime's provider.</summary>
public class UdpGameJobTests
{
    /// <summary>The UDP games' registrations, as CompositionRoot adds them, on a free loopback port.</summary>
    private static (TelemetryProviderRegistry Registry, MemorySettingsStore Settings, int Port) Registry()
    {
        var settings = new MemorySettingsStore();
        var port = FreeUdpPort();
        // Each test gets its own port, set in the shared settings the providers are built with.
        settings.Current.Telemetry.Network.UdpPort = port;
        var services = new ServiceCollection()
            .AddLogging()
            .AddSingleton<ISettingsStore>(settings)
            .AddF1Telemetry()
            .AddDirtRallyTelemetry()
            .AddDirt4Telemetry()
            .AddWrcTelemetry()
            .AddRichardBurnsRallyTelemetry()
            .AddForzaTelemetry()
            .BuildServiceProvider();
        var registry = new TelemetryProviderRegistry(
            services.GetServices<ITelemetryProviderDescriptor>(), NullLogger<TelemetryProviderRegistry>.Instance, settings);
        return (registry, settings, port);
    }

    /// <summary>A packet of the game's layout: 25 m/s (90 km/h), brake 0.5, third gear.</summary>
    private static byte[] Packet(string gameId)
    {
        static void F(byte[] p, int at, float v) => BinaryPrimitives.WriteSingleLittleEndian(p.AsSpan(at), v);
        byte[] p;
        switch (gameId)
        {
            case GameIds.Wrc:
                p = new byte[32];
                F(p, 8, 25f); F(p, 16, 0.5f);
                p[20] = 3; p[22] = 9;
                break;
            case GameIds.RichardBurnsRally:
                p = new byte[664];
                F(p, 32, 0.5f); F(p, 60, 90f);
                BinaryPrimitives.WriteInt32LittleEndian(p.AsSpan(44), 4);
                break;
            case GameIds.Forza:
                p = new byte[331];
                BinaryPrimitives.WriteInt32LittleEndian(p, 1);
                F(p, 244, 25f);
                p[304] = 128; p[307] = 3;
                break;
            // The three legacy layouts share one packet shape, so one buffer serves all three
            // games.
            default: // Codemasters legacy: DiRT Rally, DiRT 4, F1
                p = new byte[264];
                F(p, 28, 25f); F(p, 124, 0.5f); F(p, 132, 3f);
                break;
        }

        return p;
    }

    /// <summary>
    /// Reads the provider while the packet goes to the port every 20 ms, until <paramref name="done"/>
    /// accepts a frame (10 s guard).
    /// </summary>
    private static async Task ReadAsync(ITelemetryProvider provider, int port, byte[] packet, Func<TelemetryFrame, bool> done)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var sender = new UdpClient();
        // The pump starts before the provider, and sending every 20 ms covers packets lost before
        // the socket was bound.
        var pump = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                sender.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, port));
                // The delay ignores the token so the loop ends through its own check instead of
                // throwing once cts is cancelled.
                await Task.Delay(20, CancellationToken.None);
            }
        });
        await provider.StartAsync(cts.Token);
        try
        {
            await foreach (var frame in provider.ReadFramesAsync(cts.Token))
            {
                if (done(frame))
                    return;
            }
        }
        finally
        {
            // Cancelling stops the pump, and awaiting it before returning keeps the sender from
            // being disposed while still sending.
            cts.Cancel();
            await pump;
            await provider.StopAsync(CancellationToken.None);
        }
    }

    [Theory]
    [InlineData(GameIds.DirtRally)]
    [InlineData(GameIds.Dirt4)]
    [InlineData(GameIds.F1)]
    [InlineData(GameIds.Wrc)]
    [InlineData(GameIds.RichardBurnsRally)]
    [InlineData(GameIds.Forza)]
    public async Task ForcedGame_ReadsItsPacketsOnTheConfiguredPort(string gameId)
    {
        var (registry, settings, port) = Registry();
        settings.Current.Telemetry.AutoDetectGame = false;
        settings.Current.Telemetry.PreferredGameId = gameId;

        TelemetryFrame? data = null;
        // Frames with zero speed, such as waiting frames before the first packet, are passed over;
        // the assignment keeps the last frame seen for the assertions.
        await ReadAsync(registry.Create(settings.Current.Telemetry), port, Packet(gameId), f => (data = f).SpeedKmh > 0);

        Assert.NotNull(data);
        // Speed and brake are rounded to one decimal because the layouts encode them differently;
        // 25 m/s must come out as 90 km/h.
        Assert.Equal((gameId, TelemetryWaitReason.None, true, 90.0, 0.5, 3),
            (data.GameId, data.WaitReason, data.IsSessionActive, Math.Round(data.SpeedKmh, 1), Math.Round(data.Brake, 1), data.Gear));
    }

    [Fact]
    public async Task AutoDetect_BindsTheGameWhoseProcessRuns_AndWaitsAgainWhenItEnds()
    {
        var (registry, settings, port) = Registry();
        // The user "located" EA WRC's executable; a copy of sleep runs under that name.
        var name = "gv" + Guid.NewGuid().ToString("N")[..10];
        // A unique name ensures only the copied process matches; the path's file name without .exe
        // is what the detector looks for.
        settings.Current.Telemetry.GameExecutables = [new GameExecutableSetting { GameId = GameIds.Wrc, Path = $"/games/{name}.exe" }];
        var dir = Directory.CreateTempSubdirectory("galdavan-game-").FullName;
        File.Copy("/bin/sleep", Path.Combine(dir, name));
        // The copied sleep runs for 30 s, longer than the test unless killed.
        using var game = Process.Start(Path.Combine(dir, name), "30")!;
        try
        {
            var seen = new List<string>();
            TelemetryFrame? data = null;
            await ReadAsync(registry.Create(settings.Current.Telemetry), port, Packet(GameIds.Wrc), f =>
            {
                // seen records each change of game id, so a switch back to auto shows up as a new
                // entry.
                if (seen.LastOrDefault() != f.GameId)
                    seen.Add(f.GameId);
                if (data is null && f.SpeedKmh > 0)
                {
                    data = f;
                    // Killing the process once data arrives makes the provider lose the game; the
                    // read ends only when an auto frame follows.
                    game.Kill();
                }

                return data is not null && f.GameId == AutoDetectingTelemetryProvider.AutoGameId;
            });

            Assert.NotNull(data);
            Assert.Equal((GameIds.Wrc, 90.0, 3), (data.GameId, Math.Round(data.SpeedKmh, 1), data.Gear));
            // Leading auto frames from before binding are dropped; after them exactly the bound
            // game and then auto must appear.
            Assert.Equal(new[] { GameIds.Wrc, "auto" }, seen.SkipWhile(id => id == "auto"));
        }
        finally
        {
            if (!game.HasExited)
                game.Kill();
            Directory.Delete(dir, recursive: true);
        }
    }
}
