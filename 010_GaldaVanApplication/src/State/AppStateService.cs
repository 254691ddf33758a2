/*
 * Holds the runtime state as one record swapped under a lock. StateChanged is throttled to a UI
 * refresh rate, except when Status changes.
 */
namespace GaldaVan.Application.State;

using GaldaVan.Core.State;

public sealed class AppStateService : IAppStateService
{
    private readonly object _gate = new();
    private AppRuntimeState _state = new();
    private readonly long _minEventIntervalMs;
    private long _lastEventTickMs;

    public AppStateService() : this(0) { }

    public AppStateService(int uiRefreshHz)
    {
        // For example, uiRefreshHz 30 gives 1000 / 30 = 33 ms between events; zero or a negative
        // value turns throttling off.
        _minEventIntervalMs = uiRefreshHz > 0 ? 1000 / uiRefreshHz : 0;
        _lastEventTickMs = 0;
    }

    public AppRuntimeState Current
    {
        get
        {
            lock (_gate)
            {
                return _state;
            }
        }
    }

    public event EventHandler<AppRuntimeState>? StateChanged;

    public void Update(Func<AppRuntimeState, AppRuntimeState> mutate)
    {
        AppRuntimeState next;
        bool fire;
        lock (_gate)
        {
            var prev = _state.Status;
            // UpdatedAt is stamped after mutate runs, so any value the caller sets for it is
            // overwritten.
            next = mutate(_state) with { UpdatedAt = DateTimeOffset.UtcNow };
            _state = next;
            fire = ShouldFireEvent(next.Status != prev);
        }

        // The event is raised outside the lock, so handlers run without holding _gate.
        if (fire)
            StateChanged?.Invoke(this, next);
    }

    private bool ShouldFireEvent(bool statusChanged)
    {
        var now = Environment.TickCount64;
        // A throttled update is stored but not replayed; listeners see it only with the next event
        // that fires.
        if (statusChanged || _minEventIntervalMs <= 0 || now - _lastEventTickMs >= _minEventIntervalMs)
        {
            _lastEventTickMs = now;
            return true;
        }
        return false;
    }
}
