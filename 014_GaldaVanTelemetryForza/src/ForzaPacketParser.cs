using System.Buffers.Binary;

namespace GaldaVan.Telemetry.Forza;

public static class ForzaPacketParser
{
    private const int IsRaceOnOffset = 0;
    private const int RpmOffset = 16;

    private const int FmSpeedOffset = 244;
    private const int FmAccelOffset = 303;
    private const int FmBrakeOffset = 304;
    private const int FmGearOffset = 307;

    private const int FhSpeedOffset = 256;
    private const int FhAccelOffset = 315;
    private const int FhBrakeOffset = 316;
    private const int FhGearOffset = 319;

    /// <summary>
    /// Tries to parse a Forza "Data Out" packet. The byte layout depends on the
    /// packet size: Forza Motorsport CarDashV1 = 311 bytes and the extended
    /// Forza Motorsport packet = 331 bytes use the Motorsport offsets,
    /// Forza Horizon 4/5 = 323 or 324 bytes use the Horizon offsets.
    /// All share the Sled block plus the same Dash fields relative to
    /// whichever Dash start offset applies.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> data, out ForzaTelemetry telemetry)
    {
        // Callers get the default value on every false return.
        telemetry = default;

        int speedOffset;
        int accelOffset;
        int brakeOffset;
        int gearOffset;

        // Packet size alone picks the layout, and any other length is rejected before anything is
        // read.
        switch (data.Length)
        {
            case 311:
            case 331:
                speedOffset = FmSpeedOffset;
                accelOffset = FmAccelOffset;
                brakeOffset = FmBrakeOffset;
                gearOffset = FmGearOffset;
                break;
            case 323 or 324:
                speedOffset = FhSpeedOffset;
                accelOffset = FhAccelOffset;
                brakeOffset = FhBrakeOffset;
                gearOffset = FhGearOffset;
                break;
            default:
                return false;
        }

        if (data.Length <= gearOffset)
        {
            return false;
        }

        // The race flag and RPM sit at the same offsets in every layout. Any non-zero race flag
        // counts as race on.
        var isRaceOn = BinaryPrimitives.ReadInt32LittleEndian(data[IsRaceOnOffset..]) != 0;
        var rawRpm = BinaryPrimitives.ReadSingleLittleEndian(data[RpmOffset..]);
        var rawSpeed = BinaryPrimitives.ReadSingleLittleEndian(data[speedOffset..]);
        // A byte from 0 to 255 maps to 0 to 1, so 128 gives about 0.502.
        var throttle = data[accelOffset] / 255.0;
        var brake = data[brakeOffset] / 255.0;
        var gear = data[gearOffset];

        // The multiply by 3.6 turns metres per second into km/h, so 25 m/s becomes 90 km/h.
        telemetry = new ForzaTelemetry(
            IsRaceOn: isRaceOn,
            SpeedKmh: rawSpeed * 3.6,
            Throttle: throttle,
            Brake: brake,
            Gear: NormalizeGear(gear),
            Rpm: rawRpm);

        return true;
    }

    /// <summary>
    /// Negative values become 0, and all others pass through unchanged.
    /// </summary>
    public static int NormalizeGear(int forzaGear) => forzaGear < 0 ? 0 : forzaGear;
}
