/*
 * Drives the main window: it builds the sidebar entries, opens each page in a fresh
 * dependency-injection scope, runs Start and Stop through the feedback runtime, and mirrors the
 * runtime's app state into bindable flags. Runtime state, page navigation requests, culture
 * changes and theme-variant changes arrive as events. These are subscribed in the constructor and
 * removed in Dispose. State events are posted to the UI thread before Refresh sets any property.
 * The theme toggle applies the new variant at once, then saves it to settings.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GaldaVan.App.Services;
using GaldaVan.App.ViewModels.Pages;
using GaldaVan.Application.Orchestration;
using GaldaVan.Application.State;
using GaldaVan.Core.Settings;
using GaldaVan.Core.State;
using GaldaVan.Core.Updates;
using GaldaVan.Infrastructure.Localization;

namespace GaldaVan.App.ViewModels;

/// <summary>
/// The main window: sidebar navigation over the page view-models, Start/Stop of the feedback
/// runtime, the device warning band and the dark/light toggle.
/// </summary>
public sealed partial class MainWindowViewModel : ViewModelBase
{
    private readonly IServiceProvider _services;
    private readonly INavigationService _navigation;
    private readonly FeedbackRuntimeService _runtime;
    private readonly IAppStateService _state;
    private readonly ISettingsStore _settings;
    private readonly ILogger<MainWindowViewModel> _logger;
    /// <summary>
    /// Each page is resolved in its own scope, disposed when another page opens, so a page
    /// (and the transient view-models it holds) is disposed on leaving it.
    /// </summary>
    private IServiceScope? _pageScope;

    public ObservableCollection<NavItem> NavItems { get; } = new();

    [ObservableProperty]
    private ViewModelBase? _currentPage;

    [ObservableProperty]
    private NavKey _currentKey;

    /// <summary>
    /// IsRunning and IsTransitioning both notify CanStart, so the Start and Stop buttons
    /// re-evaluate whenever either one changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStart))]
    private bool _isRunning;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStart))]
    private bool _isTransitioning;

    [ObservableProperty]
    private bool _isDeviceConnected;

    [ObservableProperty]
    private bool _showDeviceWarning;

    [ObservableProperty]
    private string _deviceWarning = string.Empty;

    [ObservableProperty]
    private bool _isDarkTheme;

    /// <summary>Start is offered only while the runtime is stopped or faulted.</summary>
    public bool CanStart => !IsRunning && !IsTransitioning;

    /// <summary>
    /// Read once from the update service. RefreshTitles rebuilds VersionLabel from it on every
    /// culture change.
    /// </summary>
    private readonly string _appVersion;

    /// <summary>The app version shown at the bottom of the sidebar.</summary>
    [ObservableProperty]
    private string _versionLabel = string.Empty;

    public MainWindowViewModel(
        IServiceProvider services,
        INavigationService navigation,
        FeedbackRuntimeService runtime,
        IAppStateService state,
        ISettingsStore settings,
        IUpdateService updates,
        ILocalizationService localization,
        ILogger<MainWindowViewModel> logger)
        : base(localization)
    {
        _services = services;
        _navigation = navigation;
        _runtime = runtime;
        _state = state;
        _settings = settings;
        _logger = logger;

        _appVersion = updates.CurrentVersion;

        // The sidebar shows entries in the order they are added. Each icon path is parsed into a
        // Geometry once, here.
        NavItems.Add(new NavItem(NavKey.Home, "nav.home", Geometry.Parse(
            "M3 10.5 12 3l9 7.5V20a1 1 0 0 1-1 1h-5v-6H9v6H4a1 1 0 0 1-1-1z")));
        NavItems.Add(new NavItem(NavKey.Games, "nav.games", Geometry.Parse(
            "M6 11h4 M8 9v4 M15 12h.01 M18 10h.01 M6.7 5h10.6a4 4 0 0 1 4 3.6l.9 8.1a2.5 2.5 0 0 1-4.5 1.8L16 15H8l-1.7 3.5a2.5 2.5 0 0 1-4.5-1.8l.9-8.1A4 4 0 0 1 6.7 5z")));
        NavItems.Add(new NavItem(NavKey.Device, "nav.device", Geometry.Parse(
            "M6 4h12v16H6z M9 9h6v6H9z M9 1v3 M15 1v3 M9 20v3 M15 20v3 M2 9h4 M2 15h4 M18 9h4 M18 15h4")));
        NavItems.Add(new NavItem(NavKey.Effects, "nav.effects", Geometry.Parse(
            "M22 12h-4l-3 9L9 3l-3 9H2")));
        NavItems.Add(new NavItem(NavKey.Presets, "nav.presets", Geometry.Parse(
            "M12 2 2 7l10 5 10-5-10-5z M2 17l10 5 10-5 M2 12l10 5 10-5")));
        NavItems.Add(new NavItem(NavKey.Settings, "nav.settings", Geometry.Parse(
            "M12 9a3 3 0 1 0 0 6a3 3 0 1 0 0-6z M12 2v3 M12 19v3 M4.9 4.9l2.1 2.1 M17 17l2.1 2.1 M2 12h3 M19 12h3 M4.9 19.1 7 17 M17 7l2.1-2.1")));
        NavItems.Add(new NavItem(NavKey.Diagnostics, "nav.diagnostics", Geometry.Parse(
            "M4 17l6-6-6-6 M12 19h8")));
        // This must run after every item is added, because NavItem titles start empty.
        RefreshTitles();

        // The theme is resolved before subscribing. When no Avalonia Application exists,
        // ResolveIsDark falls back to the saved setting.
        IsDarkTheme = ResolveIsDark();
        if (global::Avalonia.Application.Current is { } app)
            app.ActualThemeVariantChanged += OnThemeVariantChanged;

        _navigation.NavigationRequested += OnNavigationRequested;
        _state.StateChanged += OnStateChanged;
        // Seeds the flags from the current state, so they are correct before the first
        // StateChanged event arrives.
        Refresh(_state.Current);

        // CurrentKey already defaults to Home. Only the null CurrentPage lets this first call get
        // past Navigate's guard.
        Navigate(NavKey.Home);
    }

    [RelayCommand]
    private void Navigate(NavKey key)
    {
        // Reselecting the open page keeps it as it is.
        if (CurrentPage is not null && key == CurrentKey) return;

        // The old scope is held until the new page is assigned, so the view never shows a page
        // that has already been disposed.
        var previous = _pageScope;
        _pageScope = _services.CreateScope();
        var provider = _pageScope.ServiceProvider;
        // Any key not listed here, Home included, resolves HomeViewModel.
        CurrentPage = key switch
        {
            NavKey.Games => provider.GetRequiredService<GamesViewModel>(),
            NavKey.Device => provider.GetRequiredService<DeviceViewModel>(),
            NavKey.Effects => provider.GetRequiredService<EffectsViewModel>(),
            NavKey.Presets => provider.GetRequiredService<PresetsViewModel>(),
            NavKey.Settings => provider.GetRequiredService<SettingsViewModel>(),
            NavKey.Diagnostics => provider.GetRequiredService<DiagnosticsViewModel>(),
            _ => provider.GetRequiredService<HomeViewModel>(),
        };
        CurrentKey = key;
        // Marks only the entry for the opened key as active, and clears the highlight on every
        // other entry.
        foreach (var item in NavItems) item.IsActive = item.Key == key;

        // The page left behind is disposed after the new one is shown.
        previous?.Dispose();
    }

    [RelayCommand]
    private Task StartAsync() => TransitionAsync(_runtime.StartAsync, "Starting");

    [RelayCommand]
    private Task StopAsync() => TransitionAsync(_runtime.StopAsync, "Stopping");

    private async Task TransitionAsync(Func<CancellationToken, Task> transition, string verb)
    {
        // Set at once so CanStart turns false before the runtime publishes Starting. Refresh may
        // also change this flag from state events.
        IsTransitioning = true;
        try
        {
            // No cancellation token is passed, so a transition cannot be cancelled from here. The
            // runtime's StartAsync records most failures as Faulted in state. StopAsync throws on
            // failure, and that exception is caught below.
            await transition(CancellationToken.None);
        }
        catch (Exception ex)
        {
            // The runtime reports the failure through the app state as well.
            _logger.LogError(ex, "{Verb} the feedback runtime failed", verb);
        }
        finally
        {
            // Cleared even on failure. A later state event can set it again if the status is
            // Starting or Stopping.
            IsTransitioning = false;
        }
    }

    [RelayCommand]
    private async Task ToggleThemeAsync()
    {
        // theme names the target variant. For example, if IsDarkTheme is true, theme is "light",
        // and the app switches to ThemeVariant.Light.
        var theme = IsDarkTheme ? "light" : "dark";
        if (global::Avalonia.Application.Current is { } app)
            app.RequestedThemeVariant = theme == "dark" ? ThemeVariant.Dark : ThemeVariant.Light;
        // Set directly, because without an Application no ActualThemeVariantChanged event would
        // update it.
        IsDarkTheme = theme == "dark";

        try
        {
            // The mutator changes only Theme and returns the same settings object.
            await _settings.UpdateAsync(s =>
            {
                s.Theme = theme;
                return s;
            });
        }
        catch (Exception ex)
        {
            // A failed save is only logged. The theme stays applied for this run but may not be
            // restored on the next start.
            _logger.LogError(ex, "Saving the theme failed");
        }
    }

    protected override void OnLocalizationChanged()
    {
        RefreshTitles();
        // Refresh runs again because DeviceWarning falls back to a localized text.
        Refresh(_state.Current);
    }

    private void RefreshTitles()
    {
        foreach (var item in NavItems) item.Title = L[item.TitleKey];
        VersionLabel = L["main.version"] + " " + _appVersion;
    }

    private bool ResolveIsDark()
    {
        if (global::Avalonia.Application.Current is { } app)
            return app.ActualThemeVariant == ThemeVariant.Dark;
        // With no Application, any setting value other than "light" (compared case-insensitively)
        // counts as dark.
        return !string.Equals(_settings.Current.Theme, "light", StringComparison.OrdinalIgnoreCase);
    }

    private void OnThemeVariantChanged(object? sender, EventArgs e) => IsDarkTheme = ResolveIsDark();

    private void OnNavigationRequested(object? sender, NavKey key) => Navigate(key);

    private void OnStateChanged(object? sender, AppRuntimeState state)
    {
        // State changes may arrive off the UI thread.
        Dispatcher.UIThread.Post(() => Refresh(state));
    }

    private void Refresh(AppRuntimeState s)
    {
        IsRunning = s.Status == RuntimeStatus.Running;
        // For Stopped or Faulted, both IsRunning and IsTransitioning end up false, so CanStart
        // becomes true.
        IsTransitioning = s.Status is RuntimeStatus.Starting or RuntimeStatus.Stopping;
        IsDeviceConnected = s.DeviceState.IsConnected;

        // The band shows a device error, or a running (or faulted) runtime that has no belt.
        var deviceError = s.DeviceState.LastError;
        // For example, status Running with IsConnected false and no LastError shows the band with
        // the localized default warning. A Stopped runtime with no error hides it.
        ShowDeviceWarning = !string.IsNullOrWhiteSpace(deviceError)
                            || (s.Status is (RuntimeStatus.Running or RuntimeStatus.Faulted) && !s.DeviceState.IsConnected);
        // The device's own error text takes precedence over the default warning.
        DeviceWarning = string.IsNullOrWhiteSpace(deviceError) ? L["main.deviceWarning"] : deviceError;
    }

    public override void Dispose()
    {
        // Unsubscribes from the longer-lived services so they stop calling into this view-model.
        // It then disposes the current page's scope, and calls base.Dispose last.
        _navigation.NavigationRequested -= OnNavigationRequested;
        _state.StateChanged -= OnStateChanged;
        if (global::Avalonia.Application.Current is { } app)
            app.ActualThemeVariantChanged -= OnThemeVariantChanged;
        _pageScope?.Dispose();
        _pageScope = null;
        base.Dispose();
    }
}
