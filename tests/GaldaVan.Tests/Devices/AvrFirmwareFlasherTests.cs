using System.Security.Cryptography;
using Microsoft.Extensions.Logging.Abstractions;
using GaldaVan.Core.Devices;
using GaldaVan.Core.Devices.Firmware;
using GaldaVan.Devices.Firmware;

namespace GaldaVan.Tests.Devices;

public class AvrFirmwareFlasherTests
{
    private readonly StaticPortEnumerator _ports = new();
    private readonly List<DiscoveredDevice> _discovered = new();
    private readonly FlashInProgressGate _gate = new();
    private readonly List<(string Port, int Baud)> _bootOpens = new();
    private readonly InMemoryAvr109Bootloader _bootloader = new();

    private AvrFirmwareFlasher Flasher() => new(_ports, new FixedDiscovery(_discovered),
        new BootloaderPortLocator(_ports, NullLogger<BootloaderPortLocator>.Instance), _gate, new MemorySettingsStore(),
        NullLogger<AvrFirmwareFlasher>.Instance, (port, baud) =>
        {
            _bootOpens.Add((port, baud));
            return _bootloader;
        });

    private static FirmwareImage Image(bool placeholder = false, string? sha = null)
    {
        byte[] data = placeholder ? [] : [1, 2, 3, 4, 5];
        return new FirmwareImage
        {
            ProductCode = "shakebelt", Version = new FirmwareVersion(1, 2, 0), Data = data, IsPlaceholder = placeholder,
            Sha256 = sha ?? Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant(), Board = Avr109ProgrammerTests.Atmega32U4,
        };
    }

    private static FlashRequest Request(FlashMode mode, FirmwareImage image, string? port = null, bool confirmed = true) =>
        new() { Mode = mode, Image = image, TargetPortName = port, DeEnergisedConfirmed = confirmed, IsolationConfirmed = true };

    [Fact]
    public async Task Preflight_ReFlashCollectsPlaceholderUnconfirmedAndNoTarget()
    {
        _ports.Ports.Add(new SerialPortInfo { PortName = "COM3", Vid = "2341" });
        _discovered.Add(new DiscoveredDevice { PortName = "COM3", VendorId = "2341", Vendor = "ACME", IsGaldaVan = true });
        var flasher = Flasher();

        var preflight = await flasher.PreflightAsync(Request(FlashMode.ReFlash, Image(placeholder: true), "COM3", confirmed: false), CancellationToken.None);
        var result = await flasher.FlashAsync(Request(FlashMode.ReFlash, Image(placeholder: true), "COM3", confirmed: false), null, CancellationToken.None);

        Assert.False(preflight.CanProceed);
        Assert.Equal([FlashFailure.PlaceholderImage, FlashFailure.NotConfirmedSafe, FlashFailure.NoTarget], preflight.Blockers);
        Assert.Equal(FlashFailure.PlaceholderImage, result.Failure);
        Assert.Empty(_bootOpens);
    }

    [Fact]
    public async Task Preflight_ReFlashAcceptsTheOneGaldaVanDevice()
    {
        _ports.Ports.Add(new SerialPortInfo { PortName = "COM3", Vid = "2341" });
        _discovered.Add(new DiscoveredDevice { PortName = "COM3", VendorId = "2341", Vendor = "GALDAVAN", ProductCode = "shakebelt", FirmwareVersion = "1.0.0", IsGaldaVan = true });

        var preflight = await Flasher().PreflightAsync(Request(FlashMode.ReFlash, Image(), "com3"), CancellationToken.None);

        Assert.True(preflight.CanProceed);
        Assert.Equal("COM3", preflight.Target!.PortName);
        Assert.Equal("1.0.0", preflight.Target.CurrentVersion?.ToString());
    }

    [Fact]
    public async Task Preflight_SeveralAvrBoardsBlockUnlessRecoverNamesOne()
    {
        _ports.Ports.Add(new SerialPortInfo { PortName = "COM5", Vid = "2341" });
        _ports.Ports.Add(new SerialPortInfo { PortName = "COM6", Vid = "1A86" });
        _ports.Ports.Add(new SerialPortInfo { PortName = "COM7", Vid = "FFFF" });
        var flasher = Flasher();

        var unnamed = await flasher.PreflightAsync(Request(FlashMode.Recover, Image()), CancellationToken.None);
        var named = await flasher.PreflightAsync(Request(FlashMode.Recover, Image(), "COM6"), CancellationToken.None);

        Assert.Equal([FlashFailure.MultipleDevices, FlashFailure.NoBootloader], unnamed.Blockers);
        Assert.Equal(2, unnamed.AvrClassDeviceCount);
        Assert.True(named.CanProceed);
        Assert.True(named.Target!.IsBootloader);
        Assert.Equal("COM6", named.Target.PortName);
    }

    [Fact]
    public async Task Flash_DigestMismatchIsRefusedBeforeTheBootloader()
    {
        _ports.Ports.Add(new SerialPortInfo { PortName = "COM5", Vid = "2341" });

        var result = await Flasher().FlashAsync(Request(FlashMode.Recover, Image(sha: "00"), "COM5"), null, CancellationToken.None);

        Assert.Equal(FlashFailure.ImageIntegrity, result.Failure);
        Assert.Empty(_bootOpens);
    }

    [Fact]
    public async Task Flash_RecoverProgramsTheNamedBootloaderPortUnderTheGate()
    {
        _ports.Ports.Add(new SerialPortInfo { PortName = "COM5", Vid = "2341" });
        var phases = new List<(FlashPhase Phase, bool Gate)>();
        using var cts = new CancellationTokenSource();

        // Cancelled once programming is done, so the test skips the reboot wait.
        var result = await Flasher().FlashAsync(Request(FlashMode.Recover, Image(), "COM5"), new InlineProgress(p =>
        {
            phases.Add((p.Phase, _gate.IsFlashing));
            if (p.Phase == FlashPhase.Rebooting)
                cts.Cancel();
        }), cts.Token);

        Assert.Equal([("COM5", 57600)], _bootOpens);
        Assert.True(_bootloader.Disposed);
        Assert.Equal([1, 2, 3, 4, 5], _bootloader.Flash[..5]);
        Assert.Contains((FlashPhase.Verifying, true), phases);
        Assert.Equal(FlashFailure.Cancelled, result.Failure);
        Assert.False(_gate.IsFlashing);
    }

    private sealed class FixedDiscovery(IReadOnlyList<DiscoveredDevice> devices) : IGaldaVanDeviceDiscovery
    {
        public Task<IReadOnlyList<DiscoveredDevice>> DiscoverAsync(DeviceDiscoveryOptions options, CancellationToken cancellationToken) =>
            Task.FromResult(devices);
    }
}
