using System.Collections.ObjectModel;
using System.Text.Json;
using dorvonix.Models;
using dorvonix.Relay.Protocol;
using dorvonix.Relay.Services;

namespace dorvonix;

/// <summary>
/// One operator's row in the statistics panel. It counts samples and tactical events the way the
/// relay's RelayStatisticsStore does, and takes the relay's persisted totals when they arrive.
/// Peak speed, G and altitude come only from the local telemetry of the self row.
/// </summary>
public sealed class PlayerStatRecordVm : VoipObservable
{
    private readonly VoipPlayerVm? _player;
    private readonly string _fallbackName;
    private string _inGameName = "";
    private string _lastShip = "";
    private readonly Dictionary<string, double> _shipSeconds = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _locationsVisited = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, int> _pvpVictims = new(StringComparer.OrdinalIgnoreCase);
    private int _currentKillStreak, _bestKillStreak;
    private double _flightSeconds, _qtSeconds, _onlineSeconds, _talkSeconds;
    private int? _minShieldPct, _minHullPct;
    private double? _peakSpeedMs, _peakG, _maxAltitudeM;
    private bool _wasInQt;

    public event Action<double?, double?, double?>? SelfPeaksChanged;
    public event Action<string>? SelfInGameNameChanged;
    public event Action<Dictionary<string, int>>? SelfPvpVictimsChanged;

    public PlayerStatRecordVm(VoipPlayerVm player)
    {
        _player = player;
        _fallbackName = player.DisplayName;
        if (player.RelayId is { } id) ClientId = id;
    }

    public PlayerStatRecordVm(Guid clientId, string name)
    {
        ClientId = clientId;
        _fallbackName = string.IsNullOrWhiteSpace(name) ? "OPERATOR" : name.Trim();
    }

    public Guid ClientId { get; set; }
    public bool IsSelf => _player?.IsSelf == true;
    public bool IsOnline => _player?.IsOnline == true;
    public string DisplayName => _player?.DisplayName is { Length: > 0 } n ? n : _fallbackName;
    public string InGameName => _inGameName;
    public string ShipText => _player?.ShipName is { Length: > 0 } s ? s.ToUpperInvariant() : _lastShip;

    public int SessionsCount { get; private set; }
    public int PvpKills { get; private set; }
    public int AiKills { get; private set; }
    public int TotalKills => PvpKills + AiKills;
    public int Deaths { get; private set; }
    public int CombatEngagements { get; private set; }
    public int QtJumps { get; private set; }
    public int LocationsVisitedCount => _locationsVisited.Count;

    public int CargoRoutesCompleted { get; private set; }
    public long CargoScuHauled { get; private set; }
    public long CargoAuecEarned { get; private set; }
    public int CargoStopsCompleted { get; private set; }
    public int LargestCargoRunScu { get; private set; }

    public string FlightTimeText => FormatDuration(_flightSeconds);
    public string QtTimeText => FormatDuration(_qtSeconds);
    public string OnlineTimeText => FormatDuration(_onlineSeconds);
    public string TalkTimeText => FormatDuration(_talkSeconds);
    public string PeakSpeedText => _peakSpeedMs is { } s ? $"{s:N0} m/s" : "—";
    public string PeakGLoadText => _peakG is { } g ? $"{g:F1} G" : "—";
    public string MinShieldText => _minShieldPct is { } v ? $"{v}%" : "—";
    public string MinHullText => _minHullPct is { } v ? $"{v}%" : "—";
    public string BestStreakText => _bestKillStreak.ToString();
    public string FavoriteShipText => _shipSeconds.Count > 0
        ? _shipSeconds.MaxBy(kv => kv.Value).Key
        : string.IsNullOrWhiteSpace(_lastShip) ? "—" : _lastShip;

