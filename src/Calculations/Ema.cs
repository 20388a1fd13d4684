using System;

namespace dorvonix.Calculations;

/// <summary>
/// First-order exponential moving average used to smooth noisy telemetry before it is
/// displayed. The smoothing constant comes from a time constant (tauSeconds)
/// rather than a fixed alpha, so the filter responds the same way regardless of how often
/// samples arrive.
/// </summary>
public sealed class Ema
{
    private readonly double _tau;
    private double? _value;

    public Ema(double tauSeconds)
    {
        // Floors tau at 1 ms so the exponent in Update never divides by zero.
        _tau = Math.Max(0.001, tauSeconds);
    }

    /// <summary>Current smoothed value, or null before the first sample.</summary>
    public double? Value => _value;

    /// <summary>Folds a new sample in over <paramref name="dt"/> seconds and returns the result.</summary>
    public double Update(double sample, double dt)
    {
        // Non-finite samples are folded in as 0, which pulls the average toward zero rather than
        // poisoning it.
        if (double.IsNaN(sample) || double.IsInfinity(sample))
            sample = 0;

        if (_value == null)
        {
            // The first sample seeds the filter directly, so no ramp-up from zero is shown.
            _value = sample;
            return sample;
        }

        // Example: dt 0.1 s with tau 0.5 s gives alpha = 1 − e^−0.2 ≈ 0.18. A zero or negative dt
        // gives alpha 0 and leaves the value unchanged.
        var alpha = 1.0 - Math.Exp(-Math.Max(0, dt) / _tau);
        _value += (sample - _value.Value) * alpha;
        return _value.Value;
    }

    public void Reset() => _value = null;
}
