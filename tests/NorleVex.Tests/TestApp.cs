using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(NorleVex.Tests.TestApp))]

namespace NorleVex.Tests;

// The program's own Application on Avalonia's headless platform, for the view tests.
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<NorleVexApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
