using System.Runtime.CompilerServices;
using GaldaVan.Core.Telemetry;

namespace GaldaVan.Infrastructure.Telemetry;

/// <summary>
/// Status-only provider: opens no socket or shared memory, and only reports whether the game's
/// process runs. Each poll yields an empty frame for the game with <c>IsGameRunning</c> set from
/// the descriptor's process detection, which is all the game status monitor needs while feedback
/// is off.
/// </summary>
internal sealed class ProcessOnlyTelemetryProvider : ITelemetryProvider
{
    private readonly ITelemetryProviderDescriptor _descriptor;
    private readonly int _pollIntervalMs;

    public ProcessOnlyTelemetryProvider(ITelemetryProviderDescriptor descriptor, string displayName, int pollIntervalMs)
    {
        _descriptor = descriptor;
        DisplayName = displayName;
        _pollIntervalMs = Math.Max(1, pollIntervalMs);
    }

    public string GameId => _descriptor.GameId;

    public string DisplayName { get; }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>Runs until cancelled; a detection that throws counts as not running.</summary>
    public async IAsyncEnumerable<TelemetryFrame> ReadFramesAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            bool running;
            try
            {
                running = _descriptor.IsGameRunning();
            }
            catch
            {
                running = false;
            }

            yield return new TelemetryFrame
            {
                GameId = GameId,
                Timestamp = DateTimeOffset.UtcNow,
                IsGameRunning = running,
            };

            try
            {
                await Task.Delay(_pollIntervalMs, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                yield break;
            }
        }
    }
}
