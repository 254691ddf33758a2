/*
 * Fixed 32-byte packet layout: an 8-byte UID, then 4-byte floats and single gear bytes at
 * ascending offsets. The Channels list is written to the structure file, and its order lines up
 * with these offsets, so the two must change together.
 */
namespace GaldaVan.Telemetry.Wrc;

internal static class WrcTelemetryStructure
{
    public const string StructureId = "galdavan";
    public const int PacketLength = 32;
    public const int PacketUidOffset = 0;
    public const int SpeedOffset = 8;
    public const int ThrottleOffset = 12;
    public const int BrakeOffset = 16;
    public const int GearIndexOffset = 20;
    public const int GearNeutralOffset = 21;
    public const int GearReverseOffset = 22;
    public const int GearMaximumOffset = 23;
    public const int RpmCurrentOffset = 24;
    public const int RpmMaxOffset = 28;

    public static readonly string[] Channels = new[]
    {
        "packet_uid",
        "vehicle_speed",
        "vehicle_throttle",
        "vehicle_brake",
        "vehicle_gear_index",
        "vehicle_gear_index_neutral",
        "vehicle_gear_index_reverse",
        "vehicle_gear_maximum",
        "vehicle_engine_rpm_current",
        "vehicle_engine_rpm_max"
    };
}
