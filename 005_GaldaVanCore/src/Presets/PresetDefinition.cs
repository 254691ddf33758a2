using System.Text.Json.Serialization;

namespace GaldaVan.Core.Presets;

/// <summary>
/// One preset file (<c>*.preset.json</c>). Schema v2 is the multi-channel preset the
/// firmware's device-side preset bank and CATALOG command are built around: a global master
/// intensity, a safety envelope, and named per-actuator effect settings.
/// </summary>
public sealed record PresetDefinition
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = 2;

    [JsonPropertyName("presetId")]
    public string PresetId { get; init; } = string.Empty;

    [JsonPropertyName("displayName")]
    public Dictionary<string, string> DisplayName { get; init; } = new();

    [JsonPropertyName("description")]
    public Dictionary<string, string> Description { get; init; } = new();

    [JsonPropertyName("isBuiltIn")]
    public bool IsBuiltIn { get; init; }

    [JsonPropertyName("createdUtc")]
    public DateTimeOffset? CreatedUtc { get; init; }

    /// <summary>
    /// The sanitizer clamps this to 0..1; NaN or infinity falls back to 0.75.
    /// </summary>
    [JsonPropertyName("masterIntensity")]
    public double MasterIntensity { get; init; } = 0.75;

    [JsonPropertyName("safety")]
    public SafetySettings Safety { get; init; } = new();

    [JsonPropertyName("effects")]
    public EffectsSettings Effects { get; init; } = new();

    /// <summary>
    /// Resolve the display name for a UI culture, falling back to the neutral English entry
    /// and then to the bare preset id.
    /// </summary>
    public string GetDisplayName(string culture)
    {
        // Exact culture key only: "de-DE" does not match a "de" entry. The second lookup is always
        // "en-US".
        if (DisplayName.TryGetValue(culture, out var exact))
            return exact;

        if (DisplayName.TryGetValue("en-US", out var neutral))
            return neutral;

        return PresetId;
    }

    /// <summary>
    /// Same lookup order as GetDisplayName, but it ends in an empty string rather than the preset
    /// id.
    /// </summary>
    public string GetDescription(string culture)
    {
        if (Description.TryGetValue(culture, out var exact))
            return exact;

        if (Description.TryGetValue("en-US", out var neutral))
            return neutral;

        return string.Empty;
    }
}
