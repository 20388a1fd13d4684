namespace dorvonix.Services.Voice;

/// <summary>
/// Automatic gain for mono voice blocks. Each block's RMS sets a wanted gain of targetRms / rms,
/// held to minGain–maxGain and lowered further so the block's peak stays under peakCeiling. The
/// gain falls towards that value with attackSeconds and rises with releaseSeconds. Blocks quieter
/// than gateRms count as silence: they are never boosted, and the gain drifts back to 1 over
/// idleRecoverySeconds. Gain changes are ramped across the block, so there are no steps.
/// </summary>
public sealed class VoiceAgcProcessor
{
    private readonly float _targetRms;
    private readonly float _minGain;
    private readonly float _maxGain;
    private readonly float _gateRms;
    private readonly float _peakCeiling;
    private readonly float _attackSeconds;
    private readonly float _releaseSeconds;
    private readonly float _idleRecoverySeconds;
    private float _gain = 1f;

    public VoiceAgcProcessor(
        float targetRms,
        float minGain,
        float maxGain,
        float gateRms,
        float peakCeiling,
        float attackSeconds,
        float releaseSeconds,
        float idleRecoverySeconds)
    {
        _targetRms = targetRms;
        _minGain = minGain;
        _maxGain = maxGain;
        _gateRms = gateRms;
        _peakCeiling = peakCeiling;
        _attackSeconds = attackSeconds;
        _releaseSeconds = releaseSeconds;
        _idleRecoverySeconds = idleRecoverySeconds;
    }

    public float CurrentGain => _gain;

    public void Reset() => _gain = 1f;

    /// <summary>
    /// Disabled processing leaves the block untouched and resets the gain, so turning it back on
    /// starts from unity.
    /// </summary>
    public void ProcessInPlace(Span<float> mono, float seconds, bool enabled)
    {
        if (!enabled)
        {
            _gain = 1f;
            return;
        }
        if (mono.Length == 0 || seconds <= 0) return;

        double sum = 0;
        float peak = 0;
        foreach (var sample in mono)
        {
            sum += sample * sample;
            peak = MathF.Max(peak, MathF.Abs(sample));
        }
        float rms = (float)Math.Sqrt(sum / mono.Length);

        float wanted;
        float timeConstant;
        if (rms < _gateRms)
        {
            // Silence: ease back to unity so noise is never pumped up between words.
            wanted = 1f;
            timeConstant = _idleRecoverySeconds;
        }
        else
        {
            wanted = Math.Clamp(_targetRms / rms, _minGain, _maxGain);
            timeConstant = wanted < _gain ? _attackSeconds : _releaseSeconds;
        }
        // The peak cap applies in either case and takes effect within this block.
        float peakCap = peak > 0 ? _peakCeiling / peak : float.MaxValue;
        float coefficient = 1f - MathF.Exp(-seconds / MathF.Max(timeConstant, 1e-4f));
        float next = _gain + (wanted - _gain) * coefficient;
        next = MathF.Min(next, peakCap);

        float start = MathF.Min(_gain, peakCap);
        float step = (next - start) / mono.Length;
        for (int index = 0; index < mono.Length; index++)
            mono[index] *= start + step * (index + 1);
        _gain = next;
    }
}
