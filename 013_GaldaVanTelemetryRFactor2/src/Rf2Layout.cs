using System.Runtime.InteropServices;

namespace GaldaVan.Telemetry.RFactor2;

// Mirrors of the rF2 Shared Memory Map Plugin structures (4-byte pack, 64-bit game, C long =
// 4 bytes). Only the members Rf2SharedMemoryReader reads are declared; Size keeps each struct
// its full length so Marshal.SizeOf gives the slot stride and the scoring-vehicles offset.

/// <summary>One slot of <c>rF2Telemetry.mVehicles</c> (plugin <c>rF2VehicleTelemetry</c>, 1888 bytes).</summary>
[StructLayout(LayoutKind.Explicit, Size = 1888)]
public struct Rf2VehicleTelemetry
{
    /// <summary>Slot id, matched against the scoring map's player id.</summary>
    [FieldOffset(0)] public int mID;

    /// <summary>First of three doubles (x, y, z): velocity in local vehicle coordinates, m/s.</summary>
    [FieldOffset(184)] public double mLocalVel;

    /// <summary>-1 = reverse, 0 = neutral, 1+ = forward gears.</summary>
    [FieldOffset(352)] public int mGear;

    [FieldOffset(356)] public double mEngineRPM;

    /// <summary>Driver throttle input, 0–1.</summary>
    [FieldOffset(388)] public double mUnfilteredThrottle;

    /// <summary>Driver brake input, 0–1.</summary>
    [FieldOffset(396)] public double mUnfilteredBrake;
}

/// <summary>Plugin <c>rF2ScoringInfo</c> (548 bytes), which sits between the scoring header and its vehicles.</summary>
[StructLayout(LayoutKind.Explicit, Size = 548)]
public struct Rf2ScoringInfo
{
    [FieldOffset(104)] public int mNumVehicles;
}

/// <summary>One slot of <c>rF2Scoring.mVehicles</c> (plugin <c>rF2VehicleScoring</c>, 584 bytes).</summary>
[StructLayout(LayoutKind.Explicit, Size = 584)]
public struct Rf2VehicleScoring
{
    [FieldOffset(0)] public int mID;

    /// <summary>Non-zero for the player's vehicle.</summary>
    [FieldOffset(196)] public byte mIsPlayer;

    /// <summary>-1 nobody, 0 local player, 1 AI, 2 remote, 3 replay.</summary>
    [FieldOffset(197)] public sbyte mControl;
}
