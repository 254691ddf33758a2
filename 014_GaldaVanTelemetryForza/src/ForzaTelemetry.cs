/*
 * Immutable result of one parsed packet, with speed in km/h and throttle and brake from 0 to 1.
 */
namespace GaldaVan.Telemetry.Forza;

public readonly record struct ForzaTelemetry(
    bool IsRaceOn,
    double SpeedKmh,
    double Throttle,
    double Brake,
    int Gear,
    double Rpm);
