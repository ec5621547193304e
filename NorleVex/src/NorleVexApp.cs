using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using NorleVex.Contracts;
using NorleVex.Models;
using NorleVex.Services;
using NorleVex.ViewModels;
using NorleVex.Views;

namespace NorleVex;

public class NorleVexApp : Application
{
    /// <summary>
    /// Null until the desktop start has run (and in headless tests).
    /// </summary>
    public static AutoUpdateService? Updater { get; private set; }

    internal static SessionContext? Session { get; set; }

    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            AppPlatform.Initialize(DesktopPlatformServices.Create());
            var splash = new SplashWindow();
            // The main window is built once the splash has been shown: loading the gallery takes a moment.
            splash.Opened += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                var main = new MainWindow(new NorleVexWindowViewModel(), Session);
                desktop.MainWindow = main;
                main.Show();
                splash.Close();
            }, DispatcherPriority.Background);
            splash.Show();

            Updater = new AutoUpdateService();
            DispatcherTimer.RunOnce(() => _ = Updater?.InitializeAsync(), UpdateConfig.StartupDelay);
            desktop.Exit += (_, _) =>
            {
                Updater?.Dispose();
                Updater = null;
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The Renga session from the launch arguments, or null (logged) when there is none or it is invalid.
    /// </summary>
    internal static SessionContext? TryCreateSession(string[] args)
    {
        if (NorleVexSession.TryParseArguments(args, out var session, out var error) && session is not null)
        {
            AppLogger.Info($"Renga session '{session.SessionId}' at {session.ScreenshotEndpoint}.");
            return SessionContext.Create(session);
        }

        AppLogger.Info($"Started without a Renga session: {error}");
        return null;
    }
}
