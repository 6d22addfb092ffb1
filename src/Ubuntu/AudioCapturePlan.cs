using System;

namespace LansaLin.Ubuntu;

internal static class AudioCapturePlan
{
    /// <summary>
    /// Builds a 48 kHz mono S16 input graph from the
    /// user's PulseAudio defaults. The source is the microphone/input chosen
    /// in GNOME Sound; the monitor is what the computer is currently playing.
    /// </summary>
    internal static string Create(bool microphone, bool pcSound, bool teaching)
    {
        // Every input is converted to the same caps, so the mixer's inputs always match.
        const string fixedFormat =
            "audio/x-raw,format=S16LE,rate=48000,channels=1,layout=interleaved";
        // Holds at most 10 buffers or 200 ms (200000000 ns), with no byte limit; leaky=downstream
        // discards the oldest data when full.
        const string jitterQueue =
            "queue max-size-buffers=10 max-size-bytes=0 max-size-time=200000000 leaky=downstream";

        string Input(string device) =>
            $"pulsesrc device={device} buffer-time=100000 latency-time=20000 ! audioconvert ! audioresample ! {fixedFormat} ! {jitterQueue}";

        // Computer sound is only sent while teaching; otherwise it is ignored.
        pcSound &= teaching;
        if (!microphone && !pcSound)
            throw new InvalidOperationException("송출할 소리를 선택해 주세요.");
        if (microphone && pcSound)
        {
            return $"audiomixer name=mix ! {fixedFormat} ! appsink name=microphone " +
                "max-buffers=10 drop=true sync=false " +
                $"{Input("@DEFAULT_SOURCE@")} ! mix. {Input("@DEFAULT_MONITOR@")} ! mix.";
        }

        string source = pcSound ? "@DEFAULT_MONITOR@" : "@DEFAULT_SOURCE@";
        return Input(source) + " ! appsink name=microphone max-buffers=10 drop=true sync=false";
    }
}
