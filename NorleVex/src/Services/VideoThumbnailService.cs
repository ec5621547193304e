using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LibVLCSharp.Shared;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace NorleVex.Services;

public static class VideoThumbnailService
{
    // One extraction at a time: concurrent snapshot players would each spin up
    // their own decoder and compete for resources.
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Extracts the first frame of a video and saves it as a PNG at the given
    /// path. Returns true when the file was written successfully.
    /// </summary>
    public static async Task<bool> ExtractFirstFrameAsync(
        string videoPath,
        string thumbnailPath,
        int width = 320,
        int timeoutMs = 5000)
    {
        if (string.IsNullOrEmpty(videoPath) || !File.Exists(videoPath))
        {
            return false;
        }

        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return await Task.Run(() => ExtractCore(videoPath, thumbnailPath, width, timeoutMs)).ConfigureAwait(false);
        }
        finally
        {
            Gate.Release();
        }
    }

    private static bool ExtractCore(string videoPath, string thumbnailPath, int width, int timeoutMs)
    {
        MediaPlayer? player = null;
        Media? media = null;
        try
        {
            media = new Media(VlcInitializer.SharedLibVlc, videoPath, FromType.FromPath);
            media.AddOption(":no-audio");
            player = new MediaPlayer(media);

            // Start playing and wait for the first TimeChanged — the clock starts
            // once the muted decoder has delivered its first real frame, which
            // means LibVLC will have a valid video picture to snapshot.
            var firstFrameTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<MediaPlayerTimeChangedEventArgs>? handler = null;
            // TimeChanged fires many times, so TrySetResult keeps only the first one.
            handler = (_, e) => { if (e.Time >= 0) { firstFrameTcs.TrySetResult(true); } };
            player.TimeChanged += handler;
            player.Play();

            Task timeout = Task.Delay(timeoutMs);
            // Blocking here is fine because ExtractCore runs inside Task.Run. The timeout starts
            // after Play, so creating the media does not count against it.
            Task winner = Task.WhenAny(firstFrameTcs.Task, timeout).GetAwaiter().GetResult();

            bool snapped = false;
            if (ReferenceEquals(winner, firstFrameTcs.Task))
            {
                try
                {
                    // A height of 0 keeps the aspect ratio at the given width.
                    snapped = player.TakeSnapshot(0, thumbnailPath, (uint)width, 0);
                }
                catch
                {
                    snapped = false;
                }
            }

            player.Stop();
            player.TimeChanged -= handler;
            // A true result from TakeSnapshot is not enough on its own. The PNG must also be on
            // disk.
            return snapped && File.Exists(thumbnailPath);
        }
        catch
        {
            return false;
        }
        finally
        {
            player?.Dispose();
            media?.Dispose();
        }
    }
}
