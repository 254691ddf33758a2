using System;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace GaldaVan.App.Games;

public static class GameCoverImage
{
    private const string BaseUri = "avares://GaldaVan/Assets/Games/";
    /// <summary>
    /// Covers are decoded straight to 360 px wide, and the height follows the aspect ratio.
    /// </summary>
    private const int DecodeWidth = 360;
    /// <summary>
    /// The order sets the fallback priority when the given extension has no asset.
    /// </summary>
    private static readonly string[] Extensions = [".jpg", ".jpeg", ".png", ".webp"];

    /// Loads a bundled game cover by file name (the <c>Game.CoverFileName</c> value, e.g. <c>"acc.jpg"</c>).
    /// If <paramref name="coverFileName"/> doesn't resolve, retries by swapping the extension across the
    /// supported formats. Returns null when no cover exists.
    /// When <paramref name="greyscale"/> is true, the result is a desaturated copy.
    public static Bitmap? TryLoad(string? coverFileName, bool greyscale)
    {
        if (string.IsNullOrWhiteSpace(coverFileName)) return null;
        var uri = ResolveExistingUri(coverFileName);
        if (uri is null) return null;

        Bitmap? source = null;
        try
        {
            using var stream = AssetLoader.Open(uri);
            source = Bitmap.DecodeToWidth(stream, DecodeWidth);
            // The caller owns the returned bitmap. On the greyscale path it gets the copy, and the
            // decoded source is released below.
            return greyscale ? ToGreyscale(source) : source;
        }
        catch
        {
            // A failed decode or greyscale pass counts as no cover, the same as a missing asset.
            return null;
        }
        finally
        {
            // Only the greyscale path disposes source here. Otherwise source is the return value
            // and must stay alive.
            if (greyscale)
                source?.Dispose();
        }
    }

    private static Uri? ResolveExistingUri(string coverFileName)
    {
        var direct = UriIfExists(coverFileName);
        if (direct is not null) return direct;

        // For example, a missing "acc.png" retries acc.jpg, acc.jpeg, acc.png and acc.webp in that
        // order.
        var baseName = Path.GetFileNameWithoutExtension(coverFileName);
        if (string.IsNullOrWhiteSpace(baseName)) return null;

        foreach (var ext in Extensions)
        {
            var candidate = UriIfExists(baseName + ext);
            if (candidate is not null) return candidate;
        }
        return null;
    }

    internal static Uri? UriIfExists(string fileName)
    {
        try
        {
            // Names that make the Uri constructor throw are treated as not found.
            var uri = new Uri(BaseUri + fileName);
            return AssetLoader.Exists(uri) ? uri : null;
        }
        catch
        {
            return null;
        }
    }

    // Produces a desaturated copy of the decoded cover; the source bitmap is left untouched.
    // Pixels are copied out via a managed buffer, greyed, then written into the new bitmap.
    internal static Bitmap ToGreyscale(Bitmap source)
    {
        var size = source.PixelSize;
        if (size.Width <= 0 || size.Height <= 0)
            return source;

        var dest = new WriteableBitmap(size, new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using var locked = dest.Lock();
        int rowBytes = locked.RowBytes;
        // The destination's stride is used both to copy out and to write back, so any row padding
        // lines up.
        int byteCount = rowBytes * size.Height;
        var buffer = new byte[byteCount];

        // Pinned so CopyPixels can write through a raw address without the GC moving the array.
        var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            var fullRect = new PixelRect(size);
            source.CopyPixels(fullRect, handle.AddrOfPinnedObject(), byteCount, rowBytes);
            ApplyGreyscale(buffer, size.Width, size.Height, rowBytes);
            Marshal.Copy(buffer, 0, locked.Address, byteCount);
        }
        finally
        {
            handle.Free();
        }

        return dest;
    }

    internal static void ApplyGreyscale(byte[] buffer, int width, int height, int stride)
    {
        for (int y = 0; y < height; y++)
        {
            int row = y * stride;
            for (int x = 0; x < width; x++)
            {
                // Bgra8888 stores B, G, R, A per pixel. Alpha at o + 3 is left unchanged.
                int o = row + x * 4;
                byte b = buffer[o];
                byte g = buffer[o + 1];
                byte r = buffer[o + 2];
                // Rec.601 luma approximated in 8-bit integer: 0.299R + 0.587G + 0.114B.
                int lum = (r * 77 + g * 150 + b * 29) >> 8;
                // The weights sum to 256, so white maps to 255 and never overflows. As a weighted
                // average, premultiplied values stay at or below alpha.
                buffer[o] = (byte)lum;
                buffer[o + 1] = (byte)lum;
                buffer[o + 2] = (byte)lum;
            }
        }
    }
}
