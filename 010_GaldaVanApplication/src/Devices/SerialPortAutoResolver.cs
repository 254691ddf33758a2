using Microsoft.Extensions.Logging;
using GaldaVan.Core.Devices;
using GaldaVan.Core.Devices.Firmware;
using GaldaVan.Core.Settings;
using GaldaVan.Application.Orchestration;

namespace GaldaVan.Application.Devices;

/// <summary>
/// Picks a GaldaVan port without trusting a stale saved COM from a previous receiver.
/// When the saved port still answers the serial handshake, it is kept (same unit);
/// otherwise known adapters are scanned first and the first GaldaVan response wins.
/// </summary>
public sealed class SerialPortAutoResolver
{
    /// <summary>Busy saved port → firmware handshake attempts before trusting the settings banner.</summary>
    private const int BusyPortFirmwareRetries = 3;

    private readonly IGaldaVanDeviceDiscovery _discovery;
    private readonly ISerialPortEnumerator _enumerator;
    private readonly ISettingsStore _settings;
    private readonly IFirmwareUpdateService? _firmwareUpdates;
    private readonly IFlashInProgressGate? _flashGate;
    private readonly ILogger<SerialPortAutoResolver> _logger;
    private readonly TimeSpan _busyPortRetryBackoff;

    public SerialPortAutoResolver(
        IGaldaVanDeviceDiscovery discovery,
        ISerialPortEnumerator enumerator,
        ISettingsStore settings,
        ILogger<SerialPortAutoResolver> logger,
        IFirmwareUpdateService? firmwareUpdates = null,
        IFlashInProgressGate? flashGate = null,
        TimeSpan? busyPortRetryBackoff = null)
    {
        _discovery = discovery;
        _enumerator = enumerator;
        _settings = settings;
        _firmwareUpdates = firmwareUpdates;
        _flashGate = flashGate;
        _logger = logger;
        // The default wait between busy-port retries is one second; a caller can pass a shorter
        // backoff.
        _busyPortRetryBackoff = busyPortRetryBackoff ?? TimeSpan.FromSeconds(1);
    }

