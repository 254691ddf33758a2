/*
 * Decodes one UDP telemetry packet into a DirtRallyTelemetry value by reading five little-endian
 * floats at fixed byte offsets. It converts speed from m/s to km/h (×3.6), multiplies RPM by ten,
 * and maps gear code 10 to -1.
 */
using System.Buffers.Binary;

namespace GaldaVan.Telemetry.DirtRally;

public static class DirtRallyPacketParser
{
    private const int SpeedOffset = 28;
    private const int ThrottleOffset = 116;
    private const int BrakeOffset = 124;
    private const int GearOffset = 132;
    private const int RpmOffset = 148;
    /// <summary>
    /// The last field, RPM, starts at byte 148 and ends at 152, so after this length check every
    /// slice below has its full four bytes.
    /// </summary>
    private const int MinLength = 152;
    private const double RpmScale = 10.0;

    public static bool TryRead(ReadOnlySpan<byte> data, out DirtRallyTelemetry telemetry)
    {
        telemetry = default;

        // A short packet is rejected before any read, and telemetry stays default.
        if (data.Length < MinLength)
            return false;

        var speed = BinaryPrimitives.ReadSingleLittleEndian(data[SpeedOffset..]);
        var throttle = BinaryPrimitives.ReadSingleLittleEndian(data[ThrottleOffset..]);
        var brake = BinaryPrimitives.ReadSingleLittleEndian(data[BrakeOffset..]);
        var gear = BinaryPrimitives.ReadSingleLittleEndian(data[GearOffset..]);
        var rpm = BinaryPrimitives.ReadSingleLittleEndian(data[RpmOffset..]);

        telemetry = new DirtRallyTelemetry(
            speed * 3.6,
            throttle,
            brake,
            NormalizeGear(gear),
            rpm * RpmScale);

        return true;
    }

    public static int NormalizeGear(float gear)
    {
        // Math.Round uses round-half-to-even by default, so 2.5 becomes 2 and 3.5 becomes 4, while
        // 10.0 becomes 10 and is then mapped to -1.
        var normalized = (int)Math.Round(gear);

        return normalized switch
        {
            10 => -1,
            _ => normalized
        };
    }
}
