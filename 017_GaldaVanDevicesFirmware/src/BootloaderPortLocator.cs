/*
 * Finds the port a board's bootloader exposes after a reset. A caller snapshots the port names,
 * calls TouchReset, then calls AwaitNewPortAsync with that snapshot. Any port missing from the
 * snapshot counts as new.
 */
using System.IO.Ports;
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Devices;

namespace GaldaVan.Devices.Firmware;

/// <summary>
/// Traditional-Arduino upload step: snapshot COM ports, pulse DTR at the
/// board's 1200-baud touch speed, then wait for a NEW port that was absent
/// from the snapshot, polling every 250 ms within a bounded window. When a set
/// of AVR-class vendor IDs is given, a new port from one of those vendors is
/// preferred.
/// </summary>
public sealed class BootloaderPortLocator
{
    private readonly ISerialPortEnumerator _enumerator;
    private readonly ILogger<BootloaderPortLocator> _logger;

    public BootloaderPortLocator(ISerialPortEnumerator enumerator, ILogger<BootloaderPortLocator> logger)
    {
        _enumerator = enumerator;
        _logger = logger;
    }

    public IReadOnlyList<string> SnapshotPortNames() =>
        _enumerator.List().Select(p => p.PortName).ToArray();

    public void TouchReset(string portName, int touchBaud)
    {
        try
        {
            // The port opens with DTR raised, and then DTR is dropped. At the board's touch baud,
            // this open-and-drop sequence is what starts the reset.
            using var port = new SerialPort(portName, touchBaud) { DtrEnable = true, RtsEnable = false };
            port.Open();
            Thread.Sleep(50);
            port.DtrEnable = false;
            Thread.Sleep(50);
            port.Close();
            _logger.LogInformation("Touch-reset ({Baud} baud) issued on {Port}", touchBaud, portName);
        }
        catch (Exception ex)
        {
            // Failures are only logged at debug level, so a port that has already gone still lets
            // the caller go on to wait for the bootloader.
            _logger.LogDebug(ex, "Touch-reset open failed on {Port} (may already be in bootloader)", portName);
        }
    }

    public async Task<SerialPortInfo?> AwaitNewPortAsync(
        IReadOnlyCollection<string> portsBefore,
        TimeSpan timeout,
        IProgress<string>? status,
        CancellationToken cancellationToken,
        IReadOnlyCollection<string>? avrClassVids = null)
    {
        // Port names and VIDs are compared ignoring case.
        var before = new HashSet<string>(portsBefore, StringComparer.OrdinalIgnoreCase);
        var vids = avrClassVids is null ? null : new HashSet<string>(avrClassVids, StringComparer.OrdinalIgnoreCase);

        // The deadline uses a monotonic tick count. For example, a 12 s timeout starting at tick
        // 1000 stops polling at tick 13000.
        var deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        while (Environment.TickCount64 < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var snapshot = _enumerator.List().Where(p => !before.Contains(p.PortName)).ToArray();
            if (snapshot.Length > 0)
            {
                // The first new port with a matching VID wins.
                var preferred = vids is null ? null : snapshot.FirstOrDefault(p => !string.IsNullOrEmpty(p.Vid) && vids.Contains(p.Vid!));
                if (preferred is not null)
                {
                    _logger.LogInformation("Bootloader port appeared: {Port} (VID={Vid} PID={Pid})", preferred.PortName, preferred.Vid, preferred.Pid);
                    return preferred;
                }

                // With no VID match, the first new port in enumeration order is returned anyway.
                var fallback = snapshot[0];
                if (vids is not null)
                {
                    _logger.LogWarning("New port {Port} (VID={Vid}) is not a known AVR-class vendor; proceeding at reduced confidence", fallback.PortName, fallback.Vid);
                }
                else
                {
                    _logger.LogInformation("Bootloader port appeared: {Port} (VID={Vid} PID={Pid})", fallback.PortName, fallback.Vid, fallback.Pid);
                }

                return fallback;
            }

            status?.Report("waiting");
            try
            {
                await Task.Delay(250, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
        }

        _logger.LogWarning("No new bootloader port appeared within {Timeout}s", timeout.TotalSeconds);
        // Null means no new port appeared before the deadline.
        return null;
    }
}
