namespace GaldaVan.Telemetry.Wrc;

/// <summary>
/// EnsureConfigured returns these values. Error also covers a non-object config root and any
/// exception thrown.
/// </summary>
public enum WrcConfigResult
{
    /// <summary>GaldaVan packet was added or its UDP target updated.</summary>
    Configured,

    /// <summary>No changes were needed.</summary>
    AlreadyConfigured,

    /// <summary>User profile present but EA WRC has never run on this account.</summary>
    TelemetryFolderMissing,

    /// <summary>Telemetry folder exists but EA WRC has not generated config.json.</summary>
    ConfigFileMissing,

    /// <summary>Unexpected failure (permissions, malformed JSON, etc.).</summary>
    Error,
}
