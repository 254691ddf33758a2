using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace GaldaVan.Telemetry.IRacing;

/// <summary>
/// Zero-copy memory-mapped access to an iRacing session's shared memory file. Pure BCL — unit
/// testable with a non-iRacing file. Not thread-safe: use from one polling thread.
///
/// Layout: header {int32 ver, int32 status, int32 tickRate, int32 sessionInfoUpdate, int32 sessionInfoLen,
/// int32 sessionInfoOffset, int32 numVars, int32 varHeaderOffset, int32 numBuf, 3pad, varBuf[4]
/// {int32 tickCount, int32 bufOffset, pad[2]}}. Each var header is 144 bytes: name[32] at +16,
/// type@+0, offset@+4. A buffer is consistent only when the same tick count is read before and
/// after the field reads.
/// </summary>
public sealed class IRacingSharedMemoryReader : IDisposable
{
    private const string MapName = "Local\\IRSDKMemMapFileName";

    private const int OffStatus = 4;
    private const int OffSessionInfoUpdate = 12;

    private const int OffNumVars = 24;
    private const int OffVarHeaderOffset = 28;
    private const int OffNumBuf = 32;
    private const int OffVarBufArray = 48;
    private const int VarBufStride = 16;
    private const int VarHeaderStride = 144;
    private const int VarNameOffset = 16;
    private const int VarNameMaxLen = 32;
    private const int MaxBufs = 4;

    private const int StatusConnected = 0x1;

    private const int TypeBool = 1;
    private const int TypeInt = 2;
    private const int TypeFloat = 4;
    private const int TypeDouble = 5;

    private MemoryMappedFile? _mmf;
    private MemoryMappedViewAccessor? _acc;
    private Dictionary<string, VarInfo>? _vars;
    private int _mappedSessionInfoUpdate = int.MinValue; // force initial var-map build
    private int _mappedNumVars = -1;

    public bool IsAttached => _acc != null;

    /// <summary>Test seam: seed an already-open accessor over synthetic content.</summary>
    internal void AttachForTest(MemoryMappedViewAccessor accessor)
    {
        // Disposes any existing mapping before swapping in the test accessor.
        Detach();
        _acc = accessor;
    }

