/*
 * Avalonia application for the Linux build. It applies a light Fluent theme with the shared accent
 * color plus the app's own styles. It then shows LectureWindow as the main window and, when a
 * lansalin2027: argument was given, passes it to JoinAsync.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using LansaLin.Receiver.Mac;

namespace LansaLin.Ubuntu;

public sealed class UbuntuApp : Application
{
    public override void Initialize()
    {
        Name = "LansaLin 2027";
        RequestedThemeVariant = ThemeVariant.Light;
        FluentTheme theme = new FluentTheme();
        theme.Palettes[ThemeVariant.Light] = new ColorPaletteResources { Accent = MacAppearance.AccentColor };
        Styles.Add(theme);
        Ui.AddStyles(Styles);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            var window = new LectureWindow();
            lifetime.MainWindow = window;
            // 런처가 넘겨준 lansalin2027: 딥링크로 뜬 세션부터 연다.
            string? launch = lifetime.Args?.FirstOrDefault(a => a.StartsWith("lansalin2027:", StringComparison.OrdinalIgnoreCase));
            // Joining waits for Opened so the window is already shown when the session starts;
            // only the first matching argument is used.
            if (launch is not null) window.Opened += async (_, _) => await window.JoinAsync(launch);
        }
        base.OnFrameworkInitializationCompleted();
    }
}
