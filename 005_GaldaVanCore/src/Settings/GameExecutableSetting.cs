/*
 * Stores one game-id and executable-path pair, and derives a process name from the path's file
 * name without its extension. The process name is empty when the path is not a usable .exe path.
 * Sanitize turns a loaded list into trimmed, deduplicated entries capped at MaxEntries, and drops
 * entries with a blank id or an unusable path.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace GaldaVan.Core.Settings;

/// <summary>
/// A user-configured executable path for a known game and its selected executable.
/// </summary>
public sealed class GameExecutableSetting
{
    /// <summary>
    /// Maximum number of game executable overrides to keep.
    /// </summary>
    public const int MaxEntries = 32;

    [JsonPropertyName("gameId")]
    public string GameId { get; set; } = string.Empty;

    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    [JsonIgnore]
    public string ProcessName
    {
        get
        {
            // Recomputed from Path on every read and never serialized, so it cannot drift from
            // Path; for example "D:/Games/Car.exe" gives "Car".
            return TryGetProcessName(Path, out var processName) ? processName : string.Empty;
        }
    }

    public static bool TryGetProcessName(string? path, out string processName)
    {
        processName = string.Empty;
        if (string.IsNullOrWhiteSpace(path))
            return false;

        if (path.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
            return false;

        // Runs on the untrimmed path, so trailing whitespace after ".exe" makes the path fail even
        // though the name is trimmed afterwards.
        if (!path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return false;

        var normalizedProcessName = System.IO.Path.GetFileNameWithoutExtension(path.Trim());
        if (string.IsNullOrWhiteSpace(normalizedProcessName))
            return false;

        processName = normalizedProcessName;
        return true;
    }

    public static List<GameExecutableSetting> Sanitize(IEnumerable<GameExecutableSetting>? entries)
    {
        var result = new List<GameExecutableSetting>();
        if (entries is null)
            return result;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            if (entry is null || string.IsNullOrWhiteSpace(entry.GameId))
                continue;

            if (!TryGetProcessName(entry.Path, out var processName))
                continue;

            // The key is case-insensitive and uses only the file name, so the same exe name in two
            // folders for one game counts as a duplicate, and the first entry wins.
            var key = $"{entry.GameId.Trim()}|{processName}";
            if (!seen.Add(key))
                continue;

            result.Add(new GameExecutableSetting
            {
                GameId = entry.GameId.Trim(),
                Path = entry.Path.Trim(),
            });

            // Checked after adding, so at most MaxEntries are kept and any remaining input is
            // ignored.
            if (result.Count >= MaxEntries)
                break;
        }

        return result;
    }
}
