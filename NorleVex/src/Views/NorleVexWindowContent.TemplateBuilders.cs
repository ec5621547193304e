/*
 * Builds Avalonia control trees in code instead of markup: a slider template made of a Track with
 * a thumb and two themed repeat buttons, two horizontal stack panels, and two pill-shaped toggle
 * buttons whose state and label come from data bindings. Every builder is static, keeps no state
 * between calls and creates fresh controls on each call. The slider template takes its range and
 * value from the templated control through template bindings. It also takes its part themes from
 * the templated control's resources by key through LoadControlTheme.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

#nullable enable

namespace NorleVex.Views
{
    public partial class NorleVexWindowContent : UserControl
    {
        private partial class TemplateBuilders
        {
            /// <summary>
            /// Matches the template delegate shape of a templated control plus an optional name
            /// scope. Minimum, Maximum, Value and Orientation flow from the templated slider into
            /// the Track, so the Track positions the thumb from the slider's own values.
            /// </summary>
            public static Control BuildVolumeSliderTemplate(TemplatedControl parent, INameScope? nameScope)
            {
                var grid = new Grid();
                // Template priority lets a local value set on the grid still take precedence over
                // this centering.
                grid.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

                var track = new Track();
                grid.Children.Add(track);
                track.Name = "PART_Track";
                // The slider looks up its track by the PART_Track name. When no name scope is
                // passed, the null-conditional call skips registration and the track cannot be
                // found by name.
                nameScope?.Register("PART_Track", track);
                track.Bind(Track.MinimumProperty, new TemplateBinding(RangeBase.MinimumProperty));
                track.Bind(Track.MaximumProperty, new TemplateBinding(RangeBase.MaximumProperty));
                track.Bind(Track.ValueProperty, new TemplateBinding(RangeBase.ValueProperty));
                track.Bind(Track.OrientationProperty, new TemplateBinding(Slider.OrientationProperty));

                var decreaseButton = new RepeatButton();
                // The decrease button fills the span from the minimum to the thumb. Its background
                // follows the slider's Foreground, so the filled part of the volume bar shows the
                // foreground color.
                track.SetValue(Track.DecreaseButtonProperty, decreaseButton, BindingPriority.Template);
                // Both repeat buttons share one theme key, while the thumb uses its own key. If a
                // key is missing, or its resource is not a ControlTheme, the theme set here is
                // null.
                decreaseButton.SetValue(StyledElement.ThemeProperty, LoadControlTheme(parent, "QuickTimeSliderTrackTheme"), BindingPriority.Template);
                decreaseButton.Bind(TemplatedControl.BackgroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));

                var thumb = new Thumb();
                track.SetValue(Track.ThumbProperty, thumb, BindingPriority.Template);
                thumb.SetValue(StyledElement.ThemeProperty, LoadControlTheme(parent, "QuickTimeVolumeThumbTheme"), BindingPriority.Template);

                var increaseButton = new RepeatButton();
                track.SetValue(Track.IncreaseButtonProperty, increaseButton, BindingPriority.Template);
                increaseButton.SetValue(StyledElement.ThemeProperty, LoadControlTheme(parent, "QuickTimeSliderTrackTheme"), BindingPriority.Template);
                // The increase button covers the span from the thumb to the maximum. It takes the
                // slider's Background, so the unfilled part contrasts with the filled part.
                increaseButton.Bind(TemplatedControl.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));

                return grid;
            }

            /// <summary>
            /// Horizontal row with 4 px gaps; BuildSecondHorizontalRowPanel is identical.
            /// </summary>
            public static object BuildHorizontalRowPanel(IServiceProvider serviceProvider)
            {
                // Stacks children left to right with 4 px between neighbours.
                var panel = new StackPanel();
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                panel.SetValue(StackPanel.SpacingProperty, 4d, BindingPriority.Template);
                return panel;
            }

            public static object BuildImageAspectToggle(IServiceProvider serviceProvider)
            {
                var toggleButton = new ToggleButton();
                // The path resolves against the button's DataContext. TwoWay mode writes each
                // click back to ForceOriginalAspectRatio, so the toggle and the data stay in step.
                toggleButton.Bind(ToggleButton.IsCheckedProperty, new Binding("ForceOriginalAspectRatio")
                {
                    Mode = BindingMode.TwoWay
                });
                toggleButton.MinWidth = 58d;
                toggleButton.Padding = new Thickness(7d, 3d, 7d, 3d);
                // A 999 px radius is far larger than half the button's height, so the ends are
                // drawn fully rounded as a pill.
                toggleButton.CornerRadius = new CornerRadius(999d, 999d, 999d, 999d);
                toggleButton.HorizontalContentAlignment = HorizontalAlignment.Center;
                ToolTip.SetTip(toggleButton, "Соотношение сторон изображения");

                var content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 5d,
                    VerticalAlignment = VerticalAlignment.Center
                };
                toggleButton.Content = content;

                // The border is a small framed shape drawn before the label. Its width and height
                // both come from the DataContext, so its proportions change with the bound values.
                var frame = new Border();
                content.Children.Add(frame);
                frame.Bind(Layoutable.WidthProperty, new Binding("ImageWidthInSource"));
                frame.Bind(Layoutable.HeightProperty, new Binding("MonitorAspect"));
                frame.BorderBrush = new ImmutableSolidColorBrush(0xFFD0D0D0u);
                frame.BorderThickness = new Thickness(1d, 1d, 1d, 1d);
                frame.CornerRadius = new CornerRadius(1d, 1d, 1d, 1d);
                frame.VerticalAlignment = VerticalAlignment.Center;

                var text = new TextBlock();
                content.Children.Add(text);
                // The label text is taken entirely from the binding and shown at 11 px next to the
                // frame.
                text.Bind(TextBlock.TextProperty, new Binding("ImageAspectDisplayText"));
                text.FontSize = 11d;
                text.VerticalAlignment = VerticalAlignment.Center;

                return toggleButton;
            }

            /// <summary>
            /// Builds a horizontal stack with 4 px between neighbours. A new panel is returned on
            /// each call.
            /// </summary>
            public static object BuildSecondHorizontalRowPanel(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                panel.SetValue(StackPanel.SpacingProperty, 4d, BindingPriority.Template);
                return panel;
            }

            /// <summary>
            /// Same layout and bindings as the image toggle in BuildImageAspectToggle; only the tooltip differs.
            /// </summary>
            public static object BuildVideoAspectToggle(IServiceProvider serviceProvider)
            {
                var toggleButton = new ToggleButton();
                toggleButton.Bind(ToggleButton.IsCheckedProperty, new Binding("ForceOriginalAspectRatio")
                {
                    Mode = BindingMode.TwoWay
                });
                toggleButton.MinWidth = 58d;
                toggleButton.Padding = new Thickness(7d, 3d, 7d, 3d);
                toggleButton.CornerRadius = new CornerRadius(999d, 999d, 999d, 999d);
                toggleButton.HorizontalContentAlignment = HorizontalAlignment.Center;
                ToolTip.SetTip(toggleButton, "Соотношение сторон видео");

                var content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 5d,
                    VerticalAlignment = VerticalAlignment.Center
                };
                toggleButton.Content = content;

                var frame = new Border();
                content.Children.Add(frame);
                frame.Bind(Layoutable.WidthProperty, new Binding("ImageWidthInSource"));
                frame.Bind(Layoutable.HeightProperty, new Binding("MonitorAspect"));
                frame.BorderBrush = new ImmutableSolidColorBrush(0xFFD0D0D0u);
                frame.BorderThickness = new Thickness(1d, 1d, 1d, 1d);
                frame.CornerRadius = new CornerRadius(1d, 1d, 1d, 1d);
                frame.VerticalAlignment = VerticalAlignment.Center;

                var text = new TextBlock();
                content.Children.Add(text);
                text.Bind(TextBlock.TextProperty, new Binding("ImageAspectDisplayText"));
                text.FontSize = 11d;
                text.VerticalAlignment = VerticalAlignment.Center;

                return toggleButton;
            }

            /// <summary>
            /// FindResource searches the parent, then its logical ancestors, then application
            /// resources. The as cast yields null both when nothing is found and when the resource
            /// is some other type.
            /// </summary>
            private static ControlTheme? LoadControlTheme(TemplatedControl parent, string key)
            {
                return parent.FindResource(key) as ControlTheme;
            }
        }
    }
}
