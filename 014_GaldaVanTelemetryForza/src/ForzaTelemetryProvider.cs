/*
 * Turns each UDP datagram from the base class into a TelemetryFrame. ForzaPacketParser rejects
 * unknown packet sizes. An accepted packet's speed goes to LongitudinalEstimator for the G value,
 * and the parsed fields are copied into the frame with throttle and brake clamped.
 */
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Telemetry.Shared;
using GaldaVan.Telemetry.Shared.Udp;

namespace GaldaVan.Telemetry.Forza;

public sealed class ForzaTelemetryProvider : UdpTelemetryProviderBase
{
    /// <summary>
    /// The parser reads no maximum RPM, so every frame reports this fixed value.
    /// </summary>
    private const double PlaceholderMaxRpm = 9000.0;

    public ForzaTelemetryProvider(
        ILogger logger,
        ISettingsStore settings,
        GameProcessDetector processDetector)
        : base(logger, settings, "forza", displayName: "Forza Motorsport / Horizon", processDetector)
    {
    }

    protected override bool TryParseFrame(ReadOnlySpan<byte> data, out TelemetryFrame? frame)
    {
        frame = null;

        if (!ForzaPacketParser.TryRead(data, out var parsed))
        {
            return false;
        }

        // Only accepted packets reach the estimator, so rejected datagrams never affect its input.
        var longitudinalG = LongitudinalEstimator.Update(parsed.SpeedKmh, DateTimeOffset.UtcNow);

        // A received packet means the game is running, and pause is never reported as true.
        frame = new TelemetryFrame
        {
            Timestamp = DateTimeOffset.UtcNow,
            GameId = "forza",
            IsGameRunning = true,
            IsSessionActive = parsed.IsRaceOn,
            IsPaused = false,
            SpeedKmh = parsed.SpeedKmh,
            Brake = Math.Clamp(parsed.Brake, 0.0, 1.0),
            Throttle = Math.Clamp(parsed.Throttle, 0.0, 1.0),
            LongitudinalG = longitudinalG,
            Gear = parsed.Gear,
            Rpm = parsed.Rpm,
            MaxRpm = PlaceholderMaxRpm
        };

        return true;
    }
}
