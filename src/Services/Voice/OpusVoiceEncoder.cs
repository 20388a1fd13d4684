/*
 * Configures an Opus VOIP encoder with a 24000 default bitrate, complexity 5, and in-band FEC
 * tuned for 5% loss. The setters change these settings on the live encoder.
 */
using Concentus;
using Concentus.Enums;
using Concentus.Structs;

namespace dorvonix.Services.Voice;

// Encodes 20 ms mono 48 kHz frames into Opus packets.
public sealed class OpusVoiceEncoder : IDisposable
{
    private readonly IOpusEncoder _encoder;
    /// <summary>
    /// Reused output buffer whose size, VoiceFormat.MaxPayloadBytes, caps the packet length.
    /// </summary>
    private readonly byte[] _encoded = new byte[VoiceFormat.MaxPayloadBytes];
    private int _lastEncodedBytes;

    public OpusVoiceEncoder(int bitrate = 24000)
    {
        _encoder = OpusCodecFactory.CreateEncoder(VoiceFormat.SampleRate, VoiceFormat.Channels, OpusApplication.OPUS_APPLICATION_VOIP);
        _encoder.Bitrate = bitrate;
        _encoder.Complexity = 5;
        _encoder.UseInbandFEC = true;
        _encoder.PacketLossPercent = 5;
    }

    /// <summary>
    /// Valid only until the next Encode overwrites the shared buffer, so callers must copy it
    /// before encoding again.
    /// </summary>
    public ReadOnlySpan<byte> Encoded => _encoded.AsSpan(0, _lastEncodedBytes);

    public int Encode(ReadOnlySpan<short> pcm)
    {
        _lastEncodedBytes = _encoder.Encode(pcm, VoiceFormat.SamplesPerFrame, _encoded, _encoded.Length);
        return _lastEncodedBytes;
    }

    public void SetBitrate(int bitrate)
        => _encoder.Bitrate = bitrate;

    public void SetComplexity(int complexity)
        => _encoder.Complexity = complexity;

    /// <summary>
    /// The loss rate in-band FEC is tuned for.
    /// </summary>
    public void SetPacketLossPercent(int percent)
        => _encoder.PacketLossPercent = percent;

    public void Dispose()
        => (_encoder as IDisposable)?.Dispose();
}
