/*
 * Exposes the current runtime state, updated through a mutation function, with a change event.
 */
using GaldaVan.Core.State;

namespace GaldaVan.Application.State;

public interface IAppStateService
{
    AppRuntimeState Current { get; }

    event EventHandler<AppRuntimeState>? StateChanged;

    void Update(Func<AppRuntimeState, AppRuntimeState> mutate);
}
