/*
 * Presents one telemetry stream over several game descriptors: it finds a game that is running,
 * starts that game's provider and relays its frames. ReadFramesAsync drives the work. On each pass
 * it asks PickTarget for a descriptor, and PickTarget rescans at most once per scan interval and
 * lets a manual choice in the settings win over process detection. SetActiveAsync then swaps the
 * bound provider, stopping and disposing the old one first. When no game is found or a start
 * fails, an empty frame is yielded and the loop waits before trying again.
 */
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Telemetry;

namespace GaldaVan.Infrastructure.Telemetry;

public sealed class AutoDetectingTelemetryProvider : ITelemetryProvider, IAsyncDisposable
{
    /// <summary>
    /// GameId reported while no provider is bound, so idle empty frames carry this id.
    /// </summary>
    public const string AutoGameId = "auto";

    private const int DefaultScanIntervalMs = 500;
    private const int DefaultIdleRescanMs = 500;

    private readonly IReadOnlyList<ITelemetryProviderDescriptor> _candidates;
    private readonly Func<TelemetrySettings> _settings;
    private readonly ILogger _logger;
    private readonly int _scanIntervalMs;
    private readonly int _idleRescanMs;

    /// <summary>
    /// Provider currently bound; null while idle, after a failed start, or after unbinding.
    /// </summary>
    private ITelemetryProvider? _active;
    /// <summary>
    /// Forces the first PickTarget call to scan even if the tick count is still below the interval,
    /// as it can be shortly after boot.
    /// </summary>
    private bool _everScanned;
    private long _lastScanTick;
    private ITelemetryProviderDescriptor? _lastTarget;
    /// <summary>
    /// Game whose start failure was last logged, so repeated retries log once; cleared on a
    /// successful start.
    /// </summary>
    private string? _lastFailedGameId;

    public AutoDetectingTelemetryProvider(
        IReadOnlyList<ITelemetryProviderDescriptor> candidates,
        TelemetrySettings settings,
        ILogger logger,
        int scanIntervalMs = DefaultScanIntervalMs,
        int idleRescanMs = DefaultIdleRescanMs)
        : this(candidates, () => settings, logger, scanIntervalMs, idleRescanMs)
    {
        // Convenience overload for callers that have a static settings record.
    }

    public AutoDetectingTelemetryProvider(
        IReadOnlyList<ITelemetryProviderDescriptor> candidates,
        Func<TelemetrySettings> currentSettings,
        ILogger logger,
        int scanIntervalMs = DefaultScanIntervalMs,
        int idleRescanMs = DefaultIdleRescanMs)
    {
        _candidates = candidates;
        _settings = currentSettings;
        _logger = logger;
        // Clamped to at least 1 ms, so 0 or -5 become 1, keeping Task.Delay away from negative
        // values and an infinite wait.
        _scanIntervalMs = Math.Max(1, scanIntervalMs);
        _idleRescanMs = Math.Max(1, idleRescanMs);
    }

    public string GameId => _active?.GameId ?? AutoGameId;

    public string DisplayName => _active?.DisplayName ?? string.Empty;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Auto-detect telemetry started; scanning for a running game…");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unbinds without a token so stopping the inner provider is not cut short.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
        => SetActiveAsync(null, CancellationToken.None);

    public async IAsyncEnumerable<TelemetryFrame> ReadFramesAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var target = PickTarget();
                if (target is null)
                {
                    // No game running: release whatever provider is bound so the engine idles
                    // cleanly, then wait for one to appear.
                    await SetActiveAsync(null, cancellationToken).ConfigureAwait(false);
                    // GameId is "auto" here because SetActiveAsync(null) has just unbound any
                    // provider.
                    yield return TelemetryFrame.Empty(GameId);

                    // DelayQuietly returns false on cancellation, which ends the enumeration
                    // instead of throwing.
                    if (!await DelayQuietly(_idleRescanMs, cancellationToken).ConfigureAwait(false))
                    {
                        yield break;
                    }
                    continue;
                }

                // If this game is already bound, SetActiveAsync leaves it running and does
                // nothing.
                await SetActiveAsync(target, cancellationToken).ConfigureAwait(false);

                if (_active is null)
                {
                    // Binding the game failed; the error has been logged and we'll retry next
                    // iteration after a short idle delay.
                    yield return TelemetryFrame.Empty(GameId);
                    if (!await DelayQuietly(_idleRescanMs, cancellationToken).ConfigureAwait(false))
                    {
                        yield break;
                    }
                    continue;
                }

