/*
 * Two static factories each build a new TextBlock whose Text is bound to the SelectedProfile.Label
 * path and return it typed as object.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;

namespace GaldaVan.App.Views.Pages
{
    public partial class EffectsView : UserControl
    {
        private static object BuildSelectedPresetNameText(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // The path resolves against the TextBlock's inherited DataContext, so the text follows
            // whichever object sits there.
            textBlock.Bind(TextBlock.TextProperty, new Binding("SelectedProfile.Label"));
            return textBlock;
        }

        private static object BuildSelectedPresetNameItemText(IServiceProvider serviceProvider)
        {
            var textBlock = new TextBlock();
            // Same path as the other factory.
            textBlock.Bind(TextBlock.TextProperty, new Binding("SelectedProfile.Label"));
            return textBlock;
        }
    }
}
