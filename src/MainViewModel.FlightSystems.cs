/*
 * Turns the current flight telemetry (the S and D members) into read-only HUD values: label
 * strings, UiBrushes colours and numeric gauge levels, all recomputed on each read with no state
 * written back. Most text properties have a brush twin that checks the same fields, so the colour
 * follows the label. Quantum-travel readouts prefer live QuantumTravel data and fall back to the
 * GameLog text when live values are absent or out of range. HudQtStateBrush and HudDoorsBrush take
 * their colour from the finished text of other properties, so they keep the same order of
 * precedence as that text.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using dorvonix.Calculations;
using dorvonix.Models;

namespace dorvonix;

public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Energy readout with two sources. In planetary flight, specific excess power is shown in m/s.
    /// Otherwise the space energy trend is divided by 1000 and shown per kilogram, so a trend of
    /// 2500 is formatted from 2.5. A "+" prefix is added only for zero and positive values.
    /// </summary>
    public string HudEnergyMetricText
    {
        get
        {
            if (!IsTelemetryLive)
                return "—";

            // Checked before the trend, so in planetary flight PS is shown even when a trend value
            // also exists.
            if (D.IsPlanetaryFlight && D.SpecificExcessPower is { } ps)
                return $"PS {(ps >= 0 ? "+" : "")}{N(ps, 1)} M/S";

            if (D.SpaceEnergyTrend is { } trend)
                return $"ΔE {(trend >= 0 ? "+" : "")}{N(trend / 1000, 1)} KW/KG";

            return "—";
        }
    }

    /// <summary>
    /// The energy row's shields show while an energy reading is on the HUD. The vertical arrows
    /// show while the acceleration trend reads, at full strength while the ship climbs or sinks
    /// faster than 0.5 m/s, the climb threshold of HudTimeToGroundText.
    /// </summary>
    public bool LoadPresent => HudEnergyMetricText != "—";
    public bool LoadAccelPresent => D.Acceleration.HasValue;
    /// <summary>
    /// Uses the D vertical speed and falls back to the snapshot value. The comparison is strict, so
    /// exactly ±0.5 is inactive and -0.8 is active.
    /// </summary>
    public bool VerticalVelocityActive => (D.VerticalSpeed ?? S.VerticalSpeed) is double vs && Math.Abs(vs) > 0.5;

    public string HudEnergyEfficiencyText => D.EnergyEfficiencyPct is { } eff ? $"EFF {N(eff, 0)}%" : "EFF —";

    public Brush HudEnergyEfficiencyBrush
    {
        get
        {
            // No efficiency value gives Muted. Otherwise 80 and above is green, 55 up to 80 is
            // amber and anything lower is red, so 62 shows amber.
            if (D.EnergyEfficiencyPct is not { } eff)
                return UiBrushes.Muted;
            if (eff >= 80) return UiBrushes.Green;
            if (eff >= 55) return UiBrushes.Amber;
            return UiBrushes.Red;
        }
    }

    /// <summary>
    /// Range is held in metres and divided by 1000 for the kilometre label.
    /// </summary>
    public string HudFuelRangeText => D.FuelRangeM is { } range ? N(range / 1000, 1) + " KM" : "-";

    public string HudBoostTimeText => D.BoostTimeSec is { } boost ? N(boost, 1) + " S" : "-";
    public double SpeedValue => Finite(S.Speed);
    public double AltitudeValue => Finite(S.Altitude);
    public double HeadingValue => NormalizeHeading(S.Heading);
    public double GaugeGValue => Finite(S.GCurrent);
    /// <summary>
    /// Clamped at zero, so a negative peak-G reading never drives the gauge below its floor.
    /// </summary>
    public double GaugeGMaxValue => Math.Max(0, Finite(S.GMax));

    public string CouplingText => S.Decoupled is null ? "-" : (S.Decoupled.Value ? "DECOUPLED" : "COUPLED");
    /// <summary>
    /// Needs live telemetry and a boost reserve value. Engaged outranks critical, and critical
    /// outranks ready. Ready starts at a BoostPct of 99.5, so 99.6 shows READY and 99.4 shows
    /// CHARGING.
    /// </summary>
    public string HudBoostStatusText => IsTelemetryLive && S.BoostReserve.HasValue
        ? (S.BoostEngaged == true ? "ENGAGED"
            : S.BoostCritical == true ? "CRITICAL"
            : BoostPct >= 99.5 ? "READY"
            : "CHARGING")
        : "-";
    public Brush CouplingBrush => S.Decoupled is null ? UiBrushes.Muted : (S.Decoupled.Value ? UiBrushes.Amber : UiBrushes.Green);
    public Brush EspBrush => OnOffBrush(S.Esp);
    public Brush GSafeBrush => OnOffBrush(S.GSafe);
    /// <summary>
    /// The Essentials G-SAFE shields show while the snapshot reports G-safe at all. They wobble
    /// while G-safe is on under a G-load the monitor grades, or while boost has switched it off.
    /// </summary>
    public bool EssGsafePresent => S.GSafe.HasValue;
    /// <summary>
    /// Returns a state key rather than display text. A boost-disabled G-safe outranks an active
    /// one, SafetyActive needs G-safe on and a G-force level other than None, and an empty string
    /// means neither applies.
    /// </summary>
    public string GsafeState => S.GSafeDisabledByBoost == true ? "SystemFailure"
        : S.GSafe == true && _gForce.Level != GForceLevel.None ? "SafetyActive"
        : "";
    public Brush ProximityBrush => OnOffBrush(S.ProximityAssist);
    /// <summary>
    /// Any gear state outside the four listed pairs falls to Muted.
    /// </summary>
    public Brush GearBrush => Clean(S.Gear) switch
    {
        "UP" or "RETRACTED" => UiBrushes.Cyan,
        "DOWN" or "DEPLOYED" => UiBrushes.Green,
        "DEPLOYING" or "RETRACTING" => UiBrushes.Amber,
        _ => UiBrushes.Muted
    };
    /// <summary>
    /// The string VTOL state wins when present. Only without it does the boolean Vtol flag choose
    /// the colour.
    /// </summary>
    public Brush VtolBrush => S.VtolState is not null
        ? Clean(S.VtolState) switch
        {
            "DEPLOYED" => UiBrushes.Green,
            "DEPLOYING" or "RETRACTING" => UiBrushes.Amber,
            _ => UiBrushes.Muted
        }
        : OnOffBrush(S.Vtol);
    public Brush QuantumBrush
    {
        get
        {
            // Checks run in order: live transit is amber, then a spooled flag, then any spool or
            // calibration progress above 1%. If QuantumTravel is null, the lifted comparisons are
            // false.
            if (IsLiveQtInTransit)
                return UiBrushes.Amber;
            if (S.QuantumSpooled == true)
                return UiBrushes.Cyan;
            if (S.QuantumTravel?.SpoolRatio > 0.01 || S.QuantumTravel?.CalibrationRatio > 0.01)
                return UiBrushes.Cyan;
            return UiBrushes.Muted;
        }
    }
    public Brush LightsBrush => OnOffBrush(S.LightsEnabled);
    public Brush GimbalsBrush => S.GimbalsLocked == true ? UiBrushes.Green : UiBrushes.Muted;
    public Brush PowerPlantBrush => OnOffBrush(S.PowerPlants);
    public Brush CoolerBrush => OnOffBrush(S.Coolers);
    public string GearText => Clean(S.Gear);
    /// <summary>
    /// A known state string maps to fixed text, and an unknown one falls back to the boolean. With
    /// no state string, "N/A" appears only when live telemetry carries flight state. Otherwise an
    /// em dash is shown.
    /// </summary>
    public string VtolText => S.VtolState is not null
        ? Clean(S.VtolState) switch
        {
            "DEPLOYED" => "ON",
            "RETRACTED" => "OFF",
            "DEPLOYING" => "DEPLOYING",
            "RETRACTING" => "RETRACTING",
            _ => B(S.Vtol)
        }
        : S.Vtol.HasValue ? B(S.Vtol) : IsTelemetryLive && S.HasFlightState ? "N/A" : "—";
    public string LandedText => S.IsLanded is null ? "—" : (S.IsLanded.Value ? "LANDED" : "AIRBORNE");
    public string SpooledText
    {
        get
        {
            if (IsLiveQtInTransit)
                return "IN QT";
            // Only ratios strictly between 0.01 and 0.99 show progress, and the "0" format rounds,
            // so 0.456 reads "CAL 46%". Calibration is checked before spool.
            if (S.QuantumTravel?.CalibrationRatio is { } cal && cal > 0.01 && cal < 0.99)
                return $"CAL {cal * 100:0}%";
            if (S.QuantumTravel?.SpoolRatio is { } spool && spool > 0.01 && spool < 0.99)
                return $"SPOOL {spool * 100:0}%";
            if (S.QuantumSpooled is not null)
                return S.QuantumSpooled.Value ? "SPOOLED" : "IDLE";
            return "—";
        }
    }
    /// <summary>
    /// HUD-only QT readiness.
    /// Never shows "IN TRANSIT" from spool alone.
    /// </summary>
    public string HudQtStateText
    {
        get
        {
            if (IsLiveQtInTransit)
            {
                // A progress of 0 or 100 shows a bare "IN TRANSIT". A progress of 42 shows "IN
                // TRANSIT 42%".
                return _lastQtProgressPct is < 1 or > 99 ? "IN TRANSIT" : $"IN TRANSIT {_lastQtProgressPct}%";
            }

            if (S.QuantumTravel?.CalibrationRatio is { } cal && cal > 0.01 && cal < 0.99)
                return $"CAL {cal * 100:0}%";

            if (S.QuantumTravel?.SpoolRatio is { } spool && spool > 0.01 && spool < 0.99)
                return $"SPOOL {spool * 100:0}%";

            // Log state is consulted only after the live transit, calibration and spool checks
            // fail, so live data overrides the log.
            var logState = GameLog.LastQtStatusText;
            if (logState == "IN TRANSIT")
            {
                return _lastQtProgressPct is < 1 or > 99 ? "IN TRANSIT" : $"IN TRANSIT {_lastQtProgressPct}%";
            }

            // SPOOLED needs live telemetry, and either the spooled flag or a spool ratio of 0.99
            // or more qualifies.
            if (IsTelemetryLive && (S.QuantumSpooled == true || S.QuantumTravel?.SpoolRatio >= 0.99))
                return "SPOOLED";
            if (logState == "ARRIVED")
                return "ARRIVED";
            // A destination in live data gives ROUTE SET even when the log has no route entry.
            if (logState == "ROUTE PLOTTED" || !string.IsNullOrWhiteSpace(S.QuantumTravel?.Destination))
                return "ROUTE SET";
            if (IsTelemetryLive && S.QuantumSpooled == false)
                return "IDLE";
            // Final fallback, reached when telemetry is not live and the log has none of the
            // states above.
            return "STANDBY";
        }
    }

    public Brush HudQtStateBrush
    {
        get
        {
            // Reading the finished text keeps the colour in step with HudQtStateText's precedence.
            // The "CAL " and "SPOOL " prefixes include a space, so "SPOOLED" is decided only by
            // the exact case.
            var t = HudQtStateText;
            if (t.StartsWith("IN TRANSIT", StringComparison.Ordinal))
                return UiBrushes.Amber;
            return t switch
            {
                "SPOOLED" or "ROUTE SET" => UiBrushes.Cyan,
                "ARRIVED" => UiBrushes.Green,
                _ when t.StartsWith("CAL ", StringComparison.Ordinal)
                    || t.StartsWith("SPOOL ", StringComparison.Ordinal) => UiBrushes.Cyan,
                _ => UiBrushes.Muted
            };
        }
    }

    public string HudQtRouteText
    {
        get
        {
            var t = S.QuantumTravel;
            if (t is not null && !string.IsNullOrWhiteSpace(t.Destination))
            {
                var dest = t.Destination!.ToUpperInvariant();
                // Only distances above 1000 m get a suffix. Units step at 1e9 and 1e6, so 2.5e8 m
                // shows "250.0 MM" and 3400 m shows "3 KM".
                if (t.RemainingDistanceM is { } dist and > 1000)
                {
                    var distanceText = dist >= 1e9 ? $"{dist / 1e9:0.0} GM"
                        : dist >= 1e6 ? $"{dist / 1e6:0.0} MM"
                        : $"{dist / 1000:0} KM";
                    return $"→ {dest} · {distanceText}";
                }
                return $"→ {dest}";
            }
            // With no live destination, the last route text from the log is used.
            return GameLog.LastQtRouteText;
        }
    }

    /// <summary>Real QT speed from game ETA (not fuel heuristic).</summary>
    bool HasLiveQtSpeed =>
        IsLiveQtInTransit
        && S.QuantumTravel?.RemainingDistanceM is > 10_000
        && S.QuantumTravel?.EtaSeconds is > 0.5;

    /// <summary>
    /// Switches with HasLiveQtSpeed, so the label always names what HudQtFuelEstText is showing.
    /// </summary>
    public string HudQtMetricLabel => HasLiveQtSpeed ? "QT SPEED" : "FUEL EST.";

    public string HudQtFuelEstText
    {
        get
        {
            if (HasLiveQtSpeed)
            {
                // Speed is remaining distance over ETA. HasLiveQtSpeed has already required a
                // distance above 10 km and an ETA above 0.5 s, so both values are present and the
                // divisor is not zero.
                double speed = S.QuantumTravel!.RemainingDistanceM!.Value
                    / S.QuantumTravel!.EtaSeconds!.Value;
                if (double.IsFinite(speed) && speed > 1_000)
                    return speed >= 14_989_622.9
                        ? $"{speed / 299_792_458:0.00}C"
                        : $"{speed / 1_000_000:0.0} MM/S";
            }
            return GameLog.LastQtFuelText;
        }
    }

    public string HudQtTimeText
    {
        get
        {
            if (S.QuantumTravel?.EtaSeconds is double eta and > 0)
            {
                // The ETA is rounded to whole seconds, so 125.4 becomes "2M 05S" and 45 becomes
                // "45S". A missing or non-positive ETA uses the log duration.
                var etaSec = (int)Math.Round(eta);
                return etaSec >= 60 ? $"{etaSec / 60}M {etaSec % 60:00}S" : $"{etaSec}S";
            }
            return GameLog.LastQtDurationText;
        }
    }
    public string LightsText => B(S.LightsEnabled);
    public string DecoupledText => B(S.Decoupled);
    public string GSafeText => B(S.GSafe);
    public string ProximityText => B(S.ProximityAssist);
    public string EspText => B(S.Esp);

    public string FlightPathText => N(D.FlightPathAngleDeg, 1);
    public string ClimbGradientText => N(D.ClimbGradientPercent, 1);
    public string TurnRateText => N(D.TurnRateDegPerSec, 2);
    /// <summary>
    /// Radii above 100 km are treated as no meaningful turn and shown as "-".
    /// </summary>
    public string TurnRadiusText => D.TurnRadiusM is { } r && r <= 100000 ? N(D.TurnRadiusM, 0) : "-";
    public string HudTurnRadiusText => D.TurnRadiusM is { } r && r <= 100000 ? TurnRadiusText + " M" : "—";
    public string HudTurn360Text => D.Turn360Sec is not null ? Turn360Text + " S" : "—";
    public string BankText => N(D.BankAngleDeg, 0);
    public string TurnReversalText => N(D.TurnReversalSec, 1);
    public double TimeToGroundGauge => GaugePercent(D.TimeToGroundSec, 30);
    public double EnergyHeightGauge => GaugePercent(D.EnergyHeightM, 5000);
    /// <summary>
    /// The absolute turn rate is scaled so 60°/s fills the gauge, then clamped to 0–100, so -15°/s
    /// gives 25.
    /// </summary>
    public double TurnRateGauge => Math.Clamp(Math.Abs(Finite(D.TurnRateDegPerSec)) / 60 * 100, 0, 100);
    public string EnergyHeightText => N(D.EnergyHeightM, 0);
    public string PsText => N(D.SpecificExcessPower, 1);
    public string ReqVs3Text => N(D.RequiredVs3Deg, 1);
    /// <summary>
    /// Distances beyond 200 km are hidden.
    /// </summary>
    public string TodText => D.TopOfDescentDistanceM is { } tod && tod <= 200000 ? N(D.TopOfDescentDistanceM, 0) : "—";
    public string HudTodText
    {
        get
        {
            // Negative and over-200 km distances are rejected. Below 1000 m the value shows in
            // metres, so 850 reads "850 M". From 1000 m up it shows kilometres with one decimal,
            // so 12345 reads "12.3 KM". Invariant culture fixes the decimal point.
            if (D.TopOfDescentDistanceM is not { } tod || tod < 0 || tod > 200000)
                return "—";
            if (tod < 1000)
                return tod.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + " M";
            return (tod / 1000).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " KM";
        }
    }
    public string TimeToGroundText => N(D.TimeToGroundSec, 1);
    public string FuelEnduranceText => TimeShort(D.FuelEnduranceSec);
    public string FuelRangeText => D.FuelRangeM is { } r ? N(r / 1000, 1) : "—";
    public string FuelFlowText => N(D.FuelFlowPerSec, 5);
    public string BoostTimeText => N(D.BoostTimeSec, 1);
    public string TouchdownText => N(D.LastTouchdownVs, 1);
    public string LandingGradeText => D.LandingGrade ?? "—";
    public string TouchdownsText => D.Touchdowns.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// The minus sign is written into the text, and TouchdownText supplies the number.
    /// </summary>
    public string HudTouchdownToastText => D.LastTouchdownVs is not null
        ? $"TOUCHDOWN -{TouchdownText} M/S · {LandingGradeText}"
        : "TOUCHDOWN —";

    /// <summary>
    /// Matches the grade strings exactly. A missing grade (em dash) and any unlisted grade both
    /// fall to Cyan.
    /// </summary>
    public Brush HudTouchdownToastBrush => LandingGradeText switch
    {
        "GREASER" or "SMOOTH" => UiBrushes.Green,
        "FIRM" => UiBrushes.Amber,
        "HARD" => UiBrushes.Red,
        _ => UiBrushes.Cyan
    };
    public string HydrogenText => PctText(S.HydrogenFuel);
    /// <summary>
    /// An unknown percentage becomes 0 for the bar, while the brush receives the null and can
    /// colour it separately.
    /// </summary>
    public double HydrogenPct => FlightMath.Percent(S.HydrogenFuel) ?? 0;
    public Brush HydrogenBrush => UiBrushes.ForPercent(FlightMath.Percent(S.HydrogenFuel));
    /// <summary>
    /// The display percent field comes from elsewhere in the class. Null shows "UNKNOWN" and an
    /// empty gauge.
    /// </summary>
    public string QuantumText => _quantumFuelDisplayPercent is { } q ? q.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + "%" : "UNKNOWN";
    public double QuantumPct => _quantumFuelDisplayPercent ?? 0;
    public string BoostReserveText => PctText(S.BoostReserve);
    public double BoostPct => FlightMath.Percent(S.BoostReserve) ?? 0;
    public Brush BoostBrush => UiBrushes.ForPercent(FlightMath.Percent(S.BoostReserve));
    public string BoostEngagedText => B(S.BoostEngaged);
    public string BoostOutputText => N(S.BoostOutput);
    public string BoostCriticalText => S.BoostCritical is null ? "—" : (S.BoostCritical.Value ? "YES" : "NO");

    public string PowerPlantsText => B(S.PowerPlants);
    public string EnginesText => B(S.Engines);
    public string WeaponsPowerText => B(S.WeaponsPower);
    public string CoolersText => B(S.Coolers);
    public string LifeSupportText => B(S.LifeSupport);
    public string SensorsText => B(S.Sensors);
    public string GravityGeneratorsText => B(S.GravityGenerators);
    public string ShieldGeneratorsText => B(S.ShieldGenerators);
    public string ShieldEmittersText => B(S.ShieldEmitters);

    public string PowerOnlineText
    {
        get
        {
            var (online, total) = GetPowerSubsystemCounts();
            return total > 0 ? $"{online} / {total}" : "—";
        }
    }

    public Brush PowerOnlineBrush
    {
        get
        {
            var (online, total) = GetPowerSubsystemCounts();
            if (total <= 0)
                return UiBrushes.Muted;
            // Green only when every reporting subsystem is on, so 7 of 7 is green and 6 of 7 is
            // amber. No reports gives Muted.
            return online == total ? UiBrushes.Green : UiBrushes.Amber;
        }
    }

    (int Online, int Total) GetPowerSubsystemCounts()
    {
        // Nine subsystem flags in all. A null counts in neither tally, and false counts only in
        // the total, so five reporting with three true gives "3 / 5".
        bool?[] values =
        [
            S.PowerPlants, S.Engines, S.WeaponsPower, S.Coolers, S.LifeSupport,
            S.Sensors, S.GravityGenerators, S.ShieldGenerators, S.ShieldEmitters
        ];
        var online = values.Count(v => v == true);
        var total = values.Count(v => v != null);
        return (online, total);
    }

    /// <summary>
    /// Hidden in nav mode, while the hull counterpart is always shown.
    /// </summary>
    public string ShieldTtdText => IsNavMode ? "—" : TimeShort(D.ShieldTimeToDownSec);
    public string HullTtdText => TimeShort(D.HullTimeToDownSec);
    /// <summary>
    /// A null _state means no snapshot at all. Otherwise the text depends on whether either hull or
    /// shield data arrived.
    /// </summary>
    public string DefenseCoverageText
        => _state == null
            ? "NO SHIP TELEMETRY"
            : S.HullHealth != null || S.ShieldLevel != null
                ? "HULL/SHIELD TELEMETRY ACTIVE"
                : "HULL/SHIELD FIELDS ARE NOT PRESENT IN THIS GAME BUILD — TRY PTU OR WAIT FOR A PATCH";
    /// <summary>
    /// Amber only for a snapshot that has neither hull nor shield data, the same case as the third
    /// message above.
    /// </summary>
    public Brush DefenseCoverageBrush => _state == null || S.HullHealth != null || S.ShieldLevel != null
        ? UiBrushes.Muted : UiBrushes.Amber;
    public string PressureText => N(S.Pressure);
    /// <summary>
    /// Pressure strictly between 0 and 0.85 is red, so 0.6 is red. Exactly 0 and anything from 0.85
    /// up is green.
    /// </summary>
    public Brush PressureBrush => S.Pressure is null ? UiBrushes.Muted
        : S.Pressure is > 0 and < .85 ? UiBrushes.Red : UiBrushes.Green;
    public string PresetNameText => Clean(S.PresetName);
    public string PresetIndexText => S.PresetIndex?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—";
    public string GimbalsText => S.GimbalsLocked is null ? "—" : (S.GimbalsLocked.Value ? "LOCKED" : "FREE");
    /// <summary>
    /// Only weapons with Active exactly true are counted. Null or false still add to the total.
    /// </summary>
    public string ActiveWeaponsText => S.Weapons.Count == 0 ? "—" : $"{S.Weapons.Count(w => w.Active == true)} / {S.Weapons.Count}";
    public string ReadyWeaponsText => S.Weapons.Count == 0 ? "—" : $"{S.Weapons.Count(w => w.Ready == true)} / {S.Weapons.Count}";
    public string WeaponCountText => S.Weapons.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public string DoorOpenText => Clean(S.DoorOpenState);
    public Brush DoorOpenBrush => Clean(S.DoorOpenState) switch
    {
        "OPENED" => UiBrushes.Amber,
        "CLOSED" => UiBrushes.Green,
        _ => UiBrushes.Muted
    };
    public string DoorLockText => Clean(S.DoorLockState);
    public Brush DoorLockBrush => Clean(S.DoorLockState) switch
    {
        "LOCKED" => UiBrushes.Green,
        "UNLOCKED" => UiBrushes.Amber,
        _ => UiBrushes.Muted
    };
    public string HudDoorsText
    {
        get
        {
            var open = DoorOpenText;
            var lockText = DoorLockText;
            // Arms are tried in order, so the both-missing case must come first, and a single
            // known part is shown alone.
            return (open, lockText) switch
            {
                ("—", "—") => "—",
                (_, "—") => open,
                ("—", _) => lockText,
                _ => $"{open} · {lockText}"
            };
        }
    }

    public Brush HudDoorsBrush
    {
        get
        {
            var open = DoorOpenText;
            var lockText = DoorLockText;
            // Accepts both "OPENED" and "OPEN", and an open door is amber whatever its lock state.
            // Closed and locked is green. Any other known combination is cyan.
            if (open == "OPENED" || open == "OPEN")
                return UiBrushes.Amber;
            if (open == "CLOSED" && lockText == "LOCKED")
                return UiBrushes.Green;
            if (open == "CLOSED" && lockText == "UNLOCKED")
                return UiBrushes.Cyan;
            if (open != "—" || lockText != "—")
                return UiBrushes.Cyan;
            return UiBrushes.Muted;
        }
    }
    public string TransformationText => Clean(S.TransformationState);
    /// <summary>
    /// Unknown or missing transformation states fall to Muted, while RETRACTED gets Cyan rather
    /// than Muted.
    /// </summary>
    public Brush TransformationBrush => Clean(S.TransformationState) switch
    {
        "DEPLOYED" => UiBrushes.Green,
        "DEPLOYING" or "RETRACTING" => UiBrushes.Amber,
        "RETRACTED" => UiBrushes.Cyan,
        _ => UiBrushes.Muted
    };
    public string FlightLightAmpText => B(S.FlightLightAmplification);
    public Brush FlightLightAmpBrush => OnOffBrush(S.FlightLightAmplification);
    public string TurretLightAmpText => B(S.TurretLightAmplification);
    public Brush TurretLightAmpBrush => OnOffBrush(S.TurretLightAmplification);
    public string GSafeDisabledByBoostText => B(S.GSafeDisabledByBoost);
    /// <summary>
    /// Amber only when boost has switched G-safe off. False and null both show Muted.
    /// </summary>
    public Brush GSafeDisabledByBoostBrush => S.GSafeDisabledByBoost == true ? UiBrushes.Amber : UiBrushes.Muted;
    public string CruiseModeText => B(S.CruiseMode);
    public Brush CruiseModeBrush => OnOffBrush(S.CruiseMode);
    public string SpeedLimiterText => B(S.SpeedLimiter);
    public Brush SpeedLimiterBrush => OnOffBrush(S.SpeedLimiter);
    public string GravityCompText => B(S.GravityCompensation);
    public Brush GravityCompBrush => OnOffBrush(S.GravityCompensation);
    public string WindCompText => B(S.WindCompensation);
    public Brush WindCompBrush => OnOffBrush(S.WindCompensation);
    public string ProximityLandingText => B(S.ProximityAssistLanding);
    public Brush ProximityLandingBrush => OnOffBrush(S.ProximityAssistLanding);
    public string IfcsStabilityText => B(S.IfcsStability);
}
