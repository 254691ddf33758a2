/*
 * Classifies a device response line by its first space-delimited keyword, which must match in
 * case, and builds a DeviceResponse; ERR, DEVICE and STATUS lines are also split into KEY=VALUE
 * fields whose keys match case-insensitively. SerialDeviceProber parses each handshake line this
 * way and keeps only DeviceIdentity results.
 */
using System.Globalization;

namespace GaldaVan.Devices.Serial;

/// <summary>
/// Parses protocol response lines such as <c>DEVICE VENDOR=GaldaVan ...</c>.
/// The line is trimmed before classification.
/// Unknown payloads return <see cref="DeviceResponseKind.Unknown"/> without throwing.
/// </summary>
public sealed class SerialProtocolParser
{
    public DeviceResponse Parse(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            // Null or blank input returns Unknown, keeping the original untrimmed value as the raw
            // text.
            return new DeviceResponse(DeviceResponseKind.Unknown, line);
        }

        var trimmed = line.Trim();
        var firstSpace = trimmed.IndexOf(' ');
        // A line with no space is the keyword itself, as with "PONG"; otherwise the keyword is the
        // text before the first space, so "OK done" yields "OK".
        var keyword = firstSpace < 0 ? trimmed : trimmed.Substring(0, firstSpace);

        return keyword switch
        {
            "PONG" => new DeviceResponse(DeviceResponseKind.Pong, trimmed),
            "OK" => new DeviceResponse(DeviceResponseKind.Ok, trimmed),
            "ERR" => ParseError(trimmed),
            "DEVICE" => ParseDevice(trimmed),
            "STATUS" => ParseStatus(trimmed),
            _ => new DeviceResponse(DeviceResponseKind.Unknown, trimmed)
        };
    }

    private static DeviceResponse ParseError(string line)
    {
        var fields = ParseFields(line);
        // The marker is found anywhere in the line, ignoring case, so "ERR CODE=4 MESSAGE=bad
        // value" gives "bad value" with its inner spaces kept.
        var message = ExtractRemainder(line, "MESSAGE=") ?? fields.GetValueOrDefault("MESSAGE", "");
        return new DeviceResponse(DeviceResponseKind.Error, line)
        {
            ErrorCode = fields.GetValueOrDefault("CODE", "0"),
            Message = message
        };
    }

    // MESSAGE is free-form text, so it is captured up to the end of the line.
    private static string? ExtractRemainder(string line, string marker)
    {
        var index = line.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        return index < 0 ? null : line.Substring(index + marker.Length).Trim();
    }

    private static DeviceResponse ParseDevice(string line)
    {
        var fields = ParseFields(line);
        // Missing fields stay null, CHANNELS is null unless it parses as an invariant integer, and
        // CAP=a,,b yields [a, b] because empty entries are dropped.
        var response = new DeviceResponse(DeviceResponseKind.DeviceIdentity, line)
        {
            Vendor = fields.GetValueOrDefault("VENDOR"),
            ProductCode = fields.GetValueOrDefault("PRODUCT"),
            DeviceType = fields.GetValueOrDefault("TYPE"),
            FirmwareVersion = fields.GetValueOrDefault("FW"),
            Channels = int.TryParse(fields.GetValueOrDefault("CHANNELS"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var ch) ? ch : null,
            Capabilities = fields.GetValueOrDefault("CAP")?.Split(',', StringSplitOptions.RemoveEmptyEntries)
        };
        return response;
    }

    private static DeviceResponse ParseStatus(string line)
    {
        var fields = ParseFields(line);
        var response = new DeviceResponse(DeviceResponseKind.Status, line)
        {
            Ready = ParseBool(fields.GetValueOrDefault("READY")),
            Fault = ParseBool(fields.GetValueOrDefault("FAULT")),
            CurrentIntensity = int.TryParse(fields.GetValueOrDefault("CURRENT_INTENSITY"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var cur) ? cur : null
        };
        return response;
    }

    /// <summary>
    /// Only these exact spellings map, so "True" or "yes" gives null, as does a missing field.
    /// </summary>
    private static bool? ParseBool(string? value) => value switch
    {
        "1" or "true" or "TRUE" => true,
        "0" or "false" or "FALSE" => false,
        _ => null
    };

    private static Dictionary<string, string> ParseFields(string line)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var token in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = token.IndexOf('=');
            // eq > 0 skips the keyword and tokens such as "=x"; a value may be empty or hold
            // further '=' signs.
            if (eq > 0)
            {
                // A later duplicate key overwrites an earlier one regardless of case, so "TYPE=a
                // type=b" stores b under TYPE.
                dict[token.Substring(0, eq)] = token.Substring(eq + 1);
            }
        }

        return dict;
    }
}
