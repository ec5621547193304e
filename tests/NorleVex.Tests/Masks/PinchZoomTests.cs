/*
 * Checks PinchZoom's two helpers. The scale is the start scale times the pinch ratio clamped to
 * the range, so 2 x 4 = 8 is capped at 5. The new translation keeps the image point under the
 * pinch midpoint in place.
 */
using NorleVex.Controls;
using Xunit;

namespace NorleVex.Tests.Masks;

public class PinchZoomTests
{
    [Theory]
    [InlineData(1.0, 1.5, 1.5)]
    [InlineData(2.0, 4.0, 5.0)]
    [InlineData(1.0, 0.1, 0.5)]
    public void ComputeScale_IsTheClampedProduct(double start, double ratio, double expected) =>
        Assert.Equal(expected, PinchZoom.ComputeScale(start, ratio, 0.5, 5.0), 9);

    // The image point under the midpoint before the step is under it after the step too.
    [Theory]
    [InlineData(0.0, 1.0, 2.0, 100.0)]
    [InlineData(30.0, 1.5, 1.2, -80.0)]
    [InlineData(-50.0, 3.0, 0.5, 10.0)]
    public void ComputeFixedTranslation_KeepsThePointUnderTheFingers(double translate, double scale, double factor, double midpoint)
    {
        // Inverts screen = image * scale + translate to find the image point under the midpoint.
        double imagePoint = (midpoint - translate) / scale;
        double newTranslate = PinchZoom.ComputeFixedTranslation(translate, factor, midpoint);
        Assert.Equal(midpoint, imagePoint * scale * factor + newTranslate, 9);
    }
}
