/*
 * Sends sound end to end. A BroadcastSession teacher and a ReceiverSession student join one
 * StandInServer per test instance, and LinuxAudio plays through a PulseAudio server. JoinAsync
 * connects the teacher, starts the student's run loop without awaiting it, and waits until the
 * room lists two participants. The sessions and any LinuxAudio go into owned and are disposed
 * before the server in Dispose. Loudness is the peak absolute sample and is compared with
 * thresholds rather than exact values.
 */
using System.Diagnostics;
using LansaLin.Broadcast.Media;
using LansaLin.Broadcast.Transport;
using LansaLin.Receiver;
using LansaLin.Ubuntu;

namespace LansaLin.Tests;

/// <summary>
/// Sound through the sessions and the stand-in server, and through LinuxAudio on the headless
/// PulseAudio that stubs/hosts.sh starts.
/// </summary>
public sealed class SoundJobTests : IDisposable
{
    private readonly StandInServer server = new();
    private readonly List<IAsyncDisposable> owned = [];

    public void Dispose()
    {
        // xUnit's Dispose is synchronous, so each async disposal is blocked on in turn. The
        // student comes before the teacher because of the order they were added.
        foreach (var part in owned) part.DisposeAsync().AsTask().Wait();
        server.Dispose();
    }

    /// <summary>
    /// Builds 960 samples of a 440 Hz sine at 48 kHz, which is 20 ms. With the default amplitude of
    /// 8000, a threshold of 4000 means at least half of the peak arrived.
    /// </summary>
    internal static short[] Tone(int amplitude = 8000) =>
        Enumerable.Range(0, 960).Select(i => (short)(amplitude * Math.Sin(i * 2 * Math.PI * 440 / 48000))).ToArray();

    /// <summary>
    /// DefaultIfEmpty makes an empty sequence give 0 instead of throwing from Max.
    /// </summary>
    private static double Loudness(IEnumerable<short> samples) => samples.Select(s => Math.Abs((double)s)).DefaultIfEmpty().Max();

    private async Task<(BroadcastSession Teacher, ReceiverSession Student)> JoinAsync()
    {
        var teacher = await BroadcastSession.ConnectAsync(server.TeacherLink, default);
        var student = new ReceiverSession();
        owned.AddRange([student, teacher]);
        // The run task is discarded, so a failing join shows up only as the wait below timing out.
        _ = student.RunAsync(JoinRequest.Parse(server.StudentLink));
        // The null-conditional operator covers the time before the first room snapshot exists.
        await Ui.Until(() => teacher.Room.ReadSnapshot(-1)?.Participants.Length == 2);
        return (teacher, student);
    }

    [Fact]
    public async Task A_broadcasting_teachers_tone_arrives_decoded_in_the_students_mixer()
    {
        var (teacher, student) = await JoinAsync();
        var mixer = new PcmMixer();
        student.Audio.Samples += mixer.Add;
        await teacher.StartAsync(InkLayer.Blank(), default);
        using var encoder = new BroadcastOpusEncoder();
        // Twenty-five frames give 500 ms of tone. A read of 9600 samples then sees up to the last
        // 200 ms of it.
        for (var i = 0; i < 25; i++) teacher.OfferAudio(encoder.Encode(Tone(), 0));
        await Ui.Until(() => Loudness(mixer.Read(9600)) > 4000);
    }

    [Fact]
    public async Task An_accepted_students_voice_reaches_the_teacher_until_revoked()
    {
        var (teacher, student) = await JoinAsync();
        var heard = new List<short>();
        uint? reset = null;
        teacher.IncomingAudio += (_, samples) => { lock (heard) heard.AddRange(samples); };
        teacher.IncomingCasterReset += caster => reset = caster;
        // Single assumes exactly one participant can be invited; the student is the only one shown
        // taking the voice steps that follow.
        var key = teacher.Room.ReadSnapshot(-1)!.Participants.Single(p => p.CanInvite).Key;
        await teacher.ManageParticipantAsync(key, ParticipantAction.Invite);
        await Ui.Until(() => student.Voice.Snapshot.Invited);
        // The student accepts the generation it was invited under.
        await student.AcceptVoiceAsync(student.Voice.Snapshot.Generation);
        await Ui.Until(() => student.Voice.Snapshot.CanSend);
        using var encoder = new MicrophoneEncoder();
        var voice = student.Voice.Snapshot;
        for (var i = 0; i < 25; i++)
            await student.SendMicrophoneAsync(encoder.Encode(Tone(), (ushort)voice.Slot), voice.Generation, default);
        await Ui.Until(() => { lock (heard) return Loudness(heard) > 4000; });
        await teacher.ManageParticipantAsync(key, ParticipantAction.Revoke);
        // Revoking must do two things: raise IncomingCasterReset for the student's key, and stop
        // the student allowing the old generation.
        await Ui.Until(() => reset == key && !student.Voice.Allows(voice.Generation));
    }

