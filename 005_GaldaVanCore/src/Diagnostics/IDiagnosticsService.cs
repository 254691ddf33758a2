/*
 * Exposes creation of a diagnostics zip, returned as a string, plus the logs and diagnostics
 * directories.
 */
namespace GaldaVan.Core.Diagnostics;

public interface IDiagnosticsService
{
    Task<string> CreateDiagnosticsZipAsync(CancellationToken cancellationToken);

    string LogsDirectory { get; }

    string DiagnosticsDirectory { get; }
}
