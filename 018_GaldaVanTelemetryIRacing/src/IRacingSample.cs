namespace GaldaVan.Telemetry.IRacing;

/// <summary>One polled iRacing tick, already unit-normalised at the source:
/// speed is metres/second exactly as the wire emits it (no conversion),
/// throttle/brake are 0–1 ratios.</summary>
public readonly record struct IRacingSample(
    bool Connected,
    bool HasData,
    bool IsOnTrack,
    int TickCount,
    double SpeedMs,
    double Throttle,
    double Brake,
    int Gear,
    double Rpm
);
