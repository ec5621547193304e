using System;
using Avalonia;

namespace NorleVex;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Parsed before the app starts, so the main window receives it.
        NorleVexApp.Session = NorleVexApp.TryCreateSession(args);
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<NorleVexApp>().UsePlatformDetect().LogToTrace();
}
