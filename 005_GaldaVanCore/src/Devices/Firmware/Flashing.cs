/*
 * Defines the vocabulary of a firmware flash: a request with mode, image, optional target port and
 * two operator confirmations; a preflight verdict; per-phase progress reports; and a final result.
 * IFirmwareFlasher exposes three operations: listing candidate ports, running a preflight on a
 * request, and flashing with optional progress reporting. FlashFailure serves both as the
 * preflight blocker list and as the result's failure code.
 */
namespace GaldaVan.Core.Devices.Firmware;

public enum BootloaderProtocol
{
    Avr109Caterina,
    Stk500v1,
}

public enum FlashMode
{
    ReFlash,
    Recover,
}

public enum FlashPhase
{
    Preparing,
    WaitingForBootloader,
    Writing,
    Verifying,
    Rebooting,
    Confirming,
    Done,
    Failed,
}

public enum FlashFailure
{
    /// <summary>
    /// As the first member, None is the enum default, so a result built by FlashResult.Ok reports
    /// Failure None.
    /// </summary>
    None,
    PlaceholderImage,
    ImageIntegrity,
    RuntimeActive,
    NotConfirmedSafe,
    IsolationNotConfirmed,
    MultipleDevices,
    NoTarget,
    NoBootloader,
    WrongMcu,
    ImageTooLarge,
    WriteFailed,
    VerifyFailed,
    VersionNotConfirmed,
    PortLost,
    Cancelled,
    Unknown,
}

public sealed record FlashRequest
{
    public required FlashMode Mode { get; init; }

    public required FirmwareImage Image { get; init; }

    public string? TargetPortName { get; init; }

    public bool IsolationConfirmed { get; init; }

    public bool DeEnergisedConfirmed { get; init; }
}

public sealed record FlashPreflight
{
    public required bool CanProceed { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a preflight built by Ok has an empty, non-null blocker list.
    /// </summary>
    public IReadOnlyList<FlashFailure> Blockers { get; init; } = Array.Empty<FlashFailure>();

    public int AvrClassDeviceCount { get; init; }

    public FlashTargetCandidate? Target { get; init; }

    /// <summary>
    /// Ok sets CanProceed and a target with no blockers, while Blocked leaves Target null and
    /// stores the given blockers as passed.
    /// </summary>
    public static FlashPreflight Ok(FlashTargetCandidate target, int avrCount)
        => new() { CanProceed = true, Target = target, AvrClassDeviceCount = avrCount };

    public static FlashPreflight Blocked(int avrCount, params FlashFailure[] blockers)
        => new() { CanProceed = false, AvrClassDeviceCount = avrCount, Blockers = blockers };
}

public sealed record FlashProgress
{
    public required FlashPhase Phase { get; init; }

    /// <summary>0..1, or -1 when the phase has no measurable progress.</summary>
    public double Fraction { get; init; } = -1;

    public string? Message { get; init; }
}

public sealed record FlashResult
{
    public required bool Success { get; init; }

    public FlashFailure Failure { get; init; }

    public FirmwareVersion? ConfirmedVersion { get; init; }

    /// <summary>
    /// Kept separate from ConfirmedVersion because Ok takes both independently, so a successful
    /// result can carry a version that was not confirmed.
    /// </summary>
    public bool VersionConfirmed { get; init; }

    public bool ReadBackVerified { get; init; }

    public string? FinalPortName { get; init; }

    public string? Message { get; init; }

    public static FlashResult Ok(FirmwareVersion? version, bool versionConfirmed, bool readBack, string? finalPort)
        => new()
        {
            Success = true, ConfirmedVersion = version, VersionConfirmed = versionConfirmed,
            ReadBackVerified = readBack, FinalPortName = finalPort,
        };

    /// <summary>
    /// Fail leaves ConfirmedVersion and FinalPortName null and both verification flags false.
    /// </summary>
    public static FlashResult Fail(FlashFailure failure, string? message = null)
        => new() { Success = false, Failure = failure, Message = message };
}

public interface IFirmwareFlasher
{
    Task<IReadOnlyList<FlashTargetCandidate>> EnumerateCandidatesAsync(FlashMode mode,
        CancellationToken cancellationToken);

    Task<FlashPreflight> PreflightAsync(FlashRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// The progress reporter is nullable, so a caller may flash without receiving FlashProgress
    /// updates.
    /// </summary>
    Task<FlashResult> FlashAsync(FlashRequest request, IProgress<FlashProgress>? progress,
        CancellationToken cancellationToken);
}

/// <summary>One serial port a flash could target.</summary>
public sealed record FlashTargetCandidate
{
    public required string PortName { get; init; }

    public string? FriendlyName { get; init; }

    public string? Vid { get; init; }

    public string? Pid { get; init; }

    /// <summary>The port answered the identity protocol as GaldaVan application firmware.</summary>
    public bool IsGaldaVanApplication { get; init; }

    public GaldaVanPeripheralType PeripheralType { get; init; }

    public string? ProductCode { get; init; }

    public FirmwareVersion? CurrentVersion { get; init; }

    /// <summary>The USB VID belongs to an AVR-class (bootloader-capable) board.</summary>
    public bool IsAvrClass { get; init; }

    public bool IsBootloader { get; init; }
}
