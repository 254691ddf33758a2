/*
 * Update flow: check, download with integer progress, then apply and restart. The latest check
 * result is exposed and announced through StateChanged.
 */
namespace GaldaVan.Core.Updates;

public interface IUpdateService
{
    string CurrentVersion { get; }
    UpdateCheckResult LastResult { get; }
    bool IsUpdateReady { get; }
    event EventHandler<UpdateCheckResult> StateChanged;
    Task<UpdateCheckResult> CheckForUpdatesAsync(bool manual = false, CancellationToken cancellationToken = default);
    Task<bool> DownloadUpdatesAsync(IProgress<int>? progress = null, CancellationToken cancellationToken = default);
    void ApplyUpdatesAndRestart(IReadOnlyList<string>? restartArgs = null);
}
