/*
 * Keeps a per-player statistics table for the relay voice client and exposes a filtered, sorted
 * view of it along with a selected row. Records are keyed by the local player id. Relay clients
 * that have no local player yet are keyed by their client Guid in "N" form, and that key is moved
 * to the player id once the player appears. Data arrives through three paths: throttled SampleTick
 * calls that walk the comms player list, tactical events from the relay link, and relay statistics
 * JSON. Each path finds, migrates or creates a record before feeding it. Server switches and
 * disconnects wipe the table and reseed the self row. Self-only data (per-server flight peaks and
 * in-game name, cargo totals, PvP victim counts) is persisted as JSON in the app data directory by
 * writing a temp file and moving it over the target.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using dorvonix.Models;
using dorvonix.Relay.Protocol;
using dorvonix.Services;

namespace dorvonix;

public sealed class PlayerStatisticsViewModel : VoipObservable
{
    /// <summary>
    /// Source of the player list, the self player, the nets and the local client id; every lookup
    /// in this class goes through it.
    /// </summary>
    private readonly PlatoonCommsViewModel _comms;
    private readonly RelayLinkViewModel _link;
    /// <summary>
    /// Case-insensitive keys: either VoipPlayerVm.Id, or a relay Guid formatted "N" (32 hex digits,
    /// no dashes) for a relay client with no matching local player.
    /// </summary>
    private readonly Dictionary<string, PlayerStatRecordVm> _recordsById = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids of tactical events already recorded, so that an id delivered more than once is counted
    /// only once.
    /// </summary>
    private readonly HashSet<Guid> _seenEventIds = [];
    /// <summary>
    /// MinValue means no sample has been taken yet, so the next SampleTick runs immediately with a
    /// zero time step.
    /// </summary>
    private DateTime _lastSampleUtc = DateTime.MinValue;
    private string _playerFilter = "";
    private PlayerStatRecordVm? _selectedPlayer;
    /// <summary>
    /// Cleared whenever a new self record is created, so that EnsureSelfCargoStatsLoaded applies
    /// the saved cargo and PvP data to that new record.
    /// </summary>
    private bool _selfCargoStatsLoaded;

    /// <summary>
    /// Rebuilt wholesale by RebuildFilteredList instead of being edited in place.
    /// </summary>
    public ObservableCollection<PlayerStatRecordVm> FilteredPlayers { get; } = [];

    public PlayerStatisticsViewModel(PlatoonCommsViewModel comms, RelayLinkViewModel link)
    {
        _comms = comms;
        _link = link;
        // Sent and received events share one handler; the event-id set stops an event that comes
        // through both from being counted twice.
        link.TacticalEventReceived += RecordTacticalEvent;
        link.TacticalEventSent += RecordTacticalEvent;
        link.StatisticsReceived += ApplyRelayStatisticsJson;
        // Starting a session and losing the relay both clear the table, because its records and
        // the server key belong to one server.
        link.ServerSessionStarted += _ => ResetForServerSwitch();
        link.RelayDisconnected += ResetForServerSwitch;
        // CanResetSelectedPlayer depends on IsAdmin, so its bindings must be notified whenever
        // admin status changes.
        link.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(RelayLinkViewModel.IsAdmin))
                Raise(nameof(CanResetSelectedPlayer));
        };
    }

    /// <summary>
    /// Clears per-session stats and pre-seeds the self row so the flight panel is populated before the first relay sync.
    /// </summary>
    public void ResetForServerSwitch()
    {
        _recordsById.Clear();
        _seenEventIds.Clear();
        _lastSampleUtc = DateTime.MinValue;
        FilteredPlayers.Clear();
        // The selection is cleared before reseeding so the setter raises notifications for the old
        // row going away.
        SelectedPlayer = null;

        var self = _comms.SelfPlayer;
        var selfRec = CreateSelfRecord(self);
        // Sampled once with a zero time step and no telemetry snapshot, so the row shows current
        // values at once.
        selfRec.Sample(self, 0, _comms.Nets, null);
        _recordsById[self.Id] = selfRec;
        RebuildFilteredList();
        SelectedPlayer = selfRec;
    }

    /// <summary>Create a self record wired to persist peak flight values scoped to the current server.</summary>
    private PlayerStatRecordVm CreateSelfRecord(VoipPlayerVm self)
    {
        // Starts with the comms client id; ApplyRelayStatisticsJson may later overwrite it with
        // the relay client id.
        var rec = new PlayerStatRecordVm(self) { ClientId = _comms.ClientId };
        // A freshly created self record has none of the saved cargo or PvP data, so the next
        // EnsureSelfCargoStatsLoaded must load them again.
        _selfCargoStatsLoaded = false;
        var saved = LoadSelfPeaks(GetCurrentServerKey());
        if (saved != null)
        {
            rec.ApplySavedSelfPeaks(saved.PeakSpeedMs, saved.PeakGLoad, saved.MaxAltitudeM);
            rec.ApplySavedInGameName(saved.InGameName);
        }
        // The key is computed when the handler fires rather than captured here, so each save goes
        // to whichever server is current at that moment.
        rec.SelfPeaksChanged += (spd, g, alt) => SaveSelfPeaks(GetCurrentServerKey(), spd, g, alt);
        rec.SelfInGameNameChanged += (ign) => SaveSelfInGameName(GetCurrentServerKey(), ign);
        return rec;
    }

    /// <summary>Key used to scope persisted self-flight peaks per server the user is connected to.</summary>
    private string GetCurrentServerKey()
    {
        // All disconnected use shares a single "local" bucket.
        if (!_link.IsConnected)
            return "local";
        // Host is lowercased, room is uppercased and every part is trimmed, so " Host ", "7000",
        // "abc" gives "host:7000:ABC"; a null host or room leaves that segment empty.
        return $"{(_link.Host ?? "").Trim().ToLowerInvariant()}:{_link.PortText.Trim()}:{(_link.Room ?? "").Trim().ToUpperInvariant()}";
    }

    /// <summary>
    /// Serializes the two background writers of the peaks file, so one read-modify-write cannot
    /// drop the other's entry.
    /// </summary>
    private static readonly object SelfPeaksIoLock = new();

    /// <summary>Persisted per-server self flight peaks, stored in self-flight-peaks.json.</summary>
    private sealed class SelfFlightPeaks
    {
        public double? PeakSpeedMs { get; set; }
        public double? PeakGLoad { get; set; }
        public double? MaxAltitudeM { get; set; }
        public string? InGameName { get; set; }
    }

    private static string SelfPeaksFilePath =>
        Path.Combine(AppPaths.DataDirectory, "self-flight-peaks.json");

    /// <summary>
    /// Any read or parse failure counts as no saved data for that server.
    /// </summary>
    private static SelfFlightPeaks? LoadSelfPeaks(string serverKey)
    {
        try
        {
            var path = SelfPeaksFilePath;
            if (!File.Exists(path)) return null;
            var dict = JsonSerializer.Deserialize<Dictionary<string, SelfFlightPeaks>>(File.ReadAllText(path));
            return dict != null && dict.TryGetValue(serverKey, out var found) ? found : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Runs on the thread pool and returns at once; every failure inside is swallowed.
    /// </summary>
    private static void SaveSelfPeaks(string serverKey, double? spd, double? g, double? alt)
    {
        _ = Task.Run(() =>
        {
            try
            {
                lock (SelfPeaksIoLock)
                {
                    Directory.CreateDirectory(AppPaths.DataDirectory);
                    Dictionary<string, SelfFlightPeaks> dict;
                    try
                    {
                        // A missing, null or unreadable file starts a fresh case-insensitive map,
                        // which discards the entries of every other server.
                        dict = File.Exists(SelfPeaksFilePath)
                            ? JsonSerializer.Deserialize<Dictionary<string, SelfFlightPeaks>>(File.ReadAllText(SelfPeaksFilePath)) ?? new(StringComparer.OrdinalIgnoreCase)
                            : new(StringComparer.OrdinalIgnoreCase);
                    }
                    catch { dict = new(StringComparer.OrdinalIgnoreCase); }

                    // Preserve InGameName already stored for this server.
                    string? existingName = dict.TryGetValue(serverKey, out var storedEntry) ? storedEntry.InGameName : null;

                    // An entry with no peaks and no stored name is removed, so a reset, which
                    // passes all nulls, drops the entry unless a name was saved.
                    if (!spd.HasValue && !g.HasValue && !alt.HasValue && string.IsNullOrWhiteSpace(existingName))
                    {
                        dict.Remove(serverKey);
                    }
                    else
                    {
                        // The entry is replaced wholesale, so a null peak here clears any stored
                        // value for that field.
                        dict[serverKey] = new SelfFlightPeaks
                        {
                            PeakSpeedMs  = spd,
                            PeakGLoad    = g,
                            MaxAltitudeM = alt,
                            InGameName   = existingName
                        };
                    }

                    // Writing to a temp file and then moving it over the target leaves the
                    // previous file in place if the write fails.
                    var tmp = SelfPeaksFilePath + ".tmp";
                    File.WriteAllText(tmp, JsonSerializer.Serialize(dict));
                    File.Move(tmp, SelfPeaksFilePath, true);
                }
            }
            catch { }
        });
    }

    private static void SaveSelfInGameName(string serverKey, string inGameName)
    {
        // Blank names are never written, so this path cannot clear a stored name.
        if (string.IsNullOrWhiteSpace(inGameName)) return;
        _ = Task.Run(() =>
        {
            try
            {
                lock (SelfPeaksIoLock)
                {
                    Directory.CreateDirectory(AppPaths.DataDirectory);
                    Dictionary<string, SelfFlightPeaks> dict;
                    try
                    {
                        dict = File.Exists(SelfPeaksFilePath)
                            ? JsonSerializer.Deserialize<Dictionary<string, SelfFlightPeaks>>(File.ReadAllText(SelfPeaksFilePath)) ?? new(StringComparer.OrdinalIgnoreCase)
                            : new(StringComparer.OrdinalIgnoreCase);
                    }
                    catch { dict = new(StringComparer.OrdinalIgnoreCase); }

                    // Only the name changes; the stored peak values for this server are kept.
                    if (!dict.TryGetValue(serverKey, out var entry))
                        entry = new SelfFlightPeaks();
                    entry.InGameName = inGameName.Trim();
                    dict[serverKey] = entry;

                    var tmp = SelfPeaksFilePath + ".tmp";
                    File.WriteAllText(tmp, JsonSerializer.Serialize(dict));
                    File.Move(tmp, SelfPeaksFilePath, true);
                }
            }
            catch { }
        });
    }

    /// <summary>
    /// Linear scan that stays null until some record reports IsSelf.
    /// </summary>
    public PlayerStatRecordVm? SelfRecord => _recordsById.Values.FirstOrDefault(r => r.IsSelf);

    public string PlayerFilter
    {
        get => _playerFilter;
        // A null filter becomes empty, and the list is rebuilt only when the value actually
        // changes.
        set { if (Set(ref _playerFilter, value ?? "")) RebuildFilteredList(); }
    }

    public PlayerStatRecordVm? SelectedPlayer
    {
        get => _selectedPlayer;
        set
        {
            // Set returns true only on a real change, which is when the dependent flags need
            // notifying.
            if (Set(ref _selectedPlayer, value))
            {
                Raise(nameof(HasSelectedPlayer));
                Raise(nameof(CanResetSelectedPlayer));
            }
        }
    }

    public bool HasSelectedPlayer => _selectedPlayer != null;

    /// <summary>
    /// Anyone may reset their own row; any other row needs relay admin rights.
    /// </summary>
    public bool CanResetSelectedPlayer =>
        _selectedPlayer != null && (_selectedPlayer.IsSelf || _link.IsAdmin);

    public void SampleTick(TelemetrySnapshot selfSnap)
    {
        var now = DateTime.UtcNow;
        var dtSeconds = _lastSampleUtc == DateTime.MinValue ? 0 : (now - _lastSampleUtc).TotalSeconds;
        // Calls closer than 0.95 s to the last accepted sample are ignored; a caller ticking every
        // 250 ms therefore gets one sample in four.
        if (_lastSampleUtc != DateTime.MinValue && dtSeconds < 0.95)
            return;
        _lastSampleUtc = now;

        var rebuild = false;
        foreach (var player in _comms.Players)
        {
            if (!_recordsById.TryGetValue(player.Id, out var rec))
            {
                // Prefers RelayId over LastRelayId and ignores an empty Guid; a record stored
                // under that id by the stats JSON is moved to the player id instead of a new one
                // being made.
                if ((player.RelayId ?? player.LastRelayId)is { } rk && rk != Guid.Empty)
                {
                    var legacyKey = rk.ToString("N");
                    if (_recordsById.Remove(legacyKey, out var migrated))
                    {
                        rec = migrated;
                        _recordsById[player.Id] = rec;
                        rebuild = true;
                    }
                }

                if (rec == null)
                {
                    // If no migration happened, a new record is made; self records get the
                    // persisted peak and name wiring.
                    rec = player.IsSelf ? CreateSelfRecord(player) : new PlayerStatRecordVm(player);
                    _recordsById[player.Id] = rec;
                    rebuild = true;
                }
            }

            // The time step is capped at 5 s, so a 30 s stall credits only 5 s; only the self row
            // receives the telemetry snapshot.
            rec.Sample(player, Math.Min(dtSeconds, 5), _comms.Nets, player.IsSelf ? selfSnap : null);
        }

        // The list is rebuilt only when a record was added or the view is empty, so name or online
        // changes on existing rows do not reorder it until a later rebuild.
        if (rebuild || FilteredPlayers.Count == 0)
            RebuildFilteredList();

        // The default selection prefers the self row, otherwise the first row in sort order.
        if (SelectedPlayer == null && FilteredPlayers.Count > 0)
            SelectedPlayer = FilteredPlayers.FirstOrDefault(p => p.IsSelf) ?? FilteredPlayers[0];
    }

    public void RecordTacticalEvent(RelayTacticalEvent ev)
    {
        // Events with an empty id are never deduplicated.
        if (ev.EventId != Guid.Empty && !_seenEventIds.Add(ev.EventId))
            return;

        // Once more than 512 ids are held the whole set is dropped, so a duplicate arriving after
        // that is counted again.
        if (_seenEventIds.Count > 512)
            _seenEventIds.Clear();

        var reporter = (ev.Reporter ?? "").Trim();
        if (string.IsNullOrWhiteSpace(reporter))
            return;

        // The first player whose display name, name or handle equals the reporter
        // case-insensitively wins; events from unknown reporters are dropped.
        var player = _comms.Players.FirstOrDefault(p =>
            string.Equals(p.DisplayName, reporter, StringComparison.OrdinalIgnoreCase)
            || string.Equals(p.Name, reporter, StringComparison.OrdinalIgnoreCase)
            || string.Equals(p.EffectiveScHandle, reporter, StringComparison.OrdinalIgnoreCase));

        if (player == null)
            return;

        // Unlike SampleTick, this path does not migrate a record stored under a relay-id key.
        if (!_recordsById.TryGetValue(player.Id, out var rec))
        {
            rec = player.IsSelf ? CreateSelfRecord(player) : new PlayerStatRecordVm(player);
            _recordsById[player.Id] = rec;
            RebuildFilteredList();
        }

        rec.RecordTacticalEvent(ev, player);
    }

    /// <summary>SC ship manufacturer prefixes (name + space) — never use as pilot name.</summary>
    private static readonly string[] KnownShipPrefixes =
    [
        "AEGS ", "AEGIS ", "ANVL ", "ANVIL ", "ARGO ", "BANU ", "CNOU ", "CRUS ", "CRUSADER ",
        "DRAK ", "DRAKE ", "ESPR ", "ESPERIA ", "GAMA ", "GATAC ", "GRIN ", "GREYCAT ", "KRIG ",
        "KRUGER ", "MISC ", "MRAI ", "MIRAI ", "ORIG ", "ORIGIN ", "RSI ", "TMBL ", "TUMBRIL ",
        "VNCL ", "XIAN ", "AOPOA ", "GLSN "
    ];
    /// <summary>
    /// Uppercases before comparing, so matching ignores case; the trailing space in each prefix
    /// means "misc x" matches but "MISC" alone or "MISCX" does not.
    /// </summary>
    private static bool IsLikelyShipName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var upper = value.Trim().ToUpperInvariant();
        return KnownShipPrefixes.Any(p => upper.StartsWith(p, StringComparison.Ordinal));
    }

    /// <summary>
    /// Checks the markers in list order and takes the text after the first one found, not the
    /// earliest in the text. Trace: "ALPHA DESTROYED BRAVO (MISC X) // 120m" leaves "BRAVO (MISC X)
    /// // 120m", records "MISC X" as the ship, cuts at "(" and returns "BRAVO".
    /// </summary>
    internal static string ExtractVictimName(string summary)
    {
        if (string.IsNullOrWhiteSpace(summary))
            return "";

        string[] markers = [" DESTROYED ", " KILLED ", " -> ", " → "];
        var markerIndex = -1;
        foreach (var m in markers)
        {
            markerIndex = summary.IndexOf(m, StringComparison.OrdinalIgnoreCase);
            if (markerIndex >= 0)
            {
                markerIndex += m.Length;
                break;
            }
        }

        // No marker at all yields an empty result.
        var name = markerIndex >= 0 ? summary[markerIndex..].Trim() : "";
        if (string.IsNullOrWhiteSpace(name))
            return "";

        // "PILOT (AEGIS GLADIUS)" — strip ship model from parentheses.
        var shipInParens = "";
        var lp = name.LastIndexOf('(');
        var rp = name.LastIndexOf(')');
        // Needs at least one character between the last "(" and ")"; the contents are uppercased,
        // capped at 32 characters, and skipped when they are only a status word.
        if (lp >= 0 && rp > lp + 1)
        {
            var paren = name[(lp + 1)..rp].Trim().ToUpperInvariant();
            if (!string.IsNullOrWhiteSpace(paren)
                && paren != "DESTROYED"
                && paren != "SOFT DEATH"
                && paren != "KILLED")
                shipInParens = paren.Length > 32 ? paren[..32].Trim() : paren;
        }

        // A name that starts with "(" is not cut here, because the check requires the index to be
        // above zero.
        var openParen = name.IndexOf('(');
        if (openParen > 0)
            name = name[..openParen].Trim();
        // Text after " //" is dropped, as in the trace above.
        var metricsSep = name.IndexOf(" //", StringComparison.Ordinal);
        if (metricsSep > 0)
            name = name[..metricsSep].Trim();

        // Remote relay/log format: victim ship only, no pilot name.
        if (string.IsNullOrWhiteSpace(shipInParens) && IsLikelyShipName(name))
        {
            // With no parentheses, "misc x" becomes the ship "MISC X" and the result is "UNKNOWN
            // (MISC X)"; a name over 32 characters is cut without being uppercased.
            shipInParens = name.Length > 32 ? name[..32].Trim() : name.ToUpperInvariant();
            name = "UNKNOWN";
        }

        // Names shorter than two characters are reported as unknown, with the ship attached when
        // one was found.
        if (name.Length < 2 || name.Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(shipInParens))
                return $"UNKNOWN ({shipInParens})";
            return "UNKNOWN";
        }

        // Long names are capped at 40 characters.
        return name.Length > 40 ? name[..40].Trim() : name;
    }

    /// <summary>
    /// Checks whether the killer in «X DESTROYED Y» is the operator; summaries without that split count as a match.
    /// </summary>
    internal static bool SummaryMatchesOperator(string summary, VoipPlayerVm? player, string displayName, string reporter)
    {
        // The killer is the text before " DESTROYED "; an index of zero or below, meaning absent
        // or at the very start, counts as a match.
        var destroyedIndex = summary.IndexOf(" DESTROYED ", StringComparison.OrdinalIgnoreCase);
        if (destroyedIndex <= 0)
            return true;

        var killer = summary[..destroyedIndex].Trim();
        if (string.IsNullOrWhiteSpace(killer))
            return true;

        // Compares the whole killer text, also with underscores as spaces, so killer "RED FOX"
        // matches the candidate "Red_Fox".
        bool Matches(string? candidate)
        {
            if (string.IsNullOrWhiteSpace(candidate))
                return false;
            var c = candidate.Trim();
            return string.Equals(killer, c, StringComparison.OrdinalIgnoreCase)
                || string.Equals(killer.Replace('_', ' '), c.Replace('_', ' '), StringComparison.OrdinalIgnoreCase);
        }

        return Matches(displayName)
            || Matches(reporter)
            || Matches(player?.DisplayName)
            || Matches(player?.Name)
            || Matches(player?.EffectiveScHandle);
    }

    internal static bool SummaryInvolvesOperator(string summary, VoipPlayerVm? player, string displayName, string reporter)
    {
        // Summaries with none of the three markers count as involving the operator.
        if (!summary.Contains(" DESTROYED ", StringComparison.OrdinalIgnoreCase)
            && !summary.Contains(" -> ", StringComparison.OrdinalIgnoreCase)
            && !summary.Contains(" → ", StringComparison.OrdinalIgnoreCase))
            return true;

        // Combat feed uses spaces between words while OP names may use snake_case.
        var normalizedSummary = summary.Replace('_', ' ');

        // Substring containment, so a candidate found on either the killer or the victim side
        // counts; "ALPHA DESTROYED Red Fox" matches the reporter "red_fox" through the normalized
        // text.
        bool Matches(string? candidate)
        {
            if (string.IsNullOrWhiteSpace(candidate))
                return false;
            var c = candidate.Trim();
            return summary.Contains(c, StringComparison.OrdinalIgnoreCase)
                || normalizedSummary.Contains(c.Replace('_', ' '), StringComparison.OrdinalIgnoreCase);
        }

        return Matches(displayName)
            || Matches(reporter)
            || Matches(player?.DisplayName)
            || Matches(player?.Name)
            || Matches(player?.EffectiveScHandle);
    }

    /// <summary>
    /// Expects a root object holding a "Players" array; entries whose ClientId is missing,
    /// unparsable or empty are skipped.
    /// </summary>
    public void ApplyRelayStatisticsJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("Players", out var playersEl)
                || playersEl.ValueKind != JsonValueKind.Array)
                return;

            foreach (var p in playersEl.EnumerateArray())
            {
                // A ClientId that is present but not a JSON string makes GetString throw, which
                // ends the whole loop through the catch below.
                if (!p.TryGetProperty("ClientId", out var idEl)
                    || !Guid.TryParse(idEl.GetString(), out var clientId)
                    || clientId == Guid.Empty)
                    continue;

                // Falls back to "OPERATOR" when Name is missing or null; the name is only used for
                // clients with no local player.
                var name = p.TryGetProperty("Name", out var nameEl) ? nameEl.GetString() ?? "OPERATOR" : "OPERATOR";
                // The local client id maps to the self player; other clients are matched by their
                // current or last relay id.
                var player = clientId == _comms.ClientId
                    ? _comms.SelfPlayer
                    : _comms.Players.FirstOrDefault(x => x.RelayId == clientId || x.LastRelayId == clientId);

                PlayerStatRecordVm? rec;
                if (player != null)
                {
                    if (!_recordsById.TryGetValue(player.Id, out rec))
                    {
                        // Same migration as in SampleTick: a record first stored under the relay
                        // id moves to the player id.
                        var legacyKey = clientId.ToString("N");
                        if (_recordsById.Remove(legacyKey, out var migrated))
                            rec = migrated;
                        else
                            rec = player.IsSelf ? CreateSelfRecord(player) : new PlayerStatRecordVm(player);
                        _recordsById[player.Id] = rec;
                    }

                    // Keeps the relay id on the record so that a later reset can target it on the
                    // relay.
                    rec.ClientId = clientId;
                }
                else
                {
                    // Unmatched clients are kept under the "N" key until a matching player
                    // appears.
                    var key = clientId.ToString("N");
                    if (!_recordsById.TryGetValue(key, out rec))
                    {
                        rec = new PlayerStatRecordVm(clientId, name);
                        _recordsById[key] = rec;
                    }
                }

                rec.ApplyPersistedRelayData(p);
            }

            // Rebuilt on every payload, since records may have been added or migrated.
            RebuildFilteredList();
            if (SelectedPlayer == null && FilteredPlayers.Count > 0)
                SelectedPlayer = FilteredPlayers.FirstOrDefault(p => p.IsSelf) ?? FilteredPlayers[0];
        }
        catch (Exception ex)
        {
            // Any failure is logged and stops processing; entries applied before the failure stay
            // applied.
            App.Log("STATS JSON", ex);
        }
    }

    public void ResetSelectedPlayerStats()
    {
        var rec = _selectedPlayer;
        // Same rule as the reset button: a null selection or missing rights does nothing.
        if (rec == null || !CanResetSelectedPlayer)
            return;

        // Self rows target the local client id, other rows their recorded ClientId; an empty id
        // resets only the local counters.
        var target = rec.IsSelf ? _comms.ClientId : rec.ClientId;
        rec.ResetSessionCounters();
        if (rec.IsSelf)
        {
            var serverKey = GetCurrentServerKey();
            // All nulls removes this server's peaks entry unless a name is stored; this write
            // happens in the background, while the two below are synchronous.
            SaveSelfPeaks(serverKey, null, null, null);
            // The cargo and PvP files are not scoped to a server, so a self reset clears them for
            // every server.
            SaveSelfCargoStats(0, 0, 0, 0, 0);
            SaveSelfPvpVictims(new Dictionary<string, int>());
        }

        if (target != Guid.Empty)
            _link.ResetPlayerStatistics(target);
    }

    private static string PvpVictimsPath => Path.Combine(AppPaths.DataDirectory, "pvp-victims.json");

    /// <summary>
    /// A missing file or any failure yields an empty case-insensitive map; failures are also
    /// logged.
    /// </summary>
    private static Dictionary<string, int> LoadSelfPvpVictims()
    {
        try
        {
            if (!File.Exists(PvpVictimsPath))
                return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            return JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(PvpVictimsPath))
                   ?? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            App.Log("PVP VICTIMS LOAD", ex);
            return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Runs synchronously on the caller's thread, unlike the peaks saves.
    /// </summary>
    private static void SaveSelfPvpVictims(Dictionary<string, int> victims)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataDirectory);
            var tmp = PvpVictimsPath + ".tmp";
            var json = JsonSerializer.Serialize(victims, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(tmp, json);
            File.Move(tmp, PvpVictimsPath, true);
        }
        catch (Exception ex)
        {
            App.Log("PVP VICTIMS SAVE", ex);
        }
    }

    private static string CargoStatsPath => Path.Combine(AppPaths.DataDirectory, "cargo-stats.json");

    /// <summary>
    /// Loads only once per self record. Before a self row exists it returns without setting the flag,
    /// so a later call tries again. A failed read still counts as loaded.
    /// </summary>
    public void EnsureSelfCargoStatsLoaded()
    {
        if (_selfCargoStatsLoaded)
            return;

        var self = SelfRecord;
        if (self == null)
            return;

        _selfCargoStatsLoaded = true;
        try
        {
            if (File.Exists(CargoStatsPath))
            {
                var json = File.ReadAllText(CargoStatsPath);
                var saved = JsonSerializer.Deserialize<PersistedCargoStats>(json);
                if (saved != null)
                {
                    self.ApplyCargoStats(
                        saved.RoutesCompleted,
                        saved.ScuHauled,
                        saved.AuecEarned,
                        saved.StopsCompleted,
                        saved.LargestRunScu);
                }
            }
        }
        catch (Exception ex)
        {
            App.Log("CARGO STATS LOAD", ex);
        }

        var pvpVictims = LoadSelfPvpVictims();
        // Only a non-empty saved map is applied to the record.
        if (pvpVictims.Count > 0)
            self.ApplyPvpVictims(pvpVictims);
        // Unsubscribing first stops a repeated load on the same record from attaching the save
        // handler twice.
        self.SelfPvpVictimsChanged -= SaveSelfPvpVictims;
        self.SelfPvpVictimsChanged += SaveSelfPvpVictims;
    }

    public void RecordCargoRouteCompleted(int scu, long auec, int stops, double distanceGm, string ship)
    {
        // Loading first means the new run adds to the saved totals instead of overwriting the file
        // with a fresh record's counts.
        EnsureSelfCargoStatsLoaded();
        var self = SelfRecord;
        if (self == null) return;
        self.RecordCargoRun(scu, auec, stops, distanceGm, ship);
        // Writes the record's full totals after each run, not just the delta.
        SaveSelfCargoStats(self.CargoRoutesCompleted, self.CargoScuHauled, self.CargoAuecEarned,
            self.CargoStopsCompleted, self.LargestCargoRunScu);
    }

    /// <summary>
    /// Synchronous; failures are logged and the previous file is left in place.
    /// </summary>
    private static void SaveSelfCargoStats(int routes, long scu, long auec, int stops, int bestRun)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.DataDirectory);
            var data = new PersistedCargoStats
            {
                RoutesCompleted = routes,
                ScuHauled = scu,
                AuecEarned = auec,
                StopsCompleted = stops,
                LargestRunScu = bestRun
            };
            var tmp = CargoStatsPath + ".tmp";
            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(tmp, json);
            File.Move(tmp, CargoStatsPath, true);
        }
        catch (Exception ex)
        {
            App.Log("CARGO STATS SAVE", ex);
        }
    }

    /// <summary>
    /// Shape of cargo-stats.json; properties missing from the file deserialize as zero.
    /// </summary>
    private sealed class PersistedCargoStats
    {
        public int RoutesCompleted { get; set; }
        public long ScuHauled { get; set; }
        public long AuecEarned { get; set; }
        public int StopsCompleted { get; set; }
        public int LargestRunScu { get; set; }
    }

    /// <summary>
    /// An empty filter shows every record; otherwise a record matches on display name, in-game name
    /// or ship text. Rows are ordered self first, then online, then display name ignoring case.
    /// </summary>
    private void RebuildFilteredList()
    {
        var filter = _playerFilter.Trim();
        var list = _recordsById.Values
            .Where(r => string.IsNullOrEmpty(filter)
                        || r.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                        || r.InGameName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                        || r.ShipText.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(r => r.IsSelf)
            .ThenByDescending(r => r.IsOnline)
            .ThenBy(r => r.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Clearing and re-adding raises one reset and one add per row; SelectedPlayer is not
        // changed even when it is filtered out.
        FilteredPlayers.Clear();
        foreach (var item in list)
            FilteredPlayers.Add(item);
    }
}
