namespace NorleVex.Controls;

public static class PinchZoom
{
    public static double ComputeScale(double startScale, double ratio, double min, double max) =>
        Math.Clamp(startScale * ratio, min, max);

    // The point at midpoint (relative to the transform origin) stays under the fingers when the
    // scale is multiplied by factor.
    public static double ComputeFixedTranslation(double translate, double factor, double midpoint) =>
        midpoint - (midpoint - translate) * factor;
}
