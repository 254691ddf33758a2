namespace GaldaVan.Core.Telemetry;

/// <summary>
/// Single source of truth for telemetry game id strings shared between
/// <see cref="ITelemetryProviderDescriptor.GameId"/>, the game catalog, and
/// game-specific special cases.
/// </summary>
public static class GameIds
{
    /// <summary>
    /// Const values are embedded in calling assemblies at build time, so changing an id requires
    /// rebuilding its users.
    /// </summary>
    public const string Fake = "fake";
    public const string AssettoCorsa = "assetto-corsa";
    /// <summary>
    /// Ids are not always spelled from the name: this one is the short form.
    /// </summary>
    public const string AssettoCorsaCompetizione = "acc";
    public const string AssettoCorsaRally = "ac-rally";
    public const string AssettoCorsaEvo = "ac-evo";
    public const string IRacing = "iracing";
    public const string F1 = "f1";
    public const string DirtRally = "dirt-rally";
    public const string Dirt4 = "dirt-4";
    public const string Wrc = "wrc";
    public const string Forza = "forza";
    public const string Automobilista2 = "automobilista-2";
    public const string ProjectCars2 = "project-cars-2";
    public const string RaceRoom = "raceroom";
    public const string RFactor2 = "rfactor2";
    public const string LeMansUltimate = "le-mans-ultimate";
    public const string RichardBurnsRally = "richard-burns-rally";
}
