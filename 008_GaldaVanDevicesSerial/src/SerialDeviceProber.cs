using Microsoft.Extensions.Logging;
using GaldaVan.Core.Devices;

namespace GaldaVan.Devices.Serial;

/// <summary>
/// Identifies a GaldaVan device on a COM port.
///
/// A probe opens the port, sends a bounded IDENTIFY handshake and returns the
/// device identity — or null when nothing on the port answers as a GaldaVan device.
/// The port is always closed again before the probe returns.
/// </summary>
public sealed class SerialDeviceProber
{
    private readonly ILogger<SerialDeviceProber> _logger;
    private readonly Func<string, int, ISerialPort> _portFactory;
    private readonly int _totalBudgetMs;
    private readonly int _identifyIntervalMs;
    private readonly int _pollDelayMs;
    private readonly SerialProtocolParser _parser = new();

    public SerialDeviceProber(
        ILogger<SerialDeviceProber> logger,
        Func<string, int, ISerialPort>? portFactory = null,
        int totalBudgetMs = 2500,
        int identifyIntervalMs = 300,
        int pollDelayMs = 20)
    {
        _logger = logger;
        _portFactory = portFactory ?? ((portName, baudRate) => new SerialPortAdapter(portName, baudRate));
        // The floors keep every timing positive, so a zero or negative argument cannot give an
        // empty handshake or a busy poll loop. For example, a totalBudgetMs of 0 becomes 50.
        _totalBudgetMs = Math.Max(50, totalBudgetMs);
        _identifyIntervalMs = Math.Max(20, identifyIntervalMs);
        _pollDelayMs = Math.Max(1, pollDelayMs);
    }

    public async Task<ProbeResult?> ProbeAsync(string portName, int baudRate, CancellationToken cancellationToken)
    {
        ISerialPort? port = null;
        // This is set only after the identity is confirmed, so the finally block sends SAFE_STOP
        // to GaldaVan devices alone.
        var isGaldaVan = false;
        try
        {
            port = _portFactory(portName, baudRate);
            try
            {
                // A port that is busy or missing counts as "no device" and is logged at debug
                // level instead of being thrown.
                port.Open();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Probe: could not open {Port}", portName);
                return null;
            }

            var identity = await HandshakeAsync(port, portName, cancellationToken).ConfigureAwait(false);
            if (identity is null)
            {
                return null;
            }

            // A port can answer with a DEVICE line and still be rejected here if its vendor and
            // type are not a GaldaVan identity.
            if (!GaldaVanPeripheral.IsGaldaVanIdentity(identity.Vendor, identity.DeviceType))
            {
                _logger.LogDebug("Probe: {Port} answered but is not a GaldaVan device ({Raw})", portName, identity.Raw);
                return null;
            }

            isGaldaVan = true;
            _logger.LogInformation("Probe: GaldaVan device on {Port} — {Raw}", portName, identity.Raw);
            return new ProbeResult
            {
                Vendor = identity.Vendor,
                DeviceType = identity.DeviceType,
                ProductCode = identity.ProductCode,
                PeripheralType = GaldaVanPeripheral.ParseType(identity.ProductCode, identity.DeviceType),
                FirmwareVersion = identity.FirmwareVersion,
                Channels = identity.Channels,
                Capabilities = identity.Capabilities ?? Array.Empty<string>()
            };
        }
        catch (Exception ex)
        {
            // Any other failure also ends in null, so ProbeAsync reports problems only through its
            // result and the log.
            _logger.LogDebug(ex, "Probe: unexpected failure on {Port}", portName);
            return null;
        }
        finally
        {
            if (port is not null)
            {
                // A confirmed belt is told SAFE_STOP before the port closes, so a probe leaves it
                // stopped. Write failures here are ignored.
                if (isGaldaVan)
                {
                    try
                    {
                        if (port.IsOpen)
                        {
                            port.WriteLine("SAFE_STOP");
                        }
                    }
                    catch
                    {
                        // best effort
                    }
                }

                // Close and Dispose are guarded separately, so a failing Close still lets Dispose
                // run.
                try
                {
                    port.Close();
                }
                catch
                {
                    // closing is best effort here
                }

                try
                {
                    port.Dispose();
                }
                catch
                {
                    // disposal failure must not mask the probe result
                }
            }
        }
    }

    /// <summary>
    /// Waits, bounded, for the first DEVICE line. IDENTIFY is sent at once and then
    /// repeated every interval until the budget runs out.
    /// </summary>
    private async Task<DeviceResponse?> HandshakeAsync(ISerialPort port, string portName, CancellationToken cancellationToken)
    {
        var start = Environment.TickCount64;
        // Starting at zero makes the first pass send IDENTIFY at once.
        long nextIdentifyAt = 0;
        // With the defaults of 2500 ms and 300 ms, IDENTIFY goes out at 0, 300, ... 2400 ms, which
        // is about nine times.
        while (Environment.TickCount64 - start < _totalBudgetMs)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }

            var now = Environment.TickCount64;
            if (now >= nextIdentifyAt)
            {
                try
                {
                    port.WriteLine("IDENTIFY");
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Probe: IDENTIFY write failed on {Port}", portName);
                    return null;
                }

                // The interval counts from the moment of the send, not from the start of the
                // probe.
                nextIdentifyAt = now + _identifyIntervalMs;
            }

            string? line;
            try
            {
                // A read error is treated like silence, so the probe keeps retrying until the
                // budget runs out.
                line = port.TryReadLine();
            }
            catch
            {
                line = null;
            }

            if (string.IsNullOrWhiteSpace(line))
            {
                // The loop pauses only when nothing arrived. Queued lines are drained back to
                // back.
                if (!await DelayQuietly(_pollDelayMs, cancellationToken).ConfigureAwait(false))
                {
                    return null;
                }

                continue;
            }

            DeviceResponse response;
            try
            {
                response = _parser.Parse(line);
            }
            catch
            {
                // Lines that fail to parse are skipped like any other non-DEVICE reply.
                continue;
            }

            // PONG, OK, STATUS and unknown lines are ignored; only an identity ends the wait.
            if (response.Kind == DeviceResponseKind.DeviceIdentity)
            {
                return response;
            }
        }

        return null;
    }

    /// <summary>
    /// This returns false on cancellation instead of throwing, so the handshake can return null.
    /// </summary>
    private static async Task<bool> DelayQuietly(int ms, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(ms, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}

/// <summary>
/// The outcome of a successful handshake.
/// </summary>
public sealed record ProbeResult
{
    public string Vendor { get; init; } = "";
    public string DeviceType { get; init; } = "";
    public string ProductCode { get; init; } = "";
    public GaldaVanPeripheralType PeripheralType { get; init; } = GaldaVanPeripheralType.Unknown;
    public string FirmwareVersion { get; init; } = "";
    public int? Channels { get; init; }
    public IReadOnlyList<string> Capabilities { get; init; } = Array.Empty<string>();
}
