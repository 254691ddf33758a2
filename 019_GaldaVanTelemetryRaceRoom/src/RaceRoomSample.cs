namespace GaldaVan.Telemetry.RaceRoom;

/// <summary>
/// One read of the RaceRoom shared memory. Speed in m/s, pedals 0..1 (-1 = not available),
/// gear -1 reverse / 0 neutral / 1.., engine speeds already converted to RPM.
/// </summary>
public readonly record struct RaceRoomSample(
    bool Connected,
    bool IsDriving,
    bool IsPaused,
    double SpeedMs,
    double Throttle,
    double Brake,
    int Gear,
    double Rpm,
    double MaxRpm);
