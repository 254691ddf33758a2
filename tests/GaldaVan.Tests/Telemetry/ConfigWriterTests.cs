/*
 * Drives the two game config writers against a temporary folder. The ini writer must enable UDP
 * telemetry in the NGP section with a loopback address and port. It must report a conflicting
 * enabled port and keep a single backup of the first content. The JSON writer must add its own
 * packet to config.json, update that packet's port in place and write its structure file. Both
 * writers must name each missing prerequisite.
 */
using System.Text.Json.Nodes;
using GaldaVan.Telemetry.RichardBurnsRally;
using GaldaVan.Telemetry.Wrc;
using Microsoft.Extensions.Logging.Abstractions;

namespace GaldaVan.Tests.Telemetry;

public sealed class ConfigWriterTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("galdavan-telemetry-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// A null folder is reported as InstallNotFound, a folder without the ini as ConfigFileMissing.
    /// </summary>
    private static RbrConfigResult Rbr(int port, string? dir) => RbrConfigWriter.EnsureConfigured(port, NullLogger.Instance, dir);

    [Fact]
    public void Rbr_EnablesNgpTelemetry_BacksUpOnce_AndLeavesAForeignPortAlone()
    {
        var ini = Path.Combine(_root, "RichardBurnsRally.ini");
        var original = "[Settings]\nx=1\n[NGP]\nudpTelemetry=0\n[Other]\ny=2\n";
        File.WriteAllText(ini, original);

        Assert.Equal(RbrConfigResult.Configured, Rbr(20777, _root));
        // Only the NGP section changes: the flag flips to 1 and the address and port lines follow
        // it, while the other sections keep their lines.
        Assert.Equal(["[Settings]", "x=1", "[NGP]", "udpTelemetry=1", "udpTelemetryAddress=127.0.0.1", "udpTelemetryPort=20777", "[Other]", "y=2"],
            File.ReadAllLines(ini));
        Assert.Equal(RbrConfigResult.AlreadyConfigured, Rbr(20777, _root));
        // A different port while telemetry is already enabled is reported as a conflict rather
        // than configured.
        Assert.Equal(RbrConfigResult.ConflictingPortConfigured, Rbr(20800, _root));

        // Switching telemetry off in the file lets the next call write the new port.
        File.WriteAllText(ini, File.ReadAllText(ini).Replace("udpTelemetry=1", "udpTelemetry=0"));
        Assert.Equal(RbrConfigResult.Configured, Rbr(20800, _root));
        Assert.Contains("udpTelemetryPort=20800", File.ReadAllLines(ini));
        // The backup still equals the first content after two writes, so it is made once and not
        // refreshed.
        Assert.Equal(original, File.ReadAllText(ini + ".galdavan-backup"));
    }

    [Fact]
    public void Rbr_ReportsWhatIsMissing()
    {
        Assert.Equal(RbrConfigResult.InstallNotFound, Rbr(20777, null));
        Assert.Equal(RbrConfigResult.ConfigFileMissing, Rbr(20777, _root));
        File.WriteAllText(Path.Combine(_root, "RichardBurnsRally.ini"), "[Settings]\nx=1\n");
        Assert.Equal(RbrConfigResult.NgpSectionMissing, Rbr(20777, _root));
    }

    [Fact]
    public void Wrc_AddsGaldaVanPacket_UpdatesItsPort_AndBacksUpOnce()
    {
        WrcConfigResult Wrc(int port) => WrcConfigWriter.EnsureConfigured(port, NullLogger.Instance, _root);
        Assert.Equal(WrcConfigResult.TelemetryFolderMissing, Wrc(20777));

        // Creating the telemetry folder is enough for the writer to write its packet structure
        // file, even though config.json is still absent.
        var dir = Directory.CreateDirectory(Path.Combine(_root, "My Games", "WRC", "telemetry")).FullName;
        Assert.Equal(WrcConfigResult.ConfigFileMissing, Wrc(20777));
        var structure = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "udp", "galdavan.json")))!;
        Assert.Equal("vehicle_speed", (string?)structure["channels"]![1]);

        var config = Path.Combine(dir, "config.json");
        var original = """{"udp":{"packets":[{"structure":"other","port":1}]}}""";
        File.WriteAllText(config, original);
        Assert.Equal(WrcConfigResult.Configured, Wrc(20777));
        Assert.Equal(WrcConfigResult.AlreadyConfigured, Wrc(20777));
        Assert.Equal(WrcConfigResult.Configured, Wrc(20800));

        var packets = JsonNode.Parse(File.ReadAllText(config))!["udp"]!["packets"]!.AsArray();
        // Still two packets after the port change: the galdavan entry is edited in place rather
        // than appended again, and the foreign packet stays first.
        Assert.Equal(2, packets.Count);
        Assert.Equal(("galdavan", "127.0.0.1", 20800, true),
            ((string?)packets[1]!["structure"], (string?)packets[1]!["ip"], (int)packets[1]!["port"]!, (bool)packets[1]!["bEnabled"]!));
        Assert.Equal(original, File.ReadAllText(config + ".galdavan-backup"));

        // A JSON array where an object is expected yields Error.
        File.WriteAllText(config, "[]");
        Assert.Equal(WrcConfigResult.Error, Wrc(20777));
    }
}
