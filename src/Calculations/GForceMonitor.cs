using System;
using dorvonix.Models;

namespace dorvonix.Calculations;

/// <summary>
/// Evaluates raw acceleration load, duration, and an explicitly optional dose model.
/// G-SAFE's temporary +2G is applied by an explicit user preference because DORNETIA's signal
/// is not sufficient on its own to distinguish survival support from propulsive boost.
/// </summary>
public sealed class GForceMonitor
{
    private GForceSettings _settings = GForceSettings.Default;
    private GForceAssessment _last = GForceAssessment.Empty;
    private string? _shipClass;
    private DateTime? _lastAt;
    private double _cautionSeconds;
    private double _warningSeconds;
    private double _criticalSeconds;
    private double _dose;

    public void Reset()
    {
        _settings = GForceSettings.Default;
        _shipClass = null;
        _lastAt = null;
        ClearCounters();
    }

    public GForceAssessment Update(TelemetrySnapshot snapshot, GForceSettings settings)
    {
        // Record equality compares every field, including UpdatedAt, so any settings save or a
        // ship class change (case-insensitive) restarts all timers and dose.
        if (!Equals(settings, _settings) ||
            !string.Equals(snapshot.ShipClass, _shipClass, StringComparison.OrdinalIgnoreCase))
        {
            _settings = settings;
            _shipClass = snapshot.ShipClass;
            _lastAt = null;
            ClearCounters();
        }

        // Without ship data or a G reading, everything is cleared, so time above threshold cannot
        // carry across a gap.
        if (!snapshot.HasShipData || snapshot.GCurrent is not { } rawG)
        {
            _lastAt = null;
            ClearCounters();
            return GForceAssessment.Empty;
        }

        // The bonus applies only when the pilot opted in, DORNETIA reports G-SAFE as true, and
        // boost has not disabled it. A null boost flag counts as not disabled.
        var gSafeApplied = settings.UseGSafe && snapshot.GSafe == true && snapshot.GSafeDisabledByBoost != true;
        var bonus = gSafeApplied ? settings.GSafeBonusG : 0;
        // With the defaults and G-SAFE applied, caution moves from 4 to 6 G, warning to 9 G and
        // critical to 11 G.
        var adjustedCaution = settings.CautionG + bonus;
        var adjustedWarning = settings.WarningG + bonus;
        var adjustedCritical = settings.CriticalG + bonus;
        var now = snapshot.ReceivedAt;

        // The first reading after a reset only stamps the time and reports None, since there is no
        // interval to accumulate yet.
        if (_lastAt is not { } previousAt)
        {
            _lastAt = now;
            _last = new GForceAssessment(
                GForceLevel.None, rawG, 0, 0, 0, 0,
                adjustedCaution, adjustedWarning, adjustedCritical);
            return _last;
        }

        var delta = (now - previousAt).TotalSeconds;
        _lastAt = now;
        // A duplicate or out-of-order timestamp keeps the previous counters and level, and
        // refreshes only the displayed G.
        if (delta <= 0)
            return _last with { CurrentG = rawG };

        // Hitch guard: cap dt so a dropped frame or window-resume can't dump a large
        // amount of load into the counters.
        if (delta > 0.5) delta = 0.5;

        // NOTE: caution accumulation must NOT be gated on the sustain threshold.
        // The user-facing meaning of "Caution sustains" is "level shifts to Caution after
        // the pilot has been above the threshold for this long," which is exactly what
        // _cautionSeconds reports.
        _cautionSeconds = rawG > adjustedCaution ? _cautionSeconds + delta : 0;
        // The comparisons are strict, and each counter drops to zero as soon as G falls to or
        // below its threshold.
        _warningSeconds = rawG > adjustedWarning ? _warningSeconds + delta : 0;
        _criticalSeconds = rawG > adjustedCritical ? _criticalSeconds + delta : 0;

        if (settings.UseDose)
        {
            // Dose is measured against G with the G-SAFE bonus removed. For example, raw 8 G minus
            // 2 is 6 G, and above a 2 G baseline that adds 4 G·s per second.
            var effective = gSafeApplied ? Math.Max(0, rawG - bonus) : rawG;
            if (effective > settings.BaselineG)
            {
                _dose += (effective - settings.BaselineG) * delta;
            }
            else
            {
                // Recovery is linear and floored at zero. A dose of 5 recovering at 1 per second
                // over 0.5 s leaves 4.5.
                _dose = Math.Max(0, _dose - settings.RecoveryPerSecond * delta);
            }
        }
        else
        {
            // Turning dose off discards anything already accumulated.
            _dose = 0;
        }

        var level = DetermineLevel(rawG, settings, adjustedCaution, adjustedWarning, adjustedCritical);
        _last = new GForceAssessment(
            level, rawG, _cautionSeconds, _warningSeconds,
            _criticalSeconds, _dose, adjustedCaution, adjustedWarning, adjustedCritical);
        return _last;
    }

    /// <summary>
    /// Escalates off a pilot-facing channel whether or not DORNETIA supplied its own warning flags.
    /// That makes custom ship/calibration thresholds active even if DORNETIA omits or changes those
    /// flags. Dose is optional, but a nonzero dose uses the same direct escalation rule.
    /// </summary>
    private GForceLevel DetermineLevel(
        double g, GForceSettings settings, double cautionG, double warningG, double criticalG)
    {
        // A direct level needs G above the threshold now and for its full sustain time. With the
        // defaults, critical is more than 9 G held for 0.5 s.
        var criticalDirect = g > criticalG && _criticalSeconds >= settings.CriticalSeconds;
        var warningDirect = g > warningG && _warningSeconds >= settings.WarningSeconds;
        var cautionDirect = g > cautionG && _cautionSeconds >= settings.CautionSeconds;
        // Dose levels do not look at the current G, so they can hold a level after G drops until
        // recovery brings the dose down.
        var criticalDose = settings.UseDose && _dose >= settings.DoseCritical;
        var warningDose = settings.UseDose && _dose >= settings.DoseWarning;
        var cautionDose = settings.UseDose && _dose >= settings.DoseCaution;

        // Checked from most to least severe, so the highest level reached wins.
        if (criticalDirect || criticalDose)
            return GForceLevel.Critical;
        if (warningDirect || warningDose)
            return GForceLevel.Warning;
        if (cautionDirect || cautionDose)
            return GForceLevel.Caution;
        return GForceLevel.None;
    }

    private void ClearCounters()
    {
        _cautionSeconds = 0;
        _warningSeconds = 0;
        _criticalSeconds = 0;
        _dose = 0;
        // Clearing _last as well means a later duplicate timestamp cannot resurrect stale
        // counters.
        _last = GForceAssessment.Empty;
    }
}