    /// <summary>
    /// Saved port if it still matches a live GaldaVan device at that port; otherwise
    /// auto-detect and update settings when the learned port differs.
    /// </summary>
    public async Task<string?> EnsureResolvedAsync(CancellationToken cancellationToken)
    {
        try
        {
            var device = _settings.Current.Device;
            var configured = device.Serial.PortName;
            // While a flash runs, no probing happens and settings are left untouched; the saved
            // port is returned as it stands.
            if (_flashGate is { IsFlashing: true })
            {
                _logger.LogDebug("Serial auto-detect: a firmware flash is in progress; skipping port resolution");
                return configured;
            }

            // Auto-detect disabled: the configured port is returned as it stands.
            if (!device.Serial.AutoDetectPort)
            {
                // Refresh the banner only while the saved receiver is PRESENT in the OS port
                // list, never on a stale port string. A find that can't be verified
                // leaves the cached banner (and the update gate) untouched.
                if (_firmwareUpdates is not null &&
                    !string.IsNullOrWhiteSpace(configured) &&
                    ListPortNames().Contains(configured, StringComparer.OrdinalIgnoreCase))
                {
                    // This only refreshes the firmware banner. It never changes which port is
                    // returned.
                    var verified = await VerifySavedShakebeltAsync(configured, cancellationToken)
                        .ConfigureAwait(false);
                    if (verified is not null)
                        NotifyFirmware(verified.FirmwareVersion);
                }

                return configured;
            }

            // A saved port still listed by the OS is verified first, so the same unit keeps its
            // port. An unlisted port goes straight to a full scan.
            if (!string.IsNullOrWhiteSpace(configured) && ListPortNames().Contains(configured, StringComparer.OrdinalIgnoreCase))
            {
                var verified = await VerifySavedShakebeltAsync(configured, cancellationToken).ConfigureAwait(false);
                if (verified is not null)
                {
                    NotifyFirmware(verified.FirmwareVersion);
                    _logger.LogDebug(
                        "Serial auto-detect: saved port {Port} still answers the handshake; keeping it",
                        configured);
                    return configured;
                }
            }

            // With no exclusion, the saved port is probed again as part of the full scan, after
            // known adapters.
            var found = await DiscoverShakebeltAsync(excludePort: null, cancellationToken).ConfigureAwait(false);
            if (found is null)
            {
                if (!string.IsNullOrWhiteSpace(configured) && ListPortNames().Contains(configured, StringComparer.OrdinalIgnoreCase))
                {
                    // Port exists but never answered the handshake (another app holds it,
                    // the receiver wasn't fully booted, or the saved unit is really gone).
                    // Keep the saved port so a later scan can grab it, but log it honestly:
                    // "no device" would be a lie.
                    _logger.LogInformation(
                        "Serial auto-detect: no GaldaVan device confirmed; keeping present saved port '{Port}' (may be busy)",
                        configured);
                    // Busy ≠ absent: if another app still holds the port, keep polling
                    // the SAME port for the firmware banner.
                    await TryLearnFirmwareFromBusyPortAsync(configured, cancellationToken).ConfigureAwait(false);
                    return configured;
                }

                // The saved port is gone from the OS list, so it is cleared and later calls don't
                // verify a port that no longer exists.
                if (!string.IsNullOrWhiteSpace(configured))
                {
                    await _settings.UpdateAsync(s =>
                        {
                            s.Device.Serial.PortName = null;
                            return s;
                        }, cancellationToken)
                        .ConfigureAwait(false);
                    _logger.LogInformation(
                        "Serial auto-detect: no GaldaVan device found; cleared vanished saved port '{Port}'",
                        configured);
                }
                else
                {
                    _logger.LogInformation("Serial auto-detect: no GaldaVan device found");
                }

                return null;
            }

            // Settings are written only when the port actually changes; the comparison is
            // case-insensitive.
            if (!string.Equals(found.PortName, configured, StringComparison.OrdinalIgnoreCase))
            {
                await _settings.UpdateAsync(s =>
                    {
                        s.Device.Serial.PortName = found.PortName;
                        return s;
                    }, cancellationToken)
                    .ConfigureAwait(false);
            }

            // Only a belt's version is reported. The discovery fallback may return another
            // GaldaVan type whose banner is not a belt banner.
            if (found.PeripheralType == GaldaVanPeripheralType.Shakebelt)
                NotifyFirmware(found.FirmwareVersion);

            _logger.LogInformation(
                "Serial auto-detect: selected {Port} ({Type}, FW {Fw})",
                found.PortName,
                found.PeripheralType,
                found.FirmwareVersion ?? "?");

            // This may be a non-belt GaldaVan port when no belt answered the scan.
            return found.PortName;
        }
        catch (Exception ex)
        {
            // Discovery/auto-resolve is an optimisation and must never kill the caller:
            // on any failure fall back to the configured port.
            _logger.LogWarning(ex, "Serial port auto-resolve failed");
            // Settings are re-read rather than using the local copy, so the fallback reflects any
            // port update already saved.
            return _settings.Current.Device.Serial.PortName;
        }
    }

