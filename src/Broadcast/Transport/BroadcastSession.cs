/*
 * Runs the teacher's side of a lecture over one LectureLink. ConnectAsync waits for a welcome and
 * builds the session, whose constructor starts ReadAsync as Completion; that reader feeds room and
 * chat messages into Room and decoded caster sound to the events, all on the reading task.
 * Broadcasting starts with StartAsync, which sends one screen and starts a sender loop.
 * OfferScreen hands frames to that loop through one pending slot and a semaphore, OfferAudio sends
 * packets directly, and StopAsync ends the loop and sends screen-stop.
 */
using LansaLin.Broadcast.Media;
using LansaLin.Receiver;
using SkiaSharp;

namespace LansaLin.Broadcast.Transport;

/// <summary>
/// The teacher's connection to the lecture: the room, chat, voice management, and the broadcast's
/// screen and sound.
/// </summary>
internal sealed class BroadcastSession : IAsyncDisposable
{
    private readonly LectureLink link;
    /// <summary>
    /// One Opus decoder per caster key, used only from the reading task.
    /// </summary>
    private readonly CasterDecoders decoders = new();
    /// <summary>
    /// Released only when the pending slot goes from empty to full, so the sender wakes about once
    /// per frame to take; a wake that finds the slot empty does nothing.
    /// </summary>
    private readonly SemaphoreSlim frameWaiting = new(0);
    /// <summary>
    /// The newest frame not yet sent, or null; swapped atomically by OfferScreen and
    /// SendFramesAsync.
    /// </summary>
    private BgraFrame? pendingFrame;
    private CancellationTokenSource? sending;
    private Task frameSender = Task.CompletedTask;
    internal Room Room { get; }
    /// <summary>
    /// Ends with the connection and never fails.
    /// </summary>
    internal Task Completion { get; }
    internal string? DisconnectReason { get; private set; }
    /// <summary>
    /// True only between StartAsync and StopAsync or DisposeAsync, and only while the reader is
    /// still running.
    /// </summary>
    internal bool IsSending => sending is { IsCancellationRequested: false } && !Completion.IsCompleted;
    internal event Action<uint, short[]>? IncomingAudio;
    internal event Action<uint>? IncomingCasterReset;

    private BroadcastSession(LectureLink link, uint self)
    {
        this.link = link;
        // Room is set before ReadAsync starts, because the reader may update it at once.
        Room = new Room(self);
        Completion = ReadAsync();
    }

    internal static bool IsTeacherLaunch(string launch) => JoinRequest.IsKind(launch, "teach");

    /// <summary>
    /// Throws when the link is not a teach link, the server cannot be reached or it refuses the hello.
    /// </summary>
    internal static async Task<BroadcastSession> ConnectAsync(string launch, CancellationToken cancellation)
    {
        var link = await LectureLink.ConnectAsync(JoinRequest.Parse(launch, "teach"), "teacher", cancellation);
        try
        {
            var welcome = await link.ReadAsync(cancellation);
            // A null reply means the connection ended before any answer; either way the server's
            // reason is used when it gave one.
            if (welcome?.Type != "welcome") throw new IOException(welcome?.Reason ?? "강의 연결이 종료됐습니다.");
            return new BroadcastSession(link, welcome.Self);
        }
        catch
        {
            // The link belongs to the session only on success, so any failure here disposes it
            // before rethrowing.
            await link.DisposeAsync();
            throw;
        }
    }

    private async Task ReadAsync()
    {
        try
        {
            // Ends when the link returns null; unknown message types are skipped.
            while (await link.ReadAsync() is { } message)
            {
                switch (message.Type)
                {
                    case "room":
                        // Each update gets the next revision; missing fields become empty.
                        Room.Update(message.Participants ?? [], message.Casters ?? [], message.Notice ?? "");
                        break;
                    case "chat":
                        Room.Add(new ChatUpdate(message.Sender, message.Name ?? "", message.Text ?? "", null, false));
                        break;
                    case "chat-remove":
                        Room.Add(new ChatUpdate(message.Sender, "", "", null, true));
                        break;
                    case "audio":
                        IncomingAudio?.Invoke(message.Caster, decoders.Decode(message.Caster, message.Data ?? []));
                        break;
                    case "caster-reset":
                        // Dropping the decoder makes that caster's next packet start a fresh Opus
                        // stream.
                        decoders.Reset(message.Caster);
                        IncomingCasterReset?.Invoke(message.Caster);
                        break;
                    case "closed":
                        // The reason is recorded before returning so it is set by the time
                        // Completion ends.
                        DisconnectReason = message.Reason;
                        return;
                }
            }
        }
        catch { }
        finally { await link.DisposeAsync(); }
    }

    internal Task SendChatAsync(string text) => link.SendAsync(new { type = "chat", text });

    internal Task ManageParticipantAsync(uint key, ParticipantAction action) =>
        link.SendAsync(new { type = "manage", key, action = action.ToString().ToLowerInvariant() });

    /// <summary>
    /// Sends the first frame; from then on OfferScreen and OfferAudio send until StopAsync.
    /// </summary>
    internal async Task StartAsync(BgraFrame first, CancellationToken cancellation)
    {
        // The first screen is written before sending exists, so IsSending stays false and
        // OfferScreen refuses frames until then. WaitAsync stops only the waiting; the queued
        // screen is still written.
        await link.SendAsync(Screen(first)).WaitAsync(cancellation);
        sending = new CancellationTokenSource();
        frameSender = SendFramesAsync(sending.Token);
    }

    /// <summary>
    /// Never blocks: the newest frame waits for the sender and replaces an older one still waiting.
    /// False once the broadcast was stopped or the connection ended.
    /// </summary>
    internal bool OfferScreen(BgraFrame frame)
    {
        if (!IsSending) return false;
        if (Interlocked.Exchange(ref pendingFrame, frame) is null) frameWaiting.Release();
        return true;
    }

    private async Task SendFramesAsync(CancellationToken cancellation)
    {
        try
        {
            while (true)
            {
                // Cancellation throws here and the empty catch ends the loop; a failed send ends
                // it the same way.
                await frameWaiting.WaitAsync(cancellation);
                if (Interlocked.Exchange(ref pendingFrame, null) is { } frame) await link.SendAsync(Screen(frame));
            }
        }
        catch { }
    }

    internal void OfferAudio(byte[] packet)
    {
        // The send is not awaited, so a failure is not observed.
        if (IsSending) _ = link.SendAsync(new { type = "audio", data = packet });
    }

    internal async Task StopAsync()
    {
        // The loop is awaited before screen-stop, so no screen from it can be written after the
        // stop.
        sending?.Cancel();
        await frameSender;
        await link.SendAsync(new { type = "screen-stop" });
    }

    /// <summary>
    /// A screen message with the frame as a JPEG.
    /// </summary>
    private static object Screen(BgraFrame frame)
    {
        var info = new SKImageInfo(frame.Width, frame.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        // The pixels are copied, so the encoded image does not hold the frame's buffer.
        using var image = SKImage.FromPixelCopy(info, frame.Pixels.Span, frame.Stride);
        using var jpeg = image.Encode(SKEncodedImageFormat.Jpeg, 80);
        return new { type = "screen", width = frame.Width, height = frame.Height, image = jpeg.ToArray() };
    }

    public async ValueTask DisposeAsync()
    {
        sending?.Cancel();
        // Disposing the link ends the pending read, which lets Completion finish before it is
        // awaited.
        await link.DisposeAsync();
        await Completion;
        await frameSender;
    }
}
