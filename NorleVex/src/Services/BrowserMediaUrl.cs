using NorleVex.Models;

namespace NorleVex.Services;

public static class BrowserMediaUrl
{
    // Image URLs (and video URLs when requested) are routed through the API's
    // image proxy; any other URL is returned unchanged.
    public static string Proxy(string url, bool includeVideo, AppConfig config)
    {
        if (string.IsNullOrEmpty(url))
            return url;

        // The query is stripped first so "a.png?sig=1" still counts as an image.
        var fileName = GetFileNameWithoutQuery(url);
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        var isImage = ext is ".png" or ".jpg" or ".jpeg" or ".webp" or ".bmp" or ".gif";
        var isVideo = ext is ".mp4" or ".m4v" or ".webm" or ".mov" or ".ogv";

        if (!isImage && !(includeVideo && isVideo))
            return url;

        var apiBase = ProxyFileStorage.ResolveApiBase(config);
        // A URL ending in "/" has an empty file name, so "media" is used instead.
        var safeName = string.IsNullOrEmpty(fileName) ? "media" : fileName;
        // Both parts are escaped so slashes and ?, & or = in the original URL stay inside the
        // single url parameter.
        return $"{apiBase}/image/{Uri.EscapeDataString(safeName)}?url={Uri.EscapeDataString(url)}";
    }

    // Last path segment of the URI, without its query string.
    internal static string GetFileNameWithoutQuery(string uri)
    {
        var path = uri;
        var q = path.IndexOf('?');
        if (q >= 0)
            path = path[..q];
        var slash = path.LastIndexOf('/');
        if (slash >= 0)
            path = path[(slash + 1)..];
        return path;
    }
}
