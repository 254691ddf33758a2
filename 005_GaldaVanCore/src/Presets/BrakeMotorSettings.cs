using System.Text.Json.Serialization;

namespace GaldaVan.Core.Presets;

/// <summary>
/// Masking / cue-extraction settings for the triangle brake motor. None of these fields ever
/// reach the device — the host owns all of the remapping (see effects-protocol.md §3).
/// </summary>
public sealed class BrakeMotorSettings
{
    /// <summary>Regenerative/EV models only; combustion models leave it off.</summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; } = true;

    /// <summary>Overall go/no-go gate scale. 0 silences everything below the gate.</summary>
    [JsonPropertyName("strength")]
    public double Strength { get; init; } = 1.0;

    /// <summary>Below this much |longitudinal G| nothing is extracted.</summary>
    [JsonPropertyName("onsetG")]
    public double OnsetG { get; init; } = 0.30;

    /// <summary>At or above this much |longitudinal G|, the cue reaches maximum.</summary>
    [JsonPropertyName("fullScaleG")]
    public double FullScaleG { get; init; } = 1.40;

    /// <summary>Exponent: 1 = linear, higher = gentler start.</summary>
    [JsonPropertyName("curve")]
    public double Curve { get; init; } = 1.35;

    /// <summary>No cue below walking pace. Hysteresis around it: 40% down / 50% up.</summary>
    [JsonPropertyName("minSpeedKmh")]
    public double MinSpeedKmh { get; init; } = 10;

    /// <summary>
    /// Vehicle floor: the HV motor can always turn a wheel, so a stationary vehicle needs
    /// a floor well above the motor's own limp minimum to stay distinguishable from it.
    /// </summary>
    [JsonPropertyName("minIntensity")]
    public double MinIntensity { get; init; } = 0.05;

    /// <summary>Headroom cap — never buzz the hand/wrist hard.</summary>
    [JsonPropertyName("maxIntensity")]
    public double MaxIntensity { get; init; } = 1.0;

    /// <summary>Smooths ABS sawtooth and sim load-shedding noise.</summary>
    [JsonPropertyName("smoothingMs")]
    public int SmoothingMs { get; init; } = 80;

    /// <summary>Optional slower ramp-down for the brake motor.</summary>
    [JsonPropertyName("releaseMs")]
    public int ReleaseMs { get; init; } = 250;

    /// <summary>
    /// Shape of the fall-back to zero once the computed target drops — the same three
    /// curves the save file has always offered, now reachable from the picker.
    /// </summary>
    [JsonPropertyName("releaseCurve")]
    [JsonConverter(typeof(BrakeReleaseCurveJsonConverter))]
    public BrakeReleaseCurve ReleaseCurve { get; init; } = BrakeReleaseCurve.EaseOut;

    /// <summary>
    /// Felt intensity at the point where the release tail begins handing off to the drain.
    /// Release *time* discriminates poorly to the wrist on a Quest (sub-10 Hz, masked by
    /// the platform render clock); intensity can only brake or play by hand, whose receptor
    /// density resolves the tail. 0.85 = entirely Band A (8-20 Hz, Quest-renderable); below
    /// 0.1 = entirely Band B at high intensity. Higher ceiling → longer ramp → brake-tail
    /// read up close, piano-note read at distance. See firmware docs/effects-protocol.md §8.
    /// </summary>
    [JsonPropertyName("releaseFeltFloor")]
    public double ReleaseFeltFloor { get; init; } = 0.10;

    /// <summary>
    /// Upper end of the felt-intensity band. If it is not above ReleaseFeltFloor, the sanitizer
    /// resets both to 0.10 and 0.85.
    /// </summary>
    [JsonPropertyName("releaseFeltCeiling")]
    public double ReleaseFeltCeiling { get; init; } = 0.85;

    /// <summary>Slow idle rumble (≤25 Hz by design — the one thing that survives a render clock).</summary>
    [JsonPropertyName("rampUpMs")]
    public int RampUpMs { get; init; } = 40;

    /// <summary>
    /// The sanitizer clamps this to 0..2000 ms, the same as RampUpMs.
    /// </summary>
    [JsonPropertyName("rampDownMs")]
    public int RampDownMs { get; init; } = 100;
}

/// <summary>
/// <see cref="BrakeReleaseCurve"/> has shipped as a bare integer since the enum existed
/// (<c>"releaseCurve": 3</c> in a handed-in settings file), and as its own name in every
/// file this app itself writes. This converter accepts both rather than forcing a
/// migration on every existing user's settings — a change to <c>BrakeMotorController</c>
/// alone would have silently started *honouring* their already-saved preference instead.
/// </summary>
public sealed class BrakeReleaseCurveJsonConverter : JsonConverter<BrakeReleaseCurve>
{
    /// <summary>
    /// Used for an unknown name, an undefined or non-Int32 number, or any other token kind, so one
    /// bad value never fails the whole load.
    /// </summary>
    private const BrakeReleaseCurve Default = BrakeReleaseCurve.EaseOut;

    public override BrakeReleaseCurve Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options)
    {
        // Names match case-insensitively; a bare number must be a defined member. This keeps
        // hand-edited files and files this app writes readable alike.
        return reader.TokenType switch
        {
            System.Text.Json.JsonTokenType.String =>
                Enum.TryParse(reader.GetString(), ignoreCase: true, out BrakeReleaseCurve fromName)
                    ? fromName
                    : Default,
            System.Text.Json.JsonTokenType.Number =>
                reader.TryGetInt32(out var numeric) && Enum.IsDefined(typeof(BrakeReleaseCurve), numeric)
                    ? (BrakeReleaseCurve)numeric
                    : Default,
            _ => SkipAndDefault(ref reader),
        };
    }

    /// <summary>
    /// Skip moves the reader past a whole object or array, so it ends on that value's last token as
    /// a converter must. Without it the surrounding deserialization would continue mid-value.
    /// </summary>
    private static BrakeReleaseCurve SkipAndDefault(ref System.Text.Json.Utf8JsonReader reader)
    {
        reader.Skip();
        return Default;
    }

    public override void Write(
        System.Text.Json.Utf8JsonWriter writer,
        BrakeReleaseCurve value,
        System.Text.Json.JsonSerializerOptions options)
    {
        // Always writes the name, so a value read as a bare number is written back in name form.
        writer.WriteStringValue(value.ToString());
    }
}
