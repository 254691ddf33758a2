using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace GaldaVan.Telemetry.RFactor2;

/// <summary>
/// One raw player-perspective sample read out of the rF2/AMS2 shared-memory page.
/// <para>
/// Deliberately <b>no mapping</b> is applied here: <see cref="Throttle"/>,
/// <see cref="Brake"/> and <see cref="Gear"/> are in the plugin's own scales
/// (0–1 pedals, P/R/N/1…12 gear). Translating them into simhub's Xbox-360-style
/// <c>Gamepad.*</c> axes and 0–8 gear codes is the job of the
/// <c>Rf2ProfileAdapter</c> so each layer stays single-purpose.
/// </para>
/// </summary>
/// <param name="Connected">The map exists and yielded a consistent read. May be <c>false</c> when the game, the plugin or the track is down.</param>
/// <param name="OnTrack">The player is driving on track. False in menus, pits or with no player resolved.</param>
/// <param name="SpeedMs">Ground speed in metres per second (magnitude of the local velocity vector).</param>
/// <param name="Throttle">Unfiltered throttle, 0–1 (0 = off, 1 = full).</param>
/// <param name="Brake">Unfiltered brake, 0–1 (0 = off, 1 = full).</param>
/// <param name="Gear">Plugin gear scale: <c>-1</c> = reverse, <c>0</c> = neutral, <c>1</c>…<c>N</c> = forward gears.</param>
/// <param name="EngineRpm">Engine speed in revolutions per minute.</param>
public readonly record struct Rf2Sample(
    bool Connected,
    bool OnTrack,
    double SpeedMs,
    double Throttle,
    double Brake,
    int Gear,
    double EngineRpm);

/// <summary>
/// Reads the player car out of rFactor 2 / AMS2's shared-memory telemetry map —
/// the same maps the plugin impersonates (<c>$rFactor2SMMP_Telemetry$</c> and
/// <c>$rFactor2SMMP_Scoring$</c>).
/// </summary>
/// <remarks>
/// <para>
/// <b>Byte offsets, not struct deserialization.</b> The map is written
/// concurrently by the game and a struct copy is not atomic, so every read
/// needs the version-spin consistency loop
/// (<c>mVersionUpdateBegin == mVersionUpdateEnd</c>, retry if it changes
/// mid-copy). The pages are therefore copied as plain bytes and the fields
/// are read at offsets taken once from the layout mirrors: no unsafe blocks,
/// no generated P/Invoke, and the critical-section loop stays a plain
/// byte-span copy.
/// </para>
/// <para>
/// Both speed and gear are invisible in simhub's
/// <c>GameData.NewData.GearRaw/SpeedKmh</c> for AMS2, hence reading the
/// plugin map directly.
/// </para>
/// </remarks>
public sealed class Rf2SharedMemoryReader : IDisposable
{
    private const string TelemetryMap = "$rFactor2SMMP_Telemetry$";
    private const string ScoringMap = "$rFactor2SMMP_Scoring$";

    /// <summary>Fixed per-map vehicle slot count.</summary>
    private const int MaxVehicles = 128;

    /// <summary>Size of the leading version header in each map.</summary>
    private const int VersionedHeaderSize = 12;

    /// <summary><c>mNumVehicles</c> inside the telemetry summary (after the version header).</summary>
    private const int TelemetryNumVehiclesOffset = 12;

    /// <summary>First vehicle slot in the telemetry map: <c>rF2Telemetry.mVehicles</c>.</summary>
    private const int TelemetryVehiclesOffset = 16;

    private const int PlayerControlPlayer = 0; // rF2Control::control_player
    private const int PlayerRefreshMs = 250;   // how long a resolved player id is reused

    private readonly int _telemetryStride, _scoringStride;
    private readonly int _scoringVehiclesOffset, _scoringNumVehiclesOffset;

    // Field offsets within the plugin structs (computed once from the layout
    // mirrors, so the per-read math stays byte-span-simple).
    private readonly int _tId, _tLocalVel, _tGear, _tRpm, _tUnfThrottle, _tUnfBrake;
    private readonly int _sId, _sIsPlayer, _sControl;

