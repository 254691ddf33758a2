/*
 * Holds one decoded packet: speed in km/h, throttle, brake, normalized gear and scaled RPM.
 */
using GaldaVan.Core.Telemetry;

namespace GaldaVan.Telemetry.DirtRally;

public readonly record struct DirtRallyTelemetry(
    double SpeedKmh,
    double Throttle,
    double Brake,
    int Gear,
    double Rpm);
