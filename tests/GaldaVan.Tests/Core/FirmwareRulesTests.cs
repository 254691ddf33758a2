/*
 * Checks firmware version parsing and ordering, the precedence of the firmware update evaluator,
 * the parser for the marker line, and how peripheral identity strings map to a type and to a
 * GaldaVan identity.
 */
using GaldaVan.Core.Devices;
using GaldaVan.Core.Devices.Firmware;
using GaldaVan.Core.Updates;

namespace GaldaVan.Tests.Core;

public class FirmwareRulesTests
{
    /// <summary>
    /// Throws on unparseable text, so a typo in test data fails loudly instead of passing a null
    /// version.
    /// </summary>
    private static FirmwareVersion V(string text) => FirmwareVersion.TryParse(text, out var v) ? v : throw new FormatException(text);

    [Fact]
    public void FirmwareVersion_OrdersNumericallyAndRoundTrips()
    {
        // Parts compare as numbers, so 1.10.0 beats 1.9.9. A missing patch counts as 0, so "1.2"
        // equals "1.2.0", and a leading "v" is dropped.
        Assert.True(V("1.10.0") > V("1.9.9"));
        Assert.True(V("2.0") > V("1.99.99"));
        Assert.Equal(V("1.2"), V("1.2.0"));
        Assert.Equal("1.2.0", V("1.2.0").ToString());
        Assert.Equal("3.4.5", V("v3.4.5").ToString());
        Assert.False(FirmwareVersion.TryParse("1.x.0", out _));
        // A lone number is rejected, so at least major and minor are required.
        Assert.False(FirmwareVersion.TryParse("1", out _));
        Assert.False(FirmwareVersion.TryParse(null, out var none));
        Assert.Null(none);
    }

    [Fact]
    public void Evaluator_UnknownRunningWinsThenMissingLatestThenComparison()
    {
        // A null running version gives Unknown even when a latest exists. No latest gives
        // UpToDateOffline. With userPinnedOlder, an older running version reads RolledBack, but
        // one above the catalog stays NewerThanCatalog.
        Assert.Equal(FirmwareUpdateStatus.Unknown, FirmwareUpdateEvaluator.Evaluate(null, V("1.0.0"), true, null).Status);
        Assert.Equal(FirmwareUpdateStatus.UpToDateOffline, FirmwareUpdateEvaluator.Evaluate(V("1.0.0"), null, false, null).Status);
        Assert.Equal(FirmwareUpdateStatus.UpToDate, FirmwareUpdateEvaluator.Evaluate(V("1.0.0"), V("1.0.0"), true, null).Status);
        Assert.Equal(FirmwareUpdateStatus.UpdateAvailable, FirmwareUpdateEvaluator.Evaluate(V("1.0.0"), V("1.1.0"), true, null).Status);
        Assert.Equal(FirmwareUpdateStatus.RolledBack, FirmwareUpdateEvaluator.Evaluate(V("1.0.0"), V("1.1.0"), true, null, userPinnedOlder: true).Status);
        Assert.Equal(FirmwareUpdateStatus.NewerThanCatalog, FirmwareUpdateEvaluator.Evaluate(V("2.0.0"), V("1.1.0"), true, null, userPinnedOlder: true).Status);
    }

    [Fact]
    public void MarkerParse_UsesFirstPrefixedLineOnly()
    {
        // The prefix matches regardless of case and the spaces around "=" are trimmed; only the
        // first prefixed line counts, so 9.9.9 is ignored.
        Assert.Equal(FirmwareMarkerParse.Parsed,
            FirmwareMarker.Parse("notes\r\nX-GaldaVan-Firmware: belt = 1.2.0\nx-galdavan-firmware: other=9.9.9", out var product, out var version));
        Assert.Equal("belt", product);
        Assert.Equal("1.2.0", version!.ToString());

        Assert.Equal(FirmwareMarkerParse.Absent, FirmwareMarker.Parse(null, out product, out version));
        Assert.Null(product);
        // An empty product is Malformed. A bad version on the first prefixed line is Malformed
        // too, even though a later line is valid, and version comes back null.
        Assert.Equal(FirmwareMarkerParse.Malformed, FirmwareMarker.Parse("x-galdavan-firmware: =1.0.0", out _, out _));
        Assert.Equal(FirmwareMarkerParse.Malformed, FirmwareMarker.Parse("x-galdavan-firmware: belt=abc\nx-galdavan-firmware: belt=1.0.0", out _, out version));
        Assert.Null(version);
    }

    /// <summary>
    /// Product is trimmed and matched regardless of case, and when present it decides alone: "XYZ"
    /// stays Unknown although the type says wheel.
    /// </summary>
    [Theory]
    [InlineData(" Pedals ", null, GaldaVanPeripheralType.Pedals)]
    [InlineData(null, "H-SHIFTER", GaldaVanPeripheralType.Shifter)]
    [InlineData("XYZ", "wheel", GaldaVanPeripheralType.Unknown)]
    [InlineData("shakebelt", null, GaldaVanPeripheralType.Shakebelt)]
    [InlineData(" ", "", GaldaVanPeripheralType.Unknown)]
    public void ParseType_ProductWinsOverType(string? product, string? type, GaldaVanPeripheralType expected)
        => Assert.Equal(expected, GaldaVanPeripheral.ParseType(product, type));

    /// <summary>
    /// A vendor, when given, decides alone, so ACME with a shakebelt type is rejected; without a
    /// vendor, the legacy type "shakebelt" is enough.
    /// </summary>
    [Theory]
    [InlineData(" galdavan ", null, true)]
    [InlineData("ACME", "SHAKEBELT", false)]
    [InlineData(null, "shakebelt", true)]
    [InlineData(null, null, false)]
    public void IsGaldaVanIdentity_VendorDecidesElseLegacyType(string? vendor, string? type, bool expected)
        => Assert.Equal(expected, GaldaVanPeripheral.IsGaldaVanIdentity(vendor, type));
}
