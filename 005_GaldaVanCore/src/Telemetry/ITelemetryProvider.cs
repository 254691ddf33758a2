/*
 * A game's telemetry source: identified, started, stopped, and read as an async stream of frames.
 */
namespace GaldaVan.Core.Telemetry;

public interface ITelemetryProvider
{
    string GameId { get; }
    string DisplayName { get; }
    Task StartAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
    IAsyncEnumerable<TelemetryFrame> ReadFramesAsync(CancellationToken cancellationToken);
}
