/*
 * Wraps a Concentus Opus decoder at VoiceFormat's rate and channel count. Each call requests one
 * frame and returns the decoded samples per channel: normal decode, FEC decode that rebuilds the
 * previous lost frame from this packet, or concealment from an empty packet.
 */
using Concentus;
using Concentus.Structs;

namespace dorvonix.Services.Voice;

public sealed class OpusVoiceDecoder : IDisposable
{
    private readonly IOpusDecoder _decoder = OpusCodecFactory.CreateDecoder(VoiceFormat.SampleRate, VoiceFormat.Channels);

    public int Decode(ReadOnlySpan<byte> packet, Span<short> pcm)
        => _decoder.Decode(packet, pcm, VoiceFormat.SamplesPerFrame, false);

    public int DecodeFec(ReadOnlySpan<byte> packet, Span<short> pcm)
        => _decoder.Decode(packet, pcm, VoiceFormat.SamplesPerFrame, true);

    public int DecodeLost(Span<short> pcm)
        => _decoder.Decode(ReadOnlySpan<byte>.Empty, pcm, VoiceFormat.SamplesPerFrame, false);

    public void Dispose()
        => (_decoder as IDisposable)?.Dispose();
}