    public bool TryAttach()
    {
        if (IsAttached) return true;

        try
        {
            _mmf = MemoryMappedFile.OpenExisting(MapName, MemoryMappedFileRights.Read);
            _acc = _mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            // Resets the tracking fields so the first read after re-attaching always rebuilds the
            // map.
            _vars = null;
            _mappedSessionInfoUpdate = int.MinValue;
            _mappedNumVars = -1;
            return true;
        }
        catch (FileNotFoundException)
        {
            // iRacing not running.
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

    public bool TryRead(out IRacingSample sample)
    {
        sample = default;
        if (_acc is null)
        {
            return false; // not attached
        }

        try
        {
            int status = _acc.ReadInt32(OffStatus);
            if ((status & StatusConnected) == 0)
            {
                // Returns true with Connected false, so callers can tell an idle sim from a failed
                // read.
                sample = new IRacingSample(false, false, false, 0, 0, 0, 0, 0, 0);
                return true;
            }

            int sessionInfoUpdate = _acc.ReadInt32(OffSessionInfoUpdate);
            int numVars = _acc.ReadInt32(OffNumVars);
            // Variable offsets can move when the session info counter or the variable count
            // changes, so the name map is rebuilt then.
            if (_vars is null || sessionInfoUpdate != _mappedSessionInfoUpdate || numVars != _mappedNumVars)
            {
                _vars = BuildVarMap(numVars);
                _mappedSessionInfoUpdate = sessionInfoUpdate;
                _mappedNumVars = numVars;
            }

            // Up to 3 attempts to catch a stable buffer (the sim writes between ticks).
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // A bad header count is clamped to 1..4 so the scan never reads past the four-slot
                // buffer array; zero still scans slot 0.
                int numBuf = Math.Clamp(_acc.ReadInt32(OffNumBuf), 1, MaxBufs);
                int latest = 0;
                int latestTick = int.MinValue;
                for (int i = 0; i < numBuf; i++)
                {
                    int tick = _acc.ReadInt32(OffVarBufArray + (i * VarBufStride));
                    // Strict comparison keeps the lowest index on tied ticks, and starting from
                    // int.MinValue guarantees the first slot is always picked.
                    if (tick > latestTick)
                    {
                        latestTick = tick;
                        latest = i;
                    }
                }

                int bufOffset = _acc.ReadInt32(OffVarBufArray + (latest * VarBufStride) + 4);

                // Defaults to on-track when the variable is absent or isn't bool-typed.
                bool isOnTrack = ReadBool(bufOffset, "IsOnTrack", true);
                // HasData covers only Speed and Brake; a missing Throttle, RPM or Gear leaves 0
                // without clearing it.
                bool ok = TryReadFloat(bufOffset, "Speed", out double speedMs);
                ok &= TryReadFloat(bufOffset, "Brake", out double brake);
                TryReadFloat(bufOffset, "Throttle", out double throttle);
                TryReadFloat(bufOffset, "RPM", out double rpm);
                int gear = ReadInt(bufOffset, "Gear", 0);

                // Re-read the tick count: if it changed, the sim wrote over us — retry.
                int tickAfter = _acc.ReadInt32(OffVarBufArray + (latest * VarBufStride));
                // The same slot's tick is read again; a change means the sim rewrote the buffer
                // while the fields were read, so the values may be mixed across ticks.
                if (tickAfter != latestTick)
                {
                    continue;
                }

                sample = new IRacingSample(true, ok, isOnTrack, latestTick,
                    speedMs, throttle, brake, gear, rpm);
                return true;
            }

            // Reached only after three torn reads in a row.
            return false; // no stable snapshot this tick
        }
        catch
        {
            // Never throw into the polling loop; mid-read death = skip this tick.
            return false;
        }
    }

    private Dictionary<string, VarInfo> BuildVarMap(int numVars)
    {
        var map = new Dictionary<string, VarInfo>(StringComparer.Ordinal);
        MemoryMappedViewAccessor acc = _acc!;
        int headerOffset = acc.ReadInt32(OffVarHeaderOffset);
        // Bounds the loop against a corrupt count; a negative count yields an empty map.
        numVars = Math.Clamp(numVars, 0, 5000);

        byte[] name = new byte[VarNameMaxLen];
        for (int i = 0; i < numVars; i++)
        {
            int vh = headerOffset + (i * VarHeaderStride);
            int type = acc.ReadInt32(vh);
            int offset = acc.ReadInt32(vh + 4);
            acc.ReadArray(vh + VarNameOffset, name, 0, VarNameMaxLen);
            string varName = DecodeAscii(name);
            if (varName.Length > 0)
            {
                // Empty names are skipped; on a duplicate name the later header wins.
                map[varName] = new VarInfo(type, offset);
            }
        }

        return map;
    }

    private bool TryReadFloat(int bufOffset, string name, out double value)
    {
        value = 0;
        if (_vars is null || !_vars.TryGetValue(name, out VarInfo info))
        {
            return false;
        }

        // Int-typed variables widen to double; an unknown type reads as 0 but still reports
        // success.
        value = info.Type switch
        {
            TypeFloat => _acc!.ReadSingle(bufOffset + info.Offset),
            TypeDouble => _acc!.ReadDouble(bufOffset + info.Offset),
            TypeInt => _acc!.ReadInt32(bufOffset + info.Offset),
            _ => 0,
        };
        return true;
    }

    private int ReadInt(int bufOffset, string name, int fallback)
    {
        if (_vars is null || !_vars.TryGetValue(name, out VarInfo info))
        {
            return fallback;
        }

        if (info.Type != TypeInt)
        {
            return fallback;
        }

        return _acc!.ReadInt32(bufOffset + info.Offset);
    }

    private bool ReadBool(int bufOffset, string name, bool fallback)
    {
        if (_vars is null || !_vars.TryGetValue(name, out VarInfo info))
        {
            return fallback;
        }

        if (info.Type != TypeBool)
        {
            return fallback;
        }

        // A bool variable occupies one byte; any nonzero value is true.
        return _acc!.ReadByte(bufOffset + info.Offset) != 0;
    }

    private static string DecodeAscii(byte[] bytes)
    {
        // Names are NUL-terminated unless they fill all 32 bytes.
        int len = Array.IndexOf(bytes, (byte)0);
        if (len < 0)
        {
            len = bytes.Length;
        }

        return len == 0 ? string.Empty : Encoding.ASCII.GetString(bytes, 0, len);
    }

    public void Detach()
    {
        // The view is disposed before the file it was created from.
        _acc?.Dispose();
        _acc = null;
        _mmf?.Dispose();
        _mmf = null;
        _vars = null;
    }

    public void Dispose() => Detach();

    private readonly record struct VarInfo(int Type, int Offset);
}
