/*
 * Keeps a global set of G-force thresholds and per-ship profiles, loads them from a profile store
 * and adjusts ship thresholds from observed flight. Telemetry enters through Observe into one
 * shared accumulator for the current ship. Switching ships or calling EndSession folds that
 * session into the ship's learning stats and recomputes a suggested settings set. With auto-learn
 * on and enough confidence, that step also nudges the applied thresholds toward the suggestion.
 * RecordCalibration logs a greyout or blackout and applies the new suggestion at once. Profile and
 * accumulator access takes the _sync lock, and profile changes are persisted through Save.
 */
using dorvonix.Models;
using System.Runtime.CompilerServices;

namespace dorvonix.Services;

/// <summary>
/// Owns calibrated G-force profiles: the safe global default plus learned ship profiles. Learning
/// observes the whole session and a smoothed peak duration window.
/// </summary>
public sealed class GForceSettingsService
{
    /// <summary>
    /// Loaded profile set, changed in place and written out whole by Save: Global, Ships keyed by
    /// ship class, and SuppressedShips.
    /// </summary>
    private readonly GForceProfileSet _set;
    private readonly string? _profilePath;
    /// <summary>
    /// Ship the accumulator is currently collecting for. While null, Observe drops every sample and
    /// RecordCalibration does nothing.
    /// </summary>
    private string? _currentShip;
    private readonly object _sync = new();
    /// <summary>
    /// A single accumulator serves all ships. It is reset on every ship change so that samples are
    /// never credited to a different ship.
    /// </summary>
    private readonly SessionAccumulator _session = new();

    public GForceSettingsService(string? profilePath = null)
    {
        _profilePath = profilePath;
        _set = GForceProfileStore.Load(profilePath);
    }

    public GForceSettings Get(string? shipClass)
    {
        // Ship lookup ignores case. A ship without a profile, or a blank name, gets the global
        // settings.
        lock (_sync)
            return Find(shipClass)?.Applied ?? _set.Global;
    }

    public bool HasProfile(string? shipClass)
    {
        lock (_sync)
            return Find(shipClass) != null;
    }

    /// <summary>Whether a ship class learns automatically (true when it has no profile yet).</summary>
    public bool GetAutoLearn(string? shipClass)
    {
        // Reports true for a ship without a profile because EnsureProfile creates new profiles
        // with AutoLearn enabled.
        lock (_sync)
            return Find(shipClass)?.AutoLearn ?? true;
    }

    /// <summary>Toggle automatic learning for a ship, creating its profile if needed.</summary>
    public void SetAutoLearn(string shipClass, bool enabled)
    {
        lock (_sync)
        {
            // Lifting suppression first lets an explicit user choice recreate a previously deleted
            // profile, which EnsureProfile would otherwise refuse. A blank name still yields null
            // and returns without saving.
            ClearSuppression(shipClass);
            var profile = EnsureProfile(shipClass);
            if (profile == null) return;
            profile.AutoLearn = enabled;
            Save();
        }
    }

    public void Set(GForceSettings settings, string? shipClass, bool? autoLearn = null)
    {
        // Normalize only builds a new value, so it runs before the lock is taken.
        var normalized = Normalize(settings);
        lock (_sync)
        {
            if (string.IsNullOrWhiteSpace(shipClass))
            {
                // A blank ship class means the caller is editing the global defaults. Existing
                // ship profiles keep their own Applied copies.
                _set.Global = normalized;
            }
            else
            {
                ClearSuppression(shipClass);
                var profile = EnsureProfile(shipClass)!;
                profile.Applied = normalized;
                if (autoLearn is { } learn) profile.AutoLearn = learn;
                // The user's manual values may now match or differ from the stored suggestion, so
                // the pending-suggestion flag is recomputed.
                profile.HasSuggestion = !SettingsEqual(profile.Suggested, profile.Applied);
            }
            Save();
        }
    }

