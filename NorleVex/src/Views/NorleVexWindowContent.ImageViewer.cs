/*
 * Lets the user zoom and pan the central image with the mouse wheel, a mouse drag, one-finger
 * touch drag, two-finger pinch and double tap. The same view also confirms and deletes result
 * items and saves them to a user-chosen file. The image's RenderTransform must be a TransformGroup
 * holding a ScaleTransform and a TranslateTransform, and ScaleX is read as the single scale for
 * both axes. Touch state lives in shared fields: _touchPoints keyed by pointer id, plus the pan
 * and pinch flags and anchors. Press records this state, move applies it, and release or capture
 * loss tears it down. Most transform changes are followed by ClampCentralImageTranslation and a
 * refresh of _maskOverlay so the overlay follows the image.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.IO;
using System.Threading.Tasks;
using LibVLCSharp.Shared;
using NorleVex.ViewModels;
using NorleVex.Models;
using NorleVex.Services;
using System.Text.Json;
using NorleVex.Controls;

namespace NorleVex.Views
{
    public partial class NorleVexWindowContent : UserControl
    {
        /// <summary>
        /// Multiplies the current ScaleX by ZoomFactor for a positive vertical wheel delta and
        /// divides by it otherwise, then clamps the result to MinZoom..MaxZoom, so scale s becomes
        /// s*ZoomFactor or s/ZoomFactor.
        /// </summary>
        private void CentralImage_OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
        {
            var image = GetCentralImage();
            // If there is no image or its transform is not a group, the event is left unhandled
            // and keeps routing to ancestors.
            if (image?.RenderTransform is not TransformGroup transformGroup)
            {
                return;
            }

            var scaleTransform = transformGroup.Children.OfType<ScaleTransform>().FirstOrDefault();
            if (scaleTransform == null)
            {
                return;
            }

            // A zero vertical delta is not greater than zero, so it falls into the zoom-out
            // branch.
            double factor = e.Delta.Y > 0 ? ZoomFactor : 1.0 / ZoomFactor;
            double newScale = scaleTransform.ScaleX * factor;
            if (newScale < MinZoom) newScale = MinZoom;
            if (newScale > MaxZoom) newScale = MaxZoom;

            // Both axes take the same value, keeping the zoom uniform.
            scaleTransform.ScaleX = newScale;
            scaleTransform.ScaleY = newScale;

            // A smaller scale can leave the current offset beyond the new limit, so the
            // translation is clamped after every scale change.
            var translateTransform = transformGroup.Children.OfType<TranslateTransform>().FirstOrDefault();
            if (translateTransform != null)
            {
                ClampCentralImageTranslation(image, scaleTransform, translateTransform);
            }
            _maskOverlay?.Refresh();

            // Marking the event handled stops enclosing controls from scrolling on the same wheel
            // turn.
            e.Handled = true;
        }

        /// <summary>
        /// Limits each axis offset to half the larger of the host size and the scaled image size.
        /// Example: host 800x600 and image bounds 400x300 at scale 3 give scaled 1200x900 and
        /// limits ±600 and ±450. At scale 1 the host halves win, giving ±400 and ±300. A null scale
        /// counts as 1.0.
        /// </summary>
        private void ClampCentralImageTranslation(Image image, ScaleTransform? scale, TranslateTransform translate)
        {
            var hostBorder = this.FindControl<Border>("CentralVideoHost");
            double hostWidth = hostBorder?.Bounds.Width ?? 0;
            double hostHeight = hostBorder?.Bounds.Height ?? 0;

            // Before the host has been laid out its size is zero, and the translation is then left
            // unclamped.
            if (hostWidth <= 0 || hostHeight <= 0)
            {
                return;
            }

            double currentScale = scale?.ScaleX ?? 1.0;
            // Bounds give the layout size before the render transform, so the current scale is
            // applied here by hand.
            double scaledWidth = currentScale * image.Bounds.Width;
            double scaledHeight = currentScale * image.Bounds.Height;

            double maxOffsetX = Math.Max(hostWidth / 2.0, scaledWidth / 2.0);
            double maxOffsetY = Math.Max(hostHeight / 2.0, scaledHeight / 2.0);

            translate.X = Math.Clamp(translate.X, -maxOffsetX, maxOffsetX);
            translate.Y = Math.Clamp(translate.Y, -maxOffsetY, maxOffsetY);
        }

        /// <summary>
        /// Returns the image to scale 1 and zero offset. Each transform is reset only if present,
        /// so a group with just one of them is still handled.
        /// </summary>
        private void ResetCentralImageFit(Image image)
        {
            if (image.RenderTransform is not TransformGroup transformGroup)
            {
                return;
            }

            var scaleTransform = transformGroup.Children.OfType<ScaleTransform>().FirstOrDefault();
            var translateTransform = transformGroup.Children.OfType<TranslateTransform>().FirstOrDefault();

            if (scaleTransform != null)
            {
                scaleTransform.ScaleX = 1.0;
                scaleTransform.ScaleY = 1.0;
            }

            if (translateTransform != null)
            {
                translateTransform.X = 0;
                translateTransform.Y = 0;
            }

            _maskOverlay?.Refresh();
        }

        private Image? GetCentralImage()
        {
            // The control is looked up by name on every call, and null comes back if it is not
            // found.
            return this.FindControl<Image>("CentralImage");
        }

        /// <summary>
        /// Mouse and pen presses start a drag pan only with the left button. Touch presses are
        /// tracked per pointer id to drive one-finger pan or two-finger pinch, after a first-finger
        /// double-tap check.
        /// </summary>
        private void CentralImage_OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            var image = GetCentralImage();
            if (image == null || image.RenderTransform is not TransformGroup transformGroup || sender is not Visual targetVisual)
            {
                return;
            }

            if (e.Pointer.Type != PointerType.Touch)
            {
                if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                {
                    return;
                }
                // The transforms are cached in fields because the move handler for mouse pans uses
                // these references.
                _panTransform = transformGroup.Children.OfType<TranslateTransform>().FirstOrDefault();
                _scaleTransform = transformGroup.Children.OfType<ScaleTransform>().FirstOrDefault();
                // Without a TranslateTransform no pan starts and the press stays unhandled.
                if (_panTransform != null)
                {
                    _panStart = e.GetPosition(targetVisual);
                    _isPanning = true;
                    image.Cursor = new Cursor(StandardCursorType.SizeAll);
                    e.Handled = true;
                }
                return;
            }

            // Only a first finger counts as a tap. A second finger during a pinch must not be read
            // as a double tap.
            if (_touchPoints.Count == 0)
            {
                var nowUtc = DateTime.UtcNow;
                var position = e.GetPosition(targetVisual);
                // A tap within 300 ms and 40 units of the previous one resets the fit. For
                // example, taps at (100,100) and (130,120) are 36 units apart and qualify.
                if (nowUtc - _lastTapUtc < TimeSpan.FromMilliseconds(300)
                    && TouchDistance(position, _lastTapPoint) < 40)
                {
                    ResetCentralImageFit(image);
                    // Clearing the last tap time stops a third quick tap from pairing with the
                    // second as another double tap.
                    _lastTapUtc = DateTime.MinValue;
                    e.Handled = true;
                    return;
                }

                _lastTapUtc = nowUtc;
                _lastTapPoint = position;
            }

            // Capturing the pointer keeps move and release events arriving even after the finger
            // leaves the image.
            e.Pointer.Capture(targetVisual as IInputElement);
            // A repeated press with the same id overwrites its entry rather than adding a finger.
            _touchPoints[e.Pointer.Id] = e.GetPosition(targetVisual);

            if (_touchPoints.Count == 1)
            {
                // The first finger becomes the pan finger, anchored at its press point, so the
                // first move computes a delta from there.
                _panPointerId = e.Pointer.Id;
                _touchPanLastPoint = e.GetPosition(targetVisual);
                _isPanning = true;
            }
            else if (_touchPoints.Count >= 2)
            {
                // A second or later finger ends panning and starts a pinch. The current scale and
                // finger distance become the baseline, and later scales are derived from the ratio
                // to that distance.
                _isPanning = false;
                _isPinching = true;
                _pinchStartScale = transformGroup.Children.OfType<ScaleTransform>().FirstOrDefault()?.ScaleX ?? 1.0;
                // The baseline uses the first two entries of the dictionary, so with three fingers
                // the third is ignored.
                _pinchStartDistance = TouchDistance();
            }

            e.Handled = true;
        }

        private void CentralImage_OnPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            // Touch release removes the finger and its capture. Under two fingers the pinch ends;
            // any remaining finger takes over the pan.
            if (e.Pointer.Type == PointerType.Touch)
            {
                _touchPoints.Remove(e.Pointer.Id);
                e.Pointer.Capture(null);
                if (_touchPoints.Count < 2)
                {
                    _isPinching = false;
                }
                if (_touchPoints.Count == 0)
                {
                    _isPanning = false;
                    _panPointerId = -1;
                }
                else
                {
                    // The remaining finger's last stored position becomes the anchor, so the next
                    // move measures from where that finger was and the image does not jump.
                    _panPointerId = _touchPoints.Keys.First();
                    _touchPanLastPoint = _touchPoints[_panPointerId];
                    _isPanning = true;
                }
                e.Handled = true;
                return;
            }

            // A mouse release ends a drag pan and restores the default cursor set at press.
            if (_isPanning)
            {
                _isPanning = false;
                var image = GetCentralImage();
                if (image != null)
                {
                    image.Cursor = Cursor.Default;
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Clears the same touch state as a touch release when capture is lost, but does not hand
        /// the pan to a remaining finger. With no fingers recorded, this also ends a mouse pan.
        /// </summary>
        private void CentralImage_OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
        {
            _touchPoints.Remove(e.Pointer.Id);
            if (_touchPoints.Count < 2)
            {
                _isPinching = false;
            }
            if (_touchPoints.Count == 0)
            {
                _isPanning = false;
                _panPointerId = -1;
            }
        }

        /// <summary>
        /// Mouse moves apply drag deltas to the cached translation. Touch moves update the stored
        /// finger position and then run a pinch if one is active, or else a one-finger pan.
        /// </summary>
        private void CentralImage_OnPointerMoved(object? sender, PointerEventArgs e)
        {
            var image = GetCentralImage();
            if (image == null || image.RenderTransform is not TransformGroup transformGroup || sender is not Visual targetVisual)
            {
                return;
            }

            if (e.Pointer.Type != PointerType.Touch)
            {
                if (_isPanning && _panTransform != null)
                {
                    var currentPosition = e.GetPosition(targetVisual);
                    // The anchor advances on every move, so each delta is added to the already
                    // clamped offset and clamping never builds up a hidden offset.
                    var delta = currentPosition - _panStart;
                    _panTransform.X += delta.X;
                    _panTransform.Y += delta.Y;
                    _panStart = currentPosition;
                    ClampCentralImageTranslation(image, _scaleTransform, _panTransform);
                    _maskOverlay?.Refresh();
                    e.Handled = true;
                }
                return;
            }

            // Pointers that were never registered by the press handler, such as a hover, are
            // ignored.
            if (!_touchPoints.ContainsKey(e.Pointer.Id))
            {
                return;
            }

            // The position is stored before the pinch runs so ApplyTouchPinch sees the current
            // finger distance.
            _touchPoints[e.Pointer.Id] = e.GetPosition(targetVisual);

            if (_isPinching && _touchPoints.Count >= 2)
            {
                ApplyTouchPinch(image, transformGroup);
                e.Handled = true;
                return;
            }

            // Panning needs exactly one finger. With two or more, only the pinch branch acts.
            if (_isPanning && _touchPoints.Count == 1)
            {
                var translate = transformGroup.Children.OfType<TranslateTransform>().FirstOrDefault();
                if (translate == null)
                {
                    return;
                }

                var current = e.GetPosition(targetVisual);
                var delta = current - _touchPanLastPoint;
                translate.X += delta.X;
                translate.Y += delta.Y;
                _touchPanLastPoint = current;
                ClampCentralImageTranslation(
                    image,
                    transformGroup.Children.OfType<ScaleTransform>().FirstOrDefault(),
                    translate);
                _maskOverlay?.Refresh();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Computes the new scale from the pinch-start scale, the ratio of the current to the
        /// starting finger distance, and the zoom bounds. It then adjusts the translation with the
        /// scale change since the previous move, relative to the two-finger midpoint.
        /// </summary>
        private void ApplyTouchPinch(Image image, TransformGroup transformGroup)
        {
            var scale = transformGroup.Children.OfType<ScaleTransform>().FirstOrDefault();
            var translate = transformGroup.Children.OfType<TranslateTransform>().FirstOrDefault();
            if (scale == null || translate == null)
            {
                return;
            }

            // Only the first two tracked fingers are used. Any others are ignored.
            var points = _touchPoints.Values.ToArray();
            if (points.Length < 2)
            {
                return;
            }

            double distance = TouchDistance(points[0], points[1]);
            // A zero starting distance, with two fingers at one point, would divide by zero, so
            // the move is skipped.
            if (_pinchStartDistance <= 0 || distance <= 0)
            {
                return;
            }

            double previousScale = scale.ScaleX;
            double newScale = PinchZoom.ComputeScale(
                _pinchStartScale, distance / _pinchStartDistance, MinZoom, MaxZoom);
            // The factor is the change since the last move, not since the pinch started, because
            // the translation is updated step by step.
            double factor = previousScale > 0 ? newScale / previousScale : 1.0;

            scale.ScaleX = newScale;
            scale.ScaleY = newScale;

            // When the scale did not change, for example when held at a bound, the translation is
            // left alone.
            if (Math.Abs(factor - 1.0) > double.Epsilon)
            {
                // Midpoints are measured from the image centre. Example: centre (400,300) and
                // fingers at (350,300) and (550,300) give midX 50 and midY 0.
                double centerX = image.Bounds.Position.X + image.Bounds.Width / 2.0;
                double centerY = image.Bounds.Position.Y + image.Bounds.Height / 2.0;
                double midX = (points[0].X + points[1].X) / 2.0 - centerX;
                double midY = (points[0].Y + points[1].Y) / 2.0 - centerY;

                translate.X = PinchZoom.ComputeFixedTranslation(translate.X, factor, midX);
                translate.Y = PinchZoom.ComputeFixedTranslation(translate.Y, factor, midY);

                ClampCentralImageTranslation(image, scale, translate);
            }
            _maskOverlay?.Refresh();
        }

        private double TouchDistance()
        {
            var pts = _touchPoints.Values.ToArray();
            // Fewer than two fingers gives 0. ApplyTouchPinch treats a zero start distance as no
            // pinch.
            return pts.Length < 2 ? 0 : TouchDistance(pts[0], pts[1]);
        }

        /// <summary>
        /// Straight-line distance, so (0,0) and (30,40) are 50 apart.
        /// </summary>
        private static double TouchDistance(Point a, Point b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Handles the routed double-tap gesture by restoring the default fit.
        /// </summary>
        private void CentralImage_OnDoubleTapped(object? sender, RoutedEventArgs e)
        {
            var image = GetCentralImage();
            if (image != null)
            {
                ResetCentralImageFit(image);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Test seam: replaces the modal delete confirmation.
        /// </summary>
        internal Func<ImageItem, Task<bool>>? DeleteConfirmationOverride { get; set; }

        /// <summary>
        /// The item comes from the button's CommandParameter. The test override, when set, replaces
        /// the modal dialog, and the item is deleted only when confirmation returns true.
        /// </summary>
        private async void DeleteImageItemButton_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            if (DataContext is not NorleVexWindowViewModel vm) return;
            if (btn.CommandParameter is not ImageItem item) return;
            var confirmed = DeleteConfirmationOverride != null
                ? await DeleteConfirmationOverride(item)
                : await ConfirmDeleteAsync(item);
            if (confirmed)
            {
                vm.DeleteImageItem(item);
            }
        }

        /// <summary>
        /// Builds the confirmation dialog in code and returns true only if the delete button closed
        /// it. The subtitle warns that derived changes are deleted too when the item has children.
        /// </summary>
        private async Task<bool> ConfirmDeleteAsync(ImageItem item)
        {
            const string Title = "Удалить результат?";
            var subtitle = item.Children.Count > 0
                ? "Результат и созданные из него изменения будут удалены безвозвратно."
                : "Результат будет удалён безвозвратно.";
            var danger = new SolidColorBrush(Color.Parse("#e74c3c"));
            var dangerBorder = new SolidColorBrush(Color.Parse("#c0392b"));
            var cancelBg = new SolidColorBrush(Color.Parse("#3a3a3d"));
            var cancelBorder = new SolidColorBrush(Color.Parse("#4a4a4d"));
            var white = new SolidColorBrush(Color.Parse("#ffffff"));
            var subtitleBrush = new SolidColorBrush(Color.Parse("#c9c9c9"));
            var deleteButton = new Button
            {
                Content = "Удалить",
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = danger,
                BorderBrush = dangerBorder,
                BorderThickness = new Thickness(1),
                Foreground = white,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16, 8),
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                MinWidth = 120
            };
            var cancelButton = new Button
            {
                Content = "Отмена",
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = cancelBg,
                BorderBrush = cancelBorder,
                BorderThickness = new Thickness(1),
                Foreground = white,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(16, 8),
                FontSize = 13,
                MinWidth = 120
            };
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children = { deleteButton, cancelButton }
            };
            var bodyText = new TextBlock
            {
                Text = subtitle,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                LineHeight = 19,
                Foreground = subtitleBrush
            };
            var content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 14,
                Children = { bodyText, buttons }
            };
            // Modal display needs an owner Window. Without one the dialog is centred on screen and
            // awaited through ShowUntilClosedAsync.
            var owner = TopLevel.GetTopLevel(this) as Window;
            var icon = LoadAppIcon();
            var dialog = new Window
            {
                Title = Title,
                Icon = icon,
                Width = 420,
                SizeToContent = SizeToContent.Height,
                CanResize = false,
                Background = new SolidColorBrush(Color.Parse("#1e1e1e")),
                Content = content,
                WindowStartupLocation = owner != null
                    ? WindowStartupLocation.CenterOwner
                    : WindowStartupLocation.CenterScreen
            };
            // The icon is reapplied through the helper after the window opens.
            dialog.Opened += (_, _) => WindowIconHelper.ApplyBestFitIcon(dialog);

            // The flag is captured by the click handler. Closing through the cancel button or the
            // window frame leaves it false.
            var confirmed = false;
            deleteButton.Click += (_, _) =>
            {
                confirmed = true;
                dialog.Close();
            };
            cancelButton.Click += (_, _) => dialog.Close();

            if (owner != null)
            {
                await dialog.ShowDialog(owner);
            }
            else
            {
                await ShowUntilClosedAsync(dialog);
            }

            return confirmed;
        }

        /// <summary>
        /// Asks for a save location and has the view model write the item there. The extension
        /// comes from the item's path, falling back to .mp4 or .png when the path has none.
        /// </summary>
        private async void DownloadImageItemButton_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            if (DataContext is not NorleVexWindowViewModel vm) return;
            if (btn.CommandParameter is not ImageItem item || string.IsNullOrEmpty(item.Path)) return;

            bool isVideo = item.IsVideo;
            string extension = Path.GetExtension(item.Path);
            if (string.IsNullOrEmpty(extension))
            {
                extension = isVideo ? ".mp4" : ".png";
            }

            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return;

            try
            {
                var storageProvider = topLevel.StorageProvider;
                // The picker filter offers video or image patterns depending on IsVideo.
                var saveOptions = new FilePickerSaveOptions
                {
                    Title = "Choose file path",
                    SuggestedFileName = item.Name,
                    FileTypeChoices = new[]
                    {
                        isVideo
                            ? new FilePickerFileType("Video files") { Patterns = new[] { "*.mp4", "*.webm", "*.mov", "*.avi" } }
                            : new FilePickerFileType("Image files") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.gif" } }
                    }
                };

                var saveFileResult = await storageProvider.SaveFilePickerWithResultAsync(saveOptions);
                var savedFile = saveFileResult.File;
                // A cancelled picker returns no file, and the method exits without an error.
                if (savedFile == null) return;

                string localPath = savedFile.Path.LocalPath;
                // If the chosen name lacks the source extension, that extension is appended,
                // ignoring case. For example, picking "shot.jpg" for a PNG source writes
                // "shot.jpg.png".
                if (!string.Equals(Path.GetExtension(localPath), extension, StringComparison.OrdinalIgnoreCase))
                {
                    localPath += extension;
                }

                // Write failures get specific messages, with access denied and I/O errors caught
                // before the general case.
                try
                {
                    vm.DownloadImageItem(item, localPath);
                }
                catch (UnauthorizedAccessException ex)
                {
                    AppLogger.Error("SAVE_IMAGE_ACCESS_DENIED", $"Cannot write the image to '{localPath}'.", ex);
                    vm.ShowError("Не удалось сохранить файл: нет прав на запись в выбранную папку.");
                }
                catch (IOException ex)
                {
                    AppLogger.Error("SAVE_IMAGE_IO_FAILED", $"Failed to write the image to '{localPath}'.", ex);
                    vm.ShowError("Не удалось сохранить файл: выбранный файл занят или недоступен.");
                }
                catch (Exception ex)
                {
                    AppLogger.Error("SAVE_IMAGE_FAILED", $"Failed to save the image to '{localPath}'.", ex);
                    vm.ShowError("Не удалось сохранить файл.");
                }

            }
            catch (Exception ex)
            {
                // Catches failures from the storage provider or the picker itself, before any path
                // exists.
                AppLogger.Error("SAVE_IMAGE_FAILED", "Failed to save the image.", ex);
                vm.ShowError("Не удалось сохранить файл.");
            }
        }
    }
}
