/*
 * Outcome of parsing a firmware marker: absent, malformed, or parsed.
 */
namespace GaldaVan.Core.Updates;

public enum FirmwareMarkerParse
{
    Absent = 0,
    Malformed,
    Parsed,
}
