using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Telemetry.Shared;
using GaldaVan.Telemetry.Shared.SharedMemory;

namespace GaldaVan.Telemetry.RaceRoom;

/// <summary>
/// RaceRoom Racing Experience telemetry provider over map "$R3E"
/// (<see cref="RaceRoomSharedMemoryReader"/>): empty frames while the player is in menus or a
/// replay, else one frame per read.
/// </summary>
public sealed class RaceRoomTelemetryProvider : SharedMemoryPollingProvider<RaceRoomSample>
{
    // Used while the game reports no maximum engine speed.
    private const double PlaceholderMaxRpm = 9000;

    private readonly RaceRoomSharedMemoryReader _reader = new();

    public RaceRoomTelemetryProvider(
        ILogger<RaceRoomTelemetryProvider> logger,
        GameProcessDetector processDetector,
        ISettingsStore settings)
        : base(logger, processDetector, settings)
    {
    }

    public override string GameId => GameIds.RaceRoom;

    public override string DisplayName => "RaceRoom Racing Experience";

    protected override string NoMemoryHint =>
        $"{DisplayName} is running but shared memory is not available yet — load a session";

    protected override bool IsAttached => _reader.IsAttached;

    protected override bool TryAttach() => _reader.TryAttach();

    protected override bool TryRead(out RaceRoomSample sample) => _reader.TryRead(out sample);

    protected override void Detach() => _reader.Detach();

    protected override TelemetryFrame? ToFrame(RaceRoomSample sample)
    {
        // Menus, replays or memory not written yet: the game still runs but nobody is driving.
        if (!sample.Connected || !sample.IsDriving)
            return null;

        var speedKmh = sample.SpeedMs * 3.6;
        return new TelemetryFrame
        {
            Timestamp = DateTimeOffset.UtcNow,
            GameId = GameId,
            IsGameRunning = true,
            IsSessionActive = true,
            IsPaused = sample.IsPaused,
            SpeedKmh = speedKmh,
            Brake = Math.Clamp(sample.Brake, 0, 1),
            Throttle = Math.Clamp(sample.Throttle, 0, 1),
            LongitudinalG = LongitudinalEstimator.Update(speedKmh, DateTimeOffset.UtcNow),
            Gear = sample.Gear,
            Rpm = sample.Rpm,
            MaxRpm = sample.MaxRpm > 0 ? sample.MaxRpm : PlaceholderMaxRpm,
        };
    }

    public override void Dispose() => _reader.Dispose();
}
