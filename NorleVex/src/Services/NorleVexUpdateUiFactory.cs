/*
 * Builds the updater's notice of a check result. ShowUpdateCheckResult turns the check's status
 * into a Russian message, then posts the window's creation to the Avalonia UI thread. There it is
 * shown as a dialog over the first visible desktop window, or as a free window when none is
 * visible.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.UI.Avalonia;
using NetSparkleUpdater.UI.Avalonia.ViewModels;

namespace NorleVex.Services;

/// <summary>
/// Shows the outcome of an update check in a small window, over the visible window if there is one.
/// There is no download UI.
/// </summary>
internal sealed class NorleVexUpdateUiFactory : IUIFactory
{
    public void ShowUpdateCheckResult(UpdateInfo info)
    {
        // Any status other than available or not available, such as a failed check, gets the
        // connection-failure text.
        var message = info.Status switch
        {
            UpdateStatus.UpdateAvailable =>
                $"Доступна новая версия NorleVex {info.LatestVersion} (установлена {AutoUpdateService.GetCurrentVersion()}).",
            UpdateStatus.UpdateNotAvailable =>
                $"У вас последняя версия NorleVex ({AutoUpdateService.GetCurrentVersion()}).",
            _ => "Не удалось получить сведения об обновлениях. Проверьте подключение к интернету и попробуйте позже.",
        };

        // The work is posted, not run, so the caller may be on any thread; the window is built
        // inside the callback because Avalonia controls belong to the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            var window = new MessageNotificationWindow(new MessageNotificationWindowViewModel(message), null)
            {
                Title = "Обновление NorleVex",
            };
            // Under a lifetime that is not a classic desktop one, or with no visible window, owner
            // is null and the notice opens unowned.
            var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?
                .Windows.FirstOrDefault(w => w.IsVisible);
            if (owner is not null)
            {
                // The dialog's task is discarded, so nothing waits for the window to close.
                _ = window.ShowDialog(owner);
                return;
            }

            window.Show();
        });
    }
}
