/*
 * Drives the Device page's jobs end to end through ComposedApp: each test starts the composed
 * program, sometimes with command-line arguments, calls the runtime, discovery or diagnostics
 * service, then inspects the lines written to the in-memory ports and the app state. Replacing
 * app.Belt mid-test changes how the belt answers, which is how the lost and silent belt cases are
 * produced. Waits poll with Until instead of sleeping for fixed times.
 */
using System.IO.Compression;
using GaldaVan.Core.Devices;
using GaldaVan.Core.Diagnostics;
using GaldaVan.Core.State;
using GaldaVan.Tests.Devices;
using static GaldaVan.Tests.DeviceJobs.ComposedApp;

namespace GaldaVan.Tests.DeviceJobs;

/// <summary>
/// The device jobs of the Device page, Start/Stop and Diagnostics, run through the services their
/// view-models call, in the program's composition with the belt on in-memory ports.
/// </summary>
public class DeviceJobTests
{
    [Fact]
    public async Task Detect_FindsTheBeltOnItsPortAndLeavesItSafeStopped()
    {
        await using var app = await StartAsync();

        var found = await app.Get<IGaldaVanDeviceDiscovery>().DiscoverAsync(new DeviceDiscoveryOptions
        {
            BaudRate = 115200,
            KnownChipsFirst = true,
            StopAtFirstMatch = true,
            DesiredType = GaldaVanPeripheralType.Shakebelt,
        }, CancellationToken.None);

        var belt = Assert.Single(found);
        Assert.Equal(("TEST0", GaldaVanPeripheralType.Shakebelt), (belt.PortName, belt.PeripheralType));
        // Discovery is expected to identify the belt and then safe-stop it, and to close the
        // single port it opened.
        Assert.Equal(["IDENTIFY", "SAFE_STOP"], app.Lines);
        Assert.False(Assert.Single(app.Ports).IsOpen);
    }

    [Theory]
    [InlineData(true, "PULSE 50 140 0 0")]
    [InlineData(false, "SAFE_STOP")]
    public async Task TestPulseAndEmergencyStop_ReachTheIdleBeltOnTheSavedPort(bool pulse, string line)
    {
        await using var app = await StartAsync();

        // No session is running, so each job opens the saved port, identifies the belt, writes its
        // one line and closes the port again. Intensity 0.5 at 140 is expected as the line PULSE
        // 50 140 0 0.
        await (pulse ? app.Runtime.SendManualTestPulseAsync(0.5, 140) : app.Runtime.EmergencyStopAsync());

        var port = Assert.Single(app.Ports);
        Assert.Equal(["IDENTIFY", line], port.Written);
        Assert.Equal(("TEST0", false), (port.PortName, port.IsOpen));
    }

    [Fact]
    public async Task PortArgument_OverridesTheSavedPort()
    {
        // ApplyCliOverrides runs after StartAsync has saved TEST0 as the port, so the port that
        // gets opened must be TEST9.
        await using var app = await StartAsync(["--port=TEST9"]);

        await app.Runtime.EmergencyStopAsync();

        Assert.Equal("TEST9", Assert.Single(app.Ports).PortName);
    }

    [Theory]
    [InlineData("--port=", "No COM port configured or detected. Select a port on the Device page.")]
    [InlineData("--port=/dev/galdavan-missing", "'/dev/galdavan-missing'")]
    public async Task UnreachablePort_FaultsTheStartWithTheAdapterMessage(string portArgument, string message)
    {
        // realDevices keeps the program's own serial adapter, so both the empty port name and the
        // missing device path fail there. The expected text must appear both as the runtime's last
        // error and as the device state's last error.
        await using var app = await StartAsync([portArgument, "--telemetry=fake"], realDevices: true);

        await app.Runtime.StartAsync(CancellationToken.None);

        var s = app.State.Current;
        Assert.Equal(RuntimeStatus.Faulted, s.Status);
        Assert.Contains(message, s.LastError);
        Assert.Contains(message, s.DeviceState.LastError);
    }

