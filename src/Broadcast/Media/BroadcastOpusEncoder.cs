using Concentus;
using Concentus.Enums;

namespace LansaLin.Broadcast.Media;

/// <summary>
/// Encodes the teacher's broadcast sound: 48 kHz mono, one 960-sample (20 ms) frame a packet.
/// </summary>
internal sealed class BroadcastOpusEncoder : IDisposable
{
    private readonly IOpusEncoder encoder = OpusCodecFactory.CreateEncoder(48000, 1, OpusApplication.OPUS_APPLICATION_AUDIO);
    private readonly byte[] packet = new byte[1275];

    internal byte[] Encode(short[] frame, long ticks) => packet[..encoder.Encode(frame, 960, packet, packet.Length)];

    public void Dispose() => encoder.Dispose();
}
