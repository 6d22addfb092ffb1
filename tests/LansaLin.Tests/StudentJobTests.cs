/*
 * Drives LectureWindow as a student in the headless Avalonia app. JoinAsync first joins a raw
 * teacher client and waits for its room message. It then shows the window, starts the window's
 * join without awaiting it, and waits for the connected status and the student's name. The
 * returned client sends screen, board, chat and manage messages, or reads what the window sends.
 * Operator commands on the server post a notice, withdraw a participant or close the lecture.
 * Dispose closes the window before the server.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using LansaLin.Receiver;
using LansaLin.Receiver.Mac;
using LansaLin.Ubuntu;
using SkiaSharp;

namespace LansaLin.Tests;

/// <summary>
/// A student's link opens LectureWindow against the stand-in server; a raw client plays the teacher.
/// </summary>
public sealed class StudentJobTests : IDisposable
{
    private readonly StandInServer server = new();
    private readonly LectureWindow window = new();

    public void Dispose()
    {
        window.Close();
        server.Dispose();
    }

    private async Task<RawClient> JoinAsync()
    {
        var teacher = server.Join(server.TeacherLink, "강사");
        // Waiting for the room message makes sure the teacher is in the room before the student
        // window joins.
        await teacher.Next("room");
        window.Show();
        _ = window.JoinAsync(server.StudentLink);
        await Ui.Until(() => Ui.Shows(window, "강의에 연결되었습니다."));
        Assert.True(Ui.Shows(window, "학생"));
        return teacher;
    }

    /// <summary>
    /// Builds a solid-colour 1280x720 JPEG at quality 90, the frame size the screen messages
    /// declare.
    /// </summary>
    internal static byte[] Jpeg(SKColor color)
    {
        using var bitmap = new SKBitmap(1280, 720);
        bitmap.Erase(color);
        return bitmap.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray();
    }

    [AvaloniaFact]
    public async Task Broadcast_frames_show_with_whiteboard_shapes_and_the_fit_toggle()
    {
        using var teacher = await JoinAsync();
        teacher.Send(new { type = "screen", width = 1280, height = 720, image = Jpeg(SKColors.Red) });
        // The board rectangle spans (0,0) to (640,720), covering the left half in 0xFF0000FF. Read
        // as ARGB, that is blue over the red frame, so points 20 pixels left and right of centre
        // should differ.
        teacher.Send(new { type = "board", shapes = new[] { new { style = (int)ShapeStyle.RectangleFill,
            points = new[] { new { x = 0, y = 0 }, new { x = 640, y = 720 } }, color = 0xFF0000FFu, size = 1, text = "", font = "" } } });
        var surface = Ui.All<ReceiverSurface>(window).Single();
        // The pixel checks wait until the board holds its one shape.
        await Ui.Until(() => surface.Board?.Snapshot.Length == 1);
        await Ui.Until(() => Ui.Pixel(window, surface, surface.Bounds.Width / 2 + 20, surface.Bounds.Height / 2)
            is { R: > 200, B: < 60 });
        Assert.Equal(Colors.Blue, Ui.Pixel(window, surface, surface.Bounds.Width / 2 - 20, surface.Bounds.Height / 2));
        // After FitStage is toggled, the surface takes the frame's own width of 1280.
        Ui.Click(Ui.Button(window, "FitStage"));
        Assert.Equal(1280, surface.Width);
    }

    [AvaloniaFact]
    public async Task Public_chat_goes_both_ways_renders_the_html_subset_and_refuses_slashes()
    {
        using var teacher = await JoinAsync();
        Ui.Chat(window, "<b>hi</b>");
        // Markup typed by the student leaves as escaped entities. Filtering on a nonzero sender
        // picks the student's chat out of the messages the client reads.
        Assert.Equal("&lt;b&gt;hi&lt;/b&gt;", (string?)(await teacher.Next("chat", chat => (uint)chat["sender"]! != 0))["text"]);
        teacher.Send(new { type = "chat", text = "a <b>bold</b> word" });
        // The teacher's bold tag renders as plain words. The next check finds a bold span nested
        // inside a span.
        await Ui.Until(() => Ui.Shows(window, "a bold word"));
        Assert.Contains(Ui.All<TextBlock>(window).SelectMany(block => block.Inlines ?? []).OfType<Avalonia.Controls.Documents.Span>().SelectMany(root => root.Inlines).OfType<Avalonia.Controls.Documents.Span>(), span => span.FontWeight == FontWeight.Bold);
        // The input must be enabled again before the next send.
        await Ui.Until(() => Ui.All<ChatInput>(window).Single().IsEnabled);
        Ui.Chat(window, "// hidden");
        // Text starting with "//" is refused and answered with the status prompt instead.
        await Ui.Until(() => Ui.Shows(window, "일반 채팅 내용을 입력해 주세요."));
    }

    [AvaloniaFact]
    public async Task The_notice_shows_and_a_withdrawn_participants_lines_go()
    {
        using var teacher = await JoinAsync();
        teacher.Send(new { type = "chat", text = "withdraw me" });
        await Ui.Until(() => Ui.Shows(window, "withdraw me"));
        server.Operator("notice 오늘의 공지");
        // Key 1 is the raw teacher client, so withdrawing it must remove its chat line while the
        // notice appears.
        server.Operator("withdraw 1");
        await Ui.Until(() => Ui.Shows(window, "오늘의 공지") && !Ui.Shows(window, "withdraw me"));
    }

    [AvaloniaFact]
    public async Task The_participants_list_names_everyone()
    {
        using var teacher = await JoinAsync();
        Ui.Click(Ui.Button(window, "참여자"));
        var list = Ui.All<ListBox>(window.OwnedWindows.Single()).Single();
        // Names are listed teacher first, then student.
        Assert.Equal(["강사", "학생"], list.ItemsSource!.Cast<string>());
    }

    [AvaloniaFact]
    public async Task An_invitation_shows_the_voice_button_which_accepts_and_stops()
    {
        using var teacher = await JoinAsync();
        // Key 2 is the student's key here.
        teacher.Send(new { type = "manage", key = 2, action = "invite" });
        await Ui.Until(() => Ui.All<Button>(window).Any(button => button.Content is "음성 참여 수락" && button.IsEffectivelyVisible));
        Ui.Click(Ui.Button(window, "음성 참여 수락"));
        // Accepting must make the next room message list exactly one caster.
        await teacher.Next("room", room => room["casters"]!.AsArray().Count == 1);
        await Ui.Until(() => Ui.All<Button>(window).Any(button => button.Content as string == "음성 참여 종료"));
        Ui.Click(Ui.Button(window, "음성 참여 종료"));
        // Ending the voice must send a caster-reset to the teacher.
        await teacher.Next("caster-reset");
        await Ui.Until(() => !Ui.All<Button>(window).Any(button => button.Content is "음성 참여 종료" or "음성 참여 수락" && button.IsVisible));
    }

    [AvaloniaFact]
    public async Task The_settings_menu_refreshes_a_live_broadcast()
    {
        using var teacher = await JoinAsync();
        teacher.Send(new { type = "screen", width = 1280, height = 720, image = Jpeg(SKColors.Green) });
        // Reflection reads the private field named "student", so renaming that field breaks this
        // test.
        var session = (ReceiverSession)typeof(LectureWindow).GetField("student", System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.Instance)!.GetValue(window)!;
        await Ui.Until(() => session.State.Snapshot.Ready);
        var frames = 0;
        // Frames are counted only from here on, after the green frame has already made the screen
        // ready.
        session.Screen.FrameReady += _ => frames++;
        Ui.Click(Ui.Button(window, "SettingsPanelToggle"));
        // The settings toggle opens a ContextMenu that takes focus, and the test finds it through
        // the focused element. It must hold exactly one MenuItem.
        var menu = (ContextMenu)TopLevel.GetTopLevel(window)!.FocusManager!.GetFocusedElement()!;
        var refresh = menu.Items.Cast<MenuItem>().Single();
        Assert.True(refresh.IsEnabled);
        refresh.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        // Refresh must deliver one more frame without the teacher sending another.
        await Ui.Until(() => frames == 1);
    }

    [AvaloniaFact]
    public async Task The_window_closes_when_the_operator_closes_the_lecture()
    {
        using var teacher = await JoinAsync();
        var closed = false;
        window.Closed += (_, _) => closed = true;
        // The close command must close the student's window.
        server.Operator("close 강의가 끝났습니다.");
        await Ui.Until(() => closed);
    }

    [AvaloniaFact]
    public async Task A_wrong_token_or_an_unreachable_server_ends_in_the_failure_status()
    {
        var other = new LectureWindow();
        other.Show();
        window.Show();
        // A wrong token and port 1, where nothing listens, must both end in the same failure text.
        _ = window.JoinAsync(server.StudentLink.Replace("token=ss", "token=wrong"));
        _ = other.JoinAsync("lansalin2027://join?server=127.0.0.1:1&room=R1&token=ss&name=x");
        await Ui.Until(() => Ui.Shows(window, Failed) && Ui.Shows(other, Failed));
        other.Close();
    }

    private const string Failed = "강의에 접속하지 못했습니다. 웹사이트에서 다시 입장해 주세요.";
}
