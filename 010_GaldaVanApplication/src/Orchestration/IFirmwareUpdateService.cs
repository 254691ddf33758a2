namespace GaldaVan.Application.Orchestration;

/// <summary>Published shake-belt OTA policy.</summary>
public interface IFirmwareUpdateService
{
    string RequiredVersion { get; }

    /// <summary>
    /// When true, the resolver keeps retrying a busy saved port to learn live firmware.
    /// </summary>
    bool CriticalUpdatePending { get; }

    event EventHandler? StateChanged;

    Task InitializeAsync(CancellationToken cancellationToken);

    /// <summary>Firmware banner from the serial probe.</summary>
    void NotifyDeviceFirmware(string version);
}
