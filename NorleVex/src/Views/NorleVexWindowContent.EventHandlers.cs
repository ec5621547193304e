/*
 * Event handlers for the window content, each forwarding to one helper: resizing reapplies the
 * responsive layout, timer ticks refresh the video controls, hide the idle overlay or flush a
 * pending timeline seek, view-model changes rehook the selected-image and gallery handlers and
 * refresh visibility and panel state, and detaching from the visual tree disposes VLC and stops
 * the voice level meter.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;

using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using FluentIcons.Avalonia;
using NorleVex.Controls;
using NorleVex.Services;
using SkiaSharp;
using LibVLCSharp.Shared;
using NorleVex.Models;

namespace NorleVex.Views;

public partial class NorleVexWindowContent : UserControl
{
    /// <summary>
    /// Fixed set of playback speed multipliers, from half speed to double.
    /// </summary>
    private static readonly double[] PlaybackRateOptions = [0.5, 0.75, 1.0, 1.25, 1.5, 2.0];
    private static readonly TimeSpan VideoOverlayHideDelay = TimeSpan.FromSeconds(1.7);

    private void OnRootSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // Reads the control's own Bounds width rather than the size carried in the event
        // arguments.
        ApplyResponsiveLayout(Bounds.Width);
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        DisposeVlc();
    }

    private void OnVideoPlaybackTimerTick(object? sender, EventArgs e)
    {
        UpdateVideoControls();
    }

    private void OnVideoOverlayIdleTimerTick(object? sender, EventArgs e)
    {
        HideVideoOverlayOnIdle();
    }

    private void OnPendingTimelineSeekTimerTick(object? sender, EventArgs e)
    {
        FlushPendingTimelineSeek();
    }

    private void OnViewModelPropertyChanged(object? sender, EventArgs e)
    {
        HookSelectedImageChanged();
        HookGalleryChanged();
        UpdateApiKeyButtonVisibility();
        UpdateThumbnailStripVisibility();
        ApplyPanelCollapsedState();
    }

    private void OnDetachedFromVisualTreeStopMeter(object? sender, VisualTreeAttachmentEventArgs e)
    {
        StopVoiceLevelMeter();
    }
}
