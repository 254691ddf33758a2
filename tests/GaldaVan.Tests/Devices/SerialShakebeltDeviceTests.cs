/*
 * Tests the serial shakebelt device over an in-memory port. Connecting checks the belt's identity,
 * sending encodes each command as a text line and records the last one, and replies or their
 * absence become state and fault events. Device sets a zero reboot delay and a configurable reply
 * timeout so the tests do not wait. The results are read back through GetStateAsync after each
 * call.
 */
using Microsoft.Extensions.Logging.Abstractions;
using GaldaVan.Core.Effects;
using GaldaVan.Devices.Serial;

namespace GaldaVan.Tests.Devices;

public class SerialShakebeltDeviceTests
{
    /// <summary>
    /// rebootDelayMs is 0 so no delay is added, and timeoutMs bounds how long a send waits for a
    /// reply.
    /// </summary>
    private static SerialShakebeltDevice Device(InMemorySerialPort port, int timeoutMs = 2000) =>
        new(NullLogger<SerialShakebeltDevice>.Instance, port, rebootDelayMs: 0, deviceTimeoutMs: timeoutMs);

    [Fact]
    public async Task Connect_IdentifiesBeltAndKeepsFirmwareAndType()
    {
        var port = new InMemorySerialPort("COM7", InMemorySerialPort.Belt("1.4.2"));
        var device = Device(port);

        await device.ConnectAsync(CancellationToken.None);

        var state = await device.GetStateAsync(CancellationToken.None);
        Assert.True(state.IsConnected);
        Assert.Equal("COM7", state.PortName);
        Assert.Equal("1.4.2", state.FirmwareVersion);
        Assert.Equal("SHAKEBELT", state.DeviceType);
        Assert.Null(state.LastError);
        // IDENTIFY is the first line written after the port opens.
        Assert.Equal("IDENTIFY", port.Written[0]);

        await device.DisconnectAsync(CancellationToken.None);
        Assert.False(port.IsOpen);
        Assert.False((await device.GetStateAsync(CancellationToken.None)).IsConnected);
    }

    [Fact]
    public async Task Connect_ForeignIdentityFailsAndClosesThePort()
    {
        var port = new InMemorySerialPort("COM7", InMemorySerialPort.Belt(vendor: "ACME"));
        var device = Device(port);

        // An identity from another vendor makes ConnectAsync throw. The failure is kept as
        // LastError and the port is closed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => device.ConnectAsync(CancellationToken.None));

        var state = await device.GetStateAsync(CancellationToken.None);
        Assert.False(state.IsConnected);
        Assert.Contains("not a GaldaVan device", state.LastError);
        Assert.False(port.IsOpen);
    }

    [Fact]
    public async Task Connect_EmptyPortNameFailsWithAdapterMessageAndStaysDisconnected()
    {
        // Uses the real adapter with an empty port name. The device must copy the adapter's
        // exception message into LastError and stay disconnected.
        var device = new SerialShakebeltDevice(NullLogger<SerialShakebeltDevice>.Instance,
            new SerialPortAdapter("", 115200), 0, 200);

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => device.ConnectAsync(CancellationToken.None));

        var state = await device.GetStateAsync(CancellationToken.None);
        Assert.False(state.IsConnected);
        Assert.Equal(ex.Message, state.LastError);
        Assert.Contains("No COM port", state.LastError);
    }

    /// <summary>
    /// Worked encodings. Intensity is scaled to 0..100, so 0.125 gives 12.5, which is written as
    /// 13, and 1.7 is capped at 100. Pulse fields follow as duration, ramp-up and ramp-down in
    /// milliseconds.
    /// </summary>
    public static TheoryData<ShakebeltCommand, string> Commands => new()
    {
        { new ShakebeltCommand { Type = ShakebeltCommandType.Pulse, Intensity = 0.125, DurationMs = 120, RampUpMs = 10, RampDownMs = 30 }, "PULSE 13 120 10 30" },
        { new ShakebeltCommand { Type = ShakebeltCommandType.SetIntensity, Intensity = 1.7 }, "SET_INTENSITY 100" },
        { ShakebeltCommand.SafeStop(), "SAFE_STOP" },
        { ShakebeltCommand.Stop(), "STOP" },
        { new ShakebeltCommand { Type = ShakebeltCommandType.Ping }, "PING" },
    };

    [Theory]
    [MemberData(nameof(Commands))]
    public async Task Send_WritesTheEncodedLineAndRecordsIt(ShakebeltCommand command, string line)
    {
        var port = new InMemorySerialPort("COM7", InMemorySerialPort.Belt());
        var device = Device(port);
        await device.ConnectAsync(CancellationToken.None);

        await device.SendAsync(command, CancellationToken.None);

        // The last written line is the encoded command, and the same text is kept as LastCommand
        // with a timestamp.
        Assert.Equal(line, port.Written[^1]);
        var state = await device.GetStateAsync(CancellationToken.None);
        Assert.Equal(line, state.LastCommand);
        Assert.NotNull(state.LastCommandAt);
        Assert.Null(state.LastError);
    }

    [Fact]
    public async Task Send_ErrReplyRaisesFaultReported()
    {
        var belt = InMemorySerialPort.Belt();
        // PULSE is answered with a STATUS line before the ERR line, so the error must still be
        // found among other replies. Its MESSAGE text becomes both the fault and LastError.
        var port = new InMemorySerialPort("COM7", line => line.StartsWith("PULSE") ? ["STATUS READY=1", "ERR CODE=4 MESSAGE=over temp"] : belt(line));
        var device = Device(port);
        var faults = new List<string>();
        device.FaultReported += (_, message) => faults.Add(message);
        await device.ConnectAsync(CancellationToken.None);

        await device.SendAsync(new ShakebeltCommand { Type = ShakebeltCommandType.Pulse, Intensity = 0.5, DurationMs = 100 }, CancellationToken.None);

        Assert.Equal(["over temp"], faults);
        Assert.Equal("over temp", (await device.GetStateAsync(CancellationToken.None)).LastError);
    }

    [Fact]
    public async Task Send_NoReplyWithinTimeoutIsRecordedNotThrown()
    {
        var belt = InMemorySerialPort.Belt();
        // STOP gets no reply. With a 50 ms timeout the send returns normally, records "No reply to
        // STOP" as LastError and raises no fault.
        var port = new InMemorySerialPort("COM7", line => line == "STOP" ? [] : belt(line));
        var device = Device(port, timeoutMs: 50);
        var faults = 0;
        device.FaultReported += (_, _) => faults++;
        await device.ConnectAsync(CancellationToken.None);

        await device.SendAsync(ShakebeltCommand.Stop(), CancellationToken.None);

        Assert.Equal(0, faults);
        Assert.Contains("No reply to STOP", (await device.GetStateAsync(CancellationToken.None)).LastError);
    }
}
