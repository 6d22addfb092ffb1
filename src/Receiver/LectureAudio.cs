using Concentus;
using LansaLin.Broadcast.Media;

namespace LansaLin.Receiver;

/// <summary>
/// Sums the casters' 48 kHz mono sound for the speaker. Each caster keeps at most 200 ms; older
/// samples are dropped first.
/// </summary>
internal sealed class PcmMixer
{
    private const int Limit = 9600;
    private readonly object gate = new();
    private readonly Dictionary<uint, Queue<short>> casters = new();

    internal void Add(uint caster, short[] samples)
    {
        lock (gate)
        {
            if (!casters.TryGetValue(caster, out var queue)) casters[caster] = queue = new();
            foreach (var sample in samples) queue.Enqueue(sample);
            while (queue.Count > Limit) queue.Dequeue();
        }
    }

    /// <summary>
    /// Count samples of the sum of every caster, clamped to 16 bits; silence where nothing waits.
    /// </summary>
    internal short[] Read(int count)
    {
        var sum = new int[count];
        lock (gate)
            foreach (var queue in casters.Values)
                for (var i = 0; i < count && queue.Count > 0; i++) sum[i] += queue.Dequeue();
        return Array.ConvertAll(sum, value => (short)Math.Clamp(value, short.MinValue, short.MaxValue));
    }

    internal void ClearCaster(uint caster) { lock (gate) casters.Remove(caster); }

    internal void Clear() { lock (gate) casters.Clear(); }
}

/// <summary>
/// Scales samples in place by Volume percent (0 to 100), clamped to 16 bits.
/// </summary>
internal sealed class MicrophoneLevel
{
    internal int Volume { get; set; } = 100;

    internal void Apply(short[] samples)
    {
        var volume = Volume;
        for (var i = 0; i < samples.Length; i++)
            samples[i] = (short)Math.Clamp(samples[i] * volume / 100, short.MinValue, short.MaxValue);
    }
}

/// <summary>
/// One Opus packet of a student's voice, for the voice slot the server gave it.
/// </summary>
internal sealed record MicrophonePacket(ushort Slot, byte[] Data);

/// <summary>
/// Encodes a student's voice: 48 kHz mono, one 960-sample frame a packet.
/// </summary>
internal sealed class MicrophoneEncoder : IDisposable
{
    private readonly BroadcastOpusEncoder encoder = new();

    internal MicrophonePacket Encode(short[] frame, ushort slot) => new(slot, encoder.Encode(frame, 0));

    public void Dispose() => encoder.Dispose();
}

/// <summary>
/// Decodes each caster's packets with that caster's own Opus decoder, as Opus keeps state between
/// packets of one stream.
/// </summary>
internal sealed class CasterDecoders
{
    private readonly Dictionary<uint, IOpusDecoder> decoders = new();

    internal short[] Decode(uint caster, byte[] packet)
    {
        if (!decoders.TryGetValue(caster, out var decoder))
            decoders[caster] = decoder = OpusCodecFactory.CreateDecoder(48000, 1);
        var samples = new short[960];
        return samples[..decoder.Decode(packet, samples, 960)];
    }

    internal void Reset(uint caster)
    {
        if (decoders.Remove(caster, out var decoder)) decoder.Dispose();
    }
}
