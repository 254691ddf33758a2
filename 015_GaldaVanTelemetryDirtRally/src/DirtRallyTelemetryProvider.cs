/*
 * Turns each UDP packet the parser accepts into a TelemetryFrame for the shared UDP provider base.
 * A packet the parser rejects yields no frame and false. Longitudinal G is estimated from speed
 * values instead of being read from the packet.
 */
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Telemetry.Shared;
using GaldaVan.Telemetry.Shared.Udp;

namespace GaldaVan.Telemetry.DirtRally;

public sealed class DirtRallyTelemetryProvider : UdpTelemetryProviderBase
{
    /// <summary>
    /// MaxRpm is a fixed 10000 for every frame and is not read from the packet.
    /// </summary>
    private const double PlaceholderMaxRpm = 10000;
    private readonly string _gameId;

    public DirtRallyTelemetryProvider(
        ILogger logger,
        ISettingsStore settings,
        GameProcessDetector? processDetector,
        string gameId,
        string displayName)
        : base(logger, settings, gameId, displayName, processDetector)
    {
        _gameId = gameId;
    }

    protected override bool TryParseFrame(ReadOnlySpan<byte> data, out TelemetryFrame? frame)
    {
        frame = null;

        if (!DirtRallyPacketParser.TryRead(data, out var telemetry))
            return false;

        var longitudinalG = LongitudinalEstimator.Update(telemetry.SpeedKmh, DateTimeOffset.UtcNow);

        frame = new TelemetryFrame
        {
            Timestamp = DateTimeOffset.UtcNow,
            GameId = _gameId,
            IsGameRunning = true,
            IsSessionActive = true,
            IsPaused = false,
            SpeedKmh = telemetry.SpeedKmh,
            Brake = Math.Clamp(telemetry.Brake, 0, 1),
            Throttle = Math.Clamp(telemetry.Throttle, 0, 1),
            LongitudinalG = longitudinalG,
            Gear = telemetry.Gear,
            Rpm = telemetry.Rpm,
            MaxRpm = PlaceholderMaxRpm
        };

        return true;
    }
}
