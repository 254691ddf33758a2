/*
 * Tracks whether the connected shakebelt runs firmware older than a required version, and raises
 * StateChanged when that critical flag flips. InitializeAsync loads the catalog, reconciles the
 * bundled firmware with the baseline persisted in settings, saves any change, and keeps the
 * required version in _pending. It then checks the device's current firmware. Later device
 * versions arrive through app state changes or NotifyDeviceFirmware, and each one goes through
 * ConsiderDeviceFirmware. That method clears _pending, and its persisted copy, once the device
 * reaches the required version.
 */
using Microsoft.Extensions.Logging;
using GaldaVan.Application.State;
using GaldaVan.Core.Devices.Firmware;
using GaldaVan.Core.Settings;
using GaldaVan.Core.State;

namespace GaldaVan.Application.Orchestration;

public sealed class FirmwareUpdateService : IFirmwareUpdateService, IDisposable
{
    private const string ShakebeltProduct = "shakebelt";

    private readonly IFirmwareCatalog _catalog;
    private readonly IAppStateService _state;
    private readonly ISettingsStore _settings;
    private readonly ILogger<FirmwareUpdateService> _logger;

    /// <summary>
    /// Required version; null means no flash is required.
    /// </summary>
    private FirmwareVersion? _pending;
    /// <summary>
    /// Volatile so CriticalUpdatePending sees the latest value from any thread without taking the
    /// lock.
    /// </summary>
    private volatile bool _criticalPending;
    private readonly object _sync = new();

    public FirmwareUpdateService(
        IFirmwareCatalog catalog,
        IAppStateService state,
        ISettingsStore settings,
        ILogger<FirmwareUpdateService> logger)
    {
        _catalog = catalog;
        _state = state;
        _settings = settings;
        _logger = logger;

        // State changes that arrive before InitializeAsync find _pending still null, so they
        // report no critical update.
        _state.StateChanged += OnStateChanged;
    }

    public bool CriticalUpdatePending => _criticalPending;
    public string? RequiredVersion => _pending?.ToString();
    public event EventHandler? StateChanged;

    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A failed load is only logged, and init continues with whatever GetLatest then
            // returns.
            await _catalog.LoadAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Firmware catalog load failed during firmware-update init");
        }

        var channel = ParseChannel(_settings.Current.Firmware.Channel);
        var embedded = _catalog.GetLatest(ShakebeltProduct, channel);

        var baseline = _settings.Current.Firmware;
        var (newLastSeen, pendingTarget) = FirmwareUpdateReconciler.Reconcile(
            embedded?.Version,
            embedded?.IsPlaceholder ?? false,
            baseline.LastSeenAppFirmware,
            baseline.PendingFlashVersion);

        if (newLastSeen != baseline.LastSeenAppFirmware || pendingTarget != baseline.PendingFlashVersion)
        {
            try
            {
                await _settings.UpdateAsync(s =>
                {
                    s.Firmware.LastSeenAppFirmware = newLastSeen;
                    s.Firmware.PendingFlashVersion = pendingTarget;
                    return s;
                }, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed save is only logged; _pending below still uses the reconciled target,
                // so this run behaves as if the save had succeeded.
                _logger.LogDebug(ex, "Persisting firmware baseline failed");
            }
        }

        // An empty or unparsable target leaves nothing pending.
        _pending = FirmwareVersion.TryParse(pendingTarget, out var required) ? required : null;

        var deviceState = _state.Current;
        ConsiderDeviceFirmware(ReadDeviceFirmware(deviceState));
    }

    public void NotifyDeviceFirmware(string version)
    {
        // An unparsable version is passed as null, which keeps any pending requirement critical.
        var parsed = FirmwareVersion.TryParse(version, out var v) ? v : null;
        ConsiderDeviceFirmware(parsed);
    }

    private void OnStateChanged(object? sender, AppRuntimeState state)
    {
        ConsiderDeviceFirmware(ReadDeviceFirmware(state));
    }

    /// <summary>
    /// A disconnected device or an unreadable version gives null.
    /// </summary>
    private static FirmwareVersion? ReadDeviceFirmware(AppRuntimeState s)
    {
        if (!s.DeviceState.IsConnected || !FirmwareVersion.TryParse(s.DeviceState.FirmwareVersion, out var version))
            return null;
        return version;
    }

    /// <summary>
    /// No pending version means not critical. A device at or above the pending version clears it
    /// and is not critical. Anything else, including unknown device firmware, is critical.
    /// </summary>
    private void ConsiderDeviceFirmware(FirmwareVersion? deviceFirmware)
    {
        bool changed;
        bool clearedPending = false;
        lock (_sync)
        {
            var previous = _pending;
            bool criticalForDevice;
            if (previous is null)
            {
                criticalForDevice = false;
            }
            else if (deviceFirmware is not null && deviceFirmware.CompareTo(previous) >= 0)
            {
                _pending = null;
                criticalForDevice = false;
                clearedPending = true;
            }
            else
            {
                criticalForDevice = true;
            }

            changed = _criticalPending != criticalForDevice;
            _criticalPending = criticalForDevice;
        }

        // The event and the persisted clear run outside the lock, so handlers and the settings
        // write never run while _sync is held.
        if (changed)
            StateChanged?.Invoke(this, EventArgs.Empty);

        if (clearedPending)
            _ = ClearPersistedPendingAsync();
    }

    private async Task ClearPersistedPendingAsync()
    {
        try
        {
            await _settings.UpdateAsync(s =>
            {
                s.Firmware.PendingFlashVersion = string.Empty;
                return s;
            }, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Clearing pending firmware flag failed");
        }
    }

    /// <summary>
    /// A missing or unknown channel name falls back to Stable; matching ignores case.
    /// </summary>
    private static FirmwareChannel ParseChannel(string? channel)
        => Enum.TryParse<FirmwareChannel>(channel, ignoreCase: true, out var ch)
            ? ch
            : FirmwareChannel.Stable;

    public void Dispose()
    {
        _state.StateChanged -= OnStateChanged;
    }
}
