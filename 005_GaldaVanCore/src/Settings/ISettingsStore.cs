/*
 * Async load and save of AppSettings, a synchronous Current snapshot, update through a mutator,
 * and a change event.
 */
namespace GaldaVan.Core.Settings;

public interface ISettingsStore
{
    Task<AppSettings> LoadAsync(CancellationToken cancellationToken);
    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken);
    Task UpdateAsync(Func<AppSettings, AppSettings> mutate, CancellationToken cancellationToken = default);
    AppSettings Current { get; }
    event EventHandler<AppSettings> SettingsChanged;
}
