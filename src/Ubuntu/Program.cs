/*
 * Linux-only entry point that returns at once on any other system, and exits with code 1 if the
 * installation lock can't be taken. Otherwise it runs UbuntuApp under Avalonia's classic desktop
 * lifetime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using LansaLin.Receiver.Mac;

namespace LansaLin.Ubuntu;

// Linux 전용 엔트리.
internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        if (!OperatingSystem.IsLinux()) return;
        using InstallationLock? installationLock = InstallationLock.TryAcquire();
        // The using declaration keeps the lock held until Main returns, which means for the app's
        // whole run.
        if (installationLock is null)
        {
            Console.Error.WriteLine("설치 또는 제거 작업이 진행 중이거나 앱 상태 폴더에 접근할 수 없습니다. 작업 후 다시 실행해 주세요.");
            Environment.ExitCode = 1;
            return;
        }
        AppBuilder.Configure<UbuntuApp>()
            .UsePlatformDetect()
            .StartWithClassicDesktopLifetime(args);
    }
}
