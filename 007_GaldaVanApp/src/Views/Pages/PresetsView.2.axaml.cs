/*
 * Supplies PresetsView with a helper that creates a spaced StackPanel.
 */
namespace GaldaVan.App.Views.Pages;

using Avalonia.Controls;

public partial class PresetsView : Avalonia.Controls.UserControl
{
    /// <summary>
    /// Static and stateless, so every call returns a new, unattached panel.
    /// </summary>
    private static StackPanel BuildPresetsPanel()
    {
        return new StackPanel
        {
            Spacing = 12
        };
    }
}