    /// <summary>
    /// Accrues online, talk, flight and QT time over <paramref name="dtSeconds"/> and counts QT
    /// jumps on the rising edge, as the relay's SampleActiveSessions does. A zero interval only
    /// refreshes names, ship and location.
    /// </summary>
    public void Sample(VoipPlayerVm player, double dtSeconds, ObservableCollection<VoipNetVm> nets, TelemetrySnapshot? selfSnap)
    {
        if (!player.IsSelf && player.RelayId is { } relayId) ClientId = relayId;
        var handle = player.EffectiveScHandle;
        if (!string.IsNullOrWhiteSpace(handle) && !string.Equals(_inGameName, handle.Trim(), StringComparison.Ordinal))
        {
            _inGameName = handle.Trim();
            if (player.IsSelf) SelfInGameNameChanged?.Invoke(_inGameName);
        }

        var ship = string.IsNullOrWhiteSpace(player.ShipName) ? null : player.ShipName.Trim().ToUpperInvariant();
        if (ship != null) _lastShip = ship;
        if (!string.IsNullOrWhiteSpace(player.Location)) _locationsVisited.Add(player.Location.Trim().ToUpperInvariant());
        if (player.ShieldPercent is int sp) _minShieldPct = Math.Min(_minShieldPct ?? 100, Math.Clamp(sp, 0, 100));
        if (player.HullPercent is int hp) _minHullPct = Math.Min(_minHullPct ?? 100, Math.Clamp(hp, 0, 100));
        if (player.IsOnline && SessionsCount == 0) SessionsCount = 1;

        if (player.IsSelf && selfSnap != null)
        {
            var changed = false;
            if (selfSnap.Speed is double v && v > (_peakSpeedMs ?? 0)) { _peakSpeedMs = v; changed = true; }
            if (selfSnap.GCurrent is double g && Math.Abs(g) > (_peakG ?? 0)) { _peakG = Math.Abs(g); changed = true; }
            if (selfSnap.Altitude is double a && a > (_maxAltitudeM ?? 0)) { _maxAltitudeM = a; changed = true; }
            if (changed) SelfPeaksChanged?.Invoke(_peakSpeedMs, _peakG, _maxAltitudeM);
        }

        if (dtSeconds > 0 && player.IsOnline)
        {
            _onlineSeconds += dtSeconds;
            if (player.IsTalking || nets.Any(n => n.IsMemberTalking(player.Id)))
                _talkSeconds += dtSeconds;

            var flying = player.HeartRate is not null || ((player.ContextFlags >> 3) & 3) == 1;
            if (flying && ship != null)
                _shipSeconds[ship] = _shipSeconds.GetValueOrDefault(ship) + dtSeconds;

            var inQt = player.IsInQt;
            if (inQt)
            {
                _qtSeconds += dtSeconds;
                _flightSeconds += dtSeconds;
                if (!_wasInQt) QtJumps++;
            }
            else if ((player.FlightFlags & 1) != 0 && (player.FlightFlags & 128) != 0)
            {
                _flightSeconds += dtSeconds;
            }
            _wasInQt = inQt;
        }

        Raise(string.Empty);
    }

    /// <summary>
    /// Counts one tactical event for this operator with the relay's rules: kills only when the
    /// summary names this operator as the killer (or no killer), combat only when it involves
    /// them, casualties always.
    /// </summary>
    public void RecordTacticalEvent(RelayTacticalEvent ev, VoipPlayerVm player)
    {
        var summary = string.IsNullOrWhiteSpace(ev.Summary) ? "EVENT" : ev.Summary.Trim().ToUpperInvariant();
        var reporter = ev.Reporter ?? "";
        switch ((RelayTacticalEventKind)ev.Kind)
        {
            case RelayTacticalEventKind.PvpKill when PlayerStatisticsViewModel.SummaryMatchesOperator(summary, player, DisplayName, reporter):
                PvpKills++;
                CountStreak();
                var victim = PlayerStatisticsViewModel.ExtractVictimName(summary);
                var key = string.IsNullOrWhiteSpace(victim) ? "UNKNOWN" : victim;
                _pvpVictims[key] = _pvpVictims.GetValueOrDefault(key) + 1;
                if (player.IsSelf) SelfPvpVictimsChanged?.Invoke(new Dictionary<string, int>(_pvpVictims, StringComparer.OrdinalIgnoreCase));
                break;
            case RelayTacticalEventKind.Kill when PlayerStatisticsViewModel.SummaryMatchesOperator(summary, player, DisplayName, reporter):
                AiKills++;
                CountStreak();
                break;
            case RelayTacticalEventKind.Casualty:
                Deaths++;
                _currentKillStreak = 0;
                break;
            case RelayTacticalEventKind.Combat when PlayerStatisticsViewModel.SummaryInvolvesOperator(summary, player, DisplayName, reporter):
                CombatEngagements++;
                break;
            default:
                return;
        }
        Raise(string.Empty);
    }

    private void CountStreak()
    {
        _currentKillStreak++;
        if (_currentKillStreak > _bestKillStreak) _bestKillStreak = _currentKillStreak;
    }

