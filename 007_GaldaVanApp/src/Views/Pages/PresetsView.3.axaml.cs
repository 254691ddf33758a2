/*
 * Builds in code the visual tree for one card on the presets page: a bordered grid with an icon
 * rail on the left and a body on the right. BuildPresetCard assembles the card and adds three
 * alternative body views, the summary, the rename row and the delete confirmation, each shown only
 * while its own item flag is true. Data comes through two kinds of binding. ItemBinding resolves
 * against the card's inherited DataContext, the preset item. PageBinding climbs to the enclosing
 * ItemsControl to reach page commands and page strings. Every command button passes the item
 * itself as its parameter, and brushes and fonts come from resource keys through BindResource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using GaldaVan.App.Controls;
using GaldaVan.App.Converters;
using Path = Avalonia.Controls.Shapes.Path;

namespace GaldaVan.App.Views.Pages;

public partial class PresetsView : UserControl
{
    /// <summary>
    /// ARGB value with a zero alpha byte, so the fill is fully transparent; the rings and the
    /// warning icon it fills show only their strokes.
    /// </summary>
    private const uint TransparentWhite = 0x00FFFFFFu;

    /// <summary>
    /// Builds one card: column 0 is a fixed 52-unit rail holding the icon, and column 1 takes the
    /// rest of the width for the body; every item-level binding inside resolves against whatever
    /// DataContext the card ends up with.
    /// </summary>
    private Control BuildPresetCard(object? item, INameScope nameScope)
    {
        var card = new Border();
        card.Classes.Add("presetCard");
        // The "active" style class is present while the item's IsActive is true and removed when
        // it turns false, so styles can restyle the whole card from one flag.
        card.BindClass("active", ItemBinding("IsActive"), null);

        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("52,*") };
        card.Child = layout;

        var icon = new Path { Width = 22, Height = 22 };
        icon.Classes.Add("presetIcon");
        // The item's Icon value becomes the path geometry, so the rail draws whatever shape the
        // item supplies at 22 by 22.
        icon.Bind(Path.DataProperty, ItemBinding("Icon"));
        var rail = new Border { Child = icon };
        rail.Classes.Add("presetRail");
        Grid.SetColumn(rail, 0);
        layout.Children.Add(rail);

        // A Panel rather than a StackPanel stacks the summary, rename row and delete confirmation
        // in the same cell. Which one shows depends only on the item's IsNormalMode, IsEditing
        // and IsConfirmingDelete flags.
        var body = new Panel();
        Grid.SetColumn(body, 1);
        layout.Children.Add(body);

        // Later children draw over earlier ones, so if two of the three flags were true at once
        // their views would overlap in the same cell.
        body.Children.Add(BuildSummary());
        // The rename row alone needs the name scope, because it registers its text box by name.
        body.Children.Add(BuildRenameRow(nameScope));
        body.Children.Add(BuildDeleteConfirmation());

        return card;
    }

    private static Control BuildSummary()
    {
        var summary = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // The whole summary, including the action buttons, is hidden while the item is being
        // renamed or confirming deletion.
        summary.Bind(Visual.IsVisibleProperty, ItemBinding("IsNormalMode"));

        var content = new Grid
        {
            Margin = new Thickness(20, 16, 10, 16),
            ColumnDefinitions = new ColumnDefinitions("*,120,44"),
            ColumnSpacing = 18
        };

        // The name, description, limit and meter all sit inside one button, so a click anywhere on
        // them activates the preset; the action buttons live in the summary's second column,
        // outside this button, so their clicks do not also activate.
        var activateButton = new Button { Content = content };
        activateButton.Classes.Add("presetCardButton");
        activateButton.Bind(Button.CommandProperty, PageBinding("ActivateCommand"));
        // A Binding with no path yields the DataContext itself, so the page's ActivateCommand
        // receives the preset item as its parameter.
        activateButton.Bind(Button.CommandParameterProperty, new Binding());
        Grid.SetColumn(activateButton, 0);
        summary.Children.Add(activateButton);

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 7 };
        Grid.SetColumn(info, 0);
        content.Children.Add(info);

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        info.Children.Add(header);

        var name = new TextBlock { FontSize = 16, TextTrimming = TextTrimming.CharacterEllipsis };
        name.Classes.Add("h2");
        // The same DisplayName is shown again in bold inside the delete prompt.
        name.Bind(TextBlock.TextProperty, ItemBinding("DisplayName"));
        header.Children.Add(name);

        var builtInText = new TextBlock { FontSize = 9, LetterSpacing = 0.85 };
        builtInText.Bind(TextBlock.TextProperty, PageBinding("L[presets.builtIn]"));
        BindResource(builtInText, TextBlock.FontFamilyProperty, "MonoFontFamily");
        BindResource(builtInText, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        var builtInBadge = new Border
        {
            CornerRadius = new CornerRadius(100),
            Padding = new Thickness(7, 2, 7, 2),
            VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(1),
            Child = builtInText
        };
        BindResource(builtInBadge, Border.BackgroundProperty, "PanelBrush");
        BindResource(builtInBadge, Border.BorderBrushProperty, "BorderHairlineBrush");
        // This badge and the active badge share the header row and appear independently, so a
        // built-in preset that is active shows both.
        builtInBadge.Bind(Visual.IsVisibleProperty, ItemBinding("IsBuiltIn"));
        header.Children.Add(builtInBadge);

        var activeDot = new Ellipse { Width = 6, Height = 6 };
        activeDot.Classes.Add("statusDot");
        activeDot.Classes.Add("accent");
        var activeText = new TextBlock { FontSize = 9.5, LetterSpacing = 0.95 };
        activeText.Bind(TextBlock.TextProperty, PageBinding("L[presets.active]"));
        BindResource(activeText, TextBlock.FontFamilyProperty, "MonoFontFamily");
        BindResource(activeText, TextBlock.ForegroundProperty, "AccentBrightBrush");
        var activeContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        activeContent.Children.Add(activeDot);
        activeContent.Children.Add(activeText);
        var activeBadge = new Border
        {
            CornerRadius = new CornerRadius(100),
            Padding = new Thickness(9, 2, 9, 2),
            VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(1),
            Child = activeContent
        };
        BindResource(activeBadge, Border.BackgroundProperty, "AccentTintBrush");
        BindResource(activeBadge, Border.BorderBrushProperty, "AccentBorderBrush");
        activeBadge.Bind(Visual.IsVisibleProperty, ItemBinding("IsActive"));
        header.Children.Add(activeBadge);

        var description = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 360,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        description.Classes.Add("subtle");
        description.Bind(TextBlock.TextProperty, ItemBinding("Description"));
        info.Children.Add(description);

        var limitText = new TextBlock { FontSize = 11 };
        limitText.Classes.Add("mono");
        BindResource(limitText, TextBlock.ForegroundProperty, "TertiaryTextBrush");
        var limitLabel = new Run();
        limitLabel.Bind(Run.TextProperty, PageBinding("L[presets.limit]"));
        // The limit line is built from four runs, a page string, a space, the converted value and
        // "%", so each part can bind or style on its own.
        limitText.Inlines!.Add(limitLabel);
        limitText.Inlines.Add(new Run { Text = " " });
        var limitValue = new Run();
        // The text goes through the converter, but the meter below takes the raw Source.MasterIntensity. A
        // change to the converter's scale therefore does not move the meter. The percent sign is
        // appended as its own run. A run's text binds two-way by default, so the binding is made
        // one-way: the converter has no way back, and a write-back must not reach the preset.
        limitValue.Bind(Run.TextProperty, new Binding("Source.MasterIntensity") { Converter = FractionToPercentConverter.Instance, Mode = BindingMode.OneWay });
        limitText.Inlines.Add(limitValue);
        limitText.Inlines.Add(new Run { Text = "%" });
        info.Children.Add(limitText);

        var meter = new LedMeter
        {
            VerticalAlignment = VerticalAlignment.Center,
            Height = 20,
            SegmentCount = 10,
            SegmentGap = 3,
            WellPadding = 4,
            MeterCornerRadius = 5
        };
        // Ten segments over the meter's value range, taking the raw intensity rather than the
        // converted text value.
        meter.Bind(LedMeter.ValueProperty, ItemBinding("Source.MasterIntensity"));
        Grid.SetColumn(meter, 1);
        content.Children.Add(meter);

        var indicator = new Grid
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Column 2 is a fixed 44 units wide, enough for the 22-unit rings.
        Grid.SetColumn(indicator, 2);
        content.Children.Add(indicator);

        // The active indicator and the inactive ring share one grid cell. IsActive and CanActivate
        // decide which is drawn, so both flags must stay complementary.
        var activeIndicator = new Grid { Width = 22, Height = 22 };
        activeIndicator.Bind(Visual.IsVisibleProperty, ItemBinding("IsActive"));
        // The shadow has zero offset, so it spreads evenly around the ring as a glow at 55 percent
        // opacity rather than falling to one side.
        var activeRing = new Ellipse
        {
            Width = 22,
            Height = 22,
            Fill = new ImmutableSolidColorBrush(TransparentWhite),
            StrokeThickness = 2,
            Effect = new DropShadowEffect
            {
                Color = Color.FromUInt32(0xFF3B8AE0u),
                BlurRadius = 8,
                OffsetX = 0,
                OffsetY = 0,
                Opacity = 0.55
            }
        };
        BindResource(activeRing, Shape.StrokeProperty, "AccentBrightBrush");
        activeIndicator.Children.Add(activeRing);
        // A 10-unit dot centred inside the 22-unit ring, filled with the same accent brush as the
        // ring's stroke.
        var activeCore = new Ellipse
        {
            Width = 10,
            Height = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(activeCore, Shape.FillProperty, "AccentBrightBrush");
        activeIndicator.Children.Add(activeCore);
        indicator.Children.Add(activeIndicator);

        var inactiveRing = new Ellipse
        {
            Width = 22,
            Height = 22,
            Fill = new ImmutableSolidColorBrush(TransparentWhite),
            StrokeThickness = 2
        };
        inactiveRing.Bind(Visual.IsVisibleProperty, ItemBinding("CanActivate"));
        BindResource(inactiveRing, Shape.StrokeProperty, "LedOffBrush");
        indicator.Children.Add(inactiveRing);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 12, 0)
        };
        Grid.SetColumn(actions, 1);
        // Column 1 of the summary is Auto width, so the action strip takes only what its visible
        // buttons need and the activate button fills the rest.
        summary.Children.Add(actions);

        var editButton = CreateCardAction("EditCommand", "L[presets.edit]",
            "M4 21v-7 M4 10V3 M12 21v-9 M12 8V3 M20 21v-5 M20 12V3 M2 14h4 M10 8h4 M18 15h4");
        // Edit, rename and delete are all bound to IsCustom, so built-in presets show only the
        // duplicate action.
        editButton.Bind(Visual.IsVisibleProperty, ItemBinding("IsCustom"));
        actions.Children.Add(editButton);

        var renameButton = CreateCardAction("BeginRenameCommand", "L[presets.rename]",
            "M12 20h9 M16.5 3.5a2.121 2.121 0 0 1 3 3L7 19l-4 1 1-4Z");
        renameButton.Bind(Visual.IsVisibleProperty, ItemBinding("IsCustom"));
        actions.Children.Add(renameButton);

        var duplicateButton = CreateCardAction("DuplicateCommand", "L[presets.duplicate]",
            "M20 8h-8a2 2 0 0 0-2 2v10a2 2 0 0 0 2 2h8a2 2 0 0 0 2-2V10a2 2 0 0 0-2-2z M4 16a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2h10a2 2 0 0 1 2 2");
        // Duplicate stays visible even on non-editable presets. It is gated by the page's
        // CanAddProfile instead of an item flag, because it creates a new preset rather than
        // changing this one.
        duplicateButton.Bind(InputElement.IsEnabledProperty, PageBinding("CanAddProfile"));
        actions.Children.Add(duplicateButton);

        var deleteButton = CreateCardAction("RequestDeleteCommand", "L[common.delete]",
            "M3 6h18 M19 6v14a2 2 0 0 1-2 2H7a2 2 0 0 1-2-2V6m3 0V4a2 2 0 0 1 2-2h4a2 2 0 0 1 2 2v2 M10 11v6 M14 11v6");
        // The cardDanger class lets styles mark this button apart from the other actions.
        deleteButton.Classes.Add("cardDanger");
        // This button asks for deletion; the removal itself is wired to ConfirmDeleteCommand in
        // BuildDeleteConfirmation, whose panel shows while IsConfirmingDelete is true.
        deleteButton.Bind(Visual.IsVisibleProperty, ItemBinding("IsCustom"));
        actions.Children.Add(deleteButton);

        return summary;
    }

    /// <summary>
    /// Not static, because it attaches the class's instance handlers for key presses and loading.
    /// </summary>
    private Control BuildRenameRow(INameScope nameScope)
    {
        var renameRow = new Grid
        {
            Margin = new Thickness(18, 14, 18, 14),
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 8
        };
        renameRow.Bind(Visual.IsVisibleProperty, ItemBinding("IsEditing"));

        var renameBox = new TextBox
        {
            Name = "RenameBox",
            MaxLength = 40,
            VerticalAlignment = VerticalAlignment.Center
        };
        renameBox.Classes.Add("renameBox");
        // Registered in the scope supplied for this card; Avalonia's name scope rejects a second
        // element under a name already taken, so each card needs its own scope.
        nameScope.Register("RenameBox", renameBox);
        // Two-way, so typed text is written back to the item's EditName before the commit
        // command runs.
        renameBox.Bind(TextBox.TextProperty, new Binding("EditName") { Mode = BindingMode.TwoWay });
        renameBox.Bind(Visual.IsVisibleProperty, ItemBinding("IsEditing"));
        // Listening on both Direct and Bubble routes lets the handler see key presses raised on
        // the box itself as well as those bubbling up from its inner parts.
        renameBox.AddHandler(InputElement.KeyDownEvent, OnRenameKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Runs when the box is loaded into the tree, which happens as the card is realised.
        renameBox.AddHandler(Control.LoadedEvent, OnRenameBoxLoaded, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        Grid.SetColumn(renameBox, 0);
        renameRow.Children.Add(renameBox);

        // Commit and cancel go to the page view model with the item as parameter, and by then the
        // two-way binding has already stored the typed text in EditName.
        var commitButton = CreateCardAction("CommitRenameCommand", "L[common.save]", "M20 6 9 17l-5-5");
        Grid.SetColumn(commitButton, 1);
        renameRow.Children.Add(commitButton);

        var cancelButton = CreateCardAction("CancelRenameCommand", "L[common.cancel]", "M18 6 6 18 M6 6l12 12");
        Grid.SetColumn(cancelButton, 2);
        renameRow.Children.Add(cancelButton);

        return renameRow;
    }

    /// <summary>
    /// Static, since every value it needs arrives through item or page bindings and resources.
    /// </summary>
    private static Control BuildDeleteConfirmation()
    {
        var confirmation = new Border
        {
            Margin = new Thickness(12, 10, 12, 10),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(14, 9, 14, 9)
        };
        // Shown only while the item is confirming deletion, replacing the summary in the same
        // cell.
        confirmation.Bind(Visual.IsVisibleProperty, ItemBinding("IsConfirmingDelete"));
        BindResource(confirmation, Border.BackgroundProperty, "DangerSurfaceBrush");
        BindResource(confirmation, Border.BorderBrushProperty, "DangerBorderBrush");

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            ColumnSpacing = 12
        };
        confirmation.Child = row;

        var warningIcon = new Path
        {
            Width = 17,
            Height = 17,
            VerticalAlignment = VerticalAlignment.Center,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Fill = new ImmutableSolidColorBrush(TransparentWhite),
            Data = Geometry.Parse("m21.73 18-8-14a2 2 0 0 0-3.48 0l-8 14A2 2 0 0 0 4 21h16a2 2 0 0 0 1.73-3z M12 9v4 M12 17h.01")
        };
        BindResource(warningIcon, Shape.StrokeProperty, "DangerTextBrush");
        Grid.SetColumn(warningIcon, 0);
        row.Children.Add(warningIcon);

        var prompt = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13
        };
        BindResource(prompt, TextBlock.ForegroundProperty, "PrimaryTextBrush");
        var promptText = new Run();
        promptText.Bind(Run.TextProperty, PageBinding("L[presets.deleteConfirm]"));
        prompt.Inlines!.Add(promptText);
        // The prompt reads as the page's text, a space, then the preset name in bold between curly
        // quotes and a closing question mark.
        prompt.Inlines.Add(" ");
        prompt.Inlines.Add(new Run { Text = "“" });
        var presetName = new Run { FontWeight = FontWeight.SemiBold };
        presetName.Bind(Run.TextProperty, ItemBinding("DisplayName"));
        prompt.Inlines.Add(presetName);
        prompt.Inlines.Add(new Run { Text = "”?" });
        Grid.SetColumn(prompt, 1);
        row.Children.Add(prompt);

        var cancelButton = new Button { FontSize = 12, Padding = new Thickness(15, 7, 15, 7) };
        cancelButton.Classes.Add("ghost");
        cancelButton.Bind(Button.CommandProperty, PageBinding("CancelDeleteCommand"));
        // Both buttons in the confirmation pass the item, so the page knows which preset to keep
        // or remove.
        cancelButton.Bind(Button.CommandParameterProperty, new Binding());
        cancelButton.Bind(ContentControl.ContentProperty, PageBinding("L[common.cancel]"));
        Grid.SetColumn(cancelButton, 2);
        row.Children.Add(cancelButton);

        var confirmButton = new Button
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(15, 7, 15, 7)
        };
        confirmButton.Classes.Add("danger");
        confirmButton.Bind(Button.CommandProperty, PageBinding("ConfirmDeleteCommand"));
        confirmButton.Bind(Button.CommandParameterProperty, new Binding());
        confirmButton.Bind(ContentControl.ContentProperty, PageBinding("L[common.delete]"));
        Grid.SetColumn(confirmButton, 3);
        row.Children.Add(confirmButton);

        return confirmation;
    }

    /// <summary>
    /// Makes an icon-only button that runs a page command with the item as parameter and shows a
    /// page string as its tooltip. Geometry.Parse runs at build time, so malformed path data throws
    /// while the card is being created rather than when it is drawn.
    /// </summary>
    private static Button CreateCardAction(string commandPath, string tipPath, string iconData)
    {
        var button = new Button { Content = new Path { Data = Geometry.Parse(iconData) } };
        button.Classes.Add("cardAction");
        button.Bind(Button.CommandProperty, PageBinding(commandPath));
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Bind(ToolTip.TipProperty, PageBinding(tipPath));
        return button;
    }

    /// <summary>
    /// A plain path binding, resolved against the DataContext of the element it is set on, which
    /// inside a card is the preset item.
    /// </summary>
    private static Binding ItemBinding(string path) => new(path);

    /// <summary>
    /// Walks up to the nearest ItemsControl and binds through its DataContext, the page view model.
    /// This only works once the card is attached under an ItemsControl; before that the binding has
    /// no source. The walk follows the logical tree, which also holds the text runs that are not
    /// visuals.
    /// </summary>
    private static Binding PageBinding(string path) => new("DataContext." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl), Tree = TreeType.Logical }
    };

    /// <summary>
    /// GetResourceObservable looks the key up from the target through its ancestors and pushes a
    /// new value whenever the resource changes, so a resource swap such as a theme change restyles
    /// the card without rebuilding it.
    /// </summary>
    private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));
}
