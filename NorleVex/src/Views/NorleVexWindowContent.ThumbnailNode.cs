/*
 * Builds in code the visual tree for one thumbnail entry: a framed image with a video badge and
 * delete and download buttons, an expand toggle, and a row of child entries. Every binding
 * resolves against the DataContext the returned control inherits. The border and buttons carry the
 * item itself, through Tag or CommandParameter, to the RootThumbnail_PointerPressed,
 * DeleteImageItemButton_Click and DownloadImageItemButton_Click handlers. A single IsExpanded flag
 * drives the toggle state, both glyphs and the child row, so they change together. Child entries
 * are produced by an EditThumbnailTemplate built with this control.
 */
using System; using System.Threading.Tasks;
using Avalonia; using Avalonia.Controls; using Avalonia.Interactivity; using Avalonia.Threading;
using Avalonia.Input; using Avalonia.Collections; using System.Linq;
using NorleVex.Models; using NorleVex.Services; using NorleVex.ViewModels;
using Microsoft.Extensions.Configuration;
using System.Diagnostics; using System.Collections.Generic; using System.Threading;
using Avalonia.Media; using Avalonia.Layout; using Avalonia.Styling;
using Avalonia.VisualTree; using Avalonia.Animation; using CommunityToolkit.Mvvm.Input;
using System.Reflection.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media.Immutable;
using NorleVex.Controls;

namespace NorleVex.Views;

public partial class NorleVexWindowContent : UserControl
{
    /// <summary>
    /// Builds one entry in code. Every binding is relative to the DataContext, so it must expose
    /// ThumbnailPath, IsVideo, HasChildren, IsExpanded, EditCountText and Children.
    /// </summary>
    private Control BuildThumbnailNode()
    {
        // Children are added in order: thumbnail, then toggle, then child row. They therefore read
        // left to right, and Bottom alignment keeps them on a common baseline.
        var root = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Bottom
        };

