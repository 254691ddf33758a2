/*
 * Runs the desktop application shell. It applies the saved theme, creates the main window bound to
 * its view model and starts the optional auto-update and game-status services. On Windows it also
 * wires a tray icon so the window can hide instead of closing. The feedback runtime is stopped on
 * several paths: an orderly stop inside the shutdown-requested handler, a synchronous stop on
 * system suspend, and an at-most-once device stop on process exit, crash or session end. The
 * shared _safeStopIssued flag links the orderly and last-resort paths, so a clean shutdown is not
 * followed by a second device stop.
 */
using System;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using GaldaVan.App.ViewModels;
using GaldaVan.App.Views;
using GaldaVan.Application.Orchestration;
using GaldaVan.Core.Hosting;
using GaldaVan.Core.Settings;

namespace GaldaVan.App;

public class App : Avalonia.Application
{
    private ITrayService? _tray;
    private AutoUpdateCoordinator? _autoUpdate;
    private GameStatusMonitor? _gameMonitor;
    /// <summary>
    /// Set just before TryShutdown so OnMainWindowClosing lets the shutdown's window close go
    /// through instead of cancelling it again.
    /// </summary>
    private bool _shuttingDown;
    /// <summary>
    /// Becomes 1 through Interlocked.Exchange, either in the first EnsureSafeStop call or after the
    /// orderly runtime stop succeeds; once it is 1, EnsureSafeStop returns at once.
    /// </summary>
    private int _safeStopIssued;   // last-resort stop on abnormal shutdown — issued at most once

    /// <summary>
    /// Assigned by Program before Avalonia starts; every handler in this class resolves its
    /// services from it.
    /// </summary>
    public static IServiceProvider Services { get; internal set; } = null!;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Registered before the lifetime check, so these last-resort hooks exist whatever lifetime
        // type is in use.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => EnsureSafeStop("process-exit");
        AppDomain.CurrentDomain.UnhandledException += (_, _) => EnsureSafeStop("unhandled-exception");

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var settingsStore = Services.GetRequiredService<ISettingsStore>();
            var settings = settingsStore.Current;

            ApplyTheme(settings.Theme);

            var viewModel = Services.GetRequiredService<MainWindowViewModel>();
            var window = new MainWindow { DataContext = viewModel };
            desktop.MainWindow = window;
            desktop.ShutdownRequested += OnShutdownRequested;
            // Both background services are optional: GetService returns null when one is not
            // registered, and the null-conditional calls here and later then do nothing.
            _autoUpdate = Services.GetService<AutoUpdateCoordinator>();
            _autoUpdate?.Start();
            _gameMonitor = Services.GetService<GameStatusMonitor>();
            _gameMonitor?.Start();

            if (OperatingSystem.IsWindows())
            {
                // With explicit shutdown, closing or hiding the main window no longer ends the
                // app; only RequestShutdown ends it, whether it comes from the close handler or
                // from the tray's Exit.
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                _tray = Services.GetRequiredService<ITrayService>();
                _tray.OpenRequested += (_, _) => ShowMainWindow(window);
                _tray.ExitRequested += (_, _) => RequestShutdown(desktop);
                _tray.Initialize();

                window.Closing += OnMainWindowClosing;
                window.PropertyChanged += OnMainWindowPropertyChanged;
                SystemEvents.SessionEnding += OnSessionEnding;
                SystemEvents.PowerModeChanged += OnPowerModeChanged;
                ApplyStartupWindowState(window, settings);
            }
            else
            {
                desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void OnMainWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_shuttingDown || sender is not Window window) return;

        var current = Services.GetRequiredService<ISettingsStore>().Current;
        if (current.CloseToTray)
        {
            e.Cancel = true;
            HideToTray(window);
            return;
        }

