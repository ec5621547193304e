using Avalonia.Media.Imaging;
using Avalonia.Platform;
using NorleVex.Models;

namespace NorleVex.Services;

public static class StylePreviewAssets
{
    /// <summary>
    /// The bundled preview bitmap of the style, or null when it is missing or cannot be decoded.
    /// </summary>
    public static Bitmap? TryLoad(StyleOption style)
    {
        try
        {
            using var stream = AssetLoader.Open(style.PreviewUri);
            return new Bitmap(stream);
        }
        catch
        {
            return null;
        }
    }
}
