namespace GaldaVan.Infrastructure.Paths;

/// <summary>
/// Where GaldaVan keeps its data: the settings file, custom presets, logs and diagnostics
/// archives, all under one root. The folders are created on construction.
/// </summary>
public sealed class AppPaths
{
    /// <summary>Folder name under the per-user application-data folder.</summary>
    public const string AppFolderName = "GaldaVan";

    /// <param name="rootDirectory">
    /// The data root, e.g. <c>&lt;exe&gt;/Data</c> in portable mode; null or blank uses the per-user
    /// application-data folder <c>GaldaVan</c>.
    /// </param>
    public AppPaths(string? rootDirectory)
    {
        RootDirectory = string.IsNullOrWhiteSpace(rootDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), AppFolderName)
            : Path.GetFullPath(rootDirectory);
        LogsDirectory = Path.Combine(RootDirectory, "logs");
        DiagnosticsDirectory = Path.Combine(RootDirectory, "diagnostics");
        PresetsDirectory = Path.Combine(RootDirectory, "presets");
        SettingsFile = Path.Combine(RootDirectory, "settings.json");

        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(DiagnosticsDirectory);
        Directory.CreateDirectory(PresetsDirectory);
    }

    public string RootDirectory { get; }

    /// <summary>Rolling log files written by Serilog.</summary>
    public string LogsDirectory { get; }

    /// <summary>Diagnostics zip archives.</summary>
    public string DiagnosticsDirectory { get; }

    /// <summary>Custom presets, one <c>*.preset.json</c> file each.</summary>
    public string PresetsDirectory { get; }

    public string SettingsFile { get; }
}
