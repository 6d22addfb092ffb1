/*
 * Drives LectureWindow with the teacher link. JoinAsync awaits the window's join, joins a raw
 * student client, and waits for the two-participant count, so each test starts with both in the
 * room. The returned client reads what the teacher sends and sends student chat. One test opens a
 * second LectureWindow as the student to follow the voice button through invite, accept and end.
 * Operator commands on the server post a notice or close the lecture. Dispose closes the window
 * before the server.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using LansaLin.Broadcast.Transport;
using LansaLin.Ubuntu;
using SkiaSharp;

namespace LansaLin.Tests;

/// <summary>
/// A teacher's link opens LectureWindow against the stand-in server; a raw client or a student
/// window sits beside it.
/// </summary>
public sealed class TeacherJobTests : IDisposable
{
    private readonly StandInServer server = new();
    private readonly LectureWindow window = new();
    private const string Failed = "강의에 접속하지 못했습니다. 웹사이트에서 다시 입장해 주세요.";

    public void Dispose()
    {
        window.Close();
        server.Dispose();
    }

    private async Task<RawClient> JoinAsync()
    {
        window.Show();
        // Unlike the student side, the teacher's join is awaited before the student client joins.
        await window.JoinAsync(server.TeacherLink);
        var student = server.Join(server.StudentLink, "학생");
        await Ui.Until(() => Ui.Shows(window, "참여자 2명"));
        return student;
    }

    [AvaloniaFact]
    public async Task The_teacher_window_opens_wider_with_the_settings_panel_and_the_count()
    {
        using var student = await JoinAsync();
        Assert.True(Ui.Shows(window, "강사"));
        await Ui.Until(() => Ui.Shows(window, "연결되었습니다. 화면 공유 또는 칠판을 선택해 방송을 시작하세요."));
        Assert.Equal(1280, window.Width);
        Assert.True(Ui.All<ScrollViewer>(window).Single(viewer => viewer.Name == "TeacherDevicesPanel").IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task Chat_goes_both_ways_and_the_notice_shows()
    {
        using var student = await JoinAsync();
        Ui.Chat(window, "<b>안녕하세요</b>");
        // The teacher's markup arrives unescaped, and sender 1 picks out the teacher's chat.
        Assert.Equal("<b>안녕하세요</b>", (string?)(await student.Next("chat", chat => (uint)chat["sender"]! == 1))["text"]);
        student.Send(new { type = "chat", text = "질문 있습니다" });
        server.Operator("notice 과제 제출");
        await Ui.Until(() => Ui.Shows(window, "질문 있습니다") && Ui.Shows(window, "과제 제출"));
    }

    [AvaloniaFact]
    public async Task Inviting_and_ending_a_students_voice_drives_the_students_voice_button()
    {
        var pupil = new LectureWindow();
        pupil.Show();
        window.Show();
        await window.JoinAsync(server.TeacherLink);
        _ = pupil.JoinAsync(server.StudentLink);
        Ui.Click(Ui.Button(window, "참여자 관리"));
        var participants = window.OwnedWindows.Single();
        var list = Ui.All<ListBox>(participants).Single();
        // The management list counts only the student, so its single row is the one invited.
        await Ui.Until(() => list.ItemCount == 1);
        list.SelectedIndex = 0;
        Ui.Click(Ui.Button(participants, "발언 초대"));
        await Ui.Until(() => Ui.All<Button>(pupil).Any(button => button.Content is "음성 참여 수락" && button.IsEffectivelyVisible));
        Ui.Click(Ui.Button(pupil, "음성 참여 수락"));
        // Accepting changes the student's row to the name followed by the voice-participation
        // marker.
        await Ui.Until(() => Ui.Shows(participants, "학생 · 음성 참여"));
        Ui.Click(Ui.Button(participants, "발언 종료"));
        await Ui.Until(() => !Ui.All<Button>(pupil).Any(button => button.Content is "음성 참여 종료" && button.IsEffectivelyVisible));
        pupil.Close();
    }

    [AvaloniaFact]
    public async Task What_is_drawn_on_the_board_reaches_the_student_until_the_broadcast_stops()
    {
        using var student = await JoinAsync();
        // The source ComboBox is found by its current item and switched to index 1; the rest of
        // this test draws on the board after that choice.
        Ui.All<ComboBox>(window).Single(box => box.SelectedItem as string == "영역 전송").SelectedIndex = 1;
        Ui.Click(Ui.Button(window, "방송 시작"));
        await Ui.Until(() => Ui.All<Button>(window).Any(button => button.Content is "방송 중지"));
        var ink = Ui.All<InkInput>(window).Single();
        ink.Drawing = true;
        ink.Tool = InkTool.FilledRectangle;
        // The 1280x720 frame is letterboxed into the ink control's bounds. For bounds of 640x480,
        // the scale is min(0.5, 0.667) = 0.5 and the vertical offset is (480-360)/2 = 60, so frame
        // point (100,100) maps to (50,110) before translation to window coordinates.
        var scale = Math.Min(ink.Bounds.Width / 1280, ink.Bounds.Height / 720);
        Point At(double x, double y) => ink.TranslatePoint(new((ink.Bounds.Width - 1280 * scale) / 2 + x * scale,
            (ink.Bounds.Height - 720 * scale) / 2 + y * scale), window)!.Value;
        window.MouseDown(At(100, 100), MouseButton.Left);
        window.MouseMove(At(300, 300));
        window.MouseUp(At(300, 300), MouseButton.Left);
        // The wait skips screen messages until one shows red below 60 at (200,200), inside the
        // drawn rectangle.
        var screen = await student.Next("screen", message =>
            SKBitmap.Decode(Convert.FromBase64String((string)message["image"]!)).GetPixel(200, 200).Red < 60);
        Assert.Equal(720, (int)screen["height"]!);
        Ui.Click(Ui.Button(window, "방송 중지"));
        // Stopping must send the student a state message with ready set to false.
        await student.Next("state", state => !(bool)state["ready"]!);
        await Ui.Until(() => Ui.Shows(window, "방송 송출을 중지했습니다."));
    }

    [AvaloniaFact]
    public async Task The_pin_and_the_chat_and_settings_toggles_switch_their_parts()
    {
        using var student = await JoinAsync();
        Ui.Click(Ui.Button(window, "항상 위에 고정"));
        Ui.Click(Ui.Button(window, "ChatPanelToggle"));
        Ui.Click(Ui.Button(window, "SettingsPanelToggle"));
        // The three clicks pin the window, hide the chat input and hide the devices panel.
        Assert.True(window.Topmost);
        Assert.False(Ui.All<ScrollViewer>(window).Single(viewer => viewer.Name == "TeacherDevicesPanel").IsEffectivelyVisible);
        Assert.False(Ui.All<LansaLin.Receiver.Mac.ChatInput>(window).Single().IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task The_status_tells_when_the_lecture_is_closed_or_the_token_is_wrong()
    {
        using var student = await JoinAsync();
        server.Operator("close 강의가 끝났습니다.");
        await Ui.Until(() => Ui.Shows(window, "강의가 끝났습니다."));
        var refused = new LectureWindow();
        refused.Show();
        // A window joining with a wrong token must show the same failure text as an unreachable
        // server does on the student side.
        await refused.JoinAsync(server.TeacherLink.Replace("token=tt", "token=wrong"));
        await Ui.Until(() => Ui.Shows(refused, Failed));
        refused.Close();
    }
}
