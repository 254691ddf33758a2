using System.Reflection;
using Microsoft.Extensions.Logging;
using GaldaVan.Core.Devices.Firmware;
using GaldaVan.Core.Settings;
using GaldaVan.Core.Updates;
using Velopack;

namespace GaldaVan.Infrastructure.Updates;

/// <summary>
/// Production <see cref="IUpdateService"/>: Velopack delta application plus a
/// firmware cross-check against the backend catalog. Every user-facing failure mode maps to
/// <see cref="UpdateAvailability.Failed"/> so this never throws into the UI.
/// </summary>
public sealed class VelopackUpdateService : IUpdateService
{
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(30);
    private readonly ISettingsStore _settings;
    private readonly IFirmwareCatalog _catalog;
    private readonly ILogger<VelopackUpdateService> _logger;
    private UpdateInfo? _pending;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public VelopackUpdateService(
        ISettingsStore settings,
        IFirmwareCatalog catalog,
        ILogger<VelopackUpdateService> logger)
    {
        _settings = settings;
        _catalog = catalog;
        _logger = logger;
        CurrentVersion = ResolveVersion();
        // This is the initial state before any check; StateChanged is not raised for it.
        LastResult = new UpdateCheckResult(UpdateAvailability.Disabled, CurrentVersion, null, null, false, null);
    }

    public string CurrentVersion { get; }

    public UpdateCheckResult LastResult { get; private set; }

    public bool IsUpdateReady { get; private set; }

    public event EventHandler<UpdateCheckResult>? StateChanged;

    /// <summary>
    /// Whether a check should be skipped outright, shaped as a pure function for
    /// unit testing: auto-updates are Velopack-only, and automatic
    /// checks are additionally gateable by the Updates.Enabled toggle. A manual
    /// check always runs on velopack regardless of the toggle.
    /// </summary>
    public static bool ShouldReportDisabled(string provider, bool enabled, bool manual) =>
        !string.Equals(provider, "velopack", StringComparison.OrdinalIgnoreCase)
        || (!manual && !enabled);

    public async Task<UpdateCheckResult> CheckForUpdatesAsync(bool manual = false, CancellationToken cancellationToken = default)
    {
        // The gate serialises check, download and apply, so _pending and IsUpdateReady only change
        // while it is held. SemaphoreSlim is not re-entrant.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var s = _settings.Current.Updates;
            if (ShouldReportDisabled(s.Provider, s.Enabled, manual))
                return Publish(new UpdateCheckResult(UpdateAvailability.Disabled, CurrentVersion));
            if (string.IsNullOrWhiteSpace(s.FeedUrl))
                return Publish(new UpdateCheckResult(
                    UpdateAvailability.Failed, CurrentVersion, null, "No update feed URL is configured."));

            // Feed-URL hardening: the feed directory is where every package
            // and RELEASES manifest is fetched from, so a plaintext-http feed to a remote host
            // would let a network attacker swap the feed contents. Refuse it; loopback http is
            // allowed for local/test feeds.
            var feedError = ValidateFeedUrl(s.FeedUrl);
            if (feedError is not null)
            {
                _logger.LogError("Refusing update feed {Feed}: {Reason}", s.FeedUrl, feedError);
                return Publish(new UpdateCheckResult(UpdateAvailability.Failed, CurrentVersion, null, feedError));
            }

            UpdateManager mgr;
            try { mgr = CreateManager(s); }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create UpdateManager for feed {Feed}", s.FeedUrl);
                return Publish(new UpdateCheckResult(UpdateAvailability.Failed, CurrentVersion, null, ex.Message));
            }

            if (!mgr.IsInstalled)
            {
                // Running from source/dev: Velopack cannot see a release feed.
                _pending = null;
                IsUpdateReady = false;
                return Publish(new UpdateCheckResult(UpdateAvailability.NotInstalled, CurrentVersion));
            }

