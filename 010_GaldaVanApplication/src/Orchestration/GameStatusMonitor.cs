/*
 * Runs a background loop that reads a status-only telemetry provider and writes GameStatus into
 * app state, but only while the runtime status is Stopped. Start subscribes to state changes and
 * evaluates the current status. Each later change either starts a loop with its own
 * CancellationTokenSource or cancels the running one. A loop reads frames until the provider ends
 * or fails, stops and disposes it, waits RestartDelayMs and tries again. _gate guards _started,
 * _disposed, _cts and _loop, and DisposeAsync cancels the loop and waits up to two seconds for it.
 */
using Microsoft.Extensions.Logging;
using GaldaVan.Application.State;
using GaldaVan.Core.Settings;
using GaldaVan.Core.State;
using GaldaVan.Core.Telemetry;

namespace GaldaVan.Application.Orchestration;

/// <summary>
/// Keeps GameStatus in app state live from a status-only provider while the runtime status is
/// Stopped, and stops otherwise.
/// </summary>
public sealed class GameStatusMonitor : IAsyncDisposable
{
    private static readonly TimeSpan DefaultRefreshInterval = TimeSpan.FromSeconds(1);
    private const int RestartDelayMs = 2000;

    private readonly IGameStatusProviderFactory _providerFactory;
    private readonly IAppStateService _state;
    private readonly ISettingsStore _settings;
    private readonly ILogger<GameStatusMonitor> _logger;
    /// <summary>
    /// Kept in milliseconds so it compares directly with differences of Environment.TickCount64.
    /// </summary>
    private readonly long _refreshIntervalMs;

    /// <summary>
    /// Start takes effect once; after DisposeAsync no loop can start.
    /// </summary>
    private bool _started;
    private bool _disposed;

    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private Task _loop = Task.CompletedTask;

    public GameStatusMonitor(
        IGameStatusProviderFactory providerFactory,
        IAppStateService state,
        ISettingsStore settings,
        ILogger<GameStatusMonitor> logger,
        TimeSpan? refreshInterval = null)
    {
        _providerFactory = providerFactory;
        _state = state;
        _settings = settings;
        _logger = logger;
        _refreshIntervalMs = (long)(refreshInterval ?? DefaultRefreshInterval).TotalMilliseconds;
    }

    /// <summary>
    /// True while a loop holds a live source. It turns false as soon as cancellation is requested,
    /// which can be before the loop has finished.
    /// </summary>
    public bool IsActive
    {
        get
        {
            lock (_gate)
                return _cts is not null;
        }
    }

    public void Start()
    {
        lock (_gate)
        {
            if (_started || _disposed)
                return;
            _started = true;
        }

        // Subscribed outside the lock; Evaluate rechecks _started and _disposed under the lock.
        _state.StateChanged += OnStateChanged;
        Evaluate(_state.Current.Status);
    }

    private static bool ShouldRun(RuntimeStatus status) =>
        status is RuntimeStatus.Stopped;

    private void OnStateChanged(object? sender, AppRuntimeState state) => Evaluate(state.Status);

    private void Evaluate(RuntimeStatus status)
    {
        var wantRun = ShouldRun(status);
        CancellationTokenSource? toCancel = null;

        lock (_gate)
        {
            if (!_started || _disposed)
                return;
            // Nothing to do when already in the wanted state: a loop running while status is
            // Stopped, or no loop while it is not.
            if (wantRun == (_cts is not null))
                return;

            if (wantRun)
            {
                var cts = new CancellationTokenSource();
                _cts = cts;
                // The loop captures its own source, so replacing _cts later never changes which
                // token that loop watches.
                _loop = Task.Run(() => RunAsync(cts));
            }
            else
            {
                toCancel = _cts;
                _cts = null;
            }
        }

        if (toCancel is null)
            _logger.LogInformation("Game monitor: feedback is off — keeping the game status live");
        else
            _logger.LogInformation("Game monitor: feedback starting — handing over to the runtime");

        // Cancel runs outside the lock, so callbacks registered on the token never run while _gate
        // is held.
        toCancel?.Cancel();
    }

