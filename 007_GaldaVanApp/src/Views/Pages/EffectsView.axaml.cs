/*
 * Avalonia user control whose constructor builds its content from the matching XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GaldaVan.App.Views.Pages;

public partial class EffectsView : UserControl
{
    public EffectsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loads the markup into this instance at runtime.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
