/*
 * Loads firmware images from a JSON manifest and answers product and channel queries against the
 * last load. LoadAsync chooses the source from the trimmed FeedUrl setting. It hands
 * ReadManifestAsync the manifest stream plus a delegate that fetches a binary by name from the
 * same place: embedded resources, HTTP requests resolved against the manifest URI, or files in the
 * manifest's folder. ReadManifestAsync validates each entry and pairs it with its channel. The
 * resulting list goes into a new Snapshot that replaces the old one in a single reference write,
 * so a query reading the snapshot once sees only one load.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Devices.Firmware;
using GaldaVan.Core.Settings;

namespace GaldaVan.Devices.Firmware;

/// <summary>
/// <see cref="IFirmwareCatalog"/> read from a <c>firmware-service.json</c> manifest: the one
/// bundled as a resource, or the one <see cref="FirmwareSettings.FeedUrl"/> names (a local
/// path or an http(s) URL), which then counts as confirmed online. Binaries are read relative
/// to the manifest. Each load replaces the previous list; a load that fails leaves the
/// catalog empty and never throws.
/// </summary>
public sealed class JsonFirmwareCatalog : IFirmwareCatalog
{
    /// <summary>Resource / file name of the manifest.</summary>
    public const string ManifestName = "firmware-service.json";

    /// <summary>
    /// Static, so all catalogs share one client. The 20-second timeout applies to the manifest
    /// request and to each binary request separately.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly IFirmwareResourceSource _resources;
    private readonly ISettingsStore _settings;
    private readonly ILogger<JsonFirmwareCatalog> _logger;

    // Swapped whole, so readers never see a half-loaded list.
    private volatile Snapshot _snapshot = new([], false, null);

    public JsonFirmwareCatalog(IFirmwareResourceSource resources, ISettingsStore settings, ILogger<JsonFirmwareCatalog> logger)
    {
        _resources = resources;
        _settings = settings;
        _logger = logger;
    }

    public IReadOnlyList<FirmwareImage> Images => _snapshot.Entries.Select(e => e.Image).ToArray();

    public bool ConfirmedOnline => _snapshot.ConfirmedOnline;

    public DateTimeOffset? LastCheckedUtc => _snapshot.LastCheckedUtc;

    public async Task LoadAsync(CancellationToken cancellationToken)
    {
        // Trimmed first, so a whitespace-only feed counts as empty and selects the bundled
        // manifest.
        var feed = _settings.Current.Firmware.FeedUrl?.Trim();
        try
        {
            if (string.IsNullOrEmpty(feed))
            {
                var entries = await ReadManifestAsync(OpenResource(ManifestName), name => ReadResourceAsync(name), cancellationToken)
                    .ConfigureAwait(false);
                // The bundled manifest is not an online check: ConfirmedOnline stays false and no
                // check time is recorded.
                _snapshot = new Snapshot(entries, false, null);
            }
            else if (Uri.TryCreate(feed, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                var manifest = await Http.GetStreamAsync(uri, cancellationToken).ConfigureAwait(false);
                // Binary names resolve against the manifest URI. With the manifest at
                // fw/firmware-service.json, a binary named a.hex is fetched from fw/a.hex on the
                // same host.
                var entries = await ReadManifestAsync(manifest,
                    name => Http.GetByteArrayAsync(new Uri(uri, name), cancellationToken), cancellationToken).ConfigureAwait(false);
                _snapshot = new Snapshot(entries, true, DateTimeOffset.UtcNow);
            }
            else
            {
                // uri is null when the feed is not an absolute URI. A file URI yields its local
                // path, and anything else is taken as a path and made absolute against the current
                // directory.
                var path = Path.GetFullPath(uri is { IsFile: true } ? uri.LocalPath : feed);
                // If the path has no parent, the empty folder leaves binary names relative to the
                // current directory.
                var folder = Path.GetDirectoryName(path) ?? string.Empty;
                var entries = await ReadManifestAsync(File.OpenRead(path),
                    name => File.ReadAllBytesAsync(Path.Combine(folder, name), cancellationToken), cancellationToken).ConfigureAwait(false);
                _snapshot = new Snapshot(entries, true, DateTimeOffset.UtcNow);
            }

            _logger.LogInformation("Firmware catalog loaded from {Source}: {Count} image(s)",
                string.IsNullOrEmpty(feed) ? "bundled manifest" : feed, _snapshot.Entries.Count);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // A cancelled load keeps the list it had.
        }
        catch (Exception ex)
        {
            // Any other failure lands here, including a missing resource, one unreadable binary,
            // or an HttpClient timeout, whose cancellation does not come from the caller's token.
            _logger.LogWarning(ex, "Firmware catalog could not be loaded from {Source}",
                string.IsNullOrEmpty(feed) ? "bundled manifest" : feed);
            // Clears the catalog rather than keeping the previous list, so a failed load shows no
            // images.
            _snapshot = new Snapshot([], false, null);
        }
    }

    /// <summary>Images of one product (case-insensitive), newest first.</summary>
    public IReadOnlyList<FirmwareImage> GetImagesFor(string productCode) =>
        _snapshot.Entries
            .Where(e => string.Equals(e.Image.ProductCode, productCode, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(e => e.Image.Version)
            .Select(e => e.Image)
            .ToArray();

    /// <summary>
    /// Newest image of the product in the channel; Beta also sees Stable releases.
    /// </summary>
    public FirmwareImage? GetLatest(string productCode, FirmwareChannel channel) =>
        _snapshot.Entries
            .Where(e => e.Channel <= channel
                && string.Equals(e.Image.ProductCode, productCode, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(e => e.Image.Version)
            .Select(e => e.Image)
            .FirstOrDefault();

    /// <summary>
    /// A missing resource throws, and LoadAsync's handler turns that into an empty catalog.
    /// </summary>
    private Stream OpenResource(string name) =>
        _resources.Open(name) ?? throw new FileNotFoundException($"Firmware resource '{name}' is not bundled.", name);

    private async Task<byte[]> ReadResourceAsync(string name)
    {
        await using var stream = OpenResource(name);
        // Copies the resource into memory so the stream can be disposed before the bytes are
        // returned.
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer).ConfigureAwait(false);
        return buffer.ToArray();
    }

    /// <summary>
    /// Parses the manifest; an entry without a product, a readable version, a board or (unless it
    /// is a placeholder) its binary is skipped with a warning.
    /// </summary>
    private async Task<IReadOnlyList<Entry>> ReadManifestAsync(Stream manifestStream,
        Func<string, Task<byte[]>> readBinary, CancellationToken cancellationToken)
    {
        Manifest? manifest;
        // Disposes the manifest stream as soon as it is parsed, even if parsing throws, whichever
        // source opened it.
        await using (manifestStream)
        {
            manifest = await JsonSerializer.DeserializeAsync<Manifest>(manifestStream, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }

        var entries = new List<Entry>();
        // A manifest that is JSON null or lacks "images" gives an empty list, not an error.
        foreach (var item in manifest?.Images ?? [])
        {
            // The checks run in order and short-circuit, so each TryParse runs only when the
            // earlier checks pass. When the whole condition is false, version, signature and
            // channel are all assigned.
            if (string.IsNullOrWhiteSpace(item.ProductCode)
                || !FirmwareVersion.TryParse(item.Version, out var version)
                || item.Board is null
                || !TryParseSignature(item.Board.ExpectedSignature, out var signature)
                || !TryParseChannel(item.Channel, out var channel))
            {
                _logger.LogWarning("Firmware manifest entry {Product} {Version} is incomplete; skipped", item.ProductCode, item.Version);
                continue;
            }

            // Placeholders keep an empty Data array and need no binary.
            var data = Array.Empty<byte>();
            if (!item.Placeholder)
            {
                if (string.IsNullOrWhiteSpace(item.Binary))
                {
                    _logger.LogWarning("Firmware manifest entry {Product} {Version} names no binary; skipped", item.ProductCode, item.Version);
                    continue;
                }

                // Not caught here, so one binary that cannot be read fails the whole load.
                data = await readBinary(item.Binary).ConfigureAwait(false);
            }

            // A missing sha256 becomes an empty string. Board numbers absent from the manifest
            // arrive as zero and are copied unchecked.
            entries.Add(new Entry(new FirmwareImage
            {
                ProductCode = item.ProductCode,
                Version = version,
                Data = data,
                Sha256 = item.Sha256 ?? string.Empty,
                Board = new BoardProfile
                {
                    ExpectedSignature = signature,
                    ApplicationBytes = item.Board.ApplicationBytes,
                    FlashPageBytes = item.Board.FlashPageBytes,
                    BootloaderBaud = item.Board.BootloaderBaud,
                    TouchResetBaud = item.Board.TouchResetBaud
                },
                IsPlaceholder = item.Placeholder
            }, channel));
        }

        return entries;
    }

    /// <summary>Hex, with or without <c>0x</c> (e.g. <c>0x1E9587</c>).</summary>
    private static bool TryParseSignature(string? text, out int signature)
    {
        signature = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        var hex = text.Trim();
        // AllowHexSpecifier rejects a 0x prefix and surrounding spaces, hence the trim and strip:
        // "0x1E9587" is parsed as "1E9587". Eight digits with the top bit set yield a negative
        // int, and more digits fail.
        if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            hex = hex[2..];
        return int.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out signature);
    }

    /// <summary>A missing channel is Stable.</summary>
    private static bool TryParseChannel(string? text, out FirmwareChannel channel)
    {
        channel = FirmwareChannel.Stable;
        // Enum.TryParse also accepts numeric text, so a channel written as a number passes.
        // Unknown names return false and the entry is skipped.
        return string.IsNullOrWhiteSpace(text) || Enum.TryParse(text, ignoreCase: true, out channel);
    }

    /// <summary>
    /// Keeps the channel beside the image so GetLatest can filter on it.
    /// </summary>
    private sealed record Entry(FirmwareImage Image, FirmwareChannel Channel);

    /// <summary>
    /// Immutable, so the volatile swap in LoadAsync publishes the entries and the status together.
    /// </summary>
    private sealed record Snapshot(IReadOnlyList<Entry> Entries, bool ConfirmedOnline, DateTimeOffset? LastCheckedUtc);

    private sealed class Manifest
    {
        /// <summary>
        /// Deserialized with default options, so property names must match this casing exactly and
        /// unknown properties are ignored.
        /// </summary>
        [JsonPropertyName("images")]
        public List<ManifestImage>? Images { get; set; }
    }

    private sealed class ManifestImage
    {
        [JsonPropertyName("productCode")]
        public string? ProductCode { get; set; }

        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("channel")]
        public string? Channel { get; set; }

        [JsonPropertyName("board")]
        public ManifestBoard? Board { get; set; }

        /// <summary>Resource name, or path / URL relative to the manifest.</summary>
        [JsonPropertyName("binary")]
        public string? Binary { get; set; }

        [JsonPropertyName("sha256")]
        public string? Sha256 { get; set; }

        /// <summary>
        /// Absent means false, so the entry must name a binary.
        /// </summary>
        [JsonPropertyName("placeholder")]
        public bool Placeholder { get; set; }
    }

    private sealed class ManifestBoard
    {
        [JsonPropertyName("expectedSignature")]
        public string? ExpectedSignature { get; set; }

        [JsonPropertyName("applicationBytes")]
        public int ApplicationBytes { get; set; }

        [JsonPropertyName("flashPageBytes")]
        public int FlashPageBytes { get; set; }

        [JsonPropertyName("bootloaderBaud")]
        public int BootloaderBaud { get; set; }

        [JsonPropertyName("touchResetBaud")]
        public int TouchResetBaud { get; set; }
    }
}
