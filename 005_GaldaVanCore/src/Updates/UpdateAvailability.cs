/*
 * States an update check can report, from Disabled through Failed.
 */
namespace GaldaVan.Core.Updates;

public enum UpdateAvailability
{
    Disabled = 0,
    NotInstalled,
    UpToDate,
    UpdateAvailable,
    Failed,
}
