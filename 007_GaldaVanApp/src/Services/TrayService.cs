/*
 * Shows a localized tray icon whose menu raises OpenRequested or ExitRequested; clicking the icon
 * itself also raises OpenRequested. Initialize builds the menu and icon once and registers them on
 * the running Application. Dispose hides and releases the icon and clears the field, after which
 * Initialize would build a new one.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using GaldaVan.Core.Hosting;
using GaldaVan.Infrastructure.Localization;

namespace GaldaVan.App.Services;

/// Avalonia <see cref="TrayIcon"/>-backed tray service. Must be used on the UI thread; the host calls
/// <see cref="Initialize"/> from there. The popup menu offers Open and Exit.
public sealed class TrayService : ITrayService, IDisposable
{
    private readonly ILocalizationService _localization;
    private readonly string _iconUri;
    private TrayIcon? _trayIcon;

    public event EventHandler? OpenRequested;
    public event EventHandler? ExitRequested;

    public TrayService(ILocalizationService localization, string iconUri)
    {
        _localization = localization;
        _iconUri = iconUri;
    }

    public void Initialize()
    {
        // Repeated Initialize calls do nothing while an icon exists.
        if (_trayIcon is not null) return;

        var openItem = new NativeMenuItem(_localization.Get("tray.open"));
        openItem.Click += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);

        var exitItem = new NativeMenuItem(_localization.Get("tray.exit"));
        exitItem.Click += (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty);

        var menu = new NativeMenu();
        menu.Items.Add(openItem);
        menu.Items.Add(new NativeMenuItemSeparator());
        menu.Items.Add(exitItem);

        _trayIcon = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri(_iconUri))),
            ToolTipText = _localization.Get("tray.tooltip"),
            Menu = menu,
            IsVisible = true
        };

        // A click on the icon does the same as the Open menu item.
        _trayIcon.Clicked += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);

        // With no current Application, the icon is built but never passed to SetIcons.
        if (global::Avalonia.Application.Current is { } app)
        {
            var icons = new TrayIcons();
            icons.Add(_trayIcon);
            TrayIcon.SetIcons(app, icons);
        }
    }

    /// <summary>
    /// Balloon requests are accepted and ignored.
    /// </summary>
    public void ShowBalloon(string title, string message)
    {
    }

    public void Dispose()
    {
        if (_trayIcon is null) return;

        // The icon is hidden before it is disposed; clearing the field makes a second Dispose
        // return early.
        _trayIcon.IsVisible = false;
        _trayIcon.Dispose();
        _trayIcon = null;
    }
}
