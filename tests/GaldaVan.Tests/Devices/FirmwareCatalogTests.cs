/*
 * Tests a JSON firmware catalog that reads a manifest and the binaries it names through a resource
 * source, with an optional feed location taken from settings. Each test gets its own temp folder
 * and in-memory settings store. WriteFeed puts a manifest and two binaries in that folder, and
 * AssertFeedLoaded checks what a successful feed load must expose. The bundled case reads the
 * application's shipped firmware folder, found by walking up from this source file. The HTTP case
 * serves the same folder over a loopback HttpListener, so the path feed and the URL feed are
 * checked against identical content.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging.Abstractions;
using GaldaVan.Core.Devices.Firmware;
using GaldaVan.Devices.Firmware;

namespace GaldaVan.Tests.Devices;

public sealed class FirmwareCatalogTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so tests never share feed files, and Dispose
    /// removes the folder with everything written into it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("galdavan-fw-").FullName;
    private readonly MemorySettingsStore _settings = new();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Spliced raw into each image that needs a board, through the {{Board}} interpolation in
    /// FeedManifest.
    /// </summary>
    private const string Board = """{ "expectedSignature": "0x1E9587", "applicationBytes": 28672, "flashPageBytes": 128, "bootloaderBaud": 57600, "touchResetBaud": 1200 }""";

    /// <summary>
    /// The $$ raw string makes {{Board}} an interpolation while single braces stay literal JSON.
    /// There are four images: a stable 1.0.0 and a beta 1.1.0 belt with binaries, a stable 9.0.0
    /// belt with no board and a binary that is never written, and a pedals placeholder. The load
    /// must drop the 9.0.0 entry, since AssertFeedLoaded expects 1.0.0 as the newest stable and the
    /// bad-manifest test counts three images.
    /// </summary>
    private static readonly string FeedManifest = $$"""
        { "images": [
          { "productCode": "shakebelt", "version": "1.0.0", "channel": "stable", "board": {{Board}}, "binary": "belt-1.0.0.bin", "sha256": "aa" },
          { "productCode": "shakebelt", "version": "1.1.0", "channel": "beta", "board": {{Board}}, "binary": "belt-1.1.0.bin" },
          { "productCode": "shakebelt", "version": "9.0.0", "channel": "stable", "binary": "none.bin" },
          { "productCode": "pedals", "version": "3.0.0", "board": {{Board}}, "placeholder": true }
        ] }
        """;

    /// <summary>
    /// Defaults to a source over the temp folder, so a manifest written there is read locally
    /// rather than as an online feed.
    /// </summary>
    private JsonFirmwareCatalog Catalog(IFirmwareResourceSource? source = null) =>
        new(source ?? new FolderResourceSource(_dir), _settings, NullLogger<JsonFirmwareCatalog>.Instance);

    [Fact]
    public async Task Embedded_BundledManifestIsTheShakebeltPlaceholder()
    {
        // No FeedUrl is set, so only the shipped folder is read and the catalog must report that
        // it was never confirmed online or checked.
        var catalog = Catalog(new FolderResourceSource(BundledFirmwareFolder()));

        await catalog.LoadAsync(CancellationToken.None);

        // Product codes are matched regardless of case, here and in AssertFeedLoaded ("SHAKEBELT",
        // "ShakeBelt", "shakebelt").
        var image = catalog.GetLatest("SHAKEBELT", FirmwareChannel.Stable);
        Assert.NotNull(image);
        Assert.True(image.IsPlaceholder);
        Assert.Equal("0.0.0", image.Version.ToString());
        Assert.Empty(image.Data);
        // The placeholder still carries a full board description, the same value the programmer
        // tests use.
        Assert.Equal(Avr109ProgrammerTests.Atmega32U4, image.Board);
        Assert.False(catalog.ConfirmedOnline);
        Assert.Null(catalog.LastCheckedUtc);
    }

    [Fact]
    public async Task FeedPath_OverridesTheBundleAndPicksNewestPerChannel()
    {
        WriteFeed();
        // A plain file path works as a feed location. The belt binaries exist only in the temp
        // folder, so their bytes must come from next to the feed.
        _settings.Current.Firmware.FeedUrl = Path.Combine(_dir, "firmware-service.json");
        // The source is still the shipped folder, so the feed must win over the shipped
        // placeholder for the asserts to pass.
        var catalog = Catalog(new FolderResourceSource(BundledFirmwareFolder()));

        await catalog.LoadAsync(CancellationToken.None);

        AssertFeedLoaded(catalog);
    }

    [Fact]
    public async Task FeedUrl_ReadsManifestAndBinariesOverHttp()
    {
        WriteFeed();
        using var server = new FolderHttpServer(_dir);
        // The server maps requests by file name only, so the /feed/ segment is ignored and
        // binaries named relative to the manifest come from the same folder.
        _settings.Current.Firmware.FeedUrl = server.BaseUrl + "feed/firmware-service.json";
        // The source is the temp folder, but with FeedUrl set the HTTP feed is what must mark the
        // catalog online.
        var catalog = Catalog();

        await catalog.LoadAsync(CancellationToken.None);

        AssertFeedLoaded(catalog);
    }

    [Fact]
    public async Task BadManifest_LeavesTheCatalogEmptyWithoutThrowingAndCanLoadAgain()
    {
        // Truncated JSON: the load must absorb the parse failure rather than throw.
        File.WriteAllText(Path.Combine(_dir, "firmware-service.json"), "{ \"images\": [ { ");
        var catalog = Catalog();

        await catalog.LoadAsync(CancellationToken.None);
        Assert.Empty(catalog.Images);
        Assert.Null(catalog.GetLatest("shakebelt", FirmwareChannel.Beta));

        // The same catalog instance loads again after a valid manifest appears, so a failed load
        // must leave nothing behind. Because this manifest comes from the local source and not a
        // feed, ConfirmedOnline stays false.
        WriteFeed();
        await catalog.LoadAsync(CancellationToken.None);
        Assert.Equal(3, catalog.Images.Count);
        Assert.False(catalog.ConfirmedOnline);
    }

    private void WriteFeed()
    {
        File.WriteAllText(Path.Combine(_dir, "firmware-service.json"), FeedManifest);
        // The two-byte contents differ per version, so the asserts can tell which binary was
        // loaded for each channel.
        File.WriteAllBytes(Path.Combine(_dir, "belt-1.0.0.bin"), [1, 0]);
        File.WriteAllBytes(Path.Combine(_dir, "belt-1.1.0.bin"), [1, 1]);
    }

    private static void AssertFeedLoaded(JsonFirmwareCatalog catalog)
    {
        Assert.True(catalog.ConfirmedOnline);
        Assert.NotNull(catalog.LastCheckedUtc);
        var stable = catalog.GetLatest("ShakeBelt", FirmwareChannel.Stable);
        Assert.Equal("1.0.0", stable?.Version.ToString());
        Assert.Equal([1, 0], stable!.Data);
        Assert.Equal("aa", stable.Sha256);
        Assert.False(stable.IsPlaceholder);
        Assert.Equal(0x1E9587, stable.Board.ExpectedSignature);
        Assert.Equal([1, 1], catalog.GetLatest("shakebelt", FirmwareChannel.Beta)!.Data);
        // Lists the kept belt images across both channels, newest first.
        Assert.Equal(["1.1.0", "1.0.0"], catalog.GetImagesFor("SHAKEBELT").Select(i => i.Version.ToString()));
        // The pedals entry names no channel, yet it is still returned for Stable.
        Assert.True(catalog.GetLatest("pedals", FirmwareChannel.Stable)!.IsPlaceholder);
    }

    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time, so the search starts from
    /// the test's source directory, not the build output. It walks up to the first ancestor that
    /// contains 007_GaldaVanApp.
    /// </summary>
    private static string BundledFirmwareFolder([CallerFilePath] string thisFile = "")
    {
        var dir = new DirectoryInfo(Path.GetDirectoryName(thisFile)!);
        while (!Directory.Exists(Path.Combine(dir.FullName, "007_GaldaVanApp")))
            dir = dir.Parent!;
        return Path.Combine(dir.FullName, "007_GaldaVanApp", "src", "Resources", "Firmware");
    }

    /// <summary>Resources as files of one folder.</summary>
    private sealed class FolderResourceSource(string folder) : IFirmwareResourceSource
    {
        /// <summary>
        /// A missing file gives null rather than an exception.
        /// </summary>
        public Stream? Open(string resourceName)
        {
            var path = Path.Combine(folder, resourceName);
            return File.Exists(path) ? File.OpenRead(path) : null;
        }
    }

    /// <summary>Serves a folder's files under <c>/feed/</c> on a free loopback port.</summary>
    private sealed class FolderHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public FolderHttpServer(string folder)
        {
            // Binding port 0 lets the OS choose a free port. The probe is stopped at once so that
            // HttpListener can take the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // Serves requests on a background task. Once Dispose closes the listener,
            // GetContextAsync throws and the catch ends the loop.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch { return; }
                    // Only the last path segment is used, so /feed/x.bin and /x.bin both read
                    // x.bin from the folder.
                    var path = Path.Combine(folder, Path.GetFileName(context.Request.Url!.AbsolutePath));
                    // The status must be set before anything is written to the output stream.
                    context.Response.StatusCode = File.Exists(path) ? 200 : 404;
                    if (File.Exists(path))
                        await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(path));
                    context.Response.Close();
                }
            });
        }

        public string BaseUrl { get; }

        public void Dispose() => _listener.Close();
    }
}
