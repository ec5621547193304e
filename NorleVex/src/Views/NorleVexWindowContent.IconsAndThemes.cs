/*
 * Builds the shared visuals for the window content in code: icon geometries parsed from path data,
 * converter instances, and two Button control themes. Both themes set size, shape and brush
 * defaults and install the same templated chrome, a Border named Chrome that wraps a
 * ContentPresenter, with its visual properties template-bound back to the Button. Nested state
 * styles then reach into that template by the Chrome name. The name given in the chrome builder
 * and the name in the selectors must stay equal, or the hover and press tints stop applying.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using NorleVex.Converters;
namespace NorleVex.Views;

public partial class NorleVexWindowContent
{
    /// <summary>
    /// Returns a new converter instance on every call; nothing is cached here.
    /// </summary>
    internal static PathToImageConverter CreatePathToImageConverter() => new PathToImageConverter();

    /// <summary>
    /// Every icon factory below parses its path string on each call and returns a fresh
    /// StreamGeometry. StreamGeometry.Parse throws on malformed path data, so a broken string
    /// surfaces when the icon is first built.
    /// </summary>
    internal static Geometry CreateDeleteIcon() =>
        StreamGeometry.Parse("M9,3V4H4V6H5V19A2,2 0 0,0 7,21H17A2,2 0 0,0 19,19V6H20V4H15V3H9M7,6H17V19H7V6M9,8V17H11V8H9M13,8V17H15V8H13Z");

    internal static Geometry CreateDownloadIcon() =>
        StreamGeometry.Parse("M5,20H19V18H5M19,9H15V3H9V9H5L12,16L19,9Z");

    internal static Geometry CreateKeyIcon() =>
        StreamGeometry.Parse("M7,14A2,2 0 0,1 5,12A2,2 0 0,1 7,10A2,2 0 0,1 9,12A2,2 0 0,1 7,14M12.65,10C11.83,7.67 9.61,6 7,6A6,6 0 0,0 1,12A6,6 0 0,0 7,18C9.61,18 11.83,16.33 12.65,14H17V18H21V14H23V10H12.65Z");

    internal static Geometry CreateMovieIcon() =>
        StreamGeometry.Parse("M18,4L20,8H17L15,4H13L15,8H12L10,4H8L10,8H7L5,4H4A2,2 0 0,0 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V4H18Z");

    internal static Geometry CreatePlayIcon() =>
        StreamGeometry.Parse("M8,5.14V19.14L19,12.14L8,5.14Z");

    internal static Geometry CreatePauseIcon() =>
        StreamGeometry.Parse("M14,19H18V5H14M6,19H10V5H6V19Z");

    internal static Geometry CreateStopIcon() =>
        StreamGeometry.Parse("M18,18H6V6H18V18Z");

    internal static Geometry CreateCloseIcon() =>
        StreamGeometry.Parse("M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z");

    internal static Geometry CreateRefreshIcon() =>
        StreamGeometry.Parse("M17.65,6.35C16.2,4.9 14.21,4 12,4A8,8 0 0,0 4,12A8,8 0 0,0 12,20C15.73,20 18.84,17.45 19.73,14H17.65C16.83,16.33 14.61,18 12,18A6,6 0 0,1 6,12A6,6 0 0,1 12,6C13.66,6 15.14,6.69 16.22,7.78L13,11H20V4L17.65,6.35Z");

    internal static BoolToBorderBrushConverter CreateBoolToBorderBrushConverter() => new BoolToBorderBrushConverter();

    /// <summary>
    /// Builds a fixed 34 by 34 circular button with no padding, so the content sits exactly in the
    /// centre. It starts with a fully transparent background and border and gains a white tint only
    /// on hover or press.
    /// </summary>
    internal static ControlTheme CreateRoundIconButtonTheme()
    {
        var theme = new ControlTheme { TargetType = typeof(Button) };
        theme.Setters.Add(new Setter(Layoutable.WidthProperty, 34d));
        theme.Setters.Add(new Setter(Layoutable.HeightProperty, 34d));
        theme.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0d, 0d, 0d, 0d)));
        // 999 is far above half of the 34-unit size, so the corners form a full circle. The shape
        // also stays round if a caller sets a larger size.
        theme.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(999d, 999d, 999d, 999d)));
        // Brush values are ARGB. Alpha 0x00 makes the background and border invisible, while the
        // border still takes its 1-unit thickness in layout.
        theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00000000u)));
        theme.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0x00000000u)));
        theme.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)));
        theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFFu)));
        theme.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        theme.Setters.Add(new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        // FuncControlTemplate calls CreateRoundIconButtonChrome each time a Button applies the
        // template, so each button gets its own chrome.
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>(CreateRoundIconButtonChrome)));

        // Nesting() anchors on the Button the theme is applied to, and Template() steps into its
        // templated children. This matches only the chrome Border, and while the pointer is over
        // the button it replaces the background the chrome otherwise takes from the button.
        var pointerOverStyle = new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("Chrome"));
        pointerOverStyle.Setters.Add(new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x33FFFFFFu)));
        theme.Children.Add(pointerOverStyle);

        // Pressed uses a denser white tint, alpha 0x4D against 0x33 for hover.
        var pressedStyle = new Style(x => x.Nesting().Class(":pressed").Template().OfType<Border>().Name("Chrome"));
        pressedStyle.Setters.Add(new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x4DFFFFFFu)));
        theme.Children.Add(pressedStyle);

        // There is no Template() step here, so the opacity applies to the Button itself and dims
        // chrome and content together to half.
        var disabledStyle = new Style(x => x.Nesting().Class(":disabled"));
        disabledStyle.Setters.Add(new Setter(Visual.OpacityProperty, 0.5));
        theme.Children.Add(disabledStyle);

        return theme;
    }

    /// <summary>
    /// This template builder is shared by both themes. Setting Name and registering the Border
    /// under "Chrome" in the template name scope lets the themes' selectors and name lookups find
    /// it.
    /// </summary>
    private static Control CreateRoundIconButtonChrome(Button button, INameScope scope)
    {
        var chrome = new Border { Name = "Chrome" };
        scope.Register("Chrome", chrome);
        // Template bindings make the chrome mirror the button's own properties. Theme setters and
        // any values set directly on a Button therefore flow into the drawn border.
        chrome.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        chrome.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        chrome.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        chrome.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));

        var presenter = new ContentPresenter();
        chrome.Child = presenter;
        // Padding becomes the presenter's margin. The pill theme's 12-unit horizontal padding
        // insets the content, while the round theme's zero padding leaves no inset.
        presenter.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        presenter.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
        presenter.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
        presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
        presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));

        return chrome;
    }

    /// <summary>
    /// Builds a 30-unit-high pill with no fixed width, so it grows with its content plus 12 units
    /// on each side. Its resting background is a semi-transparent black.
    /// </summary>
    internal static ControlTheme CreatePillButtonTheme()
    {
        var theme = new ControlTheme { TargetType = typeof(Button) };
        theme.Setters.Add(new Setter(Layoutable.HeightProperty, 30d));
        theme.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(12d, 0d, 12d, 0d)));
        theme.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(999d, 999d, 999d, 999d)));
        theme.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x5D000000u)));
        theme.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0x66FFFFFFu)));
        theme.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1d, 1d, 1d, 1d)));
        theme.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFFu)));
        theme.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        theme.Setters.Add(new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        theme.Setters.Add(new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>(CreateRoundIconButtonChrome)));

        // The round chrome yields the Border named "Chrome" that these selectors target.
        var pointerOverStyle = new Style(x => x.Nesting().Class(":pointerover").Template().OfType<Border>().Name("Chrome"));
        // Hover and press raise the black alpha from 0x5D to 0x7A and 0x95. These tints darken the
        // button rather than lighten it, as the round theme does.
        pointerOverStyle.Setters.Add(new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x7A000000u)));
        theme.Children.Add(pointerOverStyle);

        var pressedStyle = new Style(x => x.Nesting().Class(":pressed").Template().OfType<Border>().Name("Chrome"));
        pressedStyle.Setters.Add(new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x95000000u)));
        theme.Children.Add(pressedStyle);

        return theme;
    }
}
