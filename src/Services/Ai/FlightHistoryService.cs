/*
 * Keeps a rolling flight log built from game telemetry and turns it into uppercase text summaries.
 * Each Observe call can open or close a flight session and updates the per-tick performance and
 * combat counters. At most every 10 s it also appends a sample, which updates the session extremes
 * and raises transition events. Combat engagements open on combat signals or on RecordCombatEvent,
 * and they close after an 18 s quiet spell, on landing or quantum travel, or on a recorded death.
 * Completed sessions and engagements go to a JSON file that the constructor reloads, while samples
 * and events stay in memory only. One lock guards all state, and the three Build methods read it
 * to write their summaries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using dorvonix.Calculations;
using dorvonix.Models;

namespace dorvonix.Services.Ai;

/// <summary>
/// Disposal closes any open session and engagement and forces a save, so whatever is still open at
/// shutdown ends up in the history file.
/// </summary>
public sealed class FlightHistoryService : IDisposable
{
    /// <summary>
    /// This is the minimum gap between stored samples. Observe bypasses it for the first sample of
    /// a new session.
    /// </summary>
    private static readonly TimeSpan SampleInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// When no ship data has arrived for longer than this, the next Observe call closes the open
    /// session. The check only runs when Observe is called, so there is no timer behind it.
    /// </summary>
    private static readonly TimeSpan IdleSessionTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// This is the quiet time after the last combat signal before an open engagement is closed and
    /// saved.
    /// </summary>
    private static readonly TimeSpan EngagementCooldown = TimeSpan.FromSeconds(18);
    /// <summary>
    /// This is the spacing of the unforced saves that Observe makes while samples keep arriving.
    /// </summary>
    private static readonly TimeSpan AutoSaveInterval = TimeSpan.FromMinutes(2);
    /// <summary>
    /// At one sample every 10 s, 720 samples cover two hours, which matches the heading
    /// BuildContext writes. The oldest sample is removed first.
    /// </summary>
    private const int MaxSamples = 720;
    /// <summary>
    /// Caps on completed sessions, events and engagements. Each list drops its oldest entries first
    /// once it grows past its cap.
    /// </summary>
    private const int MaxSessions = 40;
    private const int MaxEvents = 60;
    private const int MaxEngagements = 30;
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Limits on how many recent transitions and previous sessions BuildContext lists.
    /// </summary>
    private const int MaxContextEvents = 8;
    private const int MaxContextSessions = 5;
    private const int MaxContextEngagements = 6;

    /// <summary>
    /// Every public member takes this lock, and the private helpers assume it is already held by
    /// their caller.
    /// </summary>
    private readonly object _sync = new();
    private readonly List<FlightSample> _samples = [];
    private readonly List<FlightEvent> _events = [];
    private readonly List<FlightSession> _sessions = [];
    private readonly List<CombatEngagement> _engagements = [];
    /// <summary>
    /// This is the open session, or null between sessions. It joins _sessions only when
    /// FinalizeActive closes it, though SaveInternal writes it out alongside the closed ones.
    /// </summary>
    private FlightSession? _active;
    /// <summary>
    /// This is the open combat engagement accumulator. EngagementCount counts it as one extra entry
    /// while it exists.
    /// </summary>
    private ActiveEngagement? _activeEngagement;
    /// <summary>
    /// A number is taken when an engagement is created, so an engagement later discarded as trivial
    /// still uses up its number. Load restores this value as the highest saved number plus one.
    /// </summary>
    private int _nextEngagementNumber = 1;
    /// <summary>
    /// These timestamps start at MinValue, so the first sample, save and high-G check each pass
    /// their time gates at once.
    /// </summary>
    private DateTime _lastSampleUtc = DateTime.MinValue;
    private DateTime _lastShipSeenUtc = DateTime.MinValue;
    private DateTime _lastSaveUtc = DateTime.MinValue;
    private DateTime _lastHighGUtc = DateTime.MinValue;
    /// <summary>
    /// This is the state seen on the previous stored sample, and DetectTransitions compares each
    /// new sample against it. While _hasLastState is false, the move, landing and QT comparisons
    /// are skipped.
    /// </summary>
    private string _lastLocation = "";
    private string _lastShip = "";
    private bool _lastLanded;
    private bool _lastInQt;
    private bool _hasLastState;
    /// <summary>
    /// These latches make a threshold crossing produce one event until the value recovers past its
    /// re-arm level.
    /// </summary>
    private bool _shieldLowLatched;
    private bool _hullLow60Latched;
    private bool _hullLow30Latched;

    // PERFORMANCE PROFILE counters (session-scoped, integrated on every telemetry tick).
    private DateTime _lastPerfTickUtc = DateTime.MinValue;
    /// <summary>
    /// These are session-wide totals in seconds. Each one grows by the clamped tick gap that
    /// ObservePerformanceTick computes.
    /// </summary>
    private double _perfAirborneSec;
    private double _perfScmSec;
    private double _perfNavSec;
    private double _perfDecoupledSec;
    private double _perfHighGSec;
    private double _perfGSafeOffSec;
    private double _perfPeakGDose;
    private int _perfGWarnEvents;
    /// <summary>
    /// This latch is set while the G level is at Caution or above, so one sustained warning counts
    /// as one event.
    /// </summary>
    private bool _perfGWarnLatched;
    private int _perfBoostStarvedEvents;
    private bool _perfBoostStarvedLatched;
    private double _perfBoostLowSec;
    private double _perfEnergySum;
    private int _perfEnergyCount;
    /// <summary>
    /// This holds the last Touchdowns counter read from DerivedState, so only increases in that
    /// counter add landings.
    /// </summary>
    private int _perfLastDerivedTouchdowns;
    private int _perfTouchdowns;
    private int _perfHardLandings;
    private double? _perfLastLandingVs;
    private string _perfLastLandingGrade = "";
    private double? _perfWorstLandingVs;
    private int _perfGearUpLowAltEvents;
    private bool _perfGearUpLowAltLatched;
    private double _perfShieldDepletedSec;
    private double _perfPeakShieldDmgRate;
    private double _perfPeakHullDmgRate;
    /// <summary>
    /// This maps each shield face name, compared without regard to case, to the lowest percent seen
    /// this session.
    /// </summary>
    private readonly Dictionary<string, double> _perfShieldFaceMin = new(StringComparer.OrdinalIgnoreCase);
    private int _perfCountermeasuresUsed;
    /// <summary>
    /// This holds the previous count for each countermeasure name, so a drop from one tick to the
    /// next can be read as rounds fired.
    /// </summary>
    private readonly Dictionary<string, int> _perfLastCmCounts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Both the history file and its temporary file live in the application data directory.
    /// </summary>
    private static string FilePath => Path.Combine(AppPaths.DataDirectory, "flight-history.json");

    /// <summary>
    /// Completed sessions and engagements from earlier runs are loaded before any telemetry
    /// arrives.
    /// </summary>
    public FlightHistoryService()
    {
        Load();
    }

    public int SampleCount { get { lock (_sync) return _samples.Count; } }
    public int SessionCount { get { lock (_sync) return _sessions.Count; } }
    /// <summary>
    /// An open engagement is included in this count even though it is not in _engagements yet.
    /// </summary>
    public int EngagementCount { get { lock (_sync) return _engagements.Count + (_activeEngagement is null ? 0 : 1); } }

    /// <summary>
    /// Records a combat log entry and folds it into the open engagement, opening one first if none
    /// exists. An empty or whitespace kind is ignored. A kind containing CASUALTY or DEATH closes
    /// the engagement at once as destroyed and forces a save.
    /// </summary>
    public void RecordCombatEvent(string kind, string summary, string? ship = null, string? location = null, DateTime? nowUtc = null)
    {
        if (string.IsNullOrWhiteSpace(kind))
        {
            return;
        }

        var now = nowUtc ?? DateTime.UtcNow;
        lock (_sync)
        {
            // The ship falls back from the argument to the open session's ship and then to the
            // last ship seen. The location falls back to the last stored location.
            var engagementShip = string.IsNullOrWhiteSpace(ship) ? _active?.Ship ?? _lastShip : ship.Trim();
            var loc = !string.IsNullOrWhiteSpace(location) ? location.Trim() : _lastLocation;

            // An engagement opened here has no shield or hull start values. Those start values are
            // filled in by ObserveEngagementTick on the next tick that carries ship data.
            _activeEngagement ??= new ActiveEngagement
            {
                Number = _nextEngagementNumber++,
                StartedUtc = now,
                LastCombatUtc = now,
                Ship = string.IsNullOrWhiteSpace(engagementShip) ? "UNKNOWN SHIP" : engagementShip,
                Location = loc
            };
            _activeEngagement.LastCombatUtc = now;
            if (!string.IsNullOrWhiteSpace(loc))
            {
                _activeEngagement.Location = loc;
            }

            // Kinds are matched in order, so "PVP KILL" counts only as a PvP kill and never also
            // as an AI kill. A kind that matches none of the words still refreshes LastCombatUtc
            // and can still add a note.
            var upper = kind.Trim().ToUpperInvariant();
            if (upper.Contains("PVP", StringComparison.Ordinal))
            {
                _activeEngagement.PvpKills++;
            }
            else if (upper.Contains("KILL", StringComparison.Ordinal))
            {
                _activeEngagement.AiKills++;
            }
            else if (upper.Contains("CASUALTY", StringComparison.Ordinal) || upper.Contains("DEATH", StringComparison.Ordinal))
            {
                _activeEngagement.Deaths++;
            }

            // At most four notes are kept, each cut to 72 characters. A note is skipped when it
            // equals an existing one, ignoring case.
            if (!string.IsNullOrWhiteSpace(summary) && _activeEngagement.Notes.Count < 4)
            {
                var line = Shorten(summary.Trim(), 72);
                if (!_activeEngagement.Notes.Contains(line, StringComparer.OrdinalIgnoreCase))
                {
                    _activeEngagement.Notes.Add(line);
                }
            }

            // Any death ends the fight immediately with the forced outcome text, instead of
            // waiting out the cooldown.
            if (_activeEngagement.Deaths > 0)
            {
                FinalizeActiveEngagement(now, "DESTROYED / CASUALTY");
                SaveInternal(now, force: true);
            }
        }
    }

    /// <summary>
    /// Builds the combat summary text. It lists the open fight, up to six recent completed fights,
    /// and patterns across fights once two or more fights are completed. It returns an empty string
    /// when there is nothing to report.
    /// </summary>
    public string BuildEngagementsContext(DateTime? nowUtc = null)
    {
        lock (_sync)
        {
            if (_engagements.Count == 0 && _activeEngagement is null)
            {
                return "";
            }

            var now = nowUtc ?? DateTime.UtcNow;
            var b = new StringBuilder();
            b.AppendLine($"SAVED COMBAT ENGAGEMENTS: {_engagements.Count} COMPLETED{(_activeEngagement is null ? "" : " + 1 ACTIVE NOW")}");
            if (_activeEngagement is not null)
            {
                var active = _activeEngagement;
                // The duration of the open fight runs up to now and not up to its last combat
                // signal. A clock that has gone backwards gives zero.
                var activeDur = Math.Max(0, (now - active.StartedUtc).TotalSeconds);
                var totalTimed = active.ScmSec + active.NavSec;
                // Builds a temporary summary of the open fight with the same percentage rules
                // FinalizeActiveEngagement uses, so both appear in one format. The dictionary and
                // notes are copied, and _engagements is not changed.
                var activeView = new CombatEngagement
                {
                    Number = active.Number,
                    StartedUtc = active.StartedUtc,
                    EndedUtc = now,
                    DurationSeconds = activeDur,
                    Ship = active.Ship,
                    Location = active.Location,
                    Outcome = "ACTIVE NOW",
                    PvpKills = active.PvpKills,
                    AiKills = active.AiKills,
                    Deaths = active.Deaths,
                    StartShieldPct = active.StartShieldPct,
                    MinShieldPct = active.MinShieldPct,
                    EndShieldPct = active.EndShieldPct,
                    StartHullPct = active.StartHullPct,
                    MinHullPct = active.MinHullPct,
                    EndHullPct = active.EndHullPct,
                    ScmPct = totalTimed > 0.5 ? 100 * active.ScmSec / totalTimed : 100,
                    NavPct = totalTimed > 0.5 ? 100 * active.NavSec / totalTimed : 0,
                    DecoupledPct = totalTimed > 0.5 ? Math.Clamp(100 * active.DecoupledSec / totalTimed, 0, 100) : 0,
                    AvgSpeedMs = active.SpeedCount > 0 ? active.SpeedSum / active.SpeedCount : null,
                    PeakSpeedMs = active.PeakSpeedMs > 0 ? active.PeakSpeedMs : null,
                    PeakG = active.PeakG > 0 ? active.PeakG : null,
                    MissileLocks = active.MissileLocks,
                    CountermeasuresUsed = active.CountermeasuresUsed,
                    ShieldDepletedSec = active.ShieldDepletedSec,
                    PeakShieldDmgRate = active.PeakShieldDmgRate,
                    PeakHullDmgRate = active.PeakHullDmgRate,
                    ShieldFaceMins = new Dictionary<string, double>(active.ShieldFaceMins, StringComparer.OrdinalIgnoreCase),
                    HighGSec = active.HighGSec,
                    PeakGDose = active.PeakGDose,
                    GWarnEvents = active.GWarnEvents,
                    GSafeOffSec = active.GSafeOffSec,
                    BoostStarvedEvents = active.BoostStarvedEvents,
                    BoostLowSec = active.BoostLowSec,
                    AvgEnergyTrend = active.EnergyCount >= 3 ? active.EnergySum / active.EnergyCount : null,
                    TimeFiringSec = active.TimeFiringSec,
                    Notes = new List<string>(active.Notes)
                };
                b.AppendLine("ACTIVE FIGHT: " + FormatEngagementLine(activeView));
            }
            if (_engagements.Count > 0)
            {
                b.AppendLine("RECENT ENGAGEMENTS (NEWEST FIRST):");
                // Engagements are ordered by start time for display, and the stored list keeps its
                // insertion order.
                foreach (var engagement in _engagements.OrderByDescending(item => item.StartedUtc).Take(6))
                {
                    b.AppendLine("- " + FormatEngagementLine(engagement));
                }

                // The patterns are computed over every stored completed engagement, not just the
                // six shown. The open fight is not included.
                if (_engagements.Count >= 2)
                {
                    var total = _engagements.Count;
                    var survived = _engagements.Count(engagement => engagement.Deaths == 0);
                    var kills = _engagements.Sum(engagement => engagement.PvpKills + engagement.AiKills);
                    var avgDuration = _engagements.Average(engagement => engagement.DurationSeconds);
                    var starved = _engagements.Count(engagement => engagement.BoostStarvedEvents > 0);
                    var gWarn = _engagements.Count(engagement => engagement.GWarnEvents > 0);
                    var navUsed = _engagements.Count(engagement => engagement.NavPct >= 10);
                    // This counts fights that had at least one missile warning but no
                    // countermeasure drop.
                    var missileNoFlare = _engagements.Count(engagement => engagement.MissileLocks > 0 && engagement.CountermeasuresUsed == 0);
                    var avgDecouple = _engagements.Average(engagement => engagement.DecoupledPct);
                    var patterns = new List<string>
                    {
                        string.Create(Invariant, $"SURVIVAL {survived}/{total} ({100.0 * survived / total:0}%)"),
                        $"KILLS {kills}",
                        string.Create(Invariant, $"AVG DURATION {avgDuration:0}S"),
                        string.Create(Invariant, $"AVG DECOUPLED {avgDecouple:0}%")
                    };
                    if (starved > 0)
                    {
                        patterns.Add($"BOOST STARVED IN {starved}/{total} FIGHTS");
                    }
                    if (gWarn > 0)
                    {
                        patterns.Add($"G-WARN IN {gWarn}/{total} FIGHTS");
                    }
                    if (navUsed > 0)
                    {
                        patterns.Add($"NAV MODE USED IN {navUsed}/{total} FIGHTS");
                    }
                    if (missileNoFlare > 0)
                    {
                        patterns.Add($"MISSILE LOCK W/ 0 FLARES IN {missileNoFlare}/{total} FIGHTS");
                    }
                    // For each fight, the face with the lowest minimum counts as exposed when it
                    // trails the strongest face by 15 points or more. For example, FRONT 20 and
                    // REAR 60 adds one to FRONT. Fights with fewer than two faces are skipped.
                    var exposed = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    foreach (var engagement in _engagements)
                    {
                        if (engagement.ShieldFaceMins.Count >= 2)
                        {
                            var ordered = engagement.ShieldFaceMins.OrderBy(kv => kv.Value).ToList();
                            if (ordered[^1].Value - ordered[0].Value >= 15)
                            {
                                exposed[ordered[0].Key] = exposed.GetValueOrDefault(ordered[0].Key) + 1;
                            }
                        }
                    }
                    if (exposed.Count > 0)
                    {
                        var worst = exposed.OrderByDescending(kv => kv.Value).First();
                        patterns.Add($"MOST EXPOSED SHIELD FACE: {worst.Key} ({worst.Value}/{total} FIGHTS)");
                    }
                    b.AppendLine("CROSS-ENGAGEMENT PATTERNS: " + string.Join(" // ", patterns));
                }
            }

            // Trim removes the trailing line break that AppendLine leaves.
            return b.ToString().Trim();
        }
    }

    /// <summary>
    /// Formats one engagement as parts joined by " // ". The start time, duration, outcome and the
    /// SCM/DEC part are always written, and every other part appears only when its value passes a
    /// threshold.
    /// </summary>
    private static string FormatEngagementLine(CombatEngagement e)
    {
        var parts = new List<string>
        {
            $"#{e.Number} {Stamp(e.StartedUtc)} UTC",
            Duration(TimeSpan.FromSeconds(Math.Max(0, e.DurationSeconds))),
            e.Outcome
        };
        if (!string.IsNullOrWhiteSpace(e.Ship))
        {
            parts.Add("SHIP " + Shorten(e.Ship, 28));
        }
        if (!string.IsNullOrWhiteSpace(e.Location))
        {
            parts.Add("AT " + Shorten(e.Location, 28));
        }
        if (e.PvpKills > 0 || e.AiKills > 0)
        {
            parts.Add($"KILLS {e.PvpKills}P/{e.AiKills}AI");
        }
        // The shield part is written only when the start, minimum and end values are all present.
        // Fights that began in NAV mode and never left it have none of them.
        if (e.StartShieldPct is double ss && e.MinShieldPct is double sm && e.EndShieldPct is double se)
        {
            parts.Add(string.Create(Invariant, $"SHIELD {ss:0}%->MIN {sm:0}%->END {se:0}%"));
        }
        if (e.StartHullPct is double hs && e.MinHullPct is double hm && e.EndHullPct is double he)
        {
            // A hull that stayed at 100 from start to end is left out. Start 100, minimum 98.5 and
            // end 99 prints, because the drop of 1.5 is at least 1.
            if (hs - hm >= 1 || he < 99)
            {
                parts.Add(string.Create(Invariant, $"HULL {hs:0}%->MIN {hm:0}%->END {he:0}%"));
            }
        }
        if (e.ShieldDepletedSec >= 1)
        {
            parts.Add(string.Create(Invariant, $"SHIELD<15% {e.ShieldDepletedSec:0}S"));
        }
        if (e.PeakShieldDmgRate >= 0.5)
        {
            parts.Add(string.Create(Invariant, $"PEAK SHLD DMG {e.PeakShieldDmgRate:0.0}%/S"));
        }
        if (e.PeakHullDmgRate >= 0.2)
        {
            parts.Add(string.Create(Invariant, $"PEAK HULL DMG {e.PeakHullDmgRate:0.0}%/S"));
        }
        if (e.ShieldFaceMins.Count >= 2)
        {
            var ordered = e.ShieldFaceMins.OrderBy(kv => kv.Value).ToList();
            var weak = ordered[0];
            var strong = ordered[^1];
            if (strong.Value - weak.Value >= 15)
            {
                parts.Add(string.Create(Invariant, $"WEAK FACE {weak.Key} {weak.Value:0}% VS {strong.Key} {strong.Value:0}%"));
            }
        }
        if (e.MissileLocks > 0 || e.CountermeasuresUsed > 0)
        {
            parts.Add($"MISSILES {e.MissileLocks} / CM {e.CountermeasuresUsed}");
        }
        if (e.AvgSpeedMs.HasValue && e.PeakSpeedMs.HasValue)
        {
            parts.Add(string.Create(Invariant, $"SPD AVG {e.AvgSpeedMs.Value:0} PK {e.PeakSpeedMs.Value:0} M/S"));
        }
        // NAV is written only from 5 % up. For example, ScmPct 92 and NavPct 8 gives "SCM 92% DEC
        // x% NAV 8%".
        parts.Add(string.Create(Invariant, $"SCM {e.ScmPct:0}% DEC {e.DecoupledPct:0}%") + (e.NavPct >= 5 ? string.Create(Invariant, $" NAV {e.NavPct:0}%") : ""));
        // Peak G under 3 is left out, and the G-WARN count is shown only alongside the peak.
        if (e.PeakG is double peakG && peakG >= 3)
        {
            parts.Add(string.Create(Invariant, $"PK {peakG:0.0}G") + (e.GWarnEvents > 0 ? $" ({e.GWarnEvents} G-WARN)" : ""));
        }
        if (e.BoostStarvedEvents > 0 || e.BoostLowSec >= 2)
        {
            parts.Add(string.Create(Invariant, $"BOOST STARVED {e.BoostStarvedEvents}x ({e.BoostLowSec:0}S LOW)"));
        }
        if (e.TimeFiringSec >= 1)
        {
            parts.Add(string.Create(Invariant, $"FIRING {e.TimeFiringSec:0}S"));
        }
        if (e.Notes.Count > 0)
        {
            parts.Add("LOG: " + string.Join("; ", e.Notes));
        }
        return string.Join(" // ", parts);
    }

    /// <summary>
    /// This overload has no derived state or G assessment, so the boost, energy, landing,
    /// damage-rate and G-warning counters are not updated by it.
    /// </summary>
    public void Observe(TelemetrySnapshot snapshot, string? location, bool inQt, DateTime? nowUtc = null)
    {
        Observe(snapshot, derived: null, gForce: null, location, inQt, nowUtc);
    }

    /// <summary>
    /// This is the main telemetry entry point and is meant to be called on every tick. It manages
    /// the session lifecycle, runs the per-tick counters when ship data is present, and stores a
    /// sample when the 10 s gate allows. Anything it records needs either ship data or a location.
    /// </summary>
    public void Observe(TelemetrySnapshot snapshot, DerivedState? derived, GForceAssessment? gForce, string? location, bool inQt, DateTime? nowUtc = null)
    {
        if (snapshot is null)
        {
            return;
        }

        // Front-end and loading states return before the lock is taken, so no timer, session or
        // counter changes on those ticks.
        if (!string.IsNullOrWhiteSpace(snapshot.GameState))
        {
            var gs = snapshot.GameState.ToUpperInvariant();
            if (gs is "GAME_STATE_FRONT_END" or "FRONT_END" or "GAME_STATE_LOADING" or "LOADING")
            {
                return;
            }
        }
        var now = nowUtc ?? DateTime.UtcNow;
        lock (_sync)
        {
            var hasShip = snapshot.HasShipData;
            var ship = ShipName(snapshot);
            var loc = (location ?? "").Trim();
            var started = false;

            // A tick with neither ship data nor a location is dropped whole. In that case even the
            // idle-timeout check below does not run.
            if (!hasShip && loc.Length == 0)
            {
                return;
            }

            // The idle check runs before the ship is read. A ship that comes back after more than
            // 2 min of silence therefore starts a new session rather than extending the old one.
            if (_active is not null && now - _lastShipSeenUtc > IdleSessionTimeout)
            {
                FinalizeActive(now);
            }

            if (hasShip)
            {
                if (ship.Length == 0)
                {
                    ship = "UNKNOWN SHIP";
                }
                // A different ship name, ignoring case, closes the current session, and the next
                // block opens a new one for the new ship.
                if (_active is not null && _active.Ship.Length > 0 && !string.Equals(_active.Ship, ship, StringComparison.OrdinalIgnoreCase))
                {
                    FinalizeActive(now);
                }
                if (_active is null)
                {
                    StartSession(now, ship, loc);
                    started = true;
                }
                // The idle timer measures from here, so ticks that carry only a location do not
                // keep a session alive.
                _lastShipSeenUtc = now;
                _lastShip = ship;
                // Performance and engagement counters advance only on ticks that carry ship data.
                ObservePerformanceTick(snapshot, derived, gForce, inQt, loc, now);
            }
            else
            {
                // Clearing the tick time makes the next ship tick integrate zero seconds instead
                // of the gap. The open engagement can still close here on its cooldown, because
                // ObserveEngagementTick is not called without ship data.
                _lastPerfTickUtc = DateTime.MinValue;
                if (_activeEngagement is not null && now - _activeEngagement.LastCombatUtc >= EngagementCooldown)
                {
                    FinalizeActiveEngagement(now);
                    SaveInternal(now, force: true);
                }
            }

            // A newly started session forces a sample even inside the 10 s window, so the session
            // always has its first sample stored.
            if (!started && now - _lastSampleUtc < SampleInterval)
            {
                return;
            }

            _lastSampleUtc = now;
            // Percent fields go through FlightMath.Percent. Hull is computed from the current and
            // maximum health values.
            var sample = new FlightSample
            {
                AtUtc = now,
                Ship = ship,
                Location = loc,
                Speed = snapshot.Speed,
                Altitude = snapshot.Altitude,
                Shield = FlightMath.Percent(snapshot.ShieldLevel),
                Hull = FlightMath.Percent(snapshot.HullHealth, snapshot.HullHealthMax),
                Hydrogen = FlightMath.Percent(snapshot.HydrogenFuel),
                QuantumFuel = FlightMath.Percent(snapshot.QuantumFuel),
                G = snapshot.GCurrent,
                HeartRate = snapshot.HeartRate,
                MasterMode = snapshot.MasterMode ?? "",
                Landed = snapshot.IsLanded,
                InQt = inQt
            };
            _samples.Add(sample);
            // The buffer is trimmed from the front, so it always holds the newest 720 samples.
            while (_samples.Count > MaxSamples)
            {
                _samples.RemoveAt(0);
            }
            if (_active is not null)
            {
                ApplyToSession(_active, sample);
            }
            // Transitions are checked only on stored samples, so a landing or QT change that
            // starts and ends inside one 10 s window produces no event.
            DetectTransitions(sample, now);

            // _lastSaveUtc starts at MinValue, so the first stored sample also triggers a save.
            if (now - _lastSaveUtc >= AutoSaveInterval)
            {
                _lastSaveUtc = now;
                SaveInternal(now);
            }
        }
    }

    /// <summary>
    /// Builds the flight history text: the open session, the latest sample, session extremes, 5-
    /// and 30-minute trends, recent transitions and up to five previous sessions. It returns an
    /// empty string when there is no sample and no session at all.
    /// </summary>
    public string BuildContext(DateTime? nowUtc = null)
    {
        lock (_sync)
        {
            if (_samples.Count == 0 && _active is null && _sessions.Count == 0)
            {
                return "";
            }
            var now = nowUtc ?? DateTime.UtcNow;
            var b = new StringBuilder();
            b.AppendLine("TIMESTAMPED FLIGHT HISTORY // ALL TIMES UTC // 10-SECOND SAMPLES, LAST 2 HOURS");
            if (_active is not null)
            {
                var elapsed = now - _active.StartedUtc;
                if (elapsed < TimeSpan.Zero)
                {
                    elapsed = TimeSpan.Zero;
                }
                b.AppendLine($"CURRENT SESSION: START {Stamp(_active.StartedUtc)} UTC // {Duration(elapsed)} // SHIP {_active.Ship}" + (string.IsNullOrWhiteSpace(_active.StartLocation) ? "" : " // STARTED AT " + _active.StartLocation));
            }
            // While a session is open, samples and events from before its start are left out, so
            // the current ship's context does not mix with older flights. With no open session,
            // the whole buffer is used.
            var currentSamples = _active is null ? _samples : _samples.Where(item => item.AtUtc >= _active.StartedUtc).ToList();
            var current = currentSamples.LastOrDefault();
            if (current is not null)
            {
                b.AppendLine("NOW: " + Describe(current));
            }
            if (_active is not null)
            {
                var extremes = SessionExtremes(_active);
                if (extremes.Length > 0)
                {
                    b.AppendLine("SESSION EXTREMES: " + extremes);
                }
            }
            // Each window is measured back from now, not from the newest sample. A stale buffer
            // can therefore yield fewer than two samples, and then the trend line is skipped.
            AppendTrend(b, "LAST 5 MIN", TimeSpan.FromMinutes(5), currentSamples, now);
            AppendTrend(b, "LAST 30 MIN", TimeSpan.FromMinutes(30), currentSamples, now);

            var events = _active is null ? _events : _events.Where(item => item.AtUtc >= _active.StartedUtc).ToList();
            if (events.Count > 0)
            {
                b.AppendLine("RECENT TRANSITIONS:");
                foreach (var item in events.TakeLast(MaxContextEvents))
                {
                    b.AppendLine("- " + item.AtUtc.ToString("HH:mm", Invariant) + " UTC " + item.Text);
                }
            }

            // These entries come from completed sessions only, including those loaded from disk.
            // The open session is described above them.
            if (_sessions.Count > 0)
            {
                b.AppendLine("PREVIOUS SESSIONS (NEWEST FIRST):");
                foreach (var item in _sessions.OrderByDescending(item => item.StartedUtc).Take(MaxContextSessions))
                {
                    var parts = new List<string>
                    {
                        Stamp(item.StartedUtc) + " UTC",
                        Duration(TimeSpan.FromSeconds(Math.Max(0, item.DurationSeconds)))
                    };
                    if (item.Ship.Length > 0)
                    {
                        parts.Add("SHIP " + Shorten(item.Ship, 36));
                    }
                    if (item.PeakSpeedMs is > 0)
                    {
                        parts.Add(string.Create(Invariant, $"PEAK {item.PeakSpeedMs.Value:0} M/S"));
                    }
                    if (item.PeakG is double peakG)
                    {
                        parts.Add(string.Create(Invariant, $"PEAK G {peakG:0.0}"));
                    }
                    if (item.MinShield is double shield)
                    {
                        parts.Add(string.Create(Invariant, $"MIN SHIELD {shield:0}%"));
                    }
                    if (item.MinHull is double hull)
                    {
                        parts.Add(string.Create(Invariant, $"MIN HULL {hull:0}%"));
                    }
                    if (item.EndLocation.Length > 0)
                    {
                        parts.Add("ENDED AT " + Shorten(item.EndLocation, 32));
                    }
                    b.AppendLine("- " + string.Join(" // ", parts));
                }
            }

            return b.ToString().Trim();
        }
    }

    /// <summary>
    /// Builds the session performance summary from the _perf counters. It returns an empty string
    /// when no session is open, or when the ship has been airborne under 3 s and has no touchdowns.
    /// </summary>
    public string BuildPerformanceContext()
    {
        lock (_sync)
        {
            if (_active is null || (_perfAirborneSec < 3 && _perfTouchdowns == 0))
            {
                return "";
            }

            var b = new StringBuilder();
            b.AppendLine($"SHIP: {_active.Ship} // AIRBORNE {Duration(TimeSpan.FromSeconds(_perfAirborneSec))}");

            // SCM and NAV are shares of the mode-timed seconds, while DECOUPLED is a share of
            // airborne seconds. For example, 90 s SCM, 30 s NAV and 45 s decoupled out of 90 s
            // airborne gives 75 %, 25 % and 50 %.
            var totalTimed = _perfScmSec + _perfNavSec;
            if (totalTimed > 1)
            {
                var scmPct = 100 * _perfScmSec / totalTimed;
                var navPct = 100 * _perfNavSec / totalTimed;
                var decPct = _perfAirborneSec > 1 ? Math.Clamp(100 * _perfDecoupledSec / _perfAirborneSec, 0, 100) : 0;
                b.AppendLine(string.Create(Invariant, $"FLIGHT MODES: SCM {scmPct:0}% // NAV {navPct:0}% // DECOUPLED {decPct:0}%"));
            }

            var gbits = new List<string>();
            if (_active.PeakG is double pg)
            {
                gbits.Add(string.Create(Invariant, $"PEAK G {pg:0.0}"));
            }
            if (_perfHighGSec >= 1)
            {
                gbits.Add(string.Create(Invariant, $"TIME >=6G {_perfHighGSec:0}S"));
            }
            if (_perfPeakGDose >= 1)
            {
                gbits.Add(string.Create(Invariant, $"PEAK G-DOSE {_perfPeakGDose:0}"));
            }
            if (_perfGWarnEvents > 0)
            {
                gbits.Add($"G-WARN EVENTS {_perfGWarnEvents}");
            }
            if (_perfGSafeOffSec >= 2)
            {
                gbits.Add("G-SAFE OFF " + Duration(TimeSpan.FromSeconds(_perfGSafeOffSec)));
            }
            if (_perfBoostStarvedEvents > 0 || _perfBoostLowSec >= 2)
            {
                gbits.Add(string.Create(Invariant, $"BOOST STARVED {_perfBoostStarvedEvents}x (LOW {_perfBoostLowSec:0}S)"));
            }
            if (_perfEnergyCount >= 5)
            {
                var avgTrend = _perfEnergySum / _perfEnergyCount;
                // The format shows a sign for gains and losses, such as +1.2 or -0.8, and prints
                // plain 0.0 for zero.
                gbits.Add(string.Create(Invariant, $"AVG ENERGY TREND {avgTrend:+0.0;-0.0;0.0}"));
            }
            if (gbits.Count > 0)
            {
                b.AppendLine("G-LOAD & ENERGY: " + string.Join(" // ", gbits));
            }

            var landing = new List<string>();
            if (_perfTouchdowns > 0)
            {
                landing.Add($"{_perfTouchdowns} TOUCHDOWNS");
                if (_perfLastLandingVs is double last)
                {
                    var grade = string.IsNullOrWhiteSpace(_perfLastLandingGrade) ? "" : " (" + _perfLastLandingGrade + ")";
                    landing.Add(string.Create(Invariant, $"LAST {last:0.0} M/S{grade}"));
                }
                if (_perfWorstLandingVs is double worst)
                {
                    landing.Add(string.Create(Invariant, $"WORST {worst:0.0} M/S"));
                }
                if (_perfHardLandings > 0)
                {
                    landing.Add($"HARD LANDINGS {_perfHardLandings}");
                }
            }
            if (_perfGearUpLowAltEvents > 0)
            {
                landing.Add($"GEAR-UP LOW-ALT WARNINGS {_perfGearUpLowAltEvents}");
            }
            if (landing.Count > 0)
            {
                b.AppendLine("LANDINGS & GEAR: " + string.Join(" // ", landing));
            }

            var defense = new List<string>();
            if (_perfShieldDepletedSec >= 1)
            {
                defense.Add(string.Create(Invariant, $"SHIELD <15% TIME {_perfShieldDepletedSec:0}S"));
            }
            if (_perfPeakShieldDmgRate >= 0.5)
            {
                defense.Add(string.Create(Invariant, $"PEAK SHIELD DMG {_perfPeakShieldDmgRate:0.0}%/S"));
            }
            if (_perfPeakHullDmgRate >= 0.2)
            {
                defense.Add(string.Create(Invariant, $"PEAK HULL DMG {_perfPeakHullDmgRate:0.0}%/S"));
            }
            if (_perfCountermeasuresUsed > 0)
            {
                defense.Add($"COUNTERMEASURES USED {_perfCountermeasuresUsed}");
            }
            if (_perfShieldFaceMin.Count >= 2)
            {
                var ordered = _perfShieldFaceMin.OrderBy(kv => kv.Value).ToList();
                var weakest = ordered[0];
                var strongest = ordered[^1];
                if (strongest.Value - weakest.Value >= 15)
                {
                    defense.Add(string.Create(Invariant, $"SHIELD FACE MIN {weakest.Key} {weakest.Value:0}% VS {strongest.Key} {strongest.Value:0}%"));
                }
            }
            if (defense.Count > 0)
            {
                b.AppendLine("DEFENSE & COMBAT: " + string.Join(" // ", defense));
            }

            return b.ToString().Trim();
        }
    }

    /// <summary>
    /// Zeroes all session-scoped performance counters and latches. StartSession and Clear call it
    /// so totals never carry over from one session to the next.
    /// </summary>
    private void ResetPerformanceCounters()
    {
        _lastPerfTickUtc = DateTime.MinValue;
        _perfAirborneSec = 0;
        _perfScmSec = 0;
        _perfNavSec = 0;
        _perfDecoupledSec = 0;
        _perfHighGSec = 0;
        _perfGSafeOffSec = 0;
        _perfPeakGDose = 0;
        _perfGWarnEvents = 0;
        _perfGWarnLatched = false;
        _perfBoostStarvedEvents = 0;
        _perfBoostStarvedLatched = false;
        _perfBoostLowSec = 0;
        _perfEnergySum = 0;
        _perfEnergyCount = 0;
        _perfLastDerivedTouchdowns = 0;
        _perfTouchdowns = 0;
        _perfHardLandings = 0;
        _perfLastLandingVs = null;
        _perfLastLandingGrade = "";
        _perfWorstLandingVs = null;
        _perfGearUpLowAltEvents = 0;
        _perfGearUpLowAltLatched = false;
        _perfShieldDepletedSec = 0;
        _perfPeakShieldDmgRate = 0;
        _perfPeakHullDmgRate = 0;
        _perfCountermeasuresUsed = 0;
        _perfLastCmCounts.Clear();
        _perfShieldFaceMin.Clear();
    }

    /// <summary>
    /// Integrates one telemetry tick into the session performance counters, then hands the same
    /// tick to ObserveEngagementTick. The dt value and the number of countermeasures fired this
    /// tick are computed here and shared with it.
    /// </summary>
    private void ObservePerformanceTick(TelemetrySnapshot snapshot, DerivedState? derived, GForceAssessment? gForce, bool inQt, string location, DateTime now)
    {
        // The gap since the last tick is clamped to 0–0.5 s, and the first tick after a reset
        // counts as zero. Ticks 0.2 s apart add 0.2 s each, while a 3 s stall adds only 0.5 s.
        double dt = _lastPerfTickUtc == DateTime.MinValue ? 0 : Math.Clamp((now - _lastPerfTickUtc).TotalSeconds, 0, 0.5);
        _lastPerfTickUtc = now;

        var landed = snapshot.IsLanded ?? false;
        var master = snapshot.MasterMode ?? "";
        // Quantum travel counts as NAV whatever the master mode reads, and any airborne time not
        // in NAV counts as SCM.
        var isNav = inQt || (master?.Contains("NAV", StringComparison.OrdinalIgnoreCase) == true);
        var isScm = !isNav && (master?.Contains("SCM", StringComparison.OrdinalIgnoreCase) == true);
        var cmFiredThisTick = 0;

        // Mode time covers any tick that is not landed, including QT. Airborne, decoupled,
        // G-safe-off and high-G time leave QT out.
        if (!landed && dt > 0)
        {
            if (isNav)
            {
                _perfNavSec += dt;
            }
            else
            {
                _perfScmSec += dt;
            }
            if (!inQt)
            {
                _perfAirborneSec += dt;
                if (snapshot.Decoupled == true)
                {
                    _perfDecoupledSec += dt;
                }
                if (snapshot.GSafe == false)
                {
                    _perfGSafeOffSec += dt;
                }
                if (snapshot.GCurrent is double gNow && Math.Abs(gNow) >= 6)
                {
                    _perfHighGSec += dt;
                }
            }
        }

        // The peak dose is a running maximum. A warning event is counted on each rise to Caution
        // or above, and the latch clears once the level drops below Caution.
        if (gForce is not null)
        {
            if (gForce.Dose > _perfPeakGDose)
            {
                _perfPeakGDose = gForce.Dose;
            }
            var warnNow = gForce.Level >= GForceLevel.Caution;
            if (warnNow && !_perfGWarnLatched)
            {
                _perfGWarnLatched = true;
                _perfGWarnEvents++;
            }
            else if (!warnNow)
            {
                _perfGWarnLatched = false;
            }
        }

        if (derived is not null)
        {
            // Boost uses hysteresis. A value at or below 1 s counts one starved event, and the
            // latch re-arms only above 2.5 s. Going 0.8, then 2.0, then 3.0 counts one event, adds
            // low time on the first two ticks because both are at or below 2 s, and re-arms on the
            // third.
            if (!landed && !inQt && derived.BoostTimeSec is double boost)
            {
                if (boost <= 2 && dt > 0)
                {
                    _perfBoostLowSec += dt;
                }
                if (boost <= 1.0 && !_perfBoostStarvedLatched)
                {
                    _perfBoostStarvedLatched = true;
                    _perfBoostStarvedEvents++;
                }
                else if (boost > 2.5)
                {
                    _perfBoostStarvedLatched = false;
                }
            }

            // Planetary flight averages specific excess power, and space flight averages the space
            // energy trend. Values that are not finite are skipped so they cannot poison the
            // average.
            if (!landed && !inQt && (derived.IsPlanetaryFlight ? derived.SpecificExcessPower : derived.SpaceEnergyTrend) is double energy && double.IsFinite(energy))
            {
                _perfEnergySum += energy;
                _perfEnergyCount++;
            }

            // Only growth in the derived counter adds touchdowns, by the size of the jump. A
            // smaller counter resynchronises the baseline without counting anything.
            if (derived.Touchdowns > _perfLastDerivedTouchdowns)
            {
                var delta = derived.Touchdowns - _perfLastDerivedTouchdowns;
                _perfLastDerivedTouchdowns = derived.Touchdowns;
                _perfTouchdowns += delta;
                if (derived.LastTouchdownVs is double v)
                {
                    _perfLastLandingVs = v;
                    _perfLastLandingGrade = derived.LandingGrade ?? "";
                    if (_perfWorstLandingVs is null || Math.Abs(v) > Math.Abs(_perfWorstLandingVs.Value))
                    {
                        _perfWorstLandingVs = v;
                    }
                    // A landing counts as hard from 6 m/s of vertical speed in either direction.
                    // The worst landing is the one with the largest absolute value.
                    if (Math.Abs(v) >= 6)
                    {
                        _perfHardLandings++;
                    }
                }
            }
            else if (derived.Touchdowns < _perfLastDerivedTouchdowns)
            {
                _perfLastDerivedTouchdowns = derived.Touchdowns;
            }

            if (derived.ShieldDamageRatePercentPerSec is double shRate && shRate > _perfPeakShieldDmgRate)
            {
                _perfPeakShieldDmgRate = shRate;
            }
            if (derived.HullDamageRatePercentPerSec is double hlRate && hlRate > _perfPeakHullDmgRate)
            {
                _perfPeakHullDmgRate = hlRate;
            }
        }

        // A warning counts once per episode. It needs gear text containing UP or RETRACT while the
        // ship descends faster than 2 m/s between 1 and 120 m radar altitude, outside landing and
        // QT.
        var gearUp = !string.IsNullOrWhiteSpace(snapshot.Gear) && (snapshot.Gear.Contains("UP", StringComparison.OrdinalIgnoreCase) || snapshot.Gear.Contains("RETRACT", StringComparison.OrdinalIgnoreCase));
        var lowAltTrouble = !landed && !inQt && snapshot.RadarAltitude is double ra && ra > 1 && ra < 120 && snapshot.VerticalSpeed is double vsp && vsp < -2;
        var gearTrouble = gearUp && lowAltTrouble;
        if (gearTrouble && !_perfGearUpLowAltLatched)
        {
            _perfGearUpLowAltLatched = true;
            _perfGearUpLowAltEvents++;
        }
        else if (!gearTrouble)
        {
            _perfGearUpLowAltLatched = false;
        }

        // Shield values are ignored in NAV mode, since they do not reflect combat damage there.
        if (!isNav && !landed)
        {
            if (FlightMath.Percent(snapshot.ShieldLevel) is double sp && sp < 15 && dt > 0)
            {
                _perfShieldDepletedSec += dt;
            }
            if (snapshot.ShieldFaces.Count > 0)
            {
                foreach (var face in snapshot.ShieldFaces)
                {
                    if (FlightMath.Percent(face.Level) is double fp && !string.IsNullOrWhiteSpace(face.Name))
                    {
                        if (!_perfShieldFaceMin.TryGetValue(face.Name, out var currentMin) || fp < currentMin)
                        {
                            _perfShieldFaceMin[face.Name] = fp;
                        }
                    }
                }
            }
        }

        // A drop of 1 to 10 rounds between ticks counts as fired. A larger drop or any rise, such
        // as a reload, is not counted, but it still becomes the new baseline. For example, 24 to
        // 22 adds 2, while 24 to 0 adds nothing.
        if (snapshot.Countermeasures.Count > 0)
        {
            foreach (var cm in snapshot.Countermeasures)
            {
                if (cm.Count is double count && !string.IsNullOrWhiteSpace(cm.Name))
                {
                    var current = (int)Math.Round(count);
                    if (_perfLastCmCounts.TryGetValue(cm.Name, out var last) && current < last && last - current <= 10)
                    {
                        var fired = last - current;
                        _perfCountermeasuresUsed += fired;
                        cmFiredThisTick += fired;
                    }
                    _perfLastCmCounts[cm.Name] = current;
                }
            }
        }

        ObserveEngagementTick(snapshot, derived, gForce, inQt, landed, isNav, location, dt, cmFiredThisTick, now);
    }

    /// <summary>
    /// Decides whether this tick shows combat, opens an engagement on the first combat tick, and
    /// then accumulates that engagement's statistics. It closes the engagement on landing, on QT,
    /// or after 18 s without a combat signal. The caller has already computed dt, the NAV state and
    /// the countermeasures fired.
    /// </summary>
    private void ObserveEngagementTick(TelemetrySnapshot snapshot, DerivedState? derived, GForceAssessment? gForce, bool inQt, bool landed, bool isNav, string location, double dt, int cmFiredThisTick, DateTime now)
    {
        var missilesWarn = snapshot.Annunciators.Any(a => a.Name == "MISSILES" && a.On == true);
        var damageAnn = snapshot.Annunciators.Any(a => a.Name == "DAMAGE" && a.On == true);
        // Shield damage rate is forced to zero in NAV mode, so it can neither start a fight nor
        // set a peak there. Hull rate is used in every mode.
        double shieldRate = isNav ? 0 : (derived?.ShieldDamageRatePercentPerSec ?? 0);
        var hullRate = derived?.HullDamageRatePercentPerSec ?? 0;
        // Gunfire needs weapons power on and a force-feedback gunfire value above 0.1, outside
        // NAV, landing and QT.
        bool gunfire = !isNav && !landed && !inQt && snapshot.WeaponsPower == true && (snapshot.ForceFeedbackGunfire ?? 0) > 0.1;
        // Any one signal marks combat. Because landed and QT ticks never count as combat, they
        // cannot open an engagement.
        var combatNow = !landed && !inQt && (missilesWarn || damageAnn || shieldRate > 1.2 || hullRate > 0.3 || gunfire || cmFiredThisTick > 0);

        if (_activeEngagement is null)
        {
            if (!combatNow)
            {
                return;
            }
            // The start, minimum and end shield and hull values come from this first tick. Shield
            // values stay null if the fight opens in NAV mode.
            _activeEngagement = new ActiveEngagement
            {
                Number = _nextEngagementNumber++,
                StartedUtc = now,
                LastCombatUtc = now,
                Ship = _active?.Ship ?? ShipName(snapshot),
                Location = string.IsNullOrWhiteSpace(location) ? _lastLocation : location,
                StartShieldPct = isNav ? null : FlightMath.Percent(snapshot.ShieldLevel),
                MinShieldPct = isNav ? null : FlightMath.Percent(snapshot.ShieldLevel),
                EndShieldPct = isNav ? null : FlightMath.Percent(snapshot.ShieldLevel),
                StartHullPct = FlightMath.Percent(snapshot.HullHealth, snapshot.HullHealthMax),
                MinHullPct = FlightMath.Percent(snapshot.HullHealth, snapshot.HullHealthMax),
                EndHullPct = FlightMath.Percent(snapshot.HullHealth, snapshot.HullHealthMax)
            };
        }
        var active = _activeEngagement;
        if (combatNow)
        {
            active.LastCombatUtc = now;
        }
        if (!string.IsNullOrWhiteSpace(location))
        {
            active.Location = location;
        }

        // Touching down or entering QT ends the fight at once. The end time is still the last
        // combat signal, as FinalizeActiveEngagement computes it.
        if (landed || inQt)
        {
            FinalizeActiveEngagement(now);
            SaveInternal(now, force: true);
            return;
        }

        // Unlike the session counters, the engagement splits its timed seconds between NAV and SCM
        // only. Landed and QT ticks have already returned above.
        if (dt > 0)
        {
            if (isNav)
            {
                active.NavSec += dt;
            }
            else
            {
                active.ScmSec += dt;
            }
            if (snapshot.Decoupled == true)
            {
                active.DecoupledSec += dt;
            }
            if (snapshot.GSafe == false)
            {
                active.GSafeOffSec += dt;
            }
            if (snapshot.GCurrent is double g && Math.Abs(g) >= 6)
            {
                active.HighGSec += dt;
            }
            if (gunfire)
            {
                active.TimeFiringSec += dt;
            }
        }

        // Average speed is a plain mean over ticks with a finite speed, not weighted by dt.
        if (snapshot.Speed is double sp && double.IsFinite(sp))
        {
            active.SpeedSum += sp;
            active.SpeedCount++;
            if (sp > active.PeakSpeedMs)
            {
                active.PeakSpeedMs = sp;
            }
        }
        if (snapshot.GCurrent is double gc && double.IsFinite(gc))
        {
            var absG = Math.Abs(gc);
            if (absG > active.PeakG)
            {
                active.PeakG = absG;
            }
        }
        if (gForce is not null)
        {
            if (gForce.Dose > active.PeakGDose)
            {
                active.PeakGDose = gForce.Dose;
            }
            var cautionNow = gForce.Level >= GForceLevel.Caution;
            if (cautionNow && !active.GWarnLatched)
            {
                active.GWarnLatched = true;
                active.GWarnEvents++;
            }
            else if (!cautionNow)
            {
                active.GWarnLatched = false;
            }
        }
        if (derived is not null)
        {
            if (derived.BoostTimeSec is double boost)
            {
                if (boost <= 2 && dt > 0)
                {
                    active.BoostLowSec += dt;
                }
                if (boost <= 1.0 && !active.BoostStarvedLatched)
                {
                    active.BoostStarvedLatched = true;
                    active.BoostStarvedEvents++;
                }
                else if (boost > 2.5)
                {
                    active.BoostStarvedLatched = false;
                }
            }
            if ((derived.IsPlanetaryFlight ? derived.SpecificExcessPower : derived.SpaceEnergyTrend) is double energy && double.IsFinite(energy))
            {
                active.EnergySum += energy;
                active.EnergyCount++;
            }
        }

        // A missile lock is counted on each rising edge of the MISSILES annunciator.
        if (missilesWarn && !active.MissileLatched)
        {
            active.MissileLatched = true;
            active.MissileLocks++;
        }
        else if (!missilesWarn)
        {
            active.MissileLatched = false;
        }
        active.CountermeasuresUsed += cmFiredThisTick;

        if (shieldRate > active.PeakShieldDmgRate)
        {
            active.PeakShieldDmgRate = shieldRate;
        }
        if (hullRate > active.PeakHullDmgRate)
        {
            active.PeakHullDmgRate = hullRate;
        }
        // StartShieldPct is filled only if it is still empty. That covers engagements opened in
        // NAV mode or by RecordCombatEvent, which took no shield reading when they were created.
        if (!isNav)
        {
            if (FlightMath.Percent(snapshot.ShieldLevel) is double sp2)
            {
                active.StartShieldPct ??= sp2;
                active.EndShieldPct = sp2;
                if (active.MinShieldPct is null || sp2 < active.MinShieldPct.Value)
                {
                    active.MinShieldPct = sp2;
                }
                if (sp2 < 15 && dt > 0)
                {
                    active.ShieldDepletedSec += dt;
                }
            }
            if (snapshot.ShieldFaces.Count > 0)
            {
                foreach (var face in snapshot.ShieldFaces)
                {
                    if (FlightMath.Percent(face.Level) is double fp && !string.IsNullOrWhiteSpace(face.Name))
                    {
                        if (!active.ShieldFaceMins.TryGetValue(face.Name, out var currentMin) || fp < currentMin)
                        {
                            active.ShieldFaceMins[face.Name] = fp;
                        }
                    }
                }
            }
        }
        // Hull is tracked in every mode. It fills a missing start value the same way the shield
        // block does.
        if (FlightMath.Percent(snapshot.HullHealth, snapshot.HullHealthMax) is double hp)
        {
            active.EndHullPct = hp;
            active.StartHullPct ??= hp;
            if (active.MinHullPct is null || hp < active.MinHullPct.Value)
            {
                active.MinHullPct = hp;
            }
        }

        // This quiet-time check runs only on ticks with ship data. Ticks without ship data apply
        // the same rule in Observe.
        if (!combatNow && now - active.LastCombatUtc >= EngagementCooldown)
        {
            FinalizeActiveEngagement(now);
            SaveInternal(now, force: true);
        }
    }

    /// <summary>
    /// Turns the open engagement into a CombatEngagement record, unless it was too minor to keep,
    /// and logs an event for it. The open engagement is cleared first, so every path leaves none
    /// open.
    /// </summary>
    private void FinalizeActiveEngagement(DateTime now, string? forcedOutcome = null)
    {
        var active = _activeEngagement;
        _activeEngagement = null;
        if (active is null)
        {
            return;
        }
        // A finished fight ends at the last combat signal, so the 18 s cooldown tail is not
        // counted in its duration. Only when the last signal is stamped before the start is `now`
        // used.
        var endedAt = active.LastCombatUtc >= active.StartedUtc ? active.LastCombatUtc : now;
        var duration = Math.Max(0, (endedAt - active.StartedUtc).TotalSeconds);
        // A fight is discarded when it lasted under 3 s, lost under 5 shield points and under 2
        // hull points, and had no kills, deaths, countermeasures or missile locks. For example, 2
        // s with shield 100→97 and nothing else is dropped.
        var shieldDrop = active.StartShieldPct is double a && active.MinShieldPct is double b ? a - b : 0;
        var hullDrop = active.StartHullPct is double c && active.MinHullPct is double d ? c - d : 0;
        if (duration < 3 && shieldDrop < 5 && hullDrop < 2 && active.PvpKills == 0 && active.AiKills == 0 && active.Deaths == 0 && active.CountermeasuresUsed == 0 && active.MissileLocks == 0)
        {
            return;
        }
        var totalKills = active.PvpKills + active.AiKills;
        // Without a forced outcome, a death gives destroyed, two or more kills give MULTI-KILL
        // (n), and one kill is labelled PvP or AI. Otherwise an end hull under 35 % marks a
        // critical survival. For example, zero kills with the hull ending at 30 gives "SURVIVED
        // (CRITICAL HULL)".
        var outcome = forcedOutcome ?? (active.Deaths > 0
            ? "DESTROYED / CASUALTY"
            : totalKills >= 2 ? $"MULTI-KILL ({totalKills})" :
              totalKills == 1 ? (active.PvpKills > 0 ? "PVP KILL" : "AI KILL") :
              active.EndHullPct is double endHull && endHull < 35 ? "SURVIVED (CRITICAL HULL)" : "SURVIVED / DISENGAGED");
        var totalTimed = active.ScmSec + active.NavSec;
        // With under 0.5 s of timed flight, the fight counts as pure SCM. Otherwise ScmSec 45 and
        // NavSec 15 give 75 % and 25 %, and DecoupledSec 30 gives 50 %.
        var scmPct = totalTimed > 0.5 ? 100 * active.ScmSec / totalTimed : 100;
        var navPct = totalTimed > 0.5 ? 100 * active.NavSec / totalTimed : 0;
        var decPct = totalTimed > 0.5 ? Math.Clamp(100 * active.DecoupledSec / totalTimed, 0, 100) : 0;
        var engagement = new CombatEngagement
        {
            Number = active.Number,
            StartedUtc = active.StartedUtc,
            EndedUtc = endedAt,
            DurationSeconds = duration,
            Ship = active.Ship,
            Location = active.Location,
            Outcome = outcome,
            PvpKills = active.PvpKills,
            AiKills = active.AiKills,
            Deaths = active.Deaths,
            StartShieldPct = active.StartShieldPct,
            MinShieldPct = active.MinShieldPct,
            EndShieldPct = active.EndShieldPct,
            StartHullPct = active.StartHullPct,
            MinHullPct = active.MinHullPct,
            EndHullPct = active.EndHullPct,
            ShieldDepletedSec = active.ShieldDepletedSec,
            PeakShieldDmgRate = active.PeakShieldDmgRate,
            PeakHullDmgRate = active.PeakHullDmgRate,
            ShieldFaceMins = new Dictionary<string, double>(active.ShieldFaceMins, StringComparer.OrdinalIgnoreCase),
            MissileLocks = active.MissileLocks,
            CountermeasuresUsed = active.CountermeasuresUsed,
            ScmPct = scmPct,
            NavPct = navPct,
            DecoupledPct = decPct,
            AvgSpeedMs = active.SpeedCount > 0 ? active.SpeedSum / active.SpeedCount : null,
            PeakSpeedMs = active.PeakSpeedMs > 0 ? active.PeakSpeedMs : null,
            PeakG = active.PeakG > 0 ? active.PeakG : null,
            HighGSec = active.HighGSec,
            PeakGDose = active.PeakGDose,
            GWarnEvents = active.GWarnEvents,
            GSafeOffSec = active.GSafeOffSec,
            BoostStarvedEvents = active.BoostStarvedEvents,
            BoostLowSec = active.BoostLowSec,
            AvgEnergyTrend = active.EnergyCount >= 3 ? active.EnergySum / active.EnergyCount : null,
            TimeFiringSec = active.TimeFiringSec,
            Notes = new List<string>(active.Notes)
        };
        _engagements.Add(engagement);
        // Once more than 30 records are held, the oldest is removed.
        while (_engagements.Count > MaxEngagements)
        {
            _engagements.RemoveAt(0);
        }
        // The event is stamped with the fight's end time, which can be up to 18 s before now.
        AddEvent(endedAt, $"ENGAGEMENT #{engagement.Number} {engagement.Outcome} ({Duration(TimeSpan.FromSeconds(duration))})");
    }

    /// <summary>
    /// Resets all in-memory history, counters and latches, restarts engagement numbering at 1, and
    /// deletes the history file. Failures to delete are logged and not thrown.
    /// </summary>
    public void Clear()
    {
        lock (_sync)
        {
            _samples.Clear();
            _events.Clear();
            _sessions.Clear();
            _engagements.Clear();
            _active = null;
            _activeEngagement = null;
            _nextEngagementNumber = 1;
            _lastSampleUtc = DateTime.MinValue;
            _lastShipSeenUtc = DateTime.MinValue;
            _lastSaveUtc = DateTime.MinValue;
            _lastHighGUtc = DateTime.MinValue;
            _lastLocation = "";
            _lastShip = "";
            _lastLanded = false;
            _lastInQt = false;
            _hasLastState = false;
            _shieldLowLatched = false;
            _hullLow60Latched = false;
            _hullLow30Latched = false;
            ResetPerformanceCounters();
            try
            {
                if (File.Exists(FilePath))
                {
                    File.Delete(FilePath);
                }
            }
            catch (Exception ex)
            {
                App.Log("FLIGHT HISTORY CLEAR", ex);
            }
        }
    }

    /// <summary>
    /// The open engagement, then the session, are closed with the current time before a forced
    /// save. A later Observe call would start a fresh session.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            var now = DateTime.UtcNow;
            FinalizeActive(now);
            SaveInternal(now, force: true);
        }
    }

    /// <summary>
    /// Opens a session and resets the transition baseline, latches and performance counters, so the
    /// session's first sample produces no move, landing or QT events.
    /// </summary>
    private void StartSession(DateTime now, string ship, string location)
    {
        _active = new FlightSession { StartedUtc = now, UpdatedUtc = now, Ship = ship, StartLocation = location, EndLocation = location };
        _lastLocation = location;
        _lastLanded = false;
        _lastInQt = false;
        _hasLastState = false;
        _shieldLowLatched = false;
        _hullLow60Latched = false;
        _hullLow30Latched = false;
        ResetPerformanceCounters();
        AddEvent(now, "SESSION START // " + ship + (string.IsNullOrWhiteSpace(location) ? "" : " AT " + location));
    }

    /// <summary>
    /// Closes the open engagement, if any, and then the open session. The session is stamped with
    /// its end and duration, added to the history with the oldest dropped past 40, and saved.
    /// </summary>
    private void FinalizeActive(DateTime now)
    {
        if (_activeEngagement is not null)
        {
            FinalizeActiveEngagement(now);
        }
        if (_active is null)
        {
            return;
        }
        _active.EndedUtc = now;
        _active.DurationSeconds = Math.Max(0, (now - _active.StartedUtc).TotalSeconds);
        _sessions.Add(_active);
        _active = null;
        while (_sessions.Count > MaxSessions)
        {
            _sessions.RemoveAt(0);
        }
        SaveInternal(now);
    }

    /// <summary>
    /// Folds one stored sample into the session's running extremes, recording when each was set.
    /// Only values from stored samples count, so peaks between samples are missed here.
    /// </summary>
    private static void ApplyToSession(FlightSession session, FlightSample sample)
    {
        session.UpdatedUtc = sample.AtUtc;
        session.Samples++;
        if (!string.IsNullOrWhiteSpace(sample.Location))
        {
            session.EndLocation = sample.Location;
        }
        // Maximums start from a baseline of 0, so zero or negative speed and altitude are never
        // recorded as peaks.
        if (sample.Speed is double speed && speed > (session.PeakSpeedMs ?? 0))
        {
            session.PeakSpeedMs = speed;
            session.PeakSpeedAtUtc = sample.AtUtc;
        }
        if (sample.Altitude is double altitude && altitude > (session.MaxAltitudeM ?? 0))
        {
            session.MaxAltitudeM = altitude;
            session.MaxAltitudeAtUtc = sample.AtUtc;
        }
        if (sample.G is double g && Math.Abs(g) > (session.PeakG ?? 0))
        {
            session.PeakG = Math.Abs(g);
            session.PeakGAtUtc = sample.AtUtc;
        }
        // Minimums start from a baseline of 101, so any percent reading, including 100, sets the
        // first minimum.
        if (sample.Shield is double shield && shield < (session.MinShield ?? 101))
        {
            session.MinShield = shield;
            session.MinShieldAtUtc = sample.AtUtc;
        }
        if (sample.Hull is double hull && hull < (session.MinHull ?? 101))
        {
            session.MinHull = hull;
            session.MinHullAtUtc = sample.AtUtc;
        }
    }

    /// <summary>
    /// Compares the sample with the previous stored state to log moves, landings, take-offs and QT
    /// jumps. It then applies the threshold latches, and finally makes this sample the new
    /// baseline.
    /// </summary>
    private void DetectTransitions(FlightSample sample, DateTime now)
    {
        if (_hasLastState)
        {
            if (!string.IsNullOrWhiteSpace(sample.Location) && !string.Equals(sample.Location, _lastLocation, StringComparison.OrdinalIgnoreCase))
            {
                AddEvent(now, "MOVED TO " + sample.Location);
            }
            if (sample.Landed is bool landed && landed != _lastLanded)
            {
                AddEvent(now, landed ? "LANDED AT " + LocationText(sample) : "TAKE OFF FROM " + LocationText(sample));
            }
            if (sample.InQt != _lastInQt)
            {
                AddEvent(now, sample.InQt ? "QT JUMP START" : "QT JUMP END");
            }
        }

        // Shield uses hysteresis: an event fires below 30, and the latch re-arms only above 40.
        // Readings of 25, 35 and 28 give one event, while 25, 45 and 28 give two.
        if (sample.Shield is double shield)
        {
            if (shield < 30 && !_shieldLowLatched)
            {
                _shieldLowLatched = true;
                AddEvent(now, string.Create(Invariant, $"SHIELD BELOW 30% ({shield:0}%)"));
            }
            else if (shield > 40)
            {
                _shieldLowLatched = false;
            }
        }
        if (sample.Hull is double hull)
        {
            if (hull < 60 && !_hullLow60Latched)
            {
                _hullLow60Latched = true;
                AddEvent(now, string.Create(Invariant, $"HULL BELOW 60% ({hull:0}%)"));
            }
            else if (hull > 75)
            {
                _hullLow60Latched = false;
            }
            // The critical-hull latch is cleared only by StartSession and Clear, so it fires at
            // most once per session.
            if (hull < 30 && !_hullLow30Latched)
            {
                _hullLow30Latched = true;
                AddEvent(now, string.Create(Invariant, $"HULL CRITICAL ({hull:0}%)"));
            }
        }
        // High-G events need at least 7 G either way and are limited to one every 20 s.
        if (sample.G is double g && Math.Abs(g) >= 7 && now - _lastHighGUtc > TimeSpan.FromSeconds(20))
        {
            _lastHighGUtc = now;
            AddEvent(now, string.Create(Invariant, $"HIGH G {Math.Abs(g):0.0}"));
        }

        // The baseline is updated only after every comparison above, and missing location or
        // landed values keep their older value.
        if (!string.IsNullOrWhiteSpace(sample.Location))
        {
            _lastLocation = sample.Location;
        }
        if (sample.Landed is bool landedFinal)
        {
            _lastLanded = landedFinal;
        }
        _lastInQt = sample.InQt;
        _hasLastState = true;
    }

    /// <summary>
    /// Appends an event and trims the log from the front to 60 entries.
    /// </summary>
    private void AddEvent(DateTime now, string text)
    {
        _events.Add(new FlightEvent { AtUtc = now, Text = text });
        while (_events.Count > MaxEvents)
        {
            _events.RemoveAt(0);
        }
    }

    /// <summary>
    /// Writes one trend line for the samples within the window before now. It covers average and
    /// maximum speed plus altitude, shield, hull, hydrogen and quantum fuel changes, and is skipped
    /// when fewer than two samples fall in the window.
    /// </summary>
    private void AppendTrend(StringBuilder builder, string title, TimeSpan window, List<FlightSample> source, DateTime now)
    {
        var samples = source.Where(item => now - item.AtUtc <= window).ToList();
        if (samples.Count < 2)
        {
            return;
        }

        var parts = new List<string>();
        var speeds = samples.Where(item => item.Speed.HasValue).Select(item => item.Speed!.Value).ToList();
        if (speeds.Count > 0)
        {
            parts.Add(string.Create(Invariant, $"SPEED AVG {speeds.Average():0} MAX {speeds.Max():0} M/S"));
        }
        AppendDelta(parts, "ALT", samples, item => item.Altitude, "M");
        AppendDelta(parts, "SHIELD", samples, item => item.Shield, "%");
        AppendDelta(parts, "HULL", samples, item => item.Hull, "%");
        AppendDelta(parts, "H2", samples, item => item.Hydrogen, "%");
        AppendDelta(parts, "QT FUEL", samples, item => item.QuantumFuel, "%");

        if (parts.Count > 0)
        {
            builder.AppendLine(title + ": " + string.Join(" // ", parts));
        }
    }

    /// <summary>
    /// Values that held steady print one figure, and otherwise first, last and minimum are printed.
    /// For example, shield 80, 40 and 79.6 ends within 1 point of its start, but its minimum is far
    /// below, so it prints "SHIELD 80-&gt;80% (MIN 40%)".
    /// </summary>
    private static void AppendDelta(List<string> parts, string label, List<FlightSample> samples, Func<FlightSample, double?> selector, string suffix)
    {
        var values = samples.Where(item => selector(item).HasValue).Select(item => selector(item)!.Value).ToList();
        if (values.Count < 2)
        {
            return;
        }
        var first = values[0];
        var last = values[^1];
        var min = values.Min();
        if (Math.Abs(last - first) < 1 && min >= last - 1)
        {
            parts.Add(string.Create(Invariant, $"{label} {last:0}{suffix}"));
        }
        else
        {
            parts.Add(string.Create(Invariant, $"{label} {first:0}->{last:0}{suffix} (MIN {min:0}{suffix})"));
        }
    }

    /// <summary>
    /// Formats one sample as parts joined by " // ", skipping values that are absent, and prints a
    /// placeholder when nothing is usable.
    /// </summary>
    private static string Describe(FlightSample sample)
    {
        var parts = new List<string>();
        if (sample.Ship.Length > 0)
        {
            parts.Add("SHIP " + Shorten(sample.Ship, 40));
        }
        if (sample.Location.Length > 0)
        {
            parts.Add("LOCATION " + Shorten(sample.Location, 40));
        }
        if (sample.Speed is double speed)
        {
            parts.Add(string.Create(Invariant, $"SPEED {speed:0} M/S"));
        }
        if (sample.Altitude is double altitude)
        {
            parts.Add(string.Create(Invariant, $"ALT {altitude:0} M"));
        }
        if (sample.Shield is double shield)
        {
            parts.Add(string.Create(Invariant, $"SHIELD {shield:0}%"));
        }
        if (sample.Hull is double hull)
        {
            parts.Add(string.Create(Invariant, $"HULL {hull:0}%"));
        }
        if (sample.Hydrogen is double hydrogen)
        {
            parts.Add(string.Create(Invariant, $"H2 {hydrogen:0}%"));
        }
        if (sample.QuantumFuel is double quantumFuel)
        {
            parts.Add(string.Create(Invariant, $"QT FUEL {quantumFuel:0}%"));
        }
        if (sample.G is double g)
        {
            parts.Add(string.Create(Invariant, $"G {g:0.0}"));
        }
        if (sample.MasterMode.Length > 0)
        {
            parts.Add("MODE " + sample.MasterMode);
        }
        if (sample.Landed is bool landed)
        {
            parts.Add("LANDED " + (landed ? "YES" : "NO"));
        }
        if (sample.InQt)
        {
            parts.Add("IN QT YES");
        }
        return parts.Count == 0 ? "NO USABLE VALUES" : string.Join(" // ", parts);
    }

    /// <summary>
    /// Lists session minimums and peaks with the clock time each was reached. It returns an empty
    /// string when none has been set.
    /// </summary>
    private static string SessionExtremes(FlightSession session)
    {
        var parts = new List<string>();
        if (session.MinShield is double shield)
        {
            parts.Add(string.Create(Invariant, $"SHIELD MIN {shield:0}% AT {Clock(session.MinShieldAtUtc)}"));
        }
        if (session.MinHull is double hull)
        {
            parts.Add(string.Create(Invariant, $"HULL MIN {hull:0}% AT {Clock(session.MinHullAtUtc)}"));
        }
        if (session.PeakSpeedMs is double speed)
        {
            parts.Add(string.Create(Invariant, $"PEAK SPEED {speed:0} M/S AT {Clock(session.PeakSpeedAtUtc)}"));
        }
        if (session.PeakG is double g)
        {
            parts.Add(string.Create(Invariant, $"PEAK G {g:0.0} AT {Clock(session.PeakGAtUtc)}"));
        }
        if (session.MaxAltitudeM is double altitude)
        {
            parts.Add(string.Create(Invariant, $"MAX ALT {altitude:0} M AT {Clock(session.MaxAltitudeAtUtc)}"));
        }
        return string.Join(" // ", parts);
    }

    /// <summary>
    /// A missing or MinValue timestamp prints N/A.
    /// </summary>
    private static string Clock(DateTime? atUtc) => atUtc is { } value && value != DateTime.MinValue ? value.ToString("HH:mm", Invariant) + " UTC" : "N/A";
    private static string Stamp(DateTime utc) => utc.ToString("yyyy-MM-dd HH:mm", Invariant);
    /// <summary>
    /// One hour or more prints hours and minutes, and anything shorter prints minutes and seconds.
    /// For example, 3725 s gives "1H 02M" and 125 s gives "2M 05S".
    /// </summary>
    private static string Duration(TimeSpan value) => value.TotalHours >= 1 ? $"{(int)value.TotalHours}H {value.Minutes:00}M" : $"{Math.Max(0, value.Minutes)}M {value.Seconds:00}S";
    private static string LocationText(FlightSample sample) => sample.Location.Length > 0 ? sample.Location : "UNKNOWN LOCATION";
    /// <summary>
    /// The ship class is preferred over the instance name. An empty result is turned into UNKNOWN
    /// SHIP by Observe when ship data is present.
    /// </summary>
    private static string ShipName(TelemetrySnapshot snapshot)
    {
        if (!string.IsNullOrWhiteSpace(snapshot.ShipClass))
        {
            return snapshot.ShipClass.Trim();
        }
        if (!string.IsNullOrWhiteSpace(snapshot.ShipInstanceName))
        {
            return snapshot.ShipInstanceName.Trim();
        }
        return "";
    }
    /// <summary>
    /// Longer text keeps max − 1 characters plus an ellipsis, so the result is exactly max long.
    /// For example, "ABCDEFGHIJ" with max 5 gives "ABCD…".
    /// </summary>
    private static string Shorten(string text, int max) => text.Length <= max ? text : text[..(max - 1)] + "\u2026";
    private static string Inv(FormattableString text) => text.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Restores completed sessions and engagements from the history file, and ignores samples and
    /// events. A missing file or a null result leaves the history empty, and read or parse errors
    /// are logged.
    /// </summary>
    private void Load()
    {
        lock (_sync)
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return;
                }
                var file = JsonSerializer.Deserialize<FlightHistoryFile>(File.ReadAllText(FilePath), JsonOptions);
                if (file is null)
                {
                    return;
                }
                if (file.Sessions is not null)
                {
                    // Entries with an unset start time are dropped, and the rest are sorted oldest
                    // first so that trimming to the cap removes the oldest.
                    foreach (var session in file.Sessions.Where(item => item.StartedUtc > DateTime.MinValue).OrderBy(item => item.StartedUtc))
                    {
                        _sessions.Add(session);
                    }
                    while (_sessions.Count > MaxSessions)
                    {
                        _sessions.RemoveAt(0);
                    }
                }
                if (file.Engagements is not null)
                {
                    foreach (var engagement in file.Engagements.Where(item => item.StartedUtc > DateTime.MinValue).OrderBy(item => item.StartedUtc))
                    {
                        _engagements.Add(engagement);
                    }
                    while (_engagements.Count > MaxEngagements)
                    {
                        _engagements.RemoveAt(0);
                    }
                    if (_engagements.Count > 0)
                    {
                        // Numbering continues after the highest saved number, so new engagements
                        // do not reuse a number that is already on disk.
                        _nextEngagementNumber = _engagements.Max(e => e.Number) + 1;
                    }
                }
            }
            catch (Exception ex)
            {
                App.Log("FLIGHT HISTORY LOAD", ex);
            }
        }
    }

    /// <summary>
    /// Writes closed sessions, the open session and completed engagements to the history file.
    /// Callers hold the lock. Without force, the save is skipped when there are no samples, no open
    /// session and no engagements. Errors are logged and not thrown.
    /// </summary>
    private void SaveInternal(DateTime now, bool force = false)
    {
        try
        {
            if (!force && _samples.Count == 0 && _active is null && _engagements.Count == 0)
            {
                return;
            }
            // The open session is stamped with its current duration so the file reflects it up to
            // now. Load later reads it back as an ordinary past session.
            if (_active is not null)
            {
                _active.UpdatedUtc = now;
                _active.DurationSeconds = Math.Max(0, (now - _active.StartedUtc).TotalSeconds);
            }
            // The open session is added to a copy, so _sessions still holds only closed sessions.
            var sessions = new List<FlightSession>(_sessions);
            if (_active is not null)
            {
                sessions.Add(_active);
            }
            var file = new FlightHistoryFile { Version = 2, Sessions = sessions, Engagements = new List<CombatEngagement>(_engagements) };
            Directory.CreateDirectory(AppPaths.DataDirectory);
            // The content is written to a temporary file and then moved over the real one, so an
            // interrupted write leaves the previous file in place.
            var tempPath = FilePath + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(file, JsonOptions));
            File.Move(tempPath, FilePath, overwrite: true);
        }
        catch (Exception ex)
        {
            App.Log("FLIGHT HISTORY SAVE", ex);
        }
    }

    /// <summary>
    /// This is the JSON layout of the history file. Only sessions and engagements are persisted.
    /// </summary>
    private sealed class FlightHistoryFile
    {
        public int Version { get; set; } = 2;
        public List<FlightSession> Sessions { get; set; } = [];
        public List<CombatEngagement> Engagements { get; set; } = [];
    }

    /// <summary>
    /// This is the mutable accumulator for the fight in progress. It holds the raw sums, counts and
    /// latches that FinalizeActiveEngagement turns into percentages and averages.
    /// </summary>
    private sealed class ActiveEngagement
    {
        public int Number { get; set; }
        public DateTime StartedUtc { get; set; }
        public DateTime LastCombatUtc { get; set; }
        public string Ship { get; set; } = "";
        public string Location { get; set; } = "";
        public int PvpKills { get; set; }
        public int AiKills { get; set; }
        public int Deaths { get; set; }
        public double? StartShieldPct { get; set; }
        public double? MinShieldPct { get; set; }
        public double? EndShieldPct { get; set; }
        public double? StartHullPct { get; set; }
        public double? MinHullPct { get; set; }
        public double? EndHullPct { get; set; }
        public double ShieldDepletedSec { get; set; }
        public double PeakShieldDmgRate { get; set; }
        public double PeakHullDmgRate { get; set; }
        public Dictionary<string, double> ShieldFaceMins { get; } = new(StringComparer.OrdinalIgnoreCase);
        public int MissileLocks { get; set; }
        public bool MissileLatched { get; set; }
        public int CountermeasuresUsed { get; set; }
        public double ScmSec { get; set; }
        public double NavSec { get; set; }
        public double DecoupledSec { get; set; }
        public double SpeedSum { get; set; }
        public int SpeedCount { get; set; }
        public double PeakSpeedMs { get; set; }
        public double PeakG { get; set; }
        public double HighGSec { get; set; }
        public double PeakGDose { get; set; }
        public int GWarnEvents { get; set; }
        public bool GWarnLatched { get; set; }
        public double GSafeOffSec { get; set; }
        public int BoostStarvedEvents { get; set; }
        public bool BoostStarvedLatched { get; set; }
        public double BoostLowSec { get; set; }
        public double EnergySum { get; set; }
        public int EnergyCount { get; set; }
        public double TimeFiringSec { get; set; }
        public List<string> Notes { get; } = [];
    }

    /// <summary>
    /// This is the summary record of a finished fight, stored in the history file.
    /// BuildEngagementsContext also builds one for the open fight.
    /// </summary>
    private sealed class CombatEngagement
    {
        public int Number { get; set; }
        public DateTime StartedUtc { get; set; }
        public DateTime EndedUtc { get; set; }
        public double DurationSeconds { get; set; }
        public string Ship { get; set; } = "";
        public string Location { get; set; } = "";
        public string Outcome { get; set; } = "";
        public int PvpKills { get; set; }
        public int AiKills { get; set; }
        public int Deaths { get; set; }
        public double? StartShieldPct { get; set; }
        public double? MinShieldPct { get; set; }
        public double? EndShieldPct { get; set; }
        public double? StartHullPct { get; set; }
        public double? MinHullPct { get; set; }
        public double? EndHullPct { get; set; }
        public double ShieldDepletedSec { get; set; }
        public double PeakShieldDmgRate { get; set; }
        public double PeakHullDmgRate { get; set; }
        public Dictionary<string, double> ShieldFaceMins { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public int MissileLocks { get; set; }
        public int CountermeasuresUsed { get; set; }
        public double ScmPct { get; set; }
        public double NavPct { get; set; }
        public double DecoupledPct { get; set; }
        public double? AvgSpeedMs { get; set; }
        public double? PeakSpeedMs { get; set; }
        public double? PeakG { get; set; }
        public double HighGSec { get; set; }
        public double PeakGDose { get; set; }
        public int GWarnEvents { get; set; }
        public double GSafeOffSec { get; set; }
        public int BoostStarvedEvents { get; set; }
        public double BoostLowSec { get; set; }
        public double? AvgEnergyTrend { get; set; }
        public double TimeFiringSec { get; set; }
        public List<string> Notes { get; set; } = [];
    }

    /// <summary>
    /// This is one flight with a single ship. Its extremes come from stored samples only, and
    /// DurationSeconds is set on close and on every save.
    /// </summary>
    private sealed class FlightSession
    {
        public DateTime StartedUtc { get; set; }
        public DateTime UpdatedUtc { get; set; }
        public DateTime? EndedUtc { get; set; }
        public double DurationSeconds { get; set; }
        public string Ship { get; set; } = "";
        public string StartLocation { get; set; } = "";
        public string EndLocation { get; set; } = "";
        public double? PeakSpeedMs { get; set; }
        public DateTime? PeakSpeedAtUtc { get; set; }
        public double? PeakG { get; set; }
        public DateTime? PeakGAtUtc { get; set; }
        public double? MaxAltitudeM { get; set; }
        public DateTime? MaxAltitudeAtUtc { get; set; }
        public double? MinShield { get; set; }
        public DateTime? MinShieldAtUtc { get; set; }
        public double? MinHull { get; set; }
        public DateTime? MinHullAtUtc { get; set; }
        public int Samples { get; set; }
    }

    /// <summary>
    /// This is one 10 s snapshot with percent values. Samples stay in memory only and are never
    /// written to the file.
    /// </summary>
    private sealed class FlightSample
    {
        public DateTime AtUtc { get; set; }
        public string Ship { get; set; } = "";
        public string Location { get; set; } = "";
        public double? Speed { get; set; }
        public double? Altitude { get; set; }
        public double? Shield { get; set; }
        public double? Hull { get; set; }
        public double? Hydrogen { get; set; }
        public double? QuantumFuel { get; set; }
        public double? G { get; set; }
        public double? HeartRate { get; set; }
        public string MasterMode { get; set; } = "";
        public bool? Landed { get; set; }
        public bool InQt { get; set; }
    }

    /// <summary>
    /// This is a timestamped transition line. Events stay in memory only, capped at 60, and
    /// BuildContext shows them.
    /// </summary>
    private sealed class FlightEvent
    {
        public DateTime AtUtc { get; set; }
        public string Text { get; set; } = "";
    }
}
