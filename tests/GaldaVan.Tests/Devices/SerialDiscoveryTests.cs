/*
 * Tests serial device probing and discovery against in-memory ports. Prober builds a
 * SerialDeviceProber whose port factory records each requested name in _opened. It returns the
 * scripted port from _ports, or, for an unscripted name, a port whose Open throws IOException.
 * Budgets are shrunk to 1500 ms in total, 50 ms between IDENTIFY retries and 1 ms polling, so
 * silent ports finish quickly. The discovery tests pair the prober with a fixed list of port-name
 * and vendor-id pairs and a flash gate, then check which ports were opened as well as what was
 * found.
 */
using Microsoft.Extensions.Logging.Abstractions;
using GaldaVan.Core.Devices;
using GaldaVan.Core.Devices.Firmware;
using GaldaVan.Devices.Serial;

namespace GaldaVan.Tests.Devices;

public class SerialDiscoveryTests
{
    /// <summary>
    /// Port names are looked up without regard to case.
    /// </summary>
    private readonly Dictionary<string, InMemorySerialPort> _ports = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _opened = new();

    private SerialDeviceProber Prober() => new(NullLogger<SerialDeviceProber>.Instance, (name, _) =>
    {
        // Records the order of open attempts, which the discovery tests compare against.
        lock (_opened) _opened.Add(name);
        return _ports.TryGetValue(name, out var port) ? port : new InMemorySerialPort(name) { OpenError = new IOException("busy") };
    }, totalBudgetMs: 1500, identifyIntervalMs: 50, pollDelayMs: 1);

    [Fact]
    public async Task Probe_AcceptsGaldaVanIdentityAndLeavesTheBeltSafeStopped()
    {
        // The Belt script answers IDENTIFY with a GALDAVAN shakebelt identity at firmware 2.0.1,
        // with one channel and PULSE,INTENSITY capabilities.
        var port = _ports["COM3"] = new InMemorySerialPort("COM3", InMemorySerialPort.Belt("2.0.1"));

        var result = await Prober().ProbeAsync("COM3", 115200, CancellationToken.None);

        Assert.NotNull(result);
        Assert.Equal(GaldaVanPeripheralType.Shakebelt, result.PeripheralType);
        Assert.Equal("2.0.1", result.FirmwareVersion);
        Assert.Equal(1, result.Channels);
        Assert.Equal(["PULSE", "INTENSITY"], result.Capabilities);
        // After accepting the device, the prober writes SAFE_STOP last and then closes and
        // disposes the port, leaving the belt stopped and the port free.
        Assert.Equal("SAFE_STOP", port.Written[^1]);
        Assert.False(port.IsOpen);
        Assert.True(port.Disposed);
    }

    [Fact]
    public async Task Probe_RejectsForeignVendorWithoutSafeStop()
    {
        var port = _ports["COM3"] = new InMemorySerialPort("COM3", InMemorySerialPort.Belt(vendor: "ACME"));

        // A foreign vendor gives null, SAFE_STOP is never sent, and the port is still disposed.
        Assert.Null(await Prober().ProbeAsync("COM3", 115200, CancellationToken.None));
        Assert.DoesNotContain("SAFE_STOP", port.Written);
        Assert.True(port.Disposed);
    }

    [Fact]
    public async Task Probe_SilentPortGivesNullWithinTheBudget()
    {
        var port = _ports["COM3"] = new InMemorySerialPort("COM3");

        Assert.Null(await Prober().ProbeAsync("COM3", 115200, CancellationToken.None));
        // A port that never answers has IDENTIFY resent at least twice within the budget before
        // the probe returns null.
        Assert.True(port.Written.Count(l => l == "IDENTIFY") >= 2);
    }

    [Fact]
    public async Task Discover_SkipsTheScanWhileFlashingUnlessAskedToIgnoreTheGate()
    {
        _ports["COM3"] = new InMemorySerialPort("COM3", InMemorySerialPort.Belt());
        var gate = new FlashInProgressGate();
        var discovery = new GaldaVanDeviceDiscoveryService(new StaticPortEnumerator(("COM3", "2341")), Prober(), gate,
            NullLogger<GaldaVanDeviceDiscoveryService>.Instance);

        // While the gate is held, a normal scan returns nothing without opening any port, and
        // IgnoreFlashGate scans anyway and finds the belt.
        using (gate.Enter())
        {
            Assert.Empty(await discovery.DiscoverAsync(new DeviceDiscoveryOptions(), CancellationToken.None));
            Assert.Empty(_opened);
            Assert.Single(await discovery.DiscoverAsync(new DeviceDiscoveryOptions { IgnoreFlashGate = true }, CancellationToken.None));
        }
    }

    [Fact]
    public async Task Discover_OnlyPortProbesThatPortAlone()
    {
        _ports["COM3"] = new InMemorySerialPort("COM3", InMemorySerialPort.Belt("1.0.0"));
        _ports["COM4"] = new InMemorySerialPort("COM4", InMemorySerialPort.Belt("1.1.0"));
        var discovery = new GaldaVanDeviceDiscoveryService(
            new StaticPortEnumerator(("COM3", "2341"), ("COM4", "1A86"), ("COM9", null)), Prober(), new FlashInProgressGate(),
            NullLogger<GaldaVanDeviceDiscoveryService>.Instance);

        // OnlyPort is matched without regard to case, and COM3 and the unscripted COM9 are never
        // opened.
        var found = await discovery.DiscoverAsync(new DeviceDiscoveryOptions { OnlyPort = "com4" }, CancellationToken.None);

        var device = Assert.Single(found);
        Assert.Equal("COM4", device.PortName);
        Assert.Equal("1.1.0", device.FirmwareVersion);
        // The vendor id comes from the enumerator entry, not from the device's reply.
        Assert.Equal("1A86", device.VendorId);
        Assert.Equal(["COM4"], _opened);
    }

    [Fact]
    public async Task Discover_KnownChipsFirstSkipsUnknownPortsOnceTheDesiredTypeIsFound()
    {
        _ports["COM3"] = new InMemorySerialPort("COM3", InMemorySerialPort.Belt());
        var discovery = new GaldaVanDeviceDiscoveryService(
            new StaticPortEnumerator(("COM9", "FFFF"), ("COM3", "2341")), Prober(), new FlashInProgressGate(),
            NullLogger<GaldaVanDeviceDiscoveryService>.Instance);

        var found = await discovery.DiscoverAsync(
            new DeviceDiscoveryOptions { DesiredType = GaldaVanPeripheralType.Shakebelt }, CancellationToken.None);

        Assert.Equal("COM3", Assert.Single(found).PortName);
        Assert.Equal(["COM3"], _opened);
    }
}
