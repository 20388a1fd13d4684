/*
 * Defines display-ready advisory records and the per-ship-class G-force learning model. Advisory
 * turns its severity and category into uppercase labels. GForceProfile pairs applied and suggested
 * GForceSettings with learning statistics and a list of calibration events. GForceLearningInfo is
 * an immutable snapshot of those values that formats summary, envelope and suggestion text.
 */
namespace dorvonix.Models;

public sealed record Advisory(string Id, AdvisorySeverity Severity, AdvisoryCategory Category, string Title,
                              string? Detail = null, string? Action = null)
{
    /// <summary>
    /// Any severity not listed here, including values outside the enum, falls through to "INFO".
    /// </summary>
    public string SeverityText => Severity switch { AdvisorySeverity.Critical => "CRITICAL", AdvisorySeverity.Warning => "WARNING", AdvisorySeverity.Caution => "CAUTION", _ => "INFO" };
    /// <summary>
    /// Any category value not matched above is shown as "PILOT".
    /// </summary>
    public string CategoryText => Category switch { AdvisoryCategory.Flight => "FLIGHT", AdvisoryCategory.Propulsion => "PROPULSION", AdvisoryCategory.Defense => "DEFENSE", AdvisoryCategory.Weapons => "WEAPONS", AdvisoryCategory.Systems => "SYSTEMS", _ => "PILOT" };
}

/// <summary>One calibration event.</summary>
public sealed class GForceCalibrationEvent
{
    public GForceCalibrationType Type { get; set; }
    public double G { get; set; }
    public double Seconds { get; set; }
    public double Dose { get; set; }
    public DateTime At { get; set; }
}

/// <summary>Read-only view of a ship's learning envelope for the UI.</summary>
public sealed record GForceLearningInfo(
    bool HasProfile, bool AutoLearn, int Sessions, long Samples, double Confidence,
    GForceSettings Suggested, bool HasSuggestion, int Calibrations, DateTime? LastFlight,
    double MaxG = 0, double MaxSustained1s = 0, double MaxSustained3s = 0,
    double MaxSustained5s = 0, double MaxDose = 0)
{
    /// <summary>
    /// Confidence is treated as a 0–1 fraction; for example, 0.873 × 100 formatted with F0 gives
    /// "87%".
    /// </summary>
    public string ConfidenceText => (Confidence * 100).ToString("F0") + "%";
    public string SummaryText
    {
        get
        {
            // The checks run in order: a missing profile wins over an empty profile, and only
            // profiles with at least one session get the full summary.
            if (!HasProfile) return "NO SHIP PROFILE // GLOBAL DEFAULTS IN USE";
            if (Sessions == 0) return "PROFILE CREATED // COLLECTING G EXPOSURE";
            // N0 inserts culture-specific group separators, so 12000 samples shows as "12,000" in
            // English cultures. The calibration clause is appended only when the count is
            // positive.
            return $"{Sessions} SESSIONS · {Samples:N0} SAMPLES · {ConfidenceText} CONFIDENCE"
                 + (Calibrations > 0 ? $" · {Calibrations} CALIBRATION(S)" : "");
        }
    }
    /// <summary>Max-held-G envelope for the ship.</summary>
    public string EnvelopeText => MaxG <= 0 ? "NO ENVELOPE RECORDED YET"
        : $"PEAK {MaxG:F1} G · 1s {MaxSustained1s:F1} G · 3s {MaxSustained3s:F1} G"
        + $" · 5s {MaxSustained5s:F1} G · DOSE {MaxDose:F0} G·s";
    public string SuggestionText
    {
        get
        {
            // The C, W and X labels carry the caution, warning and critical G thresholds, each
            // paired with its duration in seconds.
            string s = $"LEARNED SUGGESTION // C {Suggested.CautionG:F1} G / {Suggested.CautionSeconds:F1} s"
                + $" · W {Suggested.WarningG:F1} G / {Suggested.WarningSeconds:F1} s"
                + $" · X {Suggested.CriticalG:F1} G / {Suggested.CriticalSeconds:F1} s";
            // Dose thresholds appear only when UseDose is set on the suggested settings.
            if (Suggested.UseDose) s += $" · DOSE {Suggested.DoseCaution:F0}/{Suggested.DoseWarning:F0}/{Suggested.DoseCritical:F0}";
            return s + (HasSuggestion ? " // READY TO ADOPT" : " // MATCHES APPLIED");
        }
    }
}

/// <summary>Per-ship-class G envelope.</summary>
public sealed class GForceProfile
{
    /// <summary>
    /// The required init property means every profile must be created with its ship class, which
    /// cannot change afterwards.
    /// </summary>
    public required string ShipClass { get; init; }
    public string DisplayName { get; set; } = "";
    public GForceSettings Applied { get; set; } = GForceSettings.Default;
    /// <summary>
    /// Applied and Suggested both start from the same GForceSettings.Default value.
    /// </summary>
    public GForceSettings Suggested { get; set; } = GForceSettings.Default;
    public bool HasSuggestion { get; set; }
    public bool AutoLearn { get; set; } = true;
    /// <summary>
    /// Learning and Calibrations are get-only, so callers can change their contents but cannot
    /// replace the objects.
    /// </summary>
    public GForceLearningStats Learning { get; } = new();
    public List<GForceCalibrationEvent> Calibrations { get; } = new();
    public DateTime? LastFlight { get; set; }
}

/// <summary>Learning statistics for one ship class.</summary>
public sealed class GForceLearningStats
{
    public int Sessions { get; set; }
    public long Samples { get; set; }
    public int HighGSamples { get; set; }
    public double MaxG { get; set; }
    public double MaxSustained1s { get; set; }
    public double MaxSustained3s { get; set; }
    public double MaxSustained5s { get; set; }
    public double MaxDose { get; set; }
    public double Confidence { get; set; }
    public List<double> SessionPeaks1s { get; } = new();
    public List<double> SessionPeaks3s { get; } = new();
    public List<double> SessionPeaks5s { get; } = new();
    public List<double> SessionPeaksDose { get; } = new();
}
