/*
 * Exercises the video services and the playback view against a clip that ffmpeg renders once into
 * a temp directory. The duration probe, thumbnail extraction and the handling of unreadable files
 * are called directly. The playback tests bind a full window view model, select the clip, wait
 * until its length shows, and then drive the speed, play, seek and timeline controls. This needs
 * ffmpeg on the PATH.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using NorleVex.Models;
using NorleVex.Services;
using NorleVex.ViewModels;
using NorleVex.Views;
using SkiaSharp;
using Xunit;

namespace NorleVex.Tests.Video;

public class VideoServicesTests
{
    // 3.5 s of 640x360 video, red for the first second and blue after, made once with ffmpeg.
    private static readonly Lazy<string> Clip = new(() =>
    {
        // The directory is shared by every test in the class, which also puts gallery.db and the
        // unreadable test files there.
        var dir = Directory.CreateTempSubdirectory("norlevex-video-").FullName;
        var path = Path.Combine(dir, "clip.mp4");
        var ffmpeg = new ProcessStartInfo("ffmpeg")
        {
            ArgumentList = { "-v", "error", "-y", "-f", "lavfi", "-i", "color=c=red:s=640x360:r=25:d=3.5",
                "-vf", "drawbox=c=blue:t=fill:enable=gte(t\\,1)", "-pix_fmt", "yuv420p", path },
        };
        using var process = Process.Start(ffmpeg)!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return path;
    });

    [Fact]
    public async Task Duration_is_the_clip_length_rounded_up_to_whole_seconds()
    {
        // The 3.5 s clip probes as 4 whole seconds.
        Assert.Equal(4, await VideoDurationProbe.GetDurationSecondsAsync(Clip.Value));
    }

    [Fact]
    public async Task Thumbnail_is_the_first_frame_as_a_png_beside_the_video()
    {
        var store = new DesktopFileStore();
        var thumbnail = store.GetVideoThumbnailPath(Clip.Value, "p1");

        Assert.True(await store.ExtractVideoThumbnailAsync(Clip.Value, thumbnail));

        Assert.Equal(Path.GetDirectoryName(Clip.Value), Path.GetDirectoryName(thumbnail));
        using var bitmap = SKBitmap.Decode(thumbnail);
        // The thumbnail is 320x180, half of 640x360. Its centre pixel is red because the blue fill
        // only starts at one second.
        Assert.Equal((320, 180), (bitmap.Width, bitmap.Height));
        var pixel = bitmap.GetPixel(160, 90);
        Assert.True(pixel.Red > 200 && pixel.Blue < 60, $"first frame is red, got {pixel}");
    }

    [Theory]
    [InlineData("missing.mp4", false)]
    [InlineData("not-a-video.mp4", true)]
    public async Task An_unreadable_file_gives_no_duration_and_no_thumbnail(string name, bool create)
    {
        // The cases are a file that does not exist and a text file with a video extension. Both
        // use a 2000 ms timeout and must leave no thumbnail behind.
        var path = Path.Combine(Path.GetDirectoryName(Clip.Value)!, name);
        if (create)
            File.WriteAllText(path, "plain text, no video");
        var thumbnail = path + ".png";

        Assert.Null(await VideoDurationProbe.GetDurationSecondsAsync(path, timeoutMs: 2000));
        Assert.False(await VideoThumbnailService.ExtractFirstFrameAsync(path, thumbnail, timeoutMs: 2000));
        Assert.False(File.Exists(thumbnail));
    }

    // The clip playing in the view, once its length shows.
    private static async Task<(Window, NorleVexWindowContent)> PlayClipAsync()
    {
        var config = new AppConfig();
        // The view model is built with real services over a gallery database in the clip's temp
        // directory.
        var vm = new NorleVexWindowViewModel(Guid.NewGuid().ToString(), new(
            new DatabaseService(Path.Combine(Path.GetDirectoryName(Clip.Value)!, "gallery.db")), config,
            new LocalNorleVexService(config), new RemoteNorleVexService(config), new RouterAiNorleVexService(config),
            new TranslationService()));
        var view = new NorleVexWindowContent { DataContext = vm };
        var window = new Window { Content = view };
        window.Show();
        vm.SelectedImage = new ImageItem { Path = Clip.Value, IsVideo = true };
        var duration = view.FindControl<TextBlock>("VideoDurationText")!;
        // Polls for up to 100 x 50 ms = 5 s. The display shows 3.5 s as 00:00:03, whole seconds
        // rounded down, while the probe reports 4.
        for (int i = 0; i < 100 && duration.Text != "00:00:03"; i++)
            await Task.Delay(50);
        return (window, view);
    }

    // The speed cycle, the seek clamp and the time format, read off the controls of a playing clip.
    [AvaloniaFact]
    public async Task Playback_controls_cycle_the_speed_clamp_the_seek_and_show_whole_seconds()
    {
        var (window, view) = await PlayClipAsync();
        var position = view.FindControl<TextBlock>("VideoPositionText")!;
        var duration = view.FindControl<TextBlock>("VideoDurationText")!;
        // The one-second seek buttons are found by their tooltip text.
        Button Find(string tip) => view.GetLogicalDescendants().OfType<Button>().Single(b => ToolTip.GetTip(b) as string == tip);
        void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.Equal("00:00:03", duration.Text);
        var speed = view.FindControl<Button>("VideoSpeedButton")!;
        // Starting from 1x, six clicks step through 1.25x, 1.5x, 2x, 0.5x and 0.75x, then wrap
        // back to 1x.
        Assert.Equal(["1.25x", "1.5x", "2x", "0.5x", "0.75x", "1x"],
            Enumerable.Range(0, 6).Select(_ => { Click(speed); return speed.Content as string; }));
        Click(view.FindControl<Button>("VideoPlayPauseButton")!);
        Click(Find("Вперёд на 1 секунду"));
        Assert.Equal("00:00:01", position.Text);
        // Two steps back from one second stop at 00:00:00 instead of going below zero.
        Click(Find("Назад на 1 секунду"));
        Click(Find("Назад на 1 секунду"));
        Assert.Equal("00:00:00", position.Text);
        window.Close();
    }

    // A press on the timeline's track drags the playhead.
    [AvaloniaFact]
    public async Task A_drag_from_the_track_seeks()
    {
        var (window, view) = await PlayClipAsync();
        var timeline = view.FindControl<Slider>("VideoTimelineSlider")!;
        // Maps a ratio along the track, inset by 6 at each end and taken at height 8, into window
        // coordinates.
        Point At(double ratio) => timeline.TranslatePoint(new Point(6 + ratio * (timeline.Bounds.Width - 12), 8), window)!.Value;

        window.MouseDown(At(0.5), MouseButton.Left);
        window.MouseMove(At(0.85), RawInputModifiers.LeftMouseButton);
        window.MouseUp(At(0.85), MouseButton.Left);
        // Ending within 0.2 of 0.85 x Maximum shows that the press on the track led into a drag,
        // not only a jump to the middle.
        Assert.Equal(0.85 * timeline.Maximum, timeline.Value, 0.2);
        window.Close();
    }
}
