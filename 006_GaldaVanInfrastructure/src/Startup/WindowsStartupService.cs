using System.Runtime.Versioning;
using GaldaVan.Core.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace GaldaVan.Infrastructure.Startup;

/// <summary>
/// Start with Windows through the current user's <c>Run</c> key. The entry starts the program
/// with <c>--minimized</c>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsStartupService : IStartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "GaldaVan";

    private readonly ILogger<WindowsStartupService> _logger;
    private readonly string _exePath;

    public WindowsStartupService(ILogger<WindowsStartupService> logger, string exePath)
    {
        _logger = logger;
        _exePath = exePath;
    }

    /// <summary>The command line stored in the Run entry.</summary>
    private string Command => $"\"{_exePath}\" --minimized";

    /// <summary>True when the Run entry exists; a registry that cannot be read counts as disabled.</summary>
    public bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            return key?.GetValue(ValueName) is string;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not read the start-up entry");
            return false;
        }
    }

    /// <summary>Writes or removes the Run entry; registry errors reach the caller.</summary>
    public void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        if (enabled)
        {
            key.SetValue(ValueName, Command, RegistryValueKind.String);
            _logger.LogInformation("Start with Windows enabled: {Command}", Command);
        }
        else
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
            _logger.LogInformation("Start with Windows disabled");
        }
    }
}
