/*
 * Runs the student's side of a lecture. RunAsync connects as "student" and sends each message type
 * to one part: Screen, Whiteboard, State, Voice or Audio. These parts keep at most the newest
 * snapshot and pass everything else on through events, on the reading thread. The send methods go
 * through the same link and throw before it exists. DisposeAsync cancels the lifetime token, so
 * the read ends quietly without a Status report.
 */
namespace LansaLin.Receiver;

/// <summary>
/// The student's connection to the lecture. RunAsync reads until the connection ends; every part
/// raises its events on that reading thread.
/// </summary>
internal sealed class ReceiverSession : IAsyncDisposable
{
    /// <summary>
    /// Shown when the connection fails or ends before any welcome.
    /// </summary>
    private const string Failed = "강의에 접속하지 못했습니다. 웹사이트에서 다시 입장해 주세요.";
    /// <summary>
    /// Cancels both connecting and reading; once it is cancelled, failures are no longer reported.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly CasterDecoders decoders = new();
    /// <summary>
    /// Null until ConnectAsync in RunAsync completes.
    /// </summary>
    private LectureLink? link;
    internal ScreenFeed Screen { get; } = new();
    internal WhiteboardState Whiteboard { get; } = new();
    internal LectureState State { get; } = new();
    internal VoiceState Voice { get; } = new();
    internal LectureSound Audio { get; } = new();
    internal event Action<string>? Status;
    internal event Action? LectureClosed;

    /// <summary>
    /// Reports a failed connection and the end of the connection through Status and never throws.
    /// </summary>
    internal async Task RunAsync(JoinRequest request)
    {
        // Chooses between Failed and the disconnect messages, and gates LectureClosed so a closed
        // reply before any welcome raises no event.
        var welcomed = false;
        try
        {
            link = await LectureLink.ConnectAsync(request, "student", lifetime.Token);
            while (await link.ReadAsync(lifetime.Token) is { } message)
            {
                switch (message.Type)
                {
                    case "welcome":
                        welcomed = true;
                        Status?.Invoke("강의에 연결되었습니다.");
                        break;
                    case "closed":
                        // Reading goes on after closed; the loop ends only when the link returns
                        // null.
                        if (welcomed) LectureClosed?.Invoke();
                        break;
                    case "state":
                        // Participants are reduced to key and name; missing lists and notices
                        // become empty.
                        State.Update(new LectureSnapshot(message.Ready, message.CanChat, message.Notice ?? "",
                            (message.Participants ?? []).Select(p => new LectureParticipant(p.Key, p.Name)).ToArray()));
                        break;
                    case "chat":
                        // Every chat read here is public: it is not a whisper, and its Recipient
                        // is everyone (uint.MaxValue).
                        State.Receive(new ChatMessage(message.Sender, message.Name ?? "", message.Text ?? "", false, uint.MaxValue));
                        break;
                    case "chat-remove":
                        State.Remove(message.Sender);
                        break;
                    case "screen":
                        // The raw BGRA is left empty; the frame carries only the encoded image,
                        // which takes precedence.
                        Screen.Show(new ScreenFrame(message.Width, message.Height, [], message.Image));
                        break;
                    case "board":
                        Whiteboard.Replace(message.Shapes ?? []);
                        break;
                    case "voice":
                        Voice.Update(new VoiceSnapshot(message.Invited, message.Accepted, message.Generation, message.Slot));
                        break;
                    case "audio":
                        // Each caster keeps its own decoder; missing data is passed as an empty
                        // packet.
                        Audio.Play(message.Caster, decoders.Decode(message.Caster, message.Data ?? []));
                        break;
                    case "caster-reset":
                        // The old decoder is dropped before listeners hear of the reset, so the
                        // caster's next packet starts a fresh stream.
                        decoders.Reset(message.Caster);
                        Audio.Reset(message.Caster);
                        break;
                }
            }
            // Reached only when the connection ends cleanly rather than by an exception.
            Status?.Invoke(welcomed ? "강의 연결이 종료됐습니다. 웹에서 다시 입장해 주세요." : Failed);
        }
        catch when (lifetime.IsCancellationRequested) { }
        catch { Status?.Invoke(welcomed ? "강의 연결이 끊어졌습니다. 웹에서 다시 입장해 주세요." : Failed); }
    }

