/*
 * Builds Avalonia control themes and code-built templates for the player's sliders and their
 * parts: a bordered chrome around a content presenter, pill-shaped track buttons, round thumbs in
 * two sizes, and timeline and volume slider themes. Each Create...Theme method returns a
 * ControlTheme whose Template setter wraps one of the static builder methods in a
 * FuncControlTemplate, and Avalonia calls that builder each time a control applies the template.
 * The timeline template looks up the track-button and thumb themes by resource key through
 * FindResource. Those themes therefore have to be reachable as resources under those keys when a
 * timeline slider is templated, or its parts receive a null theme.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using LibVLCSharp.Shared;
using Avalonia.Controls.ApplicationLifetimes;

namespace NorleVex.Views;
#pragma warning disable XAML0001

public partial class NorleVexWindowContent : UserControl
{
    #pragma warning restore XAML0001

    /// <summary>
    /// Each TemplateBinding keeps the Border in step with the templated parent, so changing
    /// Background or CornerRadius on the control restyles the chrome. Registering the name in the
    /// scope lets styles and code find the border as "Chrome".
    /// </summary>
    private static Control CreateChromeTemplate(TemplatedControl parent, INameScope scope)
    {
        var chrome = new Border { Name = "Chrome" };
        scope.Register("Chrome", chrome);
        chrome[~Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty);
        chrome[~Border.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty);
        chrome[~Border.BorderThicknessProperty] = new TemplateBinding(TemplatedControl.BorderThicknessProperty);
        chrome[~Border.CornerRadiusProperty] = new TemplateBinding(TemplatedControl.CornerRadiusProperty);

        var presenter = new ContentPresenter();
        chrome.Child = presenter;
        // Padding becomes the presenter's margin, so a Padding of 4 leaves 4 pixels between the
        // border and the content on every side.
        presenter[~Layoutable.MarginProperty] = new TemplateBinding(TemplatedControl.PaddingProperty);
        presenter[~Layoutable.HorizontalAlignmentProperty] = new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty);
        presenter[~Layoutable.VerticalAlignmentProperty] = new TemplateBinding(ContentControl.VerticalContentAlignmentProperty);
        presenter[~ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty);
        presenter[~ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty);
        return chrome;
    }

    private static ControlTheme CreateTrackButtonTheme()
    {
        var theme = new ControlTheme { TargetType = typeof(RepeatButton) };
        // The colour is packed as ARGB, so this is white at alpha 0x59 (89 of 255, about 35
        // percent). The timeline template overrides this background through its own bindings.
        theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x59FFFFFFu)));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate(CreateTrackButtonTemplate)));
        return theme;
    }

    private static Control CreateTrackButtonTemplate(TemplatedControl parent, INameScope scope)
    {
        var border = new Border();
        border[~Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty);
        // A radius of 999 is larger than half of any realistic height, so the ends render fully
        // rounded. Template priority lets a style or local value override it.
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(999), BindingPriority.Template);
        return border;
    }

    private static ControlTheme CreateTimelineThumbTheme()
    {
        var theme = new ControlTheme { TargetType = typeof(Thumb) };
        theme.Setters.Add(new Setter(Layoutable.WidthProperty, 11d));
        theme.Setters.Add(new Setter(Layoutable.HeightProperty, 11d));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate(CreateThumbTemplate)));

        // These nested selectors reach into the thumb's template and match only the Border named
        // "ThumbChrome". That is why CreateThumbTemplate registers that name. Because style
        // setters outrank Template priority, they replace the white set in the template while the
        // pointer is over the thumb or the thumb is pressed.
        var pointerOver = new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("ThumbChrome"));
        pointerOver.Setters.Add(new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFFF2F2F2u)));
        theme.Children.Add(pointerOver);

        var pressed = new Style(x => x.Nesting().Class(":pressed").Template().OfType<Border>().Name("ThumbChrome"));
        pressed.Setters.Add(new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFFE6E6E6u)));
        theme.Children.Add(pressed);
        return theme;
    }

    private static Control CreateThumbTemplate(TemplatedControl parent, INameScope scope)
    {
        var thumbChrome = new Border { Name = "ThumbChrome" };
        scope.Register("ThumbChrome", thumbChrome);
        // Binding the size to the thumb carries the theme's 11 or 9 pixels into the visible
        // border.
        thumbChrome[~Layoutable.WidthProperty] = new TemplateBinding(Layoutable.WidthProperty);
        thumbChrome[~Layoutable.HeightProperty] = new TemplateBinding(Layoutable.HeightProperty);
        thumbChrome.SetValue(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFFu), BindingPriority.Template);
        thumbChrome.SetValue(Border.CornerRadiusProperty, new CornerRadius(999), BindingPriority.Template);
        return thumbChrome;
    }

    private static ControlTheme CreateSmallThumbTheme()
    {
        var theme = new ControlTheme { TargetType = typeof(Thumb) };
        theme.Setters.Add(new Setter(Layoutable.WidthProperty, 9d));
        theme.Setters.Add(new Setter(Layoutable.HeightProperty, 9d));
        // This theme shares CreateThumbTemplate with the timeline thumb, so only the size differs.
        // It adds no pointer-over or pressed styles, so this thumb stays white.
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate(CreateThumbTemplate)));
        return theme;
    }

    private static ControlTheme CreateTimelineSliderTheme()
    {
        var theme = new ControlTheme { TargetType = typeof(Slider) };
        theme.Setters.Add(new Setter(Layoutable.HeightProperty, 16d));
        theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFFu)));
        theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x61FFFFFFu)));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate(CreateTimelineSliderTemplate)));
        return theme;
    }

    private static Control CreateTimelineSliderTemplate(TemplatedControl parent, INameScope scope)
    {
        var root = new Grid();
        // The grid is centred vertically inside the 16-pixel height that the timeline theme sets.
        root.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

        // The Slider locates the track by this name, and the bound Minimum, Maximum and Value
        // position the thumb. For example, with a minimum of 0, a maximum of 100 and a value of
        // 25, the thumb sits a quarter of the way along.
        var track = new Track { Name = "PART_Track" };
        root.Children.Add(track);
        scope.Register("PART_Track", track);
        track[~Track.MinimumProperty] = new TemplateBinding(RangeBase.MinimumProperty);
        track[~Track.MaximumProperty] = new TemplateBinding(RangeBase.MaximumProperty);
        track[~Track.ValueProperty] = new TemplateBinding(RangeBase.ValueProperty);
        track[~Track.OrientationProperty] = new TemplateBinding(Slider.OrientationProperty);

        // Named parts: a press on either button starts the Slider's own drag, so the thumb follows.
        var decreaseButton = new RepeatButton { Name = "PART_DecreaseButton" };
        scope.Register("PART_DecreaseButton", decreaseButton);
        track.SetValue(Track.DecreaseButtonProperty, decreaseButton, BindingPriority.Template);
        decreaseButton.SetValue(StyledElement.ThemeProperty, parent.FindResource("QuickTimeSliderTrackTheme") as ControlTheme, BindingPriority.Template);
        // The decrease side takes the slider's Foreground, opaque white in the timeline theme.
        // This makes the part before the thumb look filled.
        decreaseButton[~TemplatedControl.BackgroundProperty] = new TemplateBinding(TemplatedControl.ForegroundProperty);

        var thumb = new Thumb();
        track.SetValue(Track.ThumbProperty, thumb, BindingPriority.Template);
        // The thumb is not named or registered; the track reaches it through its Thumb property.
        thumb.SetValue(StyledElement.ThemeProperty, parent.FindResource("QuickTimeTimelineThumbTheme") as ControlTheme, BindingPriority.Template);

        var increaseButton = new RepeatButton { Name = "PART_IncreaseButton" };
        scope.Register("PART_IncreaseButton", increaseButton);
        track.SetValue(Track.IncreaseButtonProperty, increaseButton, BindingPriority.Template);
        increaseButton.SetValue(StyledElement.ThemeProperty, parent.FindResource("QuickTimeSliderTrackTheme") as ControlTheme, BindingPriority.Template);
        // The increase side takes the slider's Background, which is white at alpha 0x61 in the
        // timeline theme. The part after the thumb therefore looks dimmer than the filled side.
        increaseButton[~TemplatedControl.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty);

        return root;
    }

    private static ControlTheme CreateVolumeSliderTheme()
    {
        var theme = new ControlTheme { TargetType = typeof(Slider) };
        // The volume slider is fixed at 78 by 14 pixels. Its Foreground is a pale blue and its
        // Background a translucent white, with the template built by
        // TemplateBuilders.BuildVolumeSliderTemplate.
        theme.Setters.Add(new Setter(Layoutable.WidthProperty, 78d));
        theme.Setters.Add(new Setter(Layoutable.HeightProperty, 14d));
        theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFB9D5FFu)));
        theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x66FFFFFFu)));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate(TemplateBuilders.BuildVolumeSliderTemplate)));
        return theme;
    }
}
