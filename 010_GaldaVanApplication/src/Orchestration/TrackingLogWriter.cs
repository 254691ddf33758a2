/*
 * Writes at most one information log line every 250 ms, holding the latest telemetry and the last
 * command from app state, and only while verbose tracking logging is on in settings.
 */
using Microsoft.Extensions.Logging;
using GaldaVan.Application.State;
using GaldaVan.Core.Diagnostics;
using GaldaVan.Core.Settings;

namespace GaldaVan.Application.Orchestration;

internal sealed class TrackingLogWriter
{
    private const int ThrottleMs = 250;

    private readonly ISettingsStore _settings;
    private readonly IAppStateService _state;
    private readonly ILogger _logger;

    private long _lastLogTicks;

    public TrackingLogWriter(ISettingsStore settings, IAppStateService state, ILogger logger)
    {
        _settings = settings;
        _state = state;
        _logger = logger;
    }

    /// <summary>
    /// Zero ticks makes the next MaybeLog call log at once.
    /// </summary>
    public void Reset() => Interlocked.Exchange(ref _lastLogTicks, 0);

    public void MaybeLog()
    {
        if (!_settings.Current.Diagnostics.VerboseTrackingLog)
            return;

        var now = DateTimeOffset.UtcNow.UtcTicks;
        var last = Interlocked.Read(ref _lastLogTicks);
        // The timestamp moves only when a line is actually written, so skipped calls do not push
        // the next log further out.
        if ((now - last) / TimeSpan.TicksPerMillisecond < ThrottleMs)
            return;
        Interlocked.Exchange(ref _lastLogTicks, now);

        var s = _state.Current;
        // A dash stands in for values not yet present in state.
        var telemetry = s.LatestTelemetry is null ? "—" : TrackingFormat.Telemetry(s.LatestTelemetry);
        var command = s.LastCommand is null ? "—" : TrackingFormat.Command(s.LastCommand);
        _logger.LogInformation("Tracking — telemetry: {Telemetry} | command: {Command}", telemetry, command);
    }
}
