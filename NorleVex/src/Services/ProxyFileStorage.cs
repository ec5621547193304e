/*
 * Holds the app config and derives the API base address from the configured queue URL.
 */
using NorleVex.Models;

namespace NorleVex.Services;

public class ProxyFileStorage : IFileStorage
{
    private const string QueueSuffix = "/app/queuePrompt";
    private readonly AppConfig _config;

    public ProxyFileStorage(AppConfig config)
    {
        _config = config;
    }

    /// <summary>
    /// The API's base URL: RemoteNorleVex.QueuePromptUrl without "/app/queuePrompt", the inverse of
    /// BrowserConfigFactory.Create.
    /// </summary>
    public static string ResolveApiBase(AppConfig config)
    {
        var url = config.RemoteNorleVex.QueuePromptUrl ?? string.Empty;
        // The match ignores case, so ".../App/QueuePrompt" is cut too; a slash after the suffix
        // stops the match, so "a/app/queuePrompt/" becomes "a/app/queuePrompt".
        if (url.EndsWith(QueueSuffix, StringComparison.OrdinalIgnoreCase))
            url = url[..^QueueSuffix.Length];
        return url.TrimEnd('/');
    }
}
