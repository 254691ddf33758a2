using Microsoft.Extensions.Logging;
using GaldaVan.Core.Devices;
using GaldaVan.Core.Devices.Firmware;

namespace GaldaVan.Devices.Serial;

/// <summary>
/// Discovers devices by probing serial ports. Scans are serialized and are skipped while a firmware
/// flash is in progress.
/// </summary>
public sealed class GaldaVanDeviceDiscoveryService : IGaldaVanDeviceDiscovery
{
    // Known devboard CH340 / CP210x USB vendor IDs — used by KnownChipsFirst.
    private static readonly HashSet<string> KnownVendorIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "1A86", // WCH (CH340, CH341, CH9102)
        "2341", // Arduino official VID (Leonardo/Micro native-USB)
        "2A03", // Arduino (new USB CDC identification)
        "1B4F", // SparkFun (native-USB)
        "0403", // FTDI (FT232 / FT2232 / FT4232)
        "10C4", // Silicon Labs (CP210x)
        "16C0", // Van Ooijen Technische Informatica
        "239A", // Adafruit
    };

    private readonly ISerialPortEnumerator _enumerator;
    private readonly SerialDeviceProber _prober;
    private readonly IFlashInProgressGate _flashGate;
    private readonly ILogger<GaldaVanDeviceDiscoveryService> _logger;

    // Serializes scans — only one scan at a time, so two scans never probe
    // the same serial ports in parallel.
    private readonly SemaphoreSlim _scanGate = new(1, 1);

    public GaldaVanDeviceDiscoveryService(
        ISerialPortEnumerator enumerator,
        SerialDeviceProber prober,
        IFlashInProgressGate flashGate,
        ILogger<GaldaVanDeviceDiscoveryService> logger)
    {
        _enumerator = enumerator;
        _prober = prober;
        _flashGate = flashGate;
        _logger = logger;
    }

    public async Task<IReadOnlyList<DiscoveredDevice>> DiscoverAsync(
        DeviceDiscoveryOptions options, CancellationToken cancellationToken)
    {
        // Skip the scan entirely while a firmware flash is in progress,
        // unless the caller asks to ignore the gate.
        if (_flashGate.IsFlashing && !options.IgnoreFlashGate)
        {
            _logger.LogInformation("Device discovery: skipped — a firmware flash is in progress");
            return Array.Empty<DiscoveredDevice>();
        }

        // The wait sits outside the try, so a wait cancelled before acquiring never releases a
        // slot it did not take.
        await _scanGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The semaphore stays held until the whole scan, including every probe, has finished.
            return await Task.Run(() => DiscoverCoreAsync(options, cancellationToken), cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _scanGate.Release();
        }
    }

    private async Task<IReadOnlyList<DiscoveredDevice>> DiscoverCoreAsync(
        DeviceDiscoveryOptions options, CancellationToken cancellationToken)
    {
        // A null OnlyPort means no filter. Both port-name comparisons ignore case, so "com3"
        // excludes "COM3".
        var ports = SafeList()
            .Where(p => !string.Equals(p.PortName, options.ExcludePort, StringComparison.OrdinalIgnoreCase))
            .Where(p => options.OnlyPort is null || string.Equals(p.PortName, options.OnlyPort, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (ports.Count == 0)
        {
            _logger.LogInformation("Device discovery: no serial ports to scan");
            return Array.Empty<DiscoveredDevice>();
        }

        var results = new List<DiscoveredDevice>();

        if (!options.KnownChipsFirst)
        {
            // Ordinal name order makes the probe order stable, so "COM10" is probed before "COM2".
            var ordered = ports.OrderBy(p => p.PortName, StringComparer.OrdinalIgnoreCase).ToList();
            await ProbePortsAsync(ordered, options, results, cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Device discovery: found {Count} GaldaVan device(s)", results.Count);
            return results;
        }

        // KnownChipsFirst path: ports with a known vendor ID are probed first.
        // The remaining ports are only probed when no port reports vendor
        // metadata, or when no device of the desired type has been found yet.
        bool metadataAvailable = ports.Any(p => !string.IsNullOrEmpty(p.Vid));
        // A port without a VID never counts as a known chip.
        var knownPorts = ports
            .Where(IsKnownChip)
            .OrderBy(p => p.PortName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        var unknown = ports
            .Where(p => !IsKnownChip(p))
            .OrderBy(p => p.PortName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // True means cancellation was seen or StopAtFirstMatch was met, so unknown ports are
        // skipped and no count is logged.
        if (await ProbePortsAsync(knownPorts, options, results, cancellationToken).ConfigureAwait(false))
        {
            return results;
        }

        // Without a DesiredType this is always false, so unknown ports are still probed.
        bool typeMatchFound = options.DesiredType.HasValue &&
            results.Any(r => r.PeripheralType == options.DesiredType.GetValueOrDefault());
        // If no port reports a VID, every port is in the unknown list, and this is its only probe
        // pass.
        if (!metadataAvailable || !typeMatchFound)
        {
            await ProbePortsAsync(unknown, options, results, cancellationToken).ConfigureAwait(false);
        }

        _logger.LogInformation("Device discovery: found {Count} GaldaVan device(s)", results.Count);
        return results;
    }

    /// <summary>
    /// Returns true when the caller should stop scanning, and false once every port has been
    /// probed.
    /// </summary>
    private async Task<bool> ProbePortsAsync(
        List<SerialPortInfo> ports, DeviceDiscoveryOptions options,
        List<DiscoveredDevice> results, CancellationToken cancellationToken)
    {
        foreach (var port in ports)
        {
            // Checked before each port, and devices found so far are kept.
            if (cancellationToken.IsCancellationRequested)
            {
                return true;
            }

            var probe = await _prober.ProbeAsync(port.PortName, options.BaudRate, cancellationToken).ConfigureAwait(false);
            // Null means no GaldaVan device answered on this port.
            if (probe is null)
            {
                continue;
            }

            results.Add(new DiscoveredDevice
            {
                PortName = port.PortName,
                FriendlyName = port.FriendlyName,
                VendorId = port.Vid,
                ProductId = port.Pid,
                IsGaldaVan = true,
                Vendor = probe.Vendor,
                PeripheralType = probe.PeripheralType,
                ProductCode = probe.ProductCode,
                FirmwareVersion = probe.FirmwareVersion,
                Channels = probe.Channels,
                Capabilities = probe.Capabilities
            });

            // Devices of other types stay in the results but do not stop the scan.
            if (options.StopAtFirstMatch && (options.DesiredType is null || probe.PeripheralType == options.DesiredType.GetValueOrDefault()))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The lookup ignores case, so "1a86" matches.
    /// </summary>
    private static bool IsKnownChip(SerialPortInfo port) =>
        !string.IsNullOrEmpty(port.Vid) && KnownVendorIds.Contains(port.Vid);

    /// <summary>
    /// An enumeration failure is logged and treated as having no ports.
    /// </summary>
    private IReadOnlyList<SerialPortInfo> SafeList()
    {
        try
        {
            return _enumerator.List();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Serial port enumeration failed");
            return Array.Empty<SerialPortInfo>();
        }
    }
}