    private MemoryMappedFile? _telemetryMmf;
    private MemoryMappedFile? _scoringMmf;
    private MemoryMappedViewAccessor? _telemetryAcc;
    private MemoryMappedViewAccessor? _scoringAcc;

    private readonly byte[] _telemetryBuf, _scoringBuf;

    /// <summary>
    /// int.MinValue means unresolved throughout this class.
    /// </summary>
    private int _playerId = int.MinValue;
    private long _lastPlayerResolveTicks;

    /// <summary>True once both maps are attached and a read can be attempted.</summary>
    public bool IsAttached => _telemetryAcc is not null && _scoringAcc is not null;

    public Rf2SharedMemoryReader()
    {
        _telemetryStride = Marshal.SizeOf<Rf2VehicleTelemetry>();
        _scoringStride = Marshal.SizeOf<Rf2VehicleScoring>();
        // Scoring vehicles follow the header and the whole info struct. Its mNumVehicles sits at
        // its own field offset plus the header.
        _scoringVehiclesOffset = VersionedHeaderSize + Marshal.SizeOf<Rf2ScoringInfo>();
        _scoringNumVehiclesOffset = VersionedHeaderSize + Marshal.OffsetOf<Rf2ScoringInfo>("mNumVehicles").ToInt32();

        _tId = Marshal.OffsetOf<Rf2VehicleTelemetry>("mID").ToInt32();
        _tLocalVel = Marshal.OffsetOf<Rf2VehicleTelemetry>("mLocalVel").ToInt32();
        _tGear = Marshal.OffsetOf<Rf2VehicleTelemetry>("mGear").ToInt32();
        _tRpm = Marshal.OffsetOf<Rf2VehicleTelemetry>("mEngineRPM").ToInt32();
        _tUnfThrottle = Marshal.OffsetOf<Rf2VehicleTelemetry>("mUnfilteredThrottle").ToInt32();
        _tUnfBrake = Marshal.OffsetOf<Rf2VehicleTelemetry>("mUnfilteredBrake").ToInt32();
        _sId = Marshal.OffsetOf<Rf2VehicleScoring>("mID").ToInt32();
        _sIsPlayer = Marshal.OffsetOf<Rf2VehicleScoring>("mIsPlayer").ToInt32();
        _sControl = Marshal.OffsetOf<Rf2VehicleScoring>("mControl").ToInt32();

        // Buffers are sized for all 128 slots once here, so reads never allocate and never depend
        // on the live vehicle count.
        _telemetryBuf = new byte[TelemetryVehiclesOffset + (MaxVehicles * _telemetryStride)];
        _scoringBuf = new byte[_scoringVehiclesOffset + (MaxVehicles * _scoringStride)];
    }

    /// <summary>Test seam: bind two accessors that simulate the maps without the game running.</summary>
    internal void AttachForTest(MemoryMappedViewAccessor telemetry, MemoryMappedViewAccessor scoring)
    {
        // Releases any previously held handles. The injected accessors are then owned here and
        // disposed by Detach.
        Detach();
        _telemetryAcc = telemetry;
        _scoringAcc = scoring;
    }

    /// <summary>
    /// Tries to open and attach to both maps. Returns <c>false</c> while the
    /// plugin is idle (no map yet) — that is the normal state outside a game
    /// session, not an error. Safe to retry.
    /// </summary>
    public bool TryAttach()
    {
        if (IsAttached)
            return true;

        try
        {
            _telemetryMmf = MemoryMappedFile.OpenExisting(TelemetryMap, MemoryMappedFileRights.Read);
            _scoringMmf = MemoryMappedFile.OpenExisting(ScoringMap, MemoryMappedFileRights.Read);
            // A size of 0 maps the view from the offset to the end of the map.
            _telemetryAcc = _telemetryMmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            _scoringAcc = _scoringMmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            // A new attach may be a different session, so a cached id is not reused.
            _playerId = int.MinValue; // force a fresh player resolve
            _lastPlayerResolveTicks = 0;
            return true;
        }
        catch (FileNotFoundException)
        {
            // Releases whichever map or view opened before the failure, leaving the reader fully
            // detached so a later retry starts clean.
            Detach();
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            Detach();
            return false;
        }
        catch (PlatformNotSupportedException)
        {
            // Named maps exist only on Windows; elsewhere the game is never attachable.
            Detach();
            return false;
        }
    }

