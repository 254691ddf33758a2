using System.Text.Json.Serialization;

namespace GaldaVan.Core.Presets;

/// <summary>
/// Host-side per-actuator tuning from schema v2. The gear-change kick is a host side-channel
/// plug-in: signal derivation on the host (gear-number parsing), actuator control on the
/// device (the CMD_GEAR_KICK command). The brake motor now has real effect fields here too.
/// The continuous telemetry map, vibration map, and Eco-Drive continue to be deferred.
/// </summary>
public sealed record EffectsSettings
{
    /// <summary>
    /// A null read from JSON is replaced with defaults by PresetSanitizer, so sanitized presets
    /// never carry a null section.
    /// </summary>
    [JsonPropertyName("gearChangeKick")]
    public GearChangeKickSettings GearChangeKick { get; init; } = new();

    [JsonPropertyName("brakeMotor")]
    public BrakeMotorSettings BrakeMotor { get; init; } = new();
}
