/*
 * Renders LibVLC video into an Avalonia WriteableBitmap through LibVLC's callback video output.
 * Attach registers the format, lock, unlock and display callbacks on a player. VLC negotiates an
 * RGBA size, then decodes each picture into an unmanaged buffer, and the display callback copies
 * that buffer into a managed array under _frameLock. Creating the bitmap and copying each frame
 * into it are posted to the UI thread. A lock counter lets Dispose defer freeing the unmanaged
 * buffer until VLC has released it.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace NorleVex.Services;

public sealed class VlcVideoSurface : IDisposable
{
    /// <summary>
    /// VLC is asked for 8-bit RGBA, four bytes per pixel, which matches the Rgba8888 bitmap so rows
    /// can be copied byte for byte.
    /// </summary>
    private const string Chroma = "RGBA";
    private const int BytesPerPixel = 4;

    /// <summary>
    /// The callbacks are created once and held in fields so the delegates handed to native code
    /// stay reachable for the surface's lifetime.
    /// </summary>
    private readonly MediaPlayer.LibVLCVideoFormatCb _formatCallback;
    private readonly MediaPlayer.LibVLCVideoCleanupCb _cleanupCallback;
    private readonly MediaPlayer.LibVLCVideoLockCb _lockCallback;
    private readonly MediaPlayer.LibVLCVideoUnlockCb _unlockCallback;
    private readonly MediaPlayer.LibVLCVideoDisplayCb _displayCallback;
    private readonly object _frameLock = new();

    /// <summary>
    /// Unmanaged picture buffer that VLC decodes into; allocated in FormatCallback and freed on
    /// resize, in Dispose, or by the last UnlockCallback after disposal.
    /// </summary>
    private nint _nativeBuffer;
    private int _width;
    private int _height;
    private int _pitch;
    /// <summary>
    /// Number of lock callbacks not yet matched by an unlock; while it is above zero VLC may be
    /// writing the buffer, so the buffer is not freed.
    /// </summary>
    private int _lockedCount;
    /// <summary>
    /// Managed copy of the latest frame, filled by DisplayCallback and read by ApplyFrame, both
    /// under _frameLock.
    /// </summary>
    private byte[] _frameBuffer = Array.Empty<byte>();

    private WriteableBitmap? _bitmap;
    /// <summary>
    /// Set to 1 while an ApplyFrame post is pending, so a burst of frames queues at most one UI
    /// update, which then copies the newest frame.
    /// </summary>
    private int _updateQueued;
    private long _frameCount;
    private bool _firstFrameLogged;
    private bool _disposed;

    public VlcVideoSurface()
    {
        _formatCallback = FormatCallback;
        _cleanupCallback = CleanupCallback;
        _lockCallback = LockCallback;
        _unlockCallback = UnlockCallback;
        _displayCallback = DisplayCallback;
    }

    public event Action? FormatChanged;
    public event Action? FrameRendered;

    public WriteableBitmap? Bitmap => _bitmap;
    public int Width => _width;
    public int Height => _height;
    public long FrameCount => Interlocked.Read(ref _frameCount);

    public void Attach(MediaPlayer player)
    {
        ArgumentNullException.ThrowIfNull(player);

        player.SetVideoFormatCallbacks(_formatCallback, _cleanupCallback);
        player.SetVideoCallbacks(_lockCallback, _unlockCallback, _displayCallback);
    }

    /// <summary>
    /// VLC calls this with the source size; it writes the chroma, sizes both buffers and reports
    /// pitch and line count back by ref. Returning 1 accepts the format and 0 refuses it.
    /// </summary>
    private uint FormatCallback(ref nint opaque, nint chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines)
    {
        try
        {
            if (width == 0 || height == 0)
            {
                return 0;
            }

            byte[] chromaBytes = System.Text.Encoding.ASCII.GetBytes(Chroma);
            Marshal.Copy(chromaBytes, 0, chroma, chromaBytes.Length);

            int frameWidth = (int)width;
            int frameHeight = (int)height;
            // Rows are packed with no padding: a 1920x1080 frame gives a pitch of 7680 and buffers
            // of 7680 * 1080 = 8,294,400 bytes.
            int framePitch = frameWidth * BytesPerPixel;

            lock (_frameLock)
            {
                if (_disposed)
                {
                    return 0;
                }

                // Buffers are reallocated only when none exists yet or the size changed, so
                // renegotiating at the same size reuses them.
                if (_nativeBuffer == nint.Zero || _width != frameWidth || _height != frameHeight)
                {
                    if (_nativeBuffer != nint.Zero)
                    {
                        Marshal.FreeHGlobal(_nativeBuffer);
                        _nativeBuffer = nint.Zero;
                    }

                    _width = frameWidth;
                    _height = frameHeight;
                    _pitch = framePitch;
                    _frameBuffer = new byte[_pitch * _height];
                    _nativeBuffer = Marshal.AllocHGlobal(_pitch * _height);
                }
            }

            pitches = (uint)framePitch;
            lines = height;

            AppLogger.Info($"[Video] Format negotiated: {frameWidth}x{frameHeight}, pitch {framePitch}");
            // The bitmap is created asynchronously, so frames can arrive before it exists;
            // ApplyFrame skips those frames until it does.
            CreateBitmapOnUiThread(frameWidth, frameHeight);
            return 1;
        }
        catch (Exception ex)
        {
            AppLogger.Error("VLC_VIDEO_FORMAT_FAILED", "Failed to configure the video frame buffer.", ex);
            return 0;
        }
    }

    private void CleanupCallback(ref nint opaque)
    {
        // The frame buffer is reused across format changes and released in Dispose.
    }

    private void CreateBitmapOnUiThread(int width, int height)
    {
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                if (_disposed)
                {
                    return;
                }

                var nextBitmap = new WriteableBitmap(
                    new PixelSize(width, height),
                    new Avalonia.Vector(96, 96),
                    PixelFormat.Rgba8888,
                    AlphaFormat.Unpremul);

                // The field is switched to the new bitmap before the old one is disposed, so code
                // reading Bitmap on the UI thread never gets a disposed one.
                var previousBitmap = _bitmap;
                _bitmap = nextBitmap;
                previousBitmap?.Dispose();
                FormatChanged?.Invoke();
            }
            catch (Exception ex)
            {
                AppLogger.Error("VLC_VIDEO_BITMAP_FAILED", "Failed to create the video bitmap.", ex);
            }
        }, DispatcherPriority.Render);
    }

    /// <summary>
    /// Hands VLC the single unmanaged buffer as plane 0 for the next picture; when the surface is
    /// disposed or no buffer is allocated, zero is returned and no plane is written.
    /// </summary>
    private nint LockCallback(nint opaque, nint planes)
    {
        nint buffer;

        lock (_frameLock)
        {
            if (_disposed || _nativeBuffer == nint.Zero)
            {
                return nint.Zero;
            }

            _lockedCount++;
            buffer = _nativeBuffer;
        }

        if (planes != nint.Zero)
        {
            Marshal.WriteIntPtr(planes, buffer);
        }

        return buffer;
    }

    private void UnlockCallback(nint opaque, nint picture, nint planes)
    {
        nint bufferToFree = nint.Zero;

        lock (_frameLock)
        {
            if (_lockedCount > 0)
            {
                _lockedCount--;
            }

            // If Dispose ran while a picture was locked, the last unlock frees the buffer that
            // Dispose had to leave alone.
            if (_disposed && _lockedCount == 0 && _nativeBuffer != nint.Zero)
            {
                bufferToFree = _nativeBuffer;
                _nativeBuffer = nint.Zero;
            }
        }

        if (bufferToFree != nint.Zero)
        {
            Marshal.FreeHGlobal(bufferToFree);
        }
    }

    private void DisplayCallback(nint opaque, nint picture)
    {
        int width;
        int height;
        int sampleAlpha;

        lock (_frameLock)
        {
            if (_disposed || _nativeBuffer == nint.Zero || _frameBuffer.Length == 0)
            {
                return;
            }

            Marshal.Copy(_nativeBuffer, _frameBuffer, 0, _frameBuffer.Length);

            // Some decoders leave the alpha byte empty; when the first pixel's alpha
            // is zero, the whole frame is made opaque.
            if (_frameBuffer.Length > 3 && _frameBuffer[3] == 0)
            {
                Span<byte> frame = _frameBuffer.AsSpan(0, _pitch * _height);
                for (int i = 3; i < frame.Length; i += BytesPerPixel)
                {
                    frame[i] = 255;
                }
            }

            width = _width;
            height = _height;
            sampleAlpha = _frameBuffer.Length > 3 ? _frameBuffer[3] : -1;
        }

        Interlocked.Increment(ref _frameCount);
        if (!_firstFrameLogged)
        {
            _firstFrameLogged = true;
            AppLogger.Info($"[Video] First frame received ({width}x{height}), alpha={sampleAlpha}.");
        }

        // Exchange returns the old flag, so only the caller that flips it from 0 to 1 posts
        // ApplyFrame; later frames only refresh _frameBuffer until that post runs.
        if (Interlocked.Exchange(ref _updateQueued, 1) == 0)
        {
            Dispatcher.UIThread.Post(ApplyFrame, DispatcherPriority.Render);
        }
    }

    /// <summary>
    /// Runs on the UI thread and copies the latest managed frame row by row into the bitmap, then
    /// raises FrameRendered.
    /// </summary>
    private void ApplyFrame()
    {
        // Cleared first so a frame displayed during this copy queues a fresh update instead of
        // being dropped.
        Interlocked.Exchange(ref _updateQueued, 0);

        try
        {
            var bitmap = _bitmap;
            if (bitmap is null || _disposed)
            {
                return;
            }

            lock (_frameLock)
            {
                if (_disposed || _nativeBuffer == nint.Zero)
                {
                    return;
                }

                using ILockedFramebuffer target = bitmap.Lock();
                // The bitmap's stride can be wider than the frame pitch, so each row copies only
                // the smaller of the two. A frame taller than a bitmap made for an earlier size
                // copies only the rows the bitmap holds.
                int rowBytes = Math.Min(_pitch, target.RowBytes);
                int rows = Math.Min(_height, target.Size.Height);

                // Example: with a pitch of 7680 and RowBytes of 7936, each row copies 7680 bytes
                // from y * 7680 in the frame to y * 7936 in the bitmap.
                for (int y = 0; y < rows; y++)
                {
                    Marshal.Copy(
                        _frameBuffer,
                        y * _pitch,
                        target.Address + (y * target.RowBytes),
                        rowBytes);
                }
            }

            FrameRendered?.Invoke();
        }
        catch (Exception ex)
        {
            AppLogger.Error("VLC_VIDEO_RENDER_FAILED", "Failed to update the video frame.", ex);
        }
    }

    /// <summary>
    /// Marks the surface disposed so each callback and pending post returns early; the unmanaged
    /// buffer is freed here only if VLC holds no lock, otherwise by the last UnlockCallback.
    /// </summary>
    public void Dispose()
    {
        nint bufferToFree = nint.Zero;

        lock (_frameLock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (_lockedCount == 0 && _nativeBuffer != nint.Zero)
            {
                bufferToFree = _nativeBuffer;
                _nativeBuffer = nint.Zero;
            }

            _frameBuffer = Array.Empty<byte>();
        }

        if (bufferToFree != nint.Zero)
        {
            Marshal.FreeHGlobal(bufferToFree);
        }

        _bitmap?.Dispose();
        _bitmap = null;
    }
}
