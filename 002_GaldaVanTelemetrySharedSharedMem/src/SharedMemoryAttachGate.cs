namespace GaldaVan.Telemetry.Shared.SharedMemory;

/// <summary>
/// Decides whether a shared-memory provider should attempt to map the game.
/// Extracted from the poll loop so forced, process-known and unconfirmed-game
/// cases stay testable without Windows IO.
/// </summary>
public sealed class SharedMemoryAttachGate
{
    /// <summary>
    /// Probing marks the path where the process is unconfirmed. The provider suppresses its
    /// not-running warning while it is set.
    /// </summary>
    public readonly record struct Decision(bool ProcessRunning, bool TryAttach, bool Probing = false);

    public const int UnconfirmedProbeIntervalMs = 500;

    private readonly GameProcessDetector _processDetector;

    private bool _forced;
    private bool _probedOnce;
    private long _lastProbeTick;

    public SharedMemoryAttachGate(GameProcessDetector processDetector)
    {
        _processDetector = processDetector;
    }

    public void Reset(bool forced)
    {
        _forced = forced;
        _probedOnce = false;
        _lastProbeTick = 0;
    }

    public Decision Evaluate()
    {
        if (_processDetector.IsRunning())
        {
            return new Decision(ProcessRunning: true, TryAttach: true);
        }

        // Forced games always probe (CreateFile) while not seen running. Without a
        // known process name, also probe — Content Manager can launch the game
        // after telemetry is already enabled. Known games without a running process
        // are not probed.
        if (!_forced && _processDetector.HasProcessNames)
        {
            return new Decision(ProcessRunning: false, TryAttach: false);
        }

        // Rate-limit CreateFile probes while the process is not yet confirmed;
        // after the first probe, only retry every UnconfirmedProbeIntervalMs so the
        // common poll loop is free between attach attempts.
        var now = Environment.TickCount64;
        // TickCount64 is monotonic, so wall-clock changes do not affect the gap. _probedOnce, not
        // tick 0, guarantees that the first probe after Reset runs at once.
        if (_probedOnce && now - _lastProbeTick < UnconfirmedProbeIntervalMs)
        {
            return new Decision(ProcessRunning: false, TryAttach: false, Probing: true);
        }

        // When a probe is granted, the next one waits a further 500 ms whether or not the attach
        // succeeds.
        _probedOnce = true;
        _lastProbeTick = now;
        return new Decision(ProcessRunning: false, TryAttach: true, Probing: true);
    }
}