        // Framed thumbnail
        var thumbBorder = new Border
        {
            Margin = new Thickness(1),
            BorderBrush = new ImmutableSolidColorBrush(0xFF3C3C3C),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(2),
            Background = new ImmutableSolidColorBrush(0xFF2D2D30),
            ClipToBounds = false
        };
        // The "thumb" class lets style selectors target this border.
        thumbBorder.Classes.Add("thumb");
        // A Binding with no path binds to the DataContext itself, so Tag holds the whole item and
        // a handler given this border as sender can reach it.
        thumbBorder.Bind(Control.TagProperty, new Binding());
        // Direct plus Bubble catches presses on the border and presses bubbling up from the image
        // or badge. Because handledEventsToo stays false, presses a child marks handled do not
        // arrive here.
        thumbBorder.AddHandler(InputElement.PointerPressedEvent, RootThumbnail_PointerPressed,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        root.Children.Add(thumbBorder);

        // With no rows or columns, every child shares one cell and overlaps. Add order sets the
        // stacking: the image is at the bottom and the buttons sit on top.
        var thumbGrid = new Grid();
        thumbBorder.Child = thumbGrid;

        // The box is fixed at 100 by 75, and Uniform fits the image inside it while keeping its
        // aspect ratio.
        var image = new AsyncThumbnailImage
        {
            Width = 100,
            Height = 75,
            Stretch = Stretch.Uniform
        };
        image.Bind(AsyncThumbnailImage.PathProperty, new Binding("ThumbnailPath"));
        thumbGrid.Children.Add(image);

        // The as cast leaves Data null when the resource is not a Geometry, and the icon then
        // draws nothing.
        var movieIcon = new PathIcon
        {
            Data = this.FindResource("MovieIconData") as Geometry,
            Width = 16,
            Height = 16,
            Margin = new Thickness(0, 0, 6, 4),
            Foreground = new ImmutableSolidColorBrush(0xFFF1C40F),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        // The badge shows only while the item reports IsVideo as true.
        movieIcon.Bind(Visual.IsVisibleProperty, new Binding("IsVideo"));
        thumbGrid.Children.Add(movieIcon);

        // Delete button
        var deleteButton = new Button
        {
            Background = new ImmutableSolidColorBrush(0xFFE74C3C),
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0),
            Padding = new Thickness(0),
            BorderThickness = new Thickness(1),
            BorderBrush = new ImmutableSolidColorBrush(0xFFC0392B),
            CornerRadius = new CornerRadius(6)
        };
        deleteButton.Classes.Add("thumbaction");
        // No Command is assigned to this button. Click goes to the handler, and the bound
        // CommandParameter only carries the item so the sender button exposes it.
        deleteButton.AddHandler(Button.ClickEvent, DeleteImageItemButton_Click,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        deleteButton.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(deleteButton, "Delete this image");
        deleteButton.Content = new PathIcon
        {
            Data = this.FindResource("DeleteIconData") as Geometry,
            Width = 12,
            Height = 12
        };
        // Added after the image, so it draws above it in the top-right corner. The download button
        // takes the top-left corner.
        thumbGrid.Children.Add(deleteButton);

        // Download button
        var downloadButton = new Button
        {
            Background = new ImmutableSolidColorBrush(0xFF34495E),
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0),
            Padding = new Thickness(0),
            BorderThickness = new Thickness(1),
            BorderBrush = new ImmutableSolidColorBrush(0xFF2C3E50),
            CornerRadius = new CornerRadius(6)
        };
        downloadButton.Classes.Add("thumbaction");
        downloadButton.AddHandler(Button.ClickEvent, DownloadImageItemButton_Click,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Like the delete button, CommandParameter holds the bound item for the click handler
        // rather than for a command.
        downloadButton.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(downloadButton, "Download this image");
        downloadButton.Content = new PathIcon
        {
            Data = this.FindResource("DownloadIconData") as Geometry,
            Width = 12,
            Height = 12
        };
        thumbGrid.Children.Add(downloadButton);

        // Expand/collapse toggle
        var expandToggle = new ToggleButton
        {
            Width = 22,
            Height = 54,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = new ImmutableSolidColorBrush(0xFF3A3A3D),
            BorderBrush = new ImmutableSolidColorBrush(0xFF4A4A4D),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF)
        };
        // Items without children hide the toggle, and the hidden toggle leaves no gap in the
        // StackPanel.
        expandToggle.Bind(Visual.IsVisibleProperty, new Binding("HasChildren"));
        // TwoWay makes a click write IsExpanded back to the item, and a model-side change flips
        // the toggle to match.
        expandToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay });
        expandToggle.Bind(ToolTip.TipProperty, new Binding("EditCountText"));
        // The tooltip follows the pointer, shifted 8 right and 48 up, after a 500 ms delay, and
        // shows the item's EditCountText.
        ToolTip.SetPlacement(expandToggle, PlacementMode.Pointer);
        ToolTip.SetHorizontalOffset(expandToggle, 8);
        ToolTip.SetVerticalOffset(expandToggle, -48);
        ToolTip.SetShowDelay(expandToggle, 500);

        var togglePanel = new Panel();
        expandToggle.Content = togglePanel;

        // Both glyphs overlap in a Panel. Since one binds to "!IsExpanded" and the other to
        // IsExpanded, exactly one is visible at a time.
        var expandGlyph = new TextBlock { Text = "›", FontSize = 18 };
        expandGlyph.Bind(Visual.IsVisibleProperty, new Binding("!IsExpanded"));
        togglePanel.Children.Add(expandGlyph);

        var collapseGlyph = new TextBlock { Text = "‹", FontSize = 18 };
        collapseGlyph.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
        togglePanel.Children.Add(collapseGlyph);

        root.Children.Add(expandToggle);

        // Child thumbnails
        var childScroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The child row is visible only while the entry is expanded, in step with the toggle and
        // glyphs.
        childScroller.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));

        // Each child is built by EditThumbnailTemplate, not by this method.
        var childItems = new ItemsControl
        {
            ItemsPanel = HorizontalItemsPanel,
            ItemTemplate = new EditThumbnailTemplate(this)
        };
        // HorizontalItemsPanel lays the Children collection out in a single row beside the toggle.
        childItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("Children"));
        childScroller.Content = childItems;

        root.Children.Add(childScroller);

        // The caller must supply the DataContext, and no binding resolves until it does.
        return root;
    }
}