    [Fact]
    public async Task FakeGame_DrivesTheBeltWithEffectLines_ThenALostBeltFaultsTheSession()
    {
        await using var app = await StartAsync(["--telemetry=fake"]);
        await app.Runtime.StartAsync(CancellationToken.None);
        Assert.Equal(RuntimeStatus.Running, app.State.Current.Status);

        // The fake game starts braking about two seconds in.
        await Until(() => app.Lines.Any(l => l.StartsWith("SET_INTENSITY ") || l.StartsWith("PULSE ")));
        Assert.Equal("fake", app.State.Current.LatestTelemetry?.GameId);

        // From here on every write throws. The session is expected to turn that into a Faulted
        // status carrying the exception's message, a disconnected device and a closed port.
        app.Belt = _ => throw new InvalidOperationException("The port is closed.");
        await Until(() => app.State.Current.Status == RuntimeStatus.Faulted);
        var s = app.State.Current;
        Assert.Equal("The port is closed.", s.LastError);
        Assert.False(s.DeviceState.IsConnected);
        Assert.False(Assert.Single(app.Ports).IsOpen);
    }

    [Fact]
    public async Task SilentBelt_StallsTheFramesIntoAWatchdogSafeStop_AndStopSendsSafeStop()
    {
        await using var app = await StartAsync(["--telemetry=fake"]);
        await app.Runtime.StartAsync(CancellationToken.None);
        // Waits for a nonzero intensity, so the belt is being driven before it goes silent.
        await Until(() => app.Lines.Any(l => l.StartsWith("SET_INTENSITY ") && l != "SET_INTENSITY 0"));

        // Unanswered, every send holds the frame loop for the device timeout, so frames stop.
        app.Belt = _ => [];
        // The watchdog's error text is matched exactly, and SAFE_STOP must be among the written
        // lines even though the belt no longer answers.
        await Until(() => app.State.Current.LastError == "Telemetry lost — motor safe-stopped");
        Assert.Contains("SAFE_STOP", app.Lines);

        // The answering belt is restored before the stop, and the SAFE_STOP that StopAsync sends
        // must be the last line written.
        app.Belt = InMemorySerialPort.Belt();
        await app.Runtime.StopAsync(CancellationToken.None);
        Assert.Equal(RuntimeStatus.Stopped, app.State.Current.Status);
        Assert.Equal("SAFE_STOP", app.Lines.Last());
    }

    [Fact]
    public async Task Diagnostics_ShowsLiveTelemetryAndLastCommand_AndTheZipHoldsTheDeviceStatus()
    {
        await using var app = await StartAsync(["--telemetry=fake"]);
        await app.Runtime.StartAsync(CancellationToken.None);
        await Until(() => app.State.Current.LatestTelemetry is not null);
        await app.Runtime.SendManualTestPulseAsync(0.5, 140);
        // The pulse is sent while the session runs, so it is expected to reach the same port and
        // show as the device's last command.
        await Until(() => app.State.Current.DeviceState.LastCommand == "PULSE 50 140 0 0");

        var s = app.State.Current;
        // TrackingFormat renders the snapshots shown on the Diagnostics page. Only their fixed
        // prefix and suffix are checked.
        Assert.StartsWith("speed=", TrackingFormat.Telemetry(s.LatestTelemetry!));
        Assert.EndsWith("— manual-test", TrackingFormat.Command(s.LastCommand));

        // The zip's device.json is read as text and matched on the serialized property names and
        // values.
        var path = await app.Get<IDiagnosticsService>().CreateDiagnosticsZipAsync(CancellationToken.None);
        using var zip = ZipFile.OpenRead(path);
        using var reader = new StreamReader(zip.GetEntry("device.json")!.Open());
        var device = await reader.ReadToEndAsync();
        Assert.Contains("\"IsConnected\": true", device);
        Assert.Contains("TEST0", device);
        Assert.Contains("\"LastCommand\": \"PULSE 50 140 0 0\"", device);
    }
}
