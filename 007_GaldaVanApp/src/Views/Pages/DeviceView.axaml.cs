/*
 * Backs an Avalonia user control whose visual tree is loaded from markup during construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace GaldaVan.App.Views.Pages
{
    public partial class DeviceView : UserControl
    {
        public DeviceView()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
