/*
 * Holds a suppression deadline in UTC ticks, swapped atomically. IsActive is true until the
 * deadline passes, SuppressFor replaces rather than extends it, and Clear ends it at once.
 */
namespace GaldaVan.Application.Orchestration;

internal sealed class OutputSuppressionWindow
{
    private long _untilTicks;

    public void SuppressFor(TimeSpan duration)
        => Interlocked.Exchange(ref _untilTicks, (DateTimeOffset.UtcNow + duration).UtcTicks);

    public void Clear() => Interlocked.Exchange(ref _untilTicks, 0);

    public bool IsActive => DateTimeOffset.UtcNow.UtcTicks < Interlocked.Read(ref _untilTicks);
}