    /// <summary>
    /// Reads the current player sample.
    /// <para>
    /// Return value means "fed new data this call": <c>true</c> whenever the
    /// maps are attached and the read yielded a consistent page — including
    /// <c>Connected</c> samples (track idle, game minimized); <c>false</c> when
    /// the maps are not attached or no consistent page could be read, in which
    /// case the caller should feed its last-known state. Out-of-track states
    /// (<c>OnTrack=false</c>) cover menus, pits and unresolved players. The
    /// profile adapter maps the combination to its own "pause decay" vs
    /// "benign" distinction.
    /// </para>
    /// </summary>
    public bool TryRead(out Rf2Sample sample)
    {
        sample = default;
        if (_telemetryAcc is null || _scoringAcc is null)
            return false;

        try
        {
            // The player is resolved before telemetry is read, so a menu or loading state never
            // touches the telemetry page.
            if (!TryResolvePlayerId(out var playerId))
            {
                // Maps present but no player-controlled vehicle: in a menu or mid-load.
                sample = new Rf2Sample(Connected: true, OnTrack: false, 0, 0, 0, 0, 0);
                return true;
            }

            if (!TryReadConsistent(_telemetryAcc, _telemetryBuf))
                return false; // concurrent write; current frame will overwrite shortly

            // The count comes from the shared page and is clamped to the buffer's 128 slots. A
            // negative count becomes 0, so the player is simply not found.
            var numVehicles = Math.Clamp(
                BitConverter.ToInt32(_telemetryBuf, TelemetryNumVehiclesOffset), 0, MaxVehicles);

            int? playerOffset = null;
            for (var i = 0; i < numVehicles; i++)
            {
                var o = TelemetryVehiclesOffset + (i * _telemetryStride);
                if (BitConverter.ToInt32(_telemetryBuf, o + _tId) == playerId)
                {
                    playerOffset = o;
                    break;
                }
            }

            if (playerOffset is null)
            {
                // Clearing the id bypasses the refresh window, so the next call re-reads scoring.
                _playerId = int.MinValue; // player vehicle vanished: re-resolve next call
                sample = new Rf2Sample(Connected: true, OnTrack: false, 0, 0, 0, 0, 0);
                return true;
            }

            var gear = BitConverter.ToInt32(_telemetryBuf, playerOffset.Value + _tGear);
            var rpm = BitConverter.ToDouble(_telemetryBuf, playerOffset.Value + _tRpm);
            var throttle = BitConverter.ToDouble(_telemetryBuf, playerOffset.Value + _tUnfThrottle);
            var brake = BitConverter.ToDouble(_telemetryBuf, playerOffset.Value + _tUnfBrake);
            var vx = BitConverter.ToDouble(_telemetryBuf, playerOffset.Value + _tLocalVel);
            // mLocalVel is three consecutive doubles (x, y, z), 8 bytes apart.
            var vy = BitConverter.ToDouble(_telemetryBuf, playerOffset.Value + _tLocalVel + 8);
            var vz = BitConverter.ToDouble(_telemetryBuf, playerOffset.Value + _tLocalVel + (2 * 8));
            // Example: a velocity of (3, 4, 0) gives 5 m/s, which is 18 km/h.
            var speedMs = Math.Sqrt((vx * vx) + (vy * vy) + (vz * vz));

            // Implausible values still count as fresh data: the result is true with OnTrack false,
            // not a failed read.
            if (!IsPlausible(speedMs, brake, throttle, gear))
            {
                sample = new Rf2Sample(Connected: true, OnTrack: false, 0, 0, 0, 0, 0);
                return true;
            }

            sample = new Rf2Sample(Connected: true, OnTrack: true,
                SpeedMs: speedMs, Throttle: throttle, Brake: brake, Gear: gear, EngineRpm: rpm);
            return true;
        }
        catch
        {
            // Any exception during the read reports "no new data", and the caller keeps its last
            // state.
            return false;
        }
    }

