/*
 * Tails a game's text log and turns its lines into a live state snapshot plus queues of state,
 * combat, quantum-travel, vicinity, hostile-sighting and aggressor events. A caller invokes Poll
 * repeatedly; each call resolves the log path, reads only the bytes appended since the stored
 * offset, splits them into complete lines and feeds each one to ParseLine. ParseLine updates the
 * shared snapshot and private caches and appends to the pending queues. Poll hands back the state
 * and combat queues through out parameters, while the vicinity, sighting and aggressor queues wait
 * for their Drain methods. Every public instance method takes the same lock, and a new path,
 * truncation, file replacement or ResetAndReparse clears all derived state and rereads from byte
 * zero.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using dorvonix.Models;

namespace dorvonix.Services;

public sealed partial class StarCitizenGameLogService
{
    /// <summary>
    /// Caps on the state and combat queues between two Poll calls. AddStateChange and
    /// AddCombatEvent drop the oldest entries beyond these, so a large backlog read in one poll
    /// keeps only its newest 150 state entries and 120 combat entries.
    /// </summary>
    private const int MaxStateEvents = 150;
    private const int MaxCombatEvents = 120;

    /// <summary>
    /// A single snapshot instance that parsing mutates in place and that State exposes. Resets
    /// assign every field instead of replacing the object, so a caller holding the reference keeps
    /// seeing current values.
    /// </summary>
    private readonly GameLogStateSnapshot _state = new();
    /// <summary>
    /// Filled by ParseLine during one Poll, then handed out and cleared at the end of that same
    /// Poll.
    /// </summary>
    private readonly List<GameLogEntry> _pendingStateChanges = new();
    private readonly List<GameLogEntry> _pendingCombatEvents = new();
    /// <summary>
    /// These queues are filled while parsing but emptied only by the matching Drain method, so they
    /// persist across polls until drained. Sightings and aggressor attacks are capped at 32 each;
    /// the two vicinity queues have no cap here.
    /// </summary>
    private readonly List<QtVicinityEvent> _pendingQtVicinity = new();
    private readonly List<CombatVicinityEvent> _pendingCombatVicinity = new();
    private readonly List<HostileSightingEvent> _pendingHostileSightings = new();
    private readonly List<AggressorAttackEvent> _pendingAggressorAttacks = new();
    /// <summary>
    /// Wall-clock time of the last queued attack per upper-cased attacker. TryRecordAggressorAttack
    /// uses it to suppress repeats within 6 seconds.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastAggressorUtc =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Vehicle entity ids already credited to VehiclesDestroyed, so a soft death and a later full
    /// destruction of the same id count once.
    /// </summary>
    private readonly HashSet<string> _countedVehicleKills = new(StringComparer.Ordinal);
    /// <summary>
    /// Player GEID to handle, learned from owner-removed, death and destruction lines.
    /// Destroyed-vehicle lines that carry only GEIDs use it to name the victim. The whole map is
    /// cleared when it reaches 512 entries.
    /// </summary>
    private readonly Dictionary<string, string> _knownPlayerHandlesByGeid =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Friendly handles, each stored both as given and with underscores turned into spaces, so
    /// IsFriendlyPlayer matches either spelling. SetFriendlies replaces these sets as a whole.
    /// </summary>
    private readonly HashSet<string> _friendlyHandles = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _friendlyGeids = new(StringComparer.Ordinal);
    /// <summary>
    /// Friendly vehicle entity id to the friend's label. It classifies QT arrivals and vehicle
    /// destructions, and identifies the victims of hit lines.
    /// </summary>
    private readonly Dictionary<string, string> _friendlyVehicleIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Watchlist handles in upper case; the set also ignores case. While it is empty, ParseLine
    /// skips the watchlist scan entirely.
    /// </summary>
    private readonly HashSet<string> _hostileHandles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Vehicle entity id to hostile handle, filled from watchlist sightings and from aggressor
    /// lines and capped at 128 entries. It lets a QT arrival of that id be reported as a hostile
    /// arrival.
    /// </summary>
    private readonly Dictionary<string, string> _hostileVehicleIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Wall-clock time of the last queued sighting per handle, which enforces an 8 second gap in
    /// RecordHostileSighting.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastHostileSightingUtc =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Current item per loadout slot name as returned by MapLoadoutSlot. It is the source for
    /// BuildLoadoutSummary and for detecting a changed slot.
    /// </summary>
    private readonly Dictionary<string, string> _loadoutSlots =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Entity id to cleaned location name, taken from planet, zone-host and location-container
    /// lines. It is cleared on a shard change, on menu and on quit, because the ids only hold
    /// within one shard session.
    /// </summary>
    private readonly Dictionary<string, string> _planetEntityNames = new(StringComparer.Ordinal);

    /// <summary>
    /// Names guessed for quantum destination ids by TryLearnPendingQtDestination. Lookups check
    /// _planetEntityNames first, and a later authoritative name for the same id removes the guess.
    /// </summary>
    private readonly Dictionary<string, string> _learnedEntityNames = new(StringComparer.Ordinal);
    /// <summary>
    /// Entity id of the vehicle the local player controls, set from route calculation and from
    /// control-token grants. Arrival and destruction lines are compared against it to tell local
    /// events from others.
    /// </summary>
    private string _activeVehicleEntityId = "";
    /// <summary>
    /// Owner and ship name taken from a joined-channel notification. While the owner is set,
    /// releasing a seat keeps the player on board instead of putting them on foot.
    /// </summary>
    private string _boardedShipOwner = "";
    private string _boardedShipName = "";
    /// <summary>
    /// Quantum route bookkeeping: the projected start location in upper case, the destination
    /// display name, and a raw destination id still waiting for a name (only ids of 6 or more
    /// characters).
    /// </summary>
    private string _lastQtStartLocation = "";
    private string _lastQtDestName = "";
    private string _pendingQtDestId = "";
    /// <summary>
    /// Path currently tailed; empty means no log was found.
    /// </summary>
    private string _resolvedLogPath = "";
    /// <summary>
    /// Byte position just past the last complete line consumed; the next Poll reads from here.
    /// </summary>
    private long _fileOffset;
    /// <summary>
    /// Creation time recorded at the first read of the current file. A different creation time
    /// later means the file was replaced and triggers a reset. MinValue means no time has been
    /// recorded yet.
    /// </summary>
    private DateTime _lastCreationUtc = DateTime.MinValue;
    /// <summary>
    /// Deadline set 12 seconds after a local QT arrival at an unnamed point; until then, location
    /// lines may name that point. Null when no naming is pending.
    /// </summary>
    private DateTimeOffset? _awaitingArrivalLearnUntilUtc;
    /// <summary>
    /// Start of the current quantum trip. It is set when the route is plotted and moved to the
    /// departure time when transit is detected; arrival duration is measured from it.
    /// </summary>
    private DateTimeOffset? _qtRoutePlottedUtc;
    /// <summary>
    /// Log-time throttles. The last self death stops corpse recovery from counting a second death
    /// within 15 seconds, the last corpse recovery enforces a 10 second gap, and the last loadout
    /// entry enforces a 3 second gap.
    /// </summary>
    private DateTimeOffset _lastSelfDeathUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastCorpseRecoveryUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastLoadoutLogUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Executable path from SetGameExePath, normalized to null when blank. The tick count below
    /// stamps the last path resolution, so resolution is retried at most every 8 seconds while the
    /// log is missing.
    /// </summary>
    private string? _gameExePath;
    private long _lastPathResolveMs;
    /// <summary>
    /// Guards all mutable fields. Every public instance method except State locks it, and the
    /// private methods assume it is already held.
    /// </summary>
    private readonly object _pollSync = new();

    /// <summary>
    /// Returns the live snapshot itself, the same object that Poll and the setters mutate, not a
    /// copy.
    /// </summary>
    public GameLogStateSnapshot State => _state;

    /// <summary>
    /// Re-resolves the log location at once when the path changes. A reset happens only if the
    /// resolved log differs, so passing the same path again, or another path that maps to the same
    /// log, keeps the offset and all parsed state.
    /// </summary>
    public void SetGameExePath(string? exePath)
    {
        var normalized = string.IsNullOrWhiteSpace(exePath) ? null : exePath.Trim();
        lock (_pollSync)
        {
            if (string.Equals(_gameExePath, normalized, StringComparison.OrdinalIgnoreCase))
                return;
            _gameExePath = normalized;
            // Zeroing the stamp makes the next Poll pass its 8 second retry check immediately if
            // the file is missing.
            _lastPathResolveMs = 0;
            var resolved = ResolveLogPath(normalized);
            if (!string.Equals(_resolvedLogPath, resolved, StringComparison.OrdinalIgnoreCase))
                ResetForPath(resolved);
        }
    }

    /// <summary>
    /// Consumes new log text and reports whether anything changed. Returns true when at least one
    /// line was parsed or an entry was produced. It also returns true once when a file that was
    /// found disappears, so the caller can refresh FileFound. Both out lists are new instances on
    /// every call and are empty when nothing was produced.
    /// </summary>
    public bool Poll(out List<GameLogEntry> newStateChanges, out List<GameLogEntry> newCombatEvents)
    {
        newStateChanges = new List<GameLogEntry>();
        newCombatEvents = new List<GameLogEntry>();

        lock (_pollSync)
        {
            var tick = Environment.TickCount64;
            // Resolution runs when no path is known, or when the known file is missing and at
            // least 8000 ms have passed since the last attempt. A file that still exists is not
            // re-resolved here, so a newer log elsewhere is not picked up while the current one
            // remains.
            var needsPathRefresh =
                string.IsNullOrWhiteSpace(_resolvedLogPath)
                || (!File.Exists(_resolvedLogPath) && tick - _lastPathResolveMs >= 8000);

            if (needsPathRefresh)
            {
                _lastPathResolveMs = tick;
                var resolved = ResolveLogPath(_gameExePath);
                if (!string.Equals(_resolvedLogPath, resolved, StringComparison.OrdinalIgnoreCase))
                    ResetForPath(resolved);
            }

            // With no usable file, returning the old FileFound value reports the found-to-missing
            // change exactly once; later polls return false.
            if (string.IsNullOrWhiteSpace(_resolvedLogPath) || !File.Exists(_resolvedLogPath))
            {
                var hadFile = _state.FileFound;
                _state.FileFound = false;
                _state.LogPath = _resolvedLogPath;
                return hadFile;
            }

            _state.FileFound = true;
            _state.LogPath = _resolvedLogPath;

            try
            {
                var info = new FileInfo(_resolvedLogPath);
                if (!info.Exists)
                    return false;

                // Resets when the file shrank below the consumed offset (truncated or rewritten)
                // or its creation time differs from the recorded one (replaced). && binds tighter
                // than ||, so the creation check applies only once a time is recorded. After a
                // reset the offset is 0 and the whole file is reparsed in this same call.
                if (info.Length < _fileOffset || _lastCreationUtc != DateTime.MinValue
                    && info.CreationTimeUtc != _lastCreationUtc)
                {
                    ResetStateKeepPath();
                    _lastCreationUtc = info.CreationTimeUtc;
                }
                else if (_lastCreationUtc == DateTime.MinValue)
                {
                    _lastCreationUtc = info.CreationTimeUtc;
                }

                var available = info.Length - _fileOffset;
                if (available <= 0)
                    return false;

                // Opened with ReadWrite and Delete sharing so the game can keep writing to the
                // file, or rotate and delete it, while it is being read.
                using var stream = new FileStream(
                    _resolvedLogPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                stream.Seek(_fileOffset, SeekOrigin.Begin);

                // At most 16 MiB is read per poll, so a larger backlog is consumed over several
                // polls. Example: 40 MiB of new data takes three polls of 16, 16 and 8 MiB, each
                // cut back to its last newline.
                var readCount = (int)Math.Min(available, 16 * 1024 * 1024);
                var buffer = new byte[readCount];
                var totalRead = 0;
                while (totalRead < readCount)
                {
                    var n = stream.Read(buffer, totalRead, readCount - totalRead);
                    if (n <= 0)
                        break;
                    totalRead += n;
                }

                if (totalRead <= 0)
                    return false;

                // Only complete lines are consumed. Text after the last newline stays unread and
                // the offset stops before it, so a line the game is still writing is parsed whole
                // on a later poll. A chunk with no newline consumes nothing.
                var lastNewline = Array.LastIndexOf(buffer, (byte)'\n', totalRead - 1);
                if (lastNewline < 0)
                    return false;

                var completeEnd = lastNewline + 1;
                // A UTF-8 byte order mark is stripped only at the very start of the file. The
                // offset still advances over those 3 bytes because completeEnd counts them.
                var bomSkip = _fileOffset == 0
                    && completeEnd >= 3
                    && buffer[0] == 0xEF
                    && buffer[1] == 0xBB
                    && buffer[2] == 0xBF
                    ? 3
                    : 0;

                var text = Encoding.UTF8.GetString(buffer, bomSkip, completeEnd - bomSkip);
                _fileOffset += completeEnd;

                var parsedLine = false;
                using var reader = new StringReader(text);
                // StringReader splits on \n, \r\n and \r, so a trailing \r from Windows line
                // endings never reaches ParseLine.
                while (reader.ReadLine() is { } line)
                {
                    parsedLine = true;
                    _state.LinesParsed++;
                    ParseLine(line);
                }

                // Only the state and combat queues are handed over here; the other queues wait for
                // their Drain methods.
                if (_pendingStateChanges.Count > 0)
                {
                    newStateChanges.AddRange(_pendingStateChanges);
                    _pendingStateChanges.Clear();
                }

                if (_pendingCombatEvents.Count > 0)
                {
                    newCombatEvents.AddRange(_pendingCombatEvents);
                    _pendingCombatEvents.Clear();
                }

                return parsedLine || newStateChanges.Count > 0 || newCombatEvents.Count > 0;
            }
            catch
            {
                // If ParseLine throws, the offset has already moved past the whole chunk, and
                // entries already queued stay pending for the next poll.
                return false;
            }
        }
    }

    /// <summary>
    /// Replaces the whole friendly set. Vehicle ids starting with '@' are skipped, because that is
    /// the shape of the boarded-channel tags built by FormatBoardedChannelTag rather than an entity
    /// id. A vehicle id maps to the trimmed handle, or to DisplayName when the handle is blank.
    /// </summary>
    public void SetFriendlies(IReadOnlyList<FriendlyPlayerIdentity> friendlies)
    {
        lock (_pollSync)
        {
            _friendlyHandles.Clear();
            _friendlyGeids.Clear();
            _friendlyVehicleIds.Clear();
            foreach (var f in friendlies)
            {
                if (!string.IsNullOrWhiteSpace(f.ScHandle))
                {
                    var h = f.ScHandle.Trim();
                    _friendlyHandles.Add(h);
                    _friendlyHandles.Add(h.Replace('_', ' '));
                }

                if (!string.IsNullOrWhiteSpace(f.ScGeid))
                    _friendlyGeids.Add(f.ScGeid.Trim());
                if (!string.IsNullOrWhiteSpace(f.ScVehicleId))
                {
                    var vid = f.ScVehicleId.Trim();
                    if (!vid.StartsWith('@'))
                    {
                        var label = !string.IsNullOrWhiteSpace(f.ScHandle)
                            ? f.ScHandle.Trim()
                            : f.DisplayName;
                        _friendlyVehicleIds[vid] = label;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Replaces the watchlist. An empty list also forgets every hostile vehicle id and sighting
    /// throttle. Otherwise, vehicle ids whose recorded handle is no longer listed are removed,
    /// including ids recorded for aggressors who were never on the list.
    /// </summary>
    public void SetHostileWatchlist(IEnumerable<string> handles)
    {
        lock (_pollSync)
        {
            _hostileHandles.Clear();
            foreach (var raw in handles)
            {
                if (string.IsNullOrWhiteSpace(raw))
                    continue;
                _hostileHandles.Add(raw.Trim().ToUpperInvariant());
            }

            if (_hostileHandles.Count == 0)
            {
                _hostileVehicleIds.Clear();
                _lastHostileSightingUtc.Clear();
                return;
            }

            foreach (var stale in
                _hostileVehicleIds.Where(kv => !_hostileHandles.Contains(kv.Value)).ToList())
            {
                _hostileVehicleIds.Remove(stale.Key);
            }
        }
    }

    /// <summary>
    /// Each Drain method copies the queue and clears it under the lock, so every event goes to
    /// exactly one caller. An empty queue yields a new empty list.
    /// </summary>
    public List<HostileSightingEvent> DrainHostileSightings()
    {
        lock (_pollSync)
        {
            if (_pendingHostileSightings.Count == 0)
                return new List<HostileSightingEvent>();
            var copy = new List<HostileSightingEvent>(_pendingHostileSightings);
            _pendingHostileSightings.Clear();
            return copy;
        }
    }

    public List<AggressorAttackEvent> DrainAggressorAttacks()
    {
        lock (_pollSync)
        {
            if (_pendingAggressorAttacks.Count == 0)
                return new List<AggressorAttackEvent>();
            var copy = new List<AggressorAttackEvent>(_pendingAggressorAttacks);
            _pendingAggressorAttacks.Clear();
            return copy;
        }
    }

    public List<QtVicinityEvent> DrainQtVicinityEvents()
    {
        lock (_pollSync)
        {
            if (_pendingQtVicinity.Count == 0)
                return new List<QtVicinityEvent>();
            var copy = new List<QtVicinityEvent>(_pendingQtVicinity);
            _pendingQtVicinity.Clear();
            return copy;
        }
    }

    public List<CombatVicinityEvent> DrainCombatVicinityEvents()
    {
        lock (_pollSync)
        {
            if (_pendingCombatVicinity.Count == 0)
                return new List<CombatVicinityEvent>();
            var copy = new List<CombatVicinityEvent>(_pendingCombatVicinity);
            _pendingCombatVicinity.Clear();
            return copy;
        }
    }

    /// <summary>
    /// Scans the start of the log for the given executable and returns the last character name
    /// found. Returns null when the file is missing, no name appears or reading fails. It is static
    /// and takes no lock, opening its own shared-read stream and touching no instance state, so it
    /// can run before or alongside polling.
    /// </summary>
    public static string? TryReadLastPlayerHandle(string? gameExePath)
    {
        try
        {
            var logPath = ResolveLogPath(gameExePath);
            if (string.IsNullOrWhiteSpace(logPath) || !File.Exists(logPath))
                return null;

            using var stream = new FileStream(
                logPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // Byte order mark detection lets the reader skip a UTF-8 BOM, unlike the raw byte path
            // in Poll.
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            string? last = null;
            var lines = 0;
            while (reader.ReadLine() is { } line)
            {
                // The post-increment tests the count from before this line, so exactly 8000 lines
                // are examined.
                if (lines++ >= 8000)
                    break;
                if (!line.Contains("<AccountLoginCharacterStatus_Character>", StringComparison.Ordinal))
                    continue;
                var m = CharacterRegex().Match(line);
                if (!m.Success)
                    continue;
                var name = m.Groups["name"].Value.Trim();
                if (!string.IsNullOrWhiteSpace(name))
                    last = name;
            }

            return last;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Rewinds to byte zero and clears all parsed state but keeps the path, so the next Poll
    /// rebuilds everything from the whole file. Friendly and watchlist settings survive because
    /// ResetStateKeepPath leaves them alone.
    /// </summary>
    public void ResetAndReparse()
    {
        lock (_pollSync)
            ResetStateKeepPath();
    }

    /// <summary>
    /// Lets an outside source end a transit that the log never closed. Returns false and changes
    /// nothing unless the status is exactly IN TRANSIT.
    /// </summary>
    public bool ClearActiveQtTransitFromTelemetry()
    {
        lock (_pollSync)
        {
            if (!string.Equals(_state.LastQtStatus, "IN TRANSIT", StringComparison.Ordinal))
                return false;
            ClearActiveQtTransit();
            return true;
        }
    }

    /// <summary>
    /// Adopts a new path and starts it from byte zero with fresh state.
    /// </summary>
    private void ResetForPath(string path)
    {
        _resolvedLogPath = path;
        ResetStateKeepPath();
    }

    /// <summary>
    /// Full reset of everything derived from log content: the offset, creation stamp, every queue,
    /// cache and throttle, and every snapshot field. SessionState becomes OFFLINE and
    /// GameTelemetryStatus NOT DETECTED, and Channel is seeded from the log's folder name until an
    /// Env line overrides it. Friendly, watchlist and executable-path settings are configuration
    /// and are kept.
    /// </summary>
    private void ResetStateKeepPath()
    {
        _fileOffset = 0;
        _lastCreationUtc = DateTime.MinValue;
        _pendingStateChanges.Clear();
        _pendingCombatEvents.Clear();
        _pendingQtVicinity.Clear();
        _pendingCombatVicinity.Clear();
        _pendingHostileSightings.Clear();
        _pendingAggressorAttacks.Clear();
        _lastAggressorUtc.Clear();
        _countedVehicleKills.Clear();
        _knownPlayerHandlesByGeid.Clear();
        _hostileVehicleIds.Clear();
        _lastHostileSightingUtc.Clear();
        _countedVehicleKills.Clear();
        _loadoutSlots.Clear();
        _planetEntityNames.Clear();
        _learnedEntityNames.Clear();
        _activeVehicleEntityId = "";
        _boardedShipOwner = "";
        _boardedShipName = "";
        _lastQtStartLocation = "";
        _lastQtDestName = "";
        _pendingQtDestId = "";
        _awaitingArrivalLearnUntilUtc = null;
        _qtRoutePlottedUtc = null;
        _lastSelfDeathUtc = DateTimeOffset.MinValue;
        _lastCorpseRecoveryUtc = DateTimeOffset.MinValue;
        _lastLoadoutLogUtc = DateTimeOffset.MinValue;
        _state.LogPath = _resolvedLogPath;
        // FileFound is checked again on disk here because the path may have just changed.
        _state.FileFound = !string.IsNullOrWhiteSpace(_resolvedLogPath) && File.Exists(_resolvedLogPath);
        _state.LinesParsed = 0;
        _state.LastEventUtc = null;
        _state.PlayerName = "";
        _state.PlayerGeid = "";
        _state.Channel = InferChannelFromPath(_resolvedLogPath);
        _state.ProductVersion = "";
        _state.Branch = "";
        _state.EnvironmentName = "";
        _state.ShardId = "";
        _state.GameMode = "";
        _state.SessionState = "OFFLINE";
        _state.LifeState = 0;
        _state.ShipHealthState = 0;
        _state.Location = "";
        _state.Jurisdiction = "";
        _state.SpaceStatus = "";
        _state.CurrentZone = "";
        _state.CurrentVehicle = "";
        _state.ActiveVehicleEntityId = "";
        _state.LastNotification = "";
        _state.GameTelemetryStatus = "NOT DETECTED";
        _state.LastQtStatus = "";
        _state.LastQtRoute = "";
        _state.LastQtDestination = "";
        _state.LastQtFuel = "";
        _state.LastQtDuration = "";
        _state.QtTransitStartedUtc = null;
        _state.EquippedLoadout = "";
        _state.LoadoutHelmet = "";
        _state.LoadoutSuit = "";
        _state.LoadoutCore = "";
        _state.LoadoutPack = "";
        _state.LoadoutPrimary = "";
        _state.LoadoutSidearm = "";
        _state.LoadoutTool = "";
        _state.LoadoutMedpen = "";
        _state.Kills = 0;
        _state.Deaths = 0;
        _state.VehiclesDestroyed = 0;
    }

    /// <summary>
    /// Dispatches one log line. Four scans run on every line first: timestamp, hostile watchlist,
    /// owner-removed GEID caching, and aggression against you or allies. After that the first
    /// matching marker wins and the method returns, so the order of the checks below decides which
    /// handler sees a line with several markers. The location-container block is the one marker
    /// that does not return.
    /// </summary>
    private void ParseLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return;

        // Lines without a leading timestamp get the current local time as text and a null UTC
        // value. Handlers then fall back to the wall clock where they need a time.
        var timeText = ExtractTime(line, out var timestampUtc);
        if (timestampUtc is not null)
            _state.LastEventUtc = timestampUtc;

        // Skipped while the watchlist is empty, which avoids a search for each handle on every
        // line.
        if (_hostileHandles.Count > 0)
            ScanLineForHostileWatchlist(line, timeText, timestampUtc);

        // Owner-removed lines only feed the GEID cache and then continue through the dispatch
        // below.
        if (line.Contains("<CEntity::OnOwnerRemoved", StringComparison.Ordinal))
        {
            var own = OwnerRemovedPlayerRegex().Match(line);
            if (own.Success)
                TryCachePlayerGeidHandle(own.Groups["geid"].Value, own.Groups["name"].Value);
        }

        // Runs before the marker dispatch, so hit lines are checked whatever else they contain. It
        // returns early for death and destruction lines, which their own handlers report.
        ScanLineForAggressionAgainstNet(line, timeText, timestampUtc);

        // Version, branch and environment lines are matched in this order. A line holding both
        // 'ProductVersion:' and 'Branch:' only updates the version.
        if (line.Contains("ProductVersion:", StringComparison.Ordinal))
        {
            var m = ProductVersionRegex().Match(line);
            if (m.Success)
                UpdateState("VERSION", _state.ProductVersion, m.Groups[1].Value.Trim(),
                    v => _state.ProductVersion = v, timeText, GameLogSeverity.Info);
            return;
        }

        if (line.Contains("Branch:", StringComparison.Ordinal))
        {
            var m = BranchRegex().Match(line);
            if (m.Success)
                UpdateState("BRANCH", _state.Branch, m.Groups[1].Value.Trim(), v => _state.Branch = v,
                    timeText, GameLogSeverity.Info);
            return;
        }

        // Requires the <Init> tag, so other text containing 'Env:' is not taken as the
        // environment.
        if (line.Contains("Env:", StringComparison.Ordinal) && line.Contains("<Init>", StringComparison.Ordinal))
        {
            var m = EnvRegex().Match(line);
            if (m.Success)
            {
                var env = m.Groups[1].Value.Trim();
                UpdateState("ENV", _state.EnvironmentName, env, v => _state.EnvironmentName = v, timeText,
                    GameLogSeverity.Info);
                // The channel follows the environment prefix: 'ptu' gives PTU, 'eptu' gives EPTU
                // and 'pub' gives LIVE. Any other prefix keeps the folder-derived channel. A value
                // starting with 'eptu' cannot start with 'ptu', so both branches are reachable.
                var chan = env.StartsWith("ptu", StringComparison.OrdinalIgnoreCase)
                    ? "PTU"
                    : env.StartsWith("eptu", StringComparison.OrdinalIgnoreCase)
                        ? "EPTU"
                        : env.StartsWith("pub", StringComparison.OrdinalIgnoreCase)
                            ? "LIVE"
                            : _state.Channel;
                if (!string.IsNullOrEmpty(chan))
                    _state.Channel = chan;
            }
            return;
        }

        // The character line gives both GEID and handle. The GEID is set silently; the name goes
        // through UpdateState, so a change is logged.
        if (line.Contains("<AccountLoginCharacterStatus_Character>", StringComparison.Ordinal))
        {
            var m = CharacterRegex().Match(line);
            if (m.Success)
            {
                _state.PlayerGeid = m.Groups["geid"].Value.Trim();
                UpdateState("PLAYER", _state.PlayerName, m.Groups["name"].Value.Trim(),
                    v => _state.PlayerName = v, timeText, GameLogSeverity.Good);
            }
            return;
        }

        // Shard and game-mode data can share one line, so both are parsed before returning.
        if (line.Contains("ShardId[", StringComparison.Ordinal) || line.Contains("shardId[",
                StringComparison.Ordinal) || line.Contains("shard_id", StringComparison.OrdinalIgnoreCase)
            || line.Contains("<Update Shard Id>", StringComparison.Ordinal))
        {
            var shard = ExtractShardId(line);
            if (!string.IsNullOrEmpty(shard))
            {
                // A switch from one known shard to another makes entity ids invalid and ends any
                // trip in progress. The first shard seen after a reset clears nothing.
                if (!string.IsNullOrWhiteSpace(_state.ShardId)
                    && !string.Equals(_state.ShardId, shard, StringComparison.OrdinalIgnoreCase))
                {
                    ClearShardEntityCaches();
                    ClearActiveQtTransit();
                }

                // local_shard is logged at Info and any other shard at Accent.
                UpdateState("SHARD", _state.ShardId, shard, v => _state.ShardId = v, timeText,
                    shard.Equals("local_shard", StringComparison.OrdinalIgnoreCase)
                        ? GameLogSeverity.Info
                        : GameLogSeverity.Accent);
            }

            var gm = GameModeRegex().Match(line);
            if (gm.Success)
            {
                var gameMode = gm.Groups[1].Value.Trim();
                UpdateState("MODE", _state.GameMode, gameMode, v => _state.GameMode = v, timeText,
                    GameLogSeverity.Info);

                // A mode containing 'Frontend' means the menu. LifeState drops to 0, and all shard
                // and in-game state is cleared.
                var inFrontend = gameMode.Contains("Frontend", StringComparison.OrdinalIgnoreCase);
                var session = inFrontend ? "MENU" : "IN GAME";
                UpdateState("SESSION", _state.SessionState, session, v => _state.SessionState = v, timeText,
                    session == "IN GAME" ? GameLogSeverity.Good : GameLogSeverity.Info);
                _state.LifeState = session == "IN GAME" ? (byte)1 : (byte)0;

                if (session == "MENU")
                {
                    ClearShardEntityCaches();
                    ClearSessionInGameState();
                }
            }
            return;
        }

        // Loading screens and joining the universe set LOADING and end any active transit, because
        // a trip cannot carry across a load.
        if (line.Contains("OpenLoadingScreen", StringComparison.Ordinal)
            || line.Contains("<Join PU>", StringComparison.Ordinal))
        {
            UpdateState("SESSION", _state.SessionState, "LOADING", v => _state.SessionState = v, timeText,
                GameLogSeverity.Warn);
            ClearActiveQtTransit();
            return;
        }

        // Sets IN GAME only outside the frontend and only when not already IN GAME, so a repeated
        // marker logs nothing.
        if (line.Contains("<Context Establisher Done>", StringComparison.Ordinal))
        {
            if (!_state.GameMode.Contains("Frontend", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(_state.SessionState, "IN GAME", StringComparison.OrdinalIgnoreCase))
            {
                UpdateState("SESSION", _state.SessionState, "IN GAME", v => _state.SessionState = v,
                    timeText, GameLogSeverity.Good);
                if (_state.LifeState == 0)
                    _state.LifeState = 1;
            }
            return;
        }

        // The tagged quit marker is handled at Info. A line containing bare 'SystemQuit' without
        // the tag falls to the later check, which does the same clearing at Warn.
        if (line.Contains("<SystemQuit>", StringComparison.Ordinal))
        {
            ClearShardEntityCaches();
            ClearSessionInGameState();
            UpdateState("SESSION", _state.SessionState, "OFFLINE", v => _state.SessionState = v, timeText,
                GameLogSeverity.Info);
            _state.LifeState = 0;
            return;
        }

        // Closing a loading screen settles the session from the last known game mode. The frontend
        // gives MENU with state cleared; anything else gives IN GAME, raising LifeState from 0 to
        // 1.
        if (line.Contains("CloseLoadingScreen", StringComparison.Ordinal))
        {
            var inFrontend = _state.GameMode.Contains("Frontend", StringComparison.OrdinalIgnoreCase);
            var session = inFrontend ? "MENU" : "IN GAME";
            UpdateState("SESSION", _state.SessionState, session, v => _state.SessionState = v, timeText,
                session == "IN GAME" ? GameLogSeverity.Good : GameLogSeverity.Info);
            if (session == "IN GAME" && _state.LifeState == 0)
                _state.LifeState = 1;
            else if (session == "MENU")
            {
                _state.LifeState = 0;
                ClearShardEntityCaches();
                ClearSessionInGameState();
            }
            return;
        }

        if (line.Contains("SystemQuit", StringComparison.Ordinal))
        {
            UpdateState("SESSION", _state.SessionState, "OFFLINE", v => _state.SessionState = v, timeText,
                GameLogSeverity.Warn);
            _state.LifeState = 0;
            ClearShardEntityCaches();
            ClearSessionInGameState();
            return;
        }

        // An inventory request names the place the player is at. It also confirms the session is
        // live, and it may name a quantum point that is waiting for a name.
        if (line.Contains("<RequestLocationInventory>", StringComparison.Ordinal))
        {
            var m = LocationInventoryRegex().Match(line);
            if (m.Success)
            {
                EnsureInGameFromLiveEvent(timeText);
                var loc = ResolveFriendlyLocationName(FormatToken(m.Groups[1].Value));
                UpdateState("LOCATION", _state.Location, loc, v => _state.Location = v, timeText,
                    GameLogSeverity.Accent);
                TryLearnPendingQtDestination(loc, timestampUtc);
            }
            return;
        }

        // Leaving a station inventory zone prefixes the location with DEPARTED once; the prefix
        // check prevents 'DEPARTED DEPARTED'. It also counts as departure for a plotted quantum
        // route.
        if (line.Contains("<Request Terminate Access To Inventory>", StringComparison.Ordinal))
        {
            var m = TerminateInventoryRegex().Match(line);
            if (m.Success && IsLocalPlayer(m.Groups["player"].Value))
            {
                if (!string.IsNullOrWhiteSpace(_state.Location)
                    && !_state.Location.StartsWith("DEPARTED ", StringComparison.OrdinalIgnoreCase))
                {
                    var departed = "DEPARTED " + _state.Location;
                    UpdateState("LOCATION", _state.Location, departed, v => _state.Location = v, timeText,
                        GameLogSeverity.Warn);
                }

                MarkQtInTransitIfPlotted(timeText, timestampUtc, "Departed station inventory zone");
            }
            return;
        }

        if (line.Contains("<Initializing Game Telemetry>", StringComparison.Ordinal))
        {
            // Telemetry start means a live local player: the session becomes IN GAME and LifeState
            // is forced to 1. The entry is logged only on the first change to INITIALIZED after a
            // reset.
            EnsureInGameFromLiveEvent(timeText);
            _state.LifeState = 1;
            var nextTel = _state.GameTelemetryStatus == "INITIALIZED" ? "INITIALIZED" : "INITIALIZED";
            if (_state.GameTelemetryStatus != nextTel)
            {
                _state.GameTelemetryStatus = nextTel;
                AddStateChange(new GameLogEntry(timeText, "TELEMETRY", "CLIENT TELEMETRY INITIALIZED",
                    "Star Citizen local player telemetry component active", GameLogSeverity.Good, true));
            }
            return;
        }

        // Equipment attachments for the local player update one loadout slot. Ports that
        // MapLoadoutSlot does not know are ignored.
        if (line.Contains("<AttachmentReceived>", StringComparison.Ordinal))
        {
            var m = AttachmentReceivedRegex().Match(line);
            if (m.Success && IsLocalPlayer(m.Groups["player"].Value))
            {
                var port = m.Groups["port"].Value.Trim();
                var item = m.Groups["item"].Value.Trim();
                var slot = MapLoadoutSlot(port);
                if (slot is not null)
                {
                    // A slot counts as changed when it gets its first value or a different item,
                    // ignoring case. The log entry is also throttled to one per 3 seconds of log
                    // time, so a burst of attachments at spawn logs only its first change, while
                    // the snapshot summary still reflects every slot.
                    var changed = !_loadoutSlots.TryGetValue(slot, out var prev)
                        || !string.Equals(prev, CleanEntityName(item), StringComparison.OrdinalIgnoreCase);
                    _loadoutSlots[slot] = CleanEntityName(item);
                    AssignLoadoutSlot(slot, CleanEntityName(item));

                    if (changed)
                    {
                        _state.EquippedLoadout = BuildLoadoutSummary();
                        var logAt = timestampUtc ?? DateTimeOffset.UtcNow;
                        if (logAt - _lastLoadoutLogUtc > TimeSpan.FromSeconds(3))
                        {
                            _lastLoadoutLogUtc = logAt;
                            AddStateChange(new GameLogEntry(timeText, "LOADOUT", "EQUIPPED GEAR UPDATED",
                                _state.EquippedLoadout, GameLogSeverity.Info, true));
                        }
                    }
                }
            }
            return;
        }

        // Corpse item recovery for the body port acts as a death signal, handled at most once per
        // 10 seconds. It counts a death only if no self death was recorded in the previous 15
        // seconds. Example: a death at t=0 and recovery at t=5 s give a 5 s gap, so no extra
        // death; a recovery with no recorded death counts one.
        if (line.Contains("CSCActorCorpseUtils::PopulateItemPortForItemRecoveryEntitlement", StringComparison.Ordinal)
            && line.Contains("Port Name 'Body_ItemPort'", StringComparison.Ordinal))
        {
            var at = timestampUtc ?? DateTimeOffset.UtcNow;
            if (at - _lastCorpseRecoveryUtc > TimeSpan.FromSeconds(10))
            {
                _lastCorpseRecoveryUtc = at;
                var backupDeath = at - _lastSelfDeathUtc > TimeSpan.FromSeconds(15);
                if (backupDeath)
                {
                    _state.Deaths++;
                    _lastSelfDeathUtc = at;
                }

                _state.LifeState = 3;
                ClearActiveQtTransit();
                AddStateChange(new GameLogEntry(timeText, "RESPAWN", "CORPSE / ITEM RECOVERY TRIGGERED",
                    backupDeath
                        ? "Backup death detected (corpse recovery entitlement)"
                        : "Item recovery entitlement recorded after death",
                    GameLogSeverity.Warn, true));
            }
            return;
        }

        // Planet lines give authoritative id-to-name pairs. They overwrite any earlier name and
        // remove a guessed one. Ids shorter than 6 characters are ignored.
        if (line.Contains("<Planet CPU Maps Loaded>", StringComparison.Ordinal)
            || line.Contains("<Planet Update Branch Inputs>", StringComparison.Ordinal))
        {
            var planet = PlanetEntityRegex().Match(line);
            if (planet.Success)
            {
                var planetName = CleanLocationEntityName(planet.Groups["name"].Value);
                var planetId = planet.Groups["id"].Value.Trim();
                if (!string.IsNullOrEmpty(planetName) && planetId.Length >= 6)
                {
                    _planetEntityNames[planetId] = planetName;
                    _learnedEntityNames.Remove(planetId);
                }
            }
            return;
        }

        // Zone host names fill the id map only when no name is known yet, because planet lines
        // take precedence. They are also candidates for naming a pending quantum point.
        if (line.Contains("zone host id =", StringComparison.Ordinal))
        {
            var zoneHost = ZoneHostEntityRegex().Match(line);
            if (zoneHost.Success)
            {
                var hostId = zoneHost.Groups["id"].Value.Trim();
                var hostName = zoneHost.Groups["name"].Value.Trim();
                if (hostId.Length >= 6 && !IsBlockedLocationEntityName(hostName))
                {
                    var cleaned = CleanLocationEntityName(hostName);
                    if (!string.IsNullOrEmpty(cleaned))
                    {
                        if (!_planetEntityNames.ContainsKey(hostId))
                            _planetEntityNames[hostId] = cleaned;
                        _learnedEntityNames.Remove(hostId);
                        TryLearnPendingQtDestination(cleaned, timestampUtc);
                    }
                }
            }
            return;
        }

        // Location containers are added only for unknown ids. No return follows, so the same line
        // also continues into the checks below.
        if (line.Contains("ObjectContainer", StringComparison.Ordinal)
            || line.Contains("StarmapLocation", StringComparison.Ordinal)
            || line.Contains("LocationZone", StringComparison.Ordinal))
        {
            var container = LocationContainerEntityRegex().Match(line);
            if (container.Success)
            {
                var containerId = container.Groups["id"].Value.Trim();
                var containerName = container.Groups["name"].Value.Trim();
                if (containerId.Length >= 6 && !IsBlockedLocationEntityName(containerName))
                {
                    var cleaned = CleanLocationEntityName(containerName);
                    if (!string.IsNullOrEmpty(cleaned) && !_planetEntityNames.ContainsKey(containerId))
                    {
                        _planetEntityNames[containerId] = cleaned;
                        _learnedEntityNames.Remove(containerId);
                    }
                }
            }
        }

        // The selected quantum target gives a destination label before any route exists. A LOC_
        // prefix is dropped before formatting.
        if (line.Contains("<Player Selected Quantum Target - Local>", StringComparison.Ordinal))
        {
            var m = QuantumTargetSelectedRegex().Match(line);
            if (m.Success)
            {
                EnsureInGameFromLiveEvent(timeText);
                var id = m.Groups["target"].Value.Trim();
                if (id.StartsWith("LOC_", StringComparison.OrdinalIgnoreCase))
                    id = id[4..];
                var label = ResolveFriendlyLocationName(FormatToken(id));
                if (!string.IsNullOrWhiteSpace(label))
                {
                    _lastQtDestName = label;
                    _state.LastQtDestination = label;
                }
            }
            return;
        }

        // Route calculation carries the vehicle, start location, destination id and fuel estimate.
        // The vehicle id here becomes the active local vehicle, which later lets an arrival line
        // be recognised as yours.
        if (line.Contains("<Calculate Route>", StringComparison.Ordinal))
        {
            var m = CalculateRouteRegex().Match(line);
            if (m.Success)
            {
                EnsureInGameFromLiveEvent(timeText);
                var vehicleId = m.Groups["vehicleId"].Value.Trim();
                var vehicle = CleanEntityName(m.Groups["vehicle"].Value);
                if (!string.IsNullOrEmpty(vehicleId))
                {
                    _activeVehicleEntityId = vehicleId;
                    _state.ActiveVehicleEntityId = vehicleId;
                }

                var startMatch = QtStartLocationRegex().Match(line);
                if (startMatch.Success)
                    _lastQtStartLocation = startMatch.Groups[1].Value.Trim().ToUpperInvariant();

                // A destination id with a known name replaces the label from target selection.
                // Otherwise the label becomes 'POINT <id>' and the id is held for naming. Any
                // earlier naming window is closed either way.
                var destMatch = QtDestIdRegex().Match(line);
                if (destMatch.Success)
                {
                    var destId = destMatch.Groups[1].Value.Trim();
                    _awaitingArrivalLearnUntilUtc = null;
                    var resolved = ResolveEntityName(destId);
                    if (resolved is not null)
                    {
                        _lastQtDestName = resolved;
                        _pendingQtDestId = "";
                    }
                    else
                    {
                        _lastQtDestName = "POINT " + destId;
                        _pendingQtDestId = destId.Length >= 6 ? destId : "";
                    }
                }

                // Only a line with a fuel estimate completes plotting. It sets ROUTE PLOTTED, the
                // route 'START → DEST' with CURRENT and UNKNOWN as placeholders, and starts the
                // trip clock. Fuel is formatted with the current culture; for example 12345.6
                // becomes 12,346 under a US English culture.
                var fuelMatch = QtFuelEstimateRegex().Match(line);
                if (fuelMatch.Success)
                {
                    var fuel = fuelMatch.Groups[1].Value;
                    if (double.TryParse(fuel, NumberStyles.Float, CultureInfo.InvariantCulture, out var fuelVal))
                        fuel = $"{fuelVal:N0}";
                    var start = string.IsNullOrWhiteSpace(_lastQtStartLocation) ? "CURRENT" : _lastQtStartLocation;
                    var dest = string.IsNullOrWhiteSpace(_lastQtDestName) ? "UNKNOWN" : _lastQtDestName;
                    _qtRoutePlottedUtc = timestampUtc ?? DateTimeOffset.UtcNow;
                    _state.LastQtStatus = "ROUTE PLOTTED";
                    _state.LastQtDestination = dest;
                    _state.LastQtRoute = start + " → " + dest;
                    _state.LastQtFuel = fuel;
                    _state.LastQtDuration = "PENDING";
                    AddStateChange(new GameLogEntry(timeText, "QT ROUTE", start + " → " + dest,
                        vehicle + " // FUEL EST. " + fuel, GameLogSeverity.Accent, true));
                }
            }
            return;
        }

        // An arrival line names the vehicle that left quantum. If it is the active local vehicle,
        // the trip is completed. Otherwise it is reported as a friendly, tracked hostile or
        // unidentified arrival nearby, and each case is also queued as a vicinity event.
        if (line.Contains("<Quantum Drive Arrived", StringComparison.Ordinal))
        {
            var m = QuantumArrivedRegex().Match(line);
            if (m.Success)
            {
                var arrivedId = m.Groups["vehicleId"].Value.Trim();
                var arrivedVehicle = CleanEntityName(m.Groups["vehicle"].Value);

                var isLocal = !string.IsNullOrEmpty(_activeVehicleEntityId)
                    && string.Equals(arrivedId, _activeVehicleEntityId, StringComparison.Ordinal);
                if (isLocal)
                {
                    var dest = string.IsNullOrWhiteSpace(_lastQtDestName) ? "FINAL DESTINATION" : _lastQtDestName;
                    var duration = "—";
                    // A duration is shown only for a timestamped arrival that is not earlier than
                    // the trip start and is under 2 hours. Example: 95 s gives 'TOOK 1m 35s' and
                    // 42 s gives 'TOOK 42s'; otherwise it stays '—'.
                    if (_qtRoutePlottedUtc.HasValue
                        && timestampUtc.HasValue
                        && timestampUtc.Value >= _qtRoutePlottedUtc.Value)
                    {
                        var elapsed = timestampUtc.Value - _qtRoutePlottedUtc.Value;
                        if (elapsed.TotalHours < 2)
                        {
                            duration = elapsed.TotalMinutes >= 1
                                ? $"TOOK {(int)elapsed.TotalMinutes}m {elapsed.Seconds:D2}s"
                                : $"TOOK {elapsed.Seconds}s";
                        }
                    }

                    _state.LastQtStatus = "ARRIVED";
                    _state.QtTransitStartedUtc = null;
                    _state.LastQtDestination = dest;
                    _state.LastQtDuration = duration;
                    // An unnamed destination opens a 12 second window in which later location
                    // lines may name the point.
                    if (_pendingQtDestId.Length >= 6)
                        _awaitingArrivalLearnUntilUtc = (timestampUtc ?? DateTimeOffset.UtcNow).AddSeconds(12);
                    if (!string.IsNullOrWhiteSpace(_lastQtStartLocation)
                        && !string.IsNullOrWhiteSpace(_lastQtDestName))
                    {
                        _state.LastQtRoute = _lastQtStartLocation + " → " + _lastQtDestName;
                    }

                    // Arriving at a named place updates the location. A 'POINT …' label is not a
                    // place and is left out.
                    if (!string.IsNullOrWhiteSpace(_lastQtDestName)
                        && !_lastQtDestName.StartsWith("POINT ", StringComparison.Ordinal))
                    {
                        UpdateState("LOCATION", _state.Location, _lastQtDestName, v => _state.Location = v,
                            timeText, GameLogSeverity.Accent);
                    }

                    // Without a duration, the title names the destination instead.
                    var title = duration == "—"
                        ? $"{arrivedVehicle} arrived at {dest}"
                        : $"{arrivedVehicle} // QT {duration}";
                    AddStateChange(new GameLogEntry(timeText, "QT ARRIVED", "ARRIVED AT " + dest, title,
                        GameLogSeverity.Good, true));
                    return;
                }

                // Friendly ids are checked before hostile ones, so an id in both maps is reported
                // as an ally.
                if (_friendlyVehicleIds.TryGetValue(arrivedId, out var friendlyHandle))
                {
                    AddStateChange(new GameLogEntry(timeText, "ALLY QT", arrivedVehicle + " EXITED QUANTUM (" + friendlyHandle + ")",
                        "Friendly DORNETIA ship arrived nearby", GameLogSeverity.Accent, false, false, true));
                    _pendingQtVicinity.Add(new QtVicinityEvent(timeText,
                        timestampUtc ?? DateTimeOffset.UtcNow, arrivedVehicle, friendlyHandle, true));
                }
                else if (_hostileVehicleIds.TryGetValue(arrivedId, out var hostileHandle))
                {
                    AddStateChange(new GameLogEntry(timeText, "HOSTILE QT",
                        hostileHandle + " (" + arrivedVehicle + ") EXITED QUANTUM",
                        "Tracked hostile ship arrived nearby", GameLogSeverity.Danger, false, true));
                    _pendingQtVicinity.Add(new QtVicinityEvent(timeText,
                        timestampUtc ?? DateTimeOffset.UtcNow, arrivedVehicle, hostileHandle, false));
                    RecordHostileSighting(timeText,
                        timestampUtc ?? DateTimeOffset.UtcNow, hostileHandle, "QT EXIT", arrivedVehicle);
                }
                else
                {
                    AddStateChange(new GameLogEntry(timeText, "NEARBY QT", arrivedVehicle + " EXITED QUANTUM",
                        "Non-friendly / unknown ship arrived nearby", GameLogSeverity.Warn, false, true));
                    _pendingQtVicinity.Add(new QtVicinityEvent(timeText,
                        timestampUtc ?? DateTimeOffset.UtcNow, arrivedVehicle, "UNIDENTIFIED", false));
                }
            }
            return;
        }

        if (line.Contains("<SHUDEvent_OnNotification>", StringComparison.Ordinal))
        {
            var m = NotificationRegex().Match(line);
            if (m.Success)
            {
                // A trailing colon is removed; blank notifications are dropped before they reach
                // the snapshot.
                var notification = m.Groups[1].Value.Trim().TrimEnd(':').Trim();
                if (string.IsNullOrWhiteSpace(notification))
                    return;

                _state.LastNotification = notification;
                ClassifyNotification(notification, timeText, timestampUtc);
            }
            return;
        }

        // For actor deaths, both parties' GEID and handle pairs are cached, then each party is
        // tested as local player (by handle or GEID) and as friend. The local test takes
        // precedence, so a friend entry never marks you as an ally.
        if (line.Contains("<Actor Death>", StringComparison.Ordinal))
        {
            var m = ActorDeathRegex().Match(line);
            if (m.Success)
            {
                var victimRaw = m.Groups["victim"].Value;
                var victimId = m.Groups["victimId"].Value.Trim();
                var victim = CleanPlayerHandle(victimRaw);
                var zone = FormatToken(m.Groups["zone"].Value);
                var killerRaw = m.Groups["killer"].Value;
                var killerId = m.Groups["killerId"].Value.Trim();
                var killer = CleanPlayerHandle(killerRaw);
                var weapon = CleanEntityName(m.Groups["weapon"].Value);
                var dmgType = FormatToken(m.Groups["dmg"].Value);

                TryCachePlayerGeidHandle(victimId, victim);
                TryCachePlayerGeidHandle(killerId, killer);

                var victimIsYou = IsLocalPlayer(victimRaw) || IsLocalPlayerId(victimId);
                var killerIsYou = IsLocalPlayer(killerRaw) || IsLocalPlayerId(killerId);
                var victimIsAlly = !victimIsYou && (IsFriendlyPlayer(victimRaw) || IsFriendlyPlayerId(victimId));
                var killerIsAlly = !killerIsYou && (IsFriendlyPlayer(killerRaw) || IsFriendlyPlayerId(killerId));
                var involvesUs = victimIsYou || killerIsYou;
                var involvesFriendly = !involvesUs && (victimIsAlly || killerIsAlly);

                // Your death resets vehicle, boarding and all quantum state, and records the time
                // that suppresses the backup death count from corpse recovery. A kill is counted
                // only when you are not also the victim, so dying by your own hand counts a death
                // and no kill.
                if (victimIsYou)
                {
                    _state.Deaths++;
                    _state.LifeState = 3;
                    _state.CurrentVehicle = "ON FOOT";
                    _state.ShipHealthState = 0;
                    _activeVehicleEntityId = "";
                    _boardedShipOwner = "";
                    _boardedShipName = "";
                    _state.ActiveVehicleEntityId = "";
                    ClearAllQtState();
                    _lastSelfDeathUtc = timestampUtc ?? DateTimeOffset.UtcNow;
                }
                else if (killerIsYou)
                {
                    _state.Kills++;
                }

                // The zone is tracked only for your own deaths.
                if (!string.IsNullOrWhiteSpace(zone) && victimIsYou)
                {
                    UpdateState("ZONE", _state.CurrentZone, zone, v => _state.CurrentZone = v, timeText,
                        GameLogSeverity.Warn);
                }

                // Category and severity follow the same precedence: you died, you killed, ally
                // down, ally kill, else a plain casualty.
                var category = victimIsYou ? "YOU DIED" : killerIsYou ? "YOU KILLED" : victimIsAlly ? "ALLY DOWN" : killerIsAlly ? "ALLY KILL" : "CASUALTY";
                var severity = victimIsYou ? GameLogSeverity.Danger : killerIsYou ? GameLogSeverity.Good : victimIsAlly ? GameLogSeverity.Warn : killerIsAlly ? GameLogSeverity.Good : GameLogSeverity.Info;
                var title = $"{victim} KILLED BY {killer}";
                var detail = string.IsNullOrWhiteSpace(weapon)
                    ? $"{dmgType} // {zone}"
                    : $"{weapon} ({dmgType}) // {zone}";
                AddCombatEvent(new GameLogEntry(timeText, category, title, detail, severity, involvesUs, false, involvesFriendly));
                _pendingCombatVicinity.Add(new CombatVicinityEvent(timeText,
                    timestampUtc ?? DateTimeOffset.UtcNow, category, title, detail, severity, involvesUs, involvesFriendly));

                // An aggressor is recorded when you or an ally died to someone who is neither you
                // nor an ally. TryRecordAggressorAttack still filters NPC-like names and throttles
                // repeats.
                if ((victimIsYou || victimIsAlly) && !killerIsYou && !killerIsAlly)
                    TryRecordAggressorAttack(timeText, timestampUtc, killerRaw, killerId, victimIsYou ? "YOU" : victim, victimIsYou ? "KILLED YOU" : "KILLED ALLY", weapon, line);
            }
            return;
        }

        if (line.Contains("<Vehicle Destruction>", StringComparison.Ordinal))
        {
            var m = VehicleDestructionRegex().Match(line);
            if (m.Success)
            {
                var vehicleRaw = m.Groups["vehicle"].Value;
                var vehicleId = m.Groups["vehicleId"].Value.Trim();
                var vehicle = CleanEntityName(vehicleRaw);
                var zone = FormatToken(m.Groups["zone"].Value);
                // The driver clause is optional in the pattern. A blank driver, 'unknown' or '0'
                // means no driver.
                var driverRaw = m.Groups["driver"].Success ? m.Groups["driver"].Value.Trim() : "";
                var driverId = m.Groups["driverId"].Success ? m.Groups["driverId"].Value.Trim() : "";
                var hasDriver = !string.IsNullOrWhiteSpace(driverRaw)
                    && !driverRaw.Equals("unknown", StringComparison.OrdinalIgnoreCase)
                    && driverRaw != "0";
                var driverVictim = hasDriver ? CleanPlayerHandle(driverRaw) : "";
                var toVal = m.Groups["to"].Value.Trim();
                var killerRaw = m.Groups["killer"].Value;
                var killerId = m.Groups["killerId"].Value.Trim();
                var killer = CleanPlayerHandle(killerRaw);
                var cause = FormatToken(m.Groups["cause"].Value);

                if (hasDriver)
                    TryCachePlayerGeidHandle(driverId, driverVictim);
                TryCachePlayerGeidHandle(killerId, killer);

                var killerIsYou = IsLocalPlayer(killerRaw) || IsLocalPlayerId(killerId);
                var pilotIsYou = hasDriver && (IsLocalPlayer(driverRaw) || IsLocalPlayerId(driverId));
                // The vehicle is yours if you drove it. Otherwise, when both the active id and the
                // line's id are known, it is decided by id equality. Only when no active id is
                // known does it fall back to the ship name containing the current vehicle name,
                // which must not be ON FOOT. With an active id but no id in the line, the result
                // is false.
                var yourVehicle = pilotIsYou
                    || (!string.IsNullOrWhiteSpace(_activeVehicleEntityId)
                        && !string.IsNullOrWhiteSpace(vehicleId)
                        ? string.Equals(vehicleId, _activeVehicleEntityId, StringComparison.Ordinal)
                        : !string.IsNullOrWhiteSpace(_state.CurrentVehicle)
                          && _state.CurrentVehicle != "ON FOOT"
                          && string.IsNullOrWhiteSpace(_activeVehicleEntityId)
                          && vehicle.Contains(_state.CurrentVehicle, StringComparison.OrdinalIgnoreCase));
                var killerIsAlly = !killerIsYou && (IsFriendlyPlayer(killerRaw) || IsFriendlyPlayerId(killerId));
                var friendlyVehicle = !yourVehicle
                    && (!string.IsNullOrWhiteSpace(vehicleId)
                        && _friendlyVehicleIds.ContainsKey(vehicleId)
                        || hasDriver && (IsFriendlyPlayer(driverRaw) || IsFriendlyPlayerId(driverId)));
                var involvesUs = killerIsYou || yourVehicle;
                var involvesFriendly = !involvesUs && (killerIsAlly || friendlyVehicle);
                // A destruction counts as your kill once per vehicle id, because HashSet.Add
                // returns false for an id already credited. A line without an id always counts.
                // Example: a soft death and then destruction of the same id by you count once; the
                // second line is categorised SHIP WRECK.
                var countKill = killerIsYou && !yourVehicle
                    && (string.IsNullOrWhiteSpace(vehicleId) || _countedVehicleKills.Add(vehicleId));
                if (countKill)
                    _state.VehiclesDestroyed++;
                // A target destroy level of 1 is treated as a soft death and any other level as
                // destroyed. On your ship this sets ShipHealthState to 2 or 3 and ends any
                // transit.
                var isSoftDeath = toVal == "1";
                if (yourVehicle)
                {
                    _state.ShipHealthState = isSoftDeath ? (byte)2 : (byte)3;
                    ClearActiveQtTransit();
                }

                var wreckOrDestroy = isSoftDeath ? "SOFT DEATH" : "DESTROYED";
                var category = yourVehicle
                    ? isSoftDeath ? "YOUR SHIP" : "SHIP LOST"
                    : killerIsYou
                        ? countKill ? (isSoftDeath ? "SHIP SOFT KILL" : "SHIP KILL") : "SHIP WRECK"
                        : killerIsAlly
                            ? isSoftDeath ? "ALLY SOFT" : "ALLY KILL"
                            : wreckOrDestroy;
                var severity = yourVehicle
                    ? isSoftDeath ? GameLogSeverity.Warn : GameLogSeverity.Danger
                    : killerIsYou || killerIsAlly
                        ? GameLogSeverity.Good
                        : GameLogSeverity.Info;

                // NPC ships are recognised by name markers. The title names the driver when known,
                // except that soft deaths of non-NPC ships are always shown as UNKNOWN.
                var isNpc = vehicleRaw.Contains("PU_AI", StringComparison.OrdinalIgnoreCase)
                    || vehicleRaw.Contains("NPC_", StringComparison.OrdinalIgnoreCase);
                var title = isSoftDeath && !isNpc
                    ? $"UNKNOWN ({vehicle}) ({wreckOrDestroy})"
                    : hasDriver && !string.IsNullOrWhiteSpace(driverVictim)
                        ? $"{driverVictim} ({vehicle}) ({wreckOrDestroy})"
                        : isNpc
                            ? $"{vehicle} ({wreckOrDestroy})"
                            : $"UNKNOWN ({vehicle}) ({wreckOrDestroy})";
                var detail = string.IsNullOrWhiteSpace(killer)
                    ? $"{cause} // {zone}"
                    : $"BY {killer} ({cause}) // {zone}";
                AddCombatEvent(new GameLogEntry(timeText, category, title, detail, severity, involvesUs, false, involvesFriendly));
                _pendingCombatVicinity.Add(new CombatVicinityEvent(timeText,
                    timestampUtc ?? DateTimeOffset.UtcNow, category, title, detail, severity, involvesUs, involvesFriendly));

                // Self-destruct is normally not hostile. It counts as hostile when a
                // player-looking handle is named as its cause. Collisions, crashes, suicide and
                // environment never lead to an aggressor record.
                var hostileDestroyCause = (cause.Contains("SELFDESTRUCT", StringComparison.OrdinalIgnoreCase)
                        || cause.Contains("SELF DESTRUCT", StringComparison.OrdinalIgnoreCase)
                        || cause.Contains("SELF-DESTRUCT", StringComparison.OrdinalIgnoreCase))
                    && !string.IsNullOrWhiteSpace(killer)
                    && !IsLikelyNpcOrInvalidHandle(killer.ToUpperInvariant());
                if ((yourVehicle || friendlyVehicle) && !killerIsYou && !killerIsAlly
                    && (!IsNonHostileDestructionCause(cause) || hostileDestroyCause))
                {
                    // For an ally's ship, the victim label is the friend's label when the vehicle
                    // id is known, else the ship name.
                    var attackVictim = yourVehicle ? "YOUR SHIP"
                        : _friendlyVehicleIds.TryGetValue(vehicleId, out var avh) ? avh : vehicle;
                    TryRecordAggressorAttack(timeText, timestampUtc, killerRaw, killerId,
                        attackVictim, isSoftDeath ? "ATTACKED SHIP" : "DESTROYED SHIP", vehicle, line);
                }
            }
            return;
        }

        // This alternative destruction format gives owner and driver as GEIDs instead of names.
        // Ownership is therefore decided only by GEID, and the victim name comes from the GEID
        // cache.
        if (line.Contains("<Vehicle Destroyed>", StringComparison.Ordinal))
        {
            var m = VehicleDestroyedPtuRegex().Match(line);
            if (m.Success)
            {
                var killedClass = m.Groups["class"].Value;
                // A non-empty class name is used in place of the vehicle name for display and NPC
                // tests.
                var vehicleRaw = string.IsNullOrWhiteSpace(killedClass) ? m.Groups["vehicle"].Value : killedClass;
                var vehicleId = m.Groups["vehicleId"].Value.Trim();
                var vehicle = CleanEntityName(vehicleRaw);
                var owner = m.Groups["owner"].Value.Trim();
                var driver = m.Groups["driver"].Value.Trim();
                var toVal = m.Groups["to"].Value.Trim();
                var killerRaw = m.Groups["killer"].Value;
                var killer = CleanPlayerHandle(killerRaw);
                var killerId = m.Groups["killerId"].Value.Trim();
                var cause = FormatToken(m.Groups["cause"].Value);

                TryCachePlayerGeidHandle(killerId, killer);
                // The driver is preferred over the owner when both resolve to a known handle.
                var victimPlayer = ResolveKnownPlayerHandle(driver) ?? ResolveKnownPlayerHandle(owner);
                // Any non-zero owner or driver means the ship was occupied, and an occupied ship
                // is never labelled NPC.
                var hasOccupant = !string.IsNullOrEmpty(owner) && owner != "0"
                    || !string.IsNullOrEmpty(driver) && driver != "0";

                var killerIsYou = IsLocalPlayer(killerRaw) || IsLocalPlayerId(killerId);
                var yourVehicle = IsLocalPlayerId(owner) || IsLocalPlayerId(driver);
                var killerIsAlly = !killerIsYou && (IsFriendlyPlayer(killerRaw) || IsFriendlyPlayerId(killerId));
                var friendlyVehicle = !yourVehicle && (IsFriendlyPlayerId(owner) || IsFriendlyPlayerId(driver));
                var involvesUs = killerIsYou || yourVehicle;
                var involvesFriendly = !involvesUs && (killerIsAlly || friendlyVehicle);
                var countKill = killerIsYou && !yourVehicle
                    && (string.IsNullOrWhiteSpace(vehicleId) || _countedVehicleKills.Add(vehicleId));
                if (countKill)
                    _state.VehiclesDestroyed++;
                var isSoftDeath = toVal == "1";
                if (yourVehicle)
                {
                    _state.ShipHealthState = isSoftDeath ? (byte)2 : (byte)3;
                    ClearActiveQtTransit();
                }

                var wreckOrDestroy = isSoftDeath ? "SOFT DEATH" : "DESTROYED";
                // Unlike the other format, a destroyed ally ship here gets its own ALLY SHIP or
                // ALLY LOST category, and the same Warn or Danger severity as your own.
                var category = yourVehicle
                    ? isSoftDeath ? "YOUR SHIP" : "SHIP LOST"
                    : killerIsYou
                        ? countKill ? (isSoftDeath ? "SHIP SOFT KILL" : "SHIP KILL") : "SHIP WRECK"
                        : yourVehicle || friendlyVehicle
                            ? isSoftDeath ? "ALLY SHIP" : "ALLY LOST"
                            : killerIsAlly
                                ? isSoftDeath ? "ALLY SOFT" : "ALLY KILL"
                                : wreckOrDestroy;
                var severity = (yourVehicle || friendlyVehicle)
                    ? isSoftDeath ? GameLogSeverity.Warn : GameLogSeverity.Danger
                    : killerIsYou || killerIsAlly
                        ? GameLogSeverity.Good
                        : GameLogSeverity.Info;

                var isNpc = !hasOccupant
                    && (vehicleRaw.Contains("PU_AI", StringComparison.OrdinalIgnoreCase)
                    || vehicleRaw.Contains("NPC_", StringComparison.OrdinalIgnoreCase));
                var title = isSoftDeath && hasOccupant
                    ? $"UNKNOWN ({vehicle}) ({wreckOrDestroy})"
                    : !string.IsNullOrWhiteSpace(victimPlayer)
                        ? $"{victimPlayer} ({vehicle}) ({wreckOrDestroy})"
                        : hasOccupant
                            ? $"UNKNOWN ({vehicle}) ({wreckOrDestroy})"
                            : isNpc
                                ? $"NPC {vehicle} ({wreckOrDestroy})"
                                : $"{vehicle} ({wreckOrDestroy})";
                var detail = string.IsNullOrWhiteSpace(killer)
                    ? cause
                    : $"BY {killer} ({cause})";
                AddCombatEvent(new GameLogEntry(timeText, category, title, detail, severity, involvesUs, false, involvesFriendly));
                _pendingCombatVicinity.Add(new CombatVicinityEvent(timeText,
                    timestampUtc ?? DateTimeOffset.UtcNow, category, title, detail, severity, involvesUs, involvesFriendly));

                // The self-destruct exception here also requires that the killer id differs from
                // the owner, so an owner destroying their own ship is not an attack.
                var hostileDestroyCause = cause.Contains("SELFDESTRUCT", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(killer)
                    && !IsLikelyNpcOrInvalidHandle(killer.ToUpperInvariant())
                    && !string.Equals(killerId, owner, StringComparison.Ordinal);
                if ((yourVehicle || friendlyVehicle) && !killerIsYou && !killerIsAlly
                    && (!IsNonHostileDestructionCause(cause) || hostileDestroyCause))
                {
                    TryRecordAggressorAttack(timeText, timestampUtc, killerRaw, killerId,
                        yourVehicle ? "YOUR SHIP" : "ALLY SHIP",
                        isSoftDeath ? "ATTACKED SHIP" : "DESTROYED SHIP",
                        vehicle,
                        line);
                }
            }
            return;
        }

        // Fatal collisions: when the local player is flagged as pilot, ShipHealthState is set to 3
        // and the event counts as involving you; otherwise it is a Warn event.
        if (line.Contains("<FatalCollision>", StringComparison.Ordinal))
        {
            var m = FatalCollisionRegex().Match(line);
            if (m.Success)
            {
                EnsureInGameFromLiveEvent(timeText);
                var vehicle = CleanEntityName(m.Groups["vehicle"].Value);
                var part = FormatToken(m.Groups["part"].Value);
                var zone = ResolveFriendlyLocationName(
                    CleanLocationEntityName(m.Groups["zone"].Value));
                var isPilot = m.Groups["pilot"].Value == "1";
                if (isPilot)
                    _state.ShipHealthState = 3;

                var title = string.IsNullOrWhiteSpace(vehicle)
                    ? "FATAL COLLISION"
                    : "CRASH: " + vehicle;
                var detail = string.IsNullOrWhiteSpace(part)
                    ? "ZONE: " + zone
                    : "PART: " + part + " // ZONE: " + zone;
                var severity = isPilot ? GameLogSeverity.Danger : GameLogSeverity.Warn;
                AddCombatEvent(new GameLogEntry(timeText, "COLLISION", title, detail, severity,
                    isPilot, false, false));
                _pendingCombatVicinity.Add(new CombatVicinityEvent(timeText,
                    timestampUtc ?? DateTimeOffset.UtcNow, "COLLISION", title, detail, severity,
                    isPilot, false));
            }
            return;
        }

        // Being ejected from a zone by the local client is treated as losing the vehicle:
        // ShipHealthState 3 and a Danger event involving you.
        if (line.Contains("<local client>", StringComparison.Ordinal)
            && line.Contains("ejected from zone", StringComparison.OrdinalIgnoreCase))
        {
            var m = LocalClientEjectedRegex().Match(line);
            if (m.Success)
            {
                EnsureInGameFromLiveEvent(timeText);
                var fromRaw = m.Groups["from"].Value;
                var toZone = ResolveFriendlyLocationName(
                    CleanLocationEntityName(m.Groups["to"].Value));
                var from = CleanEntityName(fromRaw);
                _state.ShipHealthState = 3;
                var title = string.IsNullOrWhiteSpace(from)
                    ? "EJECTED FROM DESTROYED SHIP"
                    : "EJECTED FROM " + from;
                var detail = string.IsNullOrWhiteSpace(toZone)
                    ? "VEHICLE DESTROYED"
                    : "TO " + toZone + " (VEHICLE DESTROYED)";
                AddCombatEvent(new GameLogEntry(timeText, "EJECTED", title, detail,
                    GameLogSeverity.Danger, true, false, false));
                _pendingCombatVicinity.Add(new CombatVicinityEvent(timeText,
                    timestampUtc ?? DateTimeOffset.UtcNow, "EJECTED", title, detail,
                    GameLogSeverity.Danger, true, false));
            }
            return;
        }

        // Corpse lines matter only if they mention your name or GEID. They reset the 10 second
        // corpse-recovery throttle, so a recovery line within that time is not handled.
        if (line.Contains("<Corpse>", StringComparison.Ordinal))
        {
            if (IsLocalPlayerPresentInLine(line))
            {
                _lastCorpseRecoveryUtc = timestampUtc ?? DateTimeOffset.UtcNow;
                AddStateChange(new GameLogEntry(timeText, "CORPSE", "CORPSE MARKED", "Player corpse state updated",
                    GameLogSeverity.Warn, true));
            }
            return;
        }

        // Control-token grants and releases track which vehicle seat the local player holds.
        if (line.Contains("<Vehicle Control Flow>", StringComparison.Ordinal))
        {
            var m = VehicleControlFlowRegex().Match(line);
            if (m.Success)
            {
                EnsureInGameFromLiveEvent(timeText);
                var action = m.Groups["action"].Value;
                var vehicle = CleanEntityName(m.Groups["vehicle"].Value);
                var vehicleId = m.Groups["vehicleId"].Value.Trim();
                if (string.IsNullOrWhiteSpace(vehicle))
                    return;

                if (action.Equals("granted", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrEmpty(vehicleId))
                    {
                        _activeVehicleEntityId = vehicleId;
                        _state.ActiveVehicleEntityId = vehicleId;
                    }

                    // A grant sets ShipHealthState to 1 and logs only when the vehicle name
                    // actually changes.
                    _state.ShipHealthState = 1;
                    if (!string.Equals(_state.CurrentVehicle, vehicle, StringComparison.OrdinalIgnoreCase))
                    {
                        var prev = _state.CurrentVehicle;
                        _state.CurrentVehicle = vehicle;
                        var detail = string.IsNullOrWhiteSpace(prev) || prev == "ON FOOT"
                            ? "ENTERED SEAT → " + vehicle
                            : $"{prev} → {vehicle}";
                        AddStateChange(new GameLogEntry(timeText, "VEHICLE", "ENTERED " + vehicle, detail,
                            GameLogSeverity.Good, true));
                    }
                }
                else if (action.Equals("releasing", StringComparison.OrdinalIgnoreCase))
                {
                    // Releasing a seat always drops the controlled vehicle id and the quantum
                    // state. While a ship channel is still joined, the player stays aboard that
                    // ship, and the shown id falls back to the channel tag.
                    _activeVehicleEntityId = "";
                    ClearAllQtState();

                    if (!string.IsNullOrEmpty(_boardedShipOwner))
                    {
                        SyncActiveVehicleEntityId();
                        if (!string.IsNullOrWhiteSpace(_boardedShipName))
                            _state.CurrentVehicle = _boardedShipName;
                        AddStateChange(new GameLogEntry(timeText, "VEHICLE", "LEFT SEAT (" + vehicle + ")", "STILL ON BOARD", GameLogSeverity.Info, true));
                        return;
                    }

                    _state.ShipHealthState = 0;
                    _state.ActiveVehicleEntityId = "";
                    if (!string.Equals(_state.CurrentVehicle, "ON FOOT", StringComparison.OrdinalIgnoreCase))
                    {
                        var prev = !string.IsNullOrWhiteSpace(_state.CurrentVehicle)
                            ? _state.CurrentVehicle
                            : vehicle;
                        _state.CurrentVehicle = "ON FOOT";
                        AddStateChange(new GameLogEntry(timeText, "VEHICLE", "EXITED " + prev,
                            "SEAT RELEASED → ON FOOT", GameLogSeverity.Info, true));
                    }
                }
            }
            return;
        }

        // Mission end markers are always logged, with the completion state and mission id when the
        // pattern matches.
        if (line.Contains("<MissionEnded>", StringComparison.Ordinal)
            || line.Contains("<EndMission>", StringComparison.Ordinal))
        {
            var m = MissionEndedRegex().Match(line);
            var detail = m.Success
                ? FormatToken(m.Groups["state"].Value) + " // " + m.Groups["id"].Value
                : "Mission state updated";
            AddStateChange(new GameLogEntry(timeText, "MISSION", "MISSION ENDED", detail, GameLogSeverity.Accent));
        }
    }

    /// <summary>
    /// Promotes a plotted route to IN TRANSIT and leaves any other status alone, so repeated
    /// departure signals log once. With a timestamp, the trip clock restarts at departure, so
    /// arrival duration measures travel rather than time since plotting.
    /// </summary>
    private void MarkQtInTransitIfPlotted(string timeText, DateTimeOffset? timestampUtc, string reason)
    {
        if (!string.Equals(_state.LastQtStatus, "ROUTE PLOTTED", StringComparison.Ordinal))
            return;

        _state.LastQtStatus = "IN TRANSIT";
        _state.LastQtDuration = "IN TRANSIT";
        _state.QtTransitStartedUtc = timestampUtc ?? DateTimeOffset.UtcNow;
        if (timestampUtc.HasValue)
            _qtRoutePlottedUtc = timestampUtc;

        var title = string.IsNullOrWhiteSpace(_state.LastQtRoute)
            ? "QT IN TRANSIT"
            : "IN TRANSIT: " + _state.LastQtRoute;
        AddStateChange(new GameLogEntry(timeText, "QT TRANSIT", title, reason, GameLogSeverity.Warn, true));
    }

    /// <summary>
    /// Gameplay lines move the session out of LOADING or OFFLINE into IN GAME, so gameplay seen
    /// before a loading-complete marker still shows IN GAME. MENU is left unchanged.
    /// </summary>
    private void EnsureInGameFromLiveEvent(string timeText)
    {
        if (string.Equals(_state.SessionState, "LOADING", StringComparison.OrdinalIgnoreCase)
            || string.Equals(_state.SessionState, "OFFLINE", StringComparison.OrdinalIgnoreCase))
        {
            UpdateState("SESSION", _state.SessionState, "IN GAME", v => _state.SessionState = v, timeText,
                GameLogSeverity.Good);
            if (_state.LifeState == 0)
                _state.LifeState = 1;
        }
    }

    /// <summary>
    /// Clears only id-to-name knowledge and any pending point naming; called when entity ids stop
    /// being valid.
    /// </summary>
    private void ClearShardEntityCaches()
    {
        _planetEntityNames.Clear();
        _learnedEntityNames.Clear();
        _pendingQtDestId = "";
        _awaitingArrivalLearnUntilUtc = null;
    }

    /// <summary>
    /// Ends a trip in progress but keeps a plotted or arrived status and the route text for
    /// display.
    /// </summary>
    private void ClearActiveQtTransit()
    {
        if (string.Equals(_state.LastQtStatus, "IN TRANSIT", StringComparison.Ordinal))
            _state.LastQtStatus = "";
        _state.QtTransitStartedUtc = null;
        _awaitingArrivalLearnUntilUtc = null;
    }

    /// <summary>
    /// Clears every displayed quantum field, whatever the status.
    /// </summary>
    private void ClearAllQtState()
    {
        _state.LastQtStatus = "";
        _state.LastQtDestination = "";
        _state.LastQtRoute = "";
        _state.LastQtFuel = "";
        _state.LastQtDuration = "";
        _state.QtTransitStartedUtc = null;
        _awaitingArrivalLearnUntilUtc = null;
    }

    /// <summary>
    /// In-game position and vehicle state for leaving a session. Counters, identity and loadout are
    /// kept.
    /// </summary>
    private void ClearSessionInGameState()
    {
        _state.CurrentVehicle = "";
        _state.ActiveVehicleEntityId = "";
        _activeVehicleEntityId = "";
        _boardedShipOwner = "";
        _boardedShipName = "";
        _state.ShipHealthState = 0;
        _state.Location = "";
        _state.Jurisdiction = "";
        _state.SpaceStatus = "";
        _state.CurrentZone = "";
        ClearAllQtState();
    }

    /// <summary>
    /// The shown id is the controlled vehicle's entity id, else the boarded channel tag, else
    /// empty.
    /// </summary>
    private void SyncActiveVehicleEntityId()
    {
        if (!string.IsNullOrEmpty(_activeVehicleEntityId))
        {
            _state.ActiveVehicleEntityId = _activeVehicleEntityId;
            return;
        }

        if (!string.IsNullOrEmpty(_boardedShipOwner))
            _state.ActiveVehicleEntityId = FormatBoardedChannelTag(_boardedShipOwner);
        else
            _state.ActiveVehicleEntityId = "";
    }

    private static string FormatBoardedChannelTag(string owner)
    {
        var upper = owner.Trim().ToUpperInvariant();
        if (upper.Length > 31)
            upper = upper[..31];
        return "@" + upper;
    }

    /// <summary>
    /// Authoritative names are checked before learned guesses. Returns null for empty or unknown
    /// ids.
    /// </summary>
    private string? ResolveEntityName(string id)
    {
        if (string.IsNullOrEmpty(id))
            return null;
        if (_planetEntityNames.TryGetValue(id, out var planet))
            return planet;
        if (_learnedEntityNames.TryGetValue(id, out var learned))
            return learned;
        return null;
    }

    /// <summary>
    /// Names a pending quantum point from a location seen soon after arrival. An expired window
    /// discards the pending id on the next call. Candidates under 3 characters, DEPARTED or POINT
    /// labels, the trip's start location and blocked entity names are rejected. On success the name
    /// is stored as learned and replaces 'POINT &lt;id&gt;' in the destination and route; for
    /// example 'A → POINT 1234567' becomes 'A → NAME'.
    /// </summary>
    private void TryLearnPendingQtDestination(string? candidateName, DateTimeOffset? timestampUtc)
    {
        if (_pendingQtDestId.Length < 6 || !_awaitingArrivalLearnUntilUtc.HasValue)
            return;

        var now = timestampUtc ?? DateTimeOffset.UtcNow;
        if (now > _awaitingArrivalLearnUntilUtc.Value)
        {
            _pendingQtDestId = "";
            _awaitingArrivalLearnUntilUtc = null;
            return;
        }

        if (string.IsNullOrWhiteSpace(candidateName))
            return;

        var name = candidateName.Trim().ToUpperInvariant();
        if (name.Length < 3
            || name.StartsWith("DEPARTED ", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("POINT ", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, _lastQtStartLocation, StringComparison.OrdinalIgnoreCase)
            || IsBlockedLocationEntityName(name))
        {
            return;
        }

        // An authoritative name already known for the id is not shadowed by a learned one.
        if (!_planetEntityNames.ContainsKey(_pendingQtDestId))
            _learnedEntityNames[_pendingQtDestId] = name;

        var pointLabel = "POINT " + _pendingQtDestId;
        if (string.Equals(_lastQtDestName, pointLabel, StringComparison.OrdinalIgnoreCase))
            _lastQtDestName = name;
        if (string.Equals(_state.LastQtDestination, pointLabel, StringComparison.OrdinalIgnoreCase))
            _state.LastQtDestination = name;
        if (!string.IsNullOrWhiteSpace(_state.LastQtRoute)
            && _state.LastQtRoute.Contains(pointLabel, StringComparison.OrdinalIgnoreCase))
        {
            _state.LastQtRoute = _state.LastQtRoute.Replace(pointLabel, name, StringComparison.OrdinalIgnoreCase);
        }

        _pendingQtDestId = "";
        _awaitingArrivalLearnUntilUtc = null;
    }

    /// <summary>
    /// Prefixes of vehicle, NPC, hangar, transit and elevator entities, which are never taken as
    /// locations.
    /// </summary>
    private static readonly string[] BlockedLocationPrefixes =
    [
        "AEGS_", "ANVL_", "ORIG_", "RSI_", "MISC_", "DRAK_", "CRUS_", "CNOU_",
        "BANU_", "ESPR_", "XIAN_", "VNCL_", "MRAI_", "GRIN_", "TMBL_", "ARGO_",
        "KRIG_", "GAMA_", "PU_HUMAN", "NPC_", "ACTOR_", "HANGAR_", "TRANSITCARRIAGE",
        "ELEVATOR"
    ];

    /// <summary>
    /// Rejects names under 3 characters, all-digit names and names with a blocked prefix, ignoring
    /// case.
    /// </summary>
    private static bool IsBlockedLocationEntityName(string raw)
    {
        var value = (raw ?? "").Trim();
        if (value.Length < 3)
            return true;
        if (value.All(char.IsDigit))
            return true;
        foreach (var prefix in BlockedLocationPrefixes)
        {
            if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Strips a leading OOC_ or ObjectContainer_ and a trailing '-digits' or '_all-digits' suffix,
    /// then formats the name and maps known internal codes. Example: 'OOC_Foo_Bar-12' becomes
    /// 'Foo_Bar' and then 'FOO BAR'.
    /// </summary>
    private static string CleanLocationEntityName(string raw)
    {
        var value = (raw ?? "").Trim();
        if (value.Length == 0)
            return "";
        if (value.StartsWith("OOC_", StringComparison.OrdinalIgnoreCase))
            value = value[4..];
        else if (value.StartsWith("ObjectContainer_", StringComparison.OrdinalIgnoreCase))
            value = value[16..];
        value = ZoneHostSuffixRegex().Replace(value, "");
        return ResolveFriendlyLocationName(FormatToken(value));
    }

    /// <summary>
    /// Only text that matches InternalLocationCodeRegex is looked up in StarmapCatalog. The catalog
    /// node name is used only when the match has no ApproximateName; every other input comes back
    /// unchanged.
    /// </summary>
    private static string ResolveFriendlyLocationName(string formatted)
    {
        if (string.IsNullOrWhiteSpace(formatted))
            return formatted;
        if (InternalLocationCodeRegex().IsMatch(formatted))
        {
            var resolved = StarmapCatalog.Resolve(formatted);
            if (resolved is not null && string.IsNullOrEmpty(resolved.ApproximateName))
                return resolved.Node.Name;
        }

        return formatted;
    }

    /// <summary>
    /// Internal location codes eligible for catalog lookup, matched case-insensitively from the
    /// start of the formatted, space-separated text.
    /// </summary>
    [GeneratedRegex(@"^(?:(?:R\s*R|JP)\s+|(?:HUR|CRU|ARC|MIC)\s+(?:LEO|L[1-5])$|(?:P[1-6]|S[1-4]|PYR[1-6]|PYRO\s*[1-6]|STANTON\s*[1-4])\s+(?:LEO|L[1-5])$|(?:STANTON\s*[1-4][A-D]?|PYRO\s*[1-6][A-F]?|NYX\s*[1-3]|MANFRED\s*[1-3])$)", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex InternalLocationCodeRegex();

    /// <summary>
    /// Classifies a HUD notification. Ship channel joins and leaves are handled first. Other text
    /// is matched case-insensitively by keyword in a fixed order, and anything unmatched is logged
    /// as a generic HUD entry.
    /// </summary>
    private void ClassifyNotification(string text, string timeText, DateTimeOffset? timestampUtc)
    {
        var channel = ShipChannelRegex().Match(text);
        if (channel.Success)
        {
            var action = channel.Groups["action"].Value;
            var ship = channel.Groups["ship"].Value.Trim();
            var owner = channel.Groups["owner"].Value.Trim();
            // Joining a channel means boarding someone's ship. The owner and ship are stored, and
            // the shown vehicle id becomes the channel tag unless a seat is controlled.
            if (action.Equals("joined", StringComparison.OrdinalIgnoreCase))
            {
                _boardedShipOwner = owner;
                _boardedShipName = ship;
                _state.ShipHealthState = 1;
                SyncActiveVehicleEntityId();
                if (!string.Equals(_state.CurrentVehicle, ship, StringComparison.OrdinalIgnoreCase))
                {
                    var prev = _state.CurrentVehicle;
                    _state.CurrentVehicle = ship;
                    var detail = string.IsNullOrWhiteSpace(prev) || prev == "ON FOOT"
                        ? "BOARDED SHIP // OWNER: " + owner
                        : $"{prev} → {ship} // OWNER: {owner}";
                    AddStateChange(new GameLogEntry(timeText, "VEHICLE", "ENTERED " + ship, detail,
                        GameLogSeverity.Good));
                }
            }
            else if (action.Equals("left", StringComparison.OrdinalIgnoreCase))
            {
                _state.ShipHealthState = 0;
                _activeVehicleEntityId = "";
                _boardedShipOwner = "";
                _boardedShipName = "";
                _state.ActiveVehicleEntityId = "";
                ClearAllQtState();
                if (!string.Equals(_state.CurrentVehicle, "ON FOOT", StringComparison.OrdinalIgnoreCase))
                {
                    _state.CurrentVehicle = "ON FOOT";
                    AddStateChange(new GameLogEntry(timeText, "VEHICLE", "EXITED " + ship, "LEFT SHIP → ON FOOT",
                        GameLogSeverity.Info));
                }
            }
            return;
        }

        var lower = text.ToLowerInvariant();

        if (lower.Contains("armistice"))
        {
            EnsureInGameFromLiveEvent(timeText);
            // The word 'left' anywhere in the text selects the leaving variant, both here and in
            // the monitored-space check.
            var left = lower.Contains("left");
            var status = left ? "COMBAT SPACE" : "ARMISTICE ZONE";
            var severity = left ? GameLogSeverity.Warn : GameLogSeverity.Good;
            UpdateState("SPACE", _state.SpaceStatus, status, v => _state.SpaceStatus = v, timeText, severity);
            // Leaving armistice or monitored space with a plotted route is taken as departure.
            if (left)
                MarkQtInTransitIfPlotted(timeText, timestampUtc, "Left Armistice Zone with route plotted");
            return;
        }

        if (lower.Contains("monitored space"))
        {
            EnsureInGameFromLiveEvent(timeText);
            var left = lower.Contains("left");
            var status = left ? "UNMONITORED SPACE" : "MONITORED SPACE";
            var severity = left ? GameLogSeverity.Warn : GameLogSeverity.Good;
            UpdateState("SPACE", _state.SpaceStatus, status, v => _state.SpaceStatus = v, timeText, severity);
            if (left)
                MarkQtInTransitIfPlotted(timeText, timestampUtc, "Left Monitored Space with route plotted");
            return;
        }

        if (lower.Contains("jurisdiction"))
        {
            // The jurisdiction is the text with 'Entered ' and 'Left ' removed, upper-cased; for
            // example 'Entered Foo Jurisdiction' gives 'FOO JURISDICTION'. Ungoverned areas are
            // logged at Warn.
            var juris = text.Replace("Entered ", "", StringComparison.OrdinalIgnoreCase)
                .Replace("Left ", "", StringComparison.OrdinalIgnoreCase)
                .Trim();
            var severity = lower.Contains("ungoverned") ? GameLogSeverity.Warn : GameLogSeverity.Accent;
            UpdateState("JURISDICTION", _state.Jurisdiction, juris.ToUpperInvariant(),
                v => _state.Jurisdiction = v, timeText, severity);
            return;
        }

        if (lower.Contains("crimestat") || lower.Contains("trespass") || lower.Contains("attacked by")
            || lower.Contains("press charges") || lower.Contains("assault") || lower.Contains("homicide"))
        {
            // A law notification may name an attacker, who is recorded as attacking you, with no
            // id.
            var attackerMatch = NotificationAggressorRegex().Match(text);
            if (attackerMatch.Success)
            {
                var attacker = attackerMatch.Groups["attacker"].Value.Trim();
                TryRecordAggressorAttack(timeText, timestampUtc, attacker, "", "YOU", "ATTACKED YOU", text);
            }
            AddStateChange(new GameLogEntry(timeText, "LAW", text.ToUpperInvariant(), "Law / CrimeStat notification",
                GameLogSeverity.Danger));
            return;
        }

        // Downed sets LifeState to 2 and a medical bed sets it to 1. The incapacitated check runs
        // first.
        if (lower.Contains("incapacitated") || lower.Contains("downed"))
        {
            _state.LifeState = 2;
            AddStateChange(new GameLogEntry(timeText, "MEDICAL", "INCAPACITATED / DOWNED", text, GameLogSeverity.Warn,
                true));
            return;
        }

        if (lower.Contains("medical bed"))
        {
            _state.LifeState = 1;
            AddStateChange(new GameLogEntry(timeText, "MEDICAL", "MEDICAL BED RESTORED", text, GameLogSeverity.Good));
            return;
        }

        AddStateChange(new GameLogEntry(timeText, "HUD", text, "Game notification", GameLogSeverity.Info));
    }

    /// <summary>
    /// Central setter. It ignores blank values and case-insensitive repeats; otherwise it assigns
    /// and logs. The entry title is the new value, and the detail is 'SET → new' from blank or 'old
    /// → new'. Example: ShardId '' then 'eu_07' logs 'SET → eu_07', and a later 'EU_07' is ignored.
    /// </summary>
    private void UpdateState(string category, string current, string next, Action<string> assign, string timeText,
        GameLogSeverity severity)
    {
        if (string.IsNullOrWhiteSpace(next) || string.Equals(current, next, StringComparison.OrdinalIgnoreCase))
            return;
        assign(next);
        var detail = string.IsNullOrWhiteSpace(current) ? "SET → " + next : current + " → " + next;
        AddStateChange(new GameLogEntry(timeText, category, next, detail, severity));
    }

    /// <summary>
    /// Overflow drops entries from the front, keeping the newest ones.
    /// </summary>
    private void AddStateChange(GameLogEntry entry)
    {
        _pendingStateChanges.Add(entry);
        while (_pendingStateChanges.Count > MaxStateEvents)
            _pendingStateChanges.RemoveAt(0);
    }

    private void AddCombatEvent(GameLogEntry entry)
    {
        _pendingCombatEvents.Add(entry);
        while (_pendingCombatEvents.Count > MaxCombatEvents)
            _pendingCombatEvents.RemoveAt(0);
    }

    /// <summary>
    /// Fills the player name only while the log has not supplied one. A later character line
    /// replaces it through UpdateState, and a reset clears it.
    /// </summary>
    public void SetFallbackPlayerName(string? playerName)
    {
        var name = (playerName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name))
            return;
        lock (_pollSync)
        {
            if (string.IsNullOrWhiteSpace(_state.PlayerName))
                _state.PlayerName = name;
        }
    }

    /// <summary>
    /// Case-insensitive handle match that also treats underscores and spaces as equal. Always false
    /// until a player name is known.
    /// </summary>
    private bool IsLocalPlayer(string? candidate)
    {
        if (string.IsNullOrWhiteSpace(_state.PlayerName) || string.IsNullOrWhiteSpace(candidate))
            return false;
        var trimmed = candidate.Trim();
        var local = _state.PlayerName.Trim();
        return string.Equals(trimmed, local, StringComparison.OrdinalIgnoreCase)
               || string.Equals(trimmed.Replace('_', ' '), local.Replace('_', ' '),
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// GEIDs compare exactly after trimming. Always false until a GEID is known.
    /// </summary>
    private bool IsLocalPlayerId(string? id) =>
        !string.IsNullOrWhiteSpace(_state.PlayerGeid)
        && !string.IsNullOrWhiteSpace(id)
        && string.Equals(id.Trim(), _state.PlayerGeid.Trim(), StringComparison.Ordinal);

    /// <summary>
    /// Loose substring test over the whole line, used where no structured field identifies the
    /// player.
    /// </summary>
    private bool IsLocalPlayerPresentInLine(string line)
    {
        return !string.IsNullOrWhiteSpace(_state.PlayerName)
                   && line.Contains(_state.PlayerName, StringComparison.OrdinalIgnoreCase)
               || !string.IsNullOrWhiteSpace(_state.PlayerGeid)
               && line.Contains(_state.PlayerGeid, StringComparison.OrdinalIgnoreCase);
    }

    private bool IsFriendlyPlayer(string? candidate)
    {
        if (_friendlyHandles.Count == 0 || string.IsNullOrWhiteSpace(candidate))
            return false;
        var trimmed = candidate.Trim();
        return _friendlyHandles.Contains(trimmed)
               || _friendlyHandles.Contains(trimmed.Replace('_', ' '));
    }

    private bool IsFriendlyPlayerId(string? id) =>
        _friendlyGeids.Count > 0
        && !string.IsNullOrWhiteSpace(id)
        && _friendlyGeids.Contains(id.Trim());

    /// <summary>
    /// Reads a leading '&lt;timestamp&gt;' whose closing '&gt;' sits at index 11 to 35, so the text
    /// is 10 to 34 characters. It is parsed as UTC unless it carries its own offset. Returns local
    /// time text for display plus the UTC value; otherwise returns the current local time and null.
    /// </summary>
    private static string ExtractTime(string line, out DateTimeOffset? utc)
    {
        utc = null;
        if (line.Length > 26 && line[0] == '<')
        {
            var end = line.IndexOf('>');
            if (end > 10 && end < 36
                && DateTimeOffset.TryParse(line.AsSpan(1, end - 1), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var parsed))
            {
                utc = parsed;
                return parsed.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            }
        }

        return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// With an executable path, the log is placed one folder above the executable's folder; for
    /// example D:\Root\CHAN\Bin\app.exe gives D:\Root\CHAN\Game.log, returned even if that file
    /// does not exist yet. Without a path, subfolders of a few fixed install roots are scanned, and
    /// the most recently written Game.log wins. Returns empty when nothing is found.
    /// </summary>
    private static string ResolveLogPath(string? exePath)
    {
        if (!string.IsNullOrWhiteSpace(exePath))
        {
            try
            {
                var binDir = Path.GetDirectoryName(exePath);
                var channelRoot = string.IsNullOrWhiteSpace(binDir)
                    ? null
                    : Directory.GetParent(binDir)?.FullName;
                if (!string.IsNullOrWhiteSpace(channelRoot))
                {
                    return Path.Combine(channelRoot, "Game.log");
                }
            }
            catch
            {
                // Fall through.
            }
        }

        string[] roots =
        [
            @"C:\Games\StarCitizen",
            @"C:\Program Files\Roberts Space Industries\StarCitizen",
            @"D:\Games\StarCitizen"
        ];

        FileInfo? best = null;
        foreach (var root in roots)
        {
            if (!Directory.Exists(root))
                continue;
            try
            {
                foreach (var dir in Directory.EnumerateDirectories(root))
                {
                    var candidate = Path.Combine(dir, "Game.log");
                    if (!File.Exists(candidate))
                        continue;
                    var fi = new FileInfo(candidate);
                    if (best is null || fi.LastWriteTimeUtc > best.LastWriteTimeUtc)
                        best = fi;
                }
            }
            catch
            {
                // Ignore root scan failures.
            }
        }

        return best?.FullName ?? "";
    }

    /// <summary>
    /// The channel is the log's parent folder name in upper case, for example CHAN for
    /// D:\Root\CHAN\Game.log.
    /// </summary>
    private static string InferChannelFromPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "";
        var dir = Path.GetFileName(Path.GetDirectoryName(path) ?? "");
        return string.IsNullOrWhiteSpace(dir) ? "" : dir.ToUpperInvariant();
    }

    /// <summary>
    /// Maps attachment port names to slots. Weapon, utility and medPen ports match by prefix, armor
    /// ports match exactly, and unknown ports give null.
    /// </summary>
    private static string? MapLoadoutSlot(string port)
    {
        if (port.Equals("Armor_Helmet", StringComparison.OrdinalIgnoreCase))
            return "HELMET";
        if (port.Equals("Armor_Undersuit", StringComparison.OrdinalIgnoreCase))
            return "SUIT";
        if (port.Equals("Armor_Torso", StringComparison.OrdinalIgnoreCase)
            || port.Equals("Armor_Core", StringComparison.OrdinalIgnoreCase))
        {
            return "CORE";
        }

        if (port.Equals("Armor_Backpack", StringComparison.OrdinalIgnoreCase))
            return "PACK";
        if (port.StartsWith("wep_primary", StringComparison.OrdinalIgnoreCase))
            return "PRIMARY";
        if (port.Equals("wep_sidearm", StringComparison.OrdinalIgnoreCase))
            return "SIDEARM";
        if (port.StartsWith("utility", StringComparison.OrdinalIgnoreCase))
            return "TOOL";
        if (port.StartsWith("medPen", StringComparison.OrdinalIgnoreCase))
            return "MEDPEN";
        return null;
    }

    /// <summary>
    /// Mirrors one slot into its snapshot field; slot names outside the known set change nothing.
    /// </summary>
    private void AssignLoadoutSlot(string slot, string value)
    {
        switch (slot)
        {
            case "HELMET":
                _state.LoadoutHelmet = value;
                break;
            case "SUIT":
                _state.LoadoutSuit = value;
                break;
            case "CORE":
                _state.LoadoutCore = value;
                break;
            case "PACK":
                _state.LoadoutPack = value;
                break;
            case "PRIMARY":
                _state.LoadoutPrimary = value;
                break;
            case "SIDEARM":
                _state.LoadoutSidearm = value;
                break;
            case "TOOL":
                _state.LoadoutTool = value;
                break;
            case "MEDPEN":
                _state.LoadoutMedpen = value;
                break;
        }
    }

    /// <summary>
    /// Joins the slots in fixed order with '  |  ', for example 'HELMET: A  |  CORE: B'. Returns
    /// empty when no slot has a value.
    /// </summary>
    private string BuildLoadoutSummary()
    {
        string[] order =
            ["HELMET", "SUIT", "CORE", "PACK", "PRIMARY", "SIDEARM", "TOOL", "MEDPEN"];
        var parts = new List<string>();
        foreach (var slot in order)
        {
            if (_loadoutSlots.TryGetValue(slot, out var v) && !string.IsNullOrWhiteSpace(v))
                parts.Add(slot + ": " + v);
        }

        return parts.Count == 0 ? "" : string.Join("  |  ", parts);
    }

    /// <summary>
    /// Drops a trailing '_digits' id of 6 or more digits and turns underscores into spaces; for
    /// example 'Ship_Name_1234567' becomes 'Ship Name'.
    /// </summary>
    private static string CleanEntityName(string? raw)
    {
        var value = (raw ?? "").Trim();
        if (value.Length == 0)
            return "";
        value = TrailingIdRegex().Replace(value, "");
        return value.Replace('_', ' ').Trim();
    }

    /// <summary>
    /// Uses the same id stripping as CleanEntityName, but only names that
    /// IsLikelyNpcOrInvalidHandle flags have their underscores turned into spaces.
    /// </summary>
    private static string CleanPlayerHandle(string? raw)
    {
        var value = (raw ?? "").Trim();
        if (value.Length == 0)
            return "";
        value = TrailingIdRegex().Replace(value, "").Trim();
        // Player handles keep their underscores; only NPC-like names get spaces.
        if (IsLikelyNpcOrInvalidHandle(value.ToUpperInvariant()))
            return value.Replace('_', ' ').Trim();
        return value;
    }

    /// <summary>
    /// Caches a GEID-to-handle pair only for a plausible player: an id of at least 6 characters
    /// that is not '0', and a name with no numeric id suffix that is neither NPC-like nor an entity
    /// name. When the cache is full and the id is new, the whole cache is cleared rather than one
    /// entry evicted.
    /// </summary>
    private void TryCachePlayerGeidHandle(string? geid, string? rawName)
    {
        var id = (geid ?? "").Trim();
        var name = (rawName ?? "").Trim();
        if (id.Length < 6 || id == "0" || string.IsNullOrWhiteSpace(name))
            return;
        if (TrailingIdRegex().IsMatch(name))
            return;

        var upper = name.ToUpperInvariant();
        if (IsLikelyNpcOrInvalidHandle(upper) || IsLikelyNonPlayerEntityName(upper))
            return;

        // Bound growth per shard session.
        const int maxCacheEntries = 512;
        if (_knownPlayerHandlesByGeid.Count >= maxCacheEntries
            && !_knownPlayerHandlesByGeid.ContainsKey(id))
        {
            _knownPlayerHandlesByGeid.Clear();
        }

        _knownPlayerHandlesByGeid[id] = name;
    }

    /// <summary>
    /// Uses the same id rules as caching, so short ids and '0' give null without a lookup.
    /// </summary>
    private string? ResolveKnownPlayerHandle(string? geid)
    {
        var id = (geid ?? "").Trim();
        if (id.Length < 6 || id == "0")
            return null;
        return _knownPlayerHandlesByGeid.TryGetValue(id, out var name) ? name : null;
    }

    /// <summary>
    /// Names of ship interactables and vehicles (StreamingSOC_*, BED_/SEAT_, elevators, manufacturer
    /// prefixes) that show up in owner-removed / attachment lines and are not player handles.
    /// </summary>
    private static bool IsLikelyNonPlayerEntityName(string upper)
    {
        return upper.StartsWith("STREAMINGSOC", StringComparison.Ordinal)
               || upper.StartsWith("BED_", StringComparison.Ordinal)
               || upper.StartsWith("SEAT_", StringComparison.Ordinal)
               || upper.StartsWith("CHAIR_", StringComparison.Ordinal)
               || upper.StartsWith("DOOR_", StringComparison.Ordinal)
               || upper.StartsWith("ELEV", StringComparison.Ordinal)
               || upper.StartsWith("OOC_", StringComparison.Ordinal)
               || upper.StartsWith("RS_", StringComparison.Ordinal)
               || upper.StartsWith("LANDINGAREA", StringComparison.Ordinal)
               || upper.StartsWith("ANVL_", StringComparison.Ordinal)
               || upper.StartsWith("DRAK_", StringComparison.Ordinal)
               || upper.StartsWith("AEGS_", StringComparison.Ordinal)
               || upper.StartsWith("MISC_", StringComparison.Ordinal)
               || upper.StartsWith("CRUS_", StringComparison.Ordinal)
               || upper.StartsWith("RSI_", StringComparison.Ordinal)
               || upper.StartsWith("ORIG_", StringComparison.Ordinal)
               || upper.StartsWith("ARGO_", StringComparison.Ordinal)
               || upper.StartsWith("MRAI_", StringComparison.Ordinal)
               || upper.StartsWith("GRIN_", StringComparison.Ordinal)
               || upper.StartsWith("ESPR_", StringComparison.Ordinal)
               || upper.StartsWith("BANU_", StringComparison.Ordinal)
               || upper.StartsWith("XIAN_", StringComparison.Ordinal)
               || upper.StartsWith("VNCL_", StringComparison.Ordinal)
               || upper.StartsWith("GAMA_", StringComparison.Ordinal)
               || upper.StartsWith("TMBL_", StringComparison.Ordinal)
               || upper.StartsWith("KRIG_", StringComparison.Ordinal)
               || upper.StartsWith("CNOU_", StringComparison.Ordinal)
               || upper.StartsWith("GLSN_", StringComparison.Ordinal);
    }

    /// <summary>
    /// Like CleanEntityName but upper-cased; for example 'some_token_123456' becomes 'SOME TOKEN'.
    /// </summary>
    private static string FormatToken(string? raw)
    {
        var value = (raw ?? "").Trim();
        if (value.Length == 0)
            return "";
        value = TrailingIdRegex().Replace(value, "");
        return value.Replace('_', ' ').Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Reports watchlist handles found as whole words in a line. Lines more than 30 seconds older
    /// than the wall clock are ignored, so reparsing an old log raises no sightings. Init, version
    /// and character-login lines are skipped.
    /// </summary>
    private void ScanLineForHostileWatchlist(string line, string timeText, DateTimeOffset? timestampUtc)
    {
        var now = DateTimeOffset.UtcNow;
        var evUtc = timestampUtc ?? now;
        if (now - evUtc > TimeSpan.FromSeconds(30))
            return;
        if (line.Contains("<Init>", StringComparison.Ordinal)
            || line.Contains("ProductVersion:", StringComparison.Ordinal)
            || line.Contains("<AccountLoginCharacterStatus_Character>", StringComparison.Ordinal))
        {
            return;
        }

        foreach (var handle in _hostileHandles)
        {
            if (handle.Length < 3)
                continue;
            if (!ContainsWholeWordHandle(line, handle))
                continue;

            var shipClass = "";
            // When the line holds a vehicle token, its numeric tail of at least 8 digits is stored
            // as this handle's vehicle, and the part before it becomes the ship class; for example
            // 'ABC_Ship_123456789' gives id 123456789 and class 'ABC SHIP'. Every handle matched
            // in the line takes the first token.
            var vehMatch = HostileVehicleTokenRegex().Match(line);
            if (vehMatch.Success)
            {
                var token = vehMatch.Value;
                var underscore = token.LastIndexOf('_');
                if (underscore > 2)
                {
                    var idPart = token[(underscore + 1)..];
                    if (idPart.Length >= 8)
                    {
                        // At 128 ids, one existing key (the first the dictionary enumerates) is
                        // removed before a new id is added.
                        if (_hostileVehicleIds.Count >= 128 && !_hostileVehicleIds.ContainsKey(idPart))
                        {
                            var oldest = _hostileVehicleIds.Keys.FirstOrDefault();
                            if (oldest is not null)
                                _hostileVehicleIds.Remove(oldest);
                        }
                        _hostileVehicleIds[idPart] = handle;
                    }
                    shipClass = token[..underscore].Replace('_', ' ').Trim().ToUpperInvariant();
                }
            }

            // The tag reflects the kind of line. Death and destruction markers are checked before
            // the jump-drive and control-flow markers.
            var tag = line.Contains("Actor Death", StringComparison.OrdinalIgnoreCase)
                || line.Contains("Vehicle Destruction", StringComparison.OrdinalIgnoreCase)
                ? "COMBAT"
                : line.Contains("Jump Drive", StringComparison.OrdinalIgnoreCase)
                    ? "QT EXIT"
                    : line.Contains("Vehicle Control Flow", StringComparison.OrdinalIgnoreCase)
                        ? "SHIP SIGHTING"
                        : "DETECTED";
            RecordHostileSighting(timeText, evUtc, handle, tag, shipClass);
        }
    }

    /// <summary>
    /// Throttled per handle to one sighting per 8 seconds of wall-clock time; the queue keeps its
    /// newest 32.
    /// </summary>
    private void RecordHostileSighting(string timeText, DateTimeOffset evUtc, string handle,
        string eventTag, string shipOrDetail)
    {
        var now = DateTimeOffset.UtcNow;
        if (_lastHostileSightingUtc.TryGetValue(handle, out var last)
            && now - last < TimeSpan.FromSeconds(8))
            return;
        _lastHostileSightingUtc[handle] = now;
        _pendingHostileSightings.Add(new HostileSightingEvent(timeText, evUtc, handle, eventTag,
            shipOrDetail));
        while (_pendingHostileSightings.Count > 32)
            _pendingHostileSightings.RemoveAt(0);
    }

    /// <summary>
    /// Case-insensitive search in which the match must not touch a letter, digit, '_' or '-'. For
    /// example 'ABC' matches in '[ABC]' but not in 'xABC' or 'ABC-1'. Later occurrences are tried
    /// when an earlier one fails.
    /// </summary>
    private static bool ContainsWholeWordHandle(string line, string handle)
    {
        var idx = line.IndexOf(handle, StringComparison.OrdinalIgnoreCase);
        while (idx >= 0)
        {
            var leftOk = idx == 0 || !IsHandleChar(line[idx - 1]);
            var end = idx + handle.Length;
            var rightOk = end >= line.Length || !IsHandleChar(line[end]);
            if (leftOk && rightOk)
                return true;
            idx = line.IndexOf(handle, idx + 1, StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    private static bool IsHandleChar(char c) =>
        char.IsLetterOrDigit(c) || c == '_' || c == '-';

    /// <summary>
    /// Vehicle token: 3 to 5 uppercase letters, an underscore, a name part, an underscore and an id
    /// of 9 or more digits captured in group 1.
    /// </summary>
    [GeneratedRegex(@"\b[A-Z]{3,5}_[A-Za-z0-9_]+_(\d{9,})\b", RegexOptions.Compiled)]
    private static partial Regex HostileVehicleTokenRegex();

    /// <summary>
    /// Attacker name in notification text after phrases such as 'attacked by' or 'homicide
    /// committed by': 3 to 32 handle characters, optionally quoted.
    /// </summary>
    [GeneratedRegex(@"(?:attacked\s+by|fired\s+on\s+by|press\s+charges\s+against|(?:aggravated\s+)?assault(?:\s+committed)?\s+by|homicide(?:\s+committed)?\s+by)\s+['""]?(?<attacker>[A-Za-z0-9_\-]{3,32})['""]?", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex NotificationAggressorRegex();

    /// <summary>
    /// Attacker in single quotes after attacker, shooter, instigator, hit by or damaged by, with an
    /// optional bracketed id.
    /// </summary>
    [GeneratedRegex(@"(?:attacker|shooter|instigator|hit\s+by|damaged\s+by)\s*[:=]?\s*'(?<attacker>[^']+)'(?:\s*\[(?<attackerId>[^\]]*)\])?", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex DirectHitAggressorRegex();

    /// <summary>
    /// Causes that are not attacks: collision, crash, suicide, self-destruct and environment. A
    /// blank cause is not in this set.
    /// </summary>
    private static bool IsNonHostileDestructionCause(string cause)
    {
        if (string.IsNullOrWhiteSpace(cause))
            return false;
        return cause.Contains("COLLISION", StringComparison.OrdinalIgnoreCase)
               || cause.Contains("CRASH", StringComparison.OrdinalIgnoreCase)
               || cause.Contains("SUICIDE", StringComparison.OrdinalIgnoreCase)
               || cause.Contains("SELFDESTRUCT", StringComparison.OrdinalIgnoreCase)
               || cause.Contains("SELF DESTRUCT", StringComparison.OrdinalIgnoreCase)
               || cause.Contains("SELF-DESTRUCT", StringComparison.OrdinalIgnoreCase)
               || cause.Contains("ENVIRONMENT", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Expects upper-cased input. Blank names, names under 3 characters, names containing a space
    /// and fixed placeholder words are invalid; names containing AI, faction or turret markers
    /// count as NPCs.
    /// </summary>
    private static bool IsLikelyNpcOrInvalidHandle(string clean)
    {
        if (string.IsNullOrWhiteSpace(clean) || clean.Length < 3 || clean.Contains(' '))
            return true;
        switch (clean)
        {
            case "UNKNOWN":
            case "SUICIDE":
            case "NONE":
            case "NULL":
            case "SELF":
            case "WORLD":
            case "CRASH":
            case "ENVIRONMENT":
            case "COLLISION":
                return true;
        }

        return clean.Contains("PU_AI", StringComparison.OrdinalIgnoreCase)
               || clean.Contains("AI_CRIM", StringComparison.OrdinalIgnoreCase)
               || clean.Contains("AIMODULE", StringComparison.OrdinalIgnoreCase)
               || clean.Contains("UNMANNED", StringComparison.OrdinalIgnoreCase)
               || clean.Contains("PU_HUMAN", StringComparison.OrdinalIgnoreCase)
               || clean.Contains("NPC_", StringComparison.OrdinalIgnoreCase)
               || clean.Contains("NINETAILS", StringComparison.OrdinalIgnoreCase)
               || clean.Contains("XENOTHREAT", StringComparison.OrdinalIgnoreCase)
               || clean.Contains("HEADHUNTERS", StringComparison.OrdinalIgnoreCase)
               || clean.Contains("DUSTERS", StringComparison.OrdinalIgnoreCase)
               || clean.Contains("SECURITY", StringComparison.OrdinalIgnoreCase)
               || clean.Contains("ADVOCACY", StringComparison.OrdinalIgnoreCase)
               || clean.Contains("UEE_NAVY", StringComparison.OrdinalIgnoreCase)
               || clean.Contains("KOPION", StringComparison.OrdinalIgnoreCase)
               || clean.Contains("MAROK", StringComparison.OrdinalIgnoreCase)
               || clean.Contains("TURRET", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Finds hits on you or allies in lines that name an attacker. Cheap keyword tests come first,
    /// and kill and destruction lines are left to their own handlers. The victim is you if your
    /// name, GEID or controlled vehicle id appears; otherwise the first friendly handle present
    /// that is not the attacker, then a friendly GEID that is not the attacker id, then a friendly
    /// vehicle id.
    /// </summary>
    private void ScanLineForAggressionAgainstNet(string line, string timeText, DateTimeOffset? timestampUtc)
    {
        if (!line.Contains("OnHit", StringComparison.OrdinalIgnoreCase)
            && !line.Contains("HitInfo", StringComparison.OrdinalIgnoreCase)
            && !line.Contains("shooter", StringComparison.OrdinalIgnoreCase)
            && !line.Contains("attacker", StringComparison.OrdinalIgnoreCase)
            && !line.Contains("instigator", StringComparison.OrdinalIgnoreCase)
            && !line.Contains("Hostility", StringComparison.OrdinalIgnoreCase)
            && !line.Contains("damaged by", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (line.Contains("CActor::Kill:", StringComparison.Ordinal)
            || line.Contains("<Vehicle Destruction>", StringComparison.Ordinal)
            || line.Contains("<Vehicle Destroyed>", StringComparison.Ordinal))
        {
            return;
        }

        var direct = DirectHitAggressorRegex().Match(line);
        if (!direct.Success)
            return;

        var attacker = direct.Groups["attacker"].Value;
        var attackerId = direct.Groups["attackerId"].Value.Trim();

        string? victimLabel = null;
        if (IsLocalPlayerPresentInLine(line)
            || (!string.IsNullOrEmpty(_activeVehicleEntityId) && line.Contains(_activeVehicleEntityId, StringComparison.Ordinal)))
        {
            victimLabel = "YOU";
        }
        else
        {
            foreach (var handle in _friendlyHandles)
            {
                if (handle.Length < 3 || !ContainsWholeWordHandle(line, handle))
                    continue;
                if (string.Equals(handle, attacker.Trim(), StringComparison.OrdinalIgnoreCase))
                    continue;
                victimLabel = handle.ToUpperInvariant();
                break;
            }

            if (victimLabel is null)
            {
                foreach (var geid in _friendlyGeids)
                {
                    if (geid.Length < 4 || !line.Contains(geid, StringComparison.Ordinal))
                        continue;
                    if (string.Equals(geid, attackerId, StringComparison.Ordinal))
                        continue;
                    victimLabel = "ALLY";
                    break;
                }
            }

            if (victimLabel is null)
            {
                foreach (var pair in _friendlyVehicleIds)
                {
                    if (pair.Key.Length < 5 || !line.Contains(pair.Key, StringComparison.Ordinal))
                        continue;
                    victimLabel = pair.Value.ToUpperInvariant();
                    break;
                }
            }
        }

        if (victimLabel is null)
            return;

        TryRecordAggressorAttack(timeText, timestampUtc, attacker, attackerId, victimLabel, "FIRED ON", "", line);
    }

    /// <summary>
    /// Common sink for every aggression source. Blank, local, friendly and NPC-like attackers are
    /// ignored, and the attacker is normalized by trimming quotes and brackets and upper-casing. A
    /// vehicle token in the source line is remembered as that attacker's vehicle unless it is yours
    /// or a friend's, even when the event is then throttled. Each attacker is limited to one event
    /// per 6 seconds of wall clock, and the queue keeps its newest 32.
    /// </summary>
    private void TryRecordAggressorAttack(string timeText, DateTimeOffset? timestampUtc,
        string rawAttacker, string? attackerId, string victimLabel, string attackTag, string? weaponOrDetail,
        string? sourceLine = null)
    {
        if (string.IsNullOrWhiteSpace(rawAttacker))
            return;
        if (IsLocalPlayer(rawAttacker) || IsLocalPlayerId(attackerId)
            || IsFriendlyPlayer(rawAttacker) || IsFriendlyPlayerId(attackerId))
        {
            return;
        }

        var attacker = rawAttacker.Trim().Trim('"', '\'', '[', ']').ToUpperInvariant();
        if (IsLikelyNpcOrInvalidHandle(attacker))
            return;

        // Remember the attacker's vehicle id from a vehicle token in the source line.
        if (!string.IsNullOrEmpty(sourceLine))
        {
            var vehMatch = HostileVehicleTokenRegex().Match(sourceLine);
            if (vehMatch.Success)
            {
                var idPart = vehMatch.Groups[1].Value.Trim();
                if (!string.IsNullOrEmpty(idPart)
                    && !string.Equals(idPart, _activeVehicleEntityId, StringComparison.Ordinal)
                    && !_friendlyVehicleIds.ContainsKey(idPart))
                {
                    if (_hostileVehicleIds.Count >= 128 && !_hostileVehicleIds.ContainsKey(idPart))
                    {
                        var oldest = _hostileVehicleIds.Keys.FirstOrDefault();
                        if (oldest is not null)
                            _hostileVehicleIds.Remove(oldest);
                    }

                    _hostileVehicleIds[idPart] = attacker;
                }
            }
        }

        var now = DateTimeOffset.UtcNow;
        if (_lastAggressorUtc.TryGetValue(attacker, out var last)
            && now - last < TimeSpan.FromSeconds(6))
        {
            return;
        }

        _lastAggressorUtc[attacker] = now;
        var evUtc = timestampUtc ?? now;
        _pendingAggressorAttacks.Add(new AggressorAttackEvent(timeText, evUtc, attacker,
            victimLabel, attackTag, weaponOrDetail));
        while (_pendingAggressorAttacks.Count > 32)
            _pendingAggressorAttacks.RemoveAt(0);
    }

    [GeneratedRegex(@"ProductVersion:\s*([^\s]+)", RegexOptions.Compiled)]
    private static partial Regex ProductVersionRegex();

    [GeneratedRegex(@"Branch:\s*([^\s]+)", RegexOptions.Compiled)]
    private static partial Regex BranchRegex();

    [GeneratedRegex(@"Env:\s*([^\s\)]+)", RegexOptions.Compiled)]
    private static partial Regex EnvRegex();

    /// <summary>
    /// Example: 'geid 123 - accountId 456 - name Foo' gives geid 123 and name Foo. The name stops
    /// at whitespace or '-'.
    /// </summary>
    [GeneratedRegex(@"geid\s+(?<geid>\d+)\s*-\s*accountId\s+\d+\s*-\s*name\s+(?<name>[^\s-]+)", RegexOptions.Compiled)]
    private static partial Regex CharacterRegex();

    /// <summary>
    /// A trailing underscore followed by 6 or more digits.
    /// </summary>
    [GeneratedRegex(@"_\d{6,}$", RegexOptions.Compiled)]
    private static partial Regex TrailingIdRegex();

    /// <summary>
    /// A usable shard id has at least 4 characters, is not a placeholder word, and contains a
    /// digit, '_' or '-'. For example 'eu_07' passes, while 'abcd' and 'local_shard' do not.
    /// </summary>
    internal static bool IsValidShardId(string? shard)
    {
        if (string.IsNullOrWhiteSpace(shard))
            return false;
        var value = shard.Trim();
        if (value.Length < 4)
            return false;
        if (value.Equals("local_shard", StringComparison.OrdinalIgnoreCase)
            || value.Equals("unknown", StringComparison.OrdinalIgnoreCase)
            || value.Equals("invalid", StringComparison.OrdinalIgnoreCase)
            || value.Equals("none", StringComparison.OrdinalIgnoreCase)
            || value.Equals("null", StringComparison.OrdinalIgnoreCase)
            || value.Equals("empty", StringComparison.OrdinalIgnoreCase)
            || value.Equals("shard", StringComparison.OrdinalIgnoreCase)
            || value.Equals("shardid", StringComparison.OrdinalIgnoreCase)
            || value.Equals("shard_id", StringComparison.OrdinalIgnoreCase)
            || value.Equals("updating", StringComparison.OrdinalIgnoreCase)
            || value.Equals("frontend", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var hasDigitOrSep = false;
        foreach (var ch in value)
        {
            if (char.IsDigit(ch) || ch == '_' || ch == '-')
            {
                hasDigitOrSep = true;
                break;
            }
        }

        return hasDigitOrSep;
    }

    /// <summary>
    /// When the '&lt;Update Shard Id&gt;' tag exists, only the text after it is searched. Patterns
    /// are tried in order: 'to &lt;id&gt;', then 'ShardId[&lt;id&gt;]' (which also accepts
    /// local_shard), then forms like 'shard_id: &lt;id&gt;'. The first valid value wins; null if
    /// none.
    /// </summary>
    internal static string? ExtractShardId(string line)
    {
        var scoped = line;
        var updateShardAt = line.IndexOf("<Update Shard Id>", StringComparison.OrdinalIgnoreCase);
        if (updateShardAt >= 0)
            scoped = line[(updateShardAt + "<Update Shard Id>".Length)..];

        var updateShard = UpdateShardToRegex().Match(scoped);
        if (updateShard.Success)
        {
            var shard = updateShard.Groups[1].Value.Trim();
            if (IsValidShardId(shard))
                return shard;
        }

        var shardMatch = ShardIdRegex().Match(scoped);
        if (shardMatch.Success)
        {
            var shard = shardMatch.Groups[1].Value.Trim();
            if (shard.Equals("local_shard", StringComparison.OrdinalIgnoreCase) || IsValidShardId(shard))
                return shard;
        }

        var anyShardId = UpdateShardIdRegex().Match(scoped);
        if (anyShardId.Success)
        {
            var shard = anyShardId.Groups[1].Value.Trim();
            if (IsValidShardId(shard))
                return shard;
        }

        return null;
    }

    [GeneratedRegex(@"[Ss]hardId\[([^\]]+)\]", RegexOptions.Compiled)]
    private static partial Regex ShardIdRegex();

    [GeneratedRegex(@"\bto\s+[\['""]?([A-Za-z0-9][A-Za-z0-9_\-\.]{3,})[\]'""]?", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex UpdateShardToRegex();

    [GeneratedRegex(@"shard(?:_?id|\s+id)\s*[:=\[]\s*['""]?([A-Za-z0-9][A-Za-z0-9_\-\.]{3,})['""]?", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex UpdateShardIdRegex();

    [GeneratedRegex(@"selected\s+point\s+(?<target>[A-Za-z0-9_\-]+)\s+as\s+their\s+destination", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex QuantumTargetSelectedRegex();

    /// <summary>
    /// Fields are matched lazily in the order vehicle, Part, Zone, PlayerPilot; 'occ?ur+ed' accepts
    /// both 'occured' and 'occurred'.
    /// </summary>
    [GeneratedRegex(@"Fatal\s+Collision\s+occ?ur+ed\s+for\s+vehicle\s+(?<vehicle>[^\s\[]+).*?Part:\s*(?<part>[^,\]]+).*?Zone:\s*(?<zone>[^,\]]+).*?PlayerPilot:\s*(?<pilot>[01])", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex FatalCollisionRegex();

    [GeneratedRegex(@"ejected\s+from\s+zone\s+'(?<from>[^']+)'.*?to\s+zone\s+'(?<to>[^']+)'", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex LocalClientEjectedRegex();

    [GeneratedRegex(@"GameMode\[([^\]]+)\]", RegexOptions.Compiled)]
    private static partial Regex GameModeRegex();

    [GeneratedRegex(@"Location\[([^\]]+)\]", RegexOptions.Compiled)]
    private static partial Regex LocationInventoryRegex();

    [GeneratedRegex(@"Player\[(?<player>[^\]]+)\]\s+terminating\s+access\s+to", RegexOptions.Compiled)]
    private static partial Regex TerminateInventoryRegex();

    [GeneratedRegex(@"Player\[(?<player>[^\]]+)\]\s+Attachment\[[^,\]]+,\s*(?<item>[^,\]]+),\s*\d+\]\s+Status\[[^\]]+\]\s+Port\[(?<port>[^\]]+)\]", RegexOptions.Compiled)]
    private static partial Regex AttachmentReceivedRegex();

    [GeneratedRegex(@"\|\s*(?<vehicle>[A-Za-z0-9_]+)\[(?<vehicleId>\d+)\]\|CSCItemNavigation::CalculateRoute", RegexOptions.Compiled)]
    private static partial Regex CalculateRouteRegex();

    [GeneratedRegex(@"Planet\s+'(?<name>[^']+)'\s+\(entity\s+(?<id>\d+)\)", RegexOptions.Compiled)]
    private static partial Regex PlanetEntityRegex();

    [GeneratedRegex(@"zone host id\s*=\s*(?<id>\d+)\s+name\s*=\s*(?<name>[^\s\[]+)", RegexOptions.Compiled)]
    private static partial Regex ZoneHostEntityRegex();

    [GeneratedRegex(@"(?:ObjectContainer|StarmapLocation|LocationZone)\s+'(?<name>[^']+)'\s*(?:\[|\(entity\s+)(?<id>\d{6,})", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex LocationContainerEntityRegex();

    /// <summary>
    /// Matches a suffix such as '-12' or '_all-12' at the end of the name.
    /// </summary>
    [GeneratedRegex(@"(?:_all)?-\d+$", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex ZoneHostSuffixRegex();

    [GeneratedRegex(@"Projected Start Location is\s+(.+?)\s+for route", RegexOptions.Compiled)]
    private static partial Regex QtStartLocationRegex();

    [GeneratedRegex(@"(?:route to destination|calculated route to)\s+(\d+)", RegexOptions.Compiled)]
    private static partial Regex QtDestIdRegex();

    [GeneratedRegex(@"fuel estimate\s+([0-9]+(?:\.[0-9]+)?)", RegexOptions.Compiled)]
    private static partial Regex QtFuelEstimateRegex();

    [GeneratedRegex(@"\|\s*(?<vehicle>[A-Za-z0-9_]+)\[(?<vehicleId>\d+)\]\|CSCItemNavigation::OnQuantumDriveArrived", RegexOptions.Compiled)]
    private static partial Regex QuantumArrivedRegex();

    [GeneratedRegex(@"Added notification ""([^""\r\n]+)", RegexOptions.Compiled)]
    private static partial Regex NotificationRegex();

    /// <summary>
    /// Example: "You have joined channel 'Ship : Owner'" gives action joined, ship 'Ship' and owner
    /// 'Owner'; the ship part stops before the colon.
    /// </summary>
    [GeneratedRegex(@"You have (?<action>joined|left) channel '(?<ship>[^':]+?)\s*:\s*(?<owner>[^']+)'", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex ShipChannelRegex();

    [GeneratedRegex(@"CActor::Kill:\s*'(?<victim>[^']+)'\s*\[(?<victimId>[^\]]*)\]\s*in zone\s*'(?<zone>[^']*)'\s*killed by\s*'(?<killer>[^']+)'\s*\[(?<killerId>[^\]]*)\]\s*using\s*'(?<weapon>[^']*)'\s*\[[^\]]*\]\s*with damage type\s*'(?<dmg>[^']*)'", RegexOptions.Compiled)]
    private static partial Regex ActorDeathRegex();

    /// <summary>
    /// The driven-by clause is optional. The target destroy level and the quoted killer and cause
    /// are required.
    /// </summary>
    [GeneratedRegex(@"Vehicle\s*'(?<vehicle>[^']+)'\s*\[(?<vehicleId>[^\]]*)\]\s*in zone\s*'(?<zone>[^']*)'.*?(?:driven by\s*'(?<driver>[^']*)'(?:\s*\[(?<driverId>[^\]]*)\])?.*?)?from destroy level\s*\d+\s*to\s*(?<to>\d+)\s*caused by\s*'(?<killer>[^']*)'(?:\s*\[(?<killerId>[^\]]*)\])?\s*with\s*'(?<cause>[^']*)'", RegexOptions.Compiled)]
    private static partial Regex VehicleDestructionRegex();

    /// <summary>
    /// The class and the owner/driver GEID clause are optional, followed by the bracketed reason,
    /// the target level and the quoted killer.
    /// </summary>
    [GeneratedRegex(@"Vehicle\s*'(?<vehicle>[^']+)'\s*\[(?<vehicleId>[^\]]*)\](?:\s*class\s*'(?<class>[^']*)')?(?:\s*\(owner\s+player\s*\[(?<owner>[^\]]*)\],\s*driver\s*\[(?<driver>[^\]]*)\]\))?.*?destroyed:\s*reason\s*\[(?<cause>[^\]]*)\]\s*level\s*\[\d+\]\s*->\s*\[(?<to>\d+)\].*?killer\s*'(?<killer>[^']*)'(?:\s*\[(?<killerId>[^\]]*)\])?", RegexOptions.Compiled)]
    private static partial Regex VehicleDestroyedPtuRegex();

    [GeneratedRegex(@"(?<action>granted|releasing)\s+control\s+token\s+for\s*'(?<vehicle>[^']+)'(?:\s*\[(?<vehicleId>\d+)\])?", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex VehicleControlFlowRegex();

    [GeneratedRegex(@"MissionId\[(?<id>[^\]]*)\].*?CompletionType\[(?<state>[^\]]*)\]", RegexOptions.Compiled)]
    private static partial Regex MissionEndedRegex();

    /// <summary>
    /// The GEID must be 9 to 15 digits and the name 3 to 32 handle characters.
    /// </summary>
    [GeneratedRegex(@"(?:ENTITY ATTACHMENT|zone hosted child)\s+id\s*=\s*(?<geid>\d{9,15})\s+name\s*=\s*(?<name>[A-Za-z0-9_\-]{3,32})\b", RegexOptions.Compiled)]
    private static partial Regex OwnerRemovedPlayerRegex();
}
