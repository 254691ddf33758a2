/*
 * Immutable record of the targeted game's detection, process and session flags, why telemetry is
 * waiting, and when a frame last arrived.
 */
namespace GaldaVan.Core.Telemetry;

public sealed record GameStatus
{
    public string GameId { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public bool IsDetected { get; init; }

    public bool IsRunning { get; init; }

    public bool IsSessionActive { get; init; }

    public TelemetryWaitReason WaitReason { get; init; }

    public DateTimeOffset? LastFrameAt { get; init; }
}
