using System.IO.MemoryMappedFiles;

namespace GaldaVan.Telemetry.Shared.SharedMemory;

/// <summary>
/// Reads the leading fields of the Assetto Corsa physics and graphics pages from the maps
/// <c>{prefix}physics</c> and <c>{prefix}graphics</c>. <see cref="TryAttach"/> returns false while
/// the game has not published them (and off Windows, where named maps do not exist);
/// <see cref="Detach"/> releases the maps so the reader can attach again.
/// </summary>
public sealed class AcSharedMemoryReader : IDisposable
{
    private readonly string _mapPrefix;

    private MemoryMappedFile? _physicsMmf;
    private MemoryMappedFile? _graphicsMmf;
    private MemoryMappedViewAccessor? _physicsAcc;
    private MemoryMappedViewAccessor? _graphicsAcc;

    public AcSharedMemoryReader(string mapPrefix)
    {
        _mapPrefix = mapPrefix;
    }

    public bool IsAttached => _physicsAcc is not null && _graphicsAcc is not null;

    /// <summary>Test seam: binds two accessors laid out as the physics and graphics pages.</summary>
    internal void AttachForTest(MemoryMappedViewAccessor physics, MemoryMappedViewAccessor graphics)
    {
        Detach();
        _physicsAcc = physics;
        _graphicsAcc = graphics;
    }

    /// <summary>Opens both maps if not attached yet. False while they are not available.</summary>
    public bool TryAttach()
    {
        if (IsAttached) return true;
        try
        {
            _physicsMmf = MemoryMappedFile.OpenExisting(_mapPrefix + "physics", MemoryMappedFileRights.Read);
            _graphicsMmf = MemoryMappedFile.OpenExisting(_mapPrefix + "graphics", MemoryMappedFileRights.Read);
            _physicsAcc = _physicsMmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            _graphicsAcc = _graphicsMmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            return true;
        }
        catch (Exception ex) when (ex is FileNotFoundException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            Detach();
            return false;
        }
    }

    /// <summary>Copies both pages. False when not attached or the maps went away mid-read.</summary>
    public bool TryRead(out AcPhysics physics, out AcGraphics graphics)
    {
        physics = default;
        graphics = default;
        if (_physicsAcc is null || _graphicsAcc is null) return false;
        try
        {
            _physicsAcc.Read(0, out physics);
            _graphicsAcc.Read(0, out graphics);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Detach()
    {
        _physicsAcc?.Dispose();
        _physicsAcc = null;
        _graphicsAcc?.Dispose();
        _graphicsAcc = null;
        _physicsMmf?.Dispose();
        _physicsMmf = null;
        _graphicsMmf?.Dispose();
        _graphicsMmf = null;
    }

    public void Dispose() => Detach();
}
