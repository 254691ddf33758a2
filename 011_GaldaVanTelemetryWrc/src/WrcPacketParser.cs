using System.Buffers.Binary;

namespace GaldaVan.Telemetry.Wrc;

/// <summary>
/// Mirrors the GaldaVan WRC Custom Data structure. Offsets are defined in
/// <see cref="WrcTelemetryStructure"/> and must remain identical to that structure.
/// </summary>
public readonly record struct WrcTelemetry(
    double SpeedKmh,
    double Throttle,
    double Brake,
    int Gear,
    double Rpm,
    double MaxRpm,
    ulong PacketUid);

public static class WrcPacketParser
{
    public static bool TryRead(ReadOnlySpan<byte> data, out WrcTelemetry telemetry)
    {
        telemetry = default;
        // Shorter packets are rejected. Longer ones are accepted and the extra bytes are ignored.
        if (data.Length < WrcTelemetryStructure.PacketLength)
        {
            return false;
        }

        // All multi-byte fields are little-endian. Each Slice starts at an offset defined in
        // WrcTelemetryStructure.
        var packetUid = BinaryPrimitives.ReadUInt64LittleEndian(
            data.Slice(WrcTelemetryStructure.PacketUidOffset));
        var speedMps = BinaryPrimitives.ReadSingleLittleEndian(
            data.Slice(WrcTelemetryStructure.SpeedOffset));
        var throttle = BinaryPrimitives.ReadSingleLittleEndian(
            data.Slice(WrcTelemetryStructure.ThrottleOffset));
        var brake = BinaryPrimitives.ReadSingleLittleEndian(
            data.Slice(WrcTelemetryStructure.BrakeOffset));
        var gearIndex = data[WrcTelemetryStructure.GearIndexOffset];
        var gearNeutral = data[WrcTelemetryStructure.GearNeutralOffset];
        var gearReverse = data[WrcTelemetryStructure.GearReverseOffset];
        var rpm = BinaryPrimitives.ReadSingleLittleEndian(
            data.Slice(WrcTelemetryStructure.RpmCurrentOffset));
        var maxRpm = BinaryPrimitives.ReadSingleLittleEndian(
            data.Slice(WrcTelemetryStructure.RpmMaxOffset));

        var gear = DecodeGear(gearIndex, gearNeutral, gearReverse);
        // The game sends speed in m/s, and multiplying by 3.6 gives km/h: 25 m/s becomes 90 km/h.
        telemetry = new WrcTelemetry(
            speedMps * 3.6,
            throttle,
            brake,
            gear,
            rpm,
            maxRpm,
            packetUid);
        return true;
    }

    /// <summary>
    /// Converts the documented zero-based WRC gear list into the normalized GaldaVan
    /// convention used by other providers: 0 = neutral, -1 = reverse, 1..n = forward gear.
    /// </summary>
    public static int DecodeGear(byte gearIndex, byte neutralIndex, byte reverseIndex)
    {
        // Neutral is checked before reverse, so if both indexes are equal the gear reads as
        // neutral.
        if (gearIndex == neutralIndex)
        {
            return 0;
        }

        if (gearIndex == reverseIndex)
        {
            return -1;
        }

        // Any other index is returned unchanged, with no offset applied.
        return gearIndex;
    }
}
