/*
 * Shows diagnostics for a page: it exports a ZIP through the diagnostics service, opens the logs
 * folder with the OS shell, and copies the app's runtime state into bindable display properties.
 * The constructor subscribes to state changes and fills the properties once from the current
 * state. Later changes are posted to the UI thread before Refresh copies them. Dispose removes the
 * subscription again.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GaldaVan.Application.State;
using GaldaVan.Core.Diagnostics;
using GaldaVan.Core.State;
using GaldaVan.Infrastructure.Localization;

namespace GaldaVan.App.ViewModels.Pages;

/// <summary>
/// Diagnostics page: ZIP export, logs folder and status snapshot.
/// </summary>
public sealed partial class DiagnosticsViewModel : ViewModelBase
{
    private readonly IDiagnosticsService _diagnostics;
    private readonly IAppStateService _state;
    private readonly ILogger<DiagnosticsViewModel> _logger;

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private bool _isRunning;

    public bool HasError => !string.IsNullOrEmpty(LastError);

    [ObservableProperty] private string _appVersion = "0.0.0";
    [ObservableProperty] private string _lastZipPath = "—";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string _lastError = string.Empty;
    [ObservableProperty] private string _lastTelemetryText = "—";
    [ObservableProperty] private string _lastCommandText = "—";
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private string _portName = "—";
    [ObservableProperty] private string _firmwareVersion = "—";
    [ObservableProperty] private string _activeGame = "—";

    public DiagnosticsViewModel(
        IDiagnosticsService diagnostics,
        IAppStateService state,
        ILocalizationService localization,
        ILogger<DiagnosticsViewModel> logger)
        : base(localization)
    {
        _diagnostics = diagnostics;
        _state = state;
        _logger = logger;

        // Falls back to "0.0.0" when there is no entry assembly or it has no version, matching the
        // field's initial value.
        AppVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0";

        _state.StateChanged += OnStateChanged;
        // Fills the page right away, so it shows values before any StateChanged event arrives.
        Refresh(_state.Current);
    }

    [RelayCommand]
    public async Task CreateZipAsync()
    {
        // A second call during an export returns at once instead of starting another one.
        if (IsBusy)
            return;
        IsBusy = true;
        // Clears the previous error so HasError turns false for this attempt.
        LastError = string.Empty;
        try
        {
            LastZipPath = await _diagnostics.CreateDiagnosticsZipAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Diagnostics ZIP creation failed");
            // The localized text is used as a format string, with the exception message as its
            // argument.
            LastError = string.Format(L["diagnostics.zipError"], ex.Message);
        }
        finally
        {
            // Runs in finally so the busy flag is cleared after both success and failure.
            IsBusy = false;
        }
    }

    [RelayCommand]
    public void OpenLogsFolder()
    {
        try
        {
            // UseShellExecute hands the directory path to the OS shell to open. Failures are only
            // logged.
            Process.Start(new ProcessStartInfo
            {
                FileName = _diagnostics.LogsDirectory,
                UseShellExecute = true,
                Verb = "open",
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not open logs folder");
        }
    }

    private void OnStateChanged(object? sender, AppRuntimeState state)
    {
        // The event may be raised off the UI thread, so the property updates are posted to it.
        Dispatcher.UIThread.Post(() => Refresh(state));
    }

    private void Refresh(AppRuntimeState s)
    {
        IsRunning = s.Status == RuntimeStatus.Running;
        IsConnected = s.DeviceState.IsConnected;
        PortName = s.DeviceState.PortName ?? "—";
        FirmwareVersion = s.DeviceState.FirmwareVersion ?? "—";
        ActiveGame = string.IsNullOrEmpty(s.GameStatus.DisplayName) ? "—" : s.GameStatus.DisplayName;
        // Telemetry and command text keep their last value when the new state has none, rather
        // than going back to the dash.
        if (s.LatestTelemetry is { } f)
            LastTelemetryText = TrackingFormat.Telemetry(f);
        if (s.LastCommand is { } c)
            LastCommandText = TrackingFormat.Command(c);
    }

    public override void Dispose()
    {
        _state.StateChanged -= OnStateChanged;
        base.Dispose();
    }
}