    /// <summary>
    /// Resolves the player-controlled vehicle id from the scoring map,
    /// refreshed at most every <see cref="PlayerRefreshMs"/>.
    /// </summary>
    private bool TryResolvePlayerId(out int playerId)
    {
        var now = DateTimeOffset.UtcNow.UtcTicks;
        playerId = _playerId;
        // int.MinValue marks "no player resolved". For example, an id resolved 100 ms ago is
        // reused without touching the scoring map, while one resolved 250 ms or more ago is
        // re-read.
        if (_playerId != int.MinValue &&
            (now - _lastPlayerResolveTicks) / TimeSpan.TicksPerMillisecond < PlayerRefreshMs)
        {
            return true;
        }

        if (!TryReadConsistent(_scoringAcc!, _scoringBuf))
            return _playerId != int.MinValue; // keep the last resolved id on a torn read

        var numVehicles = Math.Clamp(
            BitConverter.ToInt32(_scoringBuf, _scoringNumVehiclesOffset), 0, MaxVehicles);

        for (var i = 0; i < numVehicles; i++)
        {
            var o = _scoringVehiclesOffset + (i * _scoringStride);
            var isPlayer = _scoringBuf[o + _sIsPlayer] != 0;
            // mControl is a signed byte, so it is cast to keep negative values negative rather
            // than reading them as 128 to 255.
            var control = unchecked((sbyte)_scoringBuf[o + _sControl]);
            // The first slot matching either flag wins. Its id is cached and its timestamp
            // restarts the refresh window.
            if (isPlayer || control == PlayerControlPlayer)
            {
                _playerId = BitConverter.ToInt32(_scoringBuf, o + _sId);
                _lastPlayerResolveTicks = now;
                playerId = _playerId;
                return true;
            }
        }

        _playerId = int.MinValue;
        return false;
    }

    /// <summary>
    /// <c>mVersionUpdateBegin == mVersionUpdateEnd</c> brackets a complete page,
    /// so a changed version mid-copy means a torn read. Checks the two version
    /// counters, copies the summary struct (+ vehicle array) wholesale and
    /// re-checks, giving up after five attempts.
    /// </summary>
    private static bool TryReadConsistent(MemoryMappedViewAccessor acc, byte[] buf)
    {
        const int Begin = 0, End = 4;
        for (var attempt = 0; attempt < 5; attempt++)
        {
            var v1 = acc.ReadUInt32(Begin);
            var v2 = acc.ReadUInt32(End);
            if (v1 != v2)
                continue; // writer mid-page

            // The whole buffer is copied from offset 0, so the version header and the vehicle
            // array land at the same offsets as in the map. This is also why every offset constant
            // counts the 12-byte header.
            acc.ReadArray(0, buf, 0, buf.Length);

            // Both counters are read again. The writer moves Begin first, so the copy is accepted
            // only when Begin and End still equal the version seen before the copy; otherwise it is
            // retried, up to five attempts, and then the read fails.
            if (v1 != acc.ReadUInt32(Begin) || v1 != acc.ReadUInt32(End))
                continue; // version advanced during the copy

            return true;
        }
        return false;
    }

    /// <summary>
    /// Rejects transient garbage (non-finite or excessive speed, pedals out of
    /// range, gear beyond a road/race box).
    /// </summary>
    private static bool IsPlausible(double speedMs, double brake, double throttle, int gear) =>
        double.IsFinite(speedMs) && speedMs >= 0 && speedMs < 150 &&
        double.IsFinite(brake) && brake > -0.1 && brake < 1.1 &&
        double.IsFinite(throttle) && throttle > -0.1 && throttle < 1.1 &&
        gear is >= -2 and <= 12;

    public void Detach()
    {
        // Views are disposed before the files they were created from.
        _telemetryAcc?.Dispose();
        _telemetryAcc = null;
        _scoringAcc?.Dispose();
        _scoringAcc = null;
        _telemetryMmf?.Dispose();
        _telemetryMmf = null;
        _scoringMmf?.Dispose();
        _scoringMmf = null;
        // Forces a fresh player resolve after a later attach.
        _playerId = int.MinValue;
    }

    public void Dispose() => Detach();
}
