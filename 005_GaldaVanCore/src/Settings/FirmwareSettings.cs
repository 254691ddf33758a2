using System.Text.Json.Serialization;

namespace GaldaVan.Core.Settings;

/// <summary>
/// Firmware maintenance state. Never auto-flashes — every flash is a deliberate,
/// confirmed user action. The last-known-good index is remembered per board family so
/// "Restore last known good" knows what to flash back to.
/// </summary>
public sealed class FirmwareSettings
{
    /// <summary>Stable / Beta / Dev. Defaults to Stable.</summary>
    [JsonPropertyName("channel")]
    public string Channel { get; set; } = "stable";

    /// <summary>Override for firmware-service.json, for advanced / internal testing only.</summary>
    [JsonPropertyName("feedUrl")]
    public string FeedUrl { get; set; } = string.Empty;

    /// <summary>boardFamily -> firmware version last confirmed good on this PC.</summary>
    [JsonPropertyName("lastKnownGood")]
    public Dictionary<string, string> LastKnownGood { get; set; } = [];

    /// <summary>Remembers the last port the tool came to as application firmware.</summary>
    [JsonPropertyName("lastTargetPort")]
    public string? LastTargetPort { get; set; }

    /// <summary>
    /// Version reported by the ESP32 on the previous connection. When the reported version
    /// changes, the board reset on its own — the cue to start the 10-second stability
    /// window. Empty until the first application handshake is seen.
    /// </summary>
    [JsonPropertyName("lastSeenAppFirmware")]
    public string LastSeenAppFirmware { get; set; } = string.Empty;

    /// <summary>
    /// Version the user explicitly asked to flash back to. While set, automatic updates
    /// are suppressed so a rollback cannot be silently undone.
    /// </summary>
    [JsonPropertyName("pendingFlashVersion")]
    public string PendingFlashVersion { get; set; } = string.Empty;
}
