/*
 * Registers a custom UDP packet in the EA WRC telemetry configuration under the user's Documents
 * folder, so the game streams the fields this provider reads. EnsureConfigured first checks for
 * the telemetry folder. When the folder exists, it rewrites udp/galdavan.json from
 * WrcTelemetryStructure, then loads config.json and merges in one packet entry keyed by the
 * structure id. It writes config.json back only when a field changed, and it takes a one-time
 * backup before that first write. Each outcome, including an exception, is logged and returned as
 * a WrcConfigResult rather than thrown.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace GaldaVan.Telemetry.Wrc;

/// <summary>
/// Prepares the user's EA WRC UDP Custom Data configuration. WRC ignores
/// UDP packets sent to an arbitrary unregistered port unless a launch configuration
/// declares the structure and an enabled packet bound to that port.
/// </summary>
internal static class WrcConfigWriter
{
    /// <summary>
    /// Shared by the structure file and config.json, so the rewritten config stays indented and
    /// readable.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>
    /// Resolves the current user's Documents folder; the internal overload takes the root
    /// explicitly so it can point at any directory.
    /// </summary>
    public static WrcConfigResult EnsureConfigured(int udpPort, ILogger logger)
        => EnsureConfigured(
            udpPort,
            logger,
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));

    internal static WrcConfigResult EnsureConfigured(
        int udpPort,
        ILogger logger,
        string documentsRoot)
    {
        try
        {
            var telemetryDir = Path.Combine(
                documentsRoot,
                "My Games",
                "WRC",
                "telemetry");
            if (!Directory.Exists(telemetryDir))
            {
                logger.LogWarning(
                    "EA WRC telemetry folder not found ({Dir}). Launch EA WRC once (reach the main menu) to generate it, then restart feedback.",
                    telemetryDir);
                return WrcConfigResult.TelemetryFolderMissing;
            }

            // Written before config.json is checked, so the structure file is in place even when
            // the call returns ConfigFileMissing.
            WriteStructureFile(telemetryDir);

            var configPath = Path.Combine(telemetryDir, "config.json");
            if (!File.Exists(configPath))
            {
                logger.LogWarning(
                    "EA WRC config.json not found ({Path}). Launch EA WRC once so it generates the file, then restart feedback.",
                    configPath);
                return WrcConfigResult.ConfigFileMissing;
            }

            // Top-level JSON that is an array or scalar is left untouched here; text that cannot
            // be parsed throws and ends in the catch as Error.
            if (JsonNode.Parse(File.ReadAllText(configPath)) is not JsonObject root)
            {
                logger.LogWarning(
                    "EA WRC config.json is not a JSON object — leaving it untouched.");
                return WrcConfigResult.Error;
            }

            // MergeGaldaVanPacket changes root in memory only; false means every field already
            // matched, so the file is not rewritten.
            if (!MergeGaldaVanPacket(root, udpPort))
            {
                logger.LogInformation(
                    "EA WRC already configured for GaldaVan on UDP port {Port}.",
                    udpPort);
                return WrcConfigResult.AlreadyConfigured;
            }

            // The backup runs before the write, so the saved copy is the unmodified file; a failed
            // backup is only logged and the write still goes ahead.
            BackupOnce(configPath, logger);
            // The whole parsed tree is serialized, so keys and packets outside the GaldaVan entry
            // are kept, but the file's original layout is replaced by indented output.
            File.WriteAllText(configPath, root.ToJsonString(WriteOptions));
            logger.LogInformation(
                "EA WRC configured for GaldaVan on UDP port {Port}. Restart EA WRC to apply (it reloads config.json on launch).",
                udpPort);
            return WrcConfigResult.Configured;
        }
        catch (Exception ex)
        {
            // I/O, permission and parse failures all become a warning plus Error, so callers never
            // see an exception from this method.
            logger.LogWarning(
                ex,
                "Failed to configure EA WRC telemetry");
            return WrcConfigResult.Error;
        }
    }

    /// <summary>
    /// Creates udp/ if needed and overwrites galdavan.json on every call with the structure id and
    /// the channel names, kept in the order of WrcTelemetryStructure.Channels.
    /// </summary>
    private static void WriteStructureFile(string telemetryDir)
    {
        var udpDir = Path.Combine(telemetryDir, "udp");
        Directory.CreateDirectory(udpDir);

        var structure = new JsonObject
        {
            ["id"] = WrcTelemetryStructure.StructureId,
            ["channels"] = new JsonArray(
                WrcTelemetryStructure.Channels
                    .Select(channel => (JsonNode)JsonValue.Create(channel)!)
                    .ToArray())
        };

        File.WriteAllText(
            Path.Combine(udpDir, "galdavan.json"),
            structure.ToJsonString(WriteOptions));
    }

    /// <summary>
    /// Returns true if anything was added or changed. Example: an entry that matches everything
    /// except port 20777, with udpPort 20778, returns true and only port is rewritten.
    /// </summary>
    private static bool MergeGaldaVanPacket(JsonObject root, int udpPort)
    {
        if (root["udp"] is not JsonObject udp)
        {
            // A missing udp key, or a value that is not an object, is replaced by an empty object;
            // the same rule applies to packets below.
            udp = [];
            root["udp"] = udp;
        }

        if (udp["packets"] is not JsonArray packets)
        {
            packets = [];
            udp["packets"] = packets;
        }

        // OfType skips entries that are not objects. Only the first entry whose structure equals
        // StructureId is updated, and other packets are left alone.
        var packet = packets
            .OfType<JsonObject>()
            .FirstOrDefault(candidate =>
                (string?)candidate["structure"] == WrcTelemetryStructure.StructureId);
        var changed = false;
        if (packet is null)
        {
            // A newly added entry counts as a change even before its fields are filled.
            packet = [];
            packets.Add(packet);
            changed = true;
        }

        // The |= form still calls every setter, so all fields are written even after an earlier
        // one reported a change.
        changed |= SetString(packet, "structure", WrcTelemetryStructure.StructureId);
        changed |= SetString(packet, "packet", "session_update");
        // Loopback target, so the game sends the packet to this machine.
        changed |= SetString(packet, "ip", "127.0.0.1");
        changed |= SetInt(packet, "port", udpPort);
        changed |= SetInt(packet, "frequencyHz", 60);
        changed |= SetBool(packet, "bEnabled", true);
        return changed;
    }

    private static bool SetString(JsonObject o, string key, string value)
    {
        if ((string?)o[key] == value)
        {
            return false;
        }

        o[key] = value;
        return true;
    }

    /// <summary>
    /// A missing key, or a value that cannot be read as an int, is overwritten; an equal int leaves
    /// the node as it is.
    /// </summary>
    private static bool SetInt(JsonObject o, string key, int value)
    {
        if (o[key] is JsonValue current && current.TryGetValue(out int existing) && existing == value)
        {
            return false;
        }

        o[key] = value;
        return true;
    }

    private static bool SetBool(JsonObject o, string key, bool value)
    {
        if (o[key] is JsonValue current && current.TryGetValue(out bool existing) && existing == value)
        {
            return false;
        }

        o[key] = value;
        return true;
    }

    /// <summary>
    /// Copies config.json to a .galdavan-backup sibling only when no backup exists yet, so later
    /// runs keep the earliest copy instead of replacing it with an already modified file.
    /// </summary>
    private static void BackupOnce(string configPath, ILogger logger)
    {
        var backupPath = configPath + ".galdavan-backup";
        if (File.Exists(backupPath))
        {
            return;
        }

        try
        {
            File.Copy(configPath, backupPath);
            logger.LogInformation(
                "Backed up EA WRC config to {Backup} before first modification.",
                backupPath);
        }
        catch (Exception ex)
        {
            logger.LogWarning(
                ex,
                "Could not back up EA WRC config.json before modifying it");
        }
    }
}
