using System.Text.Json.Serialization;

namespace GaldaVan.Core.Settings;

/// <summary>
/// Controls the safety of the diagnostics report generated on demand: which optional sections
/// are included and whether machine-specific identifiers (COM port, firmware version) are
/// exported.
/// </summary>
public sealed class DiagnosticsSettings
{
    /// <summary>
    /// The only switch that starts off; every report section below defaults to included.
    /// </summary>
    [JsonPropertyName("verboseTrackingLog")]
    public bool VerboseTrackingLog { get; set; }

    [JsonPropertyName("includeSettingsSnapshot")]
    public bool IncludeSettingsSnapshot { get; set; } = true;

    [JsonPropertyName("includeTelemetryStatus")]
    public bool IncludeTelemetryStatus { get; set; } = true;

    [JsonPropertyName("includeDeviceStatus")]
    public bool IncludeDeviceStatus { get; set; } = true;

    /// <summary>
    /// When false, the COM port and firmware version are kept out of the exported report.
    /// </summary>
    [JsonPropertyName("includeMachineIdentifiers")]
    public bool IncludeMachineIdentifiers { get; set; } = true;
}
