/*
 * Runs a DiRT Rally provider on a free loopback UDP port taken from the settings and checks the
 * first frame it yields. A received datagram yields a parsed frame, and another socket holding the
 * port yields a port-in-use report. Silence yields a no-data report only while the detector sees
 * the game process.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using GaldaVan.Core.Telemetry;
using GaldaVan.Telemetry.DirtRally;
using Microsoft.Extensions.Logging.Abstractions;
using static GaldaVan.Tests.Telemetry.TelemetryTestSupport;

namespace GaldaVan.Tests.Telemetry;

public class UdpTelemetryProviderBaseTests
{
    /// <summary>
    /// Each test gets its own port, which is written into Telemetry.Network.UdpPort before the
    /// provider is built so the provider binds that port.
    /// </summary>
    private static (MemorySettingsStore Settings, int Port) Loopback()
    {
        var settings = new MemorySettingsStore();
        var port = FreeUdpPort();
        settings.Current.Telemetry.Network.UdpPort = port;
        return (settings, port);
    }

    private static DirtRallyTelemetryProvider Provider(MemorySettingsStore settings, params string[] processNames) =>
        new(NullLogger.Instance, settings, Detector(settings, processNames), "dirt-rally", "DiRT Rally");

    [Fact]
    public async Task BindsOnStart_AndYieldsTheParsedDatagram()
    {
        var (settings, port) = Loopback();
        var provider = Provider(settings);
        // Constructing the provider must not take the port.
        new UdpClient(new IPEndPoint(IPAddress.Loopback, port)).Dispose();

        // Only speed (20 m/s, expected as 72 km/h) and gear (2.0, expected as 2) are set. The 152
        // bytes are the smallest length the parser tests accept.
        var packet = new byte[152];
        BinaryPrimitives.WriteSingleLittleEndian(packet.AsSpan(28), 20f);
        BinaryPrimitives.WriteSingleLittleEndian(packet.AsSpan(132), 2f);
        var frame = await FirstFrameAsync(provider, () =>
        {
            using var sender = new UdpClient();
            sender.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, port));
        });

        Assert.Equal(TelemetryWaitReason.None, frame.WaitReason);
        Assert.Equal(("dirt-rally", true, 72.0, 2), (frame.GameId, frame.IsSessionActive, Math.Round(frame.SpeedKmh, 3), frame.Gear));
    }

    [Fact]
    public async Task PortTaken_YieldsPortInUseFrame()
    {
        var (settings, port) = Loopback();
        // The holder binds the port first and stays open until the test ends, so the provider's
        // own bind on that port fails.
        using var holder = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));

        var frame = await FirstFrameAsync(Provider(settings, "no-such-game-process"));

        Assert.Equal(TelemetryWaitReason.UdpPortInUse, frame.WaitReason);
        Assert.False(frame.IsGameRunning);
    }

    [Theory]
    [InlineData(true, TelemetryWaitReason.UdpNoData)]
    [InlineData(false, TelemetryWaitReason.None)]
    public async Task Silence_YieldsNoDataFrameOnlyWhileTheGameRuns(bool running, TelemetryWaitReason reason)
    {
        var (settings, _) = Loopback();

        // OwnProcessName is the test host's own process, so the detector reports the game as
        // running. No datagram is ever sent, so the session stays inactive in both cases.
        var frame = await FirstFrameAsync(Provider(settings, running ? OwnProcessName : "no-such-game-process"));

        Assert.Equal(reason, frame.WaitReason);
        Assert.Equal(running, frame.IsGameRunning);
        Assert.False(frame.IsSessionActive);
    }
}
