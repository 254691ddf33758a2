using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;

namespace GaldaVan.Telemetry.Shared.SharedMemory;

/// <summary>
/// Maps the Assetto Corsa shared-memory physics packet (and the optional graphics
/// packet) to a <see cref="TelemetryFrame"/>.
///
/// IsSessionActive either follows the graphics STATUS (only LIVE is active; PAUSE
/// sets IsPaused) or is decided by the caller, who passes it together with an
/// externally derived longitudinal G.
///
/// Longitudinal G is either read from one of the AccG* channels via
/// <see cref="LongitudinalGFromAccG"/> or supplied by the caller (for example by
/// differentiating SpeedKmh).
/// </summary>
public static class AcTelemetryMapper
{
    public const int AcStatusOff = 0;
    public const int AcStatusReplay = 1;
    public const int AcStatusLive = 2;
    public const int AcStatusPause = 3;

    /// <summary>
    /// AcPhysics carries no rev limit, so frames report this ceiling unless the caller passes
    /// maxRpm.
    /// </summary>
    private const double DefaultMaxRpm = 9000;

    /// <summary>
    /// Longitudinal G from the chosen accG axis (0 = x, 1 = y, otherwise z), optionally inverted.
    /// </summary>
    public static double LongitudinalGFromAccG(in AcPhysics physics, int axisIndex, bool invert)
    {
        // Any index other than 0 or 1, including negative or out-of-range values, selects z.
        var raw = axisIndex switch
        {
            0 => physics.AccGx,
            1 => physics.AccGy,
            _ => physics.AccGz
        };
        return invert ? -raw : raw;
    }

    /// <summary>
    /// Edge path: session state from the graphics status, longitudinal G from the
    /// configured accG axis.
    /// </summary>
    public static TelemetryFrame FromAcStructs(
        string gameId,
        in AcPhysics physics,
        in AcGraphics graphics,
        int longitudinalAxisIndex,
        bool invertLongitudinal,
        double maxRpm = DefaultMaxRpm)
    {
        var gForce = LongitudinalGFromAccG(physics, longitudinalAxisIndex, invertLongitudinal);
        // IsPaused is set only for PAUSE. REPLAY and OFF leave both flags false.
        return Build(gameId, physics, gForce,
            isSessionActive: graphics.Status == AcStatusLive,
            isPaused: graphics.Status == AcStatusPause,
            maxRpm: maxRpm);
    }

    /// <summary>
    /// Edge path when longitudinal G is derived outside (speed differentiation).
    /// isSessionActive: the caller decides.
    /// </summary>
    public static TelemetryFrame FromAcStructs(
        string gameId,
        in AcPhysics physics,
        double longitudinalG,
        bool isSessionActive,
        double maxRpm = DefaultMaxRpm)
    {
        // Without a graphics status this path never reports IsPaused.
        return Build(gameId, physics, longitudinalG, isSessionActive, isPaused: false, maxRpm: maxRpm);
    }

    public static TelemetryFrame EmptyFrame(
        string gameId,
        bool gameRunning,
        bool sessionActive,
        TelemetryWaitReason waitReason = TelemetryWaitReason.None)
    {
        // Only these fields are set, so speed, pedals, gear and RPM are left unset.
        return new TelemetryFrame
        {
            Timestamp = DateTimeOffset.UtcNow,
            GameId = gameId,
            IsGameRunning = gameRunning,
            IsSessionActive = sessionActive,
            WaitReason = waitReason
        };
    }

    private static TelemetryFrame Build(
        string gameId,
        in AcPhysics physics,
        double longitudinalG,
        bool isSessionActive,
        bool isPaused,
        double maxRpm)
    {
        // IsGameRunning is always true because a packet was read. Gear is the game value minus
        // one; for example, a raw 2 becomes 1.
        return new TelemetryFrame
        {
            Timestamp = DateTimeOffset.UtcNow,
            GameId = gameId,
            IsGameRunning = true,
            IsSessionActive = isSessionActive,
            IsPaused = isPaused,
            SpeedKmh = physics.SpeedKmh,
            Brake = physics.Brake,
            Throttle = physics.Gas,
            LongitudinalG = longitudinalG,
            Gear = physics.Gear - 1,
            Rpm = physics.Rpms,
            MaxRpm = maxRpm
        };
    }
}
