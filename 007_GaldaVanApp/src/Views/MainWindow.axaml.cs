/*
 * Builds the main window entirely in code. At the top is a custom 40-unit title bar with drag,
 * double-click maximize and its own minimize, maximize and close buttons. Below it a 240-unit
 * sidebar sits beside a main area. Appearance comes from class-based styles added to the window,
 * whose colours are resource keys, and from resource bindings on single controls. Everything else
 * binds to the window's DataContext by path: the L indexer for text, commands such as StartCommand
 * and NavigateCommand, flags such as IsRunning and IsDeviceConnected, NavItems for the sidebar
 * list and CurrentPage for the page on the right.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using GaldaVan.App.ViewModels;
using GaldaVan.App.ViewModels.Pages;
using GaldaVan.App.Views.Pages;
using Path = Avalonia.Controls.Shapes.Path;

namespace GaldaVan.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // The whole visual tree, its styles and the window settings come from this one call.
        BuildLayout();
    }

    /// <summary>
    /// The title bar has no system caption, so a left press on it drags the window. A second
    /// press of a double click is left to <see cref="OnTitleBarDoubleTapped"/>.
    /// </summary>
    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Right or middle presses, and any press after the first of a click sequence, fall through
        // without starting a drag.
        if (e.ClickCount < 2 && e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    /// <summary>
    /// Attached to the title bar Border, so a double tap on the brand text or on empty title bar
    /// space toggles between maximized and normal.
    /// </summary>
    private void OnTitleBarDoubleTapped(object? sender, TappedEventArgs e) => ToggleMaximized();

    private void OnMinimize(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnMaximize(object? sender, RoutedEventArgs e) => ToggleMaximized();

    /// <summary>Goes through the normal close, so the app's close-to-tray and shutdown handling apply.</summary>
    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Only Maximized maps back to Normal, so from any other state, minimized included, this goes
    /// to Maximized.
    /// </summary>
    private void ToggleMaximized() =>
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void BuildLayout()
    {
        // The icon is read from an avares asset when the window is constructed, so a missing asset
        // makes AssetLoader.Open throw here.
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://GaldaVan/Assets/Logo/favicon-256.png")));
        // Starting size is 1180×760, and the minimums below stop the window shrinking past
        // 960×620, which keeps room for the fixed 240-unit sidebar.
        Width = 1180;
        Height = 760;
        MinWidth = 960;
        MinHeight = 620;
        BindResource(this, BackgroundProperty, "SurfaceBrush");
        // The title is bound to the app.title key of the L indexer on the DataContext, so it has
        // no text until a DataContext supplies that path.
        this.Bind(TitleProperty, new Binding("L[app.title]"));
        // The system draws only a border and the client area extends over the title bar region.
        // The 40-unit hint matches the first row of the root grid, where the custom title bar
        // sits.
        WindowDecorations = WindowDecorations.BorderOnly;
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaTitleBarHeightHint = 40;

        // Styles are added before Content is set, so every control is styled from the moment it
        // enters the tree.
        AddStyles();
        Content = BuildRoot();
    }

    private void AddStyles()
    {
        // Brand text in the title bar uses the mono font at 11 units with wide letter spacing.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("titlebarBrand"))
        {
            Setters =
            {
                ResourceSetter(TextBlock.FontFamilyProperty, "MonoFontFamily"),
                new Setter(TextBlock.FontSizeProperty, 11.0),
                new Setter(TextBlock.LetterSpacingProperty, 1.1),
                ResourceSetter(TextBlock.ForegroundProperty, "TitlebarTextBrush"),
            }
        });
        // Chrome buttons are transparent, borderless and square-cornered, 34 units wide for the
        // theme toggle and 44 for window controls. Their height comes from
        // VerticalAlignment.Stretch inside the 40-unit title bar.
        Styles.Add(ChromeButtonStyle("titlebarToggle", 34));
        // The hover colour is set on the ContentPresenter inside the button template, not on the
        // Button, whose Background the chrome style pins to Transparent.
        Styles.Add(PresenterBackgroundStyle("titlebarToggle", ":pointerover", "HoverSurfaceBrush"));
        Styles.Add(ChromeButtonStyle("windowControl", 44));
        Styles.Add(PresenterBackgroundStyle("windowControl", ":pointerover", "HoverSurfaceBrush"));
        // On hover the close button's Foreground switches to OnAccentTextBrush. Its cross icon
        // takes its stroke from that Foreground through ButtonForeground, so the icon changes
        // colour along with the DangerBrush background below.
        Styles.Add(new Style(x => x.OfType<Button>().Class("windowClose").Class(":pointerover"))
        {
            Setters = { ResourceSetter(TemplatedControl.ForegroundProperty, "OnAccentTextBrush") }
        });
        Styles.Add(PresenterBackgroundStyle("windowClose", ":pointerover", "DangerBrush"));
        // iconButton is a 30×30 transparent button with rounded corners, centred content and a
        // hand cursor.
        Styles.Add(new Style(x => x.OfType<Button>().Class("iconButton"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(Layoutable.WidthProperty, 30.0),
                new Setter(Layoutable.HeightProperty, 30.0),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                ResourceSetter(TemplatedControl.ForegroundProperty, "TertiaryTextBrush"),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        });
        // On hover the presenter gets a background and also a TextBlock foreground, which text
        // inside the presenter inherits.
        Styles.Add(new Style(x => x.OfType<Button>().Class("iconButton").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                ResourceSetter(ContentPresenter.BackgroundProperty, "HoverSurfaceBrush"),
                ResourceSetter(TextBlock.ForegroundProperty, "PrimaryTextBrush"),
            }
        });
        // Sidebar buttons stretch to the full width of the list and clip their content to their
        // rounded 7-unit corners, so the left accent bar follows the rounding.
        Styles.Add(new Style(x => x.OfType<Button>().Class("navrack"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                ResourceSetter(TemplatedControl.ForegroundProperty, "SecondaryTextBrush"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.HeightProperty, 40.0),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(Visual.ClipToBoundsProperty, true),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        });
        Styles.Add(PresenterBackgroundStyle("navrack", ":pointerover", "HoverSurfaceBrush"));
        // Added after the hover style with the same selector shape, so an active item that is also
        // hovered keeps the active background.
        Styles.Add(PresenterBackgroundStyle("navrack", "active", "NavActiveBackgroundBrush"));
        Styles.Add(new Style(x => x.OfType<Button>().Class("navrack").Descendant().OfType<TextBlock>().Class("navText"))
        {
            Setters = { ResourceSetter(TextBlock.ForegroundProperty, "SecondaryTextBrush") }
        });
        // This comes after the plain navText rule, so active items show primary text while the
        // others stay secondary.
        Styles.Add(new Style(x => x.OfType<Button>().Class("navrack").Class("active").Descendant().OfType<TextBlock>().Class("navText"))
        {
            Setters = { ResourceSetter(TextBlock.ForegroundProperty, "PrimaryTextBrush") }
        });
        // Nav icons are outline-only strokes scaled uniformly into their box, secondary-coloured
        // by default.
        Styles.Add(new Style(x => x.OfType<Path>().Class("navIcon"))
        {
            Setters =
            {
                ResourceSetter(Shape.StrokeProperty, "SecondaryTextBrush"),
                new Setter(Shape.StrokeThicknessProperty, 1.6),
                new Setter(Shape.StrokeLineCapProperty, PenLineCap.Round),
                new Setter(Shape.StrokeJoinProperty, PenLineJoin.Round),
                new Setter(Shape.StretchProperty, Stretch.Uniform),
                new Setter(Shape.FillProperty, Brushes.Transparent),
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("navrack").Class("active").Descendant().OfType<Path>().Class("navIcon"))
        {
            Setters = { ResourceSetter(Shape.StrokeProperty, "PrimaryTextBrush") }
        });
        // The accent bar is hidden on every nav button and shown again only by the active rule
        // that follows.
        Styles.Add(new Style(x => x.OfType<Rectangle>().Class("navBar"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("navrack").Class("active").Descendant().OfType<Rectangle>().Class("navBar"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, true) }
        });
    }

    private Control BuildRoot()
    {
        // Two rows: 40 units for the title bar, matching ExtendClientAreaTitleBarHeightHint, and
        // the rest for the body.
        var root = new Grid { RowDefinitions = new RowDefinitions("40,*") };
        // Margin follows the OffScreenMargin of the Window found up the visual tree. When part of
        // the window lies off screen, the content is inset by that amount.
        root.Bind(MarginProperty, new Binding("OffScreenMargin")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window), Tree = TreeType.Visual }
        });

        var titleBar = BuildTitleBar();
        Grid.SetRow(titleBar, 0);
        root.Children.Add(titleBar);

        // The body row holds a Panel that wraps the grid built by BuildBody.
        var body = new Panel();
        Grid.SetRow(body, 1);
        body.Children.Add(BuildBody());
        root.Children.Add(body);
        return root;
    }

    private Control BuildTitleBar()
    {
        // Only a bottom hairline separates the title bar from the body.
        var titleBar = new Border { BorderThickness = new Thickness(0, 0, 0, 1) };
        BindResource(titleBar, Border.BackgroundProperty, "TitlebarBrush");
        BindResource(titleBar, Border.BorderBrushProperty, "BorderHairlineBrush");
        // Registered for Direct and Bubble but not for handled events, so presses that the buttons
        // inside mark as handled never reach OnTitleBarPointerPressed and never start a drag.
        titleBar.AddHandler(PointerPressedEvent, OnTitleBarPointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        titleBar.AddHandler(DoubleTappedEvent, OnTitleBarDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // The star column for the brand text takes the spare width and the Auto column keeps the
        // buttons flush right, with 14 units of margin on the left and 4 on the right.
        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(14, 0, 4, 0) };

        var brand = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        brand.Classes.Add("titlebarBrand");
        brand.Bind(TextBlock.TextProperty, new Binding("L[app.brand]"));
        Grid.SetColumn(brand, 0);
        layout.Children.Add(brand);

        var controls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Stretch };
        Grid.SetColumn(controls, 1);

        // Both its command and the IsDarkTheme flag for its icons come from the DataContext.
        var themeToggle = new Button { VerticalAlignment = VerticalAlignment.Stretch };
        themeToggle.Classes.Add("titlebarToggle");
        themeToggle.Bind(Button.CommandProperty, new Binding("ToggleThemeCommand"));
        BindToolTipAndName(themeToggle, "L[main.toggleTheme]");
        // The two icons share one Panel cell. IsDarkTheme shows the first path and its negation
        // shows the second, so with a boolean flag only one is visible at a time.
        var themeIcons = new Panel();
        themeIcons.Children.Add(ThemeIcon("IsDarkTheme", "M12 8a4 4 0 1 0 0 8a4 4 0 1 0 0-8z M12 2v2 M12 20v2 M4.93 4.93l1.41 1.41 M17.66 17.66l1.41 1.41 M2 12h2 M20 12h2 M6.34 17.66l-1.41 1.41 M19.07 4.93l-1.41 1.41"));
        themeIcons.Children.Add(ThemeIcon("!IsDarkTheme", "M12 3a6 6 0 0 0 9 9 9 9 0 1 1-9-9z"));
        themeToggle.Content = themeIcons;
        controls.Children.Add(themeToggle);

        // A horizontal line across the middle of the 10×10 icon box.
        var minimizeIcon = ChromeIcon("M0,5 H10");
        minimizeIcon.StrokeLineCap = PenLineCap.Round;
        controls.Children.Add(WindowControlButton("L[main.minimize]", minimizeIcon, OnMinimize));

        // The square is inset by half a unit, so its 1-unit stroke, centred on the path, spans
        // exactly 0 to 10.
        var maximizeIcon = ChromeIcon("M0.5,0.5 H9.5 V9.5 H0.5 Z");
        maximizeIcon.Fill = Brushes.Transparent;
        controls.Children.Add(WindowControlButton("L[main.maximize]", maximizeIcon, OnMaximize));

        var closeIcon = ChromeIcon("M0,0 L10,10 M10,0 L0,10");
        closeIcon.StrokeLineCap = PenLineCap.Round;
        // windowClose is added on top of windowControl, so the button keeps the chrome size and
        // hover rule while its own later styles override the background and foreground.
        var closeButton = WindowControlButton("L[main.close]", closeIcon, OnClose);
        closeButton.Classes.Add("windowClose");
        controls.Children.Add(closeButton);

        layout.Children.Add(controls);
        titleBar.Child = layout;
        return titleBar;
    }

    private Control BuildBody()
    {
        // A fixed 240-unit sidebar column and a star column for the page area.
        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("240,*") };

        var sidebar = BuildSidebar();
        Grid.SetColumn(sidebar, 0);
        body.Children.Add(sidebar);

        var main = BuildMainArea();
        Grid.SetColumn(main, 1);
        body.Children.Add(main);
        return body;
    }

    private Control BuildSidebar()
    {
        var sidebar = new Border { BorderThickness = new Thickness(0, 0, 1, 0) };
        BindResource(sidebar, Border.BackgroundProperty, "TitlebarBrush");
        BindResource(sidebar, Border.BorderBrushProperty, "BorderHairlineBrush");

        // Docked children are laid out in the order added, and the last one fills what is left:
        // the header at the top, status at the bottom, actions just above status, and navigation
        // in between.
        var dock = new DockPanel { LastChildFill = true };

        var header = new Border { Padding = new Thickness(16, 20, 16, 16), BorderThickness = new Thickness(0, 0, 0, 1) };
        DockPanel.SetDock(header, Dock.Top);
        BindResource(header, Border.BorderBrushProperty, "BorderSubtleBrush");
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        // The logo is decoded from an embedded webp asset into a Bitmap and shown at 42×42.
        var logo = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://GaldaVan/Assets/Logo/galdavan-logo.webp"))),
            Width = 42,
            Height = 42,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(logo, 0);
        headerGrid.Children.Add(logo);
        var brandPanel = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        Grid.SetColumn(brandPanel, 1);
        // This name is a literal string, unlike the title bar brand, which is bound through the L
        // indexer.
        var brandName = new TextBlock
        {
            Text = "GaldaVan Racing",
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        BindResource(brandName, TextBlock.ForegroundProperty, "PrimaryTextBrush");
        brandPanel.Children.Add(brandName);
        headerGrid.Children.Add(brandPanel);
        header.Child = headerGrid;
        dock.Children.Add(header);

        // The status strip is docked at the bottom first, so it sits at the very bottom of the
        // sidebar.
        var status = new Border { Padding = new Thickness(18, 15, 18, 15), BorderThickness = new Thickness(0, 1, 0, 0) };
        DockPanel.SetDock(status, Dock.Bottom);
        BindResource(status, Border.BorderBrushProperty, "BorderSubtleBrush");
        var statusGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // VersionLabel is shown in the mono font with 1.2 letter spacing in the tertiary colour.
        var version = MonoText("VersionLabel", 1.2, "TertiaryTextBrush");
        version.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(version, 0);
        statusGrid.Children.Add(version);
        // Both indicators go into column 1 of the same grid, and their visibility paths are
        // IsDeviceConnected and its negation, so they take turns in one spot.
        statusGrid.Children.Add(ConnectionIndicator("IsDeviceConnected", "success", "L[main.deviceConnected]", "SuccessBrightBrush"));
        statusGrid.Children.Add(ConnectionIndicator("!IsDeviceConnected", "muted", "L[main.deviceDisconnected]", "TertiaryTextBrush"));
        status.Child = statusGrid;
        dock.Children.Add(status);

        var actions = new Border { Padding = new Thickness(12), BorderThickness = new Thickness(0, 1, 0, 0) };
        // Docked Bottom after the status strip, so this strip stacks directly above it.
        DockPanel.SetDock(actions, Dock.Bottom);
        BindResource(actions, Border.BorderBrushProperty, "BorderSubtleBrush");
        var actionPanel = new Panel();
        // Stop and Start share one Panel cell and swap places through IsRunning and its negation.
        var stop = ActionButton("danger", "StopCommand", "L[main.stop]", 1.6,
            "m21.73 18-8-14a2 2 0 0 0-3.48 0l-8 14A2 2 0 0 0 4 21h16a2 2 0 0 0 1.73-3z M12 9v4 M12 17h.01", false);
        stop.Bind(IsVisibleProperty, new Binding("IsRunning"));
        actionPanel.Children.Add(stop);
        var start = ActionButton("primary", "StartCommand", "L[main.start]", 1.9,
            "M12 2v10 M18.36 6.64a9 9 0 1 1-12.73 0", true);
        start.Bind(IsVisibleProperty, new Binding("!IsRunning"));
        // Only Start also depends on CanStart for being enabled; Stop has no IsEnabled binding of
        // its own.
        start.Bind(IsEnabledProperty, new Binding("CanStart"));
        actionPanel.Children.Add(start);
        actions.Child = actionPanel;
        dock.Children.Add(actions);

        // Each NavItem becomes a button from BuildNavButton in a vertical StackPanel. As the last
        // DockPanel child it fills the space between the header and the action strip.
        var navigation = new ItemsControl
        {
            Margin = new Thickness(12, 14, 12, 14),
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel()),
            ItemTemplate = new FuncDataTemplate<NavItem>((_, _) => BuildNavButton()),
        };
        navigation.Bind(ItemsControl.ItemsSourceProperty, new Binding("NavItems"));
        dock.Children.Add(navigation);

        sidebar.Child = dock;
        return sidebar;
    }

    private Control BuildMainArea()
    {
        var main = new DockPanel();

        // The red banner across the top of the main area appears only while ShowDeviceWarning is
        // true, and shows the DeviceWarning text.
        var warning = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(26, 12, 26, 12) };
        DockPanel.SetDock(warning, Dock.Top);
        warning.Bind(IsVisibleProperty, new Binding("ShowDeviceWarning"));
        BindResource(warning, Border.BackgroundProperty, "DangerSurfaceBrush");
        BindResource(warning, Border.BorderBrushProperty, "DangerBrush");

        var warningGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 12 };
        var dot = new Ellipse { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
        dot.Classes.Add("statusDot");
        dot.Classes.Add("danger");
        Grid.SetColumn(dot, 0);
        warningGrid.Children.Add(dot);

        var message = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(message, 1);
        BindResource(message, TextBlock.ForegroundProperty, "DangerTextBrush");
        message.Bind(TextBlock.TextProperty, new Binding("DeviceWarning"));
        warningGrid.Children.Add(message);

        // The parameter is fixed at NavKey.Device and the command is the same NavigateCommand the
        // sidebar buttons call with each item's Key, so this button reaches the device page the
        // same way the sidebar does.
        var openDevice = new Button { VerticalAlignment = VerticalAlignment.Center, CommandParameter = NavKey.Device };
        openDevice.Classes.Add("primary");
        Grid.SetColumn(openDevice, 2);
        openDevice.Bind(ContentControl.ContentProperty, new Binding("L[main.openDevice]"));
        openDevice.Bind(Button.CommandProperty, new Binding("NavigateCommand"));
        warningGrid.Children.Add(openDevice);

        warning.Child = warningGrid;
        main.Children.Add(warning);

        // The matching template builds a view for CurrentPage, and that view gets CurrentPage as
        // its DataContext. A page type needs an entry here to get its view.
        // Matched by instance type: FuncDataTemplate<T> also matches null, so every empty content
        // below (an unselected ComboBox) would grow a Home page.
        var pageHost = new ContentControl();
        pageHost.Bind(ContentControl.ContentProperty, new Binding("CurrentPage"));
        pageHost.DataTemplates.Add(new FuncDataTemplate(typeof(HomeViewModel), (_, _) => new HomeView()));
        pageHost.DataTemplates.Add(new FuncDataTemplate(typeof(GamesViewModel), (_, _) => new GamesView()));
        pageHost.DataTemplates.Add(new FuncDataTemplate(typeof(DeviceViewModel), (_, _) => new DeviceView()));
        pageHost.DataTemplates.Add(new FuncDataTemplate(typeof(EffectsViewModel), (_, _) => new EffectsView()));
        pageHost.DataTemplates.Add(new FuncDataTemplate(typeof(PresetsViewModel), (_, _) => new PresetsView()));
        pageHost.DataTemplates.Add(new FuncDataTemplate(typeof(SettingsViewModel), (_, _) => new SettingsView()));
        pageHost.DataTemplates.Add(new FuncDataTemplate(typeof(DiagnosticsViewModel), (_, _) => new DiagnosticsView()));
        main.Children.Add(pageHost);

        return main;
    }

    private static Control BuildNavButton()
    {
        var button = new Button();
        button.Classes.Add("navrack");
        // The active class follows IsActive on the NavItem and switches on the active styles for
        // the background, text, icon stroke and accent bar.
        button.BindClass("active", new Binding("IsActive"), null!);
        // The button's DataContext is its NavItem, so the command comes from the DataContext of
        // the enclosing ItemsControl, which it inherits from the window.
        button.Bind(Button.CommandProperty, new Binding("DataContext.NavigateCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        button.Bind(Button.CommandParameterProperty, new Binding("Key"));

        var content = new Grid();
        // A 3-unit accent strip on the left edge, hidden by the navBar style until the button is
        // active.
        var bar = new Rectangle { Width = 3, HorizontalAlignment = HorizontalAlignment.Left };
        bar.Classes.Add("navBar");
        BindResource(bar, Shape.FillProperty, "AccentBrush");
        content.Children.Add(bar);

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        var icon = new Path { Width = 16, Height = 16 };
        icon.Classes.Add("navIcon");
        // Icon from the NavItem is bound straight into Path.Data.
        icon.Bind(Path.DataProperty, new Binding("Icon"));
        row.Children.Add(icon);
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        text.Classes.Add("navText");
        text.Bind(TextBlock.TextProperty, new Binding("Title"));
        row.Children.Add(text);
        content.Children.Add(row);

        button.Content = content;
        return button;
    }

    private static Control ConnectionIndicator(string visibilityPath, string dotClass, string textPath, string foregroundKey)
    {
        var indicator = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
        // Every indicator from this helper is placed in column 1, so callers get overlapping
        // indicators in the same cell.
        Grid.SetColumn(indicator, 1);
        indicator.Bind(IsVisibleProperty, new Binding(visibilityPath));

        var dot = new Ellipse();
        dot.Classes.Add("statusDot");
        dot.Classes.Add(dotClass);
        indicator.Children.Add(dot);

        indicator.Children.Add(MonoText(textPath, 0.8, foregroundKey));
        return indicator;
    }

    private static TextBlock MonoText(string textPath, double letterSpacing, string foregroundKey)
    {
        // The font size is fixed at 10. Only the letter spacing, the text path and the colour key
        // vary per caller.
        var text = new TextBlock { FontSize = 10, LetterSpacing = letterSpacing };
        text.Bind(TextBlock.TextProperty, new Binding(textPath));
        BindResource(text, TextBlock.FontFamilyProperty, "MonoFontFamily");
        BindResource(text, TextBlock.ForegroundProperty, foregroundKey);
        return text;
    }

    /// <summary>
    /// className selects the button's look, such as primary or danger. labelPath feeds both the
    /// visible label and the automation name.
    /// </summary>
    private static Button ActionButton(string className, string commandPath, string labelPath, double strokeThickness, string iconData, bool transparentFill)
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        button.Classes.Add(className);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        button.Bind(AutomationProperties.NameProperty, new Binding(labelPath));

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        // Geometry.Parse runs on every call, and malformed path data throws while the window is
        // being built.
        var icon = new Path
        {
            StrokeThickness = strokeThickness,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Width = 15,
            Height = 15,
            Stretch = Stretch.Uniform,
            Data = Geometry.Parse(iconData),
        };
        // Only a true flag gives the icon a Transparent fill; otherwise Fill stays unset.
        if (transparentFill)
        {
            icon.Fill = Brushes.Transparent;
        }
        // The stroke is OnAccentTextBrush whatever className is passed.
        BindResource(icon, Shape.StrokeProperty, "OnAccentTextBrush");
        content.Children.Add(icon);

        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold };
        label.Bind(TextBlock.TextProperty, new Binding(labelPath));
        content.Children.Add(label);

        button.Content = content;
        return button;
    }

    private static Button WindowControlButton(string labelPath, Path icon, EventHandler<RoutedEventArgs> onClick)
    {
        var button = new Button { VerticalAlignment = VerticalAlignment.Stretch, Content = icon };
        button.Classes.Add("windowControl");
        // The click goes to a routed handler instead of a Command, so these buttons act directly
        // on the window.
        button.AddHandler(Button.ClickEvent, onClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        BindToolTipAndName(button, labelPath);
        return button;
    }

    private static Path ThemeIcon(string visibilityPath, string data)
    {
        var icon = new Path
        {
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.75,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Fill = Brushes.Transparent,
            Data = Geometry.Parse(data),
        };
        icon.Bind(IsVisibleProperty, new Binding(visibilityPath));
        // The stroke comes from the theme toggle's Foreground, so the icon follows the
        // titlebarToggle style's colour.
        icon.Bind(Shape.StrokeProperty, ButtonForeground());
        return icon;
    }

    private static Path ChromeIcon(string data)
    {
        // Stretch.None draws the geometry at its own 0–10 coordinates inside the 10×10 box, so the
        // 1-unit strokes are never scaled.
        var icon = new Path
        {
            Width = 10,
            Height = 10,
            Stretch = Stretch.None,
            StrokeThickness = 1,
            Data = Geometry.Parse(data),
        };
        icon.Bind(Shape.StrokeProperty, ButtonForeground());
        return icon;
    }

    /// <summary>
    /// One path feeds both the tooltip and the accessible name, so both show the same text.
    /// </summary>
    private static void BindToolTipAndName(Control control, string path)
    {
        control.Bind(ToolTip.TipProperty, new Binding(path));
        control.Bind(AutomationProperties.NameProperty, new Binding(path));
    }

    /// <summary>
    /// Binds to the Foreground of the nearest Button ancestor, so icon strokes follow whatever
    /// Foreground the button's styles set, hover changes included.
    /// </summary>
    private static Binding ButtonForeground() => new("Foreground")
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
    };

    /// <summary>
    /// Binds to the resource lookup as an observable, so the property updates whenever the resource
    /// found under key changes, for example when the theme resources are swapped.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// A DynamicResourceExtension keeps the setter tied to the resource key, not to the brush it
    /// first resolved to.
    /// </summary>
    private static Setter ResourceSetter(AvaloniaProperty property, string key)
        => new(property, new DynamicResourceExtension(key));

    /// <summary>
    /// Height is not set here; the buttons get it from their own vertical stretch.
    /// </summary>
    private static Style ChromeButtonStyle(string className, double width) => new(x => x.OfType<Button>().Class(className))
    {
        Setters =
        {
            new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            new Setter(Layoutable.WidthProperty, width),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
            ResourceSetter(TemplatedControl.ForegroundProperty, "TitlebarTextBrush"),
            new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
        }
    };

    /// <summary>
    /// stateClass is passed straight to Class, so a pseudo-class keeps its colon, as in
    /// :pointerover, while a plain class such as active has none.
    /// </summary>
    private static Style PresenterBackgroundStyle(string className, string stateClass, string key) =>
        new(x => x.OfType<Button>().Class(className).Class(stateClass).Template().OfType<ContentPresenter>())
        {
            Setters = { ResourceSetter(ContentPresenter.BackgroundProperty, key) }
        };
}
