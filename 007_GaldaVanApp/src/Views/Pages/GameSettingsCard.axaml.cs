/*
 * Code-behind for an Avalonia user control; its visual content comes from the paired XAML markup.
 */
using Avalonia.Controls;

namespace GaldaVan.App.Views.Pages;

public partial class GameSettingsCard : UserControl
{
    public GameSettingsCard()
    {
        InitializeComponent();
    }
}
