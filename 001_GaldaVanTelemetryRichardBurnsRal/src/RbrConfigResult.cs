/*
 * Outcomes of the RBR config writer: success, no-op, each skip reason, or failure.
 */
namespace GaldaVan.Telemetry.RichardBurnsRally;

public enum RbrConfigResult
{
    Configured = 0,
    AlreadyConfigured = 1,
    InstallNotFound = 2,
    ConfigFileMissing = 3,
    NgpSectionMissing = 4,
    ConflictingPortConfigured = 5,
    Error = 6,
}
