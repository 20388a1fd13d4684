namespace dorvonix.Services.Voice;

/// <summary>
/// Fixed internal call format. Every client resamples/mixes to it and the relay forwards blocks
/// as opaque bytes, so the relay does zero decode/encode work.
/// </summary>
public static class VoiceFormat
{
    public const int SampleRate = 48_000;
    public const int Channels = 1;
    public const int FrameMilliseconds = 20;
    /// <summary>
    /// 48000 × 20 / 1000 = 960 samples per 20 ms frame.
    /// </summary>
    public const int SamplesPerFrame = SampleRate * FrameMilliseconds / 1000; // 960
    /// <summary>
    /// 960 samples × 2 bytes = 1920 bytes of raw 16-bit mono PCM.
    /// </summary>
    public const int BytesPerFrame = SamplesPerFrame * 2;                     // 1920, 16-bit mono
    /// <summary>
    /// A raw 1920-byte frame exceeds this 512-byte cap, so each block must be encoded smaller than
    /// raw PCM to fit.
    /// </summary>
    public const int MaxPayloadBytes = 512;
}
