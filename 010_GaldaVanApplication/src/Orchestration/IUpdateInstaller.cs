namespace GaldaVan.Application.Orchestration;

/// <summary>
/// Installs the pending application update and restarts the process.
/// Implemented by the host.
/// </summary>
public interface IUpdateInstaller
{
    /// <summary>
    /// The token defaults to none, and a default token is never cancelled.
    /// </summary>
    Task InstallAndRestartAsync(CancellationToken cancellationToken = default);
}
