/*
 * Checks the [NGP] keys of the game's INI file and, when needed, rewrites them so the game sends
 * UDP telemetry to loopback on a given port. EnsureConfigured gets the install folder from
 * RbrInstallLocator and reads every line. It finds the [NGP] section with TryFindNgpSection, reads
 * the current values, and then skips, does nothing, or rewrites. A rewrite copies the line list
 * and replaces or appends each of the three keys inside the section. It then backs the file up
 * once and writes all lines back. A key matches by its trimmed, case-insensitive name before the
 * first '='; lines starting with ';' or '#' are ignored.
 */
using Microsoft.Extensions.Logging;

namespace GaldaVan.Telemetry.RichardBurnsRally;

/// <summary>Enables the UDP telemetry keys (<c>udpTelemetry</c>, <c>udpTelemetryAddress</c>,
/// <c>udpTelemetryPort</c>) in the <c>[NGP]</c> section of RBR's <c>RichardBurnsRally.ini</c> — with a
/// backed-up-first, minimal-diff rewrite that leaves the rest of the file untouched.</summary>
internal static class RbrConfigWriter
{
    private const string ConfigFileName = "RichardBurnsRally.ini";
    private const string LoopbackAddress = "127.0.0.1";

    /// <param name="locatedDirectories">Install folders found on disk. Checked before the registry/Steam-library
    /// scan.</param>
    public static RbrConfigResult EnsureConfigured(int udpPort, ILogger logger, IReadOnlyList<string> locatedDirectories)
        => EnsureConfigured(udpPort, logger, RbrInstallLocator.TryFindInstallDirectory(logger, locatedDirectories));

    /// <summary>
    /// The directory is already resolved here; null means detection found nothing. The checks run
    /// in a fixed order: conflict first, then already configured, then rewrite.
    /// </summary>
    internal static RbrConfigResult EnsureConfigured(int udpPort, ILogger logger, string? installDir)
    {
        if (installDir is null)
        {
            // Not every RBR install can be auto-detected — point the user at the config file instead of
            // leaving silence.
            logger.LogDebug("RBR install folder not auto-detected — enable NGP UDP telemetry manually (RSFLauncher > Telemetry, or RichardBurnsRally.ini [NGP] udpTelemetry=1) and point it at port {Port}.", udpPort);
            return RbrConfigResult.InstallNotFound;
        }

        var configPath = Path.Combine(installDir, ConfigFileName);
        if (!File.Exists(configPath))
        {
            logger.LogWarning("RBR install folder found ({Dir}) but {File} is missing — configure NGP UDP telemetry manually.", installDir, ConfigFileName);
            return RbrConfigResult.ConfigFileMissing;
        }

        try
        {
            var lines = File.ReadAllLines(configPath).ToList();
            if (!TryFindNgpSection(lines, out _, out _))
            {
                logger.LogWarning("{Path} has no [NGP] section yet — launch RBR at least once with the NGP plugin enabled, then restart GaldaVan's feedback to auto-configure telemetry.", configPath);
                return RbrConfigResult.NgpSectionMissing;
            }

            var (enabled, existingAddress, existingPort) = ReadCurrentNgpTelemetryValues(lines);
            // A conflict needs udpTelemetry to be non-zero and a non-zero port that differs from
            // ours, e.g. enabled on 5000 while we want 6000. A disabled entry, a missing port or
            // port 0 falls through and is overwritten.
            if (enabled && existingPort is { } p && p != 0 && p != udpPort)
            {
                // Another tool already occupies a different port — overwriting it silently would break
                // that other tool, so leave it alone and let the user resolve it.
                logger.LogWarning("RBR NGP UDP telemetry is already enabled on a different port ({ExistingPort}) in {Path} — leaving it untouched so another tool isn't broken. Change [NGP] udpTelemetryPort to {Port} yourself if you want GaldaVan to receive RBR telemetry.", p, configPath, udpPort);
                return RbrConfigResult.ConflictingPortConfigured;
            }

            if (enabled && string.Equals(existingAddress, LoopbackAddress, StringComparison.OrdinalIgnoreCase) && existingPort == udpPort)
            {
                logger.LogInformation("RBR NGP UDP telemetry already configured for GaldaVan on port {Port}.", udpPort);
                return RbrConfigResult.AlreadyConfigured;
            }

            // BackupOnce handles its own exceptions, so a failed backup is only logged and the
            // write still goes ahead.
            BackupOnce(configPath, logger);
            File.WriteAllLines(configPath, SetNgpTelemetryValues(lines, udpPort));
            logger.LogInformation("Configured RBR NGP UDP telemetry for GaldaVan on port {Port} ({Path}). Restart RBR to apply.", udpPort, configPath);
            return RbrConfigResult.Configured;
        }
        catch (Exception ex)
        {
            // Covers reading, parsing and writing the INI; any exception here becomes Error
            // instead of reaching the provider.
            logger.LogWarning(ex, "Failed to configure RBR NGP UDP telemetry ({Path})", configPath);
            return RbrConfigResult.Error;
        }
    }

