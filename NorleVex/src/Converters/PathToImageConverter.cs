using System;
using System.Globalization;
using System.IO;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace NorleVex.Converters;

public class PathToImageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is string path && !string.IsNullOrWhiteSpace(path))
        {
            var extension = Path.GetExtension(path).ToLowerInvariant();
            // The extension is lowercased first, so ".MP4" matches as well; video files never get
            // a bitmap here.
            if (extension is ".mp4" or ".webm" or ".avi" or ".mov" or ".mkv" or ".wmv")
            {
                return null;
            }

            // Example: a parameter of 200 or "200" decodes to a 200-pixel-wide bitmap, while
            // anything unparsable gives 0, which means full-size decoding.
            var decodeWidth = ParseDecodeWidth(parameter);

            try
            {
                if (path.StartsWith("avares://"))
                {
                    using var assetStream = AssetLoader.Open(new Uri(path));
                    return decodeWidth > 0
                        ? Bitmap.DecodeToWidth(assetStream, decodeWidth, BitmapInterpolationMode.HighQuality)
                        : new Bitmap(assetStream);
                }
                if (File.Exists(path))
                {
                    if (decodeWidth > 0)
                    {
                        using var fileStream = File.OpenRead(path);
                        return Bitmap.DecodeToWidth(fileStream, decodeWidth, BitmapInterpolationMode.HighQuality);
                    }

                    return new Bitmap(path);
                }
                // Reached only when the string is neither an asset nor an existing file; a
                // relative path fails TryCreate and falls through to null.
                if (Uri.TryCreate(path, UriKind.Absolute, out var uri))
                {
                    return new Bitmap(uri.AbsoluteUri);
                }
            }
            catch (Exception)
            {
                // ignore and return null
            }
        }
        return null;
    }

    /// <summary>
    /// Accepts an int or an invariant-culture integer string; a negative value passes through but,
    /// like zero, skips DecodeToWidth.
    /// </summary>
    private static int ParseDecodeWidth(object? parameter)
    {
        return parameter switch
        {
            int width => width,
            string str when int.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out var width) => width,
            _ => 0
        };
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
