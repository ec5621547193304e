/*
 * Turns a true boolean into a solid brush parsed from a fixed hex color for border bindings;
 * false, null or any non-boolean gives null, and binding back is unsupported.
 */
using System;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace NorleVex.Converters;

public class BoolToBorderBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is bool b && b)
        {
            return new SolidColorBrush(Color.Parse("#ff5555"));
        }
        return null;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