    /// <summary>
    /// Each match overwrites the earlier one, so if a key is repeated, the last occurrence in the
    /// section is what gets read. An unparseable udpTelemetry leaves the previous value, and false
    /// if none. Names are compared whole, so udpTelemetryAddress never matches udpTelemetry.
    /// </summary>
    private static (bool Enabled, string? Address, int? Port) ReadCurrentNgpTelemetryValues(List<string> lines)
    {
        var enabled = false;
        string? address = null;
        int? port = null;
        if (!TryFindNgpSection(lines, out var start, out var end))
        {
            return (enabled, address, port);
        }
        for (var i = start + 1; i < end; i++)
        {
            if (TryReadKeyValue(lines[i], "udpTelemetry", out var value))
            {
                if (int.TryParse(value, out var v))
                {
                    enabled = v != 0;
                }
            }
            else if (TryReadKeyValue(lines[i], "udpTelemetryAddress", out value))
            {
                address = value;
            }
            else if (TryReadKeyValue(lines[i], "udpTelemetryPort", out value) && int.TryParse(value, out var p))
            {
                port = p;
            }
        }
        return (enabled, address, port);
    }

    /// <summary>
    /// Works on a copy, so the caller's list is unchanged. end is passed by ref because each insert
    /// moves the section boundary. Example: [NGP] at index 3 and the next header at 7, with no keys
    /// present. The keys land at 7, 8 and 9, and the next header moves to 10.
    /// </summary>
    private static List<string> SetNgpTelemetryValues(List<string> lines, int udpPort)
    {
        var result = new List<string>(lines);
        if (!TryFindNgpSection(result, out var start, out var end))
        {
            return result;
        }
        SetOrInsertKey(result, start, ref end, "udpTelemetry", "1");
        SetOrInsertKey(result, start, ref end, "udpTelemetryAddress", LoopbackAddress);
        SetOrInsertKey(result, start, ref end, "udpTelemetryPort", udpPort.ToString());
        return result;
    }

    /// <summary>Sets <paramref name="key"/> anywhere in the NGP section (replacing the first occurrence,
    /// inserted at the end of the section if missing); <paramref name="sectionEnd"/> is advanced by one per
    /// insertion so the bounds stay valid across multiple keys added in sequence.</summary>
    private static void SetOrInsertKey(List<string> lines, int sectionStart, ref int sectionEnd, string key, string value)
    {
        // Only the first match in the section is rewritten, and the whole line is replaced, so
        // spacing around '=' is lost. Later duplicates stay as they are.
        for (var i = sectionStart + 1; i < sectionEnd; i++)
        {
            if (TryReadKeyValue(lines[i], key, out _))
            {
                lines[i] = $"{key}={value}";
                return;
            }
        }
        // When [NGP] is the last section, sectionEnd equals Count and the key is appended at the
        // end of the file.
        lines.Insert(sectionEnd, $"{key}={value}");
        sectionEnd++;
    }

    /// <summary>
    /// Uses only the first [NGP] header. The section ends at the next line that looks like any
    /// header, or at the end of the file.
    /// </summary>
    private static bool TryFindNgpSection(List<string> lines, out int sectionStart, out int sectionEnd)
    {
        sectionStart = -1;
        sectionEnd = lines.Count;
        for (var i = 0; i < lines.Count; i++)
        {
            if (!IsSectionHeader(lines[i], "NGP"))
            {
                continue;
            }
            sectionStart = i;
            sectionEnd = lines.Count;
            for (var j = i + 1; j < lines.Count; j++)
            {
                if (IsAnySectionHeader(lines[j]))
                {
                    sectionEnd = j;
                    break;
                }
            }
            return true;
        }
        return false;
    }

    private static bool IsSectionHeader(string line, string name)
    {
        var trimmed = line.Trim();
        // Length > 2 requires a name, and the name is trimmed, so "[ ngp ]" matches.
        // IsAnySectionHeader also accepts "[]" as a boundary.
        return trimmed.Length > 2 && trimmed[0] == '[' && trimmed[^1] == ']' && string.Equals(trimmed[1..^1].Trim(), name, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsAnySectionHeader(string line)
    {
        var trimmed = line.Trim();
        return trimmed.Length >= 2 && trimmed[0] == '[' && trimmed[^1] == ']';
    }

    private static bool TryReadKeyValue(string line, string key, out string value)
    {
        value = "";
        var trimmed = line.Trim();
        if (trimmed.Length == 0 || trimmed[0] == ';' || trimmed[0] == '#')
        {
            return false;
        }
        // Splits at the first '=', so the value may itself contain '='. "udpTelemetry = 1" reads
        // as key udpTelemetry, value 1.
        var equalsIndex = trimmed.IndexOf('=');
        if (equalsIndex < 0)
        {
            return false;
        }
        if (!string.Equals(trimmed[..equalsIndex].Trim(), key, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        value = trimmed[(equalsIndex + 1)..].Trim();
        return true;
    }

    private static void BackupOnce(string configPath, ILogger logger)
    {
        // An existing backup is never replaced, so it keeps the file as it was before the first
        // rewrite. Later rewrites are not backed up.
        var backupPath = configPath + ".galdavan-backup";
        if (File.Exists(backupPath))
        {
            return;
        }
        try
        {
            File.Copy(configPath, backupPath);
            logger.LogInformation("Backed up {Path} to {Backup} before first modification.", configPath, backupPath);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not back up {Path} before modifying it", configPath);
        }
    }
}