    /// <summary>
    /// Takes the relay's persisted totals (one <see cref="RelayPlayerStatData"/> of the statistics
    /// JSON). They replace the counts made here, which only cover the time since the last sync.
    /// </summary>
    public void ApplyPersistedRelayData(JsonElement data)
    {
        var d = data.Deserialize<RelayPlayerStatData>();
        if (d == null) return;

        if (!string.IsNullOrWhiteSpace(d.InGameName)) _inGameName = d.InGameName.Trim();
        if (!string.IsNullOrWhiteSpace(d.LastShip)) _lastShip = d.LastShip;
        SessionsCount = d.SessionsCount;
        PvpKills = d.PvpKills;
        AiKills = d.AiKills;
        Deaths = d.Deaths;
        _currentKillStreak = d.CurrentKillStreak;
        _bestKillStreak = d.BestKillStreak;
        CombatEngagements = d.CombatEngagements;
        _flightSeconds = d.FlightSeconds;
        _qtSeconds = d.QtSeconds;
        QtJumps = d.QtJumps;
        _onlineSeconds = d.OnlineSeconds;
        _talkSeconds = d.TalkSeconds;
        if (d.MinShieldPct is int ms) _minShieldPct = Math.Min(_minShieldPct ?? 100, ms);
        if (d.MinHullPct is int mh) _minHullPct = Math.Min(_minHullPct ?? 100, mh);
        foreach (var loc in d.LocationsVisited ?? []) _locationsVisited.Add(loc);
        if (d.ShipSeconds is { Count: > 0 })
        {
            _shipSeconds.Clear();
            foreach (var kv in d.ShipSeconds) _shipSeconds[kv.Key] = kv.Value;
        }
        foreach (var kv in d.PvpVictims ?? [])
            _pvpVictims[kv.Key] = Math.Max(_pvpVictims.GetValueOrDefault(kv.Key), kv.Value);

        Raise(string.Empty);
    }

    /// <summary>Clears every count, time, peak, cargo total and victim tally; names stay.</summary>
    public void ResetSessionCounters()
    {
        SessionsCount = PvpKills = AiKills = Deaths = CombatEngagements = QtJumps = 0;
        _currentKillStreak = _bestKillStreak = 0;
        _flightSeconds = _qtSeconds = _onlineSeconds = _talkSeconds = 0;
        _minShieldPct = _minHullPct = null;
        _peakSpeedMs = _peakG = _maxAltitudeM = null;
        _shipSeconds.Clear();
        _locationsVisited.Clear();
        _pvpVictims = new(StringComparer.OrdinalIgnoreCase);
        CargoRoutesCompleted = CargoStopsCompleted = LargestCargoRunScu = 0;
        CargoScuHauled = CargoAuecEarned = 0;
        _wasInQt = false;
        Raise(string.Empty);
    }

    public void ApplySavedSelfPeaks(double? peakSpeedMs, double? peakG, double? maxAltitudeM)
    {
        _peakSpeedMs = peakSpeedMs;
        _peakG = peakG;
        _maxAltitudeM = maxAltitudeM;
        Raise(string.Empty);
    }

    public void ApplySavedInGameName(string? inGameName)
    {
        if (string.IsNullOrWhiteSpace(inGameName)) return;
        _inGameName = inGameName.Trim();
        Raise(nameof(InGameName));
    }

    public void ApplyCargoStats(int routes, long scu, long auec, int stops, int largestRun)
    {
        CargoRoutesCompleted = routes;
        CargoScuHauled = scu;
        CargoAuecEarned = auec;
        CargoStopsCompleted = stops;
        LargestCargoRunScu = largestRun;
        Raise(string.Empty);
    }

    public void ApplyPvpVictims(Dictionary<string, int> victims)
    {
        _pvpVictims = new Dictionary<string, int>(victims, StringComparer.OrdinalIgnoreCase);
    }

    public void RecordCargoRun(int scu, long auec, int stops, double distanceGm, string ship)
    {
        CargoRoutesCompleted++;
        CargoScuHauled += scu;
        CargoAuecEarned += auec;
        CargoStopsCompleted += stops;
        LargestCargoRunScu = Math.Max(LargestCargoRunScu, scu);
        Raise(string.Empty);
    }

    /// <summary>"2h 05m" from an hour up, else "12m 07s".</summary>
    private static string FormatDuration(double seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}h {t.Minutes:00}m" : $"{t.Minutes}m {t.Seconds:00}s";
    }
}
