/*
 * Checks the four UDP telemetry parsers against hand-built byte buffers. Each test writes
 * little-endian values at fixed offsets with F, parses the buffer, and compares the converted
 * fields. It then checks that a buffer one byte short, or for Forza one of an unknown length, is
 * refused. Speeds are written in metres per second and expected in km/h, so 25 becomes 90.
 */
using System.Buffers.Binary;
using GaldaVan.Telemetry.DirtRally;
using GaldaVan.Telemetry.Forza;
using GaldaVan.Telemetry.RichardBurnsRally;
using GaldaVan.Telemetry.Wrc;

namespace GaldaVan.Tests.Telemetry;

public class UdpPacketParserTests
{
    /// <summary>
    /// Writes v as a little-endian float at byte offset at; creating the span or writing throws if
    /// fewer than four bytes remain from there.
    /// </summary>
    private static void F(byte[] p, int at, float v) => BinaryPrimitives.WriteSingleLittleEndian(p.AsSpan(at), v);

    /// <summary>
    /// A raw gear of 10 is expected to read as reverse (-1), while 0 and 3 pass through. The stored
    /// RPM float 650 is expected back as 6500, ten times the stored value.
    /// </summary>
    [Theory]
    [InlineData(3f, 3)]
    [InlineData(0f, 0)]
    [InlineData(10f, -1)]
    public void DirtRally_ReadsCodemastersLegacyPacket(float rawGear, int gear)
    {
        var p = new byte[152];
        F(p, 28, 25f); F(p, 116, 0.75f); F(p, 124, 0.5f); F(p, 132, rawGear); F(p, 148, 650f);

        Assert.True(DirtRallyPacketParser.TryRead(p, out var t));
        Assert.Equal(90, t.SpeedKmh, 3);
        Assert.Equal(0.75, t.Throttle, 3);
        Assert.Equal(0.5, t.Brake, 3);
        Assert.Equal(gear, t.Gear);
        Assert.Equal(6500, t.Rpm, 3);
        Assert.False(DirtRallyPacketParser.TryRead(new byte[151], out _));
    }

    [Theory]
    [InlineData(3, 3)]
    [InlineData(0, 0)]
    [InlineData(9, -1)]
    public void Wrc_ReadsGaldaVanCustomPacket(byte gearIndex, int gear)
    {
        var p = new byte[32];
        BinaryPrimitives.WriteUInt64LittleEndian(p, 77UL);
        F(p, 8, 25f); F(p, 12, 0.75f); F(p, 16, 0.5f); F(p, 24, 5000f); F(p, 28, 8000f);
        // Gear index 9 is expected to read as reverse (-1). The UInt64 77 written at offset 0 is
        // expected back as PacketUid.
        p[20] = gearIndex; p[21] = 0; p[22] = 9; p[23] = 6;

        Assert.True(WrcPacketParser.TryRead(p, out var t));
        Assert.Equal((90, 0.75, 0.5, gear, 5000, 8000, 77UL),
            (Math.Round(t.SpeedKmh, 3), t.Throttle, t.Brake, t.Gear, t.Rpm, t.MaxRpm, t.PacketUid));
        Assert.False(WrcPacketParser.TryRead(new byte[31], out _));
    }

    /// <summary>
    /// Stored gears are one above the result: 4 gives 3, 1 gives neutral 0, and 0 gives reverse -1.
    /// The speed at offset 60 is compared unchanged (123), not converted as in the other games.
    /// </summary>
    [Theory]
    [InlineData(4, 3)]
    [InlineData(1, 0)]
    [InlineData(0, -1)]
    public void Rbr_ReadsNgpPacket(int rawGear, int gear)
    {
        var p = new byte[RbrPacketParser.PacketLength];
        F(p, 28, 0.75f); F(p, 32, 0.5f); F(p, 60, 123f); F(p, 136, 7000f);
        BinaryPrimitives.WriteInt32LittleEndian(p.AsSpan(44), rawGear);

        Assert.True(RbrPacketParser.TryRead(p, out var t));
        Assert.Equal(new RbrTelemetry(123, 0.75, 0.5, gear, 7000), t);
        Assert.False(RbrPacketParser.TryRead(new byte[RbrPacketParser.PacketLength - 1], out _));
    }

    [Theory]
    [InlineData(311, 244, 303)] // Motorsport dash
    [InlineData(324, 256, 315)] // Horizon dash
    public void Forza_PicksLayoutByPacketLength(int length, int speedAt, int throttleAt)
    {
        var p = new byte[length];
        BinaryPrimitives.WriteInt32LittleEndian(p, 1);
        F(p, 16, 6000f); F(p, speedAt, 25f);
        // Throttle and brake are single bytes scaled by 255, so 255 reads as 1 and 51 as 0.2. The
        // gear byte sits four bytes past the throttle.
        p[throttleAt] = 255; p[throttleAt + 1] = 51; p[throttleAt + 4] = 4;

        Assert.True(ForzaPacketParser.TryRead(p, out var t));
        Assert.Equal((true, 90, 1, 0.2, 4, 6000),
            (t.IsRaceOn, Math.Round(t.SpeedKmh, 3), t.Throttle, Math.Round(t.Brake, 3), t.Gear, t.Rpm));
        // 312 matches neither layout length, so it is refused even though it is longer than the
        // Motorsport packet.
        Assert.False(ForzaPacketParser.TryRead(new byte[312], out _));
    }
}