    /// <summary>Delete a ship profile outright, wiping its learned data and settings. It falls back
    /// to the Global defaults afterwards.</summary>
    public void Delete(string? shipClass)
    {
        if (string.IsNullOrWhiteSpace(shipClass))
            return;
        lock (_sync)
        {
            // Matching ignores case, so the key as actually stored is both removed and recorded as
            // suppressed. That suppression is what stops EnsureProfile from quietly recreating the
            // profile on the next session or calibration.
            var existing = _set.Ships.Keys.FirstOrDefault(s => string.Equals(s, shipClass, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
                return;
            _set.Ships.Remove(existing);
            _set.SuppressedShips.Add(existing);
            // The in-progress session is discarded so its samples are not later folded into a
            // profile.
            _session.Reset();
            Save();
        }
    }

    private void ClearSuppression(string? shipClass)
    {
        if (shipClass != null)
            _set.SuppressedShips.Remove(shipClass);
    }

    public GForceLearningInfo GetLearningInfo(string? shipClass)
    {
        lock (_sync)
        {
            var p = Find(shipClass);
            // Without a profile the info reports no profile, auto-learn on, zero statistics and
            // the global settings as the suggestion.
            if (p == null)
                return new GForceLearningInfo(false, true, 0, 0, 0, _set.Global, false, 0, null,
                    0, 0, 0, 0, 0);
            return new GForceLearningInfo(true, p.AutoLearn, p.Learning.Sessions, p.Learning.Samples,
                p.Learning.Confidence, p.Suggested, p.HasSuggestion, p.Calibrations.Count, p.LastFlight,
                p.Learning.MaxG, p.Learning.MaxSustained1s, p.Learning.MaxSustained3s,
                p.Learning.MaxSustained5s, p.Learning.MaxDose);
        }
    }

    public void AdoptSuggested(string? shipClass)
    {
        lock (_sync)
        {
            var profile = Find(shipClass);
            // This does nothing when there is no profile or no pending suggestion, so repeated
            // calls are harmless.
            if (profile == null || !profile.HasSuggestion)
                return;
            profile.Applied = profile.Suggested;
            profile.HasSuggestion = false;
            Save();
        }
    }

    public void SetCurrentShip(string? shipClass, bool createProfile = true)
    {
        // Blank names collapse to null. Because the comparison ignores case, re-announcing the
        // same ship in any casing keeps the current session running.
        var normalized = string.IsNullOrWhiteSpace(shipClass) ? null : shipClass;
        if (string.Equals(_currentShip, normalized, StringComparison.OrdinalIgnoreCase))
            return;
        // The previous ship's session is closed before the switch, so its samples are credited to
        // that ship.
        if (_currentShip != null) FinalizeSession(_currentShip);
        _currentShip = normalized;
        _session.Reset();
        // With createProfile false the ship is only tracked. A profile can still appear later when
        // FinalizeSession calls EnsureProfile for a session of at least 10 samples.
        if (normalized == null || !createProfile)
            return;
        lock (_sync)
        {
            EnsureProfile(normalized);
            Save();
        }
    }

    public bool ResetLearning(string? shipClass)
    {
        lock (_sync)
        {
            // Only the learning history and calibrations are cleared. Applied is kept, and
            // Suggested is set equal to it so no suggestion is pending.
            var p = Find(shipClass);
            if (p == null) return false;
            var stats = p.Learning;
            stats.Sessions = 0;
            stats.Samples = 0;
            stats.HighGSamples = 0;
            stats.MaxG = 0;
            stats.MaxSustained1s = 0;
            stats.MaxSustained3s = 0;
            stats.MaxSustained5s = 0;
            stats.MaxDose = 0;
            stats.Confidence = 0;
            stats.SessionPeaks1s.Clear();
            stats.SessionPeaks3s.Clear();
            stats.SessionPeaks5s.Clear();
            stats.SessionPeaksDose.Clear();
            p.Calibrations.Clear();
            p.Suggested = p.Applied;
            p.HasSuggestion = false;
            Save();
            return true;
        }
    }

    /// <summary>Feed every flight sample into the rolling session window.</summary>
    public void Observe(TelemetrySnapshot snapshot, GForceAssessment assessment)
    {
        if (_currentShip == null)
            return;
        lock (_sync)
        {
            // The accumulator filters the sample further, so not every call adds data.
            _session.Add(snapshot, assessment);
        }
    }

    /// <summary>
    /// Finish the current ship's session immediately, so nothing from it gets mislabelled afterwards.
    /// </summary>
    public void EndSession()
    {
        // A session with fewer than 10 accepted samples is discarded here without touching any
        // profile.
        if (_currentShip != null)
            FinalizeSession(_currentShip);
        _currentShip = null;
        _session.Reset();
    }

    public void Save()
    {
        try
        {
            // Store failures are logged instead of thrown. The in-memory changes therefore stay in
            // effect, and callers inside the lock are not interrupted.
            GForceProfileStore.Save(_set, _profilePath);
        }
        catch (Exception ex)
        {
            App.Log("GFORCE-PROFILE", ex);
        }
    }

    public void RecordCalibration(TelemetrySnapshot snapshot, GForceAssessment assessment, bool blackout)
    {
        // A calibration needs a current ship and a live G reading to attach to.
        if (string.IsNullOrWhiteSpace(_currentShip) || !snapshot.GCurrent.HasValue)
            return;
        lock (_sync)
        {
            var profile = EnsureProfile(_currentShip!);
            if (profile == null)
                return;
            // The event records the higher of the current G and the 5-second buffer peak. For
            // example, with current G 8.2 and a peak of 9.1 three seconds earlier, G is 9.1. The
            // assessment's value takes precedence over the snapshot's when both exist.
            var g = Math.Max(assessment.CurrentG ?? snapshot.GCurrent!.Value, _session.RecentPeakG(snapshot.ReceivedAt, 5));
            // Seconds stores the longest of the three tier durations reported by the assessment.
            profile.Calibrations.Add(new GForceCalibrationEvent
            {
                Type = blackout ? GForceCalibrationType.Blackout : GForceCalibrationType.Greyout,
                G = g,
                Seconds = Math.Max(assessment.CautionSeconds, Math.Max(assessment.WarningSeconds, assessment.CriticalSeconds)),
                Dose = assessment.Dose,
                At = DateTime.UtcNow
            });
            profile.LastFlight = DateTime.UtcNow;
            var suggested = ComputeSuggested(profile);
            profile.Suggested = suggested;
            // force applies the suggestion in full, ignoring AutoLearn and the confidence gate. A
            // logged greyout or blackout therefore lowers thresholds immediately.
            ApplyLearning(profile, suggested, force: true);
            profile.HasSuggestion = !SettingsEqual(profile.Suggested, profile.Applied);
            Save();
        }
    }

    private void FinalizeSession(string shipClass)
    {
        SessionResult? result;
        // Finish runs under its own lock, and the result is merged under a second one. A null
        // result means the session was too short to learn from.
        lock (_sync)
        {
            result = _session.Finish();
        }
        if (result == null)
            return;
        lock (_sync)
        {
            var profile = EnsureProfile(shipClass);
            if (profile == null)
                return;
            var stats = profile.Learning;
            // Counts are summed, and maxima are kept as all-time highs. Per-session peaks go into
            // bounded lists that feed the percentiles in ComputeSuggested.
            stats.Sessions++;
            stats.Samples += result.Samples;
            stats.HighGSamples += result.HighGSamples;
            stats.MaxG = Math.Max(stats.MaxG, result.MaxG);
            stats.MaxSustained1s = Math.Max(stats.MaxSustained1s, result.Max1s);
            stats.MaxSustained3s = Math.Max(stats.MaxSustained3s, result.Max3s);
            stats.MaxSustained5s = Math.Max(stats.MaxSustained5s, result.Max5s);
            stats.MaxDose = Math.Max(stats.MaxDose, result.MaxDose);
            AddPeak(stats.SessionPeaks1s, result.Max1s);
            AddPeak(stats.SessionPeaks3s, result.Max3s);
            AddPeak(stats.SessionPeaks5s, result.Max5s);
            AddPeak(stats.SessionPeaksDose, result.MaxDose);
            stats.Confidence = ComputeConfidence(stats, profile.Calibrations.Count);
            profile.LastFlight = DateTime.UtcNow;
            var suggested = ComputeSuggested(profile);
            profile.Suggested = suggested;
            // Gradual stepping requires auto-learn, confidence of at least 0.5 and at least 3
            // sessions. Otherwise the suggestion is only stored and flagged for the user.
            if (profile.AutoLearn && stats.Confidence >= 0.5 && stats.Sessions >= 3)
                ApplyLearning(profile, suggested, force: false);
            profile.HasSuggestion = !SettingsEqual(profile.Suggested, profile.Applied);
            Save();
        }
    }

    private GForceProfile? EnsureProfile(string? shipClass)
    {
        if (string.IsNullOrWhiteSpace(shipClass))
            return null;
        if (_set.SuppressedShips.Contains(shipClass))   // user wiped these ship settings; don't recreate
            return null;
        var existing = _set.Ships.Keys.FirstOrDefault(s => string.Equals(s, shipClass, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
            return _set.Ships[existing];
        // A new profile starts as a copy of Global for both Applied and Suggested, so it has no
        // pending suggestion.
        var profile = new GForceProfile
        {
            ShipClass = shipClass,
            DisplayName = shipClass,
            Applied = _set.Global,
            Suggested = _set.Global,
            AutoLearn = true
        };
        // The profile is stored under the caller's casing. Later lookups still find it regardless
        // of case.
        _set.Ships[shipClass] = profile;
        return profile;
    }

    private GForceProfile? Find(string? shipClass)
    {
        if (string.IsNullOrWhiteSpace(shipClass))
            return null;
        var existing = _set.Ships.Keys.FirstOrDefault(s => string.Equals(s, shipClass, StringComparison.OrdinalIgnoreCase));
        return existing == null ? null : _set.Ships[existing];
    }

    /// <summary>
    /// Conservative suggestions. Caution learns around sustained 3 s peaks, warning around 1 s peaks,
    /// and the latest logged red-out or blackout caps the thresholds with a safety margin.
    /// </summary>
    private GForceSettings ComputeSuggested(GForceProfile profile)
    {
        var applied = profile.Applied;
        var stats = profile.Learning;
        var d = GForceSettings.Default;

        // Caution is the 75th percentile of session 3-second peaks minus 0.3, never below the
        // default, and clamped to 7.5–10. For peaks 8, 9, 10 and 11 the position is 2.25, giving
        // 10.25 and then 9.95. With no peaks the percentile is 0, so the default applies.
        var caution = Clamp(Math.Max(d.CautionG, Percentile(stats.SessionPeaks3s, 0.75) - 0.3), 7.5, 10.0);
        var warning = Clamp(Math.Max(d.WarningG, Percentile(stats.SessionPeaks1s, 0.85) - 0.3), 9.0, 12.0);
        // Critical starts at least 0.5 above warning rather than from its own percentile.
        var critical = Clamp(Math.Max(d.CriticalG, warning + 0.5), 10.5, 14.0);

        // Dose critical is 90% of the 85th-percentile session dose peak, at least the default, and
        // clamped to 30–100. Warning and caution are then derived as 75% and 50% of it, each kept
        // 1 below the tier above.
        var doseCritical = Clamp(Math.Max(d.DoseCritical, Percentile(stats.SessionPeaksDose, 0.85) * 0.9), 30.0, 100.0);
        var doseWarning = Clamp(doseCritical * 0.75, 15.0, doseCritical - 1.0);
        var doseCaution = Clamp(doseCritical * 0.5, 10.0, doseWarning - 1.0);

        // A logged calibration event is a hard fact: never suggest thresholds at or above it.
        var lastCalibration = profile.Calibrations
            .OrderByDescending(c => c.At)
            .FirstOrDefault();
        if (lastCalibration != null)
        {
            // A blackout gets a larger margin than a red-out.
            var isBlackout = lastCalibration.Type == GForceCalibrationType.Blackout;
            // Example: a blackout at 11.0 G gives a cap of 10.2. Critical becomes at most 10.2,
            // warning at most 9.7 and caution at most 9.2.
            var cap = lastCalibration.G - (isBlackout ? 0.8 : 0.5);
            var doseCap = lastCalibration.Dose * (isBlackout ? 0.8 : 0.9);
            // Warning/caution must fire before the red-out/blackout.
            critical = Math.Min(critical, cap);
            doseCritical = Math.Min(doseCritical, doseCap);
            warning = Math.Min(warning, critical - 0.5);
            caution = Math.Min(caution, warning - 0.5);
            doseWarning = Math.Min(doseWarning, doseCritical * 0.75);
            doseCaution = Math.Min(doseCaution, doseWarning * 0.5);
        }

        // Re-pin the ordering invariants after the caps: lowering the lower tiers above uses no
        // headroom checks, so a low calibration cap could otherwise suggest caution and warning
        // above critical.
        warning = Math.Max(warning, caution + 0.5);
        critical = Math.Max(critical, warning + 0.5);
        doseWarning = Math.Max(doseWarning, doseCaution + 1.0);
        doseCritical = Math.Max(doseCritical, doseWarning + 1.0);

        // Only the six thresholds are replaced. Durations, baseline, recovery and the other fields
        // are carried over from the applied settings.
        return applied with
        {
            CautionG = Clamp(caution, 6.5, 14.0),
            WarningG = Clamp(warning, 8.0, 14.5),
            CriticalG = Clamp(critical, 10.0, 16.0),
            DoseCaution = Clamp(doseCaution, 10.0, 100.0),
            DoseWarning = Clamp(doseWarning, 15.0, 150.0),
            DoseCritical = Clamp(doseCritical, 25.0, 200.0)
        };
    }

    private static void ApplyLearning(GForceProfile profile, GForceSettings suggested, bool force)
    {
        var a = profile.Applied;
        // Without force, each threshold moves toward the suggestion by at most 0.3 G up or 0.5 G
        // down per finalized session, and doses by 1 up or 2 down. Lowering is therefore faster
        // than raising. Example: applied warning 9.0 with suggested 10.0 becomes 9.3.
        var caution = force ? suggested.CautionG : Step(a.CautionG, suggested.CautionG, 0.3, 0.5);
        var warning = force ? suggested.WarningG : Step(a.WarningG, suggested.WarningG, 0.3, 0.5);
        var critical = force ? suggested.CriticalG : Step(a.CriticalG, suggested.CriticalG, 0.3, 0.5);
        var doseCaution = force ? suggested.DoseCaution : Step(a.DoseCaution, suggested.DoseCaution, 1.0, 2.0);
        var doseWarning = force ? suggested.DoseWarning : Step(a.DoseWarning, suggested.DoseWarning, 1.0, 2.0);
        var doseCritical = force ? suggested.DoseCritical : Step(a.DoseCritical, suggested.DoseCritical, 1.0, 2.0);
        // Independent steps can make tiers cross, so the ordering gaps are imposed again before
        // clamping.
        warning = Math.Max(warning, caution + 0.5);
        critical = Math.Max(critical, warning + 0.5);
        doseWarning = Math.Max(doseWarning, doseCaution + 1.0);
        doseCritical = Math.Max(doseCritical, doseWarning + 1.0);
        profile.Applied = a with
        {
            CautionG = Clamp(caution, 6.5, 14.0),
            WarningG = Clamp(warning, 8.0, 14.5),
            CriticalG = Clamp(critical, 10.0, 16.0),
            DoseCaution = Clamp(doseCaution, 10.0, 100.0),
            DoseWarning = Clamp(doseWarning, 15.0, 150.0),
            DoseCritical = Clamp(doseCritical, 25.0, 200.0)
        };
    }

    private static double ComputeConfidence(GForceLearningStats stats, int calibrationCount)
    {
        // Learning needs actual sustained high-G flight, not just sessions or raw samples: slow,
        // non-movement time must not make the profile look trustworthy. A logged hard event (red-out
        // or blackout) is strong positive evidence even with sparse high-G samples, so it nudges
        // confidence up — never down.
        var sessionPart = Math.Min(1.0, stats.Sessions / 5.0);
        var highGPart = Math.Min(1.0, stats.HighGSamples / 300.0);
        // Example: 3 sessions and 150 high-G samples give 0.6 × 0.5 = 0.3, or 0.45 with a
        // calibration. That is still below the 0.5 needed for automatic stepping.
        var confidence = sessionPart * highGPart;
        if (calibrationCount > 0)
            confidence = Math.Min(1.0, confidence + 0.15);
        return confidence;
    }

    /// <summary>One ship's completed session, reduced to what learning cares about.</summary>
    private sealed record SessionResult(
        int Samples,
        int HighGSamples,
        double MaxG,
        double Max1s,
        double Max3s,
        double Max5s,
        double MaxDose);

    /// <summary>
    /// Accumulates the whole flying session: every clean G sample plus rolling 1s/3s/5s average
    /// exposures, so durations count continuous flight rather than fixed bins. Landed time and
    /// navigation mode never count as flight.
    /// </summary>
    private sealed class SessionAccumulator
    {
        /// <summary>
        /// Rolling buffer of accepted samples, trimmed in Add to the last 5 seconds. It serves both
        /// the window averages and RecentPeakG.
        /// </summary>
        private readonly List<(DateTime At, double G)> _samples = new();
        /// <summary>
        /// Time of the first accepted sample. A window's average is only considered once the span
        /// since this point reaches the window's length.
        /// </summary>
        private DateTime? _firstAt;
        private DateTime? _lastAt;
        private int _sampleCount;
        private int _highGSamples;
        private double _maxG;
        private double _max1s;
        private double _max3s;
        private double _max5s;
        private double _maxDose;

        public void Add(TelemetrySnapshot snapshot, GForceAssessment assessment)
        {
            // Samples without ship data, while landed, without a G reading, or in a mode whose
            // name contains NAV are ignored entirely.
            if (!snapshot.HasShipData || snapshot.IsLanded == true || snapshot.GCurrent == null || IsNavMode(snapshot.MasterMode))
                return;
            var at = snapshot.ReceivedAt;
            // Duplicate or out-of-order timestamps are dropped, which keeps the buffer sorted by
            // time.
            if (_lastAt != null && at <= _lastAt)
                return;
            _lastAt = at;
            var firstAt = _firstAt ?? at;
            _firstAt ??= at;
            var g = snapshot.GCurrent.Value;
            _samples.Add((at, g));
            // Trimming from the front relies on the buffer being sorted.
            while (_samples.Count > 0 && _samples[0].At < at.AddSeconds(-5))
                _samples.RemoveAt(0);
            _sampleCount++;
            // Readings above 5 G count as high-G samples, which drive the high-G part of
            // confidence.
            if (g > 5.0)
                _highGSamples++;
            _maxG = Math.Max(_maxG, g);
            _maxDose = Math.Max(_maxDose, assessment.Dose);
            // The span is measured from the first accepted sample, so skipped periods in between
            // still count toward it.
            var active = at - firstAt;
            if (active >= TimeSpan.FromSeconds(1))
                _max1s = Math.Max(_max1s, AverageSince(at.AddSeconds(-1)));
            if (active >= TimeSpan.FromSeconds(3))
                _max3s = Math.Max(_max3s, AverageSince(at.AddSeconds(-3)));
            if (active >= TimeSpan.FromSeconds(5))
                _max5s = Math.Max(_max5s, AverageSince(at.AddSeconds(-5)));
        }

        /// <summary>Peak G over the last <paramref name="seconds"/> from the rolling sample buffer.</summary>
        public double RecentPeakG(DateTime now, int seconds)
        {
            // Returns 0 when the buffer holds no sample inside the window.
            var cutoff = now.AddSeconds(-seconds);
            var peak = 0.0;
            foreach (var (at, g) in _samples)
            {
                if (at >= cutoff)
                    peak = Math.Max(peak, g);
            }
            return peak;
        }

        public SessionResult? Finish()
            => _sampleCount < 10
                ? null
                : new SessionResult(_sampleCount, _highGSamples, _maxG, _max1s, _max3s, _max5s, _maxDose);

        public void Reset()
        {
            _samples.Clear();
            _firstAt = null;
            _lastAt = null;
            _sampleCount = 0;
            _highGSamples = 0;
            _maxG = 0;
            _max1s = 0;
            _max3s = 0;
            _max5s = 0;
            _maxDose = 0;
        }

        private double AverageSince(DateTime cutoff)
        {
            var sum = 0.0;
            var count = 0;
            foreach (var (at, g) in _samples)
            {
                if (at >= cutoff)
                {
                    sum += g;
                    count++;
                }
            }
            // This is a plain mean over the samples, not weighted by time. With one sample in the
            // window the result equals that sample.
            return count == 0 ? 0 : sum / count;
        }

        private static bool IsNavMode(string? mode)
            => mode?.Contains("NAV", StringComparison.OrdinalIgnoreCase) == true;
    }

    private static void AddPeak(List<double> peaks, double value)
    {
        // A zero peak, such as a window that was never reached, is not recorded. Only the latest
        // 50 peaks are kept, and the oldest are dropped first.
        if (value <= 0) return;
        peaks.Add(value);
        while (peaks.Count > 50)
            peaks.RemoveAt(0);
    }

    private static double Percentile(List<double> values, double percentile)
    {
        if (values.Count == 0) return 0;
        var sorted = values.OrderBy(v => v).ToList();
        // Linear interpolation between neighbouring ranks. For 4 values at 0.85 the position is
        // 2.55, so the result is sorted[2] plus 0.55 of the gap to sorted[3].
        var position = (sorted.Count - 1) * percentile;
        var lower = (int)Math.Floor(position);
        var upper = (int)Math.Ceiling(position);
        if (lower == upper) return sorted[lower];
        var fraction = position - lower;
        return sorted[lower] + (sorted[upper] - sorted[lower]) * fraction;
    }

    private static double Step(double current, double target, double upStep, double downStep)
        => target >= current ? Math.Min(target, current + upStep) : Math.Max(target, current - downStep);

    private static double Clamp(double value, double min, double max)
        => Math.Max(min, Math.Min(max, value));

    private static bool SettingsEqual(GForceSettings left, GForceSettings right)
        => Math.Abs(left.CautionG - right.CautionG) < 0.000001
            && Math.Abs(left.WarningG - right.WarningG) < 0.000001
            && Math.Abs(left.CriticalG - right.CriticalG) < 0.000001
            && Math.Abs(left.DoseCaution - right.DoseCaution) < 0.000001
            && Math.Abs(left.DoseWarning - right.DoseWarning) < 0.000001
            && Math.Abs(left.DoseCritical - right.DoseCritical) < 0.000001;

    /// <summary>
    /// Clamps a settings object to safe global limits and guarantees caution &lt; warning &lt; critical and
    /// DoseCaution &lt; DoseWarning &lt; DoseCritical with a 0.1 minimum gap, so the red-out warning can
    /// never arm before the caution threshold or become unreachable.
    /// </summary>
    private static GForceSettings Normalize(GForceSettings s)
    {
        // Only caution is clamped to a range. The higher tiers are merely pushed up to keep the
        // order. Example: caution 8 with warning 5 gives warning 8.1, and critical becomes at
        // least 8.2.
        var caution = Clamp(s.CautionG, 1.0, 30.0);
        var warning = Math.Max(s.WarningG, caution + 0.1);
        var critical = Math.Max(s.CriticalG, warning + 0.1);
        var doseCaution = Math.Max(0.1, s.DoseCaution);
        var doseWarning = Math.Max(s.DoseWarning, doseCaution + 0.1);
        var doseCritical = Math.Max(s.DoseCritical, doseWarning + 0.1);
        return s with
        {
            CautionG = caution,
            CautionSeconds = Clamp(s.CautionSeconds, 0.1, 60.0),
            WarningG = warning,
            WarningSeconds = Clamp(s.WarningSeconds, 0.1, 60.0),
            CriticalG = critical,
            CriticalSeconds = Clamp(s.CriticalSeconds, 0.1, 60.0),
            BaselineG = Clamp(s.BaselineG, 0.0, Math.Max(0.0, caution - 0.1)),
            DoseCaution = doseCaution,
            DoseWarning = doseWarning,
            DoseCritical = doseCritical,
            RecoveryPerSecond = Clamp(s.RecoveryPerSecond, 0.0, 50.0),
            GSafeBonusG = Clamp(s.GSafeBonusG, 0.0, 10.0)
        };
    }
}
