using Avalonia.Controls;

namespace GaldaVan.App.Views.Pages;

/// <summary>Firmware card of the Device page; its DataContext is the device page's FirmwareViewModel.</summary>
public partial class FirmwareView : UserControl
{
    public FirmwareView()
    {
        InitializeComponent();
    }
}
