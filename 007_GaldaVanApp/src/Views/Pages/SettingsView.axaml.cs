/*
 * User control whose constructor loads its paired XAML markup through AvaloniaXamlLoader before
 * use.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GaldaVan.App.Views.Pages;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
