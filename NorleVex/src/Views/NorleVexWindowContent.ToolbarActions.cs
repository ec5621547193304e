/*
 * Handles two toolbar buttons of the window content. Each handler returns early when its
 * dependency is missing. Otherwise it disables the clicked button for the whole awaited operation
 * and logs failures through AppLogger. It re-enables the button in a finally block, so the button
 * becomes usable again whatever the outcome. Messages reach the user only when the DataContext is
 * a NorleVexWindowViewModel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using Avalonia.Input;
using NorleVex.Services;
using NorleVex.ViewModels;
using System;
using System.IO;
using Avalonia.Threading;
namespace NorleVex.Views;

public partial class NorleVexWindowContent : UserControl
{
    private async void OnCheckForUpdatesClick(object? sender, RoutedEventArgs e)
    {
        var updater = NorleVexApp.Updater;
        // A null updater means the app-wide update service is not set up yet. The user sees an
        // error only when the view model is the data context; otherwise the click does nothing.
        if (updater is null)
        {
            if (DataContext is NorleVexWindowViewModel viewModel)
            {
                viewModel.ShowError("Сервис обновлений ещё не готов. Попробуйте позже.");
            }
            return;
        }

        if (sender is Button checkButton)
        {
            // Disabling the button stops a second click from starting an overlapping check while
            // this one is awaited.
            checkButton.IsEnabled = false;
        }

        try
        {
            // Any exception from the check is only logged here, not shown to the user.
            await updater.CheckForUpdatesAsync(silent: false);
        }
        catch (Exception ex)
        {
            AppLogger.Error("AUTO_UPDATE_UI_FAILED", "Не удалось проверить обновления из главного окна.", ex);
        }
        finally
        {
            if (sender is Button restoredCheckButton)
            {
                restoredCheckButton.IsEnabled = true;
            }
        }
    }

    private async void OnTakeScreenshotClick(object? sender, RoutedEventArgs e)
    {
        // Without a capture delegate the click is ignored and the button is left untouched.
        if (_screenshotAction is null)
        {
            return;
        }

        if (sender is Button button)
        {
            button.IsEnabled = false;
        }

        // The overlay is optional. FindControl returns null when no Border of that name exists,
        // and every later use checks for that.
        var screenshotOverlay = this.FindControl<Border>("ScreenshotOverlay");

        if (screenshotOverlay is not null)
        {
            screenshotOverlay.IsVisible = true;
        }

        try
        {
            // Captures go to a fixed subfolder of the temp directory. CreateDirectory does nothing
            // when the folder already exists.
            var screenshotDirectory = Path.Combine(Path.GetTempPath(), "NorleVex", "screenshots");
            Directory.CreateDirectory(screenshotDirectory);

            // The delegate receives the folder and returns the path it produced. That path is
            // logged and then given to the view model as the selected input image.
            var screenshotPath = await _screenshotAction(screenshotDirectory);

            AppLogger.Info($"Screenshot captured to '{screenshotPath}'.");

            if (DataContext is NorleVexWindowViewModel viewModel)
            {
                viewModel.UpdateSelectedInputImage(screenshotPath);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("SCREENSHOT_FAILED", "Failed to capture a screenshot of the Renga view.", ex);

            if (DataContext is NorleVexWindowViewModel viewModel)
            {
                viewModel.ShowError("Не удалось сделать снимок экрана Renga. Убедитесь, что активно окно 3D-вида, вида уровня, сборки или чертежа.");
            }
        }
        finally
        {
            if (screenshotOverlay is not null)
            {
                screenshotOverlay.IsVisible = false;
            }

            if (sender is Button restoredButton)
            {
                restoredButton.IsEnabled = true;
            }
        }
    }
}
