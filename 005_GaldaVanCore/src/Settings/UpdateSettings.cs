/*
 * Serializable auto-update preferences whose defaults are: enabled, stable channel, check at
 * startup, and no automatic install.
 */
using System.Text.Json.Serialization;

namespace GaldaVan.Core.Settings;

/// <summary>
/// Controls the application auto-update feed used by the Velopack service.
/// </summary>
public sealed class UpdateSettings
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("channel")]
    public string Channel { get; set; } = "stable";

    [JsonPropertyName("checkOnStartup")]
    public bool CheckOnStartup { get; set; } = true;

    /// <summary>
    /// Off by default, while the other three switches here default to on.
    /// </summary>
    [JsonPropertyName("autoInstall")]
    public bool AutoInstall { get; set; }

    [JsonPropertyName("provider")]
    public string Provider { get; set; } = "velopack";

    [JsonPropertyName("feedUrl")]
    public string FeedUrl { get; set; } = "https://updates.vendor.example/";
}
