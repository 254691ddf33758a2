using System.Runtime.InteropServices;

namespace GaldaVan.Telemetry.Shared.SharedMemory;

/// <summary>
/// Leading fields of the Assetto Corsa shared-memory graphics packet. The graphics
/// packet carries the session lifecycle — the engine status
/// (off / replay / live / pause) and session kind — which the physics packet does not.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 16)]
public struct AcGraphics
{
    /// <summary>Graphics packet counter.</summary>
    [FieldOffset(0)] public int PacketId;

    /// <summary>
    /// 0 = off, 1 = replay, 2 = live (a session is running), 3 = pause.
    /// Only <c>LIVE</c> counts as an active session.
    /// </summary>
    [FieldOffset(4)] public int Status;

    /// <summary>Session kind.</summary>
    [FieldOffset(8)] public int Session;
}
