namespace dorvonix.Services.Voice;

/// <summary>
/// Downmixes interleaved capture audio to mono. Normally every channel is averaged. With the
/// silent-channel fix on, channels whose smoothed level is below 5% of the loudest one are left
/// out, so a mono microphone wired to one side of a stereo input is not halved by the dead side.
/// </summary>
public sealed class StereoChannelSelector
{
    private const float SilentRatio = 0.05f;
    private const float NoiseFloor = 0.0005f;
    private const float LevelSeconds = 0.5f;
    private readonly int _channels;
    private readonly float[] _levels;
    private readonly bool[] _live;

    public StereoChannelSelector(int channels)
    {
        _channels = Math.Max(1, channels);
        _levels = new float[_channels];
        _live = new bool[_channels];
    }

    public void Reset() => Array.Clear(_levels);

    public void MixToMono(ReadOnlySpan<float> interleaved, int frames, Span<float> mono, float seconds, bool autoFixSilentStereo)
    {
        frames = Math.Min(frames, Math.Min(mono.Length, interleaved.Length / _channels));
        if (frames <= 0) return;
        if (_channels == 1)
        {
            interleaved[..frames].CopyTo(mono);
            return;
        }

        // Per-channel RMS of this block feeds a smoothed level with a half-second time constant.
        float coefficient = 1f - MathF.Exp(-MathF.Max(seconds, 0f) / LevelSeconds);
        float loudest = 0;
        for (int channel = 0; channel < _channels; channel++)
        {
            double sum = 0;
            for (int frame = 0; frame < frames; frame++)
            {
                float sample = interleaved[frame * _channels + channel];
                sum += sample * sample;
            }
            float rms = (float)Math.Sqrt(sum / frames);
            _levels[channel] += (rms - _levels[channel]) * coefficient;
            loudest = MathF.Max(loudest, _levels[channel]);
        }

        int liveCount = 0;
        for (int channel = 0; channel < _channels; channel++)
        {
            // Without the fix, or while everything is near silence, all channels count.
            _live[channel] = !autoFixSilentStereo || loudest < NoiseFloor || _levels[channel] >= loudest * SilentRatio;
            if (_live[channel]) liveCount++;
        }

        for (int frame = 0; frame < frames; frame++)
        {
            float sum = 0;
            int offset = frame * _channels;
            for (int channel = 0; channel < _channels; channel++)
                if (_live[channel]) sum += interleaved[offset + channel];
            mono[frame] = sum / liveCount;
        }
    }
}