    /// <summary>
    /// Not async, so with no link this throws at the call instead of returning a failed task.
    /// </summary>
    private Task SendAsync(object message) =>
        link?.SendAsync(message) ?? throw new InvalidOperationException("강의에 연결되지 않았습니다.");

    internal Task SendChatAsync(string text) => SendAsync(new { type = "chat", text });

    internal Task AcceptVoiceAsync(int generation) => SendAsync(new { type = "voice-accept", generation });

    internal Task StopVoiceAsync() => SendAsync(new { type = "voice-stop" });

    internal Task RefreshAsync() => SendAsync(new { type = "refresh" });

    /// <summary>
    /// WaitAsync stops only the waiting; a packet already queued is still written.
    /// </summary>
    internal Task SendMicrophoneAsync(MicrophonePacket packet, int generation, CancellationToken cancellation) =>
        SendAsync(new { type = "mic", generation, slot = packet.Slot, data = packet.Data }).WaitAsync(cancellation);

    public async ValueTask DisposeAsync()
    {
        // Cancelled before the link is disposed, so RunAsync sees cancellation and stays silent.
        lifetime.Cancel();
        if (link != null) await link.DisposeAsync();
    }
}

/// <summary>
/// Passes each frame straight to FrameReady without keeping it.
/// </summary>
internal sealed class ScreenFeed
{
    internal event Action<ScreenFrame>? FrameReady;
    internal void Show(ScreenFrame frame) => FrameReady?.Invoke(frame);
}

/// <summary>
/// The lecture's state and public chat as the server sends them.
/// </summary>
internal sealed class LectureState
{
    /// <summary>
    /// Before any state message: no live broadcast, chat off, no notice, no participants.
    /// </summary>
    private LectureSnapshot snapshot = new(false, false, "", []);
    internal LectureSnapshot Snapshot => Volatile.Read(ref snapshot);
    internal event Action<ChatMessage>? Message;
    internal event Action<uint>? PublicChatRemoved;
    internal event Action<LectureSnapshot>? Changed;

    internal void Update(LectureSnapshot next)
    {
        // Written before Changed, so handlers reading Snapshot see the new state.
        Volatile.Write(ref snapshot, next);
        Changed?.Invoke(next);
    }

    /// <summary>
    /// Chat is not stored; a handler added later never sees earlier messages.
    /// </summary>
    internal void Receive(ChatMessage message) => Message?.Invoke(message);

    internal void Remove(uint sender) => PublicChatRemoved?.Invoke(sender);
}

internal sealed class VoiceState
{
    /// <summary>
    /// Before any voice message: not invited, generation 0, slot 0, so Allows is false for every
    /// generation.
    /// </summary>
    private VoiceSnapshot snapshot = new(false, false, 0, 0);
    internal VoiceSnapshot Snapshot => Volatile.Read(ref snapshot);
    internal event Action? Changed;

    /// <summary>
    /// True while the student may send and that generation is the current one.
    /// </summary>
    internal bool Allows(int generation) => Snapshot.Allows(generation);

    internal void Update(VoiceSnapshot next)
    {
        // Written before Changed, as in LectureState.Update, so handlers see the new snapshot.
        Volatile.Write(ref snapshot, next);
        Changed?.Invoke();
    }
}

/// <summary>
/// The casters' decoded sound.
/// </summary>
internal sealed class LectureSound
{
    internal event Action<uint, short[]>? Samples;
    internal event Action<uint>? CasterReset;
    /// <summary>
    /// Samples and resets are passed on as they come; mixing is left to the handlers.
    /// </summary>
    internal void Play(uint caster, short[] samples) => Samples?.Invoke(caster, samples);
    internal void Reset(uint caster) => CasterReset?.Invoke(caster);
}
