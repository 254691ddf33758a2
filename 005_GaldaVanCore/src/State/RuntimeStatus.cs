/*
 * Lifecycle states of the runtime, from Stopped through Faulted.
 */
namespace GaldaVan.Core.State;

public enum RuntimeStatus
{
    Stopped = 0,
    Starting,
    Running,
    Stopping,
    Faulted,
}
