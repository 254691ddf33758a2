/*
 * Lists serial ports by querying WMI for Plug and Play entities whose name contains "(COM", taking
 * the port name from the name's last "(COM...)" group and the USB vendor and product IDs from the
 * device ID. Ports from SerialPort.GetPortNames that the query missed are then appended with only
 * a port name, and the combined list is sorted. If anything in that path throws, the partial WMI
 * results are discarded and bare port names are returned instead, or an empty array if that also
 * fails.
 */
using System.IO.Ports;
using System.Management;
using System.Runtime.Versioning;
using GaldaVan.Core.Devices;
using Microsoft.Extensions.Logging;

namespace GaldaVan.Infrastructure.Devices;

/// <summary>
/// Enumerates serial ports on Windows via WMI and surfaces USB VID/PID alongside
/// the friendly name and COM port. Falls back to <see cref="SerialPort.GetPortNames"/>
/// when WMI is unavailable so the UI always has something to display.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsWmiSerialPortEnumerator : ISerialPortEnumerator
{
    private readonly ILogger<WindowsWmiSerialPortEnumerator> _logger;

    public WindowsWmiSerialPortEnumerator(ILogger<WindowsWmiSerialPortEnumerator> logger)
    {
        _logger = logger;
    }

    public IReadOnlyList<SerialPortInfo> List()
    {
        try
        {
            var results = new List<SerialPortInfo>();
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");

            using var objects = searcher.Get();
            foreach (var obj in objects)
            {
                // Each returned management object is disposed as soon as its two properties are
                // read.
                using (obj)
                {
                    var name = obj["Name"]?.ToString();
                    var com = ExtractComPort(name);
                    if (com is null) continue;

                    // For a device ID such as USB\VID_1A86&PID_7523\..., this yields ("1A86",
                    // "7523"); IDs without either marker give null for that part.
                    var (vid, pid) = ExtractVidPid(obj["PNPDeviceID"]?.ToString());
                    results.Add(new SerialPortInfo
                    {
                        PortName = com,
                        FriendlyName = name,
                        Vid = vid,
                        Pid = pid,
                    });
                }
            }

            // Always cover ports that exist on the system but didn't match the
            // "(COMx)" pattern (e.g. named bluetooth or virtual ports).
            foreach (var p in SerialPort.GetPortNames())
            {
                // The comparison ignores case, so "com3" from GetPortNames does not duplicate
                // "COM3" already found by WMI.
                if (!results.Any(r => string.Equals(r.PortName, p, StringComparison.OrdinalIgnoreCase)))
                {
                    results.Add(new SerialPortInfo { PortName = p });
                }
            }

            // Ordinal ordering sorts "COM10" before "COM2".
            return results.OrderBy(r => r.PortName, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "WMI serial enumeration failed; falling back to bare port names");
            try
            {
                return SerialPort.GetPortNames()
                    .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                    .Select(p => new SerialPortInfo { PortName = p })
                    .ToArray();
            }
            catch
            {
                // Reached only when GetPortNames fails after WMI already failed, so callers get an
                // empty list rather than an exception.
                return Array.Empty<SerialPortInfo>();
            }
        }
    }

    private static string? ExtractComPort(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var idx = name.LastIndexOf("(COM", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return null;
        var end = name.IndexOf(')', idx);
        if (end < 0) return null;
        // For "USB Serial Device (COM3)", the text between the parenthesis and ")" is "COM3";
        // LastIndexOf picks the final group when several appear.
        var portNumber = name.Substring(idx + 1, end - idx - 1).Trim();
        return string.IsNullOrEmpty(portNumber) ? null : portNumber;
    }

    private static (string? Vid, string? Pid) ExtractVidPid(string? pnpId)
    {
        if (string.IsNullOrEmpty(pnpId)) return (null, null);
        return (ExtractToken(pnpId, "VID_"), ExtractToken(pnpId, "PID_"));
    }

    private static string? ExtractToken(string source, string marker)
    {
        var idx = source.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return null;
        var start = idx + marker.Length;
        // VID/PID tokens are 4 hex characters; bail if there's not enough input.
        if (start + 4 > source.Length) return null;
        // Exactly four characters are taken after the marker without checking that they are hex
        // digits.
        return source.Substring(start, 4);
    }
}
