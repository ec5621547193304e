/*
 * Checks that a mouse drag over an image drawn with a scale-and-translate render transform adds
 * exactly one mask, stored in fractions of the image rather than in window pixels. Each case puts
 * an Image holding a 200x100 bitmap under an EditMaskOverlay in the same Grid cell. It then drives
 * press, moves and release through the headless window, and reads the RegionCreated count and the
 * single stored mask.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using NorleVex.Controls;
using NorleVex.Models;
using Xunit;

namespace NorleVex.Tests.Masks;

public class EditMaskOverlayTests
{
    // A 200x100 picture in a 400x400 window shows at x 0..400, y 100..300 before the transform,
    // which scales about the centre (200, 200) and then translates. Each drag covers the image
    // fractions x 0.25..0.5, y 0.25..0.75.
    [AvaloniaTheory]
    [InlineData(EditMaskTool.Rectangle, 1.0, 0.0, 0.0, "100,150 150,200 200,250", "rectangle")]
    [InlineData(EditMaskTool.Ellipse, 2.0, 40.0, -20.0, "40,80 240,280", "ellipse")]
    [InlineData(EditMaskTool.Pen, 2.0, 40.0, -20.0, "40,80 240,180 140,280 100,200", "freehand")]
    public void Drag_AddsOneMaskInImageFractions(EditMaskTool tool, double scale, double dx, double dy, string path, string shapeName)
    {
        var image = new Image
        {
            Source = new WriteableBitmap(new PixelSize(200, 100), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul),
            Stretch = Stretch.Uniform,
            RenderTransform = new TransformGroup
            {
                Children = { new ScaleTransform(scale, scale), new TranslateTransform(dx, dy) }
            }
        };
        var masks = new ObservableCollection<EditMask>();
        var overlay = new EditMaskOverlay { Image = image, Masks = masks, Tool = tool };
        int created = 0;
        overlay.RegionCreated += (_, _) => created++;
        var window = new Window { Width = 400, Height = 400, Content = new Grid { Children = { image, overlay } } };
        window.Show();

        // The pen points span x 40..240 and y 80..280, the same box as the ellipse drag, so the
        // freehand mask is expected to be the bounding box of its path.
        var points = path.Split(' ').Select(Point.Parse).ToArray();
        // The pointer first moves to the start point so that the press lands where the drag
        // begins.
        window.MouseMove(points[0]);
        window.MouseDown(points[0], MouseButton.Left);
        foreach (var point in points.Skip(1))
            window.MouseMove(point, RawInputModifiers.LeftMouseButton);
        // Release happens at the last point, and a created count of 1 shows that moves alone add
        // no region.
        window.MouseUp(points[^1], MouseButton.Left);

        Assert.Equal(1, created);
        var mask = Assert.Single(masks);
        Assert.Equal(shapeName, mask.ShapeName);
        Assert.Equal(0.25, mask.X, 3);
        Assert.Equal(0.25, mask.Y, 3);
        Assert.Equal(0.25, mask.Width, 3);
        Assert.Equal(0.5, mask.Height, 3);
    }
}
