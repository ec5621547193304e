/*
 * Holds the process-wide platform services set at startup. Also builds a config whose endpoints
 * for both remote services hang off one API base.
 */
using NorleVex.Models;

namespace NorleVex.Services;

public static class AppPlatform
{
    private static IPlatformServices? _services;

    /// <summary>
    /// Reading Services before Initialize throws, and a later Initialize replaces the earlier set.
    /// </summary>
    public static IPlatformServices Services =>
        _services ?? throw new InvalidOperationException(
            "Platform services are not initialized. Call AppPlatform.Initialize(...) at application startup.");

    public static bool IsInitialized => _services != null;

    public static void Initialize(IPlatformServices services)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
    }
}

public static class BrowserConfigFactory
{
    public static AppConfig Create(string? apiBase)
    {
        var config = new AppConfig();

        if (!string.IsNullOrWhiteSpace(apiBase))
        {
            // Trailing slashes are trimmed first, so "X/" and "X" both yield "X/app/queuePrompt".
            // The {workflow_id} token is kept as literal text, and a blank base leaves AppConfig's
            // defaults.
            var app = apiBase.TrimEnd('/') + "/app";
            config.RemoteNorleVex.QueuePromptUrl = app + "/queuePrompt";
            config.RemoteNorleVex.StatusUrlTemplate = app + "/status/{workflow_id}";
            config.RouterAiNorleVex.QueuePromptUrl = app + "/queuePromptRouterAi";
            config.RouterAiNorleVex.EditQueuePromptUrl = app + "/queueEditPromptRouterAi";
            config.RouterAiNorleVex.StatusUrlTemplate = app + "/status/{workflow_id}";
            config.RouterAiNorleVex.TranscribeUrl = app + "/transcribePrompt";
        }

        return config;
    }
}
