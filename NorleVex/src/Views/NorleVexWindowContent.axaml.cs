/*
 * Connects a NorleVexWindowViewModel to the window's controls. It shows or hides the thumbnail
 * strip and the compact-layout settings panel, runs press-and-hold voice input, and hosts LibVLC
 * video playback for the central preview. HookViewModel starts the timers and routed handlers, and
 * it re-hooks PropertyChanged and Images.CollectionChanged whenever DataContext changes;
 * ViewModel_PropertyChanged then sends each property change to the matching update method. The
 * video engine is created lazily behind a semaphore in EnsureVlcInitializedAsync, and player
 * events are posted back to the UI thread. Fields such as _layoutSize, _isPanelCollapsed,
 * _currentVideoItem and the pending-seek flags are shared by these methods and must change
 * together.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LibVLCSharp.Shared;
using NorleVex.Controls;
using NorleVex.Models;
using NorleVex.Services;
using NorleVex.ViewModels;
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace NorleVex.Views
{
    public partial class NorleVexWindowContent : UserControl
    {
        /// <summary>
        /// The strip is hidden only in the Compact layout while the view model is in edit mode. It
        /// is shown in any other case, including when DataContext is not a NorleVexWindowViewModel.
        /// </summary>
        private void UpdateThumbnailStripVisibility()
        {
            var list = this.FindControl<ListBox>("ThumbnailsList");
            if (list is null)
                return;

            bool editMode = DataContext is NorleVexWindowViewModel vm && vm.IsEditMode;
            // For example, Compact with edit mode on hides the strip, while Compact with edit mode
            // off, or any other layout in edit mode, shows it.
            list.IsVisible = _layoutSize != LayoutSize.Compact || !editMode;
        }

        /// <summary>
        /// Only the Compact layout gets a right margin on the strip, sized to the visible utility
        /// buttons so the thumbnails do not run under them; other layouts keep whatever margin they
        /// have.
        /// </summary>
        private void UpdateCompactUtilityMargin()
        {
            if (_layoutSize != LayoutSize.Compact)
                return;

            var list = this.FindControl<ListBox>("ThumbnailsList");
            var utilityButtons = this.FindControl<StackPanel>("UtilityButtons");
            if (list is null || utilityButtons is null)
                return;

            int visibleButtons = utilityButtons.Children.OfType<Button>().Count(b => b.IsVisible);
            const double buttonSize = 40d;
            const double buttonSpacing = 6d;
            const double reserveGap = 8d;

            // With three visible buttons, the reserve is 40*3 + 6*2 + 8 = 140. With none, the
            // reserve is 0, which keeps the spacing term from going negative.
            double reserve = visibleButtons == 0
                ? 0d
                : buttonSize * visibleButtons + buttonSpacing * (visibleButtons - 1) + reserveGap;

            // The top margin stays fixed at 8 and only the right side changes with the reserve.
            list.Margin = new Thickness(0, 8, reserve, 0);
        }

        /// <summary>
        /// Returns early when the state is unchanged; otherwise it stores the flag and reapplies
        /// it. The flag only has a visible effect in the Compact layout.
        /// </summary>
        internal void SetPanelCollapsed(bool collapsed)
        {
            if (_isPanelCollapsed == collapsed)
                return;

            _isPanelCollapsed = collapsed;
            ApplyPanelCollapsedState();
        }

        private void TogglePanelCollapsed()
        {
            // Marking the state as user-chosen stops ViewModel_PropertyChanged from
            // auto-collapsing or auto-expanding on review or source changes. Entering edit mode
            // clears this mark again.
            _panelCollapsedByUser = true;
            SetPanelCollapsed(!_isPanelCollapsed);
        }

        private void PanelCollapseButton_Click(object? sender, RoutedEventArgs e)
        {
            TogglePanelCollapsed();
        }

        /// <summary>
        /// Needs RootGrid and RightPanelScroll and does nothing without them. The header, action
        /// bar, icon and toggle are each updated only if they are found.
        /// </summary>
        private void ApplyPanelCollapsedState()
        {
            var root = this.FindControl<Grid>("RootGrid");
            var scroll = this.FindControl<ScrollViewer>("RightPanelScroll");
            if (root is null || scroll is null)
                return;

            // Outside Compact the stored flag is kept but ignored, so the panel stays shown and
            // returns to its saved state when the layout goes back to Compact.
            bool collapse = _isPanelCollapsed && _layoutSize == LayoutSize.Compact;

            var panelHeader = this.FindControl<Border>("PanelHeader");
            if (panelHeader is not null)
                panelHeader.IsVisible = _layoutSize == LayoutSize.Compact;

            scroll.IsVisible = !collapse;
            var actionBar = this.FindControl<StackPanel>("PanelActionBar");
            if (actionBar is not null)
                actionBar.IsVisible = !collapse;

            if (_layoutSize == LayoutSize.Compact)
            {
                // In Compact, row 2 of RootGrid shrinks to Auto when collapsed, leaving only what
                // still shows, and takes 3 star units otherwise. Other layouts leave this row's
                // height as it is.
                root.RowDefinitions[2].Height = collapse
                    ? GridLength.Auto
                    : new GridLength(3, GridUnitType.Star);
            }

            var icon = this.FindControl<PathIcon>("PanelCollapseIcon");
            if (icon is not null)
                icon.Data = Geometry.Parse(collapse ? ChevronUpPath : ChevronDownPath);

            var toggle = this.FindControl<Button>("PanelCollapseButton");
            if (toggle is not null)
            {
                // The tooltip switches between two fixed strings depending on the effective
                // collapsed state.
                ToolTip.SetTip(toggle, collapse
                        ? "\u0420\u0430\u0437\u0432\u0435\u0440\u043d\u0443\u0442\u044c \u043f\u0430\u043d\u0435\u043b\u044c \u043d\u0430\u0441\u0442\u0440\u043e\u0435\u043a"
                        : "\u0421\u0432\u0435\u0440\u043d\u0443\u0442\u044c \u043f\u0430\u043d\u0435\u043b\u044c \u043d\u0430\u0441\u0442\u0440\u043e\u0435\u043a");
            }
        }

        internal void HandleWindowKeyDown(KeyEventArgs e)
        {
            // Lets the hosting window forward its key presses into this control's key handler,
            // passing null as the sender.
            Window_KeyDown(null, e);
        }

        /// <summary>
        /// This is null when the control is not in a visual tree or its top level is not a Window.
        /// </summary>
        private Window? HostWindow => TopLevel.GetTopLevel(this) as Window;

        private void BrowserVideoOpenButton_Click(object? sender, RoutedEventArgs e)
        {
        }

        private void HookViewModel()
        {
            // The mask overlay and API-key button are set up before the timers, so their state is
            // right from the first tick.
            AttachMaskOverlay();
            UpdateApiKeyButtonVisibility();

            // Polls about four times a second to refresh the video position and controls on the UI
            // thread, at background priority.
            _videoPositionTimer = new DispatcherTimer(
                TimeSpan.FromMilliseconds(250),
                DispatcherPriority.Background,
                (_, _) => UpdateVideoControls());
            _videoPositionTimer.Start();

            _videoOverlayIdleTimer = new DispatcherTimer(
                TimeSpan.FromMilliseconds(150),
                DispatcherPriority.Background,
                (_, _) => HideVideoOverlayOnIdle());
            _videoOverlayIdleTimer.Start();

            // The seek timer is created here without being started, so FlushPendingTimelineSeek
            // runs only after something else calls Start on it.
            _videoTimelineSeekTimer = new DispatcherTimer(
                TimeSpan.FromMilliseconds(60),
                DispatcherPriority.Background,
                (_, _) => FlushPendingTimelineSeek());

            HookVideoTimelineHandlers();

            HookVoiceButtonHandlers();
            // Tunnel routing with handledEventsToo lets the thumbnail strip see wheel input before
            // child controls and even after they mark it handled.
            AddHandler(
                InputElement.PointerWheelChangedEvent,
                Window_PointerWheelChanged,
                RoutingStrategies.Tunnel,
                handledEventsToo: true);

            // Bring-into-view requests inside the right panel pass through
            // RightPanelContent_RequestBringIntoView on their way down, before controls deeper in
            // the panel handle them.
            this.FindControl<StackPanel>("RightPanelContent")?.AddHandler(
                Control.RequestBringIntoViewEvent,
                RightPanelContent_RequestBringIntoView,
                RoutingStrategies.Tunnel,
                handledEventsToo: false);

            // A new DataContext is re-hooked; the -=/+= pairs in the hook methods keep a repeated
            // view model from being subscribed twice, and a replaced one is unhooked first.
            DataContextChanged += (_, _) =>
            {
                // The previous view model is unsubscribed before the new one is stored, so a
                // replaced view model no longer drives this view. _hookedViewModel is also what
                // the voice-level timer samples.
                if (_hookedViewModel is not null)
                {
                    _hookedViewModel.PropertyChanged -= ViewModel_PropertyChanged;
                    _hookedViewModel.Images.CollectionChanged -= Images_CollectionChanged;
                }
                _hookedViewModel = DataContext as NorleVexWindowViewModel;
                HookSelectedImageChanged();
                HookGalleryChanged();
                UpdateApiKeyButtonVisibility();
                UpdateThumbnailStripVisibility();
                ApplyPanelCollapsedState();
            };

            // Hooks whatever DataContext is present now; later changes go through the handler
            // above.
            HookSelectedImageChanged();
            HookGalleryChanged();
        }

        private void HookVoiceButtonHandlers()
        {
            // The flag makes a repeated call a no-op, so the pointer handlers and the detach
            // handler are attached only once.
            if (_voiceButtonHandlersHooked)
                return;

            _voiceButtonHandlersHooked = true;

            // Stops the voice-level timer when the control leaves the visual tree, so sampling
            // does not go on for a view that is gone.
            DetachedFromVisualTree += (_, _) => StopVoiceLevelMeter();

            // If the voice button is missing, the method returns with the flag already set, so
            // later calls do not try again.
            if (this.FindControl<Button>("VoiceInputButton") is not { } voiceBtn)
                return;

            // Button treats pointer presses as its own click input, so these handlers use tunnel
            // routing with handledEventsToo to still receive the press, release and capture-loss
            // events.
            voiceBtn.AddHandler(
                InputElement.PointerPressedEvent,
                VoiceInputButton_PointerPressed,
                RoutingStrategies.Tunnel,
                handledEventsToo: true);
            voiceBtn.AddHandler(
                InputElement.PointerReleasedEvent,
                VoiceInputButton_PointerReleased,
                RoutingStrategies.Tunnel,
                handledEventsToo: true);
            voiceBtn.AddHandler(
                InputElement.PointerCaptureLostEvent,
                VoiceInputButton_PointerCaptureLost,
                RoutingStrategies.Tunnel,
                handledEventsToo: true);

            _voiceButtonHandlersHooked = true;
        }

        private void AttachMaskOverlay()
        {
            // The overlay is looked up once and cached. The -=/+= pair keeps a repeated call from
            // subscribing RegionCreated twice.
            _maskOverlay ??= this.FindControl<EditMaskOverlay>("MaskOverlay");
            if (_maskOverlay is null)
                return;

            var centralImage = this.FindControl<Image>("CentralImage");
            if (centralImage is not null)
                _maskOverlay.Image = centralImage;

            _maskOverlay.RegionCreated -= MaskOverlay_RegionCreated;
            _maskOverlay.RegionCreated += MaskOverlay_RegionCreated;
        }

        private void MaskOverlay_RegionCreated(object? sender, EventArgs e)
        {
            // After a region is drawn, the active tool goes back to None, so each use of a tool
            // makes one region.
            if (DataContext is NorleVexWindowViewModel vm)
                vm.ActiveMaskTool = EditMaskTool.None;
        }

        internal Task<bool> PrepareVideoEngineAsync()
        {
            // Returns false when the engine is disabled, the view was closed, or initialization
            // failed.
            return EnsureVlcInitializedAsync();
        }

        private void HookGalleryChanged()
        {
            if (DataContext is NorleVexWindowViewModel vm)
            {
                vm.Images.CollectionChanged -= Images_CollectionChanged;
                vm.Images.CollectionChanged += Images_CollectionChanged;
            }
            UpdatePreviewActionsClass();
        }

        private void Images_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            UpdatePreviewActionsClass();
        }

        /// <summary>
        /// The "hasitem" class is set on both this control and RootGrid so styles can react to an
        /// empty or filled gallery. Without a view model it is false.
        /// </summary>
        private void UpdatePreviewActionsClass()
        {
            bool hasItem = DataContext is NorleVexWindowViewModel vm && vm.Images.Count > 0;

            this.Classes.Set("hasitem", hasItem);

            this.FindControl<Grid>("RootGrid")?.Classes.Set("hasitem", hasItem);
        }

        private void HookSelectedImageChanged()
        {
            if (DataContext is NorleVexWindowViewModel vm)
            {
                vm.PropertyChanged -= ViewModel_PropertyChanged;
                vm.PropertyChanged += ViewModel_PropertyChanged;
                // Pushes the current CentralPreviewItem right away, so video state matches a newly
                // hooked view model without waiting for a property change.
                UpdateVideoSource(vm.CentralPreviewItem);
            }
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(NorleVexWindowViewModel.CentralPreviewItem) &&
                sender is NorleVexWindowViewModel vm)
            {
                UpdateVideoSource(vm.CentralPreviewItem);
            }

            if (e.PropertyName == nameof(NorleVexWindowViewModel.IsApiKeyActionNeeded))
                UpdateApiKeyButtonVisibility();

            if (e.PropertyName == nameof(NorleVexWindowViewModel.IsEditMode))
            {
                UpdateThumbnailStripVisibility();
                // Entering edit mode in Compact forces the panel open and clears the user flag, so
                // later review or source changes may auto-collapse or auto-expand it again.
                if (_layoutSize == LayoutSize.Compact &&
                    sender is NorleVexWindowViewModel vmEdit &&
                    vmEdit.IsEditMode)
                {
                    _panelCollapsedByUser = false;
                    SetPanelCollapsed(false);
                }
            }

            // Starting a result review collapses the panel automatically, but only in Compact and
            // only if the user has not toggled it by hand.
            if (e.PropertyName == nameof(NorleVexWindowViewModel.IsResultReviewActive) &&
                !_panelCollapsedByUser &&
                _layoutSize == LayoutSize.Compact &&
                sender is NorleVexWindowViewModel vmReview &&
                vmReview.IsResultReviewActive)
            {
                SetPanelCollapsed(true);
            }

            // Showing the result source expands the panel again under the same conditions.
            if (e.PropertyName == nameof(NorleVexWindowViewModel.IsShowingResultSource) &&
                !_panelCollapsedByUser &&
                _layoutSize == LayoutSize.Compact &&
                sender is NorleVexWindowViewModel vmSource &&
                vmSource.IsShowingResultSource)
            {
                SetPanelCollapsed(false);
            }

            if (e.PropertyName == nameof(NorleVexWindowViewModel.IsRecordingVoice) &&
                sender is NorleVexWindowViewModel vmVoice)
            {
                UpdateVoiceButtonState(vmVoice);
            }
        }

        private void UpdateVoiceButtonState(NorleVexWindowViewModel vm)
        {
            if (this.FindControl<Button>("VoiceInputButton") is { } btn)
            {
                // The button is red while recording. ClearValue then removes the local background
                // so the style or theme value applies again.
                if (vm.IsRecordingVoice)
                    btn.Background = new SolidColorBrush(Color.Parse("#e74c3c"));
                else
                    btn.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty);
            }

            if (vm.IsRecordingVoice)
                StartVoiceLevelMeter(vm);
            else
                StopVoiceLevelMeter();
        }

        private void StartVoiceLevelMeter(NorleVexWindowViewModel vm)
        {
            // The timer is made once and kept, so it samples the view model this view is hooked
            // to now, not the one that first started it.
            _voiceLevelTimer ??= new DispatcherTimer(
                TimeSpan.FromMilliseconds(70),
                DispatcherPriority.Background,
                (_, _) => _hookedViewModel?.SampleVoiceLevel());
            // Start is called on every recording start; the single timer keeps sampling until
            // StopVoiceLevelMeter stops it.
            _voiceLevelTimer.Start();
        }

        private void StopVoiceLevelMeter() => _voiceLevelTimer?.Stop();

        private void VoiceInputButton_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (DataContext is not NorleVexWindowViewModel vm)
                return;

            // Capturing the pointer means the release is delivered to this button even if the
            // pointer has moved off it, which gives press-and-hold behavior.
            e.Pointer.Capture(sender as IInputElement);
            vm.BeginVoiceCaptureAsync();
            e.Handled = true;
        }

        private void VoiceInputButton_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (DataContext is not NorleVexWindowViewModel vm)
                return;

            // The capture is released before recording ends so the pointer is free for other
            // controls.
            e.Pointer.Capture(null);
            vm.EndVoiceCaptureAsync();
            e.Handled = true;
        }

        private void VoiceInputButton_PointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
        {
            if (DataContext is not NorleVexWindowViewModel vm)
                return;

            // Ends recording when capture is taken away without a normal release, so recording
            // does not carry on with no button held.
            vm.EndVoiceCaptureAsync();
        }

        private async Task<bool> EnsureVlcInitializedAsync()
        {
            // The fast path skips the semaphore once a player exists; the check is repeated inside
            // the gate because another caller may have finished setup while this one waited.
            if (!_videoEngineEnabled)
                return false;

            if (_vlcPlayer is not null)
                return true;

            await _vlcInitGate.WaitAsync();
            try
            {
                if (_vlcPlayer is not null)
                    return true;

                // Closing can happen while waiting for the gate or for the background work. For
                // that reason _isClosed is checked both before and after the player is built.
                if (_isClosed)
                    return false;

                // The player and video surface are built on a thread-pool thread to keep the UI
                // responsive. The library itself comes from VlcInitializer.SharedLibVlc.
                var engine = await Task.Run(() =>
                {
                    var lib = VlcInitializer.SharedLibVlc;
                    var player = new MediaPlayer(lib);
                    var surface = new VlcVideoSurface();
                    surface.Attach(player);
                    return (Library: lib, Player: player, Surface: surface);
                });

                if (_isClosed)
                {
                    // Only the new player and surface are disposed; the shared library is left as
                    // it is.
                    engine.Player.Dispose();
                    engine.Surface.Dispose();
                    return false;
                }

                _libVlc = engine.Library;
                _vlcPlayer = engine.Player;
                _videoSurface = engine.Surface;

                // Гарантируем, что свежий плеер использует текущие значения,
                // а не дефолт LibVLC.
                _vlcPlayer.Volume = _videoVolume;
                _vlcPlayer.Mute = _isMuted;

                // A format change swaps the surface bitmap, so the image source is bound again,
                // while each rendered frame only needs a repaint.
                _videoSurface.FormatChanged += UpdateVideoImageSource;
                _videoSurface.FrameRendered += InvalidateVideoImage;

                _vlcPlayer.Playing += (_, _) =>
                {
                    // LibVLC raises its events on its own threads, so each handler posts its UI
                    // work to the dispatcher.
                    Dispatcher.UIThread.Post(() =>
                    {
                        ApplyVideoAudioSettings();
                        ApplyPlaybackRate();
                        // Once playback starts, the volume, mute, rate and any pending start
                        // position are applied, then the controls refresh and the overlay is
                        // shown.
                        ApplyPendingStartPosition();
                        UpdateVideoControls();
                        ShowVideoOverlayAndRestartIdleTimer();
                    });
                };

                _vlcPlayer.EncounteredError += (_, _) =>
                {
                    AppLogger.Error("VLC_PLAYBACK_FAILED", "LibVLC reported a playback error.", null);
                    Dispatcher.UIThread.Post(() =>
                    {
                        // On a playback error the overlay stays visible so the controls remain
                        // reachable.
                        SetVideoOverlayVisible(true);
                        UpdateVideoControls();
                    });
                };

                _vlcPlayer.EndReached += (_, _) =>
                {
                    Dispatcher.UIThread.Post(() =>
                    {
                        try
                        {
                            if (_isLooping && _vlcPlayer is not null && _currentVideoItem is not null)
                            {
                                // When looping is on, the current item is played again from the
                                // start.
                                PlayVideo(_currentVideoItem);
                            }
                            else if (_currentVideoItem is not null)
                            {
                                // Without looping, the item is replayed paused at its end so the
                                // view stays on the last frame. If no duration was recorded, the
                                // player's Length in milliseconds is used, clamped to 0 because it
                                // can be negative when unknown. A seek to the very end shows no
                                // frame, so the seek lands 100 ms before it.
                                var endPosition = _lastVideoDuration;
                                if (endPosition <= TimeSpan.Zero && _vlcPlayer is not null)
                                    endPosition = TimeSpan.FromMilliseconds(Math.Max(0, _vlcPlayer.Length));
                                // For example, a recorded duration of 12 s seeks to 11.9 s and
                                // pauses there, while a 50 ms duration gives max(0, -50), which is
                                // 0.
                                PlayVideo(_currentVideoItem, TimeSpan.FromMilliseconds(Math.Max(0, endPosition.TotalMilliseconds - 100)), pauseAfterSeek: true);
                            }
                            else
                            {
                                // With no current item, the view just shows the overlay and
                                // refreshes the controls.
                                SetVideoOverlayVisible(true);
                                UpdateVideoControls();
                            }
                        }
                        catch
                        {
                            // ignoring
                        }
                    });
                };

                return true;
            }
            catch (Exception ex)
            {
                // A failure is logged and reported as false. The finally block releases the gate
                // on every return path, including the early ones.
                AppLogger.Error("VLC_INIT_FAILED", "Failed to initialize the video engine.", ex);
                return false;
            }
            finally
            {
                _vlcInitGate.Release();
            }
        }

        private void UpdateVideoImageSource()
        {
            if (this.FindControl<Image>("CentralVideoImage") is not { } image)
                return;
            if (_videoSurface is null)
                return;

            // The bitmap is rebound whenever the surface format changes, because the earlier
            // bitmap may no longer be the one being drawn into.
            image.Source = _videoSurface.Bitmap;
            image.InvalidateVisual();
        }

        private void InvalidateVideoImage()
        {
            // Called for each rendered frame so the image redraws from the surface bitmap.
            this.FindControl<Image>("CentralVideoImage")?.InvalidateVisual();
            // The first frame drawn after a pending seek has been applied carries out its pause.
            if (_pauseAfterPendingSeek && _pendingStartPosition is null)
            {
                // The flag is cleared before pausing, so the pause happens on one frame only, even
                // if SetPause throws.
                _pauseAfterPendingSeek = false;
                try { _vlcPlayer?.SetPause(true); }
                catch { }
                UpdateVideoControls();
            }
        }

        private void RootThumbnail_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // The Border's Tag must be an ImageItem. Clicks landing on a Button inside the
            // thumbnail are skipped so the button's own action does not also change the selection.
            if (sender is not Border border || border.Tag is not ImageItem item)
                return;

            if (IsInsideButton(e.Source as Visual, border))
                return;

            if (DataContext is NorleVexWindowViewModel vm)
                vm.SelectRootThumbnail(item);
        }

        private void EditThumbnail_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not Border border || border.Tag is not ImageItem item)
                return;

            if (IsInsideButton(e.Source as Visual, border))
                return;

            if (DataContext is NorleVexWindowViewModel vm)
                vm.SelectEditThumbnail(item);
        }

        /// <summary>
        /// Walks up the visual parents from the event source and returns true at the first Button.
        /// The walk stops at the boundary, so buttons outside the thumbnail do not count; a null
        /// source gives false.
        /// </summary>
        private static bool IsInsideButton(Visual? source, Border boundary)
        {
            while (source is not null && !ReferenceEquals(source, boundary))
            {
                if (source is Button)
                    return true;

                source = source.GetVisualParent();
            }

            return false;
        }

        /// <summary>
        /// Turns a wheel gesture over the visible thumbnail list into horizontal scrolling of that
        /// list.
        /// </summary>
        private void Window_PointerWheelChanged(object? sender, PointerWheelEventArgs e)
        {
            var list = this.FindControl<ListBox>("ThumbnailsList");
            if (list is null || !list.IsVisible)
                return;

            var pos = e.GetPosition(list);
            // The pointer is tested against the list's own size in its coordinates; wheel events
            // outside the list are left alone.
            if (pos.X < 0 || pos.Y < 0 || pos.X > list.Bounds.Width || pos.Y > list.Bounds.Height)
                return;

            var presenter = list.GetVisualDescendants()
                .OfType<ScrollContentPresenter>()
                .FirstOrDefault();
            var scroll = list.GetVisualDescendants()
                .OfType<ScrollViewer>()
                .FirstOrDefault();

            // Values come from the ScrollContentPresenter when there is one, then from the
            // ScrollViewer, and default to 0.
            double extentWidth = presenter?.Extent.Width ?? scroll?.Extent.Width ?? 0;
            double viewportWidth = presenter?.Viewport.Width ?? scroll?.Viewport.Width ?? 0;
            double offsetX = presenter?.Offset.X ?? scroll?.Offset.X ?? 0;
            double maxOffset = Math.Max(0, extentWidth - viewportWidth);
            // The axis with the larger magnitude wins, so an ordinary vertical wheel also scrolls
            // the strip sideways.
            double delta = Math.Abs(e.Delta.X) > Math.Abs(e.Delta.Y) ? e.Delta.X : e.Delta.Y;

            // The first wheel event is logged once per control instance.
            if (!_thumbWheelLogged)
            {
                _thumbWheelLogged = true;
                AppLogger.Info($"[Thumbnails] Wheel: delta={delta:F2}, extent={extentWidth:F1}, viewport={viewportWidth:F1}, offset={offsetX:F1}");
            }

            // With nothing to scroll or a negligible delta, the event is left unhandled so other
            // handlers can use it.
            if (maxOffset <= 0 || Math.Abs(delta) < 0.0001)
                return;

            const double stepPortion = 0.15;
            // A 600 px viewport gives a 90 px step, while a 200 px viewport uses the 50 px
            // minimum. With an offset of 300 and a delta of 1, the new offset is 300 - 90 = 210,
            // clamped to [0, maxOffset].
            double step = Math.Max(50, viewportWidth * stepPortion);
            double newOffset = Math.Clamp(offsetX - delta * step, 0, maxOffset);

            // A change under half a pixel, as at either end of the strip, is ignored and the event
            // is not marked handled.
            if (Math.Abs(newOffset - offsetX) < 0.5)
                return;

            // The ScrollViewer is preferred; for the presenter, SetCurrentValue changes the offset
            // without removing any binding on it.
            if (scroll is not null)
                scroll.Offset = new Vector(newOffset, scroll.Offset.Y);
            else if (presenter is not null)
                presenter.SetCurrentValue(ScrollContentPresenter.OffsetProperty, new Vector(newOffset, presenter.Offset.Y));

            // Marking the event handled keeps the same wheel gesture from also scrolling something
            // else.
            e.Handled = true;
        }

        private void RootGrid_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only presses directly on the grid background, where the source is the grid itself,
            // clear the selection; presses on child controls do not.
            if (!ReferenceEquals(e.Source, sender))
                return;

            if (DataContext is NorleVexWindowViewModel vm && vm.SelectedImage is not null)
                vm.SelectedImage = null;
        }

        private void RightPanelContent_RequestBringIntoView(object? sender, RequestBringIntoViewEventArgs e)
        {
            if (this.FindControl<ScrollViewer>("RightPanelScroll") is not { } scroll)
                return;

            // Requests from targets outside RightPanelScroll are marked handled, which stops them
            // there; targets inside it pass on to that ScrollViewer.
            if (e.TargetObject is Visual target && !scroll.IsVisualAncestorOf(target))
                e.Handled = true;
        }

        private void UpdateVideoSource(ImageItem? item)
        {
            // The playback controls follow IsVideo even when the file cannot be played.
            UpdatePlaybackControlsVisibility(item);

            // When the platform is not initialized, there is no file store and the file's
            // existence is not checked; only a non-empty path is required.
            var fileStore = AppPlatform.IsInitialized ? AppPlatform.Services.FileStore : null;
            if (item is not null && item.IsVideo &&
                (!string.IsNullOrEmpty(item.Path) && (fileStore is null || fileStore.Exists(item.Path))))
            {
                // The same item reference returns early, so repeated notifications do not restart
                // playback.
                if (ReferenceEquals(_currentVideoItem, item))
                    return;

                _currentVideoItem = item;
                StartVideoPlaybackAsync(item);
            }
            else
            {
                // The seek, timeline and pending-start state is reset, and the player stopped,
                // only when a video was current; otherwise nothing changes.
                if (_currentVideoItem is not null)
                {
                    _currentVideoItem = null;
                    _pendingSeekSeconds = -1;
                    _isTimelineDragging = false;
                    _lastVideoDuration = TimeSpan.Zero;
                    _pendingStartPosition = null;
                    _pauseAfterPendingSeek = false;
                    SetVideoOverlayVisible(false);

                    try
                    {
                        _vlcPlayer?.Stop();
                    }
                    catch
                    {
                        // ignoring
                    }
                }
            }
        }

        private void UpdatePlaybackControlsVisibility(ImageItem? item)
        {
            if (this.FindControl<StackPanel>("VideoControlsPanel") is not { } panel)
                return;
            panel.IsVisible = item is not null && item.IsVideo;
        }
    }
}
