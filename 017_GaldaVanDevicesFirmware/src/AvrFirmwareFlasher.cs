/*
 * Flashes a firmware image onto an AVR-class board over serial and reports the outcome as a
 * FlashResult rather than by throwing. FlashAsync first runs PreflightAsync, which gets its
 * targets from EnumerateCandidatesAsync. It then checks the image's SHA-256 and holds the flash
 * gate for the rest of the run. Next it touch-resets the target if needed, waits through
 * BootloaderPortLocator for the bootloader port, and programs it in ProgramOnce. After a reboot
 * delay, ConfirmAsync rediscovers the device to read its version. The serial port enumerator and
 * the settings store are shared by every step, and the settings supply the baud rate and the
 * reboot delay.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Devices;
using GaldaVan.Core.Devices.Firmware;
using GaldaVan.Core.Settings;

namespace GaldaVan.Devices.Firmware;

/// <summary>
/// Flashes GaldaVan firmware onto an AVR belt using the AVR109 bootloader. The
/// target <see cref="BoardProfile"/> is taken from the firmware image.
/// Touch-resets into the bootloader, programs, waits for the reboot, then
/// confirms the running firmware version.
/// </summary>
public sealed class AvrFirmwareFlasher : IFirmwareFlasher
{
    /// <summary>
    /// Vendor IDs that mark a port as AVR-class, compared case-insensitively. The set is used to
    /// count and find such ports, and is passed to the locator so that a new port from one of these
    /// vendors is preferred.
    /// </summary>
    private static readonly HashSet<string> AvrClassVendorIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "1A86", "2341", "2A03", "1B4F", "0403", "10C4", "16C0", "239A"
    };

    private readonly ISerialPortEnumerator _enumerator;
    private readonly IGaldaVanDeviceDiscovery _discovery;
    private readonly BootloaderPortLocator _locator;
    private readonly IFlashInProgressGate _flashGate;
    private readonly ISettingsStore _settings;
    private readonly ILogger<AvrFirmwareFlasher> _logger;
    /// <summary>
    /// Takes a port name and the board's bootloader baud. The default builds a
    /// SystemSerialBootloaderPort, and a caller may pass its own factory instead.
    /// </summary>
    private readonly Func<string, int, IAvrBootloaderPort> _bootPortFactory;
    /// <summary>
    /// Bounds how long FlashAsync waits for a new bootloader port to appear after a reset.
    /// </summary>
    private readonly TimeSpan _bootloaderWindow = TimeSpan.FromSeconds(12);

    public AvrFirmwareFlasher(
        ISerialPortEnumerator enumerator,
        IGaldaVanDeviceDiscovery discovery,
        BootloaderPortLocator locator,
        IFlashInProgressGate flashGate,
        ISettingsStore settings,
        ILogger<AvrFirmwareFlasher> logger,
        Func<string, int, IAvrBootloaderPort>? bootPortFactory = null)
    {
        _enumerator = enumerator;
        _discovery = discovery;
        _locator = locator;
        _flashGate = flashGate;
        _settings = settings;
        _logger = logger;
        _bootPortFactory = bootPortFactory ?? ((port, baud) => new SystemSerialBootloaderPort(port, baud));
    }

    /// <summary>
    /// Update lists only devices that discovery recognises as running GaldaVan firmware. Recover
    /// lists raw ports with an AVR-class VID and marks them as bootloaders without probing them.
    /// Any failure other than cancellation gives an empty list, which preflight then reports as no
    /// target or no bootloader.
    /// </summary>
    public async Task<IReadOnlyList<FlashTargetCandidate>> EnumerateCandidatesAsync(FlashMode mode, CancellationToken cancellationToken)
    {
        try
        {
            // ReFlash needs a running application to reset, so its candidates come from a full
            // discovery scan and not from raw ports.
            if (mode == FlashMode.ReFlash)
            {
                var options = new DeviceDiscoveryOptions
                {
                    BaudRate = _settings.Current.Device.Serial.BaudRate,
                    KnownChipsFirst = true,
                    StopAtFirstMatch = false
                };

                // Every discovered device is turned into a candidate, and only those whose vendor
                // passes IsGaldaVanFlashTarget are kept.
                var discovered = await _discovery.DiscoverAsync(options, cancellationToken).ConfigureAwait(false);
                return discovered
                    .Select(ToCandidate)
                    .Where(c => c.IsGaldaVanApplication)
                    .ToArray();
            }

            // The token only stops the enumeration before it starts, not while List runs.
            var ports = await Task.Run(() => _enumerator.List(), cancellationToken).ConfigureAwait(false);
            return ports
                .Where(p => IsAvrClassVid(p.Vid))
                .Select(p => new FlashTargetCandidate
                {
                    PortName = p.PortName,
                    FriendlyName = p.FriendlyName,
                    Vid = p.Vid,
                    Pid = p.Pid,
                    IsAvrClass = true,
                    IsBootloader = true
                })
                .ToArray();
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes through so that it is not mistaken for an empty candidate list.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Enumerating flash candidates failed");
            return Array.Empty<FlashTargetCandidate>();
        }
    }

    public async Task<FlashPreflight> PreflightAsync(FlashRequest request, CancellationToken cancellationToken)
    {
        // All blockers are collected rather than stopping at the first, so the caller can show
        // every reason at once.
        var blockers = new List<FlashFailure>();
        if (request.Image.IsPlaceholder) blockers.Add(FlashFailure.PlaceholderImage);
        if (!request.DeEnergisedConfirmed) blockers.Add(FlashFailure.NotConfirmedSafe);

        // Counted from raw ports, so it includes AVR-class boards that discovery does not report
        // as GaldaVan.
        var avrCount = CountAvrClassDevices();

        FlashTargetCandidate? target = null;
        var candidates = await EnumerateCandidatesAsync(request.Mode, cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(request.TargetPortName))
        {
            // A port named in the request is looked up case-insensitively among the candidates.
            target = candidates.FirstOrDefault(c =>
                string.Equals(c.PortName, request.TargetPortName, StringComparison.OrdinalIgnoreCase));
        }

        // With no port named, exactly one candidate becomes the target. Zero or several candidates
        // leave the target null.
        target ??= candidates.Count == 1 ? candidates[0] : null;

        // In Recover, naming a port that is itself AVR-class counts as a manual choice and lifts
        // the MultipleDevices block. For example, with two AVR ports and the target named,
        // avrCount is 2 but no blocker is added.
        var recoveryManual = request.Mode == FlashMode.Recover && !string.IsNullOrWhiteSpace(request.TargetPortName)
            && FindAvrClassPort(request.TargetPortName) != null;

        if (avrCount > 1 && !recoveryManual)
            blockers.Add(FlashFailure.MultipleDevices);

        if (request.Mode == FlashMode.ReFlash)
        {
            // ReFlash needs a candidate that is running GaldaVan firmware.
            if (target is null || !target.IsGaldaVanApplication)
                blockers.Add(FlashFailure.NoTarget);
        }
        else if (target is null)
        {
            // Recover accepts any AVR-class candidate as a bootloader.
            blockers.Add(FlashFailure.NoBootloader);
        }

        return blockers.Count == 0
            ? FlashPreflight.Ok(target, avrCount)
            : FlashPreflight.Blocked(avrCount, blockers.ToArray());
    }

    public async Task<FlashResult> FlashAsync(FlashRequest request, IProgress<FlashProgress>? progress, CancellationToken cancellationToken)
    {
        var preflight = await PreflightAsync(request, cancellationToken).ConfigureAwait(false);
        // Only the first blocker is carried into the result. For example, a placeholder image that
        // is also unconfirmed fails as PlaceholderImage.
        if (!preflight.CanProceed)
            return FlashResult.Fail(preflight.Blockers.Count > 0 ? preflight.Blockers[0] : FlashFailure.Unknown);

        // Hashes the image's bytes and formats the digest as lowercase hex, then compares it
        // case-insensitively with the digest recorded in the image.
        var actualDigest = Convert.ToHexString(SHA256.HashData(request.Image.Data.ToArray())).ToLowerInvariant();
        if (!string.Equals(actualDigest, request.Image.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogError("Image digest mismatch: expected {Expected}, got {Actual}", request.Image.Sha256, actualDigest);
            return FlashResult.Fail(FlashFailure.ImageIntegrity, "Firmware image failed its integrity check.");
        }

        // The gate is held until FlashAsync returns on any path, and is released when the scope is
        // disposed.
        using var flashScope = _flashGate.Enter();

        var board = request.Image.Board;
        try
        {
            progress?.Report(new FlashProgress { Phase = FlashPhase.Preparing });
            // Taken before any reset, so that the bootloader's re-enumerated port shows up as new
            // against this list.
            var portsBefore = _locator.SnapshotPortNames();
            SerialPortInfo? alreadyBootloader = null;

            if (request.Mode == FlashMode.ReFlash)
            {
                // Preflight may have picked the only candidate without a name, but a touch reset
                // here needs an explicit port.
                if (string.IsNullOrWhiteSpace(request.TargetPortName))
                    return FlashResult.Fail(FlashFailure.NoTarget);

                await Task.Run(() => _locator.TouchReset(request.TargetPortName!, board.TouchResetBaud), cancellationToken).ConfigureAwait(false);
            }
            else if (!string.IsNullOrWhiteSpace(request.TargetPortName))
            {
                // In Recover, a named port that already has an AVR-class VID is treated as the
                // bootloader and is not reset.
                alreadyBootloader = FindAvrClassPort(request.TargetPortName!);
                if (alreadyBootloader is null)
                {
                    // If no port is named in Recover, no reset is sent and the code simply waits
                    // for a new port to appear.
                    await Task.Run(() => _locator.TouchReset(request.TargetPortName!, board.TouchResetBaud), cancellationToken).ConfigureAwait(false);
                }
            }

            string bootPortName;
            if (alreadyBootloader is not null)
            {
                _logger.LogInformation("Recover: target {Port} is already in the bootloader; opening it directly", alreadyBootloader.PortName);
                bootPortName = alreadyBootloader.PortName;
            }
            else
            {
                // Counted again at this point without the manual-choice exemption, because with
                // several AVR ports a newly appearing port cannot be tied to the target.
                if (CountAvrClassDevices() > 1)
                {
                    _logger.LogWarning("Aborting flash: multiple AVR-class devices present at the bootloader-await step; cannot disambiguate the target");
                    return FlashResult.Fail(FlashFailure.MultipleDevices, "Multiple Arduino-class devices are connected; the bootloader cannot be identified safely. Unplug the others, or double-tap the belt and pick its exact port.");
                }

                progress?.Report(new FlashProgress { Phase = FlashPhase.WaitingForBootloader });
                // Passing the vendor set makes the locator prefer a new AVR-class port but still
                // accept another new port.
                var bootloader = await _locator.AwaitNewPortAsync(portsBefore, _bootloaderWindow, null, cancellationToken, AvrClassVendorIds).ConfigureAwait(false);
                if (bootloader is null)
                    return FlashResult.Fail(FlashFailure.NoBootloader, "No bootloader port appeared. Try a double-tap of the RST button.");
                bootPortName = bootloader.PortName;
            }

            // Programming does blocking serial I/O, so it runs on a thread-pool thread.
            var programResult = await Task.Run(() => ProgramOnce(board, bootPortName, request.Image, progress, cancellationToken), cancellationToken).ConfigureAwait(false);

            if (!programResult.Success)
                return FlashResult.Fail(programResult.Failure, programResult.Message);

            progress?.Report(new FlashProgress { Phase = FlashPhase.Rebooting });
            // Waits at least 1500 ms even if the configured reboot delay is smaller.
            await Task.Delay(Math.Max(1500, _settings.Current.Device.Serial.RebootDelayMs), cancellationToken).ConfigureAwait(false);

            progress?.Report(new FlashProgress { Phase = FlashPhase.Confirming });
            // Returns null values rather than throwing when no device is found or the scan fails.
            var (version, matches, confirmationPort) = await ConfirmAsync(request.Image, cancellationToken).ConfigureAwait(false);

            // Read-back counts as verified only if the programmer verified it and its digest
            // matches the image's digest.
            var readBackVerified = programResult.ReadBackVerified
                && string.Equals(programResult.ReadBackSha256, request.Image.Sha256, StringComparison.OrdinalIgnoreCase);

            progress?.Report(new FlashProgress { Phase = FlashPhase.Done });
            // Succeeds even when the confirmed version differs from the image, and Matches reports
            // that difference.
            return FlashResult.Ok(version, matches, readBackVerified, confirmationPort);
        }
        catch (OperationCanceledException)
        {
            // Cancellation during any step, the reboot delay included, becomes a Cancelled result
            // rather than an exception.
            return FlashResult.Fail(FlashFailure.Cancelled);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected flashing failure");
            return FlashResult.Fail(FlashFailure.Unknown, ex.Message);
        }
    }

    /// <summary>
    /// The port is disposed on every return path. A failed open is reported as
    /// PortLost rather than thrown.
    /// </summary>
    private Avr109ProgramResult ProgramOnce(BoardProfile board, string bootPortName, FirmwareImage image, IProgress<FlashProgress>? progress, CancellationToken ct)
    {
        // The using declaration disposes the port both after a failed open and after programming.
        using var bootPort = _bootPortFactory(bootPortName, board.BootloaderBaud);
        try
        {
            bootPort.Open();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not open bootloader port {Port}", bootPortName);
            return Avr109ProgramResult.Fail(FlashFailure.PortLost, "Could not open bootloader port " + bootPortName + ".");
        }

        var programmer = new Avr109Programmer(bootPort, 1500, 3000);
        return programmer.Program(board, image.Data, progress, ct);
    }

    private async Task<(FirmwareVersion? Version, bool Matches, string? Port)> ConfirmAsync(FirmwareImage image, CancellationToken ct)
    {
        try
        {
            var options = new DeviceDiscoveryOptions
            {
                BaudRate = _settings.Current.Device.Serial.BaudRate,
                KnownChipsFirst = true,
                StopAtFirstMatch = false,
                IgnoreFlashGate = true
            };
            // IgnoreFlashGate is set because FlashAsync still holds the gate while it confirms.
            var discovered = await _discovery.DiscoverAsync(options, ct).ConfigureAwait(false);
            // Prefers a device with the image's product code, then any GaldaVan flash target. Ties
            // go to discovery order.
            var hit = discovered.FirstOrDefault(d =>
                GaldaVanPeripheral.IsGaldaVanFlashTarget(d.Vendor) &&
                string.Equals(d.ProductCode, image.ProductCode, StringComparison.OrdinalIgnoreCase))
                ?? discovered.FirstOrDefault(d => GaldaVanPeripheral.IsGaldaVanFlashTarget(d.Vendor));
            if (hit is null) return (null, false, null);
            // A version that cannot be parsed gives null, which makes Matches false.
            FirmwareVersion? version = FirmwareVersion.TryParse(hit.FirmwareVersion, out var v) ? v : null;
            var matches = version is not null && version.Equals(image.Version);
            return (version, matches, hit.PortName);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Post-flash confirmation scan failed");
            return (null, false, null);
        }
    }

    /// <summary>
    /// An enumeration failure counts as zero devices, so it never adds MultipleDevices.
    /// </summary>
    private int CountAvrClassDevices()
    {
        try
        {
            // Also counts AVR-class ports that are not running GaldaVan firmware.
            return _enumerator.List().Count(p => IsAvrClassVid(p.Vid));
        }
        catch
        {
            return 0;
        }
    }

    private SerialPortInfo? FindAvrClassPort(string portName)
    {
        try
        {
            // The port must match by name, ignoring case, and must also have an AVR-class VID.
            return _enumerator.List().FirstOrDefault(p => string.Equals(p.PortName, portName, StringComparison.OrdinalIgnoreCase) && IsAvrClassVid(p.Vid));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A null or empty VID is never AVR-class.
    /// </summary>
    private static bool IsAvrClassVid(string? vid) => !string.IsNullOrEmpty(vid) && AvrClassVendorIds.Contains(vid);

    /// <summary>
    /// Discovered devices are running applications, so IsBootloader is always false here.
    /// </summary>
    private static FlashTargetCandidate ToCandidate(DiscoveredDevice d)
    {
        FirmwareVersion? version = FirmwareVersion.TryParse(d.FirmwareVersion, out var v) ? v : null;
        return new FlashTargetCandidate
        {
            PortName = d.PortName,
            FriendlyName = d.FriendlyName,
            Vid = d.VendorId,
            Pid = d.ProductId,
            IsGaldaVanApplication = GaldaVanPeripheral.IsGaldaVanFlashTarget(d.Vendor),
            PeripheralType = d.PeripheralType,
            ProductCode = d.ProductCode,
            CurrentVersion = version,
            IsAvrClass = IsAvrClassVid(d.VendorId),
            IsBootloader = false
        };
    }
}
