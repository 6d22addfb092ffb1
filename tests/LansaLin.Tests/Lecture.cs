/*
 * Helpers shared by the UI and server tests. StandInServer runs LectureServer as a child process
 * and reads a teacher link and a student link from its output. RawClient talks to that server
 * directly as newline-delimited JSON over TCP, joining by parsing a link and sending hello with
 * its token; tests then wait on Next for particular message types. Ui polls, searches and drives
 * Avalonia headless windows, and its Until lets queued UI work run while waiting. The assembly
 * attribute makes all test classes run one after another.
 */
using Avalonia;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.VisualTree;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LansaLin.Tests;

/// <summary>
/// The stand-in lecture server (stubs/LectureServer) for one test, with its operator's input.
/// </summary>
internal sealed class StandInServer : IDisposable
{
    /// <summary>
    /// Starts the server DLL from the test output folder with fixed arguments, keeping standard
    /// input and output for talking to it.
    /// </summary>
    private readonly Process process = Process.Start(new ProcessStartInfo("dotnet",
        [Path.Combine(AppContext.BaseDirectory, "LectureServer.dll"), "0", "R1", "tt", "ss"])
        { RedirectStandardInput = true, RedirectStandardOutput = true })!;
    internal string TeacherLink { get; }
    internal string StudentLink { get; }

    internal StandInServer()
    {
        // The server prints the teacher link first and the student link second, each as the second
        // space-separated word; the constructor blocks until both lines arrive.
        TeacherLink = process.StandardOutput.ReadLine()!.Split(' ')[1];
        StudentLink = process.StandardOutput.ReadLine()!.Split(' ')[1];
    }

    /// <summary>
    /// Writes one command line to the server's standard input.
    /// </summary>
    internal void Operator(string command) => process.StandardInput.WriteLine(command);

    /// <summary>
    /// A raw client that has said hello with that link's token.
    /// </summary>
    internal RawClient Join(string link, string name = "raw") => new(link, name);

    /// <summary>
    /// Kills the server process without waiting for it to exit.
    /// </summary>
    public void Dispose() => process.Kill();
}

internal sealed class RawClient : IDisposable
{
    private readonly TcpClient client;
    private readonly StreamReader reader;

    internal RawClient(string link, string name)
    {
        // Host and port come from the link, and the link's host part is passed as the second
        // argument; it also picks the hello role.
        var request = LansaLin.Receiver.JoinRequest.Parse(link, new Uri(link).Host);
        client = new TcpClient(request.Host, request.Port);
        reader = new StreamReader(client.GetStream(), Encoding.UTF8);
        // The hello goes out before anything else and carries the room and token parsed from the
        // link.
        Send(new { type = "hello", role = new Uri(link).Host == "teach" ? "teacher" : "student",
            room = request.Room, token = request.Token, name });
    }

    /// <summary>
    /// One JSON object per line: serialized UTF-8 followed by a newline, written in a single call.
    /// </summary>
    internal void Send(object message) =>
        client.GetStream().Write([.. JsonSerializer.SerializeToUtf8Bytes(message), (byte)'\n']);

    /// <summary>
    /// The next message of that type that matches, skipping others.
    /// </summary>
    internal async Task<JsonNode> Next(string type, Func<JsonNode, bool>? match = null)
    {
        // The ten seconds cover the whole wait, not each line; when they run out, the read is
        // cancelled and the test fails.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var message = JsonNode.Parse((await reader.ReadLineAsync(timeout.Token))!)!;
            // Lines of other types, or ones the match rejects, are read and discarded, so a later
            // Next cannot see them.
            if ((string?)message["type"] == type && match?.Invoke(message) != false) return message;
        }
    }

    public void Dispose() => client.Dispose();
}

internal static class Ui
{
    /// <summary>
    /// Waits, running the UI where called on its thread, until the condition holds, or fails after
    /// ten seconds.
    /// </summary>
    internal static async Task Until(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            // Fails the test once ten seconds have passed.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "timed out");
            // When this runs on the UI thread, nothing else would process queued dispatcher work,
            // so it is run here between checks.
            if (Dispatcher.UIThread.CheckAccess()) Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    internal static IEnumerable<T> All<T>(ILogical root) => root.GetLogicalDescendants().OfType<T>();

    /// <summary>
    /// A block with inlines is read through them; otherwise its plain Text is used.
    /// </summary>
    internal static string Text(TextBlock block) => block.Inlines is { Count: > 0 } inlines ? Text(inlines) : block.Text ?? "";

    /// <summary>
    /// Joins run texts, descending into spans; other inlines contribute nothing.
    /// </summary>
    private static string Text(InlineCollection inlines) =>
        string.Concat(inlines.Select(inline => inline is Span span ? Text(span.Inlines) : (inline as Run)?.Text));

    /// <summary>
    /// True only if a visible block's whole flattened text matches exactly.
    /// </summary>
    internal static bool Shows(ILogical root, string text) =>
        All<TextBlock>(root).Any(block => block.IsEffectivelyVisible && Text(block) == text);

    /// <summary>
    /// Matches on string content, control name or automation name; First throws if no button
    /// matches.
    /// </summary>
    internal static Button Button(ILogical root, string textOrName) =>
        All<Button>(root).First(button => button.Content as string == textOrName || button.Name == textOrName
            || Avalonia.Automation.AutomationProperties.GetName(button) == textOrName);

    /// <summary>
    /// The rendered colour at a point of the control.
    /// </summary>
    internal static Avalonia.Media.Color Pixel(Window window, Control control, double x, double y)
    {
        // Layout runs first so that the translated point reflects current positions.
        window.UpdateLayout();
        var point = control.TranslatePoint(new(x, y), window)!.Value;
        using var frame = window.CaptureRenderedFrame()!;
        using var buffer = frame.Lock();
        // The point is truncated to whole pixels and read as one 32-bit value from the captured
        // frame.
        var value = (uint)System.Runtime.InteropServices.Marshal.ReadInt32(buffer.Address + (int)point.Y * buffer.RowBytes + (int)point.X * 4);
        // For RGBA bytes the little-endian value has red in its lowest byte, so the channels are
        // reordered; any other format is read as B, G, R, A, which FromUInt32 already takes as
        // ARGB.
        return buffer.Format == Avalonia.Platform.PixelFormat.Rgba8888
            ? Avalonia.Media.Color.FromArgb((byte)(value >> 24), (byte)value, (byte)(value >> 8), (byte)(value >> 16))
            : Avalonia.Media.Color.FromUInt32(value);
    }

    /// <summary>
    /// Raises Click directly on the button, without any pointer input.
    /// </summary>
    internal static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));

    /// <summary>
    /// Types into the chat composer and presses its send button.
    /// </summary>
    internal static void Chat(ILogical root, string text)
    {
        // Single throws unless exactly one composer is present.
        All<LansaLin.Receiver.Mac.ChatInput>(root).Single().Text = text;
        // The send button is found by its label, 전송.
        Click(Button(root, "전송"));
    }
}
