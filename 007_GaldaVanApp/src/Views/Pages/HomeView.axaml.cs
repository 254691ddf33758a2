namespace GaldaVan.App.Views.Pages;

using Avalonia.Controls;

/// <summary>HomeView page view.</summary>
public partial class HomeView : UserControl
{
    /// <summary>Initializes a new instance.</summary>
    public HomeView()
    {
        // Builds the controls from HomeView.axaml, whose compiled bindings expect a HomeViewModel.
        InitializeComponent();
    }
}
