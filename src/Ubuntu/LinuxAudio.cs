/*
 * Runs two background loops: one mixes 20 ms of 48 kHz mono audio per tick and plays it through a
 * GStreamer pipeline to PulseAudio, the other captures microphone or PC sound and sends encoded
 * frames. SetSources decides what capture should do by publishing a Target into a MicrophoneGate;
 * the capture loop leases the current target and rebuilds its pipeline and encoders whenever that
 * target changes or is withdrawn. A sending teacher broadcast gets the audio first, otherwise a
 * permitted student voice channel. Disposal stops both loops and waits for them.
 */
using LansaLin.Broadcast.Media;
using LansaLin.Broadcast.Transport;
using LansaLin.Receiver;

namespace LansaLin.Ubuntu;

internal sealed class LinuxAudio : IAsyncDisposable
{
    private readonly Task playback;
    private readonly Task microphone;
    private Task? disposal;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Holds the wanted capture target; changing it cancels the running capture so RecordAsync
    /// restarts with the new one.
    /// </summary>
    private readonly MicrophoneGate<Target> captureGate = new();
    private readonly object disposalGate = new();
    internal PcmMixer Mixer { get; } = new();
    internal MicrophoneLevel SendLevel { get; } = new();
    internal MicrophoneLevel OutputLevel { get; } = new();
    internal event Action<string>? Status;
    private bool muted;
    /// <summary>
    /// Read on every playback tick without a lock; muting zeroes samples after the output meter has
    /// measured them.
    /// </summary>
    internal bool Muted { set => Volatile.Write(ref muted, value); }
    internal LinuxAudio(Action<string> status)
    {
        Status += status;
        playback = Task.Run(PlayAsync);
        microphone = Task.Run(RecordAsync);
    }
    internal void SetMicrophone(bool enabled, BroadcastSession? teacher = null, ReceiverSession? student = null)
        => SetSources(enabled, false, teacher, student);
    /// <summary>
    /// Publishes a new capture target, or null when nothing should be captured. Target is a record,
    /// so an equal result leaves the running capture alone instead of restarting it.
    /// </summary>
    internal void SetSources(bool microphone, bool pcSound, BroadcastSession? teacher, ReceiverSession? student)
        => captureGate.Update(() => {
            VoiceSnapshot? voice = student?.Voice.Snapshot;
            bool sending = teacher?.IsSending ?? false;
            // Capture is needed when a sending teacher has a source selected, or when the
            // microphone is on and the student's voice snapshot permits sending; PC sound only
            // counts for the teacher.
            if ((!sending || !(microphone || pcSound)) && (!microphone || voice?.CanSend != true)) return null;
            return new Target(teacher, student, voice, microphone, sending && pcSound);
        });
    private async Task PlayAsync()
    {
        try
        {
            using GstPipeline output = new(
                "appsrc name=speaker is-live=true format=time do-timestamp=true caps=audio/x-raw,format=S16LE,rate=48000,channels=1,layout=interleaved " +
                "max-buffers=10 max-bytes=19200 block=false leaky-type=downstream ! " +
                "queue max-size-buffers=10 max-size-bytes=0 max-size-time=200000000 leaky=downstream ! " +
                "audioconvert ! audioresample ! pulsesink buffer-time=100000 latency-time=20000", "speaker");
            using PeriodicTimer timer = new(TimeSpan.FromMilliseconds(20));
            // Each 20 ms tick pulls 960 samples, exactly 20 ms at 48 kHz mono, matching the appsrc
            // caps.
            while (await timer.WaitForNextTickAsync(lifetime.Token))
            {
                short[] samples = Mixer.Read(960);
                // Measured before muting, so the output meter still moves while muted.
                OutputLevel.Apply(samples);
                if (Volatile.Read(ref muted)) Array.Clear(samples);
                output.Push(samples);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch { Status?.Invoke("스피커를 사용할 수 없습니다. Ubuntu 소리 설정과 설치 안내를 확인해 주세요."); }
    }
    /// <summary>
    /// Repeatedly leases the current target, builds a capture pipeline and an encoder per role, and
    /// cuts the pulled PCM into 960-sample frames until the lease is no longer current or sending
    /// is no longer allowed.
    /// </summary>
    private async Task RecordAsync()
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
            using var lease = captureGate.TryAcquire(lifetime.Token);
            // No target, or a lease still held: poll again after 50 ms.
            if (lease is null) { await Task.Delay(50, lifetime.Token); continue; }
            var target = lease.Value;
            try
            {
                // A target whose permission has lapsed is withdrawn so it is not leased again
                // straight away.
                if (!Allowed(target)) { captureGate.ClearIfCurrent(target); continue; }
                using GstPipeline input = new(AudioCapturePlan.Create(target.Microphone, target.PcSound, target.Teacher is not null), "microphone");
                using BroadcastOpusEncoder? teacherEncoder = target.Teacher is null ? null : new();
                using MicrophoneEncoder? studentEncoder = target.Student is null ? null : new();
                short[] frame = new short[960];
                int filled = 0;
                System.Diagnostics.Stopwatch age = System.Diagnostics.Stopwatch.StartNew();
                while (lease.IsCurrent && Allowed(target))
                {
                    byte[]? bytes = input.Pull(19200, 0, 0);
                    // Empty pulls are tolerated until five seconds pass without data; the
                    // IOException then reaches the catch below, which withdraws the target and
                    // reports a status.
                    if (bytes is null) { if (age.Elapsed > TimeSpan.FromSeconds(5)) throw new IOException(); continue; }
                    else age.Restart();
                    // S16LE samples are two bytes each, so an odd length cannot be split into
                    // whole samples.
                    if (bytes.Length % 2 != 0) throw new InvalidDataException();
                    short[] samples = new short[bytes.Length / 2];
                    Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
                    for (int offset = 0; offset < samples.Length;)
                    {
                        // Frames span pulls: filled carries the partial frame, e.g. with filled 0
                        // a pull of 1500 samples completes one frame and leaves 540 waiting.
                        int count = Math.Min(960 - filled, samples.Length - offset);
                        Array.Copy(samples, offset, frame, filled, count);
                        offset += count; filled += count;
                        if (filled != 960) continue;
                        filled = 0;
                        // Checked per frame so a change of demand or permission stops sending
                        // before the rest of the pull is encoded.
                        if (!lease.IsCurrent || !Allowed(target)) break;
                        SendLevel.Apply(frame);
                        // An active teacher broadcast takes precedence; otherwise the
                        // frame goes out on the student's voice channel if still allowed.
                        if (target.Teacher is { IsSending: true })
                            target.Teacher.OfferAudio(teacherEncoder!.Encode(frame, DateTime.Now.Ticks));
                        else if (target.Student is not null && target.Student.Voice.Allows(target.Voice.Generation))
                            await target.Student.SendMicrophoneAsync(studentEncoder!.Encode(frame, (ushort)target.Voice.Slot), target.Voice.Generation, lease.Token);
                    }
                }
            }
            catch (OperationCanceledException) when (lease.Token.IsCancellationRequested) { }
            catch { captureGate.ClearIfCurrent(target); Status?.Invoke("소리 송출이 중단됐습니다. 입력·출력 장치를 확인한 뒤 송출 소리를 다시 선택해 주세요."); }
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
    }
    /// <summary>
    /// True while the teacher broadcast is sending or the student's voice channel still allows the
    /// generation held in the snapshot.
    /// </summary>
    private static bool Allowed(Target value)
        => value.Teacher?.IsSending == true || value.Student?.Voice.Allows(value.Voice.Generation) == true;
    /// <summary>
    /// Repeat calls share the one disposal task created under the lock.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (disposalGate) return new(disposal ??= DisposeCoreAsync());
    }
    private async Task DisposeCoreAsync()
    {
        // Disposing the gate first blocks new leases and cancels the active one; cancelling
        // lifetime then ends both loops, which are awaited before the mixer and token source are
        // released.
        captureGate.Dispose(); lifetime.Cancel();
        await Task.WhenAll(playback, microphone);
        Mixer.Clear();
        lifetime.Dispose();
    }

