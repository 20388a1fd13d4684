using System;

namespace dorvonix.Models;

/// <summary>Final overlay state. Mechanical limit loss remains DORNETIA's separate direct warning.</summary>
public enum GForceLevel
{
    None,
    Caution,
    Warning,
    Critical
}

/// <summary>Calibration observations tied to the pilot-selected user profile.</summary>
public enum GForceCalibrationType
{
    Greyout,
    Blackout
}

/// <summary>
/// Optional DORNETIA dose model. Direct G remains independent and clears immediately with G-force.
/// </summary>
public sealed record GForceSettings(
    double BaselineG,
    double CautionG,
    double CautionSeconds,
    double WarningG,
    double WarningSeconds,
    double CriticalG,
    double CriticalSeconds,
    bool UseDose,
    double DoseCaution,
    double DoseWarning,
    double DoseCritical,
    double RecoveryPerSecond,
    bool UseGSafe,
    double GSafeBonusG,
    DateTime UpdatedAt)
{
    /// <summary>
    /// Defaults: caution above 4 G for 4 s, warning above 7 G for 2 s, critical above 9 G for 0.5
    /// s. Dose is off, with a 2 G baseline, levels at 2, 6 and 10 G·s and recovery of 1 per second.
    /// G-SAFE is off with a +2 G bonus.
    /// </summary>
    public static GForceSettings Default { get; } = new(
        2.0,
        4.0, 4.0,
        7.0, 2.0,
        9.0, 0.5,
        false,
        2.0, 6.0, 10.0, 1.0,
        false, 2.0,
        DateTime.UnixEpoch);
}

/// <summary>
/// CautionG, WarningG and CriticalG hold the thresholds after any G-SAFE bonus, not the raw
/// settings.
/// </summary>
public sealed record GForceAssessment(
    GForceLevel Level,
    double? CurrentG,
    double CautionSeconds,
    double WarningSeconds,
    double CriticalSeconds,
    double Dose,
    double CautionG,
    double WarningG,
    double CriticalG)
{
    /// <summary>
    /// A null CurrentG marks no data. The thresholds shown are the unadjusted defaults.
    /// </summary>
    public static GForceAssessment Empty { get; } = new(
        GForceLevel.None, null, 0, 0, 0, 0,
        GForceSettings.Default.CautionG,
        GForceSettings.Default.WarningG,
        GForceSettings.Default.CriticalG);
}