                // Captured so the check below compares against the provider whose frames are being
                // read.
                var provider = _active;
                await foreach (var frame in provider.ReadFramesAsync(cancellationToken).ConfigureAwait(false))
                {
                    yield return frame;

                    // Re-evaluate target while the underlying game is still owning telemetry.
                    // As soon as a different game takes over (or the current one exits) we
                    // break out and pick again, which stops the old provider.
                    var currentTarget = PickTarget();
                    // PickTarget is throttled, so this per-frame check mostly returns the cached
                    // target. Breaking disposes the inner enumerator, and the next pass's
                    // SetActiveAsync stops the old provider.
                    if (currentTarget is null || !string.Equals(currentTarget.GameId, provider.GameId, StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }
                }
            }
        }
        finally
        {
            // Runs on cancellation, on an exception, or when the consumer stops enumerating, so no
            // provider stays bound.
            await SetActiveAsync(null, CancellationToken.None).ConfigureAwait(false);
        }
    }

    private ITelemetryProviderDescriptor? PickTarget()
    {
        var now = Environment.TickCount64;
        // With a 500 ms interval and the last scan at tick 10000, a call at 10300 returns the
        // cached target and a call at 10500 rescans.
        if (_everScanned && now - _lastScanTick < _scanIntervalMs)
        {
            return _lastTarget;
        }

        _everScanned = true;
        _lastScanTick = now;

        // A manual choice is taken whether or not that game is running. Otherwise the first
        // candidate in list order that reports running wins, and a detection exception counts as
        // not running.
        _lastTarget = FindManualSelection() ?? _candidates.FirstOrDefault(descriptor =>
        {
            try
            {
                return descriptor.IsGameRunning();
            }
            catch
            {
                return false;
            }
        });

        return _lastTarget;
    }

    /// <summary>
    /// Settings are read through the delegate on every scan, so a change takes effect at the next
    /// rescan. A PreferredGameId matching no candidate yields null, and PickTarget then falls back
    /// to detection.
    /// </summary>
    private ITelemetryProviderDescriptor? FindManualSelection()
    {
        TelemetrySettings settings;
        try
        {
            settings = _settings();
        }
        catch
        {
            return null;
        }

        if (settings is null || settings.AutoDetectGame)
        {
            return null;
        }

        return _candidates.FirstOrDefault(d => string.Equals(d.GameId, settings.PreferredGameId, StringComparison.OrdinalIgnoreCase));
    }

    private async Task SetActiveAsync(ITelemetryProviderDescriptor? target, CancellationToken cancellationToken)
    {
        var newGameId = target?.GameId;
        // Two nulls compare equal, so unbinding while idle is a no-op; a case-insensitive match
        // keeps the current provider.
        if (string.Equals(_active?.GameId, newGameId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (_active is not null)
        {
            var old = _active;
            // Cleared before stopping so _active never points at a provider that is being or has
            // been stopped.
            _active = null;
            try
            {
                await old.StopAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Auto-detect: stopping the previous provider failed");
            }
            await DisposeQuietlyAsync(old).ConfigureAwait(false);
        }

        if (target is null)
        {
            return;
        }

        var provider = target.Create(_settings());
        try
        {
            await provider.StartAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // An error is logged only when this game differs from the last one that failed, so
            // idle-interval retries of the same game stay quiet.
            if (!string.Equals(_lastFailedGameId, target.GameId, StringComparison.Ordinal))
            {
                _logger.LogError(ex, "Auto-detect: failed to start telemetry for {Game}", target.GameId);
                _lastFailedGameId = target.GameId;
            }
            await DisposeQuietlyAsync(provider).ConfigureAwait(false);
            return;
        }

        // Set only after StartAsync succeeds; on failure _active stays null, which ReadFramesAsync
        // treats as a failed bind.
        _active = provider;
        _lastFailedGameId = null;
        _logger.LogInformation("Auto-detect: now reading telemetry from {Game}", provider.DisplayName);
    }

    private static async Task<bool> DelayQuietly(int ms, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(ms, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    private async ValueTask DisposeQuietlyAsync(ITelemetryProvider provider)
    {
        try
        {
            // Async disposal is preferred; providers implementing neither interface are simply
            // dropped.
            if (provider is IAsyncDisposable asyncDisposable)
            {
                await asyncDisposable.DisposeAsync().ConfigureAwait(false);
            }
            else if (provider is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Auto-detect: disposing a provider failed");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Disposing only unbinds the active provider, the same as StopAsync.
        await SetActiveAsync(null, CancellationToken.None).ConfigureAwait(false);
    }
}
