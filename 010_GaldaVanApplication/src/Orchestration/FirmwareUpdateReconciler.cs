/*
 * Compares the firmware bundled with the app against the version last recorded as seen and, when
 * the bundled one is newer, makes it the pending flash target. The bundled version always becomes
 * the new last-seen value.
 */
using GaldaVan.Core.Devices.Firmware;

namespace GaldaVan.Application.Orchestration;

public static class FirmwareUpdateReconciler
{
    public static (string NewLastSeen, string PendingTarget) Reconcile(
        FirmwareVersion? embedded,
        bool embeddedIsPlaceholder,
        string? lastSeen,
        string? currentPending)
    {
        // With no usable bundled version, both stored values come back unchanged.
        if (embedded is null || embeddedIsPlaceholder)
            return (lastSeen!, currentPending!);

        var pendingTarget = currentPending;
        // An empty or unparsable last-seen value leaves the pending target as it was.
        if (!string.IsNullOrEmpty(lastSeen)
            && FirmwareVersion.TryParse(lastSeen, out var seen)
            && seen is not null
            && embedded.CompareTo(seen) > 0)
            pendingTarget = embedded.ToString();

        return (embedded.ToString(), pendingTarget!);
    }
}
