/*
 * Reads a firmware marker from release-note text, which is a line that starts with Prefix and goes
 * on with product=version. Only the first line starting with the marker is judged: it yields
 * Parsed with both out values set, or Malformed, and later lines are ignored. Blank notes, or
 * notes with no such line, give Absent.
 */
using GaldaVan.Core.Devices.Firmware;

namespace GaldaVan.Core.Updates;

public static class FirmwareMarker
{
    public const string Prefix = "x-galdavan-firmware:";

    public static FirmwareMarkerParse Parse(string? notes, out string? product, out FirmwareVersion? version)
    {
        product = null;
        version = null;
        if (string.IsNullOrWhiteSpace(notes)) return FirmwareMarkerParse.Absent;
        // CRLF is reduced to LF before splitting, so each line break splits once.
        foreach (var raw in notes.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (!line.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) continue;
            var body = line[Prefix.Length..].Trim();
            var eq = body.IndexOf('=');
            // Catches a missing '=' and a body that starts with '='. For example,
            // "x-galdavan-firmware: belt=1.2.0" gives product "belt" and version text "1.2.0".
            if (eq <= 0) return FirmwareMarkerParse.Malformed;
            var p = body[..eq].Trim();
            var v = body[(eq + 1)..].Trim();
            if (p.Length == 0)
            {
                return FirmwareMarkerParse.Malformed;
            }

            // A product with a version that will not parse still returns Malformed, and both out
            // values stay null because they are assigned only after this check.
            if (!FirmwareVersion.TryParse(v, out var parsed) || parsed is null) return FirmwareMarkerParse.Malformed;
            product = p;
            version = parsed;
            return FirmwareMarkerParse.Parsed;
        }

        return FirmwareMarkerParse.Absent;
    }
}
