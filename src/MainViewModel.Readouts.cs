/*
 * Turns the current state into the text and brushes shown by the heads-up readouts, the status
 * strip, the contract panel and the advisory panel, reading from S, D, GameLog and Advisories.
 * Every member is a computed getter with no cached value, so each read works from whatever state
 * is current at that moment. A missing input usually yields "—" together with UiBrushes.Muted, and
 * many text/brush pairs share the same branch order so the wording and the colour agree. The
 * contract timer members read DateTime.UtcNow, so their output changes only when they are read
 * again.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using dorvonix.Models;
using dorvonix.Services;
using dorvonix.Calculations;

namespace dorvonix;

public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// A negative CrimeStat also reaches the last arm, so -1 shows as "CS -1".
    /// </summary>
    public string CrimeStatDisplayText => S.CrimeStat switch
    {
        null => "—",
        0 => "CLEAN",
        { } value => $"CS {value}"
    };

    /// <summary>
    /// Arm order matters: 3 or more is matched before 1 or more, so 2 gives Amber and 5 gives Red,
    /// while a negative value falls through to Muted.
    /// </summary>
    public Brush CrimeStatBrush => S.CrimeStat switch
    {
        null => UiBrushes.Muted,
        0 => UiBrushes.Green,
        >= 3 => UiBrushes.Red,
        >= 1 => UiBrushes.Amber,
        _ => UiBrushes.Muted
    };

    /// <summary>
    /// The discard arm handles null, which is the only value of the nullable bool left after true
    /// and false.
    /// </summary>
    public string ArmisticeDisplayText => S.ArmisticeZone switch
    {
        true => "ACTIVE",
        false => "NONE",
        _ => "—"
    };

    public Brush ArmisticeBrush => S.ArmisticeZone switch
    {
        true => UiBrushes.Green,
        false => UiBrushes.Amber,
        _ => UiBrushes.Muted
    };

    public bool HasGameDebug => S.GameDebug is not null;
    /// <summary>
    /// Combines three flags with OR, so the strip is shown if any one of them is set.
    /// </summary>
    public bool HasPerfOrStatusStrip => HasGameDebug || HasCrimeStat || HasOperatorMode;
    /// <summary>
    /// Formats with the current culture, because no culture is passed; for example 59.94 gives
    /// "59.9".
    /// </summary>
    public string ClientFpsText => S.GameDebug?.Fps is double fps
        ? fps.ToString("0.0")
        : "—";
    public string ServerFpsValueText => S.GameDebug?.ServerFps is double serverFps
        ? serverFps.ToString("0.0")
        : "—";
    /// <summary>
    /// Rounded to whole milliseconds, so 42.6 gives "43".
    /// </summary>
    public string PingDisplayText => S.GameDebug?.PingMs is double ping
        ? ping.ToString("0")
        : "—";
    public string PacketLossDisplayText => S.GameDebug?.PacketLossPercent is double pl
        ? $"{pl:0.0}%"
        : "—";
    /// <summary>
    /// Thresholds: 3% or more is Red, 0.5% up to 3% is Amber, and anything below is Green; for
    /// example 1.2 gives Amber.
    /// </summary>
    public Brush PacketLossBrush => S.GameDebug?.PacketLossPercent is double packetLoss
        ? (packetLoss >= 3 ? UiBrushes.Red : (packetLoss >= 0.5 ? UiBrushes.Amber : UiBrushes.Green))
        : UiBrushes.Muted;

    public string VramDisplayText
    {
        get
        {
            var overlay = S.GameDebug;

            // Megabytes are divided by 1024.0 to give GB, and a missing or non-positive budget
            // drops the "/ budget" part.
            if (overlay?.VramUsedMb is int used)
            {
                if (overlay.VramBudgetMb is int budget && budget > 0)
                {
                    // Example: 7.9 / 24.0 GB
                    return $"{used / 1024.0:0.0} / {budget / 1024.0:0.0} GB";
                }

                // Used value only, for example 3072 MB gives "3.0 GB".
                return $"{used / 1024.0:0.0} GB";
            }

            return "—";
        }
    }

    /// <summary>
    /// Zero or negative timestamps count as missing. Only the UTC time of day is shown, formatted
    /// with the invariant culture.
    /// </summary>
    public string VerseTimeText => S.GameDebug?.UniverseTimeUnixMs is long unixMs && unixMs > 0
        ? DateTimeOffset.FromUnixTimeMilliseconds(unixMs)
            .UtcDateTime
            .ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " UTC"
        : "—";

        /// <summary>
        /// Returns an empty string when there is no value, not the dash used by ServerFpsValueText.
        /// </summary>
        public string ServerFpsText => S.GameDebug?.ServerFps is double serverFps
    ? $"SRV {serverFps:0.0}"
    : "";

/// <summary>
/// Below 8 is Red, 8 up to 15 is Amber, and 15 or more is GreenBright; for example 12 gives Amber.
/// </summary>
public Brush ServerFpsBrush => S.GameDebug?.ServerFps is double serverFps
    ? (serverFps < 8 ? UiBrushes.Red : (serverFps < 15 ? UiBrushes.Amber : UiBrushes.GreenBright))
    : UiBrushes.Muted;

    public string PerformanceStripText
    {
        get
        {
            var overlay = S.GameDebug;

            // No overlay at all gives the standby label, which is kept apart from the "(ACTIVE)"
            // label returned further down.
            if (overlay is null)
                return "5.0+ PERF / STATUS (STANDBY)";

            // The capacity of 5 matches the five optional parts that can be added below.
            var parts = new List<string>(5);

            if (overlay.ServerFps is double serverFps)
                parts.Add($"SRV {serverFps:0.0}");

            if (overlay.Fps is double clientFps)
                parts.Add($"FPS {clientFps:0}");

            if (overlay.PingMs is double ping)
                parts.Add($"{ping:0}MS");

            // Loss appears only from 0.5% upward, which is the same point where PacketLossBrush
            // stops being Green.
            if (overlay.PacketLossPercent is double loss && loss >= 0.5)
                parts.Add($"LOSS {loss:0.0}%");

        // Unlike VramDisplayText, VRAM is left out completely unless both used and a positive
        // budget are present.
        if (overlay.VramUsedMb is int vramUsed && overlay.VramBudgetMb is int vramBudget && vramBudget > 0)
            parts.Add($"VRAM {vramUsed / 1024.0:0.0}/{vramBudget / 1024.0:0.0}G");

            // For example server 30, client 60 and ping 42 give "SRV 30.0 · FPS 60 · 42MS". An
            // overlay with no fields gives the active label, not the standby one.
            return parts.Count > 0
                ? string.Join(" · ", parts)
                : "5.0+ PERF (ACTIVE)";
        }
    }

    public string SeatText => Clean(S.SeatName);
    public string LocomotionText => Clean(S.Locomotion);
    public string UecText => N(S.Uec, 0);

    public bool HasTrackedContract => S.TrackedContract is not null;

    public string TrackedContractTitle
    {
        get
        {
            var contract = S.TrackedContract;

            if (contract is null)
                return "NO CONTRACT TRACKED";

            // A blank title falls back to ContractId, and whichever is chosen is then upper-cased.
            var title = string.IsNullOrWhiteSpace(contract.Title)
                ? contract.ContractId
                : contract.Title;

            return title.ToUpperInvariant();
        }
    }

    public string TrackedContractGiver => S.TrackedContract?.GiverName ?? string.Empty;

    public bool HasTrackedContractTimer => S.TrackedContract?.EndsAtUtc is not null;

    /// <summary>
    /// Built on TrackedContractGiver, which has already turned a null giver into an empty string.
    /// </summary>
    public bool HasTrackedContractGiver =>
        !string.IsNullOrWhiteSpace(TrackedContractGiver);

    public bool HasTrackedContractProgress
    {
        get
        {
            var contract = S.TrackedContract;

            // Uses the same ObjectivesTotal > 0 gate as TrackedContractProgress, so the flag and
            // the text appear together.
            return contract is not null && contract.ObjectivesTotal > 0;
        }
    }

    public string TrackedContractProgress
    {
        get
        {
            var contract = S.TrackedContract;

            if (contract is null || contract.ObjectivesTotal <= 0)
                return string.Empty;

            return $"{contract.ObjectivesCompleted}/{contract.ObjectivesTotal}";
        }
    }

    public string TrackedContractObjective
    {
        get
        {
            var contract = S.TrackedContract;

            if (contract is null || string.IsNullOrWhiteSpace(contract.CurrentObjectiveText))
                return "PIN A CONTRACT IN MOBIGLAS (5.0+)";

            return contract.CurrentObjectiveText;
        }
    }

    public string TrackedContractTimeLeftText
    {
        get
        {
            // The negated type pattern also catches a null contract, not only a null end time.
            if (S.TrackedContract?.EndsAtUtc is not DateTime endsAtUtc)
                return string.Empty;

            var remaining = endsAtUtc - DateTime.UtcNow;

            if (remaining <= TimeSpan.Zero)
                return "EXPIRED";

            // TotalHours is used instead of Hours, so a long timer keeps its full hour count: 26h
            // 5m gives "26H 05M", and 1h 5m 30s gives "1H 05M".
            if (remaining.TotalHours >= 1)
                return $"{(int)remaining.TotalHours}H {remaining.Minutes:00}M";

            // Below one hour, for example 4m 7s gives "4M 07S".
            return $"{remaining.Minutes}M {remaining.Seconds:00}S";
        }
    }

    public Brush TrackedContractTimeBrush
    {
        get
        {
            if (S.TrackedContract?.EndsAtUtc is not DateTime endsAtUtc)
                return UiBrushes.Muted;

            // Five minutes or less is Red, and this includes an expired contract with negative
            // remaining time; up to 15 minutes is Amber, and anything longer is Cyan.
            var remaining = endsAtUtc - DateTime.UtcNow;

            if (remaining <= TimeSpan.FromMinutes(5))
                return UiBrushes.Red;

            if (remaining <= TimeSpan.FromMinutes(15))
                return UiBrushes.Amber;

            return UiBrushes.Cyan;
        }
    }

    public string TrackedContractTooltip
    {
        get
        {
            var contract = S.TrackedContract;
            if (contract is null)
                return "Read-only active tracked contract from Star Citizen 5.0+ telemetry.";

            // The title is used as given, without the ContractId fallback or upper-casing that
            // TrackedContractTitle applies.
            var lines = new List<string> { contract.Title };

            if (!string.IsNullOrWhiteSpace(contract.GiverName))
                lines.Add($"Giver: {contract.GiverName}");

            if (contract.ObjectivesTotal > 0)
                lines.Add($"Objectives: {contract.ObjectivesCompleted}/{contract.ObjectivesTotal}");

            if (!string.IsNullOrWhiteSpace(contract.CurrentObjectiveText))
                lines.Add($"Current: {contract.CurrentObjectiveText}");

            // Reuses TrackedContractTimeLeftText so the tooltip matches the readout, including
            // "EXPIRED".
            if (HasTrackedContractTimer)
                lines.Add($"Time Left: {TrackedContractTimeLeftText}");

            return string.Join("\n", lines);
        }
    }

    /// <summary>
    /// Three tiers. Live telemetry with a valid percent gives PctText. Live telemetry without ship
    /// data gives a dash. Every other case, including live ship data whose percent is null, maps
    /// the GameLog fallback code 1/2/3 to a word.
    /// </summary>
    public string HullText =>
        IsTelemetryLive && FlightMath.Percent(S.HullHealth, S.HullHealthMax) is not null
            ? PctText(S.HullHealth, S.HullHealthMax)
            : IsTelemetryLive && !S.HasShipData
                ? "—"
                : GameLog.RawFallbackShipState switch
                {
                    1 => "OK",
                    2 => "SOFT DEATH",
                    3 => "DESTROYED",
                    _ => "—"
                };

    public double HullPct => IsTelemetryLive
        ? FlightMath.Percent(S.HullHealth, S.HullHealthMax) ?? 0
        : 0;
    /// <summary>
    /// Follows the same branching as HullText, so the colour always describes the same source as
    /// the text.
    /// </summary>
    public Brush HullBrush => IsTelemetryLive && FlightMath.Percent(S.HullHealth, S.HullHealthMax) is double hp
        ? UiBrushes.ForPercent(hp, 40, 20)
        : IsTelemetryLive && !S.HasShipData
            ? UiBrushes.Muted
            : GameLog.RawFallbackShipState switch
            {
                1 => UiBrushes.Green,
                2 => UiBrushes.Amber,
                3 => UiBrushes.Red,
                _ => UiBrushes.Muted
            };
    /// <summary>
    /// Nav mode takes priority over everything else. When neither a level nor a fallback code is
    /// available, "OFF" is shown only when ShieldGenerators is explicitly false, because a null
    /// value does not equal false.
    /// </summary>
    public string ShieldText => IsNavMode
        ? "NAV"
        : S.ShieldLevel.HasValue
            ? PctText(S.ShieldLevel, null)
            : S.HasShipData
                ? GetAnnunciatorShieldFallbackState() switch
                {
                    1 => "OK",
                    2 => "LOW",
                    3 => "CRIT",
                    _ => S.ShieldGenerators == false ? "OFF" : "—"
                }
                : "—";
    public double ShieldPct => IsNavMode ? 0 : FlightMath.Percent(S.ShieldLevel) ?? 0;
    public Brush ShieldBrush => IsNavMode
        ? UiBrushes.Muted
        : S.ShieldLevel.HasValue
            ? UiBrushes.ForPercent(FlightMath.Percent(S.ShieldLevel), 50, 20)
            : S.HasShipData
                ? GetAnnunciatorShieldFallbackState() switch
                {
                    1 => UiBrushes.Green,
                    2 => UiBrushes.Amber,
                    3 => UiBrushes.Red,
                    _ => UiBrushes.Muted
                }
                : UiBrushes.Muted;
    /// <summary>
    /// Checks run in order: missing state or ship data, then nav mode, then the fallback code, then
    /// a ShieldPercentRate above 0.5. That rate check wins over the level, so shields at 10% that
    /// are rising show "RECOVERING". Otherwise the percent bands apply, for example 35 with no rise
    /// gives "DEGRADED".
    /// </summary>
    public string ShieldStateText => _state is null || !S.HasShipData
        ? "—"
        : IsNavMode
            ? "NAV MODE"
            : S.ShieldLevel is null
                ? GetAnnunciatorShieldFallbackState() switch
                {
                    1 => "NOMINAL",
                    2 => "DEGRADED",
                    3 => "CRITICAL",
                    _ => S.ShieldGenerators == false ? "OFF" : "—"
                }
                : D.ShieldPercentRate is > 0.5
                    ? "RECOVERING"
                    : ShieldPct switch
                    {
                        <= 0.01 => "DOWN",
                        < 20 => "CRITICAL",
                        < 50 => "DEGRADED",
                        _ => "NOMINAL"
                    };
    /// <summary>
    /// Follows the same branch order as ShieldStateText. DOWN and CRITICAL both map to Red.
    /// </summary>
    public Brush ShieldStateBrush => _state is null || !S.HasShipData
        ? UiBrushes.Muted
        : IsNavMode
            ? UiBrushes.Cyan
            : S.ShieldLevel is null
                ? GetAnnunciatorShieldFallbackState() switch
                {
                    1 => UiBrushes.Green,
                    2 => UiBrushes.Amber,
                    3 => UiBrushes.Red,
                    _ => UiBrushes.Muted
                }
                : D.ShieldPercentRate is > 0.5
                    ? UiBrushes.Cyan
                    : ShieldPct switch
                    {
                        <= 0.01 => UiBrushes.Red,
                        < 20 => UiBrushes.Red,
                        < 50 => UiBrushes.Amber,
                        _ => UiBrushes.Green
                    };
    /// <summary>
    /// Every non-Clear severity counts here, including Info. AdvisorySummaryText's total leaves
    /// Info out, so the two figures can differ.
    /// </summary>
    public string AdvisoryCountText
    {
        // Without state, the service's Running flag tells apart waiting for data and being
        // offline.
        get
        {
            if (_state is null)
            {
                return _service.Running ? "WAIT" : "OFFLINE";
            }

            // Counts entries by Value.Severity.
            var count = Advisories.Count(a => a.Value.Severity != AdvisorySeverity.Clear);
            return count == 0 ? "CLEAR" : $"{count} ACTIVE";
        }
    }
    public Brush AdvisoryCountBrush
    {
        get
        {
            if (_state is null)
            {
                return UiBrushes.Muted;
            }

            // Critical is tested before Warning. Caution and Info alone still give Green, whereas
            // MasterWarningBrush gives Cyan for Caution.
            if (Advisories.Any(a => a.Value.Severity == AdvisorySeverity.Critical))
            {
                return UiBrushes.Red;
            }

            if (Advisories.Any(a => a.Value.Severity == AdvisorySeverity.Warning))
            {
                return UiBrushes.Amber;
            }

            return UiBrushes.Green;
        }
    }

    /// <summary>
    /// Each count walks Advisories again, and the master and summary properties call these several
    /// times per read.
    /// </summary>
    public int CriticalCount => Advisories.Count(a => a.Value.Severity == AdvisorySeverity.Critical);
    public int WarningCount => Advisories.Count(a => a.Value.Severity == AdvisorySeverity.Warning);
    public int CautionCount => Advisories.Count(a => a.Value.Severity == AdvisorySeverity.Caution);
    public int InfoCount => Advisories.Count(a => a.Value.Severity == AdvisorySeverity.Info);

    public string CriticalCountText => CriticalCount.ToString(CultureInfo.InvariantCulture);
    public string WarningCountText => WarningCount.ToString(CultureInfo.InvariantCulture);
    public string CautionCountText => CautionCount.ToString(CultureInfo.InvariantCulture);
    public string InfoCountText => InfoCount.ToString(CultureInfo.InvariantCulture);

    public string MasterWarningText
    {
        get
        {
            if (_state is null)
            {
                return "NO LINK";
            }

            // Highest severity wins: Critical, then Warning, then Caution. Info alone still reads
            // "NOMINAL".
            if (CriticalCount > 0)
                return "MASTER WARNING";

            if (WarningCount > 0)
                return "MASTER CAUTION";

            if (CautionCount > 0)
                return "ADVISORY";

            return "NOMINAL";
        }
    }

    public Brush MasterWarningBrush
    {
        get
        {
            if (_state is null)
            {
                return UiBrushes.Muted;
            }

            if (CriticalCount > 0)
                return UiBrushes.Red;

            if (WarningCount > 0)
                return UiBrushes.Amber;

            if (CautionCount > 0)
                return UiBrushes.Cyan;

            return UiBrushes.Green;
        }
    }

    public string AdvisorySummaryText
    {
        get
        {
            if (_state is null)
            {
                return "NO TELEMETRY";
            }

            // For example 1 critical, 2 warnings and 0 cautions give "3 ACTIVE // 1 CRITICAL".
            var total = CriticalCount + WarningCount + CautionCount;
            return $"{total} ACTIVE // {CriticalCount} CRITICAL";
        }
    }

    public string SpeedText => N(S.Speed, 1);
    public string AltitudeText => N(S.Altitude, 0);
    public string RadarAltitudeText => N(S.RadarAltitude, 0);
    /// <summary>
    /// The D value is preferred, and S.VerticalSpeed is used only when D has none.
    /// </summary>
    public string VerticalSpeedText => N(D.VerticalSpeed ?? S.VerticalSpeed, 1);
    public string HeadingText => N(S.Heading, 0);
    public string GText => N(S.GCurrent, 2);
    public string GMaxText => N(S.GMax, 2);
    public string HorizontalSpeedText => N(D.HorizontalSpeed, 1);
    public string AccelerationText => N(D.Acceleration, 2);

    public string HudSpeedText =>
        N(S.Speed, 0);

    /// <summary>
    /// Negative or missing values give a dash. From 1000 upward the value is divided into
    /// kilometres, so 2350 becomes 2.35 shown with one decimal in KM, while 850 stays in M.
    /// </summary>
    public string HudStoppingDistanceText =>
        D.StoppingDistanceM is { } meters && meters >= 0
            ? meters >= 1000
                ? N(meters / 1000.0, 1) + " KM"
                : N(meters, 0) + " M"
            : "—";

    public string HudStoppingTimeText =>
        D.StoppingTimeSec is { } sec && sec >= 0
            ? N(sec, 1) + " S"
            : "—";

    public string HudRadarAltitudeText =>
        S.RadarAltitude is { } alt
            ? N(alt, 0) + " M"
            : "—";

    /// <summary>
    /// Radar altitude is preferred. The unit and label members below test the same
    /// RadarAltitude.HasValue, so the number and its unit stay paired.
    /// </summary>
    public string HudPrimaryAltitudeText =>
        S.RadarAltitude is { } radarAlt
            ? N(radarAlt, 0)
            : N(S.Altitude, 0);

    public string HudPrimaryAltitudeUnitText =>
        S.RadarAltitude.HasValue
            ? "M AGL"
            : "M ASL";

    /// <summary>
    /// Without radar the label reads "R-ALT", but HudSecondaryAltitudeText then shows a dash
    /// because its value requires radar.
    /// </summary>
    public string HudSecondaryAltitudeLabelText =>
        S.RadarAltitude.HasValue
            ? "ASL"
            : "R-ALT";

    public string HudSecondaryAltitudeText =>
        S.RadarAltitude.HasValue && S.Altitude is { } asl
            ? N(asl, 0) + " M"
            : "—";

    public string HudVerticalSpeedText =>
        (D.VerticalSpeed ?? S.VerticalSpeed) is { } vs
            ? N(vs, 1) + " M/S"
            : "—";

    /// <summary>
    /// Order: landed gives "GND", then a positive time to ground in seconds. With altitude known, a
    /// vertical speed above 0.5 gives "CLB". Any other case, including a slow descent with no time
    /// to ground, gives "LVL".
    /// </summary>
    public string HudTimeToGroundText =>
        IsTelemetryLive && S.HasShipData
            ? S.IsLanded == true
                ? "GND"
                : D.TimeToGroundSec is { } sec && sec > 0
                    ? N(sec, 1) + " S"
                    : HasAltitudeValue
                        ? ((D.VerticalSpeed ?? S.VerticalSpeed) is { } vs && vs > 0.5
                            ? "CLB"
                            : "LVL")
                        : "—"
            : "—";

      public double EnergyTrendValue => Finite(D.Acceleration);

    /// <summary>
    /// Gated on D.Acceleration, although the value shown comes from EnergyTrendText.
    /// </summary>
    public string HudEnergyTrendText =>
        D.Acceleration.HasValue
            ? $"{EnergyTrendText} M/S²"
            : "—";
            
    public IReadOnlyList<double> EnergyTrendHistory => D.EnergyTrendHistory;
    
    public double EnergyTrendNormalized => Finite(D.EnergyTrendNormalized);
    
    /// <summary>
    /// Both branches need live telemetry. The planetary flag then picks ATMO in Amber or SPACE in
    /// Cyan.
    /// </summary>
    public string FlightRegimeText =>
        IsTelemetryLive
            ? D.IsPlanetaryFlight
                ? "ATMO"
                : "SPACE"
            : "—";

    public Brush FlightRegimeBrush =>
        IsTelemetryLive
            ? D.IsPlanetaryFlight
                ? UiBrushes.Amber
                : UiBrushes.Cyan
            : UiBrushes.Muted;

    /// <summary>
    /// A speed below 5 gives "IDLE" before the bands are checked, while a null speed fails the
    /// pattern and goes on to the bands. For example 0.2 gives "GAINING", -0.3 gives "BLEEDING" and
    /// -0.5 gives "HEAVY BLEED".
    /// </summary>
    public string EnergyStateText =>
        IsTelemetryLive &&
        D.EnergyTrendNormalized is { } energy
            ? S.Speed is < 5
                ? "IDLE"
                : energy switch
                {
                    > 0.12 => "GAINING",
                    >= -0.12 => "HOLDING",
                    >= -0.45 => "BLEEDING",
                    _ => "HEAVY BLEED"
                }
            : "—";

    /// <summary>
    /// "is not &lt; 5" lets a null speed still take a band colour, and an idle ship gets Muted,
    /// matching the "IDLE" text.
    /// </summary>
    public Brush EnergyStateBrush =>
        IsTelemetryLive &&
        D.EnergyTrendNormalized is { } energy &&
        S.Speed is not < 5
            ? energy switch
            {
                > 0.12 => UiBrushes.Green,
                >= -0.12 => UiBrushes.Cyan,
                >= -0.45 => UiBrushes.Amber,
                _ => UiBrushes.Red
            }
            : UiBrushes.Muted;
            
}
