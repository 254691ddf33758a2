using GaldaVan.Infrastructure.Paths;
using Serilog;

namespace GaldaVan.Infrastructure.Logging;

/// <summary>
/// Builds the process-wide Serilog logger: one rolling file per day in the logs folder.
/// </summary>
public static class SerilogConfigurator
{
    /// <summary>Daily files are named <c>galdavan-yyyyMMdd.log</c>.</summary>
    public const string FilePattern = "galdavan-.log";

    /// <summary>Days of log files kept; older ones are deleted by the sink.</summary>
    private const int RetainedFiles = 14;

    private const long FileSizeLimitBytes = 10 * 1024 * 1024;

    /// <summary>
    /// The files are opened shared, so the diagnostics zip can read them while they are written.
    /// </summary>
    public static Serilog.ILogger Configure(AppPaths paths)
    {
        return new LoggerConfiguration()
            .MinimumLevel.Debug()
            .Enrich.FromLogContext()
            .WriteTo.File(
                Path.Combine(paths.LogsDirectory, FilePattern),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: RetainedFiles,
                fileSizeLimitBytes: FileSizeLimitBytes,
                rollOnFileSizeLimit: true,
                shared: true,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
    }
}