            // Cancellation is rethrown to the caller. Every other failure is published as Failed
            // rather than thrown.
            try
            {
                // The Velopack check takes no token, so WaitAsync bounds it. After 30 s a
                // TimeoutException ends the wait, and cancellation surfaces as
                // OperationCanceledException, but the check itself is not stopped.
                var info = await mgr.CheckForUpdatesAsync().WaitAsync(CheckTimeout, cancellationToken).ConfigureAwait(false);
                if (info is null)
                {
                    _pending = null;
                    IsUpdateReady = false;
                    return Publish(new UpdateCheckResult(UpdateAvailability.UpToDate, CurrentVersion));
                }

                // The newer release replaces any earlier one. Anything already downloaded no
                // longer counts as ready until DownloadUpdatesAsync runs again.
                _pending = info;
                IsUpdateReady = false;
                var target = info.TargetFullRelease?.Version?.ToString();
                // EvaluateFirmwareAsync catches everything but cancellation, so a firmware lookup
                // problem never turns an available update into Failed.
                var (firmwareBearing, version) = await EvaluateFirmwareAsync(info, cancellationToken).ConfigureAwait(false);
                return Publish(new UpdateCheckResult(
                    UpdateAvailability.UpdateAvailable, CurrentVersion, target, null, firmwareBearing, version));
            }
            catch (OperationCanceledException) { throw; }
            catch (TimeoutException)
            {
                _logger.LogWarning("Update check timed out after {Seconds}s against {Feed}", CheckTimeout.TotalSeconds, s.FeedUrl);
                return Publish(new UpdateCheckResult(
                    UpdateAvailability.Failed, CurrentVersion, null, "Update check timed out."));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Update check failed against {Feed}", s.FeedUrl);
                return Publish(new UpdateCheckResult(UpdateAvailability.Failed, CurrentVersion, null, ex.Message));
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Validates an update feed URL: absolute https, or loopback http. Pure and testable.</summary>
    private static string? ValidateFeedUrl(string feedUrl)
    {
        // Only an absolute http URL to a non-loopback host is rejected here. Https URLs and
        // anything that does not parse as an absolute URI pass through to CreateManager.
        if (Uri.TryCreate(feedUrl, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttp
            && !uri.IsLoopback)
        {
            return "Update feed must use https (a plaintext-http feed to a remote host is not allowed).";
        }
        return null;
    }

    /// <summary>
    /// Resolves the update channel (Firmware.Channel) into a <see cref="FirmwareChannel"/>.
    /// Falls back to Stable on any unrecognised value — defensive against a corrupt or
    /// hand-edited settings file.
    /// </summary>
    private static FirmwareChannel ParseFirmwareChannel(string channel) =>
        Enum.TryParse<FirmwareChannel>(channel, ignoreCase: true, out var parsed)
            ? parsed
            : FirmwareChannel.Stable;

    public async Task<bool> DownloadUpdatesAsync(IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var info = _pending;
            if (info is null) return false;
            try
            {
                var mgr = CreateManager(_settings.Current.Updates);
                // The method group adapts IProgress<int> to the Action<int> Velopack takes, and a
                // null progress stays null.
                Action<int>? report = progress is null ? null : progress.Report;
                await mgr.DownloadUpdatesAsync(info, report, cancellationToken).ConfigureAwait(false);
                IsUpdateReady = true;
                return true;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Update download failed");
                IsUpdateReady = false;
                // The previously announced version is kept so the UI can still show it. _pending
                // is left intact, so a later download can retry.
                Publish(new UpdateCheckResult(
                    UpdateAvailability.Failed, CurrentVersion, LastResult.AvailableVersion, ex.Message));
                return false;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public void ApplyUpdatesAndRestart(IReadOnlyList<string>? restartArgs = null)
    {
        // This blocks the calling thread synchronously until any running check or download
        // releases the gate.
        _gate.Wait();
        try
        {
            var info = _pending;
            if (info is null) return;
            var mgr = CreateManager(_settings.Current.Updates);
            mgr.ApplyUpdatesAndRestart(info, restartArgs is null ? null : restartArgs.ToArray());
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<(bool FirmwareBearing, string? Version)> EvaluateFirmwareAsync(UpdateInfo info, CancellationToken cancellationToken)
    {
        try
        {
            string? family = null;
            FirmwareVersion? version = null;
            // Absent and Malformed return early; any other parse result goes on to the catalog
            // comparison.
            switch (FirmwareMarker.Parse(info.TargetFullRelease?.NotesMarkdown, out family, out version))
            {
                case FirmwareMarkerParse.Absent:
                    return (false, null);
                case FirmwareMarkerParse.Malformed:
                    return (true, null);
            }

            // A marker that parsed without a version still counts as firmware-bearing.
            if (version is null)
                return (true, null);

            await _catalog.LoadAsync(cancellationToken).ConfigureAwait(false);
            var channel = ParseFirmwareChannel(_settings.Current.Firmware.Channel);
            // For example, bundled 1.4.0 against a published 1.3.2 flags the update, while a
            // bundled 1.3.2 equal to the published one does not.
            var latest = _catalog.GetLatest(family ?? "shakebelt", channel)?.Version;
            if (latest is null)
                // Backend cannot verify the manifest — fail safe, flag the update.
                return (true, version.ToString());

            // Firmware-bearing iff the bundled firmware is newer than the backend's
            // latest published release.
            return (version > latest, version.ToString());
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Marker-but-unverifiable ⇒ treat as firmware-bearing (never shape the flag downward).
            _logger.LogWarning(ex, "Firmware marker evaluation failed; treating update as firmware-bearing (fail-safe)");
            return (true, null);
        }
    }

    private static UpdateManager CreateManager(UpdateSettings s)
    {
        var options = new UpdateOptions();
        // Blank or "stable" uses Velopack's default channel. Any other channel is pinned and may
        // move to a lower version, for example when leaving a prerelease channel.
        if (!string.IsNullOrWhiteSpace(s.Channel) && !string.Equals(s.Channel, "stable", StringComparison.OrdinalIgnoreCase))
        {
            options.ExplicitChannel = s.Channel;
            options.AllowVersionDowngrade = true;
        }
        return new UpdateManager(s.FeedUrl, options);
    }

    private UpdateCheckResult Publish(UpdateCheckResult result)
    {
        LastResult = result;
        // Handlers run on the calling thread while the gate is held. A handler that waits
        // synchronously on another call into this service will never be released.
        StateChanged?.Invoke(this, result);
        return result;
    }

    /// <summary>
    /// Informational version WITHOUT the SDK's "+sha" build-metadata suffix, so it
    /// compares cleanly against the backend's plain release version.
    /// </summary>
    private static string ResolveVersion()
    {
        var asm = System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly();
        var info = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            // For example, "1.4.0+abc123" becomes "1.4.0". Because of plus > 0, a string starting
            // with '+' is returned whole.
            var plus = info.IndexOf('+');
            return plus > 0 ? info[..plus] : info;
        }
        // This falls back to the assembly version, and to "0.0.0" when there is none.
        return asm.GetName().Version?.ToString() ?? "0.0.0";
    }
}
