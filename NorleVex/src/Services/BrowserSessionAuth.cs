/*
 * Holds the per-session API key for embedded web mode. Locking applies only when embedding is
 * requested and the trimmed key is non-empty.
 */
namespace NorleVex.Services;

public static class BrowserSessionAuth
{
    public static string ApiKey { get; private set; } = string.Empty;
    public static bool IsEmbedded { get; private set; }
    public static bool IsLocked => IsEmbedded;

    public static void Initialize(string? apiKey, bool isEmbedded)
    {
        ApiKey = apiKey?.Trim() ?? string.Empty;
        IsEmbedded = isEmbedded && ApiKey.Length > 0;
    }

    public static void Clear()
    {
        ApiKey = string.Empty;
        IsEmbedded = false;
    }
}
