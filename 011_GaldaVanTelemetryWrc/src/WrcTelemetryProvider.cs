/*
 * Turns each UDP datagram from EA WRC into a TelemetryFrame, while UdpTelemetryProviderBase
 * handles receiving. ResetState reapplies the game configuration through WrcConfigWriter, using
 * the port currently in settings. TryParseFrame decodes the fixed packet, clamps the pedals to
 * 0–1, estimates longitudinal G from successive speeds, and substitutes a placeholder maximum RPM.
 */
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Telemetry.Shared;
using GaldaVan.Telemetry.Shared.Udp;

namespace GaldaVan.Telemetry.Wrc;

/// <summary>
/// Receives the GaldaVan-specific EA WRC Custom Data packet over UDP and normalizes it into
/// the game-independent <see cref="TelemetryFrame"/>.
/// </summary>
public sealed class WrcTelemetryProvider : UdpTelemetryProviderBase
{
    // Fallback used when the packet reports no positive maximum engine RPM.
    private const double PlaceholderMaxRpm = 9000.0;
    private readonly ILogger<WrcTelemetryProvider> _logger;
    private readonly ISettingsStore _settings;

    public WrcTelemetryProvider(
        ILogger<WrcTelemetryProvider> logger,
        ISettingsStore settings,
        GameProcessDetector processDetector)
        : base(logger, settings, "wrc", "EA SPORTS WRC", processDetector)
    {
        _logger = logger;
        _settings = settings;
    }

    /// <summary>
    /// The WrcConfigResult is not used here, so the configuration outcome is visible only in the
    /// log.
    /// </summary>
    protected override void ResetState()
        => WrcConfigWriter.EnsureConfigured(
            _settings.Current.Telemetry.Network.UdpPort,
            _logger);

    protected override bool TryParseFrame(
        ReadOnlySpan<byte> data,
        out TelemetryFrame? frame)
    {
        frame = null;
        // Datagrams shorter than the packet length end here and produce no frame.
        if (!WrcPacketParser.TryRead(data, out var parsed))
        {
            return false;
        }

        // The packet has no timestamp channel, so the estimator is given the arrival time
        // alongside speed.
        var longitudinalG = LongitudinalEstimator.Update(
            parsed.SpeedKmh,
            DateTimeOffset.UtcNow);
        // Session, running and pause flags are fixed because the packet carries no channels for
        // them.
        frame = new TelemetryFrame
        {
            Timestamp = DateTimeOffset.UtcNow,
            GameId = "wrc",
            IsGameRunning = true,
            IsSessionActive = true,
            IsPaused = false,
            SpeedKmh = parsed.SpeedKmh,
            Brake = Math.Clamp(parsed.Brake, 0.0, 1.0),
            Throttle = Math.Clamp(parsed.Throttle, 0.0, 1.0),
            LongitudinalG = longitudinalG,
            Gear = parsed.Gear,
            Rpm = parsed.Rpm,
            MaxRpm = parsed.MaxRpm > 0 ? parsed.MaxRpm : PlaceholderMaxRpm
        };
        return true;
    }
}
