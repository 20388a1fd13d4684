/*
 * Immutable records for a high-G advisory. One record holds default per-level G thresholds and
 * hold times, dose limits, a recovery rate and a G-safe bonus. The other records one evaluation's
 * level, current G, per-level timings, dose and effective thresholds.
 */
namespace dorvonix.Models;

/// <summary>
/// Player-tunable thresholds for the high-G advisory overlay.
/// </summary>
public sealed record GForceSettings
{
    /// <summary>
    /// The default G thresholds rise from 8 to 10.5 to 12 while their hold times fall from 3 to 1
    /// to 0.8 seconds.
    /// </summary>
    public double CautionG { get; init; } = 8.0;
    public double CautionSeconds { get; init; } = 3.0;
    public double WarningG { get; init; } = 10.5;
    public double WarningSeconds { get; init; } = 1.0;
    public double CriticalG { get; init; } = 12.0;
    public double CriticalSeconds { get; init; } = 0.8;
    public bool UseDose { get; init; } = true;
    public double BaselineG { get; init; } = 4.0;
    public double DoseCaution { get; init; } = 20.0;
    public double DoseWarning { get; init; } = 35.0;
    public double DoseCritical { get; init; } = 50.0;
    public double RecoveryPerSecond { get; init; } = 1.5;
    public bool UseGSafe { get; init; } = true;
    public double GSafeBonusG { get; init; } = 1.5;

    public static GForceSettings Default { get; } = new();
}

/// <summary>Result of a G-exposure evaluation for one snapshot.</summary>
public sealed record GForceAssessment(
    GForceLevel Level,
    double? CurrentG,
    double CautionSeconds,
    double WarningSeconds,
    double CriticalSeconds,
    double Dose,
    double EffectiveCautionG,
    double EffectiveWarningG,
    double EffectiveCriticalG)
{
    /// <summary>
    /// A shared placeholder with level None, no current G and every number zero. Records compare by
    /// value, so any assessment built with these same values equals it.
    /// </summary>
    public static GForceAssessment Empty { get; } = new(GForceLevel.None, null, 0, 0, 0, 0, 0, 0, 0);
}
