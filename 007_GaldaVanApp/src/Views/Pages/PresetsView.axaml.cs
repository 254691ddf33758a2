/*
 * Builds the presets page entirely in code and connects it to a PresetsViewModel through bindings
 * that resolve against the view's DataContext. BuildLayout adds the view-local styles, then stacks
 * a header (title, profile count, add button), a status line, a loading card, an empty-state card
 * and an ItemsControl whose items become cards from BuildPresetItem. Each card is built in its own
 * NameScope. The rename handlers work on a TextBox whose DataContext is a PresetItem. They send
 * Enter and Escape to the page view model's commands and queue focus and select-all whenever the
 * box is already visible on load or becomes visible.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Interactivity;
using Avalonia.Threading;
using GaldaVan.App.ViewModels.Pages;
using Path = Avalonia.Controls.Shapes.Path;

namespace GaldaVan.App.Views.Pages
{
    public partial class PresetsView : UserControl
    {
        /// <summary>
        /// Creates the whole tree and style set up front. Every binding below is path-based, so
        /// nothing shows data until a DataContext with the named properties is assigned.
        /// </summary>
        public PresetsView()
        {
            BuildLayout();
        }

        /// <summary>
        /// Builds one card in a name scope of its own, so every card can register its own
        /// "RenameBox" without the names colliding across cards.
        /// </summary>
        private Control BuildPresetItem()
        {
            // The scope is attached to the finished card, so names registered while building
            // resolve inside this card and no other.
            var scope = new NameScope();
            var card = BuildPresetCard(null, scope);
            NameScope.SetNameScope(card, scope);
            // Complete runs only after BuildPresetCard has returned, so it seals the names that
            // the card builder registered.
            scope.Complete();
            return card;
        }

        /// <summary>Enter commits the rename and Escape cancels it, both for the box's own item.</summary>
        private void OnRenameKeyDown(object? sender, KeyEventArgs e)
        {
            // If the box is not bound to a PresetItem, or the view is not bound to a
            // PresetsViewModel, the method returns without handling anything and every key routes
            // on as normal.
            if (sender is not TextBox { DataContext: PresetItem item } || DataContext is not PresetsViewModel page)
                return;

            if (e.Key == Key.Enter)
            {
                page.CommitRenameCommand.Execute(item);
                // Marking the event handled stops Enter from routing further up the tree once the
                // rename has been committed.
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                page.CancelRenameCommand.Execute(item);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Focuses the box, with its text selected, whenever its card enters rename mode, including
        /// a card that is created already renaming (a new or duplicated profile).
        /// </summary>
        private void OnRenameBoxLoaded(object? sender, RoutedEventArgs e)
        {
            if (sender is not TextBox box) return;
            // Removing and then re-adding the handler leaves exactly one subscription, even when
            // Loaded fires again after the card is detached and reattached.
            box.PropertyChanged -= OnRenameBoxPropertyChanged;
            box.PropertyChanged += OnRenameBoxPropertyChanged;
            // A box that is already visible at load never raises an IsVisible change, so it has to
            // be focused here.
            if (box.IsVisible) FocusRenameBox(box);
        }

        private void OnRenameBoxPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Only a change to visible triggers focus. Hiding the box when a rename ends does
            // nothing here.
            if (e.Property == Visual.IsVisibleProperty && sender is TextBox { IsVisible: true } box)
                FocusRenameBox(box);
        }

        /// <summary>Posted so the box has been laid out and can take focus.</summary>
        private static void FocusRenameBox(TextBox box) =>
            Dispatcher.UIThread.Post(() =>
            {
                box.Focus();
                // With all the text selected, the first keystroke replaces the current name.
                box.SelectAll();
            }, DispatcherPriority.Loaded);

        private void BuildLayout()
        {
            // These styles live in this view's Styles collection, so they affect only controls
            // inside this view. Every brush comes through DynamicResourceExtension, so it follows
            // resource changes at runtime.
            Styles.Add(new Style(x => x.OfType<Button>().Class("presetCardButton"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                },
            });
            // Also makes the presenter inside the button's template transparent, so that only the
            // card Border paints a surface.
            Styles.Add(new Style(x => x.OfType<Button>().Class("presetCardButton").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                },
            });
            // Base card: hairline border, 11 px corners, with ClipToBounds trimming children to
            // those corners.
            Styles.Add(new Style(x => x.OfType<Border>().Class("presetCard"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("PanelBrush")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BorderHairlineBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(11)),
                    new Setter(Visual.ClipToBoundsProperty, true),
                    new Setter(Animatable.TransitionsProperty, new Transitions
                    {
                        new BrushTransition
                        {
                            // Only the border brush is animated, over 140 ms between the hairline
                            // and accent brushes. The hover shadow below appears without a
                            // transition.
                            Property = Border.BorderBrushProperty,
                            Duration = TimeSpan.FromMilliseconds(140),
                        },
                    }),
                },
            });
            // A card with the active class keeps the accent border even when the pointer is not
            // over it.
            Styles.Add(new Style(x => x.OfType<Border>().Class("presetCard").Class("active"))
            {
                Setters =
                {
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AccentBrightBrush")),
                },
            });
            // The colon-prefixed class selects the pointer-over pseudo-class. The shadow is offset
            // 10 px down with a 26 px blur. Its colour has alpha 0x47, which is 71/255, or about
            // 28% black.
            Styles.Add(new Style(x => x.OfType<Border>().Class("presetCard").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("AccentBrightBrush")),
                    new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 10 26 0 #47000000")),
                },
            });
            // The rail draws only a right-hand divider. Its left corners are 10 px, which is the
            // card's 11 px radius minus the card's 1 px border, so it sits flush inside the
            // rounded edge.
            Styles.Add(new Style(x => x.OfType<Border>().Class("presetRail"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("RailBrush")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("BorderHairlineBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 1, 0)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(10, 0, 0, 10)),
                },
            });
            // The descendant selector lets the card's active class recolour the rail inside it
            // without the rail carrying a class of its own.
            Styles.Add(new Style(x => x.OfType<Border>().Class("presetCard").Class("active").Descendant().OfType<Border>().Class("presetRail"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("NavActiveBackgroundBrush")),
                },
            });
            // Icons are drawn with a stroke only (transparent fill). Uniform stretch keeps their
            // aspect ratio at any size.
            Styles.Add(new Style(x => x.OfType<Path>().Class("presetIcon"))
            {
                Setters =
                {
                    new Setter(Shape.StrokeProperty, new DynamicResourceExtension("TertiaryTextBrush")),
                    new Setter(Shape.StrokeThicknessProperty, 1.75d),
                    new Setter(Shape.StrokeLineCapProperty, PenLineCap.Round),
                    new Setter(Shape.StrokeJoinProperty, PenLineJoin.Round),
                    new Setter(Shape.StretchProperty, Stretch.Uniform),
                    new Setter(Shape.FillProperty, Brushes.Transparent),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                },
            });
            // Inside an active card the icon stroke switches to the accent brush, matching the
            // border.
            Styles.Add(new Style(x => x.OfType<Border>().Class("presetCard").Class("active").Descendant().OfType<Path>().Class("presetIcon"))
            {
                Setters =
                {
                    new Setter(Shape.StrokeProperty, new DynamicResourceExtension("AccentBrightBrush")),
                },
            });
            // Square 32 px action buttons. With a 1 px border and no padding, a centred 16 px icon
            // leaves (32 − 2 − 16) / 2 = 7 px on each side.
            Styles.Add(new Style(x => x.OfType<Button>().Class("cardAction"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                    new Setter(Layoutable.WidthProperty, 32d),
                    new Setter(Layoutable.HeightProperty, 32d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                },
            });
            // The hover surface is set on the template's presenter, the same element the card
            // button style clears.
            Styles.Add(new Style(x => x.OfType<Button>().Class("cardAction").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("HoverSurfaceBrush")),
                },
            });
            // These setters apply to any Path inside an action button, so icons there get their
            // size and stroke from here.
            Styles.Add(new Style(x => x.OfType<Button>().Class("cardAction").Descendant().OfType<Path>())
            {
                Setters =
                {
                    new Setter(Shape.StrokeProperty, new DynamicResourceExtension("TertiaryTextBrush")),
                    new Setter(Shape.StrokeThicknessProperty, 1.7d),
                    new Setter(Shape.StrokeLineCapProperty, PenLineCap.Round),
                    new Setter(Shape.StrokeJoinProperty, PenLineJoin.Round),
                    new Setter(Shape.StretchProperty, Stretch.Uniform),
                    new Setter(Shape.FillProperty, Brushes.Transparent),
                    new Setter(Layoutable.WidthProperty, 16d),
                    new Setter(Layoutable.HeightProperty, 16d),
                },
            });
            Styles.Add(new Style(x => x.OfType<Button>().Class("cardAction").Class(":pointerover").Descendant().OfType<Path>())
            {
                Setters =
                {
                    new Setter(Shape.StrokeProperty, new DynamicResourceExtension("PrimaryTextBrush")),
                },
            });
            // Both this and the plain hover style match a button that carries cardDanger. This one
            // is added later in the collection, so its danger surface is what shows.
            Styles.Add(new Style(x => x.OfType<Button>().Class("cardAction").Class("cardDanger").Class(":pointerover").Template().OfType<ContentPresenter>())
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("DangerSurfaceBrush")),
                },
            });
            // The same ordering applies here, so the danger brush replaces the primary-text stroke
            // on hover.
            Styles.Add(new Style(x => x.OfType<Button>().Class("cardAction").Class("cardDanger").Class(":pointerover").Descendant().OfType<Path>())
            {
                Setters =
                {
                    new Setter(Shape.StrokeProperty, new DynamicResourceExtension("DangerBrush")),
                },
            });
            // Rename box look: a 34 px minimum height with vertically centred text, set to line up
            // inside the card.
            Styles.Add(new Style(x => x.OfType<TextBox>().Class("renameBox"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("InputBackgroundBrush")),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("AccentBorderBrush")),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
                    new Setter(Layoutable.MinHeightProperty, 34d),
                    new Setter(TemplatedControl.FontSizeProperty, 14d),
                    new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                },
            });

            // Page content stacks vertically with 14 px between sections.
            var page = new StackPanel
            {
                Margin = new Thickness(26, 20, 26, 28),
                Spacing = 14,
            };
            // With horizontal scrolling disabled, the page width is tied to the viewport, so
            // wrapping text and stretched cards fit the width instead of growing past it.
            Content = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = page,
            };

            // The star column takes the remaining width for the title, and the Auto column keeps
            // the actions at their natural size on the right.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            page.Children.Add(header);

            var titlePanel = new StackPanel { Spacing = 5 };
            Grid.SetColumn(titlePanel, 0);
            header.Children.Add(titlePanel);

            var title = new TextBlock();
            title.Classes.Add("pageTitle");
            // Indexer binding on the DataContext's L property with a bracketed key. Every label
            // and tooltip in this method uses the same pattern.
            title.Bind(TextBlock.TextProperty, new Binding("L[presets.title]"));
            titlePanel.Children.Add(title);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(actions, 1);
            header.Children.Add(actions);

            var presetCount = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
            };
            presetCount.Classes.Add("mono");
            // The foreground comes from a resource rather than a style setter, so it updates with
            // resource changes.
            presetCount.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TertiaryTextBrush"));
            presetCount.Bind(TextBlock.TextProperty, new Binding("ProfileCountLabel"));
            presetCount.Bind(ToolTip.TipProperty, new Binding("L[presets.libraryTooltip]"));
            actions.Children.Add(presetCount);

            var importButton = new Button();
            importButton.Classes.Add("primary");
            // The command receives no parameter, so it acts on the page as a whole rather than on
            // a single card.
            importButton.Bind(Button.CommandProperty, new Binding("AddProfileCommand"));
            // Add is enabled only while CanAddProfile is true, on top of whatever the command
            // itself allows.
            importButton.Bind(InputElement.IsEnabledProperty, new Binding("CanAddProfile"));
            // The tooltip also comes from the L indexer.
            importButton.Bind(ToolTip.TipProperty, new Binding("L[presets.addTooltip]"));
            actions.Children.Add(importButton);

            var importContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Icon and label sit side by side as the button's content.
            importButton.Content = importContent;

            var importIcon = new Path
            {
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform,
                Fill = Brushes.Transparent,
            };
            // The stroke uses the brush meant for content on an accent surface, to match the
            // primary button background.
            importIcon.Bind(Shape.StrokeProperty, new DynamicResourceExtension("OnAccentTextBrush"));
            importIcon.StrokeThickness = 2.2;
            importIcon.StrokeLineCap = PenLineCap.Round;
            importIcon.StrokeJoin = PenLineJoin.Round;
            // Two strokes, from (12,5) to (12,19) and from (5,12) to (19,12), draw a plus sign.
            // Uniform stretch scales its 14-unit bounds into the 14×14 box.
            importIcon.Data = Geometry.Parse("M12 5v14 M5 12h14");
            importContent.Children.Add(importIcon);

            var importLabel = new TextBlock();
            importLabel.Bind(TextBlock.TextProperty, new Binding("L[presets.add]"));
            importLabel.VerticalAlignment = VerticalAlignment.Center;
            // Label text comes from the L indexer.
            importContent.Children.Add(importLabel);

            var status = new TextBlock();
            status.Classes.Add("status");
            // The error class is added while StatusIsError is true and removed when it is false.
            // The null argument passes no anchor.
            status.BindClass("error", new Binding("StatusIsError"), null);
            // The status line takes no space while HasStatus is false.
            status.Bind(Visual.IsVisibleProperty, new Binding("HasStatus"));
            status.Bind(TextBlock.TextProperty, new Binding("StatusMessage"));
            page.Children.Add(status);

            var accessCard = new Border();
            accessCard.Classes.Add("card");
            // This card shows only while IsLoading is true.
            accessCard.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));
            page.Children.Add(accessCard);

            var accessText = new TextBlock();
            accessText.Classes.Add("muted");
            accessText.Bind(TextBlock.TextProperty, new Binding("L[presets.loading]"));
            accessText.HorizontalAlignment = HorizontalAlignment.Center;
            accessCard.Child = accessText;

            var emptyCard = new Border();
            emptyCard.Classes.Add("card");
            // The empty-state card is gated by ShowEmptyState, and the two texts inside it are
            // toggled separately by HasError and IsEmpty. So the card can show the error, the
            // empty message, both, or neither while it is visible.
            emptyCard.Bind(Visual.IsVisibleProperty, new Binding("ShowEmptyState"));
            page.Children.Add(emptyCard);

            var emptyPanel = new StackPanel { Spacing = 6 };
            emptyCard.Child = emptyPanel;

            var presetsError = new TextBlock();
            presetsError.Classes.Add("status");
            presetsError.Classes.Add("error");
            presetsError.Bind(Visual.IsVisibleProperty, new Binding("HasError"));
            presetsError.Bind(TextBlock.TextProperty, new Binding("L[presets.loadError]"));
            emptyPanel.Children.Add(presetsError);

            var emptyText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            emptyText.Classes.Add("muted");
            emptyText.Bind(Visual.IsVisibleProperty, new Binding("IsEmpty"));
            emptyText.Bind(TextBlock.TextProperty, new Binding("L[presets.empty]"));
            emptyPanel.Children.Add(emptyText);

            var presetList = new ItemsControl();
            // Cards are generated from the view model's Presets collection.
            presetList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Presets"));
            // Cards are laid out in the panel that BuildPresetsPanel returns instead of the
            // default one.
            presetList.ItemsPanel = new FuncTemplate<Panel?>(BuildPresetsPanel);
            // The template ignores both of its arguments and builds a fresh card for each item.
            // The card picks up its PresetItem through the DataContext the ItemsControl assigns,
            // and the generic argument limits the template to PresetItem items.
            presetList.ItemTemplate = new FuncDataTemplate<PresetItem>((_, _) => BuildPresetItem());
            page.Children.Add(presetList);
        }
    }
}
