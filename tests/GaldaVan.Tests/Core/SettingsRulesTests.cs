/*
 * Checks the settings rules through their public members: Normalize repairing settings loaded from
 * JSON, GameExecutableSetting.Sanitize filtering game paths, and the per-game lookups on
 * TelemetrySettings. Each test builds its input inline and asserts the exact values the rules
 * produce.
 */
using System.Text.Json;
using GaldaVan.Core.Settings;

namespace GaldaVan.Tests.Core;

public class SettingsRulesTests
{
    [Fact]
    public void Normalize_RepairsNullSectionsAndResetsOrClampsOutOfRangeValues()
    {
        // The JSON nulls two sections, gives both rates values the asserts show replaced, and
        // leaves the preset id and firmware channel blank, so one Normalize call must handle every
        // kind of repair.
        var settings = JsonSerializer.Deserialize<AppSettings>(
            """{"device":null,"telemetry":{"network":null,"processingHz":5,"uiRefreshHz":500},"activePresetId":" ","firmware":{"channel":""}}""")!;
        settings.Normalize();

        Assert.NotNull(settings.Device.Serial);
        Assert.Equal("balanced", settings.ActivePresetId);
        Assert.Equal("stable", settings.Firmware.Channel);
        Assert.Equal(10, settings.Telemetry.ProcessingHz);
        Assert.Equal(60, settings.Telemetry.UiRefreshHz);
        Assert.Equal("127.0.0.1", settings.Telemetry.Network.BindAddress);

        // A second pass over already normalized settings: the expectations show an out-of-range
        // baud and UDP port reset to their defaults (115200, 20777), while a negative reboot delay
        // is clamped to 0.
        settings.Device.Serial.BaudRate = 500;
        settings.Telemetry.Network.UdpPort = 70000;
        settings.Device.Serial.RebootDelayMs = -5;
        settings.Normalize();
        Assert.Equal(115_200, settings.Device.Serial.BaudRate);
        Assert.Equal(20777, settings.Telemetry.Network.UdpPort);
        Assert.Equal(0, settings.Device.Serial.RebootDelayMs);
    }

    [Fact]
    public void GameExecutableSanitize_DropsBlankAndNonExeEntriesAndDuplicateProcessNames()
    {
        // The two wrc rows differ only in the whitespace of GameId and their folder, and both give
        // process name WRC. One of them, the blank id and the .txt path are expected to be
        // dropped, leaving 2 of the 5 rows.
        var result = GameExecutableSetting.Sanitize(
        [
            new() { GameId = " wrc ", Path = "/games/a/WRC.exe" },
            new() { GameId = "wrc", Path = "/games/b/WRC.exe" },
            new() { GameId = "", Path = "/games/x.exe" },
            new() { GameId = "forza", Path = "/games/readme.txt" },
            new() { GameId = "forza", Path = "/games/ForzaHorizon5.exe" },
        ]);

        Assert.Equal(2, result.Count);
        // The first surviving row is expected to carry the trimmed id, and ProcessName is the file
        // name without .exe.
        Assert.Equal("wrc", result[0].GameId);
        Assert.Equal("WRC", result[0].ProcessName);
        Assert.Equal("ForzaHorizon5", result[1].ProcessName);
        // Null input is expected to give an empty list rather than an exception.
        Assert.Empty(GameExecutableSetting.Sanitize(null));
    }

    [Fact]
    public void LocatedProcessNamesFor_MatchesGameIdIgnoringCase()
    {
        var telemetry = new TelemetrySettings
        {
            GameExecutables = [new() { GameId = "WRC", Path = "/g/WRC.exe" }, new() { GameId = "forza", Path = "/g/F.exe" }],
        };

        // The lookup ignores case on GameId, so "wrc" finds the row stored as "WRC". IsGameForced
        // is expected false while AutoDetectGame keeps its default, and true once detection is off
        // and a preferred id is set, again compared without case.
        Assert.Equal(["WRC"], telemetry.LocatedProcessNamesFor("wrc"));
        Assert.False(telemetry.IsGameForced("wrc"));
        telemetry.AutoDetectGame = false;
        telemetry.PreferredGameId = "wrc";
        Assert.True(telemetry.IsGameForced("WRC"));
    }
}
