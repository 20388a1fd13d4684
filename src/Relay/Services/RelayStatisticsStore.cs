/*
 * Keeps per-client statistics in a dictionary keyed by client Guid and saves them as indented JSON
 * to a file chosen by an optional storage scope. RecordSessionJoin, SampleActiveSessions,
 * RecordTelemetry and RecordTacticalEvent update that data under one lock and mark the store
 * dirty. A timer started after Load calls FlushIfDirty every ten seconds. Side dictionaries hold
 * per-client state that is never persisted: the current ship, and whether the client was in QT or
 * talking at the last sample. RecordTelemetry sets the current ship, which sampling and kill
 * counting then read. Tactical event summaries are parsed by text markers to decide who scored a
 * kill and who the victim was. GetSnapshotCopy returns a deep copy, and ExportGzipJson returns
 * compact gzipped JSON.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using dorvonix.Relay.Protocol;
using dorvonix.Services.Voice;

namespace dorvonix.Relay.Services;

/// <summary>
/// Persistent per-operator statistics for relay users.
/// Tracks kills, deaths, ships flown, combat engagements, sessions, and last-seen telemetry.
/// </summary>
public sealed class RelayStatisticsStore : IDisposable
{
    /// <summary>
    /// Cap on each player's RecentEvents list. AddEventLocked inserts at the front and trims the
    /// tail down to this many.
    /// </summary>
    private const int MaxRecentEvents = 16;
    /// <summary>
    /// Cap on each player's PvpKillLedger. New kills go in at index 0, and entries past 200 are
    /// removed from the end.
    /// </summary>
    private const int MaxPvpKillLedgerEntries = 200;
    /// <summary>
    /// Set once in the constructor, to either the default FilePath or a per-scope path.
    /// FlushIfDirty and Load both use it.
    /// </summary>
    private readonly string _filePath;

    /// <summary>
    /// Default file under local application data, used when no storage scope is given. The path is
    /// recomputed on every access.
    /// </summary>
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "dorvonix-relay",
        "player-statistics.json");

    /// <summary>
    /// Upper-case prefixes, each ending in a space. IsLikelyShipName matches them with ordinal
    /// StartsWith against trimmed, upper-cased text, so the trailing space stops a prefix from
    /// matching the start of a longer word.
    /// </summary>
    private static readonly string[] KnownShipPrefixes =
    {
        "AEGS ", "AEGIS ", "ANVL ", "ANVIL ", "ARGO ", "BANU ", "CNOU ", "CRUS ", "CRUSADER ",
        "DRAK ", "DRAKE ", "ESPR ", "ESPERIA ", "GAMA ", "GATAC ", "GRIN ", "GREYCAT ",
        "KRIG ", "KRUGER ", "MISC ", "MRAI ", "MIRAI ", "ORIG ", "ORIGIN ", "RSI ",
        "TMBL ", "TUMBRIL ", "VNCL ", "XIAN ", "AOPOA ", "GLSN "
    };
    /// <summary>
    /// Guards every dictionary, the seen-id set and _dirty. All public mutators, exports and
    /// snapshots take it before touching state.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// The only state that is saved and loaded. The other per-client dictionaries start empty after
    /// a restart.
    /// </summary>
    private readonly Dictionary<Guid, RelayPlayerStatData> _byClientId = new();
    /// <summary>
    /// Ship last reported by RecordTelemetry, or null once telemetry cleared it. Sampling and
    /// tactical events read it to attribute per-ship time, kills and deaths, so nothing is
    /// attributed until telemetry names a ship.
    /// </summary>
    private readonly Dictionary<Guid, string?> _currentShip = new();
    /// <summary>
    /// QT flag from the previous sample, so a jump is counted only on a false-to-true change.
    /// </summary>
    private readonly Dictionary<Guid, bool> _wasInQt = new();
    /// <summary>
    /// Talking flag from the previous sample, so a transmission is counted once per continuous
    /// talking run.
    /// </summary>
    private readonly Dictionary<Guid, bool> _wasTalking = new();
    /// <summary>
    /// Event ids already counted by RecordTacticalEvent. It is bounded by emptying it once it holds
    /// more than 1024 ids.
    /// </summary>
    private readonly HashSet<Guid> _seenEventIds = new();
    /// <summary>
    /// Set under _lock by every mutation. FlushIfDirty clears it before writing and sets it again
    /// if the write throws.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Serializes disk writes separately, so the JSON is built under _lock while the file I/O runs
    /// after _lock is released.
    /// </summary>
    private readonly object _saveLock = new();
    /// <summary>
    /// Its callback runs FlushIfDirty on a thread-pool thread. Dispose stops it before the final
    /// flush.
    /// </summary>
    private readonly System.Threading.Timer _saveTimer;

    public RelayStatisticsStore(string? storageScope = null)
    {
        // A scoped store lives in its own per-server folder; otherwise the default file is used.
        _filePath = string.IsNullOrWhiteSpace(storageScope)
            ? FilePath
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "dorvonix-relay", "servers", storageScope.Trim(), "player-statistics.json");
        // Load runs before the timer exists, so no periodic flush can run before the stored
        // records are in memory.
        Load();
        // First tick comes ten seconds after construction, then one every ten seconds.
        _saveTimer = new System.Threading.Timer(_ => FlushIfDirty(), null,
            TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
    }

    public void RecordSessionJoin(Guid clientId, string name)
    {
        // An empty Guid is ignored here and in every other recorder, so no record is ever keyed by
        // it.
        if (clientId == Guid.Empty)
            return;

        lock (_lock)
        {
            // A new record gets LastSeenUtc = now and SessionsCount 0, so the check below still
            // counts its first session.
            var rec = GetOrCreateLocked(clientId, name);
            var now = DateTime.UtcNow;
            // FirstSeenUtc is set only the first time and never moves afterwards.
            if (rec.FirstSeenUtc == default)
                rec.FirstSeenUtc = now;
            // A join counts as a new session only if the gap since LastSeenUtc is over two
            // minutes. For example, last seen at 12:00:00 and rejoining at 12:01:30 gives 90 s,
            // the same session; rejoining at 12:03:00 gives 180 s and increments. Sampling keeps
            // refreshing LastSeenUtc, so the gap runs from the last activity.
            if (rec.SessionsCount == 0 || (now - rec.LastSeenUtc) > TimeSpan.FromMinutes(2))
                rec.SessionsCount++;
            rec.LastSeenUtc = now;
            _dirty = true;
        }
    }

    /// <summary>
    /// Accrues online, ship, talk and QT time for the active connections over the elapsed
    /// interval, and counts transmission starts and QT jump transitions.
    /// </summary>
    public void SampleActiveSessions(IReadOnlyList<(Guid ClientId, string Name, bool IsTalking, RelayTelemetry? Telemetry)> active, double dtSec)
    {
        // A non-positive interval or an empty list returns at once, leaving the talking and QT
        // transition state untouched.
        if (dtSec <= 0.0 || active.Count == 0)
            return;

        lock (_lock)
        {
            var now = DateTime.UtcNow;
            foreach (var (clientId, name, isTalking, tel) in active)
            {
                if (clientId == Guid.Empty)
                    continue;

                var rec = GetOrCreateLocked(clientId, name);
                rec.LastSeenUtc = now;
                rec.OnlineSeconds += dtSec;

                // A ship is known only when telemetry set a non-blank current ship; otherwise
                // ship-specific accruals below are skipped.
                var ship = _currentShip.TryGetValue(clientId, out var currentShip) && !string.IsNullOrWhiteSpace(currentShip)
                    ? currentShip
                    : null;

                // Flying means the telemetry reports vitals, or bits 3–4 of ContextFlags read as
                // exactly 1. For example, ContextFlags 8 gives (8>>3)&3 = 1, so flying; 24 gives
                // 3, so not flying unless HasVitals.
                var flying = tel != null && (tel.HasVitals || ((tel.ContextFlags >> 3) & 3) == 1);
                if (flying)
                {
                    // CurrentLifeSeconds grows only while flying and is zeroed by a Casualty
                    // event. LongestLifeSeconds keeps the highest value it reached.
                    rec.CurrentLifeSeconds += dtSec;
                    if (rec.CurrentLifeSeconds > rec.LongestLifeSeconds)
                        rec.LongestLifeSeconds = rec.CurrentLifeSeconds;

                    if (ship != null)
                    {
                        // TryGetValue leaves secs at 0 for a ship not yet seen, so the first
                        // sample stores dtSec.
                        rec.ShipSeconds.TryGetValue(ship, out var secs);
                        rec.ShipSeconds[ship] = secs + dtSec;
                    }
                }

                var wasTalking = _wasTalking.TryGetValue(clientId, out var prevTalk) && prevTalk;
                if (isTalking)
                {
                    rec.TalkSeconds += dtSec;
                    // Counts once per talking run. Samples false, true, true, false, true give two
                    // transmissions and three intervals of talk time.
                    if (!wasTalking)
                        rec.Transmissions++;
                }
                // Stored for every sampled client, including non-talkers, so the next sample sees
                // the true previous state.
                _wasTalking[clientId] = isTalking;

                if (tel != null)
                {
                    // Bit 32 of ContextFlags is read as QT. Time outside QT counts as flight only
                    // when FlightFlags has both bit 1 and bit 128 set.
                    var inQt = (tel.ContextFlags & 32) != 0;
                    var flightReady = (tel.FlightFlags & 1) != 0;
                    var inFlight = (tel.FlightFlags & 128) != 0;

                    var wasInQt = _wasInQt.TryGetValue(clientId, out var prev) && prev;
                    // QT time also counts as flight time. Per-ship flight time is added only when
                    // flying and a ship is known.
                    if (inQt)
                    {
                        rec.QtSeconds += dtSec;
                        rec.FlightSeconds += dtSec;
                        if (flying && ship != null)
                        {
                            var shipStats = GetOrCreateShipStatLocked(rec, ship);
                            shipStats.FlightSeconds += dtSec;
                        }
                        // A client with no previous entry reads as false, so the first sample
                        // already in QT counts a jump.
                        if (!wasInQt)
                        {
                            rec.QtJumps++;
                            // Destination is trimmed and upper-cased, with "UNKNOWN DEST" used
                            // when blank, for the event text.
                            var dest = string.IsNullOrWhiteSpace(tel.QtDestination) ? "UNKNOWN DEST" : tel.QtDestination.Trim().ToUpperInvariant();
                            AddEventLocked(rec, "QT JUMP", "SPOOLED -> " + dest);
                        }
                    }
                    else if (flightReady && inFlight)
                    {
                        rec.FlightSeconds += dtSec;
                        if (flying && ship != null)
                        {
                            var shipStats = GetOrCreateShipStatLocked(rec, ship);
                            shipStats.FlightSeconds += dtSec;
                        }
                    }
                    // Updated only when telemetry is present, so a sample without telemetry keeps
                    // the earlier QT state for the next transition check.
                    _wasInQt[clientId] = inQt;
                }

                // Any sampled client with a non-empty id marks the store dirty, even if nothing
                // else changed.
                _dirty = true;
            }
        }
    }

    /// <summary>
    /// Merges one telemetry packet into the sender's record: names, current and flown ships, role,
    /// locations, and vital extremes.
    /// </summary>
    public void RecordTelemetry(Guid clientId, string name, RelayTelemetry tel)
    {
        if (clientId == Guid.Empty)
            return;

        lock (_lock)
        {
            var rec = GetOrCreateLocked(clientId, name);
            rec.LastSeenUtc = DateTime.UtcNow;
            // InGameName is one of the names that kill and combat attribution compare against
            // summaries.
            if (!string.IsNullOrWhiteSpace(tel.ScHandle))
                rec.InGameName = tel.ScHandle.Trim();

            if (!string.IsNullOrWhiteSpace(tel.Ship))
            {
                // Ships are trimmed and upper-cased, so _currentShip, ShipSeconds and ShipStats
                // keys share one form.
                var ship = tel.Ship.Trim().ToUpperInvariant();
                _currentShip[clientId] = ship;
                // A BOARDED event is logged only when switching away from a previously known ship;
                // the first ship ever seen is stored silently.
                if (!string.Equals(rec.LastShip, ship, StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrEmpty(rec.LastShip))
                        AddEventLocked(rec, "SHIP", "BOARDED " + ship);
                    rec.LastShip = ship;
                }
                // ShipsFlown and LocationsVisited stay free of case-insensitive duplicates through
                // LINQ Contains with a comparer.
                if (!rec.ShipsFlown.Contains(ship, StringComparer.OrdinalIgnoreCase))
                    rec.ShipsFlown.Add(ship);
            }
            else if ((tel.FlightFlags & 1) == 0)
            {
                // Reached when the ship is blank and FlightFlags bit 1 is clear. Later samples
                // then stop attributing time to a ship; a blank ship with that bit set keeps the
                // previous one.
                _currentShip[clientId] = null;
            }

            if (!string.IsNullOrWhiteSpace(tel.CrewRole))
                rec.LastRole = tel.CrewRole.Trim().ToUpperInvariant();

            if (!string.IsNullOrWhiteSpace(tel.Location))
            {
                var loc = tel.Location.Trim().ToUpperInvariant();
                rec.LastLocation = loc;
                if (!rec.LocationsVisited.Contains(loc, StringComparer.OrdinalIgnoreCase))
                    rec.LocationsVisited.Add(loc);
            }

            if (tel.HasVitals)
            {
                // Health counts only with vitals. It is clamped to 0–100 (for example -5 becomes
                // 0), and the lowest value seen is kept.
                if (tel.HealthPercent is int hp)
                {
                    var v = Math.Clamp(hp, 0, 100);
                    if (rec.MinHealthPct is null || v < rec.MinHealthPct.Value)
                        rec.MinHealthPct = v;
                }
                // Only positive heart rates count, and the highest seen is kept.
                if (tel.HeartRate is int hr && hr > 0)
                {
                    if (rec.PeakHeartRateBpm is null || hr > rec.PeakHeartRateBpm.Value)
                        rec.PeakHeartRateBpm = hr;
                }
            }

            // Shield and hull do not depend on HasVitals. Each is clamped to 0–100, and its
            // minimum is kept.
            if (tel.ShieldPercent is int sp)
            {
                var v = Math.Clamp(sp, 0, 100);
                if (rec.MinShieldPct is null || v < rec.MinShieldPct)
                    rec.MinShieldPct = v;
            }
            if (tel.HullPercent is int hull)
            {
                var v = Math.Clamp(hull, 0, 100);
                if (rec.MinHullPct is null || v < rec.MinHullPct)
                    rec.MinHullPct = v;
            }

            _dirty = true;
        }
    }

    /// <summary>
    /// Applies one tactical event to the sender's record. Kills, combat and alerts count only when
    /// the summary text ties them to this operator.
    /// </summary>
    public void RecordTacticalEvent(Guid senderId, string senderName, RelayTacticalEvent ev)
    {
        if (senderId == Guid.Empty)
            return;

        lock (_lock)
        {
            // Count each event only once.
            if (ev.EventId != Guid.Empty && !_seenEventIds.Add(ev.EventId))
                return;
            // Once more than 1024 ids are held, the set is emptied, so duplicates are caught only
            // among ids added since the last clear. Events with an empty EventId are never
            // checked.
            if (_seenEventIds.Count > 1024)
                _seenEventIds.Clear();

            // A non-blank Reporter in the event wins over senderName. GetOrCreateLocked renames an
            // existing record to it.
            var reporter = string.IsNullOrWhiteSpace(ev.Reporter) ? senderName : ev.Reporter;
            var rec = GetOrCreateLocked(senderId, reporter);
            rec.LastSeenUtc = DateTime.UtcNow;

            // Summary is upper-cased before parsing, and the stored event text uses the same form.
            var summary = string.IsNullOrWhiteSpace(ev.Summary) ? "EVENT" : ev.Summary.Trim().ToUpperInvariant();
            var ship = _currentShip.TryGetValue(senderId, out var currentShip) && !string.IsNullOrWhiteSpace(currentShip)
                ? currentShip
                : null;

            // Kinds not listed here, or whose guard fails, change no counter but still refresh
            // LastSeenUtc and mark the store dirty.
            switch ((RelayTacticalEventKind)ev.Kind)
            {
                // Counted when the killer text before " DESTROYED " matches one of the operator's
                // names, or when no killer can be parsed.
                case RelayTacticalEventKind.PvpKill when KillerMatchesSender(summary, rec.Name, rec.InGameName, senderName, reporter):
                    rec.PvpKills++;
                    rec.CurrentKillStreak++;
                    if (rec.CurrentKillStreak > rec.BestKillStreak)
                        rec.BestKillStreak = rec.CurrentKillStreak;
                    if (ship != null)
                        GetOrCreateShipStatLocked(rec, ship).PvpKills++;
                    // For example, "ALPHA DESTROYED BRAVO (ARGO MPCV)" gives victim "BRAVO" and
                    // ship "ARGO MPCV", keyed under "BRAVO". With no victim name but a known ship,
                    // the key becomes "UNKNOWN (ARGO MPCV)".
                    var (victim, victimShip) = ExtractVictimAndShip(summary);
                    var victimName = string.IsNullOrWhiteSpace(victim) ? "UNKNOWN" : victim;
                    var victimShipName = string.IsNullOrWhiteSpace(victimShip) ? "UNKNOWN" : victimShip;
                    var key = !string.Equals(victimName, "UNKNOWN", StringComparison.OrdinalIgnoreCase)
                        ? victimName
                        : !string.Equals(victimShipName, "UNKNOWN", StringComparison.OrdinalIgnoreCase)
                            ? "UNKNOWN (" + victimShipName + ")"
                            : "UNKNOWN";
                    rec.PvpVictims[key] = rec.PvpVictims.GetValueOrDefault(key) + 1;
                    // The ledger is newest-first. KillerShip falls back to "ON FOOT" when no
                    // current ship is known.
                    rec.PvpKillLedger.Insert(0, new RelayPvpKillRecord
                    {
                        TimestampUtc = DateTime.UtcNow,
                        Victim = victimName,
                        VictimShip = victimShipName,
                        KillerShip = ship ?? "ON FOOT"
                    });
                    while (rec.PvpKillLedger.Count > MaxPvpKillLedgerEntries)
                        rec.PvpKillLedger.RemoveAt(rec.PvpKillLedger.Count - 1);
                    AddEventLocked(rec, "PVP KILL", summary);
                    break;
                // Ship kills bump only ShipKills and log an event. They leave the streak and
                // per-ship stats untouched.
                case RelayTacticalEventKind.ShipKill when KillerMatchesSender(summary, rec.Name, rec.InGameName, senderName, reporter):
                    rec.ShipKills++;
                    AddEventLocked(rec, "SHIP KILL", summary);
                    break;
                // AI kills extend the same kill streak that PvP kills use.
                case RelayTacticalEventKind.Kill when KillerMatchesSender(summary, rec.Name, rec.InGameName, senderName, reporter):
                    rec.AiKills++;
                    rec.CurrentKillStreak++;
                    if (rec.CurrentKillStreak > rec.BestKillStreak)
                        rec.BestKillStreak = rec.CurrentKillStreak;
                    if (ship != null)
                        GetOrCreateShipStatLocked(rec, ship).AiKills++;
                    AddEventLocked(rec, "AI KILL", summary);
                    break;
                // Casualty has no guard, so every casualty this sender reports is its death. It
                // resets the streak and the current life time.
                case RelayTacticalEventKind.Casualty:
                    rec.Deaths++;
                    rec.CurrentKillStreak = 0;
                    rec.CurrentLifeSeconds = 0;
                    if (ship != null)
                        GetOrCreateShipStatLocked(rec, ship).Deaths++;
                    AddEventLocked(rec, "CASUALTY", summary);
                    break;
                // Combat and alerts are attributed through SummaryInvolvesSender rather than
                // killer matching.
                case RelayTacticalEventKind.Combat when SummaryInvolvesSender(summary, rec.Name, rec.InGameName, senderName, reporter):
                    rec.CombatEngagements++;
                    AddEventLocked(rec, "COMBAT", summary);
                    break;
                case RelayTacticalEventKind.Alert when SummaryInvolvesSender(summary, rec.Name, rec.InGameName, senderName, reporter):
                    rec.Alerts++;
                    AddEventLocked(rec, "ALERT", summary);
                    break;
                // Hostile QT contacts are counted unconditionally.
                case RelayTacticalEventKind.HostileQt:
                    rec.ContactQt++;
                    AddEventLocked(rec, "CONTACT QT", summary);
                    break;
            }

            _dirty = true;
        }
    }

    /// <summary>
    /// For example, "drake cutlass" becomes "DRAKE CUTLASS", which starts with "DRAKE ", so it
    /// returns true. "DRAKEN" does not match because every prefix ends in a space.
    /// </summary>
    private static bool IsLikelyShipName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        var v = value.Trim().ToUpperInvariant();
        foreach (var prefix in KnownShipPrefixes)
        {
            if (v.StartsWith(prefix, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    /// <summary>
    /// When the summary has no parenthesized ship but the victim text looks like a ship, the text
    /// is moved into the ship slot. Both values fall back to "UNKNOWN" when empty.
    /// </summary>
    private static (string Victim, string Ship) ExtractVictimAndShip(string summary)
    {
        var victim = ExtractVictimName(summary);
        var ship = ExtractVictimShip(summary);

        // If the victim token looks like a ship, treat it as ship data.
        if (string.IsNullOrWhiteSpace(ship) && IsLikelyShipName(victim))
        {
            // Truncated to 32 characters, the same limit ExtractVictimShip uses.
            ship = victim.Length > 32 ? victim[..32].Trim() : victim;
            victim = "UNKNOWN";
        }

        if (string.IsNullOrWhiteSpace(victim))
            victim = "UNKNOWN";
        if (string.IsNullOrWhiteSpace(ship))
            ship = "UNKNOWN";

        return (victim, ship);
    }

    private static string ExtractVictimName(string summary)
    {
        if (string.IsNullOrWhiteSpace(summary))
            return "";

        // Markers are tried in this order, and the first one found wins, not the earliest in the
        // text. In "A -> B KILLED C", " KILLED " is tried before " -> ", so the victim is "C".
        string[] markers = { " DESTROYED ", " KILLED ", " -> ", " → " };
        var victim = "";
        foreach (var marker in markers)
        {
            var i = summary.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (i >= 0)
            {
                victim = summary[(i + marker.Length)..].Trim();
                break;
            }
        }

        if (string.IsNullOrWhiteSpace(victim))
            return "";

        // Trim optional trailing details, e.g. "(ARGO MPCV)", "// endpoint detail"
        var paren = victim.IndexOf('(');
        // paren > 0 keeps text that starts with '(' intact instead of reducing it to nothing.
        if (paren > 0)
            victim = victim[..paren].Trim();

        var detail = victim.IndexOf(" //", StringComparison.Ordinal);
        if (detail > 0)
            victim = victim[..detail].Trim();

        // Single characters and a literal UNKNOWN are rejected as empty. Longer names are cut to
        // 40 characters.
        if (victim.Length < 2 || victim.Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase))
            return "";
        return victim.Length > 40 ? victim[..40].Trim() : victim;
    }

    private static string ExtractVictimShip(string summary)
    {
        if (string.IsNullOrWhiteSpace(summary))
            return "";

        // Prefer the final parenthesized token as ship designation.
        var open = summary.LastIndexOf('(');
        var close = summary.LastIndexOf(')');
        if (open < 0 || close <= open + 1)
            return "";

        var ship = summary[(open + 1)..close].Trim().ToUpperInvariant();
        // Status words in parentheses are not ship names, so they produce an empty ship.
        if (string.IsNullOrWhiteSpace(ship) ||
            ship is "DESTROYED" or "SOFT DEATH" or "KILLED")
            return "";

        return ship.Length > 32 ? ship[..32].Trim() : ship;
    }

    /// <summary>
    /// Attributes a kill unless the summary names a killer that does not match this operator
    /// (name, in-game name, sender name or reporter).
    /// </summary>
    private static bool KillerMatchesSender(string summary, string recName, string? inGameName, string senderName, string? reporter)
    {
        // idx <= 0 covers both a missing marker and a marker at the very start, and either case
        // attributes the kill. Summaries using KILLED or arrows therefore always count.
        var idx = summary.IndexOf(" DESTROYED ", StringComparison.OrdinalIgnoreCase);
        if (idx <= 0)
            return true;

        var killer = summary[..idx].Trim();
        if (string.IsNullOrWhiteSpace(killer))
            return true;

        // For example, "BRAVO DESTROYED CHARLIE" with names ALPHA/ALPHA_1 returns false; the kill
        // is not counted.
        return MatchesName(killer, recName)
               || MatchesName(killer, inGameName)
               || MatchesName(killer, senderName)
               || MatchesName(killer, reporter);
    }

    private static bool MatchesName(string killer, string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
            return false;

        var c = candidate.Trim();
        // Compares case-insensitively, and again with underscores read as spaces, so "Red_Fox"
        // matches "RED FOX".
        return string.Equals(killer, c, StringComparison.OrdinalIgnoreCase)
               || string.Equals(killer.Replace('_', ' '), c.Replace('_', ' '), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For narrative events (combat, alerts), attribute when the summary names no parties
    /// or mentions this operator by any known name.
    /// </summary>
    private static bool SummaryInvolvesSender(string summary, string recName, string? inGameName, string senderName, string? reporter)
    {
        // A summary with no party marker is taken to concern the sender. KILLED is not checked
        // here, unlike ExtractVictimName.
        if (summary.IndexOf(" DESTROYED ", StringComparison.OrdinalIgnoreCase) < 0 &&
            summary.IndexOf(" -> ", StringComparison.OrdinalIgnoreCase) < 0 &&
            summary.IndexOf(" → ", StringComparison.OrdinalIgnoreCase) < 0)
            return true;

        // Underscores in the summary become spaces. ContainsName then tries each candidate both
        // raw and with underscores replaced.
        var normalizedSummary = summary.Replace('_', ' ');
        return ContainsName(normalizedSummary, recName)
               || ContainsName(normalizedSummary, inGameName)
               || ContainsName(normalizedSummary, senderName)
               || ContainsName(normalizedSummary, reporter);
    }

    private static bool ContainsName(string summary, string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
            return false;

        var c = candidate.Trim();
        return summary.Contains(c, StringComparison.OrdinalIgnoreCase)
               || summary.Contains(c.Replace('_', ' '), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Serializes under the lock, and compresses after releasing it. Only the 128 most recently
    /// seen players are included.
    /// </summary>
    public byte[] ExportGzipJson()
    {
        string json;
        lock (_lock)
        {
            json = JsonSerializer.Serialize(new RelayStatisticsSnapshot
            {
                Version = 1,
                SavedUtc = DateTime.UtcNow,
                Players = _byClientId.Values.OrderByDescending(p => p.LastSeenUtc).Take(128).ToList()
            }, WireJsonOptions);
        }

        var raw = Encoding.UTF8.GetBytes(json);
        using var ms = new MemoryStream();
        // The gzip stream is disposed before ToArray so all compressed data is written. leaveOpen
        // keeps the MemoryStream readable.
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest, leaveOpen: true))
            gz.Write(raw, 0, raw.Length);
        return ms.ToArray();
    }

    /// <summary>
    /// Used for the saved file and for Load, which reads property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Compact form for ExportGzipJson, where size matters more than readability.
    /// </summary>
    private static readonly JsonSerializerOptions WireJsonOptions = new()
    {
        WriteIndented = false
    };

    /// <summary>
    /// Removes the record and its transient state, then flushes at once so the removal reaches
    /// disk. Seen event ids are kept.
    /// </summary>
    public void ResetPlayer(Guid clientId)
    {
        if (clientId == Guid.Empty)
            return;

        lock (_lock)
        {
            _byClientId.Remove(clientId);
            _wasInQt.Remove(clientId);
            _wasTalking.Remove(clientId);
            _currentShip.Remove(clientId);
            _dirty = true;
        }

        FlushIfDirty();
    }

    /// <summary>
    /// Clears every collection, seen event ids included, and writes the now-empty store straight
    /// away.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            _byClientId.Clear();
            _wasInQt.Clear();
            _wasTalking.Clear();
            _currentShip.Clear();
            _seenEventIds.Clear();
            _dirty = true;
        }

        FlushIfDirty();
    }

    public void FlushIfDirty()
    {
        string json;
        try
        {
            lock (_lock)
            {
                // Nothing changed since the last successful save, so there is nothing to write.
                if (!_dirty)
                    return;
                // Cleared before writing, so any change made during the write marks the store
                // dirty again for the next tick.
                _dirty = false;
                json = JsonSerializer.Serialize(new RelayStatisticsSnapshot
                {
                    Version = 1,
                    SavedUtc = DateTime.UtcNow,
                    Players = _byClientId.Values
                        .OrderByDescending(p => p.LastSeenUtc)
                        .Take(128)
                        .ToList()
                }, JsonOptions);
            }

            lock (_saveLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
                // Writing to a temp file and then moving it over the target means an interrupted
                // write leaves the previous file in place.
                var tmp = _filePath + ".tmp";
                File.WriteAllText(tmp, json);
                File.Move(tmp, _filePath, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            // Any failure marks the store dirty again so the next timer tick retries, then logs.
            lock (_lock)
                _dirty = true;
            App.Log("RELAY STATS SAVE", ex);
        }
    }

    private void Load()
    {
        try
        {
            // No file means the store starts empty.
            if (!File.Exists(_filePath))
                return;
            var json = File.ReadAllText(_filePath);
            var snap = JsonSerializer.Deserialize<RelayStatisticsSnapshot>(json, JsonOptions);
            if (snap?.Players == null)
                return;

            lock (_lock)
            {
                foreach (var p in snap.Players)
                {
                    // Entries without a usable id are skipped.
                    if (p == null || p.ClientId == Guid.Empty)
                        continue;
                    // Null collections are replaced, so the recorders never need null checks.
                    p.Name ??= "";
                    p.ShipsFlown ??= new List<string>();
                    p.ShipSeconds ??= new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                    p.ShipStats ??= new Dictionary<string, RelayShipStatData>(StringComparer.OrdinalIgnoreCase);
                    p.LocationsVisited ??= new List<string>();
                    p.RecentEvents ??= new List<RelayPlayerStatEventData>();
                    p.PvpVictims ??= new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    p.PvpKillLedger ??= new List<RelayPvpKillRecord>();
                    // A missing FirstSeenUtc is backfilled from LastSeenUtc, or from now if both
                    // are unset.
                    if (p.FirstSeenUtc == default)
                        p.FirstSeenUtc = p.LastSeenUtc == default ? DateTime.UtcNow : p.LastSeenUtc;
                    // A repeated id overwrites the earlier entry.
                    _byClientId[p.ClientId] = p;
                }
            }
        }
        catch (Exception ex)
        {
            // Read or parse failures are logged, and the store keeps whatever was added before the
            // error.
            App.Log("RELAY STATS LOAD", ex);
        }
    }

    /// <summary>
    /// The caller must hold _lock. A blank name becomes "OPERATOR" for new records; for existing
    /// ones a non-blank name replaces the stored name.
    /// </summary>
    private RelayPlayerStatData GetOrCreateLocked(Guid clientId, string name)
    {
        if (!_byClientId.TryGetValue(clientId, out var rec))
        {
            rec = new RelayPlayerStatData
            {
                ClientId = clientId,
                Name = string.IsNullOrWhiteSpace(name) ? "OPERATOR" : name.Trim(),
                LastSeenUtc = DateTime.UtcNow
            };
            _byClientId[clientId] = rec;
        }
        else if (!string.IsNullOrWhiteSpace(name))
        {
            rec.Name = name.Trim();
        }

        return rec;
    }

    private static RelayShipStatData GetOrCreateShipStatLocked(RelayPlayerStatData rec, string ship)
    {
        // Keys are trimmed and upper-cased to match the ship names stored elsewhere.
        var key = ship.Trim().ToUpperInvariant();
        if (!rec.ShipStats.TryGetValue(key, out var stat))
        {
            stat = new RelayShipStatData { Ship = key };
            rec.ShipStats[key] = stat;
        }

        return stat;
    }

    private static void AddEventLocked(RelayPlayerStatData rec, string kind, string summary)
    {
        // Newest-first, timestamped in UTC text, and capped at MaxRecentEvents.
        rec.RecentEvents.Insert(0, new RelayPlayerStatEventData
        {
            TimeText = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
            Kind = kind,
            Summary = summary
        });
        while (rec.RecentEvents.Count > MaxRecentEvents)
            rec.RecentEvents.RemoveAt(rec.RecentEvents.Count - 1);
    }

    /// <summary>
    /// Builds the copy under the lock, duplicating every nested collection, so callers can read and
    /// hold it without sharing state with the store. Unlike saving, it includes all players.
    /// </summary>
    public RelayStatisticsSnapshot GetSnapshotCopy()
    {
        lock (_lock)
        {
            var list = new List<RelayPlayerStatData>(_byClientId.Count);
            foreach (var p in _byClientId.Values)
            {
                var shipStats = new Dictionary<string, RelayShipStatData>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in p.ShipStats)
                {
                    shipStats[kv.Key] = new RelayShipStatData
                    {
                        Ship = kv.Value.Ship,
                        FlightSeconds = kv.Value.FlightSeconds,
                        PvpKills = kv.Value.PvpKills,
                        AiKills = kv.Value.AiKills,
                        Deaths = kv.Value.Deaths
                    };
                }

                list.Add(new RelayPlayerStatData
                {
                    ClientId = p.ClientId,
                    Name = p.Name,
                    InGameName = p.InGameName,
                    FirstSeenUtc = p.FirstSeenUtc,
                    LastSeenUtc = p.LastSeenUtc,
                    SessionsCount = p.SessionsCount,
                    PvpKills = p.PvpKills,
                    ShipKills = p.ShipKills,
                    AiKills = p.AiKills,
                    Deaths = p.Deaths,
                    CurrentKillStreak = p.CurrentKillStreak,
                    BestKillStreak = p.BestKillStreak,
                    CombatEngagements = p.CombatEngagements,
                    Alerts = p.Alerts,
                    ContactQt = p.ContactQt,
                    PvpVictims = new Dictionary<string, int>(p.PvpVictims, StringComparer.OrdinalIgnoreCase),
                    PvpKillLedger = p.PvpKillLedger.Select(k => new RelayPvpKillRecord
                    {
                        TimestampUtc = k.TimestampUtc,
                        Victim = k.Victim,
                        VictimShip = k.VictimShip,
                        KillerShip = k.KillerShip
                    }).ToList(),
                    CurrentLifeSeconds = p.CurrentLifeSeconds,
                    LongestLifeSeconds = p.LongestLifeSeconds,
                    ShipSeconds = new Dictionary<string, double>(p.ShipSeconds, StringComparer.OrdinalIgnoreCase),
                    ShipStats = shipStats,
                    LocationsVisited = new List<string>(p.LocationsVisited),
                    FlightSeconds = p.FlightSeconds,
                    QtSeconds = p.QtSeconds,
                    QtJumps = p.QtJumps,
                    LastShip = p.LastShip,
                    LastRole = p.LastRole,
                    LastLocation = p.LastLocation,
                    ShipsFlown = new List<string>(p.ShipsFlown),
                    MinHealthPct = p.MinHealthPct,
                    PeakHeartRateBpm = p.PeakHeartRateBpm,
                    MinShieldPct = p.MinShieldPct,
                    MinHullPct = p.MinHullPct,
                    OnlineSeconds = p.OnlineSeconds,
                    TalkSeconds = p.TalkSeconds,
                    Transmissions = p.Transmissions,
                    RecentEvents = p.RecentEvents.Select(e => new RelayPlayerStatEventData
                    {
                        TimeText = e.TimeText,
                        Kind = e.Kind,
                        Summary = e.Summary
                    }).ToList()
                });
            }

            return new RelayStatisticsSnapshot
            {
                Version = 1,
                SavedUtc = DateTime.UtcNow,
                Players = list
            };
        }
    }

    public void Dispose()
    {
        // The timer is stopped first so no new ticks start, then one last flush writes any pending
        // changes.
        _saveTimer.Dispose();
        FlushIfDirty();
    }

}
