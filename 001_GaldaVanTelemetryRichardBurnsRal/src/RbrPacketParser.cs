using System.Buffers.Binary;

namespace GaldaVan.Telemetry.RichardBurnsRally;

/// <summary>Decodes one NGP native UDP packet into an <see cref="RbrTelemetry"/> — fixed little-endian
/// float/int32 offsets.</summary>
public static class RbrPacketParser
{
    /// <summary>
    /// Byte offsets from the packet start; each field is four bytes.
    /// </summary>
    private const int ThrottleOffset = 28;
    private const int BrakeOffset = 32;
    private const int GearOffset = 44;   /* raw value — see NormalizeGear below */
    private const int SpeedOffset = 60;  /* km/h */
    private const int RpmOffset = 136;

    public const int PacketLength = 664;

    /// <summary>
    /// Shorter packets are rejected. Longer ones are accepted, and only the fixed offsets are read,
    /// the last ending at byte 140.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> data, out RbrTelemetry telemetry)
    {
        telemetry = default;
        if (data.Length < PacketLength)
        {
            return false;
        }

        var throttle = BinaryPrimitives.ReadSingleLittleEndian(data[ThrottleOffset..]);
        var brake = BinaryPrimitives.ReadSingleLittleEndian(data[BrakeOffset..]);
        var gear = BinaryPrimitives.ReadInt32LittleEndian(data[GearOffset..]);
        var speed = BinaryPrimitives.ReadSingleLittleEndian(data[SpeedOffset..]);
        var rpm = BinaryPrimitives.ReadSingleLittleEndian(data[RpmOffset..]);

        telemetry = new RbrTelemetry(speed, throttle, brake, NormalizeGear(gear), rpm);
        return true;
    }

    /// <summary>Maps RBR's raw gear value (<c>0</c> = reverse, <c>1</c> = neutral, <c>n</c> = gear
    /// <c>n-1</c>) to the <c>-1 = Reverse / 0 = Neutral / 1 = first / 2 = second ...</c> scheme. Negative raw
    /// values are treated as neutral.</summary>
    public static int NormalizeGear(int gear) => gear switch
    {
        < 0 => 0,
        0 => -1, // reverse
        _ => gear - 1,
    };
}
