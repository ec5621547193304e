/*
 * Drives video playback in this window through a LibVLC player: starting media, reflecting player
 * state in the control bar, seeking, volume, speed, looping, full screen, an overlay that hides
 * when idle, and teardown. Playback always goes through PlayVideo, which resets per-file state,
 * and most handlers then call UpdateVideoControls to rebuild the control bar from the player. The
 * timeline slider uses shared flags: _isTimelineUpdating marks writes made by code,
 * _isTimelineDragging marks a user drag, and _pendingSeekSeconds (-1 when empty) holds a seek
 * deferred during a drag. DisposeVlc sets _isClosed and clears the player, after which these
 * methods return early. The image picker handler at the end stages a chosen file into the view
 * model.
 */
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using NorleVex.Converters;
using NorleVex.Models;
using NorleVex.Services;
using NorleVex.ViewModels;
using FluentIcons.Avalonia;
using NorleVex.Controls;
using AppPlatform = NorleVex.Services.AppPlatform;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LibVLCSharp.Shared;
using GTranslate;
using NAudio.Wave;
using Microsoft.Extensions.Configuration;
using AppLogger = NorleVex.Services.AppLogger;

namespace NorleVex.Views;

public partial class NorleVexWindowContent : UserControl
{
    /// <summary>
    /// Initializes VLC first, then plays the item only if it is still the current video item.
    /// </summary>
    private async Task StartVideoPlaybackAsync(ImageItem item)
    {
        if (!await EnsureVlcInitializedAsync())
            return;

        // The await above can let the user select another item, so a call that is no longer
        // current stops here and does not start the wrong file.
        if (!ReferenceEquals(_currentVideoItem, item))
            return;

        UpdateVideoImageSource();
        PlayVideo(item);
    }

    /// <summary>
    /// Resets all per-file playback state, replaces whatever was playing, then pushes the stored
    /// audio and rate settings and refreshes the controls and overlay.
    /// </summary>
    private void PlayVideo(ImageItem item, TimeSpan? startPosition = null, bool pauseAfterSeek = false)
    {
        if (_vlcPlayer is null || _libVlc is null)
            return;

        _isVideoPaused = false;
        // -1 is the "no deferred seek" marker that FlushPendingTimelineSeek tests for with < 0.
        _pendingSeekSeconds = -1;
        _isTimelineDragging = false;
        // Zero means "length unknown", so UpdateVideoControls will not reuse the previous file's
        // duration.
        _lastVideoDuration = TimeSpan.Zero;
        // Stored rather than applied here; ApplyPendingStartPosition consumes it and
        // InvalidateVideoImage the pause flag.
        _pendingStartPosition = startPosition;
        _pauseAfterPendingSeek = pauseAfterSeek;

        // A failing Stop is ignored so that the new media is still attempted.
        try { _vlcPlayer.Stop(); } catch { }

        try
        {
            // The Media object is disposed when this try block ends, after Play has returned.
            using var media = new Media(_libVlc, item.Path, FromType.FromPath);
            bool ok = _vlcPlayer.Play(media);
            // The file size is only used in the log line and is 0 when no file exists at the path.
            long size = File.Exists(item.Path) ? new FileInfo(item.Path).Length : 0;
            AppLogger.Info($"[Video] Play requested: started={ok}, size={size} bytes, path='{item.Path}'");
            if (!ok)
                AppLogger.Error("VLC_PLAY_FAILED", $"LibVLC refused to start playback of '{item.Path}'.");
        }
        catch (Exception ex)
        {
            AppLogger.Error("VLC_PLAY_FAILED", $"Failed to start video playback of '{item.Path}'.", ex);
        }

        // Runs after Play, so the newly started media gets the current volume, mute and rate, even
        // when Play failed or threw.
        ApplyVideoAudioSettings();
        ApplyPlaybackRate();
        UpdateVideoControls();
        ShowVideoOverlayAndRestartIdleTimer();

        // Diagnóstico: revela si vout genera el superficie de video o si es audio-only
        LogPlaybackDiagnostics();
    }

