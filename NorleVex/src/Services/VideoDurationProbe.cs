using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LibVLCSharp.Shared;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace NorleVex.Services;

/// <summary>
/// Reads a video's length through the shared LibVLC instance, one file at a time.
/// </summary>
public static class VideoDurationProbe
{
    // Parsing is done ad hoc (not through a MediaPlayer), one probe at a time.
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Reads a video's duration (in whole seconds) without a player instance.
    /// Returns null when the file is unreadable or VLC cannot identify a length.
    /// </summary>
    public static async Task<int?> GetDurationSecondsAsync(string videoPath, int timeoutMs = 5000)
    {
        if (string.IsNullOrEmpty(videoPath) || !File.Exists(videoPath))
        {
            return null;
        }

        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // ProbeCore blocks on Parse, so it runs on a pool thread instead of the caller's.
            return await Task.Run(() => ProbeCore(videoPath, timeoutMs)).ConfigureAwait(false);
        }
        finally
        {
            Gate.Release();
        }
    }

    private static int? ProbeCore(string videoPath, int timeoutMs)
    {
        Media? media = null;
        try
        {
            media = new Media(VlcInitializer.SharedLibVlc, videoPath, FromType.FromPath);
            media.Parse(MediaParseOptions.ParseLocal, timeoutMs).GetAwaiter().GetResult();
            // Duration is in milliseconds. It rounds up and never goes below 1, so 1500 ms gives 2
            // and 200 ms gives 1. Zero or a negative value means no length, which gives null.
            return media.Duration > 0
                ? Math.Max(1, (int)Math.Ceiling(media.Duration / 1000.0))
                : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            media?.Dispose();
        }
    }
}
