using System.Diagnostics;
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Settings;

namespace GaldaVan.Telemetry.Shared;

/// <summary>
/// Tells whether a game is running by looking for a process of one of its known names or of
/// an executable the user located for it (<see cref="TelemetrySettings.LocatedProcessNamesFor"/>).
/// One detector per game is shared by its descriptor and every provider it creates.
/// </summary>
public sealed class GameProcessDetector
{
    /// <summary>
    /// Process enumeration is costly and providers poll every tick, so a result is reused for
    /// this long.
    /// </summary>
    private const int CacheMs = 1000;

    /// <summary>
    /// Names of the running processes, one enumeration shared by every game's detector: asking
    /// each name of each game in turn cost hundreds of milliseconds a scan, stalling the frames.
    /// </summary>
    private static readonly object SnapshotGate = new();
    private static HashSet<string> _runningNames = new(StringComparer.OrdinalIgnoreCase);
    private static long _snapshotAtTick;
    private static bool _snapshotTaken;

    private readonly string _gameId;
    private readonly string _displayName;
    private readonly IReadOnlyList<string> _processNames;
    private readonly ISettingsStore _settings;
    private readonly ILogger _logger;
    private readonly object _gate = new();

    private bool _checked;
    private bool _running;
    private long _checkedAtTick;

    private GameProcessDetector(
        string gameId,
        string displayName,
        IReadOnlyList<string> processNames,
        ISettingsStore settings,
        ILogger logger)
    {
        _gameId = gameId;
        _displayName = displayName;
        _processNames = processNames;
        _settings = settings;
        _logger = logger;
    }

    /// <summary>Creates the detector of one game; process names are given without ".exe".</summary>
    public static GameProcessDetector ForGame(
        string gameId,
        string displayName,
        IReadOnlyList<string> processNames,
        ISettingsStore settings,
        ILoggerFactory loggerFactory)
        => new(gameId, displayName, processNames, settings, loggerFactory.CreateLogger<GameProcessDetector>());

    /// <summary>True when the game has a known or user-located process name to look for.</summary>
    public bool HasProcessNames =>
        _processNames.Count > 0 || _settings.Current.Telemetry.LocatedProcessNamesFor(_gameId).Count > 0;

    /// <summary>True while a process of one of the game's names runs.</summary>
    public bool IsRunning()
    {
        lock (_gate)
        {
            var now = Environment.TickCount64;
            if (_checked && now - _checkedAtTick < CacheMs)
            {
                return _running;
            }

            var running = AnyProcessRunning();
            if (running != _running)
            {
                _logger.LogInformation(
                    running ? "{Game} process detected" : "{Game} process is no longer running",
                    _displayName);
            }

            _running = running;
            _checked = true;
            _checkedAtTick = now;
            return running;
        }
    }

    private bool AnyProcessRunning()
    {
        var running = RunningProcessNames();
        return _processNames.Concat(_settings.Current.Telemetry.LocatedProcessNamesFor(_gameId)).Any(running.Contains);
    }

    /// <summary>The running process names, enumerated at most once per <see cref="CacheMs"/>.</summary>
    private static HashSet<string> RunningProcessNames()
    {
        lock (SnapshotGate)
        {
            var now = Environment.TickCount64;
            if (_snapshotTaken && now - _snapshotAtTick < CacheMs)
            {
                return _runningNames;
            }

            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    names.Add(process.ProcessName);
                }
                catch (InvalidOperationException)
                {
                    // The process exited while being listed.
                }
                finally
                {
                    process.Dispose();
                }
            }

            _runningNames = names;
            _snapshotAtTick = now;
            _snapshotTaken = true;
            return names;
        }
    }
}
