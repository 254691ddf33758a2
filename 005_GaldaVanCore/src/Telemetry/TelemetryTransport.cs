/*
 * Channels telemetry can arrive over: synthetic, shared memory, or UDP.
 */
namespace GaldaVan.Core.Telemetry;

public enum TelemetryTransport
{
    Synthetic = 0,
    SharedMemory,
    Udp,
}