    /// <summary>
    /// Fire-and-forget: waits 3 seconds, then logs the state of whichever player and surface exist
    /// at that moment, which may belong to a later file. It skips logging if either has been
    /// cleared, and the catch keeps failures from escaping an async void method.
    /// </summary>
    private async void LogPlaybackDiagnostics()
    {
        try
        {
            await Task.Delay(3000);
            var player = _vlcPlayer;
            var surface = _videoSurface;
            if (player is null || surface is null) return;
            AppLogger.Info($"[Video] State={player.State}, vout={player.VoutCount}, frames={surface.FrameCount}, size={surface.Width}x{surface.Height}");
        }
        catch { }
    }

    /// <summary>
    /// Rebuilds every control-bar element from the live player. It does nothing after close or when
    /// there is no current item.
    /// </summary>
    private void UpdateVideoControls()
    {
        var player = _vlcPlayer;
        if (_isClosed || player is null || _currentVideoItem is null)
            return;

        // Derived from IsPlaying, so stopped or ended playback also counts as paused and shows the
        // play icon.
        _isVideoPaused = !player.IsPlaying;

        var playIcon = this.FindControl<Viewbox>("VideoPlayIcon");
        if (playIcon is not null)
            playIcon.IsVisible = _isVideoPaused;

        var pauseIcon = this.FindControl<Viewbox>("VideoPauseIcon");
        if (pauseIcon is not null)
            pauseIcon.IsVisible = !_isVideoPaused;

        // A zero volume shows the muted icon even when the mute flag is off.
        bool muted = _isMuted || _videoVolume <= 0;
        var volumeOnIcon = this.FindControl<Viewbox>("VideoVolumeOnIcon");
        if (volumeOnIcon is not null)
            volumeOnIcon.IsVisible = !muted;

        var volumeOffIcon = this.FindControl<Viewbox>("VideoVolumeOffIcon");
        if (volumeOffIcon is not null)
            volumeOffIcon.IsVisible = muted;

        var loopButton = this.FindControl<Button>("VideoLoopButton");
        if (loopButton is not null)
            loopButton.Opacity = _isLooping ? 1 : 0.45;

        bool fullScreen = _isVideoFullScreen;
        var fullScreenIcon = this.FindControl<FluentIcons.Avalonia.SymbolIcon>("VideoFullScreenIcon");
        if (fullScreenIcon is not null)
            fullScreenIcon.IsVisible = !fullScreen;

        var exitFullScreenIcon = this.FindControl<FluentIcons.Avalonia.SymbolIcon>("VideoExitFullScreenIcon");
        if (exitFullScreenIcon is not null)
            exitFullScreenIcon.IsVisible = fullScreen;

        var speedButton = this.FindControl<Button>("VideoSpeedButton");
        // Format "0.##" drops trailing zeros: 1.0 shows "1x", 1.25 shows "1.25x", 0.5 shows
        // "0.5x".
        if (speedButton is not null)
            speedButton.Content = $"{_playbackRate:0.##}x";

        // Negative player values are clamped to zero before being converted from milliseconds.
        var currentTime = TimeSpan.FromMilliseconds(Math.Max(0, player.Time));
        var duration = TimeSpan.FromMilliseconds(Math.Max(0, player.Length));
        // Keeps the last positive length. If the player later reports 0 (for example 90000 ms
        // earlier, then 0 after ending), the duration text still shows 00:01:30.
        if (duration > TimeSpan.Zero)
            _lastVideoDuration = duration;
        else if (_lastVideoDuration > TimeSpan.Zero)
            duration = _lastVideoDuration;

        // Once playback has ended, the full duration is shown, so the position reads as the end
        // rather than the last reported Time.
        var displayedTime = player.State == VLCState.Ended && duration > TimeSpan.Zero
            ? duration
            : currentTime;

        var positionText = this.FindControl<TextBlock>("VideoPositionText");
        if (positionText is not null)
            positionText.Text = FormatVideoTime(displayedTime);

        var durationText = this.FindControl<TextBlock>("VideoDurationText");
        if (durationText is not null)
            durationText.Text = FormatVideoTime(duration);

        var timelineSlider = this.FindControl<Slider>("VideoTimelineSlider");
        if (timelineSlider is not null)
        {
            // At least 1 keeps the slider range non-empty while the duration is unknown.
            double max = Math.Max(1, duration.TotalSeconds);
            // Marks these writes as coming from code, so VideoTimelineSlider_ValueChanged ignores
            // them and does not seek the player back to where it already is.
            _isTimelineUpdating = true;
            timelineSlider.Maximum = max;
            // During a drag the user owns the slider value, so only Maximum is updated.
            if (!_isTimelineDragging)
                timelineSlider.Value = Math.Clamp(displayedTime.TotalSeconds, 0, max);
            _isTimelineUpdating = false;
        }

        // This method only ever shows the overlay; hiding is left to HideVideoOverlayOnIdle, which
        // skips paused video.
        if (_isVideoPaused)
            SetVideoOverlayVisible(true);
    }

