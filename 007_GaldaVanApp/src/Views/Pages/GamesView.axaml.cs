/*
 * Avalonia user control whose constructor loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace GaldaVan.App.Views.Pages;

public partial class GamesView : UserControl
{
    public GamesView()
    {
        // Without this call the view's XAML-defined content never appears.
        InitializeComponent();
    }
}
