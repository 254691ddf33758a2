using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using GaldaVan.Core.Diagnostics;
using GaldaVan.Core.Presets;
using GaldaVan.Core.Settings;
using GaldaVan.Core.State;
using GaldaVan.Infrastructure.Paths;
using Microsoft.Extensions.Logging;

namespace GaldaVan.Infrastructure.Diagnostics;

/// <summary>
/// Writes a diagnostics zip for support: the log files, a short <c>about.json</c>, and the
/// optional sections that <see cref="DiagnosticsSettings"/> switches on: the settings snapshot
/// with the active preset (<c>settings.json</c>, <c>preset.json</c>), the telemetry status
/// (<c>telemetry.json</c>) and the device status (<c>device.json</c>). With
/// <see cref="DiagnosticsSettings.IncludeMachineIdentifiers"/> off, serial port names and
/// firmware versions are left out of every section.
/// </summary>
public sealed class DiagnosticsService : IDiagnosticsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly AppPaths _paths;
    private readonly ISettingsStore _settings;
    private readonly Func<AppRuntimeState> _state;
    private readonly Func<PresetDefinition?> _activePreset;
    private readonly ILogger<DiagnosticsService> _logger;

    public DiagnosticsService(
        AppPaths paths,
        ISettingsStore settings,
        Func<AppRuntimeState> state,
        Func<PresetDefinition?> activePreset,
        ILogger<DiagnosticsService> logger)
    {
        _paths = paths;
        _settings = settings;
        _state = state;
        _activePreset = activePreset;
        _logger = logger;
    }

    public string LogsDirectory => _paths.LogsDirectory;

    public string DiagnosticsDirectory => _paths.DiagnosticsDirectory;

    /// <summary>Returns the full path of the new zip.</summary>
    public async Task<string> CreateDiagnosticsZipAsync(CancellationToken cancellationToken)
    {
        var settings = _settings.Current.Clone();
        var switches = settings.Diagnostics;
        var identifiers = switches.IncludeMachineIdentifiers;
        var state = _state();

        Directory.CreateDirectory(DiagnosticsDirectory);
        var zipPath = Path.Combine(DiagnosticsDirectory, $"galdavan-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss-fff}.zip");

        await using (var file = new FileStream(zipPath, FileMode.CreateNew, FileAccess.Write))
        using (var zip = new ZipArchive(file, ZipArchiveMode.Create))
        {
            await WriteJsonAsync(zip, "about.json", new
            {
                CreatedAt = DateTimeOffset.Now,
                AppVersion = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version?.ToString(),
                Os = RuntimeInformation.OSDescription,
                Runtime = RuntimeInformation.FrameworkDescription,
                state.Status,
                state.LastError,
            }, cancellationToken).ConfigureAwait(false);

            if (switches.IncludeSettingsSnapshot)
            {
                if (!identifiers)
                    StripIdentifiers(settings);
                await WriteJsonAsync(zip, "settings.json", settings, cancellationToken).ConfigureAwait(false);
                if (_activePreset() is { } preset)
                    await WriteJsonAsync(zip, "preset.json", preset, cancellationToken).ConfigureAwait(false);
            }

            if (switches.IncludeTelemetryStatus)
            {
                await WriteJsonAsync(zip, "telemetry.json", new
                {
                    state.GameStatus,
                    state.LatestTelemetry,
                }, cancellationToken).ConfigureAwait(false);
            }

            if (switches.IncludeDeviceStatus)
            {
                var device = identifiers
                    ? state.DeviceState
                    : state.DeviceState with { PortName = null, FirmwareVersion = null };
                await WriteJsonAsync(zip, "device.json", new
                {
                    DeviceState = device,
                    state.LastCommand,
                }, cancellationToken).ConfigureAwait(false);
            }

            await AddLogsAsync(zip, cancellationToken).ConfigureAwait(false);
        }

        _logger.LogInformation("Diagnostics zip written to {Path}", zipPath);
        return zipPath;
    }

    /// <summary>Clears the serial port names and firmware versions the settings remember.</summary>
    private static void StripIdentifiers(AppSettings settings)
    {
        settings.Device.Serial.PortName = null;
        settings.Firmware.LastTargetPort = null;
        settings.Firmware.LastSeenAppFirmware = string.Empty;
        settings.Firmware.PendingFlashVersion = string.Empty;
        settings.Firmware.LastKnownGood.Clear();
    }

    /// <summary>
    /// Log files are opened shared, because Serilog keeps today's file open; a file that cannot be
    /// read is skipped with a warning.
    /// </summary>
    private async Task AddLogsAsync(ZipArchive zip, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(LogsDirectory))
            return;

        foreach (var path in Directory.EnumerateFiles(LogsDirectory))
        {
            try
            {
                await using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                var entry = zip.CreateEntry("logs/" + Path.GetFileName(path), CompressionLevel.Optimal);
                await using var target = entry.Open();
                await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                _logger.LogWarning(ex, "Log file {Path} left out of the diagnostics zip", path);
            }
        }
    }

    private static async Task WriteJsonAsync(ZipArchive zip, string name, object value, CancellationToken cancellationToken)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        await using var stream = entry.Open();
        await JsonSerializer.SerializeAsync(stream, value, value.GetType(), JsonOptions, cancellationToken).ConfigureAwait(false);
    }
}
