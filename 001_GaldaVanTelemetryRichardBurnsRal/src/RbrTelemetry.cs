namespace GaldaVan.Telemetry.RichardBurnsRally;

/// <summary>One frame of Richard Burns Rally telemetry, decoded from the binary UDP packet the game
/// emits when NGP's UDP telemetry is enabled in <c>RichardBurnsRally.ini</c> ([NGP] section —
/// <c>udpTelemetry=1</c>). Gear is normalized in <see cref="RbrPacketParser"/>.</summary>
public readonly record struct RbrTelemetry(
    double SpeedKmh,
    double Throttle,    /* 0..1 */
    double Brake,       /* 0..1 */
    int Gear,           /* already normalized to a -1/0/1/2/... scheme — see RbrPacketParser */
    double Rpm);
