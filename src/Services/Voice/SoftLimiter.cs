namespace dorvonix.Services.Voice;

/// <summary>
/// Soft clipper for float audio. Samples within ±0.8 pass unchanged; above that they bend
/// smoothly towards ±1 and never pass it, so loud peaks round off instead of wrapping or
/// clipping hard. NaN becomes silence.
/// </summary>
public static class SoftLimiter
{
    private const float Knee = 0.8f;
    private const float Headroom = 1f - Knee;

    public static float Limit(float sample)
    {
        if (float.IsNaN(sample)) return 0f;
        float magnitude = MathF.Abs(sample);
        if (magnitude <= Knee) return sample;
        float limited = Knee + Headroom * MathF.Tanh((magnitude - Knee) / Headroom);
        return sample < 0 ? -limited : limited;
    }
}
