/*
 * Checks five games' shared-memory readers by writing each layout by hand into anonymous
 * memory-mapped files and attaching them through the test hook, so no game has to run. Distinct
 * values at each offset let the assertions tie every offset to one sample field. The closing
 * theory runs each provider with a detector matching this test host's own process name, where no
 * real map exists, and expects a waiting frame.
 */
using System.IO.MemoryMappedFiles;
using System.Text;
using GaldaVan.Core.Telemetry;
using GaldaVan.Telemetry.IRacing;
using GaldaVan.Telemetry.Madness;
using GaldaVan.Telemetry.RaceRoom;
using GaldaVan.Telemetry.RFactor2;
using GaldaVan.Telemetry.Shared.SharedMemory;
using Microsoft.Extensions.Logging.Abstractions;
using static GaldaVan.Tests.Telemetry.TelemetryTestSupport;

namespace GaldaVan.Tests.Telemetry;

public sealed class SharedMemoryReaderTests : IDisposable
{
    private readonly List<MemoryMappedFile> _maps = [];

    /// <summary>An anonymous map of the given size; the caller writes the layout through the accessor.</summary>
    private MemoryMappedViewAccessor Map(long size)
    {
        // A null name makes the map anonymous, so it cannot clash with a named map opened
        // elsewhere.
        var map = MemoryMappedFile.CreateNew(null, size);
        _maps.Add(map);
        return map.CreateViewAccessor();
    }

    public void Dispose() => _maps.ForEach(m => m.Dispose());

    [Fact]
    public void Ac_ReadsPhysicsAndGraphicsPages()
    {
        var physics = Map(64);
        physics.Write(0, 7); physics.Write(4, 0.5f); physics.Write(8, 0.25f); physics.Write(16, 3);
        physics.Write(20, 5000); physics.Write(28, 120f);
        var graphics = Map(16);
        // The expected tuple below lists the status as 2, so this constant must read back as 2.
        graphics.Write(4, AcTelemetryMapper.AcStatusLive);
        using var reader = new AcSharedMemoryReader("Local\\acpmf_");
        reader.AttachForTest(physics, graphics);

        Assert.True(reader.TryRead(out var p, out var g));
        Assert.Equal((7, 0.5f, 0.25f, 3, 5000, 120f, 2), (p.PacketId, p.Gas, p.Brake, p.Gear, p.Rpms, p.SpeedKmh, g.Status));
        reader.Detach();
        Assert.False(reader.TryRead(out _, out _));
    }

    [Fact]
    public void Madness_ReadsPlayingSample_AndRejectsForeignVersion()
    {
        var acc = Map(6880);
        acc.Write(0, 9u); acc.Write(8, 2u); acc.Write(6848, 25f); acc.Write(6852, 6000f);
        acc.Write(6860, 0.5f); acc.Write(6864, 0.75f); acc.Write(6876, -1);
        using var reader = new MadnessSharedMemoryReader();
        reader.AttachForTest(acc);

        Assert.True(reader.TryRead(out var s));
        Assert.Equal(new MadnessSample(true, true, false, 25, 0.75, 0.5, -1, 6000), s);
        // Changing the first field keeps TryRead succeeding but marks the sample disconnected,
        // which is how a foreign version is rejected.
        acc.Write(0, 7u);
        Assert.True(reader.TryRead(out s));
        Assert.False(s.Connected);
    }

    [Fact]
    public void IRacing_ResolvesVariablesByNameFromTheLatestBuffer()
    {
        var acc = Map(2048);
        // The 6 and 112 match the variable count and the start of the variable headers the loop
        // fills, and 2 matches the two buffer entries that follow.
        acc.Write(4, 1); acc.Write(24, 6); acc.Write(28, 112); acc.Write(32, 2);
        // Each buffer entry holds a tick and a data offset; the reader must pick tick 9 and read
        // from 1536, and the sample's 9 confirms that choice.
        acc.Write(48, 5); acc.Write(52, 1024); acc.Write(64, 9); acc.Write(68, 1536); // buffer 1 is newer
        (string Name, int Type)[] vars = [("Speed", 4), ("Brake", 4), ("Throttle", 4), ("RPM", 4), ("Gear", 2), ("IsOnTrack", 1)];
        for (var i = 0; i < vars.Length; i++)
        {
            // Each variable header spans 144 bytes: type at +0, offset inside a data buffer at +4
            // and the ASCII name at +16; offsets step by 4, so Speed lands at 1536 and IsOnTrack
            // at 1556.
            var header = 112 + (i * 144);
            acc.Write(header, vars[i].Type);
            acc.Write(header + 4, i * 4);
            var name = Encoding.ASCII.GetBytes(vars[i].Name);
            acc.WriteArray(header + 16, name, 0, name.Length);
        }
        acc.Write(1536, 30f); acc.Write(1540, 0.5f); acc.Write(1544, 0.25f); acc.Write(1548, 7000f);
        acc.Write(1552, 4); acc.Write(1556, (byte)1);
        using var reader = new IRacingSharedMemoryReader();
        reader.AttachForTest(acc);

        Assert.True(reader.TryRead(out var s));
        Assert.Equal(new IRacingSample(true, true, true, 9, 30, 0.25, 0.5, 4, 7000), s);
    }

