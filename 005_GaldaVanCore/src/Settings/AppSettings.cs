/*
 * Holds the application's persisted settings as a tree of mutable classes. Their JSON names come
 * from JsonPropertyName attributes, and every property has a default, so a fresh instance is
 * usable at once. Normalize repairs a loaded tree in place: it recreates null sub-objects, fills
 * blank strings and forces numeric fields back into range, then returns the same instance for
 * chaining. Clone makes an independent copy by a JSON round trip through the same attributes.
 * TelemetrySettings also answers lookups over the remembered game executables and matches game IDs
 * without regard to case.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GaldaVan.Core.Settings;

public sealed class AppSettings
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// When a loaded JSON document has no schemaVersion, the deserializer leaves the initializer
    /// value, so such a file reads as CurrentSchemaVersion.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    [JsonPropertyName("language")]
    public string Language { get; set; } = "system";

    [JsonPropertyName("theme")]
    public string Theme { get; set; } = "system";

    [JsonPropertyName("activePresetId")]
    public string ActivePresetId { get; set; } = "balanced";

    [JsonPropertyName("device")]
    public DeviceSettings Device { get; set; } = new();

    [JsonPropertyName("telemetry")]
    public TelemetrySettings Telemetry { get; set; } = new();

    [JsonPropertyName("diagnostics")]
    public DiagnosticsSettings Diagnostics { get; set; } = new();

    [JsonPropertyName("updates")]
    public UpdateSettings Updates { get; set; } = new();

    [JsonPropertyName("firmware")]
    public FirmwareSettings Firmware { get; set; } = new();

    [JsonPropertyName("launchOnStartup")]
    public bool LaunchOnStartup { get; set; }

    [JsonPropertyName("startMinimized")]
    public bool StartMinimized { get; set; }

    [JsonPropertyName("minimizeToTray")]
    public bool MinimizeToTray { get; set; }

    [JsonPropertyName("closeToTray")]
    public bool CloseToTray { get; set; }

    public static AppSettings CreateDefault() => new();

    public AppSettings Clone()
    {
        // Serializing and then deserializing copies every JSON-mapped property into new objects,
        // so the nested settings and the executable list are not shared with the source.
        var json = JsonSerializer.Serialize(this);
        // Deserialize returns null only for a JSON null, which serializing this instance does not
        // produce; the fallback keeps the result non-null.
        return JsonSerializer.Deserialize<AppSettings>(json) ?? CreateDefault();
    }

    public AppSettings Normalize()
    {
        // Each parent is recreated before its children are read, for example Device before
        // Device.Serial. Reordering these lines could throw a NullReferenceException on a file
        // that is missing whole sections.
        Device ??= new DeviceSettings();
        Device.Serial ??= new SerialSettings();
        Telemetry ??= new TelemetrySettings();
        Telemetry.Network ??= new TelemetryNetworkSettings();
        Diagnostics ??= new DiagnosticsSettings();
        Updates ??= new UpdateSettings();
        Firmware ??= new FirmwareSettings();

        if (string.IsNullOrWhiteSpace(Firmware.Channel))
        {
            Firmware.Channel = "stable";
        }

        if (string.IsNullOrWhiteSpace(Device.Mode))
        {
            Device.Mode = "serial";
        }

        if (string.IsNullOrWhiteSpace(ActivePresetId))
        {
            ActivePresetId = "balanced";
        }

        // Baud and port reset to a default instead of clamping, so 300 and 2_000_000 both become
        // 115_200. The other fields snap to the nearest bound: a ConnectionTimeoutMs of 90_000
        // becomes 60_000, and -5 becomes 0.
        Device.Serial.BaudRate = ClampBaud(Device.Serial.BaudRate);
        Device.Serial.ConnectionTimeoutMs = Clamp(Device.Serial.ConnectionTimeoutMs, min: 0, max: 60_000);
        Device.Serial.RebootDelayMs = Clamp(Device.Serial.RebootDelayMs, min: 0, max: 10_000);
        Telemetry.ProcessingHz = Clamp(Telemetry.ProcessingHz, min: 10, max: 1000);
        Telemetry.UiRefreshHz = Clamp(Telemetry.UiRefreshHz, min: 1, max: 60);
        Telemetry.LongitudinalAxisIndex = Clamp(Telemetry.LongitudinalAxisIndex, min: 0, max: 2);
        Telemetry.Network.UdpPort = ClampPort(Telemetry.Network.UdpPort);
        if (string.IsNullOrWhiteSpace(Telemetry.Network.BindAddress))
        {
            Telemetry.Network.BindAddress = "127.0.0.1";
        }

        // This runs only after Telemetry is known to be non-null, and the list is replaced by
        // whatever Sanitize returns.
        Telemetry.GameExecutables = GameExecutableSetting.Sanitize(Telemetry.GameExecutables);

        return this;
    }

    private static int ClampBaud(int baud) =>
        baud is < 1200 or > 1_000_000 ? 115_200 : baud;

    /// <summary>
    /// An out-of-range port such as 0 or 70000 falls back to 20777, the same value as the UdpPort
    /// default.
    /// </summary>
    private static int ClampPort(int port) =>
        port is < 1 or > 65535 ? 20777 : port;

    /// <summary>
    /// Returns min when value is below it, otherwise value capped at max; with min 10 and max 1000,
    /// a ProcessingHz of 5 gives 10 and 4000 gives 1000.
    /// </summary>
    private static int Clamp(int value, int min, int max)
    {
        if (value < min)
        {
            return min;
        }

        return value > max ? max : value;
    }
}

/// <summary>
/// The defaults here match the fallbacks Normalize applies, so a fresh object and a repaired one
/// agree.
/// </summary>
public sealed class DeviceSettings
{
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "serial";

    [JsonPropertyName("serial")]
    public SerialSettings Serial { get; set; } = new();
}

public sealed class SerialSettings
{
    [JsonPropertyName("portName")]
    public string? PortName { get; set; }

    [JsonPropertyName("autoDetectPort")]
    public bool AutoDetectPort { get; set; } = true;

    [JsonPropertyName("baudRate")]
    public int BaudRate { get; set; } = 115_200;

    [JsonPropertyName("autoReconnect")]
    public bool AutoReconnect { get; set; } = true;

    /// <summary>Budget allotted to each handshake/verify read attempt (milliseconds).</summary>
    [JsonPropertyName("connectionTimeoutMs")]
    public int ConnectionTimeoutMs { get; set; } = 2000;

    /// <summary>Settle delay right after opening the port, for boards that reset on DTR (milliseconds).</summary>
    [JsonPropertyName("rebootDelayMs")]
    public int RebootDelayMs { get; set; } = 2000;
}

public sealed class TelemetrySettings
{
    [JsonPropertyName("autoDetectGame")]
    public bool AutoDetectGame { get; set; } = true;

    /// <summary>True when the user picked a specific game instead of "Any".</summary>
    public bool IsGameForced(string gameId) =>
        !AutoDetectGame && string.Equals(PreferredGameId, gameId, StringComparison.OrdinalIgnoreCase);

    /// <summary>Process-name candidates remembered for a game (from its selected executables).</summary>
    public IReadOnlyList<string> LocatedProcessNamesFor(string gameId)
    {
        // Null entries are skipped. Only entries whose game ID matches without regard to case and
        // whose ProcessName is non-empty are added, in list order and with duplicates kept.
        var all = GameExecutables;
        if (all is null || all.Count == 0)
        {
            return Array.Empty<string>();
        }

        var result = new List<string>();
        foreach (var entry in all)
        {
            if (entry is not null
                && string.Equals(entry.GameId, gameId, StringComparison.OrdinalIgnoreCase)
                && entry.ProcessName.Length > 0)
            {
                result.Add(entry.ProcessName);
            }
        }

        return result;
    }

    /// <summary>Folders of this game's remembered executables — the user's install location(s).</summary>
    public IReadOnlyList<string> LocatedInstallDirectoriesFor(string gameId)
    {
        var all = GameExecutables;
        if (all is null || all.Count == 0)
        {
            return Array.Empty<string>();
        }

        var result = new List<string>();
        foreach (var entry in all)
        {
            // This uses the same filter as LocatedProcessNamesFor, so an entry with an empty
            // ProcessName adds no folder even if its Path is set.
            if (entry is null
                || !string.Equals(entry.GameId, gameId, StringComparison.OrdinalIgnoreCase)
                || entry.ProcessName.Length == 0)
            {
                continue;
            }

            // A bare file name gives an empty directory and a root path gives null, and both fail
            // the whitespace check, so "game.exe" adds nothing. Two executables in one folder add
            // that folder twice.
            var directory = Path.GetDirectoryName(entry.Path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                result.Add(directory);
            }
        }

        return result;
    }

    [JsonPropertyName("preferredGameId")]
    public string PreferredGameId { get; set; } = "assetto-corsa";

    /// <summary>
    /// Executables the user pointed GaldaVan at. Process detection uses these names instead of
    /// relying on a guessed install path.
    /// </summary>
    [JsonPropertyName("gameExecutables")]
    public List<GameExecutableSetting> GameExecutables { get; set; } = [];

    [JsonPropertyName("processingHz")]
    public int ProcessingHz { get; set; } = 100;

    [JsonPropertyName("uiRefreshHz")]
    public int UiRefreshHz { get; set; } = 10;

    [JsonPropertyName("longitudinalAxisIndex")]
    public int LongitudinalAxisIndex { get; set; } = 2;

    [JsonPropertyName("longitudinalInvert")]
    public bool LongitudinalInvert { get; set; } = true;

    [JsonPropertyName("network")]
    public TelemetryNetworkSettings Network { get; set; } = new();
}

public sealed class TelemetryNetworkSettings
{
    [JsonPropertyName("udpPort")]
    public int UdpPort { get; set; } = 20777;

    /// <summary>
    /// Normalize puts this loopback address back when the stored value is blank.
    /// </summary>
    [JsonPropertyName("bindAddress")]
    public string BindAddress { get; set; } = "127.0.0.1";
}
