/*
 * The constructor registers code-built icons, themes, converters and templates as resources, then
 * loads the XAML. It checks whether VLC can start and picks out the preview image's scale and pan
 * transforms. It then hooks the view model and the size change. ApplyResponsiveLayout moves the
 * right panel under the preview when the control is narrower than 1000 and back beside it
 * otherwise. The fields hold the video player, its timers, and the pan, pinch and zoom state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using LibVLCSharp.Shared;
using NorleVex.Controls;
using NorleVex.Models;
using NorleVex.Services;
using NorleVex.ViewModels;

namespace NorleVex.Views;

public partial class NorleVexWindowContent : UserControl
{
    private enum LayoutSize { Wide, Compact }

    private const double ZoomFactor = 1.15;
    private const double MinZoom = 1.0;
    private const double MaxZoom = 10.0;
    // Below this width the right panel moves under the preview.
    private const double CompactLayoutWidth = 1000;
    private const string ChevronUpPath = "M7.41,15.41L12,10.83L16.59,15.41L18,14L12,8L6,14L7.41,15.41Z";
    private const string ChevronDownPath = "M7.41,8.58L12,13.17L16.59,8.58L18,10L12,16L6,10L7.41,8.58Z";

    private MediaPlayer? _vlcPlayer;
    private LibVLC? _libVlc;
    private VlcVideoSurface? _videoSurface;
    private ImageItem? _currentVideoItem;
    private NorleVexWindowViewModel? _hookedViewModel;
    private bool _isClosed, _isVideoPaused, _isMuted, _isLooping, _isVideoFullScreen;
    private bool _isTimelineUpdating, _isTimelineDragging, _isPointerOverQuickHud, _pauseAfterPendingSeek;
    private bool _isVideoOverlayVisible = true, _videoEngineEnabled, _thumbWheelLogged;
    private bool _isPanelCollapsed, _panelCollapsedByUser, _voiceButtonHandlersHooked, _isPanning, _isPinching;
    private int _videoVolume = 100;
    private double _playbackRate = 1.0;
    private TimeSpan _lastVideoDuration;
    private TimeSpan? _pendingStartPosition;
    private double _pendingSeekSeconds = -1;
    private DateTime _lastVideoOverlayInteractionUtc;
    private WindowState _windowStateBeforeVideoFullScreen = WindowState.Normal;
    private DispatcherTimer? _videoPositionTimer, _videoOverlayIdleTimer, _videoTimelineSeekTimer, _voiceLevelTimer;
    /// <summary>
    /// One slot, so at most one caller at a time holds the gate around VLC setup.
    /// </summary>
    private readonly SemaphoreSlim _vlcInitGate = new(1, 1);
    private EditMaskOverlay? _maskOverlay;
    private TranslateTransform? _panTransform;
    private ScaleTransform? _scaleTransform;
    private Point _panStart, _lastTapPoint, _touchPanLastPoint;
    private DateTime _lastTapUtc;
    private int _panPointerId = -1;
    private readonly Dictionary<int, Point> _touchPoints = new();
    private double _pinchStartScale = 1.0, _pinchStartDistance;
    private Func<string, Task<string?>>? _screenshotAction;
    private LayoutSize _layoutSize = LayoutSize.Wide;
    /// <summary>
    /// Null until the first layout pass records the column's wide width.
    /// </summary>
    private GridLength? _wideRightColumnWidth;

    public NorleVexWindowContent()
    {
        // Registered before the XAML loads, so the markup can resolve these keys while it is
        // parsed.
        RegisterViewResources();
        AvaloniaXamlLoader.Load(this);

        // A VLC failure is not thrown: the flag records it and the reason is logged under
        // VLC_UNAVAILABLE.
        _videoEngineEnabled = VlcInitializer.TryEnsureInitialized(out var vlcError);
        if (!_videoEngineEnabled)
            AppLogger.Warn($"VLC_UNAVAILABLE: video playback is off: {vlcError}");

        // The transforms are found by type inside the preview image's TransformGroup. Without such
        // a group, or without one of the two kinds in it, the matching field stays null.
        if (GetCentralImage()?.RenderTransform is TransformGroup group)
        {
            _scaleTransform = group.Children.OfType<ScaleTransform>().FirstOrDefault();
            _panTransform = group.Children.OfType<TranslateTransform>().FirstOrDefault();
        }

        HookViewModel();
        // Called with null so the screenshot button starts hidden until MainWindow supplies an
        // action.
        SetScreenshotAction(null);
        SizeChanged += OnRootSizeChanged;
        DetachedFromVisualTree += OnDetachedFromVisualTree;
    }

    private void RegisterViewResources()
    {
        var r = Resources;
        r["PlayIconData"] = CreatePlayIcon();
        r["PauseIconData"] = CreatePauseIcon();
        r["StopIconData"] = CreateStopIcon();
        r["MovieIconData"] = CreateMovieIcon();
        r["DeleteIconData"] = CreateDeleteIcon();
        r["DownloadIconData"] = CreateDownloadIcon();
        r["KeyIconData"] = CreateKeyIcon();
        r["CloseIconData"] = CreateCloseIcon();
        r["RefreshIconData"] = CreateRefreshIcon();
        r["ChevronUpIconData"] = Geometry.Parse(ChevronUpPath);
        r["ChevronDownIconData"] = Geometry.Parse(ChevronDownPath);
        r["QuickTimeSliderTrackTheme"] = CreateTrackButtonTheme();
        r["QuickTimeTimelineThumbTheme"] = CreateTimelineThumbTheme();
        r["QuickTimeVolumeThumbTheme"] = CreateSmallThumbTheme();
        r["TimelineSliderTheme"] = CreateTimelineSliderTheme();
        r["VolumeSliderTheme"] = CreateVolumeSliderTheme();
        r["RoundIconButtonTheme"] = CreateRoundIconButtonTheme();
        r["PillButtonTheme"] = CreatePillButtonTheme();
        r["PathToImageConverter"] = CreatePathToImageConverter();
        r["BoolToBorderBrushConverter"] = CreateBoolToBorderBrushConverter();
        r["ThumbnailNodeTemplate"] = new FuncDataTemplate<object>((_, _) => BuildThumbnailNode());
        r["PreviewCardTemplate"] = PreviewCardTemplate;
        r["TwoColumnItemsPanel"] = TwoColumnItemsPanel;
        r["LevelBarTemplate"] = LevelBarTemplate;
        r["LevelBarsItemsPanel"] = LevelBarsItemsPanel;
    }

    /// <summary>
    /// The Renga session's capture; without one the screenshot button stays hidden.
    /// </summary>
    internal void SetScreenshotAction(Func<string, Task<string?>>? action)
    {
        _screenshotAction = action;
        // A missing button is tolerated; the margin update runs either way.
        if (this.FindControl<Button>("ScreenshotButton") is { } button)
            button.IsVisible = action is not null;
        UpdateCompactUtilityMargin();
    }

    private void UpdateApiKeyButtonVisibility()
    {
        if (this.FindControl<Button>("ApiKeyButton") is not { } button)
            return;
        // Hidden during full-screen video, and shown only when the data context is the main view
        // model and it asks for a key.
        button.IsVisible = !_isVideoFullScreen && DataContext is NorleVexWindowViewModel { IsApiKeyActionNeeded: true };
        UpdateCompactUtilityMargin();
    }

    private void ApplyResponsiveLayout(double width)
    {
        var root = this.FindControl<Grid>("RootGrid");
        var rightPanel = this.FindControl<Border>("RightPanel");
        // Missing controls, or a width of zero or less as before the first measure, leave the
        // layout untouched.
        if (root is null || rightPanel is null || width <= 0)
            return;

        var size = width < CompactLayoutWidth ? LayoutSize.Compact : LayoutSize.Wide;
        // Skips only when the size class is unchanged and the wide width is already recorded, so
        // the first call always applies a layout, even one that stays Wide.
        if (size == _layoutSize && _wideRightColumnWidth is not null)
            return;

        // Captured once, from the XAML value, before compact mode can set the column to zero;
        // returning to wide restores it.
        _wideRightColumnWidth ??= root.ColumnDefinitions[1].Width;
        bool compact = size == LayoutSize.Compact;
        // The panel's gap to the preview turns from its left side to its top side and back.
        if (compact != (_layoutSize == LayoutSize.Compact))
            rightPanel.Margin = new Thickness(rightPanel.Margin.Top, rightPanel.Margin.Left, rightPanel.Margin.Bottom, rightPanel.Margin.Right);
        // Set only after the margin check above, which compares against the old class. Example: a
        // wide margin of (12,0,0,0) swaps to (0,12,0,0), moving the gap above the panel, and the
        // same swap restores it.
        _layoutSize = size;

        // Compact: the panel takes row 2 across the whole width; wide: column 1 beside the preview.
        Grid.SetRow(rightPanel, compact ? 2 : 0);
        Grid.SetRowSpan(rightPanel, compact ? 1 : 2);
        Grid.SetColumn(rightPanel, compact ? 0 : 1);
        Grid.SetColumnSpan(rightPanel, compact ? 2 : 1);
        // Compact collapses column 1 to zero width; wide puts back the recorded width.
        root.ColumnDefinitions[1].Width = compact ? new GridLength(0) : _wideRightColumnWidth.Value;
        if (!compact)
            root.RowDefinitions[2].Height = GridLength.Auto;

        ApplyPanelCollapsedState();
        UpdateThumbnailStripVisibility();
        UpdateCompactUtilityMargin();
    }
}