    /// <summary>
    /// A provider that ends or throws is restarted after RestartDelayMs; cancellation during that
    /// delay ends the loop.
    /// </summary>
    private async Task RunAsync(CancellationTokenSource cts)
    {
        var token = cts.Token;
        while (!token.IsCancellationRequested)
        {
            await ReadUntilEndAsync(token).ConfigureAwait(false);

            try
            {
                await Task.Delay(RestartDelayMs, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    // Published on status change, and re-published at refreshIntervalMs while identical.
    private async Task ReadUntilEndAsync(CancellationToken token)
    {
        ITelemetryProvider? provider = null;
        GameStatus? lastPublished = null;
        long lastPublishTick = 0;
        try
        {
            // A new provider is built on each pass from the telemetry settings current at that
            // moment, so setting changes apply at the next restart.
            provider = _providerFactory.CreateStatusOnly(_settings.Current.Telemetry);
            await provider.StartAsync(token).ConfigureAwait(false);

            await foreach (var frame in provider.ReadFramesAsync(token).ConfigureAwait(false))
            {
                if (token.IsCancellationRequested)
                    break;

                var status = new GameStatus
                {
                    GameId = frame.GameId,
                    DisplayName = provider.DisplayName,
                    IsDetected = true,
                    IsRunning = frame.IsGameRunning,
                    IsSessionActive = frame.IsSessionActive,
                    WaitReason = frame.WaitReason,
                    LastFrameAt = frame.Timestamp,
                };

                var now = Environment.TickCount64;
                // Publishes on the first frame, when any field other than LastFrameAt changes, or
                // when the refresh interval has passed. For example, with a 1000 ms interval,
                // identical frames every 50 ms publish about once a second, while a change in
                // IsSessionActive publishes at once.
                if (lastPublished is null
                    || lastPublished with { LastFrameAt = null } != status with { LastFrameAt = null }
                    || now - lastPublishTick >= _refreshIntervalMs)
                {
                    lastPublished = status;
                    lastPublishTick = now;
                    // Rechecked inside the update: once the token is cancelled or the status has
                    // left Stopped, the state comes back unchanged, so a late frame cannot write
                    // GameStatus after the hand-over.
                    _state.Update(s => token.IsCancellationRequested || !ShouldRun(s.Status)
                        ? s
                        : s with { GameStatus = status });
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any other failure ends this pass, and RunAsync retries after the delay.
            _logger.LogWarning(ex, "Game monitor: reading the game status failed; retrying");
        }
        finally
        {
            if (provider is not null)
            {
                try
                {
                    // Stop and dispose each catch their own errors, so a failing stop still lets
                    // the provider be disposed.
                    await provider.StopAsync(CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Game monitor: stopping the provider failed");
                }

                try
                {
                    // IAsyncDisposable is checked first, so a provider implementing both
                    // interfaces gets only DisposeAsync.
                    switch (provider)
                    {
                        case IAsyncDisposable asyncDisposable:
                            await asyncDisposable.DisposeAsync().ConfigureAwait(false);
                            break;
                        case IDisposable disposable:
                            disposable.Dispose();
                            break;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Game monitor: disposing the provider failed");
                }
            }
        }
    }

    /// <summary>
    /// A second call returns at once. Clearing _cts makes IsActive false before the loop has
    /// stopped.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task loop;
        CancellationTokenSource? cts;
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            cts = _cts;
            _cts = null;
            loop = _loop;
        }

        _state.StateChanged -= OnStateChanged;
        cts?.Cancel();
        try
        {
            // After two seconds WaitAsync throws a TimeoutException, which is only logged; the
            // loop itself runs on until it sees the cancellation.
            await loop.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Game monitor: did not stop cleanly");
        }
    }
}
