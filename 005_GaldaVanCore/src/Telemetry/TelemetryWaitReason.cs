/*
 * Why telemetry is waiting, with None when nothing applies.
 */
namespace GaldaVan.Core.Telemetry;

public enum TelemetryWaitReason
{
    None = 0,
    SharedMemoryUnavailable,
    UdpNoData,
    UdpPortInUse,
}
