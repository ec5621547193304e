/*
 * Supplies two Avalonia data templates for ImageItem values, both nested in the window content
 * class. ContainerTemplate returns a bare horizontal panel, while EditThumbnailTemplate builds a
 * bordered thumbnail that overlays an image, a video badge and delete and download buttons. Every
 * binding resolves against the item that is the built control's DataContext. Pointer presses and
 * button clicks are routed back to handlers on the owning NorleVexWindowContent, and icon shapes
 * are looked up through that owner's resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using NorleVex.Controls;
using NorleVex.Models;

namespace NorleVex.Views;
public partial class NorleVexWindowContent : UserControl
{
    /// <summary>
    /// Builds the same empty horizontal panel for any item. It matches the same type as
    /// EditThumbnailTemplate, so which one applies depends on where each is used.
    /// </summary>
    public class ContainerTemplate : IDataTemplate
    {
        /// <summary>
        /// The data argument is ignored, and each call returns a new panel with 2 units between its
        /// children.
        /// </summary>
        public Control? Build(object? data)
        {
            return new StackPanel() {Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 2};
        }

        public bool Match(object? data)
        {
            return data is ImageItem;
        }
    }
    /// <summary>
    /// Keeps a reference to the owning view so that every built thumbnail can attach to that view's
    /// event handlers and resolve icon geometries from its resources.
    /// </summary>
    public class EditThumbnailTemplate : IDataTemplate
    {
        private readonly NorleVexWindowContent owner;

        public EditThumbnailTemplate(NorleVexWindowContent owner)
        {
            this.owner = owner;
        }

        public Control? Build(object? data)
        {
            // Non-ImageItem data produces no control; the item itself is not read afterwards,
            // because all values come through bindings on the DataContext.
            if (data is not ImageItem item) return null;
            
            var thumb = new Border()
            {
                Margin = new Thickness(1),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(1),
                ClipToBounds = false
            };
            // These style classes let styles defined elsewhere target thumbnails in general and
            // edit thumbnails in particular.
            thumb.Classes.Add("thumb");
            thumb.Classes.Add("editthumb");

            // BindClass adds the "selected" class while IsSelected is true and removes it when it
            // turns false, so selection styling follows the item.
            thumb.BindClass("selected", new Binding(nameof(ImageItem.IsSelected)), null);
            // Binds Tag to the whole ImageItem so the shared PointerPressed handler can tell
            // from the sender which edit was pressed.
            thumb.Bind(Control.TagProperty, new Binding());
            // Each Build attaches the owner's handler to a new Border, so every thumbnail reports
            // presses to the same method.
            thumb.PointerPressed += owner.EditThumbnail_PointerPressed;

            // A Grid with no row or column definitions puts every child in one cell, so the image,
            // badge and buttons overlap, and only their alignments separate them: badge
            // bottom-right, delete top-right, download top-left.
            var thumbnailGrid = new Grid();

            thumb.Child = thumbnailGrid;

            {
                // The fixed 72 by 54 box with Uniform stretch scales the picture to fit while
                // keeping its aspect ratio.
                var image = new AsyncThumbnailImage()
                {
                    Width = 72,
                    Height = 54,
                    Stretch = Avalonia.Media.Stretch.Uniform,
                };
                // The image path follows the item's ThumbnailPath.
                image.Bind(AsyncThumbnailImage.PathProperty, new Binding(nameof(ImageItem.ThumbnailPath)));
                thumbnailGrid.Children.Add(image);

                var mediaicon = new PathIcon()
                {
                    Width = 12,
                    Height = 12,
                    Margin = new Thickness(0,0,4,2),
                    Foreground = new ImmutableSolidColorBrush(Color.FromRgb(0xF1, 0xC4, 0x0F)),
                    HorizontalAlignment=Avalonia.Layout.HorizontalAlignment.Right,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom,
                };
                // Shows the badge only for items whose IsVideo is true.
                mediaicon.Bind(Visual.IsVisibleProperty, new Binding(nameof(ImageItem.IsVideo)));
                // If the resource is missing or is not a Geometry, the as cast yields null and the
                // badge draws no shape.
                mediaicon.Data = owner.FindResource("MovieIconData") as Geometry;
                thumbnailGrid.Children.Add(mediaicon);

                var deletebutton = new Button()
                {
                    Classes = { "thumbaction", "small" },
                    Background = new ImmutableSolidColorBrush(Color.FromRgb(0xE7, 0x4C, 0x3C)),
                    Foreground = new ImmutableSolidColorBrush(Colors.White),
                    FontSize = 12,
                    FontWeight = FontWeight.Bold,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                    HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Margin = new Thickness(0),
                    Padding = new Thickness(0),

                    BorderThickness = new Thickness(1),
                    BorderBrush = new ImmutableSolidColorBrush(Color.FromRgb(0xC0, 0x39, 0x2B)),
                    CornerRadius = new CornerRadius(4),

                    Content = new PathIcon()
                    {
                        Data = owner.FindResource("DeleteIconData") as Geometry,
                        Width = 12,
                        Height = 12,
                    },
                };
                // Binding CommandParameter with an empty path hands the whole ImageItem to the
                // button, so the shared click handler can tell which edit to delete.
                deletebutton.Click += owner.DeleteImageItemButton_Click;
                deletebutton.Bind(Button.CommandParameterProperty, new Binding());
                thumbnailGrid.Children.Add(deletebutton);
                // The tooltip appears at the pointer, 8 units right and 48 up, after a 500 ms
                // delay.
                ToolTip.SetTip(deletebutton, "Delete this edit");
                ToolTip.SetPlacement(deletebutton, PlacementMode.Pointer);
                ToolTip.SetHorizontalOffset(deletebutton, 8);
                ToolTip.SetVerticalOffset(deletebutton, -48);
                ToolTip.SetShowDelay(deletebutton, 500);

                // Built like the delete button apart from its colours, its icon and its top-left
                // alignment.
                var downloadbutton = new Button()
                {
                    Classes = { "thumbaction", "small" },
                    Background = new ImmutableSolidColorBrush(Color.FromRgb(0x34, 0x49, 0x5E)),
                    Foreground = new ImmutableSolidColorBrush(Colors.White),
                    FontSize = 12,
                    FontWeight = FontWeight.Bold,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                    HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Margin = new Thickness(0),
                    Padding = new Thickness(0),

                    BorderThickness = new Thickness(1),
                    BorderBrush = new ImmutableSolidColorBrush(Color.FromRgb(0x2C, 0x3E, 0x50)),
                    CornerRadius = new CornerRadius(4),

                    Content = new PathIcon()
                    {
                        Data = owner.FindResource("DownloadIconData") as Geometry,
                        Width = 12,
                        Height = 12,
                    },
                };
                // As with delete, the bound CommandParameter carries the ImageItem to the owner's
                // download handler.
                downloadbutton.Click += owner.DownloadImageItemButton_Click;
                downloadbutton.Bind(Button.CommandParameterProperty, new Binding());
                thumbnailGrid.Children.Add(downloadbutton);
                ToolTip.SetTip(downloadbutton, "Download this edit");
                ToolTip.SetPlacement(downloadbutton, PlacementMode.Pointer);
                ToolTip.SetHorizontalOffset(downloadbutton, 8);
                ToolTip.SetVerticalOffset(downloadbutton, -48);
                ToolTip.SetShowDelay(downloadbutton, 500);
            }
            // The Border is the root control returned for the item.
            return thumb;
        }

        /// <summary>
        /// Accepts every ImageItem, so wherever this template is in use it builds a thumbnail for
        /// each such item.
        /// </summary>
        public bool Match(object? data)
        {
            return data is ImageItem;
        }
    }
}
