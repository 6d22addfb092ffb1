using Avalonia;
using Avalonia.Headless;
using LansaLin.Ubuntu;

[assembly: AvaloniaTestApplication(typeof(LansaLin.Tests.TestApp))]

namespace LansaLin.Tests;

/// <summary>
/// Runs the program's own application class headless for the window tests.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<UbuntuApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
