/*
 * Tests the diagnostics zip builder. CreateZipAsync saves settings with a known port name and
 * firmware version and lets the test flip diagnostics switches. It then adds one log file and a
 * runtime state, builds the zip, and returns each entry's name and text. The tests check which
 * entries appear and whether the identifiers COM77 and 9.8.7 appear in any of them.
 */
using System.IO.Compression;
using GaldaVan.Core.Devices;
using GaldaVan.Core.Presets;
using GaldaVan.Core.Settings;
using GaldaVan.Core.State;
using GaldaVan.Core.Telemetry;
using GaldaVan.Infrastructure.Diagnostics;
using GaldaVan.Infrastructure.Settings;
using Microsoft.Extensions.Logging.Abstractions;

namespace GaldaVan.Tests.Infrastructure;

public sealed class DiagnosticsServiceTests : IDisposable
{
    private readonly TempRoot _root = new();

    public void Dispose() => _root.Dispose();

    private async Task<Dictionary<string, string>> CreateZipAsync(Action<DiagnosticsSettings> configure)
    {
        var store = new JsonSettingsStore(_root.Paths, NullLogger<JsonSettingsStore>.Instance);
        await store.UpdateAsync(s =>
        {
            s.Device.Serial.PortName = "COM77";
            s.Firmware.LastSeenAppFirmware = "9.8.7";
            configure(s.Diagnostics);
            return s;
        });
        // A log file is placed in the logs folder, so the zip must copy it under logs/.
        await File.WriteAllTextAsync(Path.Combine(_root.Paths.LogsDirectory, "galdavan-20250101.log"), "log line");
        var state = new AppRuntimeState
        {
            Status = RuntimeStatus.Running,
            GameStatus = new GameStatus { GameId = "dirt-rally", IsRunning = true },
            DeviceState = new DeviceState { IsConnected = true, PortName = "COM77", FirmwareVersion = "9.8.7" },
            ActivePreset = new PresetDefinition { PresetId = "balanced" },
        };
        // The state and the preset are passed as functions. The preset function returns custom-42
        // while the state's active preset is balanced, and the full report must hold custom-42 in
        // preset.json.
        var service = new DiagnosticsService(_root.Paths, store, () => state,
            () => new PresetDefinition { PresetId = "custom-42" }, NullLogger<DiagnosticsService>.Instance);

        var path = await service.CreateDiagnosticsZipAsync(CancellationToken.None);

        // The zip must be written inside the service's own diagnostics folder.
        Assert.Equal(service.DiagnosticsDirectory, Path.GetDirectoryName(path));
        using var zip = ZipFile.OpenRead(path);
        // Reads every entry as text, keyed by its path in the archive.
        return zip.Entries.ToDictionary(e => e.FullName, e =>
        {
            using var reader = new StreamReader(e.Open());
            return reader.ReadToEnd();
        });
    }

    [Fact]
    public async Task Full_report_holds_logs_and_every_section_with_identifiers()
    {
        var entries = await CreateZipAsync(_ => { });

        Assert.Equal("log line", entries["logs/galdavan-20250101.log"]);
        Assert.Contains("COM77", entries["settings.json"]);
        Assert.Contains("custom-42", entries["preset.json"]);
        Assert.Contains("dirt-rally", entries["telemetry.json"]);
        Assert.Contains("9.8.7", entries["device.json"]);
    }

    /// <summary>
    /// Every row starts from the same setup, so the settings switch, which leaves 4 entries against
    /// 5, drops one more entry than the other two switches.
    /// </summary>
    [Theory]
    [InlineData(nameof(DiagnosticsSettings.IncludeSettingsSnapshot), "settings.json", 4)]
    [InlineData(nameof(DiagnosticsSettings.IncludeTelemetryStatus), "telemetry.json", 5)]
    [InlineData(nameof(DiagnosticsSettings.IncludeDeviceStatus), "device.json", 5)]
    public async Task Switched_off_section_is_left_out(string switchName, string entry, int remaining)
    {
        // The switch is set by reflection from its property name, so each row turns off exactly
        // one DiagnosticsSettings flag.
        var entries = await CreateZipAsync(d => typeof(DiagnosticsSettings).GetProperty(switchName)!.SetValue(d, false));

        Assert.DoesNotContain(entry, entries.Keys);
        Assert.Equal(remaining, entries.Count);
    }

    [Fact]
    public async Task Without_machine_identifiers_no_port_or_firmware_version_is_exported()
    {
        // With identifiers off, device.json is still written, but neither the port name nor the
        // firmware version may appear in any entry.
        var entries = await CreateZipAsync(d => d.IncludeMachineIdentifiers = false);

        Assert.Contains("device.json", entries.Keys);
        Assert.All(entries.Values, text =>
        {
            Assert.DoesNotContain("COM77", text);
            Assert.DoesNotContain("9.8.7", text);
        });
    }
}
