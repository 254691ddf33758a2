// PATH: src/GaldaVan.App/Views/Pages/DiagnosticsView.axaml.cs

using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GaldaVan.App.Views.Pages;

public partial class DiagnosticsView : UserControl
{
    /// <summary>
    /// Builds the control's visual content from its markup as soon as it is constructed.
    /// </summary>
    public DiagnosticsView() => InitializeComponent();
    /// <summary>
    /// Loads the paired XAML markup into this instance at runtime.
    /// </summary>
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
