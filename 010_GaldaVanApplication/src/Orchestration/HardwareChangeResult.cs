namespace GaldaVan.Application.Orchestration;

/// <summary>
/// Outcome of a hardware-profile change, for UI messaging.
/// </summary>
public enum HardwareChangeResult
{
    /// <summary>Hardware connection is stopped — applied now; start service or use Apply &amp; Save.</summary>
    AppliedWhileIdle,

    /// <summary>Device clamps and telemetry profile applied while service was running.</summary>
    Applied,

    /// <summary>Hardware I/O busy — retry in a moment.</summary>
    Busy,

    /// <summary>Device rejected the configuration.</summary>
    Faulted
}