    /// <summary>
    /// Formats as hours:minutes:seconds, with negative values shown as 00:00:00.
    /// </summary>
    private static string FormatVideoTime(TimeSpan value)
    {
        if (value < TimeSpan.Zero)
            value = TimeSpan.Zero;

        return value.ToString(@"hh\:mm\:ss");
    }

    /// <summary>
    /// Pauses or resumes. A finished or stopped video is restarted from the beginning instead of
    /// being unpaused.
    /// </summary>
    private void ToggleVideoPlayPause()
    {
        var player = _vlcPlayer;
        if (player is null)
            return;

        if (_isVideoPaused)
        {
            // "Near end" means within the last second. For example, with Length 60000 and Time
            // 59200 a paused player restarts rather than resuming.
            bool nearEnd = player.Length > 0 && player.Time >= player.Length - 1000;
            if ((player.State == VLCState.Stopped || player.State == VLCState.Ended ||
                 (player.State == VLCState.Paused && nearEnd)) &&
                _currentVideoItem is not null)
            {
                PlayVideo(_currentVideoItem);
                return;
            }

            // Resuming refreshes the idle timestamp, so the overlay hides again after the delay.
            player.SetPause(false);
            ShowVideoOverlayAndRestartIdleTimer();
        }
        else
        {
            // Pausing pins the overlay, because HideVideoOverlayOnIdle does nothing while the
            // player is not playing.
            player.SetPause(true);
            SetVideoOverlayVisible(true);
            _lastVideoOverlayInteractionUtc = DateTime.UtcNow;
        }

        UpdateVideoControls();
    }

    private void VideoPlayPauseButton_Click(object? sender, RoutedEventArgs e)
    {
        ToggleVideoPlayPause();
    }

