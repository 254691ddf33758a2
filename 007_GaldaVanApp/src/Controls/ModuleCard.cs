/*
 * Defines a content control that carries an optional label and an inner padding as styled
 * properties, for use by its styles and templates.
 */
using Avalonia;
using Avalonia.Controls;

namespace GaldaVan.App.Controls;

/// <summary>Visual module frame for grouped settings sections.</summary>
public class ModuleCard : ContentControl
{
    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<ModuleCard, string?>(nameof(Label));

    /// <summary>
    /// The default padding is 20 horizontally and 16 vertically.
    /// </summary>
    public static readonly StyledProperty<Thickness> ContentPaddingProperty =
        AvaloniaProperty.Register<ModuleCard, Thickness>(
            nameof(ContentPadding),
            new Thickness(20, 16));

    public string? Label
    {
        // Both accessors go through the styled property, so styles, bindings and direct assignment
        // all set the same value.
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public Thickness ContentPadding
    {
        get => GetValue(ContentPaddingProperty);
        set => SetValue(ContentPaddingProperty, value);
    }
}
