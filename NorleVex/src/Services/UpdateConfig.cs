using System;

namespace NorleVex.Services;

/// <summary>
/// Update settings for the NetSparkle feed.
/// </summary>
public static class UpdateConfig
{
    /// <summary>
    /// Static files host. appcast.xml lives here, alongside every per-version
    /// setup EXE referenced by the feed.
    /// </summary>
    public const string AssetsBaseUrl = "https://downloads.example/files/";

    /// <summary>
    /// Full URL of the signed appcast.  NetSparkle fetches this on both
    /// automatic and manual checks.
    /// </summary>
    public const string AppCastUrl = AssetsBaseUrl + "appcast.xml";

    /// <summary>
    /// Ed25519 public key (base64) that verifies the appcast signature.
    /// </summary>
    public const string Ed25519PublicKey = "IRpeosFBhCqo08Q843JBSf9wAf2ihxD5eA4N9FiZPfM=";

    /// <summary>Background check cadence (NetSparkle's own interval).</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);

    /// <summary>Delay before the first scheduled auto-check after launch.</summary>
    public static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(30);
}