    /// <summary>
    /// Stops playback and marks it paused. The play icon is swapped only when the button's content
    /// is a PathIcon.
    /// </summary>
    private void VideoStopButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_vlcPlayer is null)
            return;

        _vlcPlayer.Stop();
        _isVideoPaused = true;

        if (this.FindControl<Button>("VideoPlayPauseButton")?.Content is PathIcon icon)
            icon.Data = (Geometry)this.FindResource("PlayIconData")!;
    }

    private void CentralVideoArea_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_vlcPlayer is null || _currentVideoItem is null)
            return;

        // Ignorar clicks sobre la toolbar flotante (HUD). Si no, cada click sobre
        // los botones burbujea hasta aquí y alterna play/pause en paralelo con
        // el click real del botón (o lo cancela dependiendo del timing).
        var hud = this.FindControl<Border>("QuickHud");
        if (hud is not null && e.Source is Avalonia.Visual sourceVisual)
        {
            // The click came from the HUD itself or from something inside it.
            if (sourceVisual == hud || sourceVisual.GetVisualAncestors().Contains(hud))
                return;
        }

        // Only a left-button press toggles playback; other buttons fall through unhandled.
        var point = e.GetCurrentPoint(sender as Avalonia.Visual);
        if (!point.Properties.IsLeftButtonPressed)
            return;

        ShowVideoOverlayAndRestartIdleTimer();
        ToggleVideoPlayPause();
        // Marked handled so the toggling click does not keep routing to ancestors.
        e.Handled = true;
    }

    private void CentralVideoArea_PointerMoved(object? sender, PointerEventArgs e)
    {
        ShowVideoOverlayAndRestartIdleTimer();
    }

    private void CentralVideoArea_PointerEntered(object? sender, PointerEventArgs e)
    {
        ShowVideoOverlayAndRestartIdleTimer();
    }

    /// <summary>
    /// Restarts the idle countdown from the moment the pointer leaves. It also clears the HUD flag,
    /// so HideVideoOverlayOnIdle is no longer blocked by it.
    /// </summary>
    private void CentralVideoArea_PointerExited(object? sender, PointerEventArgs e)
    {
        _isPointerOverQuickHud = false;
        _lastVideoOverlayInteractionUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// While this flag is set, the overlay never hides on idle.
    /// </summary>
    private void QuickHud_PointerEntered(object? sender, PointerEventArgs e)
    {
        _isPointerOverQuickHud = true;
        ShowVideoOverlayAndRestartIdleTimer();
    }

    private void QuickHud_PointerExited(object? sender, PointerEventArgs e)
    {
        _isPointerOverQuickHud = false;
        _lastVideoOverlayInteractionUtc = DateTime.UtcNow;
    }

    private void VideoSeekBackButton_Click(object? sender, RoutedEventArgs e)
    {
        // Steps back by one second; SeekVideoBy clamps the result at the start.
        SeekVideoBy(-1);
        ShowVideoOverlayAndRestartIdleTimer();
    }

    private void VideoSeekForwardButton_Click(object? sender, RoutedEventArgs e)
    {
        SeekVideoBy(1);
        ShowVideoOverlayAndRestartIdleTimer();
    }

    /// <summary>
    /// Moves the position by a signed number of seconds, clamped to [0, Length] in milliseconds.
    /// For example, Time 500 with -1 second gives -500, which clamps to 0. While Length is unknown
    /// (0 or less), the upper bound is 0, so the target is always 0.
    /// </summary>
    private void SeekVideoBy(double seconds)
    {
        var player = _vlcPlayer;
        if (player is null)
            return;

        long length = Math.Max(0, player.Length);
        long target = Math.Clamp(player.Time + (long)Math.Round(seconds * 1000), 0, length);

        // A failing seek is ignored, and the controls are still refreshed from whatever position
        // the player reports.
        try { player.Time = target; } catch { }

        UpdateVideoControls();
    }

    /// <summary>
    /// Toggles mute. Unmuting at zero volume restores 60 and moves the volume slider to match, so
    /// the user does not unmute into silence.
    /// </summary>
    private void VideoMuteButton_Click(object? sender, RoutedEventArgs e)
    {
        _isMuted = !_isMuted;
        if (!_isMuted && _videoVolume <= 0)
        {
            _videoVolume = 60;
            var slider = this.FindControl<Slider>("VideoVolumeSlider");
            if (slider is not null)
                slider.Value = _videoVolume;
        }

        ApplyVideoAudioSettings();
        UpdateVideoControls();
        ShowVideoOverlayAndRestartIdleTimer();
    }

    /// <summary>
    /// Stores the rounded slider value. Any positive volume clears mute, while dragging to 0 leaves
    /// the mute flag unchanged and the icon shows muted because of the zero volume.
    /// </summary>
    private void VideoVolumeSlider_ValueChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (sender is not Slider slider)
            return;

        _videoVolume = (int)Math.Round(slider.Value);
        if (_videoVolume > 0)
            _isMuted = false;

        ApplyVideoAudioSettings();
        UpdateVideoControls();
    }

    /// <summary>
    /// Cycles to the next entry in PlaybackRateOptions, wrapping from the last back to the first.
    /// </summary>
    private void VideoSpeedButton_Click(object? sender, RoutedEventArgs e)
    {
        int currentIndex = 0;
        for (int i = 0; i < PlaybackRateOptions.Length; i++)
        {
            // The 0.001 tolerance absorbs floating-point drift. If no entry matches, the index
            // stays 0 and the next rate is the second option.
            if (Math.Abs(PlaybackRateOptions[i] - _playbackRate) < 0.001)
            {
                currentIndex = i;
                break;
            }
        }

        _playbackRate = PlaybackRateOptions[(currentIndex + 1) % PlaybackRateOptions.Length];
        ApplyPlaybackRate();
        UpdateVideoControls();
        ShowVideoOverlayAndRestartIdleTimer();
    }

    /// <summary>
    /// Flips the loop flag; in this code only the button opacity reflects it.
    /// </summary>
    private void VideoLoopButton_Click(object? sender, RoutedEventArgs e)
    {
        _isLooping = !_isLooping;
        UpdateVideoControls();
        ShowVideoOverlayAndRestartIdleTimer();
    }

    private void VideoFullScreenButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_isVideoFullScreen)
            ExitVideoFullScreen();
        else
            EnterVideoFullScreen();

        UpdateVideoControls();
        ShowVideoOverlayAndRestartIdleTimer();
    }

    /// <summary>
    /// Expands the video host over the whole window. Calling it twice does nothing the second time.
    /// </summary>
    private void EnterVideoFullScreen()
    {
        if (_isVideoFullScreen)
            return;

        _isVideoFullScreen = true;
        var window = HostWindow;

        if (window is not null)
            _windowStateBeforeVideoFullScreen = window.WindowState == WindowState.FullScreen ? WindowState.Normal : window.WindowState;

        var rootGrid = this.FindControl<Grid>("RootGrid");
        if (rootGrid is not null)
            rootGrid.Margin = new Thickness(0);

        var rightPanel = this.FindControl<Border>("RightPanel");
        if (rightPanel is not null)
            rightPanel.IsVisible = false;

        var thumbnailsList = this.FindControl<ListBox>("ThumbnailsList");
        if (thumbnailsList is not null)
            thumbnailsList.IsVisible = false;

        var apiButton = this.FindControl<Button>("ApiKeyButton");
        if (apiButton is not null)
            apiButton.IsVisible = false;

        var videoHost = this.FindControl<Border>("VideoPlayerHost");
        if (videoHost is not null)
        {
            // Spanning two rows and two columns lets the host cover the area that the hidden
            // panels occupied.
            Grid.SetRowSpan(videoHost, 2);
            Grid.SetColumnSpan(videoHost, 2);
            videoHost.Margin = new Thickness(0);
        }

        if (window is not null)
            window.WindowState = WindowState.FullScreen;
    }

    /// <summary>
    /// Reverses EnterVideoFullScreen: restores the margins, panels and the host's single cell, then
    /// puts the window back into its saved state.
    /// </summary>
    private void ExitVideoFullScreen()
    {
        if (!_isVideoFullScreen)
            return;

        _isVideoFullScreen = false;

        var rootGrid = this.FindControl<Grid>("RootGrid");
        if (rootGrid is not null)
            rootGrid.Margin = new Thickness(20);

        var rightPanel = this.FindControl<Border>("RightPanel");
        if (rightPanel is not null)
            rightPanel.IsVisible = true;

        var thumbnailsList = this.FindControl<ListBox>("ThumbnailsList");
        if (thumbnailsList is not null)
            thumbnailsList.IsVisible = true;

        // API button visibility is recomputed rather than forced on, since Enter hid it
        // unconditionally.
        UpdateApiKeyButtonVisibility();

        var videoHost = this.FindControl<Border>("VideoPlayerHost");
        if (videoHost is not null)
        {
            Grid.SetRowSpan(videoHost, 1);
            Grid.SetColumnSpan(videoHost, 1);
            videoHost.Margin = new Thickness(0);
        }

        var window = HostWindow;
        if (window is not null)
            window.WindowState = _windowStateBeforeVideoFullScreen == WindowState.FullScreen ? WindowState.Normal : _windowStateBeforeVideoFullScreen;
    }

    /// <summary>
    /// Escape only acts while in video full screen; otherwise the event is left unhandled for other
    /// handlers.
    /// </summary>
    private void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && _isVideoFullScreen)
        {
            ExitVideoFullScreen();
            UpdateVideoControls();
            ShowVideoOverlayAndRestartIdleTimer();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Copies the stored volume and mute flag to the player; any exceptions from the player are
    /// ignored.
    /// </summary>
    private void ApplyVideoAudioSettings()
    {
        var player = _vlcPlayer;
        if (player is null)
            return;

        try
        {
            player.Volume = _videoVolume;
            player.Mute = _isMuted;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Sends the stored rate to the player as a float; any exception is ignored.
    /// </summary>
    private void ApplyPlaybackRate()
    {
        var player = _vlcPlayer;
        if (player is null)
            return;

        try
        {
            player.SetRate((float)_playbackRate);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Aplica el seek pendiente si lo hubiera.
    /// </summary>
    private void ApplyPendingStartPosition()
    {
        var player = _vlcPlayer;
        if (player is null || _pendingStartPosition is null)
            return;

        var position = _pendingStartPosition.Value;
        _pendingStartPosition = null;

        try { player.Time = (long)Math.Round(position.TotalMilliseconds); }
        catch { }

        // A pause asked for with the seek is left to InvalidateVideoImage: paused here, before the
        // seek has drawn a frame, LibVLC keeps showing the frame from before it.
        UpdateVideoControls();
    }

    /// <summary>
    /// Refreshing the timestamp is what restarts the idle countdown checked in
    /// HideVideoOverlayOnIdle.
    /// </summary>
    private void ShowVideoOverlayAndRestartIdleTimer()
    {
        _lastVideoOverlayInteractionUtc = DateTime.UtcNow;
        SetVideoOverlayVisible(true);
    }

    /// <summary>
    /// Shows or hides the overlay chrome. Calls that do not change anything return at once, and the
    /// flag is updated even if the overlay control is not found.
    /// </summary>
    private void SetVideoOverlayVisible(bool visible)
    {
        if (_isVideoOverlayVisible == visible)
            return;

        _isVideoOverlayVisible = visible;
        var overlay = this.FindControl<Grid>("VideoOverlayChrome");
        if (overlay is null)
            return;

        // Besides becoming transparent, the hidden overlay stops taking hit tests, so it cannot
        // catch clicks meant for the video area.
        overlay.Opacity = visible ? 1 : 0;
        overlay.IsHitTestVisible = visible;
    }

    /// <summary>
    /// Hides the overlay only when it is visible, the pointer is not on the HUD, no timeline drag
    /// is running, the player is playing, and at least VideoOverlayHideDelay has passed since the
    /// last interaction. Until all of these hold, each call leaves the overlay shown.
    /// </summary>
    private void HideVideoOverlayOnIdle()
    {
        if (!_isVideoOverlayVisible || _isPointerOverQuickHud || _isTimelineDragging)
            return;

        var player = _vlcPlayer;
        if (player is null || !player.IsPlaying)
            return;

        if (DateTime.UtcNow - _lastVideoOverlayInteractionUtc < VideoOverlayHideDelay)
            return;

        SetVideoOverlayVisible(false);
    }

    private void HookVideoTimelineHandlers()
    {
        var slider = this.FindControl<Slider>("VideoTimelineSlider");
        if (slider is null)
            return;

        // handledEventsToo lets these handlers run even when the slider's own parts mark the event
        // handled. With Tunnel and Bubble both set, one press can reach a handler twice; repeats
        // only set the same flag and position again.
        slider.AddHandler(InputElement.PointerPressedEvent, VideoTimelineSlider_PointerPressed, Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
        slider.AddHandler(InputElement.PointerReleasedEvent, VideoTimelineSlider_PointerReleased, Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
        slider.AddHandler(InputElement.PointerCaptureLostEvent, VideoTimelineSlider_PointerCaptureLost, Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>
    /// Makes a press jump straight to the clicked spot and starts a drag.
    /// </summary>
    private void VideoTimelineSlider_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Slider slider)
            return;

        var point = e.GetCurrentPoint(slider);
        if (!point.Properties.IsLeftButtonPressed)
            return;

        _isTimelineDragging = true;
        ShowVideoOverlayAndRestartIdleTimer();

        double width = slider.Bounds.Width;
        if (width > 0)
        {
            const double thumbSize = 11;
            double usableWidth = Math.Max(1, width - thumbSize);
            // The thumb is taken as 11 px wide. For example, width 211 gives usable 200; a click
            // at X 105.5 becomes 100 and ratio 0.5, so with Maximum 120 the target is 60 s.
            double clampedX = Math.Clamp(e.GetPosition(slider).X - (thumbSize / 2), 0, usableWidth);
            double ratio = clampedX / usableWidth;
            double targetValue = slider.Minimum + ratio * (slider.Maximum - slider.Minimum);

            // Setting Value raises ValueChanged, which records a deferred seek because dragging is
            // already set; the direct seek below moves the player at once.
            slider.Value = targetValue;

            var player = _vlcPlayer;
            if (player is not null)
            {
                try { player.Time = (long)Math.Round(targetValue * 1000); }
                catch { }
            }
        }
    }

    private void VideoTimelineSlider_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        EndVideoTimelineDrag(e.Pointer);
    }

    private void VideoTimelineSlider_PointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        EndVideoTimelineDrag(null);
    }

    /// <summary>
    /// Ends a drag from either a release or a lost capture, for which no pointer is passed.
    /// </summary>
    private void EndVideoTimelineDrag(IPointer? pointer)
    {
        bool wasDragging = _isTimelineDragging;
        // Cleared first, so FlushPendingTimelineSeek also stops the timer and UpdateVideoControls
        // can move the slider again.
        _isTimelineDragging = false;

        if (wasDragging)
        {
            FlushPendingTimelineSeek();

            var player = _vlcPlayer;
            var slider = this.FindControl<Slider>("VideoTimelineSlider");
            if (player is not null && slider is not null)
            {
                // A final seek to the slider's resting value, so the player ends exactly where the
                // thumb was left.
                try { player.Time = (long)Math.Round(slider.Value * 1000); }
                catch { }
            }

            _videoTimelineSeekTimer?.Stop();
        }

        try
        {
            // Capture is released after both a release and a capture loss; any failure here is
            // ignored.
            pointer?.Capture(null);
        }
        catch
        {
        }

        ShowVideoOverlayAndRestartIdleTimer();
    }

    /// <summary>
    /// Seeks the player from user changes to the slider. Changes made by UpdateVideoControls are
    /// skipped through _isTimelineUpdating.
    /// </summary>
    private void VideoTimelineSlider_ValueChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (_isTimelineUpdating || sender is not Slider slider)
            return;

        var player = _vlcPlayer;
        if (player is null || _currentVideoItem is null)
            return;

        if (_isTimelineDragging)
        {
            // During a drag, only the latest value is stored, and the seek timer is started only
            // if it exists and is not already running.
            _pendingSeekSeconds = slider.Value;
            if (_videoTimelineSeekTimer is { IsEnabled: false })
                _videoTimelineSeekTimer.Start();
        }
        else
        {
            // Changes outside a drag seek at once, in milliseconds.
            try { player.Time = (long)Math.Round(slider.Value * 1000); }
            catch { }
        }

        ShowVideoOverlayAndRestartIdleTimer();
    }

    /// <summary>
    /// Applies the deferred drag seek, if there is one. The value is cleared before seeking, so
    /// each value is used once.
    /// </summary>
    private void FlushPendingTimelineSeek()
    {
        var player = _vlcPlayer;
        if (player is null)
        {
            // With no player the deferred value is dropped, not kept for later.
            _pendingSeekSeconds = -1;
            return;
        }

        if (_pendingSeekSeconds < 0)
            return;

        double seconds = _pendingSeekSeconds;
        _pendingSeekSeconds = -1;

        try { player.Time = (long)Math.Round(seconds * 1000); }
        catch { }

        // The timer keeps running while a drag continues, so later values still get flushed.
        if (!_isTimelineDragging)
            _videoTimelineSeekTimer?.Stop();
    }

    /// <summary>
    /// Tears down playback. _isClosed is set first, so later UpdateVideoControls calls return
    /// early.
    /// </summary>
    private void DisposeVlc()
    {
        _isClosed = true;
        _videoPositionTimer?.Stop();
        _videoOverlayIdleTimer?.Stop();
        _videoTimelineSeekTimer?.Stop();

        try
        {
            _vlcPlayer?.Stop();
        }
        catch
        {
        }

        _vlcPlayer?.Dispose();
        _vlcPlayer = null;
        // Both references are cleared, so PlayVideo and the handlers return at their null checks.
        _libVlc = null;

        // The image source is cleared before the surface is disposed.
        var videoImage = this.FindControl<Image>("CentralVideoImage");
        if (videoImage is not null)
            videoImage.Source = null;

        _videoSurface?.Dispose();
        _videoSurface = null;
    }

    /// <summary>
    /// Lets the user pick one image file and stages it for the current project.
    /// </summary>
    private async void SelectImageButton_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null) return;

        var storage = topLevel.StorageProvider;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select an image",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Image files") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif" } } }
        });

        // A cancelled picker returns an empty list, so nothing happens.
        if (files.Count > 0)
        {
            var file = files[0];
            if (file is not null)
            {
                if (DataContext is NorleVexWindowViewModel vm)
                {
                    // Staged under a new GUID string each time, so choosing the same file twice
                    // gives two separate staged copies.
                    var stored = await AppPlatform.Services.FileStore.StageInputImageFromPickerAsync(
                        file, vm.ProjectIdForStaging, Guid.NewGuid().ToString());

                    // An empty or null result leaves the current selection as it was.
                    if (!string.IsNullOrEmpty(stored))
                        vm.UpdateSelectedInputImage(stored);
                }
            }
        }
    }


}
