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
        await teacher.Next("room");
        window.Show();
        _ = window.JoinAsync(server.StudentLink);
        await Ui.Until(() => Ui.Shows(window, "연결되었습니다. 강사의 방송을 기다리고 있습니다."));
        Assert.True(Ui.Shows(window, "학생"));
        return teacher;
    }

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
        teacher.Send(new { type = "board", shapes = new[] { new { style = (int)ShapeStyle.RectangleFill,
            points = new[] { new { x = 0, y = 0 }, new { x = 640, y = 720 } }, color = 0xFF0000FFu, size = 1, text = "", font = "" } } });
        var surface = Ui.All<ReceiverSurface>(window).Single();
        await Ui.Until(() => surface.Board?.Snapshot.Length == 1);
        await Ui.Until(() => Ui.Pixel(window, surface, surface.Bounds.Width / 2 + 20, surface.Bounds.Height / 2)
            is { R: > 200, B: < 60 });
        Assert.Equal(Colors.Blue, Ui.Pixel(window, surface, surface.Bounds.Width / 2 - 20, surface.Bounds.Height / 2));
        Ui.Click(Ui.Button(window, "FitStage"));
        Assert.Equal(1280, surface.Width);
    }

    [AvaloniaFact]
    public async Task Public_chat_goes_both_ways_renders_the_html_subset_and_refuses_slashes()
    {
        using var teacher = await JoinAsync();
        Ui.Chat(window, "<b>hi</b>");
        var message = await teacher.Next("chat");
        while ((uint)message["sender"]! == 0) message = await teacher.Next("chat");
        Assert.Equal("&lt;b&gt;hi&lt;/b&gt;", (string?)message["text"]);
        teacher.Send(new { type = "chat", text = "a <b>bold</b> word" });
        await Ui.Until(() => Ui.Shows(window, "a bold word"));
        Assert.Contains(Ui.All<TextBlock>(window).SelectMany(block => block.Inlines ?? []).OfType<Avalonia.Controls.Documents.Span>().SelectMany(root => root.Inlines).OfType<Avalonia.Controls.Documents.Span>(), span => span.FontWeight == FontWeight.Bold);
        await Ui.Until(() => Ui.All<ChatInput>(window).Single().IsEnabled);
        Ui.Chat(window, "// hidden");
        await Ui.Until(() => Ui.Shows(window, "일반 채팅 내용을 입력해 주세요."));
    }
}
