using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using LansaLin.Broadcast.Transport;

namespace LansaLin.Receiver;

/// <summary>
/// Any message from the lecture server; each type fills only its own fields.
/// </summary>
internal sealed class LectureMessage
{
    public string Type { get; init; } = "";
    public uint Self { get; init; }
    public uint Sender { get; init; }
    public uint Caster { get; init; }
    public string? Reason { get; init; }
    public string? Name { get; init; }
    public string? Text { get; init; }
    public string? Notice { get; init; }
    public bool Ready { get; init; }
    public bool CanChat { get; init; }
    public bool Invited { get; init; }
    public bool Accepted { get; init; }
    public int Generation { get; init; }
    public int Slot { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public TeacherParticipant[]? Participants { get; init; }
    public uint[]? Casters { get; init; }
    public BoardShape[]? Shapes { get; init; }
    public byte[]? Image { get; init; }
    public byte[]? Data { get; init; }
}

/// <summary>
/// One TCP connection to the lecture server, one line of UTF-8 JSON a message each way. Sends are
/// queued and written in order by a single writer, so no caller blocks another.
/// </summary>
internal sealed class LectureLink : IAsyncDisposable
{
    private readonly TcpClient client;
    private readonly StreamReader reader;
    private readonly Channel<(byte[] Line, TaskCompletionSource Sent)> outbox =
        Channel.CreateUnbounded<(byte[], TaskCompletionSource)>(new() { SingleReader = true });
    private readonly Task writer;

    private LectureLink(TcpClient client)
    {
        this.client = client;
        reader = new StreamReader(client.GetStream(), Encoding.UTF8);
        writer = WriteAsync(client.GetStream());
    }

    /// <summary>
    /// Connects and says hello as that role.
    /// </summary>
    internal static async Task<LectureLink> ConnectAsync(JoinRequest request, string role, CancellationToken cancellation)
    {
        var client = new TcpClient { NoDelay = true };
        try { await client.ConnectAsync(request.Host, request.Port, cancellation); }
        catch { client.Dispose(); throw; }
        var link = new LectureLink(client);
        _ = link.SendAsync(new { type = "hello", role, room = request.Room, token = request.Token, name = request.Name });
        return link;
    }

    /// <summary>
    /// Completes once the line is written; fails once the connection has ended.
    /// </summary>
    internal Task SendAsync(object message)
    {
        var sent = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!outbox.Writer.TryWrite(([.. JsonSerializer.SerializeToUtf8Bytes(message), (byte)'\n'], sent)))
            sent.SetException(new IOException("강의 연결이 종료됐습니다."));
        return sent.Task;
    }

    /// <summary>
    /// The next message, or null once the connection has ended.
    /// </summary>
    internal async Task<LectureMessage?> ReadAsync(CancellationToken cancellation = default) =>
        await reader.ReadLineAsync(cancellation) is { } line
            ? JsonSerializer.Deserialize<LectureMessage>(line, JsonSerializerOptions.Web) : null;

    private async Task WriteAsync(Stream stream)
    {
        await foreach (var (line, sent) in outbox.Reader.ReadAllAsync())
        {
            try
            {
                await stream.WriteAsync(line);
                sent.SetResult();
            }
            catch (Exception exception)
            {
                // What is still queued fails the same way once the writer is completed.
                outbox.Writer.TryComplete();
                sent.SetException(exception);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        outbox.Writer.TryComplete();
        client.Dispose();
        await writer;
    }
}