        // The close is still cancelled when the window is not going to the tray, so that the
        // shutdown is routed through RequestShutdown and the ShutdownRequested cleanup runs.
        e.Cancel = true;
        RequestShutdown(ApplicationLifetime as IClassicDesktopStyleApplicationLifetime);
    }

    private void OnMainWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != Window.WindowStateProperty || sender is not Window window) return;
        // Reacts only to the move into Minimized; other window states and other properties are
        // ignored.
        if (window.WindowState != WindowState.Minimized) return;
        var current = Services.GetRequiredService<ISettingsStore>().Current;
        if (current.MinimizeToTray) HideToTray(window);
    }

    private void ApplyStartupWindowState(MainWindow window, AppSettings settings)
    {
        if (!settings.StartMinimized) return;
        if (settings.MinimizeToTray)
        {
            // Hiding waits for the first Opened event because the window has not been shown yet at
            // this point. The handler unsubscribes itself, so later shows from the tray are not
            // hidden again.
            void OnOpened(object? s, EventArgs args)
            {
                window.Opened -= OnOpened;
                HideToTray(window);
            }
            window.Opened += OnOpened;
        }
        else
            window.WindowState = WindowState.Minimized;
    }

    private void HideToTray(Window window)
    {
        // Removing the taskbar entry as well as hiding leaves the tray icon as the only way back,
        // and the auto-updater is told that the window is hidden.
        window.ShowInTaskbar = false;
        window.Hide();
        _autoUpdate?.NotifyWindowHidden(hidden: true);
    }

    private void ShowMainWindow(Window window)
    {
        // Restores Normal first so a window hidden while minimized comes back visible, then
        // re-adds the taskbar entry and focuses the window.
        window.WindowState = WindowState.Normal;
        window.ShowInTaskbar = true;
        window.Show();
        window.Activate();
        _autoUpdate?.NotifyWindowHidden(hidden: false);
    }

    private void RequestShutdown(IClassicDesktopStyleApplicationLifetime? desktop)
    {
        _shuttingDown = true;
        // TryShutdown raises ShutdownRequested, which stops the runtime; Shutdown would skip it.
        desktop?.TryShutdown();
    }

    private void ApplyTheme(string theme)
    {
        // The match ignores case, so "Dark" or "DARK" maps to Dark; any unrecognised value falls
        // back to ThemeVariant.Default.
        var variant = theme.ToLowerInvariant() switch
        {
            "light" => ThemeVariant.Light,
            "dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };

        if (Avalonia.Application.Current is { } app)
            app.RequestedThemeVariant = variant;
    }

    private void OnShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
    {
        // Stop background supervision before the runtime. Failures are logged and
        // must not block process exit.
        try { _autoUpdate?.StopAsync().GetAwaiter().GetResult(); }
        catch (Exception ex) { Services.GetService<ILogger<App>>()?.LogDebug(ex, "Auto-update stop failed"); }
        // Every stage has its own try, so a failure in one does not skip the runtime stop below.
        try { _gameMonitor?.DisposeAsync().AsTask().GetAwaiter().GetResult(); }
        catch (Exception ex) { Services.GetService<ILogger<App>>()?.LogDebug(ex, "Game monitor stop failed"); }

        var runtime = Services.GetService<FeedbackRuntimeService>();
        if (runtime is not null)
        {
            try
            {
                // The orderly stop is capped at two seconds. On success the flag is set so the
                // process-exit hook skips a second device stop; if the stop throws, the flag stays
                // 0 and EnsureSafeStop can still try on exit.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                runtime.StopAsync(cts.Token).GetAwaiter().GetResult();
                Interlocked.Exchange(ref _safeStopIssued, 1);
            }
            catch (Exception ex) { Services.GetService<ILogger<App>>()?.LogError(ex, "Shutdown SAFE_STOP failed"); }
        }
        (_tray as IDisposable)?.Dispose();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            && desktop.MainWindow?.DataContext is IDisposable disposableViewModel)
        {
            // Disposed last, and only when the main window's view model implements IDisposable.
            try { disposableViewModel.Dispose(); }
            catch (Exception ex) { Services.GetService<ILogger<App>>()?.LogDebug(ex, "MainWindowViewModel dispose failed"); }
        }
    }

    private void OnSessionEnding(object? sender, SessionEndingEventArgs e)
        => EnsureSafeStop($"session-ending:{e.Reason}");

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // Only Suspend triggers a stop; other power modes are ignored. This path never touches
        // _safeStopIssued, so it runs on every suspend.
        if (e.Mode != PowerModes.Suspend) return;
        // Brief synchronous SAFE_STOP so the device doesn't keep running through a sleep cycle on
        // the pre-suspend state.
        try
        {
            var runtime = Services?.GetService<FeedbackRuntimeService>();
            if (runtime is null) return;
            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(1500));
            runtime.StopAsync(cts.Token).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            try { Services?.GetService<ILogger<App>>()?.LogError(ex, "SAFE_STOP on suspend failed"); }
            catch { /* logging must not throw out of the platform event handler */ }
        }
    }

    // Last-resort safe stop for abnormal/unclean shutdown paths (process exit, crash, session end).
    // Bounded by a short timeout so a dying process cannot hang on it.
    private void EnsureSafeStop(string reason)
    {
        // Exchange returns the previous value, so only the first caller among the teardown hooks
        // goes on, and none does after a successful orderly stop. The flag is set before the
        // attempt, so a failed attempt is not retried.
        if (Interlocked.Exchange(ref _safeStopIssued, 1) != 0) return;
        try
        {
            var runtime = Services?.GetService<FeedbackRuntimeService>();
            if (runtime is null) return;
            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(1500));
            // Calls SafeStopDeviceAsync rather than the full StopAsync, bounded by 1.5 seconds.
            runtime.SafeStopDeviceAsync(cts.Token).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            try { Services?.GetService<ILogger<App>>()?.LogError(ex, "Safe-stop on {Reason} failed", reason); }
            catch { /* logging must not throw out of process-teardown handlers */ }
        }
    }
}
