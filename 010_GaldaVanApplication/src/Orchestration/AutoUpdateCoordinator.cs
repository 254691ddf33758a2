namespace GaldaVan.Application.Orchestration;

using Microsoft.Extensions.Logging;
using GaldaVan.Application.State;
using GaldaVan.Core.Devices.Firmware;
using GaldaVan.Core.Settings;
using GaldaVan.Core.State;
using GaldaVan.Core.Telemetry;
using GaldaVan.Core.Updates;

public sealed class AutoUpdateCoordinator : IDisposable, IUpdateInstaller
{
    private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);
    private static readonly TimeSpan MinBackoff = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromHours(1);

    private readonly IUpdateService _updates;
    private readonly ISettingsStore _settings;
    private readonly ITelemetryProviderRegistry _games;
    private readonly IAppStateService _state;
    private readonly IFlashInProgressGate _flashGate;
    private readonly IFirmwareCatalog _catalog;
    private readonly FeedbackRuntimeService _runtime;
    private readonly ILogger<AutoUpdateCoordinator> _logger;
    private readonly CancellationTokenSource _cts = new();
    private Task? _loop;
    private int _started;
    private int _installing;
    private volatile bool _windowHidden;

    public AutoUpdateCoordinator(
        IUpdateService updates,
        ISettingsStore settings,
        ITelemetryProviderRegistry games,
        IAppStateService state,
        IFlashInProgressGate flashGate,
        IFirmwareCatalog catalog,
        FeedbackRuntimeService runtime,
        ILogger<AutoUpdateCoordinator> logger)
    {
        _updates = updates;
        _settings = settings;
        _games = games;
        _state = state;
        _flashGate = flashGate;
        _catalog = catalog;
        _runtime = runtime;
        _logger = logger;
    }

    public void NotifyWindowHidden(bool hidden) => _windowHidden = hidden;

    public void Start()
    {
        // Only the first call starts the loop; later calls do nothing.
        if (Interlocked.Exchange(ref _started, 1) != 0)
            return;
        _loop = Task.Run(() => RunLoopAsync(_cts.Token));
    }

    public async Task StopAsync()
    {
        // Cancel can throw once Dispose has run, so it is wrapped here.
        try { _cts.Cancel(); } catch { /* already disposed */ }
        var loop = _loop;
        if (loop is not null)
        {
            try { await loop.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _logger.LogDebug(ex, "Auto-update loop ended with an error"); }
        }
    }

    public void Dispose()
    {
        try { _cts.Cancel(); } catch { /* already disposed */ }
        // Dispose waits at most 2 s for the loop and never longer.
        try { _loop?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        _cts.Dispose();
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        // Prime the firmware catalog before the first update check.
        try { await _catalog.LoadAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogDebug(ex, "Firmware catalog preload failed (non-fatal)"); }

        // Being cancelled during the startup delay ends the loop before any check.
        try { await Task.Delay(InitialDelay, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { return; }

        // Backoff sequence on repeated failures: 5, 10, 20, 40, then 60 minutes for every later
        // retry.
        var backoff = MinBackoff;
        // The first cycle is the start-up check, which Updates.CheckOnStartup can turn off.
        var startup = true;
        while (!ct.IsCancellationRequested)
        {
            var delay = CheckInterval;
            try
            {
                // Settings are read each cycle, so enabling or disabling updates takes effect on
                // the next wake-up. While disabled the loop still wakes every 4 h.
                if (_settings.Current.Updates.Enabled && (!startup || _settings.Current.Updates.CheckOnStartup))
                {
                    var result = await _updates.CheckForUpdatesAsync(manual: false, ct).ConfigureAwait(false);
                    if (result.Availability == UpdateAvailability.Failed)
                    {
                        // Network/origin hiccup: retry sooner with bounded backoff instead of
                        // waiting the full 4 h for a transient blip to self-heal.
                        delay = backoff;
                        backoff = NextBackoff(backoff);
                    }
                    else
                    {
                        // Any check that did not fail resets the backoff, even when no update is
                        // found.
                        backoff = MinBackoff;
                        if (result.Availability == UpdateAvailability.UpdateAvailable)
                        {
                            // Silent auto-install, only when enabled and the conditions below hold.
                            await TryAutoInstallAsync(result, ct).ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Auto-update cycle failed");
                // Unexpected errors share the failure backoff, so a persistently throwing cycle
                // retries at most hourly.
                delay = backoff;
                backoff = NextBackoff(backoff);
            }

            startup = false;
            try { await Task.Delay(delay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Doubling capped at MaxBackoff: 40 min would become 80 min but is held at 60 min.
    /// </summary>
    private static TimeSpan NextBackoff(TimeSpan current) =>
        TimeSpan.FromTicks(Math.Min(MaxBackoff.Ticks, current.Ticks * 2L));

    private async Task TryAutoInstallAsync(UpdateCheckResult result, CancellationToken ct)
    {
        // Pre-download gate (conditions can change before the background download).
        if (!ShouldAutoInstall(result))
            return;
        // Auto-install is silent, so the download reports no progress.
        if (!await _updates.DownloadUpdatesAsync(null, ct).ConfigureAwait(false))
            return;
        // Re-check: the conditions may have changed during the download.
        if (!ShouldAutoInstall(result))
        {
            _logger.LogInformation("Auto-update: conditions changed during download; deferring the install.");
            return;
        }
        _logger.LogInformation("Auto-update: installing {Version} and restarting.", result.AvailableVersion);
        await InstallAndRestartAsync(ct).ConfigureAwait(false);
    }

    public async Task InstallAndRestartAsync(CancellationToken cancellationToken = default)
    {
        // Re-entrancy guard: prevents a second concurrent install/shutdown (auto-install
        // firing while the user manually clicks "Update now") which would race/corrupt.
        if (Interlocked.Exchange(ref _installing, 1) != 0)
        {
            _logger.LogInformation("Update install already in progress; ignoring the re-entrant request.");
            return;
        }
        try
        {
            // A manual request may arrive before anything is downloaded. A failed download returns
            // early, and the finally block still clears the guard.
            if (!_updates.IsUpdateReady)
            {
                if (!await _updates.DownloadUpdatesAsync(null, cancellationToken).ConfigureAwait(false))
                    return;
            }

            // The runtime stop is bounded so that neither it nor the callers
            // awaiting this method can hang.
            try
            {
                using var stopCts =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The 3 s cap applies on top of the caller's token, so either one ends the stop.
                stopCts.CancelAfter(TimeSpan.FromSeconds(3));
                await _runtime.StopAsync(stopCts.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed stop leaves runtime/device work running while the
                // updater applies the pending version — abort instead of
                // restarting onto an unstopped runtime.
                _logger.LogError(ex, "Failed to stop the runtime before applying the update; aborting the restart.");
                return;
            }
            // Relaunch minimized when the window is hidden, but keep the visible
            // window otherwise.
            var relaunchArgs = _windowHidden ? new[] { "--minimized" } : null;
            // Reached only after the runtime stopped without error.
            _updates.ApplyUpdatesAndRestart(relaunchArgs);
        }
        finally
        {
            // Cleared on every exit path, so an aborted or failed attempt does not block a later
            // install.
            Interlocked.Exchange(ref _installing, 0);
        }
    }

    private bool ShouldAutoInstall(UpdateCheckResult result) =>
        EvaluateAutoInstall(_settings.Current.Updates.AutoInstall, result.Availability,
            result.IncludesFirmware, IsGameRunning(), IsRuntimeBusy(), _flashGate.IsFlashing);

    /// <summary>
    /// Pure gate: silent auto-install is opt-in (<c>autoInstall</c>), only proceeds for a
    /// NON-firmware update, and NEVER fires while a flash or game session is active
    /// nor while the runtime is busy.
    /// </summary>
    public static bool EvaluateAutoInstall(bool autoInstall, UpdateAvailability availability,
        bool includesFirmware, bool gameRunning, bool runtimeBusy, bool flashing) =>
        autoInstall
        && availability == UpdateAvailability.UpdateAvailable
        && !includesFirmware
        && !flashing
        && !runtimeBusy
        && !gameRunning;

    /// <summary>A device session is active (or the runtime is mid-start/stop).</summary>
    private bool IsRuntimeBusy()
    {
        var g = _state.Current;
        // Starting and Stopping count as busy because a transition is under way.
        if (g.Status is RuntimeStatus.Starting or RuntimeStatus.Stopping)
            return true;
        if (g.GameStatus.IsRunning || g.GameStatus.IsSessionActive)
            return true;
        return false;
    }

    /// <summary>
    /// Fail-closed: if the game check throws, assume a game IS running so a blocked read
    /// defers the install rather than clobbering a live session.
    /// </summary>
    private bool IsGameRunning()
    {
        try { return _games.IsAnyGameRunning(); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Game-activity check failed; assuming a game is running (fail-closed).");
            return true;
        }
    }
}