    /// <summary>First GaldaVan shake-belt at the given port (identity + live firmware).</summary>
    private async Task<DiscoveredDevice?> VerifySavedShakebeltAsync(
        string portName,
        CancellationToken cancellationToken)
    {
        try
        {
            // OnlyPort limits the probe to this single port, and StopAtFirstMatch ends it at the
            // first belt.
            var devices = await _discovery.DiscoverAsync(new DeviceDiscoveryOptions
            {
                BaudRate = _settings.Current.Device.Serial.BaudRate,
                OnlyPort = portName,
                KnownChipsFirst = false,
                StopAtFirstMatch = true,
                DesiredType = GaldaVanPeripheralType.Shakebelt
            }, cancellationToken).ConfigureAwait(false);

            // The port must match as well as the type, so an entry for another port never counts
            // as verification.
            return devices.FirstOrDefault(d =>
                d.IsGaldaVan &&
                d.PeripheralType == GaldaVanPeripheralType.Shakebelt &&
                string.Equals(d.PortName, portName, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            // Any failure counts as "not verified", so callers fall through to a scan or keep the
            // cached banner.
            _logger.LogDebug(ex, "Serial auto-detect: verifying saved port {Port} failed", portName);
            return null;
        }
    }

    private void NotifyFirmware(string? firmwareVersion)
    {
        // Empty or whitespace banners are never forwarded to the update service.
        if (_firmwareUpdates is null || string.IsNullOrWhiteSpace(firmwareVersion))
            return;

        _firmwareUpdates.NotifyDeviceFirmware(firmwareVersion!);
    }

    /// <summary>
    /// A busy port never proves absence: after discovery gives up on it, keep
    /// handshaking the SAME port a bounded number of times so the live banner can
    /// replace the (possibly stale) settings cache. Only runs while a critical
    /// firmware update is pending; otherwise the probe is skipped.
    /// </summary>
    private async Task TryLearnFirmwareFromBusyPortAsync(
        string portName,
        CancellationToken cancellationToken)
    {
        // This runs only while a critical update is pending.
        if (_firmwareUpdates is null || !_firmwareUpdates.CriticalUpdatePending)
            return;

        // Bounded: an unbounded poll would turn a banner refresh into a permanent
        // busy-spin against the device; beyond the last attempt the cached banner stands.
        for (var attempt = 1; attempt <= BusyPortFirmwareRetries; attempt++)
        {
            // This is rechecked each attempt, so probing stops as soon as the pending critical
            // update clears.
            if (!_firmwareUpdates.CriticalUpdatePending)
                return;

            try
            {
                // The wait comes before every attempt, including the first, so the worst case is 3
                // × backoff plus probe time. Cancellation ends the loop quietly.
                await Task.Delay(_busyPortRetryBackoff, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            var verified = await VerifySavedShakebeltAsync(portName, cancellationToken).ConfigureAwait(false);
            if (verified is not null)
            {
                _logger.LogInformation(
                    "Serial auto-detect: busy saved port {Port} answered on retry {Attempt}/{Total}; learned FW {Fw}",
                    portName,
                    attempt,
                    BusyPortFirmwareRetries,
                    verified.FirmwareVersion ?? "?");
                NotifyFirmware(verified.FirmwareVersion);
                return;
            }
        }

        _logger.LogDebug(
            "Serial auto-detect: saved port {Port} stayed busy across {Total} firmware retries; banner unchanged",
            portName,
            BusyPortFirmwareRetries);
    }

    public async Task<DiscoveredDevice?> DiscoverShakebeltAsync(string? excludePort, CancellationToken cancellationToken)
    {
        var options = new DeviceDiscoveryOptions
        {
            BaudRate = _settings.Current.Device.Serial.BaudRate,
            ExcludePort = excludePort,
            KnownChipsFirst = true,
            StopAtFirstMatch = true,
            DesiredType = GaldaVanPeripheralType.Shakebelt
        };

        var devices = await _discovery.DiscoverAsync(options, cancellationToken).ConfigureAwait(false);
        // A belt is preferred over any other GaldaVan device in the results.
        var found = devices.FirstOrDefault(d =>
            d.IsGaldaVan && d.PeripheralType == GaldaVanPeripheralType.Shakebelt);

        // Accessory or unknown GaldaVan is a better pick than a random USB serial,
        // when no belt was answered; callers that need a belt still check PeripheralType.
        found ??= devices.FirstOrDefault(d => d.IsGaldaVan);
        return found;
    }

    private IReadOnlyList<string> ListPortNames()
    {
        try
        {
            return _enumerator.List().Select(p => p.PortName).ToArray();
        }
        catch
        {
            // An enumeration failure reads as an empty list, so every membership check against it
            // is false.
            return Array.Empty<string>();
        }
    }
}
