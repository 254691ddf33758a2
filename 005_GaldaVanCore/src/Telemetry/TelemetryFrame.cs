/*
 * One telemetry sample from a game: session flags, speed, pedal inputs, longitudinal G, gear and
 * engine speed, all fixed at construction.
 */
namespace GaldaVan.Core.Telemetry;

public sealed class TelemetryFrame
{
    public string GameId { get; init; } = string.Empty;

    public DateTimeOffset Timestamp { get; init; }

    public bool IsGameRunning { get; init; }

    public bool IsSessionActive { get; init; }

    public bool IsPaused { get; init; }

    public TelemetryWaitReason WaitReason { get; init; }

    public double SpeedKmh { get; init; }

    public double Brake { get; init; }

    public double Throttle { get; init; }

    public double LongitudinalG { get; init; }

    public int Gear { get; init; }

    public double Rpm { get; init; }

    public double MaxRpm { get; init; }

    /// <summary>
    /// Only GameId and the current UTC time are set, so every flag is false, every number is zero
    /// and WaitReason keeps its enum default.
    /// </summary>
    public static TelemetryFrame Empty(string gameId)
    {
        return new TelemetryFrame { GameId = gameId, Timestamp = DateTimeOffset.UtcNow };
    }
}