    [Fact]
    public async Task LinuxAudio_plays_the_mixer_at_its_volume_and_sends_the_teachers_microphone()
    {
        var (teacher, student) = await JoinAsync();
        using var monitor = new GstPipeline(
            "pulsesrc device=@DEFAULT_MONITOR@ ! audioconvert ! audio/x-raw,format=S16LE,rate=48000,channels=1 ! appsink name=out max-buffers=3 drop=true", "out");
        // The speaker starts once the monitor runs: a monitor joining the sink upsets a playing stream's timing.
        await Ui.Until(() => monitor.Pull(1 << 20) is not null);
        var statuses = new List<string>();
        var speaker = new LinuxAudio(statuses.Add);
        owned.Add(speaker);
        // The quietest and loudest peaks of the monitor's buffers while a fifth of a second of tone plays (NaN for none).
        (double Quietest, double Loudest) Heard()
        {
            var clock = Stopwatch.StartNew();
            var peaks = new List<double>();
            while (clock.ElapsedMilliseconds < 200)
            {
                // Each pass adds another 20 ms tone, so the speaker keeps playing while the
                // monitor is sampled.
                speaker.Mixer.Add(1, Tone());
                if (monitor.Pull(1 << 20) is { } bytes)
                    peaks.Add(Loudness(Enumerable.Range(0, bytes.Length / 2).Select(j => BitConverter.ToInt16(bytes, j * 2))));
            }
            // When no buffer arrived in the 200 ms window, NaN makes every comparison at the call
            // sites false, so the wait keeps polling.
            return peaks.Count == 0 ? (double.NaN, double.NaN) : (peaks.Min(), peaks.Max());
        }
        // A quietest peak above 6000 of the tone's 8000 means every sampled buffer carried tone,
        // not just some of them.
        await Ui.Until(() => Heard().Quietest > 6000);
        speaker.OutputLevel.Volume = 25;
        // At volume 25 the expected peak is near 2000 of 8000. The range 1000 to 3000 requires
        // both the quietest and the loudest buffer to fall inside it.
        await Ui.Until(() => Heard() is (> 1000, < 3000));
        speaker.Muted = true;
        await Ui.Until(() => Heard().Loudest < 100);
        var received = new List<short>();
        student.Audio.Samples += (_, samples) => { lock (received) received.AddRange(samples); };
        await teacher.StartAsync(InkLayer.Blank(), default);
        speaker.SetSources(true, false, teacher, null);
        speaker.Muted = false;
        // Calling Heard in the condition keeps the mixer fed and the monitor drained while the
        // student's received samples are checked.
        await Ui.Until(() => { Heard(); lock (received) return Loudness(received) > 1000; });
        // No status may have been reported during the whole run.
        Assert.Empty(statuses);
    }

    [Fact]
    public async Task Without_a_sound_server_the_status_says_the_speaker_is_unavailable()
    {
        // The old value is put back in finally. If it was unset, it is restored as an empty
        // string.
        var real = Environment.GetEnvironmentVariable("PULSE_SERVER");
        // A socket path that does not exist leaves LinuxAudio with no sound server to reach.
        setenv("PULSE_SERVER", "unix:/nonexistent", 1);
        try
        {
            string? status = null;
            var speaker = new LinuxAudio(value => status = value);
            owned.Add(speaker);
            await Ui.Until(() => status == "스피커를 사용할 수 없습니다. Ubuntu 소리 설정과 설치 안내를 확인해 주세요.");
        }
        finally { setenv("PULSE_SERVER", real ?? "", 1); }
    }

    // GStreamer reads the native environment, which Environment.SetEnvironmentVariable leaves alone.
    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);
}
