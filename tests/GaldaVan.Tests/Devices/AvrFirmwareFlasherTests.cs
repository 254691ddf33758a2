/*
 * Tests AvrFirmwareFlasher through its preflight and flash paths with its collaborators replaced:
 * a mutable port list, a fixed discovery result, the in-memory bootloader returned by the open
 * delegate, an in-memory settings store and a real flash gate. Tests change the port list or the
 * discovered devices from inside progress callbacks to model what the board does between phases,
 * such as the touch reset moving it to a new port. _bootOpens shows whether a failure was caught
 * before any bootloader was opened, and _gate.IsFlashing shows whether the gate was released.
 */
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
    /// <summary>
    /// Each port and baud the flasher asked the bootloader delegate to open, in order.
    /// </summary>
    private readonly List<(string Port, int Baud)> _bootOpens = new();
    private readonly InMemoryAvr109Bootloader _bootloader = new();
    private readonly MemorySettingsStore _settings = new();

    /// <summary>
    /// Each call builds a new flasher over the same shared doubles, so whatever a test put in the
    /// fields beforehand is what the flasher sees.
    /// </summary>
    private AvrFirmwareFlasher Flasher() => new(_ports, new FixedDiscovery(_discovered),
        new BootloaderPortLocator(_ports, NullLogger<BootloaderPortLocator>.Instance), _gate, _settings,
        NullLogger<AvrFirmwareFlasher>.Instance, (port, baud) =>
        {
            _bootOpens.Add((port, baud));
            return _bootloader;
        });

    private static FirmwareImage Image(bool placeholder = false, string? sha = null)
    {
        // A placeholder carries no data. Otherwise the five known bytes here are expected at the
        // start of flash after a successful write.
        byte[] data = placeholder ? [] : [1, 2, 3, 4, 5];
        return new FirmwareImage
        {
            ProductCode = "shakebelt", Version = new FirmwareVersion(1, 2, 0), Data = data, IsPlaceholder = placeholder,
            Sha256 = sha ?? Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant(), Board = Avr109ProgrammerTests.Atmega32U4,
        };
    }

    /// <summary>
    /// IsolationConfirmed is fixed at true; the confirmed argument sets only DeEnergisedConfirmed.
    /// </summary>
    private static FlashRequest Request(FlashMode mode, FirmwareImage image, string? port = null, bool confirmed = true) =>
        new() { Mode = mode, Image = image, TargetPortName = port, DeEnergisedConfirmed = confirmed, IsolationConfirmed = true };

    [Fact]
    public async Task Preflight_ReFlashCollectsPlaceholderUnconfirmedAndNoTarget()
    {
        _ports.Ports.Add(new SerialPortInfo { PortName = "COM3", Vid = "2341" });
        _discovered.Add(new DiscoveredDevice { PortName = "COM3", VendorId = "2341", Vendor = "ACME", IsGaldaVan = true });
        var flasher = Flasher();

        // Preflight collects all blockers in a fixed order. The COM3 device is flagged as GaldaVan
        // but lacks the vendor and product code of the device accepted in the next test, and
        // NoTarget is expected.
        var preflight = await flasher.PreflightAsync(Request(FlashMode.ReFlash, Image(placeholder: true), "COM3", confirmed: false), CancellationToken.None);
        // FlashAsync on the same request reports only the first listed blocker and never opens the
        // bootloader.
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

        // The port is requested as "com3", so the match is expected to ignore case. The target's
        // current version comes from the discovered FirmwareVersion.
        var preflight = await Flasher().PreflightAsync(Request(FlashMode.ReFlash, Image(), "com3"), CancellationToken.None);

        Assert.True(preflight.CanProceed);
        Assert.Equal("COM3", preflight.Target!.PortName);
        Assert.Equal("1.0.0", preflight.Target.CurrentVersion?.ToString());
    }

    [Fact]
    public async Task Preflight_SeveralAvrBoardsBlockUnlessRecoverNamesOne()
    {
        // VIDs 2341 and 1A86 are expected to count as AVR-class boards and FFFF not, which gives
        // the count of 2 asserted below.
        _ports.Ports.Add(new SerialPortInfo { PortName = "COM5", Vid = "2341" });
        _ports.Ports.Add(new SerialPortInfo { PortName = "COM6", Vid = "1A86" });
        _ports.Ports.Add(new SerialPortInfo { PortName = "COM7", Vid = "FFFF" });
        var flasher = Flasher();

        var unnamed = await flasher.PreflightAsync(Request(FlashMode.Recover, Image()), CancellationToken.None);
        var named = await flasher.PreflightAsync(Request(FlashMode.Recover, Image(), "COM6"), CancellationToken.None);

        // Without a named port, Recover reports both several candidates and no single bootloader.
        // Naming COM6 makes that port the bootloader target.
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

        // The declared digest "00" cannot match the data, so the flash fails on integrity before
        // any port is opened.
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
            // Records whether the gate was held at each phase; Verifying is expected to run while
            // it is held.
            phases.Add((p.Phase, _gate.IsFlashing));
            if (p.Phase == FlashPhase.Rebooting)
                cts.Cancel();
        }), cts.Token);

        // Recover opens the named port once, at the board's bootloader baud of 57600.
        Assert.Equal([("COM5", 57600)], _bootOpens);
        // The bootloader is disposed and the gate released even though the result is Cancelled.
        Assert.True(_bootloader.Disposed);
        Assert.Equal([1, 2, 3, 4, 5], _bootloader.Flash[..5]);
        Assert.Contains((FlashPhase.Verifying, true), phases);
        Assert.Equal(FlashFailure.Cancelled, result.Failure);
        Assert.False(_gate.IsFlashing);
    }

    /// <summary>
    /// Paths that do not exist on the machine, so a real serial open on them fails, as in the
    /// PortLost test.
    /// </summary>
    private const string AppPort = "/nonexistent-gv/ttyApp0";
    private const string BootPort = "/nonexistent-gv/ttyBoot1";

    private static DiscoveredDevice Belt(string version) => new()
    {
        PortName = AppPort, Vendor = "GALDAVAN", ProductCode = "shakebelt", FirmwareVersion = version, IsGaldaVan = true,
    };

    [Fact]
    public async Task Flash_ReFlashResetsIntoTheNewPortProgramsVerifiesAndConfirms()
    {
        _ports.Ports.Add(new SerialPortInfo { PortName = AppPort });
        _discovered.Add(Belt("1.0.0"));
        _settings.Current.Device.Serial.RebootDelayMs = 0;
        var phases = new List<FlashPhase>();

        // Runs the flasher's own reboot wait (its 1.5 s floor) to reach the confirmation.
        var result = await Flasher().FlashAsync(Request(FlashMode.ReFlash, Image(), AppPort), new InlineProgress(p =>
        {
            phases.Add(p.Phase);
            // Only the WaitingForBootloader report triggers the swap, which comes after Preparing
            // has been reported.
            if (p.Phase != FlashPhase.WaitingForBootloader)
                return;
            // The touch reset took the app port away; the bootloader appears on a new one, and
            // after the flash the belt reports the image's version.
            _ports.Ports[0] = new SerialPortInfo { PortName = BootPort, Vid = "2341" };
            _discovered[0] = Belt("1.2.0");
        }), CancellationToken.None);

        Assert.True(result.Success, result.Message);
        // The bootloader is opened on the port that appeared, not on the app port the request
        // named.
        Assert.Equal([(BootPort, 57600)], _bootOpens);
        Assert.Equal([1, 2, 3, 4, 5], _bootloader.Flash[..5]);
        // The five bytes fill one page: enter programming, set the address, write one block, set
        // the address again for the read-back, read it, then leave and exit.
        Assert.Equal(['S', 's', 'P', 'A', 'B', 'A', 'g', 'L', 'E'], _bootloader.Commands);
        Assert.True(result.ReadBackVerified);
        Assert.True(result.VersionConfirmed);
        Assert.Equal(new FirmwareVersion(1, 2, 0), result.ConfirmedVersion);
        // After confirmation the result names the app port again, where rediscovery reports
        // version 1.2.0.
        Assert.Equal(AppPort, result.FinalPortName);
        Assert.Equal([FlashPhase.Preparing, FlashPhase.WaitingForBootloader, FlashPhase.Writing, FlashPhase.Verifying,
            FlashPhase.Rebooting, FlashPhase.Confirming, FlashPhase.Done], phases);
        Assert.False(_gate.IsFlashing);
    }

    [Fact]
    public async Task Flash_ReFlashWithoutANamedPortIsNoTargetEvenWhenPreflightPicksOne()
    {
        _discovered.Add(Belt("1.0.0"));

        // Discovery does find the belt, but without a TargetPortName the flash is expected to fail
        // with NoTarget and leave the gate released.
        var result = await Flasher().FlashAsync(Request(FlashMode.ReFlash, Image()), null, CancellationToken.None);

        Assert.Equal(FlashFailure.NoTarget, result.Failure);
        Assert.Empty(_bootOpens);
        Assert.False(_gate.IsFlashing);
    }

    [Fact]
    public async Task Flash_SeveralAvrBoardsAfterTheResetAbortBeforeTheBootloader()
    {
        _ports.Ports.Add(new SerialPortInfo { PortName = AppPort });
        _discovered.Add(Belt("1.0.0"));

        var result = await Flasher().FlashAsync(Request(FlashMode.ReFlash, Image(), AppPort), new InlineProgress(p =>
        {
            // Two AVR-class ports appear during Preparing, so after the reset the flasher is
            // expected to see two candidates and stop with MultipleDevices before opening a
            // bootloader.
            if (p.Phase == FlashPhase.Preparing)
                _ports.Ports.AddRange([new SerialPortInfo { PortName = "COM5", Vid = "2341" }, new SerialPortInfo { PortName = "COM6", Vid = "1A86" }]);
        }), CancellationToken.None);

        Assert.Equal(FlashFailure.MultipleDevices, result.Failure);
        Assert.Empty(_bootOpens);
    }

    [Fact]
    public async Task Flash_WrongSignatureIsWrongMcuAndNothingIsWritten()
    {
        _ports.Ports.Add(new SerialPortInfo { PortName = "COM5", Vid = "2341" });
        // Differs from the board profile's 0x1E9587, so the signature check must refuse it.
        _bootloader.Signature = 0x1E950F;

        var result = await Flasher().FlashAsync(Request(FlashMode.Recover, Image(), "COM5"), null, CancellationToken.None);

        Assert.Equal(FlashFailure.WrongMcu, result.Failure);
        Assert.Contains("0x1E950F", result.Message);
        // The refusal comes before any block is written, and the port is still disposed.
        Assert.DoesNotContain('B', _bootloader.Commands);
        Assert.True(_bootloader.Disposed);
    }

    [Fact]
    public async Task Flash_BootloaderPortThatWillNotOpenIsPortLost()
    {
        _ports.Ports.Add(new SerialPortInfo { PortName = BootPort, Vid = "2341" });
        // This flasher opens ports with the real SystemSerialBootloaderPort. The missing BootPort
        // path makes that open fail, and the result is expected to be PortLost with the gate
        // released.
        var flasher = new AvrFirmwareFlasher(_ports, new FixedDiscovery(_discovered),
            new BootloaderPortLocator(_ports, NullLogger<BootloaderPortLocator>.Instance), _gate, _settings,
            NullLogger<AvrFirmwareFlasher>.Instance, (port, baud) => new SystemSerialBootloaderPort(port, baud));

        var result = await flasher.FlashAsync(Request(FlashMode.Recover, Image(), BootPort), null, CancellationToken.None);

        Assert.Equal(FlashFailure.PortLost, result.Failure);
        Assert.False(_gate.IsFlashing);
    }

    private sealed class FixedDiscovery(IReadOnlyList<DiscoveredDevice> devices) : IGaldaVanDeviceDiscovery
    {
        /// <summary>
        /// Returns the same list instance on every call, whatever the options, so replacing an
        /// entry of _discovered changes what later discoveries return.
        /// </summary>
        public Task<IReadOnlyList<DiscoveredDevice>> DiscoverAsync(DeviceDiscoveryOptions options, CancellationToken cancellationToken) =>
            Task.FromResult(devices);
    }
}
