/*
 * Starts the program two ways. A headless LectureWindow with no link must show the fixed title and
 * the prompt to start from the website. The built LansaLin.Ubuntu.dll run as a child process while
 * this test holds the installation lock must report the lock on stderr and exit with code 1.
 * XDG_STATE_HOME points the child at a fresh temporary directory, so the lock path is the one the
 * test holds.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using LansaLin.Ubuntu;

namespace LansaLin.Tests;

/// <summary>
/// The program started without a link, and started while the installation lock is taken.
/// </summary>
public sealed class StartupJobTests
{
    [AvaloniaFact]
    public void Without_a_link_the_window_asks_to_start_from_the_website()
    {
        var window = new LectureWindow();
        window.Show();
        Assert.Equal("LansaLin 2027 · Ubuntu 1.0.0", window.Title);
        Assert.True(Ui.Shows(window, "웹사이트의 강의 입장 버튼으로 시작해 주세요."));
        window.Close();
    }

    [Fact]
    public void While_another_process_holds_the_installation_lock_it_exits_with_code_1()
    {
        var state = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(state, "dalridex-ubuntu"));
        Assert.True(DeviceRulesTests.TryExclusive(Path.Combine(state, "dalridex-ubuntu", "installation.lock"), out var holder));
        // The lock stays held until the child has been read and has exited.
        using (holder)
        {
            var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "LansaLin.Ubuntu.dll")])
                { RedirectStandardError = true, Environment = { ["XDG_STATE_HOME"] = state } };
            using var program = Process.Start(start)!;
            // Reading stderr to the end before WaitForExit keeps a full pipe from stalling the
            // child.
            Assert.StartsWith("설치 또는 제거 작업이 진행 중", program.StandardError.ReadToEnd());
            program.WaitForExit();
            Assert.Equal(1, program.ExitCode);
        }
    }
}
