using System.Text.Json.Serialization;

namespace GaldaVan.Core.Presets;

/// <summary>
/// Host-owned gear-shift kick. Each is one fixed trapezoidal pulse owned end to end by the
/// host — the device just receives single-shot commands and never sees a pattern, a
/// sequencer, or a gear number.
/// </summary>
public sealed class GearChangeKickSettings
{
    /// <summary>
    /// The sanitizer copies this as-is; only the numeric fields are range-checked.
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; } = true;

    /// <summary>Scale applied to the fixed kick shape.</summary>
    [JsonPropertyName("strength")]
    public double Strength { get; init; } = 0.65;

    /// <summary>
    /// Full length of the trapezoid; the sanitizer clamps it and both ramps to 0..2000 ms.
    /// </summary>
    [JsonPropertyName("pulseDurationMs")]
    public int PulseDurationMs { get; init; } = 120;

    [JsonPropertyName("rampUpMs")]
    public int RampUpMs { get; init; } = 25;

    [JsonPropertyName("rampDownMs")]
    public int RampDownMs { get; init; } = 70;

    /// <summary>Stops a noisy in-game gear button press from spamming the actuator.</summary>
    [JsonPropertyName("cooldownMs")]
    public int CooldownMs { get; init; } = 250;
}