    [Fact]
    public void RFactor2_FindsThePlayerVehicleThroughScoring()
    {
        var telemetry = Map(16 + (128 * 1888));
        telemetry.Write(12, 2);
        // The first telemetry slot holds car 5; the player's car, id 42, is in the second slot,
        // 1888 bytes further on.
        telemetry.Write(16, 5); // another car first
        var car = 16 + 1888;
        telemetry.Write(car, 42); telemetry.Write(car + 184, 3.0); telemetry.Write(car + 192, 4.0);
        telemetry.Write(car + 352, 2); telemetry.Write(car + 356, 6500.0);
        telemetry.Write(car + 388, 0.75); telemetry.Write(car + 396, 0.25);
        var scoring = Map(560 + (128 * 584));
        scoring.Write(12 + 104, 2);
        scoring.Write(560, 5); scoring.Write(560 + 197, (sbyte)1);
        // Id 42 has the byte at +196 set while car 5 only has +197 set, so the reader must match
        // the player by +196 and then find id 42 among the telemetry slots.
        scoring.Write(560 + 584, 42); scoring.Write(560 + 584 + 196, (byte)1);
        using var reader = new Rf2SharedMemoryReader();
        reader.AttachForTest(telemetry, scoring);

        Assert.True(reader.TryRead(out var s));
        Assert.Equal(new Rf2Sample(true, true, 5, 0.75, 0.25, 2, 6500), s);
    }

    [Fact]
    public void RaceRoom_ReadsPlayerState_AndMenusOrForeignVersion()
    {
        var acc = Map(1448);
        acc.Write(0, 2); acc.Write(16, 1); acc.Write(1336, 30f); acc.Write(1340, 500f); acc.Write(1344, 800f);
        acc.Write(1352, -2); acc.Write(1436, 0.5f); acc.Write(1444, 0.25f);
        using var reader = new RaceRoomSharedMemoryReader();
        reader.AttachForTest(acc);

        Assert.True(reader.TryRead(out var s));
        Assert.Equal((true, true, true, 30, 0.5, 0.25, 0), (s.Connected, s.IsDriving, s.IsPaused, s.SpeedMs, s.Throttle, s.Brake, s.Gear));
        // The raw 500 and 800 are scaled by 60 / 2π, about 9.549, giving 4774.6 and 7639.4
        // revolutions per minute.
        Assert.Equal((4774.6, 7639.4), (Math.Round(s.Rpm, 1), Math.Round(s.MaxRpm, 1)));
        // A non-zero value here turns the sample into one that is not driving, while the read
        // still succeeds.
        acc.Write(20, 1);
        Assert.True(reader.TryRead(out s));
        Assert.False(s.IsDriving);
        // Overwriting the version field keeps TryRead true but clears Connected.
        acc.Write(0, 3);
        Assert.True(reader.TryRead(out s));
        Assert.False(s.Connected);
    }

    [Theory]
    [InlineData("ac")]
    [InlineData("madness")]
    [InlineData("iracing")]
    [InlineData("rfactor2")]
    [InlineData("raceroom")]
    public async Task Provider_WaitsForMissingMemory_WhileTheGameRuns(string game)
    {
        var settings = new MemorySettingsStore();
        var detector = Detector(settings, OwnProcessName);
        ITelemetryProvider provider = game switch
        {
            "ac" => new AcSharedMemoryTelemetryProvider(NullLogger.Instance, detector, settings,
                new AcSharedMemoryProviderOptions { GameId = "ac", MapPrefix = "Local\\galdavan_test_" }),
            "madness" => new MadnessTelemetryProvider(NullLogger<MadnessTelemetryProvider>.Instance, detector, settings, "pc2", "PC2"),
            "iracing" => new IRacingTelemetryProvider(NullLogger<IRacingTelemetryProvider>.Instance, detector, settings),
            "rfactor2" => new Rf2TelemetryProvider(NullLogger<Rf2TelemetryProvider>.Instance, detector, settings, "rf2", "rF2"),
            _ => new RaceRoomTelemetryProvider(NullLogger<RaceRoomTelemetryProvider>.Instance, detector, settings),
        };

        var frame = await FirstFrameAsync(provider);

        // The process check passes but no shared memory exists, so the provider must yield a
        // waiting frame rather than end or throw.
        Assert.Equal(TelemetryWaitReason.SharedMemoryUnavailable, frame.WaitReason);
        Assert.True(frame.IsGameRunning);
        Assert.False(frame.IsSessionActive);
    }
}
