using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using GaldaVan.App.ViewModels;
using GaldaVan.App.Views.Pages;
namespace GaldaVan.App.Views{
    public partial class MainWindow: global::Avalonia.Controls.Window {
        /// <summary>
        /// Shared XamlIlRuntimeHelpers.CreateRootServiceProviderV3 is only called when ei is null.
        /// </summary>
        private static void ek(global::GaldaVan.App.Views.MainWindow obj){
        if (ei is not null) {
            ei(obj);
            return;
        }
        ej(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), obj);
        }
        class XamlClosure_3
        {
            private static readonly Func<WeakReference<object>, IPropertyInfo, IPropertyAccessor> InpcAccessor =
                PropertyInfoAccessorFactory.CreateInpcPropertyAccessor;

            private static CompiledBinding CreateBinding(IServiceProvider prov, CompiledBindingPathBuilder path)
            {
                // The provider gives the binding its context, so each call yields a new binding
                // tied to that provider.
                return new CompiledBindingExtension(path.Build()).ProvideValue(prov);
            }

            /// <summary>
            /// Begin and end run back to back, so the control finishes initializing with no
            /// properties set on it.
            /// </summary>
            private static T Initialized<T>(T control) where T : ISupportInitialize
            {
                control.BeginInit();
                control.EndInit();
                return control;
            }

            public static object Build_1(IServiceProvider prov)
            {
                var panel = new StackPanel();
                ((ISupportInitialize)panel).BeginInit();
                // Template priority means a local value set on this panel overrides the spacing of
                // 4.
                panel.SetValue(StackPanel.SpacingProperty, 4d, BindingPriority.Template);
                ((ISupportInitialize)panel).EndInit();
                return panel;
            }

            public static object Build_2(IServiceProvider prov)
            {
                // The button's init scope stays open until its grid and children are built and
                // closed, so it finishes initializing last.
                var button = new Button();
                ((ISupportInitialize)button).BeginInit();
                button.Classes.Add("navrack");

                var activePath = new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.ajv(), InpcAccessor);
                // The button carries the "active" class only while the bound value is true.
                button.BindClass("active", CreateBinding(prov, activePath), null);

                // The closest ItemsControl ancestor supplies the window view model, because the
                // button's own DataContext is the item it shows.
                var commandPath = new CompiledBindingPathBuilder()
                    .Ancestor(typeof(ItemsControl), 0)
                    .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<MainWindowViewModel>()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.ajx(), InpcAccessor);
                button.Bind(Button.CommandProperty, CreateBinding(prov, commandPath));

                var parameterPath = new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.ajz(), InpcAccessor);
                // The parameter comes from the item, so one shared command can tell which button
                // fired it.
                button.Bind(Button.CommandParameterProperty, CreateBinding(prov, parameterPath));

                var grid = new Grid();
                ((ISupportInitialize)grid).BeginInit();
                button.Content = grid;
                // Column 0 is 3 wide to match the bar, the icon column sizes to 13 + 18 + 12 = 43,
                // and the label takes the rest.
                grid.ColumnDefinitions = new ColumnDefinitions("3,Auto,*");

                var bar = new Rectangle();
                ((ISupportInitialize)bar).BeginInit();
                grid.Children.Add(bar);
                Grid.SetColumn(bar, 0);
                bar.Classes.Add("navBar");
                bar.Width = 3;
                bar.Margin = new Thickness(0, 7, 0, 7);
                // A radius of 1.5, half the width of 3, rounds the bar's ends fully.
                bar.RadiusX = 1.5;
                bar.RadiusY = 1.5;
                // Binding to the resource lets the fill follow later changes to AccentBrush, not
                // just its value at build time.
                bar.Bind(Shape.FillProperty, bar.GetResourceObservable("AccentBrush"));
                bar.VerticalAlignment = VerticalAlignment.Stretch;
                ((ISupportInitialize)bar).EndInit();

                var icon = new Path();
                ((ISupportInitialize)icon).BeginInit();
                grid.Children.Add(icon);
                Grid.SetColumn(icon, 1);
                icon.Classes.Add("navIcon");
                icon.Width = 18;
                icon.Height = 18;
                icon.Margin = new Thickness(13, 0, 12, 0);
                icon.VerticalAlignment = VerticalAlignment.Center;
                var iconPath = new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.akb(), InpcAccessor);
                icon.Bind(Path.DataProperty, CreateBinding(prov, iconPath));
                ((ISupportInitialize)icon).EndInit();

                var label = new TextBlock();
                ((ISupportInitialize)label).BeginInit();
                grid.Children.Add(label);
                Grid.SetColumn(label, 2);
                label.Classes.Add("navText");
                var labelPath = new CompiledBindingPathBuilder()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.ake(), InpcAccessor);
                label.Bind(TextBlock.TextProperty, CreateBinding(prov, labelPath));
                label.VerticalAlignment = VerticalAlignment.Center;
                label.FontSize = 14;
                label.FontWeight = FontWeight.Medium;
                ((ISupportInitialize)label).EndInit();

                ((ISupportInitialize)grid).EndInit();
                ((ISupportInitialize)button).EndInit();
                return button;
            }

            public static object Build_3(IServiceProvider prov)
            {
                // Each call builds a new page instance.
                return Initialized(new HomeView());
            }

            public static object Build_4(IServiceProvider prov)
            {
                return Initialized(new GamesView());
            }

            public static object Build_5(IServiceProvider prov)
            {
                return Initialized(new DeviceView());
            }

            public static object Build_6(IServiceProvider prov)
            {
                return Initialized(new EffectsView());
            }

            public static object Build_7(IServiceProvider prov)
            {
                return Initialized(new PresetsView());
            }

            public static object Build_8(IServiceProvider prov)
            {
                return Initialized(new SettingsView());
            }

            public static object Build_9(IServiceProvider prov)
            {
                return Initialized(new DiagnosticsView());
            }
        }
    }
}
