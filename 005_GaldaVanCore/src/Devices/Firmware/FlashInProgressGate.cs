/*
 * Reports whether any flash is under way by counting open scopes. Enter increments a shared
 * counter and returns a scope whose disposal decrements it.
 */
namespace GaldaVan.Core.Devices.Firmware;

public interface IFlashInProgressGate
{
    bool IsFlashing { get; }

    IDisposable Enter();
}

/// <summary>Counts active flash scopes; flashing is in progress while any scope is open.</summary>
public sealed class FlashInProgressGate : IFlashInProgressGate
{
    private int _count;

    public bool IsFlashing => Volatile.Read(ref _count) > 0;

    public IDisposable Enter()
    {
        Interlocked.Increment(ref _count);
        return new Scope(this);
    }

    private void Exit() => Interlocked.Decrement(ref _count);

    private sealed class Scope : IDisposable
    {
        private readonly FlashInProgressGate _gate;
        private int _disposed;

        public Scope(FlashInProgressGate gate) => _gate = gate;

        public void Dispose()
        {
            // Exchange makes disposal idempotent, so disposing the same scope twice decrements
            // only once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                _gate.Exit();
        }
    }
}
