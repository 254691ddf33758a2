/*
 * Searches for a Richard Burns Rally install folder, recognised by the INI file plus one of two
 * game executables. Candidates come first from the caller's located directories. Next come the
 * immediate subfolders of steamapps\common under Steam's own folder, taken from the current user's
 * registry. Last come the subfolders under each library listed in libraryfolders.vdf. The first
 * match wins. Steam roots are produced lazily, so the VDF file is read only when earlier roots
 * give no match. Failures are logged at debug level and the result is null, not an exception.
 */
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace GaldaVan.Telemetry.RichardBurnsRally;

/// <summary>Locates the Richard Burns Rally install folder on Windows by checking the given located
/// directories first, then Steam's install location and its library folders. Returns <c>null</c> on any
/// other platform.</summary>
[SupportedOSPlatform("windows")]
internal static class RbrInstallLocator
{
    private const string ConfigFileName = "RichardBurnsRally.ini";
    private static readonly string[] ExeNames = ["RichardBurnsRally_SSE.exe", "RichardBurnsRally.exe"];

    public static string? TryFindInstallDirectory(ILogger logger, IReadOnlyList<string>? locatedDirectories = null)
    {
        // The platform attribute does not stop calls at run time; this check makes other systems
        // return null.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        try
        {
            // A null list is treated as empty, so the search goes straight to Steam.
            foreach (var dir in locatedDirectories ?? [])
            {
                if (LooksLikeRbrInstall(dir))
                {
                    return dir;
                }
            }
            foreach (var library in EnumerateSteamLibraryRoots(logger))
            {
                var commonDir = Path.Combine(library, "steamapps", "common");
                if (!Directory.Exists(commonDir))
                {
                    continue;
                }
                // The helper's try covers only starting the enumeration. Errors raised while
                // iterating reach the outer catch and end the whole search with null.
                foreach (var dir in SafeEnumerateDirectories(commonDir, logger))
                {
                    if (LooksLikeRbrInstall(dir))
                    {
                        return dir;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "RBR install auto-detection failed; manual NGP telemetry setup is still available");
        }
        return null;
    }

    /// <summary>
    /// Both parts are required: a folder with an executable but no INI is not treated as an
    /// install.
    /// </summary>
    internal static bool LooksLikeRbrInstall(string dir)
        => File.Exists(Path.Combine(dir, ConfigFileName)) && Array.Exists(ExeNames, exe => File.Exists(Path.Combine(dir, exe)));

    private static IEnumerable<string> EnumerateSteamLibraryRoots(ILogger logger)
    {
        var steamPath = GetSteamInstallPath();
        if (steamPath is null)
        {
            yield break;
        }
        // Steam's own folder is checked before any library from the VDF file.
        yield return steamPath;

        var vdfPath = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
        foreach (var library in ParseLibraryFoldersVdf(vdfPath, logger))
        {
            yield return library;
        }
    }

    private static string? GetSteamInstallPath()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            if (key?.GetValue("SteamPath") is not string path || string.IsNullOrWhiteSpace(path))
            {
                return null;
            }
            // Any '/' is turned into the platform separator before the folder is checked.
            path = path.Replace('/', Path.DirectorySeparatorChar);
            return Directory.Exists(path) ? path : null;
        }
        catch
        {
            // Registry access can fail in sandboxed/non-standard environments — fall back to manual setup.
            return null;
        }
    }

    /// <summary>Extracts each library root's <c>"path"</c> value from Steam's <c>libraryfolders.vdf</c>.
    /// Backslashes in VDF <c>"path"</c> values are doubled as escapes, which must be undone before use.</summary>
    internal static IEnumerable<string> ParseLibraryFoldersVdf(string vdfPath, ILogger logger)
    {
        if (!File.Exists(vdfPath))
        {
            yield break;
        }
        string[] lines;
        try
        {
            lines = File.ReadAllLines(vdfPath);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Could not read Steam libraryfolders.vdf at {Path}", vdfPath);
            yield break;
        }
        foreach (var rawLine in lines)
        {
            var trimmed = rawLine.Trim();
            if (!trimmed.StartsWith("\"path\"", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Example line "path" tab tab "D:\\Games" splits into path, the tabs and D:\\Games.
            // The last part is the value, and its doubled backslashes collapse to D:\Games. An
            // empty value gives only two parts and is skipped.
            var parts = trimmed.Split('"', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 3)
            {
                var path = parts[^1].Replace(@"\\", @"\");
                // Libraries that no longer exist on disk are left out.
                if (Directory.Exists(path))
                {
                    yield return path;
                }
            }
        }
    }

    private static IEnumerable<string> SafeEnumerateDirectories(string root, ILogger logger)
    {
        try
        {
            return Directory.EnumerateDirectories(root);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Could not list {Root}", root);
            return [];
        }
    }
}
