using Concentus;
using Concentus.Structs;

namespace dorvonix.Services.Voice;

/// <summary>
/// Decodes Opus packets into 960-sample mono frames at 48 kHz.
/// </summary>
public sealed class OpusVoiceDecoder : IDisposable
{
    private readonly IOpusDecoder _decoder = OpusCodecFactory.CreateDecoder(48000, 1);

    public int Decode(ReadOnlySpan<byte> packet, Span<short> pcm)
        => _decoder.Decode(packet, pcm, 960, false);

    /// <summary>
    /// Rebuilds the frame before this packet from its FEC data. Use it when the previous packet was
    /// lost.
    /// </summary>
    public int DecodeFec(ReadOnlySpan<byte> packet, Span<short> pcm)
        => _decoder.Decode(packet, pcm, 960, true);

    /// <summary>
    /// With no packet, the decoder conceals the gap by synthesising a 20 ms frame.
    /// </summary>
    public int DecodeLost(Span<short> pcm)
        => _decoder.Decode(ReadOnlySpan<byte>.Empty, pcm, 960, false);

    public void Dispose()
        => (_decoder as IDisposable)?.Dispose();
}