    /// <summary>
    /// Compared by value, which lets MicrophoneGate ignore a repeated identical demand.
    /// </summary>
    private sealed record Target(
        BroadcastSession? Teacher, ReceiverSession? Student, VoiceSnapshot? Voice,
        bool Microphone, bool PcSound);
}

/// <summary>Coalesces rapid UI input into one loop and lets a demand change reject queued work.</summary>
internal sealed class MicrophoneGate<T> : IDisposable where T : class
{
    private readonly object gate = new();
    private T? demand;
    private Lease? active;
    private bool disposed;
    /// <summary>
    /// Reads the demand under the lock and, only when it differs from the current one, stores it
    /// and cancels the active lease's token.
    /// </summary>
    internal void Update(Func<T?> readDemand)
    {
        lock (gate)
        {
            if (disposed) return;
            T? next = readDemand();
            if (EqualityComparer<T?>.Default.Equals(demand, next)) return;
            demand = next;
            active?.Cancel();
        }
    }
    /// <summary>
    /// Hands out at most one lease at a time; returns null when disposed, idle, already leased or
    /// shutting down.
    /// </summary>
    internal Lease? TryAcquire(CancellationToken lifetime)
    {
        lock (gate)
        {
            if (disposed || demand is null || active is not null || lifetime.IsCancellationRequested) return null;
            return active = new(this, demand, lifetime);
        }
    }
    /// <summary>
    /// Withdraws the demand only if it is still the same instance that failed, so a newer demand
    /// set meanwhile survives.
    /// </summary>
    internal void ClearIfCurrent(T failed)
    {
        lock (gate)
        {
            if (!ReferenceEquals(demand, failed)) return;
            demand = null;
            active?.Cancel();
        }
    }
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            demand = null;
            active?.Cancel();
        }
    }
    /// <summary>
    /// One run against a demand value; its token is linked to the caller's lifetime and is
    /// cancelled when the demand changes or is withdrawn.
    /// </summary>
    internal sealed class Lease : IDisposable
    {
        private readonly MicrophoneGate<T> owner;
        private readonly CancellationTokenSource cancellation;
        private bool disposed;
        internal T Value { get; }
        internal CancellationToken Token { get; }
        internal Lease(MicrophoneGate<T> owner, T value, CancellationToken lifetime)
        {
            this.owner = owner; Value = value;
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            Token = cancellation.Token;
        }
        /// <summary>
        /// False once the lease or gate is disposed, the demand is replaced, or the token is
        /// cancelled.
        /// </summary>
        internal bool IsCurrent { get { lock (owner.gate) return !disposed && !owner.disposed && ReferenceEquals(owner.demand, Value) && !Token.IsCancellationRequested; } }
        internal void Cancel() => cancellation.Cancel();
        /// <summary>
        /// Frees the gate's active slot so the next TryAcquire can succeed; clearing it under the
        /// gate's lock means the gate never cancels this source after disposal.
        /// </summary>
        public void Dispose()
        {
            lock (owner.gate)
            {
                if (disposed) return;
                disposed = true;
                if (ReferenceEquals(owner.active, this)) owner.active = null;
                cancellation.Dispose();
            }
        }
    }
}
