using System.IO.MemoryMappedFiles;

namespace GaldaVan.Telemetry.RaceRoom;

/// <summary>
/// Reads RaceRoom Racing Experience's shared memory (map <c>$R3E</c>, Sector3's published
/// <c>r3e_shared</c> layout, major version 2, tightly packed). Only the game-state flags and
/// the player's speed, engine speed, gear and pedals are read, at their byte offsets.
/// </summary>
/// <remarks>
/// <see cref="TryAttach"/> opens the mapping (false while the game is closed, and off Windows);
/// <see cref="TryRead"/> reports a disconnected sample when the layout's major version is not
/// the one these offsets belong to, and returns false when the mapping went away mid-read.
/// </remarks>
public sealed class RaceRoomSharedMemoryReader : IDisposable
{
    private const string MapName = "$R3E";
    private const int OffVersionMajor = 0;      // int version_major
    private const int OffGamePaused = 16;       // int game_paused
    private const int OffGameInMenus = 20;      // int game_in_menus
    private const int OffGameInReplay = 24;     // int game_in_replay
    private const int OffCarSpeed = 1336;       // float car_speed (m/s)
    private const int OffEngineRps = 1340;      // float engine_rps (rad/s)
    private const int OffMaxEngineRps = 1344;   // float max_engine_rps (rad/s)
    private const int OffGear = 1352;           // int gear: -2 n/a, -1 reverse, 0 neutral, 1..
    private const int OffThrottleRaw = 1436;    // float throttle_raw 0..1
    private const int OffBrakeRaw = 1444;       // float brake_raw 0..1

    private const int ExpectedVersionMajor = 2;
    private const double RpsToRpm = 60.0 / (2.0 * Math.PI);

    private MemoryMappedFile? _mmf;
    private MemoryMappedViewAccessor? _acc;

    public bool IsAttached => _acc is not null;

    /// <summary>Test seam: binds an accessor over a private map with the same layout.</summary>
    internal void AttachForTest(MemoryMappedViewAccessor accessor)
    {
        Detach();
        _acc = accessor;
    }

    /// <summary>Opens the shared memory if not already attached. False while it is not available.</summary>
    public bool TryAttach()
    {
        if (IsAttached) return true;
        try
        {
            _mmf = MemoryMappedFile.OpenExisting(MapName, MemoryMappedFileRights.Read);
            _acc = _mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            return true;
        }
        catch (Exception ex) when (ex is FileNotFoundException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            Detach();
            return false;
        }
    }

    public bool TryRead(out RaceRoomSample sample)
    {
        sample = default;
        if (_acc is null) return false;

        try
        {
            if (_acc.ReadInt32(OffVersionMajor) != ExpectedVersionMajor)
            {
                // Not yet written, or a layout these offsets do not describe.
                sample = new RaceRoomSample(false, false, false, 0, 0, 0, 0, 0, 0);
                return true;
            }

            var inMenus = _acc.ReadInt32(OffGameInMenus) == 1;
            var inReplay = _acc.ReadInt32(OffGameInReplay) == 1;
            var gear = _acc.ReadInt32(OffGear);
            sample = new RaceRoomSample(
                Connected: true,
                IsDriving: !inMenus && !inReplay,
                IsPaused: _acc.ReadInt32(OffGamePaused) == 1,
                SpeedMs: _acc.ReadSingle(OffCarSpeed),
                Throttle: _acc.ReadSingle(OffThrottleRaw),
                Brake: _acc.ReadSingle(OffBrakeRaw),
                Gear: gear < -1 ? 0 : gear,
                Rpm: _acc.ReadSingle(OffEngineRps) * RpsToRpm,
                MaxRpm: _acc.ReadSingle(OffMaxEngineRps) * RpsToRpm);
            return true;
        }
        catch (Exception) // mapping torn down by the exiting game
        {
            return false;
        }
    }

    /// <summary>Releases the mapping; the reader can attach again.</summary>
    public void Detach()
    {
        _acc?.Dispose();
        _acc = null;
        _mmf?.Dispose();
        _mmf = null;
    }

    public void Dispose() => Detach();
}
