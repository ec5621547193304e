/*
 * Builds, in code, the controls for Avalonia item lists: panel templates that lay items out (two
 * per row, or in horizontal rows) and data templates that create a fresh control tree for each
 * item. The trees take all their data from bindings on the item's DataContext: a card reads
 * IsSelected, Preview, Title and Description, and a level bar reads the item itself. The brushes
 * are static and shared by every control that is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace NorleVex.Views
{
    public partial class NorleVexWindowContent : UserControl
    {
        /// <summary>
        /// Created once and reused by every card and bar, so building many items allocates no new
        /// brushes.
        /// </summary>
        private static readonly IBrush CardPreviewBackground = new ImmutableSolidColorBrush(0xFF2A2A2Au);
        private static readonly IBrush CardDescriptionForeground = new ImmutableSolidColorBrush(0xFFC8C8C8u);
        private static readonly IBrush LevelBarBackground = new ImmutableSolidColorBrush(0xFFE74C3Cu);

        // Two cards per row.
        private static readonly FuncTemplate<Panel?> TwoColumnItemsPanel =
            new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 2 });

        // Selectable card: thumbnail and title, with a larger preview and description in its tooltip.
        private static readonly FuncDataTemplate<object> PreviewCardTemplate =
            new FuncDataTemplate<object>((_, _) => BuildPreviewCard());

        /// <summary>
        /// Bars sit side by side with a 2-pixel gap and are centred vertically, so bars of
        /// different heights line up on their middles.
        /// </summary>
        private static readonly FuncTemplate<Panel?> LevelBarsItemsPanel =
            new FuncTemplate<Panel?>(() => new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            });

        // Thin bar whose height is the bound item itself.
        private static readonly FuncDataTemplate<object> LevelBarTemplate =
            new FuncDataTemplate<object>((_, _) => BuildLevelBar());

        private static readonly FuncTemplate<Panel?> HorizontalItemsPanel =
            new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal });

        /// <summary>
        /// The template ignores the item and namescope it is given, so each call returns a new,
        /// unconnected tree whose values arrive only through the bindings below once the list sets
        /// its DataContext.
        /// </summary>
        private static Control BuildPreviewCard()
        {
            var card = new ToggleButton
            {
                Width = 140,
                Height = 156,
                Margin = new Thickness(5),
                Padding = new Thickness(4),
                CornerRadius = new CornerRadius(8)
            };
            // TwoWay makes clicking the card write IsSelected back to the item, and the item's
            // IsSelected also sets whether the card shows as checked.
            card.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
            ToolTip.SetPlacement(card, PlacementMode.TopEdgeAlignedLeft);
            // The negative offset lifts the tooltip 8 pixels further up, clear of the card's top
            // edge.
            ToolTip.SetVerticalOffset(card, -8);
            ToolTip.SetShowDelay(card, 500);

            // With hit testing off, the pointer passes through the tooltip's content.
            var tipPanel = new StackPanel
            {
                Spacing = 6,
                MaxWidth = 340,
                IsHitTestVisible = false
            };

            var tipImage = new Image
            {
                Width = 320,
                Height = 320,
                Stretch = Stretch.Uniform
            };
            tipImage.Bind(Image.SourceProperty, new Binding("Preview"));

            var tipImageFrame = new Border
            {
                CornerRadius = new CornerRadius(6),
                ClipToBounds = true,
                Background = CardPreviewBackground,
                Child = tipImage
            };
            // Hides the frame when Preview is null, so the tooltip shows only the title and
            // description and no empty dark square.
            tipImageFrame.Bind(Visual.IsVisibleProperty, new Binding("Preview") { Converter = ObjectConverters.IsNotNull });
            tipPanel.Children.Add(tipImageFrame);

            var tipTitle = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold
            };
            tipTitle.Bind(TextBlock.TextProperty, new Binding("Title"));
            tipPanel.Children.Add(tipTitle);

            var tipDescription = new TextBlock
            {
                FontSize = 11,
                MaxWidth = 320,
                Foreground = CardDescriptionForeground,
                TextWrapping = TextWrapping.Wrap
            };
            tipDescription.Bind(TextBlock.TextProperty, new Binding("Description"));
            tipPanel.Children.Add(tipDescription);

            ToolTip.SetTip(card, tipPanel);

            var content = new StackPanel { Spacing = 5 };

            // UniformToFill crops the image to fill the 130×130 square, and the border's
            // ClipToBounds trims the overflow. The tooltip uses Uniform instead, so there the
            // whole image shows.
            var thumbnail = new Image { Stretch = Stretch.UniformToFill };
            thumbnail.Bind(Image.SourceProperty, new Binding("Preview"));

            content.Children.Add(new Border
            {
                Width = 130,
                Height = 130,
                CornerRadius = new CornerRadius(6),
                ClipToBounds = true,
                Background = CardPreviewBackground,
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = thumbnail
            });

            // MaxHeight of 22 cuts long wrapped titles off at the card. The full title still
            // appears in the tooltip.
            var title = new TextBlock
            {
                FontSize = 10,
                MaxHeight = 22,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            content.Children.Add(title);

            card.Content = content;
            return card;
        }

        /// <summary>
        /// A width of 3 with a corner radius of 1.5 gives the bar fully rounded ends.
        /// </summary>
        private static Control BuildLevelBar()
        {
            var bar = new Border
            {
                Width = 3,
                CornerRadius = new CornerRadius(1.5),
                Background = LevelBarBackground,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The "." path binds Height to the item itself, so items must convert to double. For
            // example, an item of 12 gives a bar 12 pixels tall.
            bar.Bind(Layoutable.HeightProperty, new Binding("."));
            return bar;
        }
    }
}
