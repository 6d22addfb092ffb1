/*
 * Checks the rules beneath sessions and sound: JoinRequest parsing, VoiceState generations, Room
 * revisions and chat draining, BroadcastSession start and stop after a refused token, PcmMixer
 * summing and its size cap, and volume and Opus frame size. Most tests build these objects
 * directly, and only the hello test goes through StandInServer.
 */
using LansaLin.Broadcast.Media;
using LansaLin.Broadcast.Transport;
using LansaLin.Receiver;
using LansaLin.Ubuntu;

namespace LansaLin.Tests;

/// <summary>
/// The rules under the sessions and the sound: links, voice generations, room revisions, the
/// broadcast's end, a refused hello, and mixing.
/// </summary>
public sealed class SessionRulesTests
{
    [Fact]
    public void A_join_link_is_parsed_and_anything_else_is_refused()
    {
        // The name is percent-encoded UTF-8 and comes back decoded. Record equality then compares
        // host, port, room, token and name together.
        var request = JoinRequest.Parse("lansalin2027://join?server=127.0.0.1:5000&room=R1&token=t&name=%ED%95%99%EC%83%9D");
        Assert.Equal(new JoinRequest("127.0.0.1", 5000, "R1", "t", "학생"), request);
        // Each link breaks one rule: the teach verb, another scheme, no port, port 0, no token,
        // and not a link at all. Each must throw FormatException.
        foreach (var link in new[] {
            "lansalin2027://teach?server=127.0.0.1:5000&room=R1&token=t&name=n", "https://join?server=h:1&room=R&token=t&name=n",
            "lansalin2027://join?server=h&room=R&token=t&name=n", "lansalin2027://join?server=h:0&room=R&token=t&name=n",
            "lansalin2027://join?server=h:1&room=R&name=n", "not a link" })
            Assert.Throws<FormatException>(() => JoinRequest.Parse(link));
        // The same link shape with the teach verb is the one that IsTeacherLaunch accepts.
        Assert.True(BroadcastSession.IsTeacherLaunch("lansalin2027://teach?server=h:1&room=R&token=t&name=n"));
        Assert.False(BroadcastSession.IsTeacherLaunch("lansalin2027://join?server=h:1&room=R&token=t&name=n"));
    }

    [Fact]
    public void Voice_allows_only_the_current_accepted_generation()
    {
        var voice = new VoiceState();
        // With only the first flag set, generation 3 is not yet allowed. Once the second flag is
        // set, 3 is allowed but the older 2 is not. A new generation 4 with neither flag allows
        // neither 3 nor 4.
        voice.Update(new VoiceSnapshot(true, false, 3, 0));
        Assert.False(voice.Allows(3));
        voice.Update(new VoiceSnapshot(false, true, 3, 1));
        Assert.True(voice.Allows(3));
        Assert.False(voice.Allows(2));
        voice.Update(new VoiceSnapshot(false, false, 4, 0));
        Assert.False(voice.Allows(3) || voice.Allows(4));
    }

    [Fact]
    public void Room_snapshots_rise_in_revision_and_messages_drain_once()
    {
        var room = new Room(1);
        // With no update yet there is no snapshot. Passing -1 asks for any revision at all.
        Assert.Null(room.ReadSnapshot(-1));
        room.Update([new TeacherParticipant(1, "강사", 10, true, false)], [], "");
        // The second update makes the latest revision 1, so revisions start at 0. Asking again
        // with that revision returns null because nothing newer exists.
        room.Update([new TeacherParticipant(1, "강사", 10, false, false)], [2], "공지");
        var latest = room.ReadSnapshot(-1)!;
        Assert.Equal((1, "공지"), (latest.Revision, latest.Notice));
        Assert.Null(room.ReadSnapshot(latest.Revision));
        // The fourth constructor argument changing from true to false is what turns CanChat off
        // for key 1.
        Assert.False(room.Find(1)!.CanChat);
        room.Add(new ChatUpdate(2, "학생", "hi", null, false));
        // Draining hands back the pending message once and leaves the queue empty.
        Assert.Single(room.DrainMessages());
        Assert.Empty(room.DrainMessages());
    }

    [Fact]
    public async Task A_refused_hello_throws_and_a_stopped_broadcast_takes_no_more_frames()
    {
        using var server = new StandInServer();
        // Swapping the token makes the server refuse the hello, which surfaces from ConnectAsync
        // as IOException.
        await Assert.ThrowsAsync<IOException>(() => BroadcastSession.ConnectAsync(server.TeacherLink.Replace("token=tt", "token=x"), default));
        await using var teacher = await BroadcastSession.ConnectAsync(server.TeacherLink, default);
        // OfferScreen returns false before StartAsync and again after StopAsync, and IsSending
        // follows the same pattern.
        Assert.False(teacher.OfferScreen(InkLayer.Blank()));
        await teacher.StartAsync(InkLayer.Blank(), default);
        Assert.True(teacher.OfferScreen(InkLayer.Blank()) && teacher.IsSending);
        await teacher.StopAsync();
        Assert.False(teacher.OfferScreen(InkLayer.Blank()) || teacher.IsSending);
    }

    [Fact]
    public void The_mixer_sums_clamps_drops_a_reset_caster_and_keeps_200_ms()
    {
        var mixer = new PcmMixer();
        mixer.Add(1, [30000, 100, -30000]);
        mixer.Add(2, [30000, 50, -30000]);
        // Summing gives 30000+30000 = 60000, clamped to 32767, then 100+50 = 150, then -60000,
        // clamped to -32768. The fourth sample, read beyond the buffered data, comes back as 0.
        Assert.Equal(new short[] { 32767, 150, -32768, 0 }, mixer.Read(4));
        mixer.Add(1, [5]);
        mixer.Add(2, [7]);
        // Clearing caster 2 drops its pending 7, so only caster 1's 5 is mixed.
        mixer.ClearCaster(2);
        Assert.Equal(new short[] { 5 }, mixer.Read(1));
        // Adding 20000 samples and then one more exceeds 9600 samples, which is 200 ms at 48 kHz.
        // The last of the 9600 read back is the 9, so the newest samples are the ones kept.
        mixer.Add(1, new short[20000]);
        mixer.Add(1, [9]);
        Assert.Equal(9, mixer.Read(9600)[^1]);
    }

    [Fact]
    public void Volume_scales_samples_and_opus_frames_keep_960_samples()
    {
        var samples = new short[] { 1000, -1000, 32767 };
        // At volume 50 each sample is halved: 32767 gives 16383.5, which lands on 16383.
        new MicrophoneLevel { Volume = 50 }.Apply(samples);
        Assert.Equal(new short[] { 500, -500, 16383 }, samples);
        using var encoder = new BroadcastOpusEncoder();
        var decoders = new CasterDecoders();
        // A 960-sample tone, 20 ms at 48 kHz, survives Opus encoding and decoding with the same
        // length.
        Assert.Equal(960, decoders.Decode(1, encoder.Encode(SoundJobTests.Tone(), 0)).Length);
    }
}
