using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;
using GaldaVan.Telemetry.Shared;
using GaldaVan.Telemetry.Shared.Udp;

namespace GaldaVan.Telemetry.RichardBurnsRally;

/// <summary>Richard Burns Rally telemetry — a UDP datagram source handled by
/// <see cref="UdpTelemetryProviderBase"/>. <see cref="TelemetryFrame.MaxRpm"/> is a placeholder because
/// the UDP stream doesn't carry the car's real redline.</summary>
public sealed class RbrTelemetryProvider : UdpTelemetryProviderBase
{
    /// <summary>A deliberate placeholder, not a real RBR redline.</summary>
    private const double PlaceholderMaxRpm = 9000;

    private readonly ILogger<RbrTelemetryProvider> _logger;
    private readonly ISettingsStore _settings;

    public RbrTelemetryProvider(ILogger<RbrTelemetryProvider> logger, ISettingsStore settings, GameProcessDetector processDetector)
        : base(logger, settings, "richard-burns-rally", "Richard Burns Rally", processDetector)
    {
        _logger = logger;
        _settings = settings;
    }

    /// <summary>
    /// The result is ignored because the writer already logs every outcome. A rewritten ini only
    /// takes effect after RBR restarts.
    /// </summary>
    protected override void ResetState()
    {
        var settings = _settings.Current.Telemetry;
        // Located install folders are checked first; otherwise the install is searched via Steam.
        RbrConfigWriter.EnsureConfigured(settings.Network.UdpPort, _logger, settings.LocatedInstallDirectoriesFor("richard-burns-rally"));
    }

    protected override bool TryParseFrame(ReadOnlySpan<byte> data, out TelemetryFrame? frame)
    {
        // A short packet returns false with frame left null.
        frame = null;
        if (!RbrPacketParser.TryRead(data, out var telemetry))
        {
            return false;
        }

        // RBR sends no acceleration field — derive LongitudinalG from the speed delta.
        var longitudinalG = LongitudinalEstimator.Update(telemetry.SpeedKmh, DateTimeOffset.UtcNow);

        // The packet carries no pause or session state, so those flags are fixed. Brake and
        // throttle are clamped because the raw floats are never range-checked.
        frame = new TelemetryFrame
        {
            Timestamp = DateTimeOffset.UtcNow,
            GameId = "richard-burns-rally",
            IsGameRunning = true,
            IsSessionActive = true,
            IsPaused = false,
            SpeedKmh = telemetry.SpeedKmh,
            Brake = Math.Clamp(telemetry.Brake, 0, 1),
            Throttle = Math.Clamp(telemetry.Throttle, 0, 1),
            LongitudinalG = longitudinalG,
            Gear = telemetry.Gear,
            Rpm = telemetry.Rpm,
            MaxRpm = PlaceholderMaxRpm,
        };
        return true;
    }
}
