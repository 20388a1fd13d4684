/*
 * Turns the ship's current readings into display text, brushes, flags and font styles for data
 * binding. Each property reads `S` and `D` (and sometimes `_gForce` or `GameLog`) on every get,
 * and keeps no state of its own. Colours come from fixed bands or from thresholds looked up in
 * `_tuning`. Most properties fall back to "—" or a muted brush when `_state` is null or there is
 * no ship data. The G-force methods change `_gForceSettings`, often reset `_gForceMonitor` and
 * `_gForce`, and then call `RaiseAll` so bound views read every property again. Location and
 * game-state properties prefer telemetry fields and fall back to `Game.log` values.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using dorvonix.Calculations;
using dorvonix.Models;
using dorvonix.Services;

namespace dorvonix;

public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// The countdown shows only when the hull is losing more than 0.1 percent per second and the
    /// time-to-down is positive. A rate of 0.05 shows "—" even if a time-to-down exists.
    /// </summary>
    public string HullStatusText =>
        _state is null || !S.HasShipData ? "—"
        : D.HullDamageRatePercentPerSec is double rate && rate > 0.1
                                     && D.HullTimeToDownSec is double ttd && ttd > 0 ? TimeShort(D.HullTimeToDownSec)
        : "—";

    public System.Windows.Media.Brush HullStatusBrush
    {
        get
        {
            if (_state is null || !S.HasShipData) return UiBrushes.Muted;
            // This uses the same 0.1 percent-per-second gate as the text. Below the critical time
            // the brush is red, below the warning time amber, and green otherwise. The order of
            // the checks assumes the critical value is lower than the warning value.
            if (D.HullDamageRatePercentPerSec is double r && r > 0.1 && D.HullTimeToDownSec is double sec)
            {
                double crit = _tuning.Get("hull", "ttd-critical");
                double warn = _tuning.Get("hull", "ttd-warning");
                if (sec < crit) return UiBrushes.Red;
                if (sec < warn) return UiBrushes.Amber;
                return UiBrushes.Green;
            }
            return UiBrushes.Muted;
        }
    }

    /// <summary>
    /// In nav mode the shield rate is printed as 0, so only the hull figure carries information
    /// there.
    /// </summary>
    public string IncomingDamageText =>
        _state is null || !S.HasShipData ? "—"
        : $"SH {N(IsNavMode ? 0 : D.ShieldDamageRatePercentPerSec ?? 0, 1)} · HU {N(D.HullDamageRatePercentPerSec ?? 0, 1)}";

    public System.Windows.Media.Brush IncomingDamageBrush
    {
        get
        {
            if (_state is null || !S.HasShipData) return UiBrushes.Muted;
            // Outside nav mode the colour follows the worse of the two rates. For example, shield
            // 3 and hull 1 give r = 3. A missing rate counts as 0.
            double r = IsNavMode
                ? D.HullDamageRatePercentPerSec ?? 0
                : Math.Max(D.ShieldDamageRatePercentPerSec ?? 0, D.HullDamageRatePercentPerSec ?? 0);
            double warn = _tuning.Get("incoming", "rate-warning");
            double crit = _tuning.Get("incoming", "rate-critical");
            // The comparisons are strict, so a rate exactly at the critical threshold still shows
            // amber.
            if (r > crit) return UiBrushes.Red;
            if (r > warn) return UiBrushes.Amber;
            return UiBrushes.Green;
        }
    }

    /// <summary>
    /// These line texts wrap values from `D`, or other text properties, with fixed labels and units
    /// for the HUD.
    /// </summary>
    public string TimeTo90Text => N(D.TimeTo90Sec, 1);
    public string ReversalLineText => $"REV {N(D.TurnReversalSec, 1)} S";
    public string TurnRateLineText => $"RATE {TurnRateText} DEG/S";
    public string FuelRangeLineText => $"RANGE {FuelRangeText} KM";

    /// <summary>
    /// Cyan marks that a value exists; muted marks that it is missing.
    /// </summary>
    public System.Windows.Media.Brush TurnBrush =>
        D.TurnRadiusM is not null ? UiBrushes.Cyan : UiBrushes.Muted;

    public System.Windows.Media.Brush TurnTimeBrush =>
        D.TimeTo90Sec is not null ? UiBrushes.Cyan : UiBrushes.Muted;

    /// <summary>
    /// The arrow uses a fixed dead band of ±0.1, so a = 0.05 shows the flat arrow and a = -0.2
    /// shows the down arrow.
    /// </summary>
    public string EnergyTrendText =>
        D.Acceleration is not double a ? "—"
        : $"{(a > 0.1 ? "↑" : a < -0.1 ? "↓" : "→")} {N(a, 1)}";

    public System.Windows.Media.Brush EnergyTrendBrush
    {
        get
        {
            if (D.Acceleration is not double a) return UiBrushes.Muted;
            // The colour uses the tuned threshold, not the fixed 0.1 band of the arrow, so the
            // arrow and the colour can point different ways.
            double thr = _tuning.Get("energy", "accel");
            if (a > thr) return UiBrushes.Green;
            if (a < -thr) return UiBrushes.Red;
            return UiBrushes.Amber;
        }
    }

    /// <summary>
    /// The value is divided by 1000 for display. The brush below compares that same scaled value
    /// against its tuned threshold.
    /// </summary>
    public string SpacePsText => D.SpaceEnergyTrend is not double ps ? "—" : $"PS {N(ps / 1000.0, 2)} KW/KG";

    public System.Windows.Media.Brush SpacePsBrush
    {
        get
        {
            if (D.SpaceEnergyTrend is not double ps) return UiBrushes.Muted;
            double thr = _tuning.Get("energy", "ps");
            if (ps / 1000.0 > thr) return UiBrushes.Green;
            if (ps / 1000.0 < -thr) return UiBrushes.Red;
            return UiBrushes.Amber;
        }
    }

    public System.Windows.Media.Brush GForceMarginBrush
    {
        get
        {
            // The live assessment's G wins, and `S.GCurrent` is used only when the assessment has
            // none. The margin is the critical G for the current ship class minus the current G.
            // For example, critical 9 and current 7 give a margin of 2.0, which is amber.
            var g = _gForce.CurrentG ?? S.GCurrent;
            if (_state is null || g is not double v) return UiBrushes.Muted;
            double margin = _gForceSettings.Get(S.ShipClass).CriticalG - v;
            if (margin >= 2.5) return UiBrushes.Green;
            if (margin >= 1.0) return UiBrushes.Amber;
            return UiBrushes.Red;
        }
    }

    /// <summary>
    /// This is the same margin as the brush, printed to one decimal, or "—" when no G value is
    /// known.
    /// </summary>
    public string GForceMarginText =>
        _state is not null && (_gForce.CurrentG ?? S.GCurrent) is double g
            ? N(_gForceSettings.Get(S.ShipClass).CriticalG - g, 1)
            : "—";

    public string WeakestShieldFaceText
    {
        get
        {
            // Faces with a missing or non-finite level are skipped, so a list holding only such
            // faces still ends in "—".
            if (_state is null || IsNavMode || S.ShieldFaces.Count == 0) return "—";
            ShieldFace? weakest = null;
            double min = double.MaxValue;
            foreach (var f in S.ShieldFaces)
            {
                if (f.Level is not double level || !double.IsFinite(level)) continue;
                if (level < min)
                {
                    min = level;
                    weakest = f;
                }
            }
            if (weakest is null) return "—";
            // A level up to 1.001 is read as a fraction and scaled by 100; a larger level is taken
            // as a percent already. For example, 0.42 shows "42%" and 57 shows "57%". The result
            // is clamped to 0–100.
            double percent = (weakest.Level!.Value <= 1.001 ? weakest.Level!.Value * 100.0 : weakest.Level!.Value);
            return $"{Clean(weakest.Name)} {Math.Clamp(percent, 0, 100).ToString("F0", System.Globalization.CultureInfo.InvariantCulture)}%";
        }
    }

    /// <summary>
    /// This takes the lowest `FlightMath.Percent` over all faces that yield a value. With none,
    /// `weakest` stays null and the brush is muted.
    /// </summary>
    public System.Windows.Media.Brush WeakestShieldFaceBrush
    {
        get
        {
            if (_state is null || IsNavMode || S.ShieldFaces.Count == 0) return UiBrushes.Muted;
            double? weakest = null;
            foreach (var f in S.ShieldFaces)
            {
                if (FlightMath.Percent(f.Level) is double p)
                    weakest = weakest is null ? p : Math.Min(weakest.Value, p);
            }
            return ShieldQuadrantBrush(weakest);
        }
    }

    /// <summary>
    /// Each quadrant is found by name keywords. When nothing matches and the ship has exactly one
    /// face, that face stands for every quadrant.
    /// </summary>
    public System.Windows.Media.Brush ShieldFrontBrush => ShieldQuadrantBrush(FindShieldFacePercent("front", "fore"));
    public System.Windows.Media.Brush ShieldRearBrush => ShieldQuadrantBrush(FindShieldFacePercent("back", "rear", "aft"));
    public System.Windows.Media.Brush ShieldLeftBrush => ShieldQuadrantBrush(FindShieldFacePercent("left", "port"));
    public System.Windows.Media.Brush ShieldRightBrush => ShieldQuadrantBrush(FindShieldFacePercent("right", "starboard"));

    /// <summary>
    /// The Essentials shield glyph draws one layer. With a shield reading, the back layer draws
    /// while the back face is the weaker one and the front layer otherwise, also for a ship that
    /// names no faces. A shield known only from its annunciator draws the plain ring, and a ship
    /// with no shield reading at all the missing ring. Nav mode draws none.
    /// </summary>
    public bool IsShieldReadable => !IsNavMode && (S.ShieldLevel.HasValue || FrontFacePercent is not null || BackFacePercent is not null);
    /// <summary>
    /// A missing front reading makes the lifted `&lt;=` false, so the back layer draws. With front
    /// 40 and back 30 the back draws. With equal levels the front draws.
    /// </summary>
    public bool IsShieldBack => IsShieldReadable && BackFacePercent is double back && !(FrontFacePercent <= back);
    public bool IsShieldFront => IsShieldReadable && !IsShieldBack;
    /// <summary>
    /// This also needs no readable shield, so the read-only ring and the layer flags never hold
    /// together.
    /// </summary>
    public bool IsShieldReadOnly => !IsShieldReadable && !IsNavMode && GetAnnunciatorShieldFallbackState() != 0;
    /// <summary>
    /// As defined, at most one of front, back, read-only and missing is true at a time. Missing
    /// also needs ship data, so before any data arrives no shield glyph shows.
    /// </summary>
    public bool IsShieldMissing => S.HasShipData && !IsNavMode && !IsShieldReadable && !IsShieldReadOnly;
    /// <summary>
    /// The `is &gt; 0` pattern is false for a null rate.
    /// </summary>
    public bool ShdHasDamage => !IsNavMode && D.ShieldDamageRatePercentPerSec is > 0;
    private double? FrontFacePercent => FindShieldFacePercent("front", "fore");
    private double? BackFacePercent => FindShieldFacePercent("back", "rear", "aft");

    /// <summary>
    /// Faces are scanned in list order and the keywords are tried for each face, so the first face
    /// whose name contains any keyword wins, whichever keyword matched. The match ignores case.
    /// </summary>
    private double? FindShieldFacePercent(params string[] keywords)
    {
        if (_state is null || IsNavMode || S.ShieldFaces.Count == 0) return null;
        foreach (var face in S.ShieldFaces)
        {
            if (string.IsNullOrWhiteSpace(face.Name)) continue;
            foreach (var k in keywords)
                if (face.Name.Contains(k, StringComparison.OrdinalIgnoreCase))
                    return FlightMath.Percent(face.Level);
        }
        // If no mapping found for a specific quadrant, return overall if only one shield face exists
        return S.ShieldFaces.Count == 1 ? FlightMath.Percent(S.ShieldFaces[0].Level) : null;
    }

    /// <summary>
    /// Under 25 is red, under 60 amber, and anything else cyan. So 25 is amber and 60 is cyan.
    /// </summary>
    private static System.Windows.Media.Brush ShieldQuadrantBrush(double? percent)
    {
        if (percent is null) return UiBrushes.Muted;
        return percent < 25 ? UiBrushes.Red
            : percent < 60 ? UiBrushes.Amber
            : UiBrushes.Cyan;
    }

    public string HudShieldEtaText
    {
        get
        {
            if (_state is null || !S.HasShipData || IsNavMode) return string.Empty;
            // 1. If shields are going down (Time To Down finite), STRICTLY show "FAIL <time>" (in red at top).
            //    No "FULL" text here at all, so it doesn't clutter!
            if (D.ShieldTimeToDownSec is not null && ShieldTtdText != "—")
                return $"FAIL {ShieldTtdText}";

            // 2. Otherwise (stable/recharging), show "FULL <time>"; nothing once already full.
            var recharge = ShieldRechargeText;
            // Any of these texts means there is no time worth showing, so the HUD line stays
            // empty.
            return (recharge == "—" || recharge == "FULL" || recharge == "0s" || recharge == "0 S") 
                ? string.Empty 
                : $"FULL {recharge}";
        }
    }

    public System.Windows.Media.Brush HudShieldEtaBrush
    {
        get
        {
            // This is the same test as the FAIL branch of `HudShieldEtaText`, so a failing
            // countdown is red. A recharge estimate is cyan and empty text is muted.
            if (!IsNavMode && D.ShieldTimeToDownSec is not null && ShieldTtdText != "—")
                return UiBrushes.Red;
            return string.IsNullOrEmpty(HudShieldEtaText) ? UiBrushes.Muted : UiBrushes.Cyan;
        }
    }

    public string HudHullEtaText
    {
        get
        {
            if (_state is null || !S.HasShipData) return string.Empty;
            // Hull time-to-down is always urgent: shown in red, otherwise hidden.
            if (D.HullTimeToDownSec is not null && HullTtdText != "—")
                return $"FAIL {HullTtdText}";
            return string.Empty;
        }
    }

    /// <summary>
    /// A recharge estimate ("FULL …") is set in italics; a failing countdown stays upright.
    /// </summary>
    public FontStyle TtdShieldFontStyle => HudShieldEtaText.StartsWith("FULL", StringComparison.Ordinal) ? FontStyles.Italic : FontStyles.Normal;

    /// <summary>
    /// Hull text only ever holds a FAIL countdown, so any non-empty text is red.
    /// </summary>
    public System.Windows.Media.Brush HudHullEtaBrush
    {
        get
        {
            return string.IsNullOrEmpty(HudHullEtaText) ? UiBrushes.Muted : UiBrushes.Red;
        }
    }

    /// <summary>
    /// Names are passed through `Clean` and matched by substring, ignoring case. The first
    /// countermeasure in list order that matches any keyword supplies the count. With no list, no
    /// state or no match, the result is null.
    /// </summary>
    private double? FindCountermeasureCount(params string[] keywords)
    {
        if (_state is null || S.Countermeasures.Count == 0) return null;
        foreach (var cm in S.Countermeasures)
        {
            var cleanName = Clean(cm.Name);
            foreach (var keyword in keywords)
            {
                if (cleanName.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                {
                    return cm.Count;
                }
            }
        }
        return null;
    }

    public string HudDecoyText =>
        FindCountermeasureCount("DECOY", "FLARE") is double r ? r.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) : "—";

    public System.Windows.Media.Brush HudDecoyBrush
    {
        get
        {
            var r = FindCountermeasureCount("DECOY", "FLARE");
            if (r is null) return UiBrushes.Muted;
            // Decoys at or below 0 are red, up to 5 amber, and green above 5.
            return r <= 0 ? UiBrushes.Red : r <= 5 ? UiBrushes.Amber : UiBrushes.Green;
        }
    }

    public string HudNoiseText =>
        FindCountermeasureCount("NOISE", "CHAFF") is double r ? r.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) : "—";

    public System.Windows.Media.Brush HudNoiseBrush
    {
        get
        {
            var r = FindCountermeasureCount("NOISE", "CHAFF");
            if (r is null) return UiBrushes.Muted;
            // Noise has a lower amber band than decoys: up to 3 is amber and above that cyan.
            return r <= 0 ? UiBrushes.Red : r <= 3 ? UiBrushes.Amber : UiBrushes.Cyan;
        }
    }

    /// <summary>
    /// A negative distance or time is shown as "—" rather than as a number.
    /// </summary>
    public string StoppingDistanceText => D.StoppingDistanceM is not double d || d < 0 ? "—" : N(d, 0);
    public string StoppingTimeText => D.StoppingTimeSec is not double t || t < 0 ? "—" : N(t, 1);
    public string Turn360Text => N(D.Turn360Sec, 1);
    public string PeakAccelText => N(D.PeakAcceleration, 1);
    public string PeakDecelText => N(D.PeakDeceleration, 1);
    public string PeakSpeedText => N(D.PeakSpeed, 0);
    /// <summary>
    /// For example, a ratio of 12.34 prints as "12.3:1", using the invariant culture so the decimal
    /// point never changes.
    /// </summary>
    public string GlideRatioText => D.GlideRatio is double r ? $"{r.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}:1" : "—";
    public string DynamicPressureText => N(D.DynamicPressureKpa, 2);
    /// <summary>
    /// The same 1000 scale as `SpacePsText`, but printed with one decimal and no label.
    /// </summary>
    public string SpaceEnergyTrendText => D.SpaceEnergyTrend is not double t ? "—" : N(t / 1000.0, 1);
    public string EnergyEfficiencyText => D.EnergyEfficiencyPct is not double e ? "—" : $"{N(e, 0)}%";
    public string ShieldDamageRateText => IsNavMode || D.ShieldDamageRatePercentPerSec is null ? "—" : N(D.ShieldDamageRatePercentPerSec, 1);
    public string HullDamageRateText => D.HullDamageRatePercentPerSec is null ? "—" : N(D.HullDamageRatePercentPerSec, 1);
    public string AtmoDensityText => S.AtmosphericDensity is not double r ? "—" : r.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
    public string RawVerticalSpeedText => N(S.VerticalSpeed, 1);
    public string BoostRechargeText
    {
        get
        {
            if (_state is null || !S.HasShipData) return "—";
            // A reserve of 99.5 percent or more reads "FULL" whatever the ETA says. Otherwise a
            // missing or non-positive ETA shows "—".
            if (FlightMath.Percent(S.BoostReserve) is double pct && pct >= 99.5) return "FULL";
            return D.BoostRechargeEtaSec is not double eta || eta <= 0 ? "—" : TimeShort(D.BoostRechargeEtaSec);
        }
    }

    public System.Windows.Media.Brush BoostRechargeBrush
    {
        get
        {
            if (_state is null || !S.HasShipData) return UiBrushes.Muted;
            if (FlightMath.Percent(S.BoostReserve) is double pct && pct >= 99.5) return UiBrushes.Green;
            // When the reserve is not full, the colour is set by the ETA alone against the tuned
            // green and amber limits, and longer ETAs turn red.
            if (D.BoostRechargeEtaSec is double eta)
            {
                double gr = _tuning.Get("boost", "recharge-green");
                double am = _tuning.Get("boost", "recharge-amber");
                if (eta < gr) return UiBrushes.Green;
                if (eta < am) return UiBrushes.Amber;
                return UiBrushes.Red;
            }
            return UiBrushes.Muted;
        }
    }

    public string BoostRechargeLineText => $"RECHARGE {BoostRechargeText}";

    public string HudBoostRechargeText
    {
        get
        {
            var txt = BoostRechargeText;
            // The same sentinel texts as the shield estimate hide the line. Any other text is
            // prefixed with "FULL", which also turns on italics in `EssBstFontStyle`.
            return (txt == "—" || txt == "FULL" || txt == "0s" || txt == "0 S") 
                ? string.Empty 
                : $"FULL {txt}";
        }
    }

    /// <summary>
    /// Like the shield estimate, the boost reserve reads in italics while it recharges.
    /// </summary>
    public FontStyle EssBstFontStyle => HudBoostRechargeText.Length > 0 ? FontStyles.Italic : FontStyles.Normal;

    public System.Windows.Media.Brush FuelEnduranceBrush
    {
        get
        {
            if (D.FuelEnduranceSec is not double s) return UiBrushes.Muted;
            double c = _tuning.Get("fuel", "endurance-critical");
            double w = _tuning.Get("fuel", "endurance-warning");
            // Endurance below the critical value is red, below the warning value amber, and green
            // otherwise. The same pattern is used for boost time below.
            return s < c ? UiBrushes.Red : s < w ? UiBrushes.Amber : UiBrushes.Green;
        }
    }

    public System.Windows.Media.Brush FuelRangeBrush =>
        D.FuelRangeM is not null ? UiBrushes.Cyan : UiBrushes.Muted;

    public System.Windows.Media.Brush BoostTimeBrush
    {
        get
        {
            if (D.BoostTimeSec is not double s) return UiBrushes.Muted;
            double c = _tuning.Get("boost", "time-critical");
            double w = _tuning.Get("boost", "time-warning");
            return s < c ? UiBrushes.Red : s < w ? UiBrushes.Amber : UiBrushes.Green;
        }
    }

    public void SaveGForceSettings(GForceSettings settings, bool forCurrentShip, bool? autoLearn = null,
                                   bool resetMonitor = true)
    {
        // The settings go to the current ship's profile only when that is asked for and a ship
        // class is known; otherwise the profile argument is null.
        string? shipForProfile = forCurrentShip && !String.IsNullOrWhiteSpace(S.ShipClass) ? S.ShipClass : null;
        _gForceSettings.Set(settings, shipForProfile, autoLearn);
        // Resetting the monitor and clearing the assessment keeps margins from being computed from
        // readings taken under the previous limits. Callers can skip this with `resetMonitor`
        // false.
        if (resetMonitor)
        {
            _gForceMonitor.Reset();
            _gForce = GForceAssessment.Empty;
        }
        // Tuning is refreshed before `RaiseAll`, so the re-read properties already see the new
        // settings.
        RefreshGForceTuning();
        RaiseAll();
    }

    /// <summary>
    /// These read the profile, learning state and auto-learn flag for whatever `S.ShipClass` is at
    /// the moment of the call.
    /// </summary>
    public GForceSettings GetCurrentGForceSettings() => _gForceSettings.Get(S.ShipClass);
    public bool HasCurrentShipGProfile => _gForceSettings.HasProfile(S.ShipClass);
    public bool CurrentShipAutoLearn => _gForceSettings.GetAutoLearn(S.ShipClass);
    public GForceLearningInfo GetGLearningInfo() => _gForceSettings.GetLearningInfo(S.ShipClass);

    public void SetGAutoLearn(bool enabled)
    {
        _gForceSettings.SetAutoLearn(S.ShipClass, enabled);
        RaiseAll();
    }

    /// <summary>
    /// This follows the same reset, refresh and raise order as `SaveGForceSettings` after the
    /// suggested values are adopted.
    /// </summary>
    public void AdoptGLearnedSettings()
    {
        _gForceSettings.AdoptSuggested(S.ShipClass);
        _gForceMonitor.Reset();
        _gForce = GForceAssessment.Empty;
        RefreshGForceTuning();
        RaiseAll();
    }

    public bool ResetGLearning()
    {
        // The result of `ResetLearning` is passed back to the caller after the views have been
        // refreshed.
        bool had = _gForceSettings.ResetLearning(S.ShipClass);
        RaiseAll();
        return had;
    }

    public bool RecordGCalibration(bool blackout)
    {
        // With no state there is no snapshot to record, so nothing changes and the call returns
        // false.
        if (_state is null) return false;
        _gForceSettings.RecordCalibration(_state.Snapshot, _gForce, blackout);
        RaiseAll();
        return true;
    }

    public void DeleteCurrentShipGProfile()
    {
        _gForceSettings.Delete(S.ShipClass);
        _gForceMonitor.Reset();
        _gForce = GForceAssessment.Empty;
        RaiseAll();
    }

    /// <summary>
    /// The vehicle from `Game.log` is offered only while telemetry is not live, so live telemetry
    /// never mixes with log data here.
    /// </summary>
    private string? FallbackGameLogVehicle => IsTelemetryLive ? null : GameLog.RawCurrentVehicle;
    public string ShipNameText =>
        String.IsNullOrWhiteSpace(S.ShipClass) ? FallbackGameLogVehicle is { } v ? Clean(v) : "—"
        : Clean(S.ShipClass);
    public string ShipInstanceText => Clean(S.ShipInstanceName);
    public string ShipTypeText => Clean(S.ShipType);
    public string ManufacturerText => Clean(S.Manufacturer);
    public string MasterModeText
    {
        get
        {
            // "NAVIGATION" is shortened to "NAV". An operator mode is appended after " · " unless
            // it is empty or equals the main mode; for example "SCM" with "MISSILE" gives "SCM ·
            // MSL".
            string mainMode = Clean(S.MasterMode) == "NAVIGATION" ? "NAV" : Clean(S.MasterMode);
            if (String.IsNullOrWhiteSpace(S.OperatorMode)) return mainMode;
            string op = FormatShortOperatorMode(S.OperatorMode);
            if (String.IsNullOrEmpty(op)) return mainMode;
            if (mainMode == "—") return op;
            if (String.Equals(mainMode, op, StringComparison.OrdinalIgnoreCase)) return mainMode;
            return mainMode + " · " + op;
        }
    }

    /// <summary>
    /// The "OPERATOR MODE " prefix is stripped after upper-casing. Modes that add nothing map to an
    /// empty string, and known synonyms map to short codes. Unknown values are cut to 8 characters,
    /// so "REPAIRING" becomes "REPAIRIN".
    /// </summary>
    private static string FormatShortOperatorMode(string? raw)
    {
        if (String.IsNullOrWhiteSpace(raw)) return "";
        string op = Clean(raw).ToUpperInvariant();
        if (op.StartsWith("OPERATOR MODE ", StringComparison.Ordinal))
            op = op.Substring("OPERATOR MODE ".Length).Trim();

        return op switch
        {
            "NONE" or "DEFAULT" or "FLIGHT" or "SCM" or "NAV" or "NAVIGATION" or "" => "",
            "MISSILE" or "MISSILES" or "MISSILE OPERATOR" => "MSL",
            "QUANTUM" or "QUANTUM TRAVEL" or "QT" => "QT",
            "MINE" or "MINING" => "MINE",
            "SALVAGE" or "SALVAGING" => "SALV",
            "SCAN" or "SCANNING" => "SCAN",
            "GUNS" or "WEAPONS" => "GUNS",
            _ => op.Length > 8 ? op.Substring(0, 8) : op,
        };
    }

    public string HudShipSubtitle
    {
        get
        {
            var ship = String.IsNullOrWhiteSpace(S.ShipInstanceName) ? null : Clean(S.ShipInstanceName);
            var type = String.IsNullOrWhiteSpace(S.ShipType) ? null : Clean(S.ShipType);
            // Both parts give "ship // type". One part alone is shown as is, and with neither the
            // placeholder shows.
            return ship is not null && type is not null ? $"{ship} // {type}"
                : ship ?? type ?? "AWAITING SHIP TELEMETRY";
        }
    }
    public string HudVersionText
    {
        get
        {
            var v = typeof(MainViewModel).Assembly.GetName().Version;
            return v is null ? "FLIGHT // DORNETIA" : $"FLIGHT // FW {v.Major}.{v.Minor}.{v.Build}";
        }
    }
    public string CrewText => Clean(S.CrewRole);

    public bool HasGameState => !String.IsNullOrWhiteSpace(S.GameState);
    // The game's own state tokens arrive raw (GAME_STATE_FRONT_END / GAME_STATE_IN_GAME);
    // map them to readable text.
    public string GameStateText => (S.GameState ?? "").ToUpperInvariant() switch
    {
        "GAME_STATE_IN_GAME" or "IN_GAME" => "IN GAME",
        "GAME_STATE_FRONT_END" or "FRONT_END" => "MAIN MENU",
        "GAME_STATE_LOADING" or "LOADING" => "LOADING",
        "" => "—",
        _ => Clean(S.GameState)
    };
    public bool HasGameMode => !String.IsNullOrWhiteSpace(S.GameMode);
    public string GameModeText
    {
        get
        {
            // Modes are matched ignoring case. For example, "EA_FreeFlight" becomes "ARENA
            // COMMANDER (FREEFLIGHT)", and any other mode just has its underscores replaced and is
            // upper-cased.
            string mode = (S.GameMode ?? "").Trim();
            if (String.IsNullOrEmpty(mode)) return "—";
            if (mode.Equals("SC_Default", StringComparison.OrdinalIgnoreCase)) return "PERSISTENT UNIVERSE";
            if (mode.Equals("SC_Frontend", StringComparison.OrdinalIgnoreCase)) return "MAIN MENU";
            if (mode.StartsWith("EA_", StringComparison.OrdinalIgnoreCase)) // Arena Commander, e.g. EA_Star_Pro
                return "ARENA COMMANDER (" + mode.Substring(3).Replace('_', ' ').ToUpperInvariant() + ")";
            return mode.Replace('_', ' ').ToUpperInvariant();
        }
    }
    /// <summary>
    /// Only an explicit true counts; null reads as closed.
    /// </summary>
    public bool IsGameMenuOpen => S.GameMenuOpen == true;
    // locationHierarchy is the game's "where am I" chain. Resolve the deepest
    // entry that maps in the starmap catalog; fall back to locationDisplayName,
    // then the Game.log location.
    public string EffectiveLocation
    {
        get
        {
            var chain = S.LocationHierarchy;
            if (chain is not null && chain.Count > 0)
            {
                // The chain is walked from its last entry backwards, so the most specific entry
                // that resolves is returned.
                for (int i = chain.Count - 1; i >= 0; i--)
                {
                    var candidate = chain[i];
                    if (StarmapCatalog.Resolve(candidate) is not null) return candidate;
                }
            }
            // With no resolvable chain entry, display name or log location, the result is an empty
            // string rather than "—".
            return !String.IsNullOrWhiteSpace(S.LocationDisplayName) ? S.LocationDisplayName : (GameLog.RawLocation ?? "");
        }
    }
    // JSON-first with Game.log fallback, same pattern as EffectiveLocation.
    public string EffectiveJurisdiction => String.IsNullOrWhiteSpace(S.LocationJurisdiction)
        ? GameLog.JurisdictionText : S.LocationJurisdiction;
    public uint EffectiveShardHash
    {
        get
        {
            string? state = S.GameState;
            // In the front end there is no shard, so 0 is returned without looking further.
            if (!String.IsNullOrWhiteSpace(state) &&
                (state.Equals("GAME_STATE_FRONT_END", StringComparison.OrdinalIgnoreCase) ||
                 state.Equals("FRONT_END", StringComparison.OrdinalIgnoreCase)))
                return 0u;
            // A hash taken from `Game.log` wins. Otherwise the debug shard id, if valid, is
            // upper-cased before hashing so ids that differ only in case give the same hash. 0
            // means no shard is known.
            uint fromLog = GameLog.RawShardHash;
            if (fromLog != 0u) return fromLog;
            var id = S.GameDebug?.ShardId?.Trim();
            return StarCitizenGameLogService.IsValidShardId(id) ? GameLogViewModel.ComputeFnv1a32(id!.ToUpperInvariant()) : 0u;
        }
    }

    public bool IsLiveQtInTransit
    {
        get
        {
            var qt = S.QuantumTravel;
            if (qt is null) return false;
            string state = (qt.State ?? "").ToUpperInvariant();
            // These are substring tests on the upper-cased state, so any state containing one of
            // the words counts as in transit, except that INACTIVE does not count as ACTIVE.
            if (state.Contains("TRAVEL") || state.Contains("TRANSIT") || state.Contains("SPLINE") || (state.Contains("ACTIVE") && !state.Contains("INACTIVE")))
                return true;
            // A state without a transit word still counts as travelling when both ETA and
            // remaining distance are positive, unless the state mentions idling, spooling or
            // calibrating.
            if (qt.EtaSeconds is > 0d && qt.RemainingDistanceM is > 0d && !state.Contains("IDLE") && !state.Contains("SPOOL") && !state.Contains("CALIBR"))
                return true;
            return false;
        }
    }
    public bool HasOperatorMode => !String.IsNullOrWhiteSpace(S.OperatorMode);
    public string OperatorModeText => Clean(S.OperatorMode);
    /// <summary>
    /// A missing crime stat or one of 0 or less shows nothing.
    /// </summary>
    public bool HasCrimeStat => S.CrimeStat is int i && i > 0;
    // "crimeStat":1 → "CS 1"; 0 means no infractions.
    public string CrimeStatText => S.CrimeStat is int n && n > 0 ? $"CS {n}" : "";
}
