using System.Runtime.InteropServices;

namespace GaldaVan.Telemetry.Shared.SharedMemory;

/// <summary>
/// First fields of the Assetto Corsa shared-memory physics packet
/// (https://www.assettocorsa.it/forum/index.php?threads/shared-memory-reference.3352/).
/// The full packet is larger (suspension, tyre and car state); this struct maps
/// the leading fields GaldaVan needs up to the accG channels, which are read-only
/// and never written back to the game.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 64)]
public struct AcPhysics
{
    /// <summary>
    /// Increments on every physics update. While it holds constant between two
    /// samples the simulation is neither running nor stepping (menu, paused).
    /// </summary>
    [FieldOffset(0)] public int PacketId;

    /// <summary>Throttle input, 0–1.</summary>
    [FieldOffset(4)] public float Gas;

    /// <summary>Brake input, 0–1.</summary>
    [FieldOffset(8)] public float Brake;

    /// <summary>Remaining fuel in litres.</summary>
    [FieldOffset(12)] public float Fuel;

    /// <summary>Transmission position as reported by the game; the mapper subtracts one.</summary>
    [FieldOffset(16)] public int Gear;

    /// <summary>Engine RPM.</summary>
    [FieldOffset(8 + 4 + 4 + 4)] public int Rpms;

    /// <summary>Steering angle.</summary>
    [FieldOffset(28 - 4)] public float SteerAngle;

    /// <summary>Car speed in km/h.</summary>
    [FieldOffset(28)] public float SpeedKmh;

    /// <summary>Three accelerometer axes (AssettoCorsaSharedMemory 64-byte layout).</summary>
    [FieldOffset(44)] public float AccGx;

    /// <summary>
    /// AccGy sits four bytes after AccGx. AccGz ends at byte 56, inside the declared 64-byte size.
    /// </summary>
    [FieldOffset(48)] public float AccGy;

    /// <summary>
    /// LongitudinalGFromAccG reads this axis for any index other than 0 or 1, including the
    /// provider's default index of 2.
    /// </summary>
    [FieldOffset(52)] public float AccGz;
}
