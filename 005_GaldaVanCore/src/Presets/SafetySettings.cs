using System.Text.Json.Serialization;

namespace GaldaVan.Core.Presets;

/// <summary>
/// Host-side safety envelope, enforced both here and again on the device (firmware docs/
/// effects-protocol.md §0). <see cref="TelemetryTimeoutMs"/> is clamped to 50..5000 ms:
/// longer and a frozen-but-not-erroring telemetry source goes undetected for too long
/// (issue #76).
/// </summary>
public sealed class SafetySettings
{
    /// <summary>
    /// The sanitizer clamps both intensities to 0..1 and MaxPulseDurationMs to 0..2000 ms; NaN
    /// intensities return to these defaults.
    /// </summary>
    [JsonPropertyName("maxIntensity")]
    public double MaxIntensity { get; init; } = 0.85;

    [JsonPropertyName("minPulseIntensity")]
    public double MinPulseIntensity { get; init; } = 0.30;

    [JsonPropertyName("maxPulseDurationMs")]
    public int MaxPulseDurationMs { get; init; } = 250;

    [JsonPropertyName("telemetryTimeoutMs")]
    public int TelemetryTimeoutMs { get; init; } = 500;

    /// <summary>
    /// Clamped to 0..60000 ms; 0 is allowed here, unlike the telemetry timeout.
    /// </summary>
    [JsonPropertyName("deviceTimeoutMs")]
    public int DeviceTimeoutMs { get; init; } = 500;

    [JsonPropertyName("stopOnTelemetryLost")]
    public bool StopOnTelemetryLost { get; init; } = true;

    [JsonPropertyName("stopOnDeviceError")]
    public bool StopOnDeviceError { get; init; } = true;
}
