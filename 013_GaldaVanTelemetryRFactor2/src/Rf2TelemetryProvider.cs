using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Telemetry.Shared;
using GaldaVan.Telemetry.Shared.SharedMemory;

namespace GaldaVan.Telemetry.RFactor2;

/// <summary>
/// rFactor 2 / Le Mans Ultimate telemetry provider over the rF2 Shared Memory Map Plugin's maps
/// (<see cref="Rf2SharedMemoryReader"/>): empty frames while the player is not on track, else one
/// frame per read with a placeholder MaxRpm. Register one instance per game via
/// <c>Rf2TelemetryRegistration</c>.
/// </summary>
public sealed class Rf2TelemetryProvider : SharedMemoryPollingProvider<Rf2Sample>
{
    // The reader does not read the rev limit, so a generic value is used.
    private const double PlaceholderMaxRpm = 9000;

    private readonly Rf2SharedMemoryReader _reader = new();

    public Rf2TelemetryProvider(
        ILogger<Rf2TelemetryProvider> logger,
        GameProcessDetector processDetector,
        ISettingsStore settings,
        string gameId,
        string displayName)
        : base(logger, processDetector, settings)
    {
        GameId = gameId;
        DisplayName = displayName;
    }

    public override string GameId { get; }

    public override string DisplayName { get; }

    protected override string NoMemoryHint =>
        $"{DisplayName} is running but shared memory is not available — enable the rF2 Shared Memory Map plugin";

    protected override bool IsAttached => _reader.IsAttached;

    protected override bool TryAttach() => _reader.TryAttach();

    protected override bool TryRead(out Rf2Sample sample) => _reader.TryRead(out sample);

    protected override void Detach() => _reader.Detach();

    protected override TelemetryFrame? ToFrame(Rf2Sample sample)
    {
        // Menus, pits or no resolved player: the game still runs but nobody is driving.
        if (!sample.Connected || !sample.OnTrack)
            return null;

        var speedKmh = sample.SpeedMs * 3.6;
        return new TelemetryFrame
        {
            Timestamp = DateTimeOffset.UtcNow,
            GameId = GameId,
            IsGameRunning = true,
            IsSessionActive = true,
            SpeedKmh = speedKmh,
            Brake = Math.Clamp(sample.Brake, 0, 1),
            Throttle = Math.Clamp(sample.Throttle, 0, 1),
            LongitudinalG = LongitudinalEstimator.Update(speedKmh, DateTimeOffset.UtcNow),
            Gear = sample.Gear,
            Rpm = sample.EngineRpm,
            MaxRpm = PlaceholderMaxRpm,
        };
    }

    public override void Dispose() => _reader.Dispose();
}
