/*
 * A WPF view model that turns the game-log service's parsed state and events into bindable text,
 * brushes, two filtered feeds and two lists of fading toasts, with a demo mode that swaps in a
 * local snapshot as the data source. Poll runs the service on a thread-pool task and applies the
 * results on the UI dispatcher. An in-flight flag and a generation counter guard that step;
 * StopWatching and a log path change bump the counter so stale results are dropped. Each feed
 * keeps an unfiltered master list, newest first and capped at 150, from which the visible
 * collection is filtered and rebuilt when a filter toggles. Toasts arrive from polls, remote
 * pushes and the demo, are trimmed to persisted caps, and are aged out by UpdateQtVicinityFade.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using dorvonix.Services;

namespace dorvonix
{
    /// <summary>
    /// Derives from VoipObservable, whose Set and Raise carry every change notification here. Set's
    /// bool result is used to skip persistence and trimming when a value did not actually change.
    /// </summary>
    public sealed class GameLogViewModel : VoipObservable
    {
        /// <summary>
        /// Minimum gap between non-forced polls, compared against Environment.TickCount64 in Poll.
        /// A call 300 ms after the last accepted poll is ignored unless force is true.
        /// </summary>
        private const int PollIntervalMs = 500;
        /// <summary>
        /// Cap for both master lists and both visible feeds. Inserts go to index 0 and the tail is
        /// removed, so the 151st row pushes out the oldest.
        /// </summary>
        private const int MaxFeedRows = 150;

        /// <summary>
        /// Frozen static brushes are shared by every instance and every toast. Freezing makes them
        /// immutable and usable from any thread.
        /// </summary>
        private static readonly Brush FriendlyBlue =
            FreezeBrush(77, 166, 255);   // #4DA6FF

        /// <summary>
        /// The translucent backgrounds are picked per toast: friendly for allies, neutral for
        /// unknown ships, remote QT reports and uncertain deaths, good only for the demo's own
        /// kill, and danger for hostile alerts and combat deaths.
        /// </summary>
        private static readonly Brush FriendlyToastBg =
            FreezeBrush(216, 7, 19, 32); // #D8071320

        private static readonly Brush NeutralToastBg =
            FreezeBrush(216, 26, 19, 5); // #D81A1305

        private static readonly Brush SelfCombatGoodBg =
            FreezeBrush(216, 7, 26, 16); // #D8071A10

        private static readonly Brush SelfCombatDangerBg =
            FreezeBrush(216, 34, 8, 8);  // #D8220808

        /// <summary>
        /// Loaded once at construction from the settings store; the setter below clamps new values
        /// and writes them back.
        /// </summary>
        private int _maxQtVicinityToasts = dorvonix.Services.SettingsStore.LoadCommsHudQtMaxItems();
        public int MaxQtVicinityToasts
        {
            get => _maxQtVicinityToasts;
            set
            {
                // Clamps to 1..12 before comparing, so setting 20 stores and persists 12, and
                // setting 0 stores 1.
                int clamped = System.Math.Clamp(value, 1, 12);
                // Set reports no change when the clamped value equals the current one; returning
                // here then skips both the save and the trim.
                if (!Set(ref _maxQtVicinityToasts, clamped)) return;
                dorvonix.Services.SettingsStore.SaveCommsHudQtMaxItems(clamped);
                // Newest toasts sit at index 0, so lowering the cap removes from the end and drops
                // the oldest first. For example, 8 toasts with a new cap of 6 lose the two oldest.
                while (QtVicinityWarnings.Count > _maxQtVicinityToasts)
                    QtVicinityWarnings.RemoveAt(QtVicinityWarnings.Count - 1);
                Raise(nameof(HasQtVicinityWarnings));
            }
        }

        private double _qtToastHoldSeconds = dorvonix.Services.SettingsStore.LoadCommsHudQtHoldSeconds();
        public double QtToastHoldSeconds
        {
            get => _qtToastHoldSeconds;
            set
            {
                // Rounds to one decimal, then clamps to 1..120 seconds; NaN or infinity resets the
                // value to 12. For example, 0.04 rounds to 0.0 and becomes 1.0, 150 becomes 120,
                // and 7.26 becomes 7.3.
                double clamped = double.IsFinite(value) ? System.Math.Clamp(Math.Round(value, 1), 1.0, 120.0) : 12.0;
                if (!Set(ref _qtToastHoldSeconds, clamped)) return;
                dorvonix.Services.SettingsStore.SaveCommsHudQtHoldSeconds(clamped);
                // The combined text depends on both hold and fade, so each of the two setters
                // raises it.
                Raise(nameof(QtToastTotalSecondsText));
            }
        }

        private double _qtToastFadeSeconds = dorvonix.Services.SettingsStore.LoadCommsHudQtFadeSeconds();
        public double QtToastFadeSeconds
        {
            get => _qtToastFadeSeconds;
            set
            {
                // Same rounding and 1..120 clamp as the hold time, with 8 seconds as the fallback
                // for non-finite input.
                double clamped = double.IsFinite(value) ? System.Math.Clamp(Math.Round(value, 1), 1.0, 120.0) : 8.0;
                if (!Set(ref _qtToastFadeSeconds, clamped)) return;
                dorvonix.Services.SettingsStore.SaveCommsHudQtFadeSeconds(clamped);
                Raise(nameof(QtToastTotalSecondsText));
            }
        }

        /// <summary>
        /// The sum is formatted with '0.#', so 12 + 8 shows '20s TOTAL' and 12.5 + 8 shows '20.5s
        /// TOTAL'.
        /// </summary>
        public string QtToastTotalSecondsText =>
            $"{_qtToastHoldSeconds + _qtToastFadeSeconds:0.#}s TOTAL";

        private int _maxCombatVicinityToasts = dorvonix.Services.SettingsStore.LoadCommsHudCombatMaxItems();
        public int MaxCombatVicinityToasts
        {
            get => _maxCombatVicinityToasts;
            set
            {
                // Same 1..12 clamp, persistence and oldest-first trim as the QT cap, applied to
                // the combat toasts.
                int clamped = System.Math.Clamp(value, 1, 12);
                if (!Set(ref _maxCombatVicinityToasts, clamped)) return;
                dorvonix.Services.SettingsStore.SaveCommsHudCombatMaxItems(clamped);
                while (CombatVicinityWarnings.Count > _maxCombatVicinityToasts)
                    CombatVicinityWarnings.RemoveAt(CombatVicinityWarnings.Count - 1);
                Raise(nameof(HasCombatVicinityWarnings));
            }
        }

        private double _combatToastHoldSeconds = dorvonix.Services.SettingsStore.LoadCommsHudCombatHoldSeconds();
        public double CombatToastHoldSeconds
        {
            get => _combatToastHoldSeconds;
            set
            {
                // Non-finite input falls back to 5 seconds; any other value is rounded to one
                // decimal and clamped to 1..120.
                double clamped = double.IsFinite(value) ? System.Math.Clamp(Math.Round(value, 1), 1.0, 120.0) : 5.0;
                if (!Set(ref _combatToastHoldSeconds, clamped)) return;
                dorvonix.Services.SettingsStore.SaveCommsHudCombatHoldSeconds(clamped);
                Raise(nameof(CombatToastTotalSecondsText));
            }
        }

        private double _combatToastFadeSeconds = dorvonix.Services.SettingsStore.LoadCommsHudCombatFadeSeconds();
        public double CombatToastFadeSeconds
        {
            get => _combatToastFadeSeconds;
            set
            {
                // Non-finite input falls back to 20 seconds. The fade length is also the divisor
                // in the combat opacity formula in UpdateQtVicinityFade, and the 1.0 floor keeps
                // that divisor nonzero.
                double clamped = double.IsFinite(value) ? System.Math.Clamp(Math.Round(value, 1), 1.0, 120.0) : 20.0;
                if (!Set(ref _combatToastFadeSeconds, clamped)) return;
                dorvonix.Services.SettingsStore.SaveCommsHudCombatFadeSeconds(clamped);
                Raise(nameof(CombatToastTotalSecondsText));
            }
        }

        public string CombatToastTotalSecondsText =>
            $"{_combatToastHoldSeconds + _combatToastFadeSeconds:0.#}s TOTAL";

        private bool _showTeammateCombatToasts =
            dorvonix.Services.SettingsStore.LoadCommsHudShowTeammateCombatToasts();
        public bool ShowTeammateCombatToasts
        {
            get => _showTeammateCombatToasts;
            set
            {
                // Persists only when the value changed. PushRemoteTacticalToast reads the field to
                // suppress remote combat toasts, but it still records their feed rows.
                if (!Set(ref _showTeammateCombatToasts, value)) return;
                dorvonix.Services.SettingsStore.SaveCommsHudShowTeammateCombatToasts(value);
            }
        }

        private bool _showTeammateQtToasts =
            dorvonix.Services.SettingsStore.LoadCommsHudShowTeammateQtToasts();
        public bool ShowTeammateQtToasts
        {
            get => _showTeammateQtToasts;
            set
            {
                // When off, PushRemoteTacticalToast drops remote CONTACT QT reports entirely; no
                // toast is shown and no feed row is written for them.
                if (!Set(ref _showTeammateQtToasts, value)) return;
                dorvonix.Services.SettingsStore.SaveCommsHudShowTeammateQtToasts(value);
            }
        }

        /// <summary>
        /// Goes through each public setter, so every value is clamped and persisted, and the two
        /// caps trim the current toasts. Values already equal to the default are skipped by Set.
        /// </summary>
        public void ResetCommsHudTimingDefaults()
        {
            CombatToastHoldSeconds = 5.0;
            CombatToastFadeSeconds = 20.0;
            MaxCombatVicinityToasts = 6;
            QtToastHoldSeconds = 12.0;
            QtToastFadeSeconds = 8.0;
            MaxQtVicinityToasts = 6;
            ShowTeammateCombatToasts = true;
            ShowTeammateQtToasts = true;
        }

        private static Brush FreezeBrush(byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        private static Brush FreezeBrush(byte a, byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// _service owns the parsed log state. _demoState replaces it as the data source while demo
        /// mode is on (see ActiveState).
        /// </summary>
        private readonly StarCitizenGameLogService _service = new();
        private readonly GameLogStateSnapshot _demoState = new();
        /// <summary>
        /// Unfiltered master lists, newest first and capped at MaxFeedRows. StateChanges and
        /// CombatEvents are filtered views rebuilt from these whenever a filter toggles.
        /// </summary>
        private readonly List<GameLogEventVm> _allStateChanges = new();
        private readonly List<GameLogEventVm> _allCombatEvents = new();

        /// <summary>
        /// Replaced as a whole by UpdateFriendlies and read by the friendlies badge, brush and
        /// tooltip.
        /// </summary>
        private List<FriendlyPlayerIdentity> _friendlies = new();

        /// <summary>
        /// TickCount64 value of the last accepted poll; reset to 0 before forced polls.
        /// </summary>
        private long _lastPollMs;
        private bool _isWatching;
        /// <summary>
        /// False until ApplyPollResults has run once after a start, reload or path change. That
        /// first batch is treated as catch-up, and its vicinity events are filtered by age.
        /// </summary>
        private bool _hasCompletedInitialPoll;

        private bool _isDemoMode;
        private DateTime _demoStartedUtc;
        private DateTime _lastDemoEventUtc;
        /// <summary>
        /// Counter that picks which of the four scripted demo events fires next.
        /// </summary>
        private int _demoStep;

        /// <summary>
        /// Visible-feed filters. Nearby QT controls whether rows about other entities appear in the
        /// state feed; only-my-combat limits the combat feed to rows involving self or a friendly.
        /// </summary>
        private bool _showNearbyQt = true;
        private bool _onlyMyCombat;

        /// <summary>
        /// Normalized values from ApplyLiveTelemetryOverrides. Each one, when not null, wins over
        /// the matching log value in the display text properties.
        /// </summary>
        private string? _livePlayerName;
        private string? _liveSessionState;
        private string? _liveGameMode;
        private string? _liveShard;
        private string? _liveLocation;
        private string? _liveJurisdiction;
        private string? _liveSpaceStatus;

        /// <summary>
        /// Holds 1 while a poll is running or its results are waiting on the dispatcher. It is
        /// taken with CompareExchange and released on every exit path of Poll.
        /// </summary>
        private int _pollInFlight;
        /// <summary>
        /// Generation counter, bumped when watching stops or the log path changes. A poll that
        /// captured an older value discards its results instead of applying them.
        /// </summary>
        private int _pollGen;

        /// <summary>
        /// Every display property reads through this, so entering demo mode switches all of them at
        /// once without touching the service.
        /// </summary>
        private GameLogStateSnapshot ActiveState => _isDemoMode ? _demoState : _service.State;

        public ObservableCollection<GameLogEventVm> StateChanges { get; } = new();
        public ObservableCollection<GameLogEventVm> CombatEvents { get; } = new();
        public ObservableCollection<QtVicinityWarningVm> QtVicinityWarnings { get; } = new();
        public ObservableCollection<CombatVicinityWarningVm> CombatVicinityWarnings { get; } = new();
        public bool HasQtVicinityWarnings => QtVicinityWarnings.Count > 0;
        public bool HasCombatVicinityWarnings => CombatVicinityWarnings.Count > 0;

        /// <summary>
        /// Demo mode counts as watching and connected even when the log watcher is off. Outside
        /// demo mode, IsConnected also needs the service to have found the file.
        /// </summary>
        public bool IsWatching => _isWatching || _isDemoMode;
        public bool IsConnected => _isDemoMode || (_isWatching && _service.State.FileFound);

        /// <summary>
        /// The raw identity values come only from the live service. In demo mode, or when not
        /// watching, they are empty strings rather than the demo values.
        /// </summary>
        public string RawPlayerName => _isWatching && !_isDemoMode ? _service.State.PlayerName : "";
        public string RawPlayerGeid => _isWatching && !_isDemoMode ? _service.State.PlayerGeid : "";
        public string RawVehicleEntityId => _isWatching && !_isDemoMode ? _service.State.ActiveVehicleEntityId : "";

        /// <summary>
        /// Null when disconnected, blank, or equal to 'ON FOOT' in any case, so callers get a
        /// vehicle name only while the player is in one.
        /// </summary>
        public string? RawCurrentVehicle =>
            IsConnected && !string.IsNullOrWhiteSpace(ActiveState.CurrentVehicle) &&
            !string.Equals(ActiveState.CurrentVehicle, "ON FOOT", StringComparison.OrdinalIgnoreCase)
                ? ActiveState.CurrentVehicle
                : null;

        /// <summary>
        /// Both fall back to 0 while disconnected; VitalState.Alive is the code the demo writes
        /// into both.
        /// </summary>
        public byte RawFallbackLifeState => IsConnected ? ActiveState.LifeState : (byte)0;
        public byte RawFallbackShipState => IsConnected ? ActiveState.ShipHealthState : (byte)0;

        /// <summary>Codes of the raw life and ship states: 1 is alive, or in a vehicle.</summary>
        public static class VitalState
        {
            public const byte Alive = 1;
        }
        /// <summary>
        /// Prefers Location and falls back to Jurisdiction. It yields null when both are blank or
        /// the view is disconnected.
        /// </summary>
        public string? RawLocation => IsConnected
            ? (string.IsNullOrWhiteSpace(ActiveState.Location) ? (string.IsNullOrWhiteSpace(ActiveState.Jurisdiction) ? null : ActiveState.Jurisdiction) : ActiveState.Location)
            : null;

        /// <summary>
        /// True only when the status is 'IN TRANSIT' and the transit either has no start stamp or
        /// began at most 12 minutes ago. A transit started 13 minutes ago reads as inactive here,
        /// even though LastQtStatus still says IN TRANSIT.
        /// </summary>
        private bool IsQtTransitActive => IsConnected && string.Equals(ActiveState.LastQtStatus, "IN TRANSIT", StringComparison.Ordinal)
            && (!ActiveState.QtTransitStartedUtc.HasValue || DateTimeOffset.UtcNow - ActiveState.QtTransitStartedUtc.Value <= TimeSpan.FromMinutes(12));

        /// <summary>
        /// Recognizes a value of the form 'POINT ' followed by five or more digits, after trimming
        /// outer whitespace and with a case-insensitive prefix. 'POINT 12345' matches, while 'POINT
        /// 1234' and 'POINT 12A45' do not; null or blank returns false.
        /// </summary>
        private static bool IsUnresolvedPointId(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;
            ReadOnlySpan<char> trimmed = text.Trim().AsSpan();
            if (!trimmed.StartsWith("POINT ".AsSpan(), StringComparison.OrdinalIgnoreCase))
                return false;
            // 6 is the length of 'POINT ', so the slice is everything after the prefix.
            ReadOnlySpan<char> suffix = trimmed.Slice(6);
            if (suffix.Length < 5)
                return false;
            for (int i = 0; i < suffix.Length; i++)
            {
                if (!char.IsDigit(suffix[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Null whenever IsQtTransitActive is false, which includes the time after the 12-minute
        /// limit.
        /// </summary>
        public DateTimeOffset? RawQtTransitStartedUtc =>
            IsQtTransitActive ? ActiveState.QtTransitStartedUtc : null;

        /// <summary>
        /// Hides destinations that are only numeric point ids, and any destination outside an
        /// active transit.
        /// </summary>
        public string? RawQtDestination =>
            IsQtTransitActive
            && !string.IsNullOrWhiteSpace(ActiveState.LastQtDestination)
            && !IsUnresolvedPointId(ActiveState.LastQtDestination)
                ? ActiveState.LastQtDestination
                : null;

        /// <summary>
        /// Unlike RawQtDestination, this also accepts ROUTE PLOTTED and has no 12-minute limit;
        /// point ids are still filtered out.
        /// </summary>
        public string? RawPlottedQtDestination =>
            IsConnected
            && (string.Equals(ActiveState.LastQtStatus, "ROUTE PLOTTED", StringComparison.Ordinal)
                || string.Equals(ActiveState.LastQtStatus, "IN TRANSIT", StringComparison.Ordinal))
            && !string.IsNullOrWhiteSpace(ActiveState.LastQtDestination)
            && !IsUnresolvedPointId(ActiveState.LastQtDestination)
                ? ActiveState.LastQtDestination
                : null;

        /// <summary>
        /// Packs the context into one byte: bits 0-2 hold the space mode (0-4), bits 3-4 the
        /// session state (0-3), and bit 5 the active-transit flag. For example, COMBAT SPACE (2),
        /// IN GAME (1 &lt;&lt; 3 = 8) and in transit (0x20 = 32) give 42.
        /// </summary>
        public byte RawContextFlags
        {
            get
            {
                if (!IsConnected)
                    return 0;
                // These are exact, case-sensitive matches; any other value, or null, maps to 0.
                byte modeCode = ActiveState.SpaceStatus switch
                {
                    "ARMISTICE ZONE"    => 1,
                    "COMBAT SPACE"      => 2,
                    "MONITORED SPACE"   => 3,
                    "UNMONITORED SPACE" => 4,
                    _                   => 0
                };
                byte stateCode = ActiveState.SessionState switch
                {
                    "IN GAME" => 1,
                    "MENU"    => 2,
                    "LOADING" => 3,
                    _         => 0
                };
                byte qtTransitFlag = IsQtTransitActive ? (byte)0x20 : (byte)0;
                return (byte)(modeCode | (stateCode << 3) | qtTransitFlag);
            }
        }

        /// <summary>
        /// 0 means no shard. It is returned while disconnected, outside IN GAME, or when the
        /// service rejects the trimmed id. Otherwise the id is upper-cased before hashing, so case
        /// variants of one shard hash to the same value.
        /// </summary>
        public uint RawShardHash
        {
            get
            {
                if (!IsConnected)
                    return 0u;
                if (!string.Equals(ActiveState.SessionState, "IN GAME", StringComparison.OrdinalIgnoreCase))
                    return 0u;
                string? shard = ActiveState.ShardId?.Trim();
                if (!StarCitizenGameLogService.IsValidShardId(shard))
                    return 0u;
                return ComputeFnv1a32(shard!.ToUpperInvariant());
            }
        }

        /// <summary>
        /// 32-bit FNV-1a over UTF-16 chars: start from the standard offset basis, XOR in each char
        /// whole, then multiply by the FNV prime with uint wraparound. For ASCII text this matches
        /// byte-wise FNV-1a. A result of 0 is returned as 1, so 0 stays reserved for RawShardHash's
        /// no-shard case.
        /// </summary>
        internal static uint ComputeFnv1a32(string text)
        {
            uint hash = 2166136261u;
            foreach (char ch in text)
            {
                hash ^= ch;
                hash *= 16777619u;
            }
            return hash == 0u ? 1u : hash;
        }

        /// <summary>
        /// The badge, brush and tooltip all derive from _friendlies, which is why UpdateFriendlies
        /// raises all three.
        /// </summary>
        public string FriendliesBadgeText => $"FRIENDLIES: {_friendlies.Count}";
        public Brush FriendliesBrush => _friendlies.Count > 0 ? FriendlyBlue : UiBrushes.Muted;
        /// <summary>
        /// Each friendly becomes one line: 'Name (ID: geid)' without a handle, or 'Name → handle
        /// (geid)' with one.
        /// </summary>
        public string FriendliesTooltip => _friendlies.Count > 0
            ? "Linked DORNETIA Friendlies:\n" + string.Join("\n", _friendlies.Select(f =>
                string.IsNullOrWhiteSpace(f.ScHandle)
                    ? $"{f.DisplayName} (ID: {f.ScGeid})"
                    : $"{f.DisplayName} → {f.ScHandle} ({f.ScGeid})"))
            : "No Relay teammates sharing Star Citizen Handle / GEID yet";

        /// <summary>
        /// ToList copies the list, so later changes by the caller don't alter what the badge shows.
        /// The copy is then handed to the service.
        /// </summary>
        public void UpdateFriendlies(IReadOnlyList<FriendlyPlayerIdentity> friendlies)
        {
            _friendlies = friendlies.ToList();
            _service.SetFriendlies(_friendlies);
            Raise(nameof(FriendliesBadgeText));
            Raise(nameof(FriendliesBrush));
            Raise(nameof(FriendliesTooltip));
        }

        public void UpdateHostileWatchlist(IEnumerable<string> hostileHandles)
        {
            _service.SetHostileWatchlist(hostileHandles);
        }

        public List<HostileSightingEvent> DrainHostileSightings()
        {
            return _service.DrainHostileSightings();
        }

        public List<AggressorAttackEvent> DrainAggressorAttacks()
        {
            return _service.DrainAggressorAttacks();
        }

        /// <summary>
        /// Adds a remote hostile alert as a red combat toast and, unless it is already listed, a
        /// permanent Danger row in the combat feed. A blank headline does nothing; headline and
        /// detail are trimmed and upper-cased.
        /// </summary>
        public void PushHostileAlertToast(string affiliationBadge, string category,
                                          string headline, string detail)
        {
            DateTimeOffset nowUtc = DateTimeOffset.UtcNow;
            string upperHeadline = (headline ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(upperHeadline))
                return;

            // Dedup: skip if an identical headline already fired in the last 6s
            bool recentDup = CombatVicinityWarnings.Any(w =>
                (nowUtc - w.CreatedUtc).TotalSeconds < 6 &&
                string.Equals(w.Category, category, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(w.Summary,  upperHeadline, StringComparison.OrdinalIgnoreCase));

            if (recentDup)
                return;

            // The local time string is for display only. nowUtc is the stamp that
            // UpdateQtVicinityFade ages the toast by, and the 6-second duplicate check compares
            // against it.
            CombatVicinityWarningVm toast = new CombatVicinityWarningVm(
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                nowUtc,
                affiliationBadge,
                category,
                upperHeadline,
                (detail ?? "").Trim().ToUpperInvariant(),
                UiBrushes.Red,
                UiBrushes.Red,
                SelfCombatDangerBg,
                isRemote: true);

            // Newest first, then the oldest toasts beyond the cap are trimmed, as everywhere
            // toasts are added.
            CombatVicinityWarnings.Insert(0, toast);
            while (CombatVicinityWarnings.Count > _maxCombatVicinityToasts)
                CombatVicinityWarnings.RemoveAt(CombatVicinityWarnings.Count - 1);
            Raise(nameof(HasCombatVicinityWarnings));

            // Also write a permanent row in the COMBAT EVENTS feed so hostile alerts
            // are persistent (separate from the fading toasts above).
            string upperDetail = (detail ?? "").Trim().ToUpperInvariant();
            // Only the 12 newest master rows are checked, with no time window. The same headline
            // and category among them suppresses the row, but one that has scrolled further down
            // does not.
            bool alreadyOnFeed = _allCombatEvents.Take(12).Any(existing =>
                string.Equals(existing.Summary, upperHeadline, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(existing.Category, category,      StringComparison.OrdinalIgnoreCase));

            if (!alreadyOnFeed)
            {
                // InvolvesFriendly is set to true, so the row survives the only-my-combat filter
                // and ToVm labels it FRIENDLY.
                GameLogEventVm feedRow = ToVm(
                    new GameLogEntry(
                        TimeText: DateTime.Now.ToString("HH:mm:ss"),
                        Category: category,
                        Summary:  upperHeadline,
                        Detail:   upperDetail,
                        Severity: GameLogSeverity.Danger,
                        InvolvesSelf: false,
                        IsOtherEntity: false,
                        InvolvesFriendly: true),
                    isCombat:true);

                _allCombatEvents.Insert(0, feedRow);
                while (_allCombatEvents.Count > MaxFeedRows)
                    _allCombatEvents.RemoveAt(_allCombatEvents.Count - 1);

                // The row always enters the master list but enters the visible feed only if the
                // current filter admits it. A later rebuild re-applies the filter from the master
                // list.
                if (!_onlyMyCombat || feedRow.InvolvesSelf || feedRow.InvolvesFriendly)
                    InsertCapped(CombatEvents, feedRow);

                Raise(nameof(HasCombatEvents));
            }
        }

        /// <summary>
        /// Toggling rebuilds StateChanges from the master list, so rows hidden while the option was
        /// off reappear in order when it is switched back on.
        /// </summary>
        public bool ShowNearbyQt
        {
            get => _showNearbyQt;
            set
            {
                if (_showNearbyQt == value) return;
                _showNearbyQt = value;
                RebuildStateFeed();
                Raise(nameof(ShowNearbyQt));
                Raise(nameof(NearbyQtButtonText));
            }
        }

        public string NearbyQtButtonText => _showNearbyQt ? "NEARBY QT (OTHER): ON" : "NEARBY QT (OTHER): OFF";

        /// <summary>
        /// The combat feed uses the same rebuild-from-master approach; the empty-state text changes
        /// with the filter as well.
        /// </summary>
        public bool OnlyMyCombat
        {
            get => _onlyMyCombat;
            set
            {
                if (_onlyMyCombat == value) return;
                _onlyMyCombat = value;
                RebuildCombatFeed();
                Raise(nameof(OnlyMyCombat));
                Raise(nameof(CombatFilterButtonText));
                Raise(nameof(CombatEmptyText));
            }
        }

        public string CombatFilterButtonText => _onlyMyCombat
            ? "SHOWING: YOU + FRIENDLIES"
            : "SHOWING: ALL (YOU + ALLY + NEARBY)";

        public string CombatEmptyText => _onlyMyCombat
            ? "NO COMBAT EVENTS INVOLVING YOU OR FRIENDLIES YET..."
            : "NO COMBAT OR VEHICLE DESTRUCTION EVENTS YET...";

        /// <summary>
        /// Demo text comes first; otherwise the service's log path is shown, or a setup hint when
        /// no path was found.
        /// </summary>
        public string LogPathText => _isDemoMode ? "DEMO SIMULATION // SYNTHETIC GAME.LOG"
            : string.IsNullOrWhiteSpace(ActiveState.LogPath) ? "NO GAME.LOG FOUND (SET GAME PATH IN SETUP)" : ActiveState.LogPath;

        /// <summary>
        /// The checks run in order: demo, not watching, file missing, then live.
        /// </summary>
        public string StatusText => _isDemoMode ? "DEMO // SIMULATING"
            : !_isWatching ? "OFFLINE // PRESS LINK GAME"
            : !ActiveState.FileFound ? "NOT FOUND // WAITING" : "WATCHING // LIVE";

        public Brush StatusBrush => _isDemoMode ? UiBrushes.Cyan
            : !_isWatching ? UiBrushes.Muted
            : !ActiveState.FileFound ? UiBrushes.Red : UiBrushes.Green;

        /// <summary>
        /// Ignored in demo mode. Maps telemetry into the vocabulary the log uses (e.g.
        /// 'GAME_STATE_IN_GAME' → 'IN GAME') and stores the normalized values. It raises the
        /// affected display properties only when something changed.
        /// </summary>
        public void ApplyLiveTelemetryOverrides(
            string playerName,
            string gameState,
            string gameMode,
            string shardNameOrId,
            string location,
            string jurisdiction,
            bool? armisticeZone)
        {
            if (_isDemoMode)
                return;

            // The player name is also passed to the service as a fallback. This happens before the
            // no-change check below, so it runs on every call with a non-blank name.
            if (!string.IsNullOrWhiteSpace(playerName))
                _service.SetFallbackPlayerName(playerName);

            // Upper-casing first makes the match case-insensitive. Unknown or null states give
            // null, which leaves the log's session state in effect.
            string? sessionState = (gameState ?? "").ToUpperInvariant() switch
            {
                "GAME_STATE_IN_GAME" or "IN_GAME" => "IN GAME",
                "GAME_STATE_FRONT_END" or "FRONT_END" => "MENU",
                "GAME_STATE_LOADING" or "LOADING" => "LOADING",
                _ => null
            };

            // Space status: true gives ARMISTICE ZONE. False with a jurisdiction gives UNMONITORED
            // SPACE if the upper-cased text contains UNMONITORED or PYRO, otherwise MONITORED
            // SPACE. False without a jurisdiction, while the current status is ARMISTICE ZONE,
            // gives MONITORED SPACE. Anything else gives null, which defers to the log.
            string? spaceStatus = null;
            if (armisticeZone == true)
                spaceStatus = "ARMISTICE ZONE";
            else if (armisticeZone == false && !string.IsNullOrWhiteSpace(jurisdiction))
            {
                string j = jurisdiction!.ToUpperInvariant();
                spaceStatus = j.Contains("UNMONITORED", StringComparison.Ordinal) ||
                              j.Contains("PYRO", StringComparison.Ordinal)
                    ? "UNMONITORED SPACE"
                    : "MONITORED SPACE";
            }
            else if (armisticeZone == false && string.Equals(ActiveState.SpaceStatus, "ARMISTICE ZONE", StringComparison.Ordinal))
                spaceStatus = "MONITORED SPACE";

            // Blank inputs become null so they defer to the log values; location and jurisdiction
            // are also upper-cased.
            string? name = string.IsNullOrWhiteSpace(playerName) ? null : playerName.Trim();
            string? mode = string.IsNullOrWhiteSpace(gameMode) ? null : gameMode.Trim();
            string? shard = string.IsNullOrWhiteSpace(shardNameOrId) ? null : shardNameOrId.Trim();
            string? loc = string.IsNullOrWhiteSpace(location) ? null : location.Trim().ToUpperInvariant();
            string? jur = string.IsNullOrWhiteSpace(jurisdiction) ? null : jurisdiction.Trim().ToUpperInvariant();

            // Ordinal comparison of all seven normalized values. Repeated identical telemetry
            // returns here without raising any notification.
            if (string.Equals(_livePlayerName, name, StringComparison.Ordinal) &&
                string.Equals(_liveSessionState, sessionState, StringComparison.Ordinal) &&
                string.Equals(_liveGameMode, mode, StringComparison.Ordinal) &&
                string.Equals(_liveShard, shard, StringComparison.Ordinal) &&
                string.Equals(_liveLocation, loc, StringComparison.Ordinal) &&
                string.Equals(_liveJurisdiction, jur, StringComparison.Ordinal) &&
                string.Equals(_liveSpaceStatus, spaceStatus, StringComparison.Ordinal))
            {
                return;
            }

            _livePlayerName = name;
            _liveSessionState = sessionState;
            _liveGameMode = mode;
            _liveShard = shard;
            _liveLocation = loc;
            _liveJurisdiction = jur;
            _liveSpaceStatus = spaceStatus;

            // Only properties that read the _live fields are raised, including the two brushes
            // that depend on them.
            Raise(nameof(PlayerNameText));
            Raise(nameof(SessionStateText));
            Raise(nameof(SessionStateBrush));
            Raise(nameof(GameModeText));
            Raise(nameof(ShardText));
            Raise(nameof(LocationText));
            Raise(nameof(JurisdictionText));
            Raise(nameof(SpaceStatusText));
            Raise(nameof(SpaceStatusBrush));
        }

        /// <summary>
        /// Each text property shows the live override when present, otherwise the log or demo
        /// value, and '—' when that is blank.
        /// </summary>
        public string PlayerNameText => OrDash(_livePlayerName ?? ActiveState.PlayerName);
        public string PlayerGeidText => OrDash(ActiveState.PlayerGeid);
        public string ChannelText => OrDash(ActiveState.Channel);
        public string VersionText => OrDash(ActiveState.ProductVersion);
        public string BranchText => OrDash(ActiveState.Branch);
        public string EnvironmentText => OrDash(ActiveState.EnvironmentName);
        public string ShardText => OrDash(_liveShard ?? ActiveState.ShardId);
        public string GameModeText => OrDash(_liveGameMode ?? ActiveState.GameMode);

        public string SessionStateText => OrDash(_liveSessionState ?? ActiveState.SessionState);
        /// <summary>
        /// Colour follows the same override-or-log value as SessionStateText; unrecognized states
        /// are muted.
        /// </summary>
        public Brush SessionStateBrush => (_liveSessionState ?? ActiveState.SessionState) switch
        {
            "IN GAME" => UiBrushes.Green,
            "LOADING" => UiBrushes.Amber,
            "MENU" => UiBrushes.Cyan,
            _ => UiBrushes.Muted
        };

        public string LocationText => OrDash(_liveLocation ?? ActiveState.Location);
        public string JurisdictionText => OrDash(_liveJurisdiction ?? ActiveState.Jurisdiction);
        public string SpaceStatusText => OrDash(_liveSpaceStatus ?? ActiveState.SpaceStatus);

        /// <summary>
        /// Armistice and monitored space show green, combat and unmonitored space amber, and
        /// anything else muted.
        /// </summary>
        public Brush SpaceStatusBrush => (_liveSpaceStatus ?? ActiveState.SpaceStatus) switch
        {
            "ARMISTICE ZONE" or "MONITORED SPACE" => UiBrushes.Green,
            "COMBAT SPACE" or "UNMONITORED SPACE" => UiBrushes.Amber,
            _ => UiBrushes.Muted
        };

        public string CurrentZoneText => OrDash(ActiveState.CurrentZone);

        public string CurrentVehicleText => OrDash(ActiveState.CurrentVehicle);

        public Brush CurrentVehicleBrush =>
            !string.IsNullOrWhiteSpace(ActiveState.CurrentVehicle) && ActiveState.CurrentVehicle != "ON FOOT"
                ? UiBrushes.Green
                : UiBrushes.Muted;

        public string LastNotificationText => OrDash(ActiveState.LastNotification);
        public string GameTelemetryStatusText => OrDash(ActiveState.GameTelemetryStatus);
        public Brush GameTelemetryStatusBrush => ActiveState.GameTelemetryStatus == "INITIALIZED" ? UiBrushes.Green : UiBrushes.Muted;

        /// <summary>
        /// Shows IDLE while disconnected or when there is no status. The route, destination, fuel
        /// and duration texts below show '—' while disconnected.
        /// </summary>
        public string LastQtStatusText => IsConnected && !string.IsNullOrWhiteSpace(ActiveState.LastQtStatus)
            ? ActiveState.LastQtStatus : "IDLE";

        public Brush LastQtStatusBrush => IsConnected ? ActiveState.LastQtStatus switch
        {
            "ARRIVED" => UiBrushes.Green,
            "IN TRANSIT" => UiBrushes.Amber,
            "ROUTE PLOTTED" => UiBrushes.Cyan,
            _ => UiBrushes.Muted
        } : UiBrushes.Muted;

        public string LastQtRouteText => IsConnected ? OrDash(ActiveState.LastQtRoute) : "—";
        public string LastQtDestinationText => IsConnected ? OrDash(ActiveState.LastQtDestination) : "—";
        public string LastQtFuelText => IsConnected ? OrDash(ActiveState.LastQtFuel) : "—";
        public string LastQtDurationText => IsConnected ? OrDash(ActiveState.LastQtDuration) : "—";

        public string EquippedLoadoutText => OrDash(ActiveState.EquippedLoadout);
        public string LoadoutHelmetText => OrDash(ActiveState.LoadoutHelmet);
        public Brush LoadoutHelmetBrush => !string.IsNullOrWhiteSpace(ActiveState.LoadoutHelmet) ? UiBrushes.Green : UiBrushes.Muted;
        public string LoadoutSuitText => OrDash(ActiveState.LoadoutSuit);
        public string LoadoutCoreText => OrDash(ActiveState.LoadoutCore);
        public string LoadoutPackText => OrDash(ActiveState.LoadoutPack);
        public string LoadoutPrimaryText => OrDash(ActiveState.LoadoutPrimary);
        public string LoadoutSidearmText => OrDash(ActiveState.LoadoutSidearm);
        public string LoadoutToolText => OrDash(ActiveState.LoadoutTool);
        public string LoadoutMedpenText => OrDash(ActiveState.LoadoutMedpen);
        public Brush LoadoutMedpenBrush => !string.IsNullOrWhiteSpace(ActiveState.LoadoutMedpen) ? UiBrushes.Green : UiBrushes.Muted;
        /// <summary>
        /// Counters are shown as plain integers. LinesParsedText uses N0, giving the current
        /// culture's group separators (1420 → '1,420 LINES' in en-US).
        /// </summary>
        public string KillsText => ActiveState.Kills.ToString();
        public string DeathsText => ActiveState.Deaths.ToString();
        public string VehiclesDestroyedText => ActiveState.VehiclesDestroyed.ToString();
        public string LinesParsedText => $"{ActiveState.LinesParsed:N0} LINES";
        /// <summary>
        /// Converted to local time before formatting; '—' is shown when no event has been seen.
        /// </summary>
        public string LastEventText => ActiveState.LastEventUtc is { } at ? at.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") : "—";

        public bool HasStateChanges => StateChanges.Count > 0;
        public bool HasCombatEvents => CombatEvents.Count > 0;

        /// <summary>
        /// Switches every display property to _demoState and clears feeds and toasts. It then fills
        /// the snapshot with fixed sample values and seeds two state rows, one combat row and one
        /// toast of each kind. _isWatching is left unchanged, so StopDemo can resume the live log.
        /// </summary>
        public void StartDemo()
        {
            _isDemoMode = true;
            _demoStartedUtc = DateTime.UtcNow;
            _lastDemoEventUtc = DateTime.UtcNow;
            _demoStep = 0;

            _allStateChanges.Clear();
            StateChanges.Clear();
            _allCombatEvents.Clear();
            CombatEvents.Clear();
            QtVicinityWarnings.Clear();
            CombatVicinityWarnings.Clear();

            _demoState.FileFound = true;
            // 1420 is the base that TickDemo grows LinesParsed from.
            _demoState.LinesParsed = 1420;
            _demoState.LastEventUtc = DateTimeOffset.UtcNow;
            _demoState.PlayerName = "DORNETIA_DEMO_PILOT";
            _demoState.PlayerGeid = "874190000001";
            _demoState.Channel = "DEMO";
            _demoState.ProductVersion = "5.0.0-DEMO";
            _demoState.Branch = "sc-alpha-5.0-demo";
            _demoState.ShardId = "pub_eu_west_demo_01";
            _demoState.GameMode = "SC_Default";
            _demoState.SessionState = "IN GAME";
            _demoState.LifeState = VitalState.Alive;
            _demoState.ShipHealthState = VitalState.Alive;
            _demoState.Location = "NYX1";
            _demoState.Jurisdiction = "UNGOVERNED";
            _demoState.SpaceStatus = "COMBAT SPACE";
            _demoState.CurrentZone = "NYX1 ORBIT";
            _demoState.CurrentVehicle = "Aegis Sabre Firebird";
            _demoState.LastNotification = "Entered Ungoverned Jurisdiction";
            _demoState.GameTelemetryStatus = "INITIALIZED";
            // Starting at ROUTE PLOTTED matches TickDemo's phase 0, so the first status change
            // comes at 8 seconds.
            _demoState.LastQtStatus = "ROUTE PLOTTED";
            _demoState.LastQtRoute = "LEVSKI → NYX1";
            _demoState.LastQtDestination = "NYX1";
            _demoState.LastQtFuel = "89,269";
            _demoState.LastQtDuration = "PENDING";
            _demoState.LoadoutHelmet = "ADP-mk4 Woodland Helmet";
            _demoState.LoadoutSuit = "RSI Odyssey Undersuit";
            _demoState.LoadoutCore = "ADP-mk4 Core Armor";
            _demoState.LoadoutPack = "MacFlex Rucksack";
            _demoState.LoadoutPrimary = "Behring P4-AR Rifle";
            _demoState.LoadoutSidearm = "KLWE Arclight Pistol";
            _demoState.LoadoutTool = "Pyro RYT Multi-Tool";
            _demoState.LoadoutMedpen = "Hemozal MedPen";
            _demoState.Kills = 2;
            _demoState.Deaths = 0;
            _demoState.VehiclesDestroyed = 1;

            string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            DateTimeOffset nowUtc = DateTimeOffset.UtcNow;

            PushDemoStateEntry(new GameLogEntry(ts, "VEHICLE", "ENTERED Aegis Sabre Firebird", "BOARDED SHIP // DEMO", GameLogSeverity.Good, true, false, false));
            PushDemoStateEntry(new GameLogEntry(ts, "QT ROUTE", "LEVSKI → NYX1", "Aegis Sabre Firebird // FUEL EST. 89,269", GameLogSeverity.Accent, true, false, false));
            QtVicinityWarnings.Insert(0, new QtVicinityWarningVm(ts, nowUtc, "DRAK CORSAIR", "DORNETIA_VALKOREN", true, FriendlyBlue, FriendlyToastBg, isRemote: false));
            CombatVicinityWarnings.Insert(0, new CombatVicinityWarningVm(ts, nowUtc, "YOU", "SHIP KILL", "ANVL HORNET F7A (DESTROYED)", "BY DORNETIA_DEMO_PILOT (COMBAT)", UiBrushes.Cyan, UiBrushes.Green, SelfCombatGoodBg, isRemote: false));
            PushDemoCombatEntry(new GameLogEntry(ts, "SHIP KILL", "ANVL Hornet F7A (DESTROYED)", "BY DORNETIA_DEMO_PILOT (COMBAT)", GameLogSeverity.Good, true, false, false));

            // RaiseAll does not cover the toast-presence flags, so they are raised separately here
            // and in the other reset paths.
            RaiseAll();
            Raise(nameof(HasQtVicinityWarnings));
            Raise(nameof(HasCombatVicinityWarnings));
        }

        /// <summary>
        /// No-op unless in demo mode. Clears everything the demo added. If the live watcher is on,
        /// it also resets the service, clears the initial-poll flag and starts a forced poll, so
        /// the live feeds refill and only recent vicinity events become toasts.
        /// </summary>
        public void StopDemo()
        {
            if (!_isDemoMode)
                return;

            _isDemoMode = false;
            _allStateChanges.Clear();
            StateChanges.Clear();
            _allCombatEvents.Clear();
            CombatEvents.Clear();
            QtVicinityWarnings.Clear();
            CombatVicinityWarnings.Clear();

            if (_isWatching)
            {
                _hasCompletedInitialPoll = false;
                _service.ResetAndReparse();
                _lastPollMs = 0;
                Poll(force: true);
            }

            RaiseAll();
            Raise(nameof(HasQtVicinityWarnings));
            Raise(nameof(HasCombatVicinityWarnings));
        }

        /// <summary>
        /// Advances the demo and does nothing outside demo mode. LinesParsed grows by 6 per elapsed
        /// second (10 s → 1480), the QT status cycles every 8 seconds, and a scripted event fires
        /// at most every 5 seconds.
        /// </summary>
        public void TickDemo()
        {
            if (!_isDemoMode)
                return;

            DateTime nowUtc = DateTime.UtcNow;
            double elapsed = (nowUtc - _demoStartedUtc).TotalSeconds;

            _demoState.LinesParsed = 1420 + (long)(elapsed * 6);
            _demoState.LastEventUtc = DateTimeOffset.UtcNow;

            // elapsed / 8 modulo 3 picks the phase: 0–8 s ROUTE PLOTTED, 8–16 s IN TRANSIT, 16–24
            // s ARRIVED, then repeating. Each return to phase 0 flips the route direction.
            int qtPhase = (int)(elapsed / 8.0) % 3;
            string newQtStatus = qtPhase switch { 0 => "ROUTE PLOTTED", 1 => "IN TRANSIT", _ => "ARRIVED" };
            if (_demoState.LastQtStatus != newQtStatus)
            {
                _demoState.LastQtStatus = newQtStatus;
                _demoState.LastQtDuration = qtPhase switch { 0 => "PENDING", 1 => "IN TRANSIT", _ => "TOOK 1m 48s" };
                if (qtPhase == 0)
                    _demoState.LastQtRoute = _demoState.LastQtRoute == "LEVSKI → NYX1" ? "NYX1 → LEVSKI" : "LEVSKI → NYX1";
                Raise(nameof(LastQtStatusText));
                Raise(nameof(LastQtStatusBrush));
                Raise(nameof(LastQtRouteText));
                Raise(nameof(LastQtDurationText));
            }

            // The gap is measured from the last fired event and reset to now. If calls come less
            // often, one event fires per call rather than catching up.
            if ((nowUtc - _lastDemoEventUtc).TotalSeconds >= 5.0)
            {
                _lastDemoEventUtc = nowUtc;
                string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                DateTimeOffset stampUtc = DateTimeOffset.UtcNow;

                // Four events rotate: an unknown nearby QT, an ally kill, an ally QT, and a
                // neutral destruction.
                switch (_demoStep % 4)
                {
                    case 0:
                        QtVicinityWarnings.Insert(0, new QtVicinityWarningVm(ts, stampUtc, "RSI GALAXY", "UNIDENTIFIED", false, UiBrushes.Amber, NeutralToastBg, isRemote: false));
                        PushDemoStateEntry(new GameLogEntry(ts, "NEARBY QT", "RSI Galaxy EXITED QUANTUM", "Non-friendly / unknown ship arrived nearby", GameLogSeverity.Warn, false, true, false));
                        break;
                    case 1:
                        CombatVicinityWarnings.Insert(0, new CombatVicinityWarningVm(ts, stampUtc, "FRIENDLY", "ALLY KILL", "DRAK CUTLASS BLACK (DESTROYED)", "BY DORNETIA_VALKOREN (COMBAT)", FriendlyBlue, UiBrushes.Green, FriendlyToastBg, isRemote: false));
                        PushDemoCombatEntry(new GameLogEntry(ts, "ALLY KILL", "DRAK Cutlass Black (DESTROYED)", "BY DORNETIA_VALKOREN (COMBAT)", GameLogSeverity.Good, false, false, true));
                        break;
                    case 2:
                        QtVicinityWarnings.Insert(0, new QtVicinityWarningVm(ts, stampUtc, "ANVL PALADIN", "DORNETIA_SPECTRE", true, FriendlyBlue, FriendlyToastBg, isRemote: false));
                        PushDemoStateEntry(new GameLogEntry(ts, "ALLY QT", "ANVL Paladin EXITED QUANTUM (DORNETIA_SPECTRE)", "Friendly DORNETIA ship arrived nearby", GameLogSeverity.Accent, false, false, true));
                        break;
                    default:
                        CombatVicinityWarnings.Insert(0, new CombatVicinityWarningVm(ts, stampUtc, "NEUTRAL", "DESTROYED", "RSI ZEUS CL (DESTROYED)", "BY PIRATE_ACE (COLLISION)", UiBrushes.Amber, UiBrushes.Amber, NeutralToastBg, isRemote: false));
                        PushDemoCombatEntry(new GameLogEntry(ts, "DESTROYED", "RSI Zeus CL (DESTROYED)", "BY PIRATE_ACE (COLLISION)", GameLogSeverity.Info, false, false, false));
                        break;
                }

                _demoStep++;

                // Trimming comes after the insert. Demo events skip the age-based catch-up filter
                // used in the live path.
                while (QtVicinityWarnings.Count > MaxQtVicinityToasts)
                    QtVicinityWarnings.RemoveAt(QtVicinityWarnings.Count - 1);
                while (CombatVicinityWarnings.Count > _maxCombatVicinityToasts)
                    CombatVicinityWarnings.RemoveAt(CombatVicinityWarnings.Count - 1);

                Raise(nameof(HasQtVicinityWarnings));
                Raise(nameof(HasCombatVicinityWarnings));
                Raise(nameof(LinesParsedText));
                Raise(nameof(LastEventText));
            }
        }

        /// <summary>
        /// Demo counterpart of the state-feed branch in ApplyPollResults: master insert, cap, then
        /// filtered visible insert.
        /// </summary>
        private void PushDemoStateEntry(GameLogEntry entry)
        {
            GameLogEventVm vm = ToVm(entry, isCombat: false);
            _allStateChanges.Insert(0, vm);
            while (_allStateChanges.Count > MaxFeedRows)
                _allStateChanges.RemoveAt(_allStateChanges.Count - 1);
            if (_showNearbyQt || !vm.IsOtherEntity)
                InsertCapped(StateChanges, vm);
            Raise(nameof(HasStateChanges));
        }

        /// <summary>
        /// Combat-feed counterpart, applying the only-my-combat filter to the visible insert.
        /// </summary>
        private void PushDemoCombatEntry(GameLogEntry entry)
        {
            GameLogEventVm vm = ToVm(entry, isCombat: true);
            _allCombatEvents.Insert(0, vm);
            while (_allCombatEvents.Count > MaxFeedRows)
                _allCombatEvents.RemoveAt(_allCombatEvents.Count - 1);
            if (!_onlyMyCombat || vm.InvolvesSelf || vm.InvolvesFriendly)
                InsertCapped(CombatEvents, vm);
            Raise(nameof(HasCombatEvents));
        }

        /// <summary>
        /// Turns the watcher on, points the service at the executable path, and forces an immediate
        /// poll. Force bypasses the 500 ms throttle but not the in-flight guard.
        /// </summary>
        public void StartWatching(string? exePath)
        {
            _isWatching = true;
            _hasCompletedInitialPoll = false;
            _service.SetGameExePath(exePath);
            _lastPollMs = 0;
            Poll(force: true);
            Raise(nameof(IsWatching));
            Raise(nameof(IsConnected));
            Raise(nameof(StatusText));
            Raise(nameof(StatusBrush));
            Raise(nameof(LogPathText));
        }

        public void StopWatching()
        {
            // The generation is bumped first so any poll already queued on the dispatcher drops
            // its results instead of refilling the feeds cleared below.
            System.Threading.Interlocked.Increment(ref _pollGen);
            _isWatching = false;
            _hasCompletedInitialPoll = false;
            _service.ResetAndReparse();
            _allStateChanges.Clear();
            StateChanges.Clear();
            _allCombatEvents.Clear();
            CombatEvents.Clear();
            QtVicinityWarnings.Clear();
            CombatVicinityWarnings.Clear();
            RaiseAll();
            Raise(nameof(IsWatching));
            Raise(nameof(IsConnected));
            Raise(nameof(StatusText));
            Raise(nameof(StatusBrush));
            Raise(nameof(HasQtVicinityWarnings));
            Raise(nameof(HasCombatVicinityWarnings));
        }

        /// <summary>
        /// The feeds are cleared and a new catch-up poll is started only when the resolved log path
        /// changes (compared case-insensitively); toasts are kept. When not watching, bindings are
        /// just refreshed.
        /// </summary>
        public void SetGameExePath(string? exePath)
        {
            string? before = _service.State.LogPath;
            _service.SetGameExePath(exePath);

            if (!string.Equals(before, _service.State.LogPath, StringComparison.OrdinalIgnoreCase))
            {
                System.Threading.Interlocked.Increment(ref _pollGen);
                _allStateChanges.Clear();
                StateChanges.Clear();
                _allCombatEvents.Clear();
                CombatEvents.Clear();
                _hasCompletedInitialPoll = false;
                _lastPollMs = 0;
                if (_isWatching)
                    Poll(force: true);
                else
                    RaiseAll();
            }
        }

        /// <summary>
        /// Throttled to one poll per PollIntervalMs unless forced, with at most one in flight. The
        /// service is polled on a thread-pool task and the results are marshalled to the WPF
        /// dispatcher. They are applied there only if still watching and the generation is
        /// unchanged.
        /// </summary>
        public void Poll(bool force = false)
        {
            if (!_isWatching)
                return;

            long now = Environment.TickCount64;
            if (!force && now - _lastPollMs < PollIntervalMs)
                return;
            // Atomically claims the in-flight flag. A second call while a poll is running returns
            // here without updating _lastPollMs.
            if (System.Threading.Interlocked.CompareExchange(ref _pollInFlight, 1, 0) != 0)
                return;
            // Captured before the work starts and compared again on the UI thread.
            int gen = System.Threading.Volatile.Read(ref _pollGen);

            _lastPollMs = now;

            System.Threading.Tasks.Task.Run(() =>
            {
                bool changed;
                List<GameLogEntry> newStateChanges;
                List<GameLogEntry> newCombatEvents;
                List<QtVicinityEvent> newQtVicinity;
                List<CombatVicinityEvent> newCombatVicinity;

                try
                {
                    changed = _service.Poll(out newStateChanges, out newCombatEvents);
                    // The vicinity queues are drained only when the poll reports a change;
                    // otherwise empty lists are used.
                    newQtVicinity = changed ? _service.DrainQtVicinityEvents() : new List<QtVicinityEvent>();
                    newCombatVicinity = changed ? _service.DrainCombatVicinityEvents() : new List<CombatVicinityEvent>();
                }
                catch
                {
                    // Any exception from the service drops this poll's results without notice; the
                    // flag is released so the next Poll can run.
                    System.Threading.Interlocked.Exchange(ref _pollInFlight, 0);
                    return;
                }

                // Without a running application, for example during shutdown, there is nowhere to
                // apply the results, so the poll is abandoned.
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null)
                {
                    System.Threading.Interlocked.Exchange(ref _pollInFlight, 0);
                    return;
                }

                dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // Stale results are dropped here: watching stopped, or the generation
                        // moved on while the poll ran.
                        if (!_isWatching || gen != System.Threading.Volatile.Read(ref _pollGen))
                            return;

                        // An unchanged poll still refreshes bindings when forced, so a start or
                        // reload updates the status text even if nothing new was parsed.
                        if (!changed)
                        {
                            if (force)
                                RaiseAll();
                            return;
                        }

                        ApplyPollResults(newStateChanges, newCombatEvents, newQtVicinity, newCombatVicinity);
                    }
                    finally
                    {
                        // Released only after the results are applied, so the next poll cannot
                        // overtake results still waiting on the dispatcher.
                        System.Threading.Interlocked.Exchange(ref _pollInFlight, 0);
                    }
                }));
            });
        }

        /// <summary>
        /// Runs on the UI thread. Entries are inserted one by one at index 0, so the last entry of
        /// a batch ends up at the top of its feed.
        /// </summary>
        private void ApplyPollResults(
            List<GameLogEntry> newStateChanges,
            List<GameLogEntry> newCombatEvents,
            List<QtVicinityEvent> newQtVicinity,
            List<CombatVicinityEvent> newCombatVicinity)
        {
            foreach (GameLogEntry entry in newStateChanges)
            {
                GameLogEventVm vm = ToVm(entry, isCombat: false);
                _allStateChanges.Insert(0, vm);
                while (_allStateChanges.Count > MaxFeedRows)
                    _allStateChanges.RemoveAt(_allStateChanges.Count - 1);
                if (_showNearbyQt || !vm.IsOtherEntity)
                    InsertCapped(StateChanges, vm);
            }

            foreach (GameLogEntry entry in newCombatEvents)
            {
                GameLogEventVm vm = ToVm(entry, isCombat: true);
                _allCombatEvents.Insert(0, vm);
                while (_allCombatEvents.Count > MaxFeedRows)
                    _allCombatEvents.RemoveAt(_allCombatEvents.Count - 1);
                if (!_onlyMyCombat || vm.InvolvesSelf || vm.InvolvesFriendly)
                    InsertCapped(CombatEvents, vm);
            }

            // Read and then set here, so only the first changed poll after a reset counts as
            // catch-up.
            bool isInitialCatchUpBatch = !_hasCompletedInitialPoll;
            _hasCompletedInitialPoll = true;

            if (newQtVicinity != null && newQtVicinity.Count > 0)
            {
                DateTimeOffset nowUtc = DateTimeOffset.UtcNow;
                // In the catch-up batch, only events stamped within the last 30 seconds become
                // toasts, so history read back from the log does not flood the HUD. Later batches
                // show every event.
                var recentQt = isInitialCatchUpBatch
                    ? newQtVicinity.Where(e => (nowUtc - e.TimestampUtc).TotalSeconds <= 30)
                    : newQtVicinity;

                int qtOffset = 0;
                foreach (QtVicinityEvent ev in recentQt)
                {
                    // Each toast in a batch gets a stamp one tick later than the one before. This
                    // keeps CreatedUtc distinct and increasing in insert order while still
                    // counting as now for fading.
                    DateTimeOffset toastStampUtc = nowUtc.AddTicks(qtOffset++);
                    QtVicinityWarningVm toast = new QtVicinityWarningVm(
                        timeText: ev.TimeText,
                        createdUtc: toastStampUtc,
                        shipName: ev.ShipName,
                        pilotLabel: ev.PilotLabel,
                        isFriendly: ev.IsFriendly,
                        accentBrush: ev.IsFriendly ? FriendlyBlue : UiBrushes.Amber,
                        bgBrush: ev.IsFriendly ? FriendlyToastBg : NeutralToastBg,
                        isRemote: false);

                    QtVicinityWarnings.Insert(0, toast);
                    while (QtVicinityWarnings.Count > MaxQtVicinityToasts)
                        QtVicinityWarnings.RemoveAt(QtVicinityWarnings.Count - 1);
                }
                Raise(nameof(HasQtVicinityWarnings));
            }

            if (newCombatVicinity != null && newCombatVicinity.Count > 0)
            {
                DateTimeOffset nowUtc = DateTimeOffset.UtcNow;
                var recentCombat = isInitialCatchUpBatch
                    ? newCombatVicinity.Where(e => (nowUtc - e.TimestampUtc).TotalSeconds <= 30)
                    : newCombatVicinity;

                int combatOffset = 0;
                foreach (CombatVicinityEvent ev in recentCombat)
                {
                    DateTimeOffset toastStampUtc = nowUtc.AddTicks(combatOffset++);
                    // Badge and accent follow the same priority: self, then friendly, then
                    // neutral.
                    string affiliationBadge = ev.InvolvesSelf ? "YOU" : ev.InvolvesFriendly ? "FRIENDLY" : "NEUTRAL";
                    Brush warningAccent = ev.InvolvesSelf ? UiBrushes.Cyan : ev.InvolvesFriendly ? FriendlyBlue : UiBrushes.Amber;

                    // If any of the three checks on summary or detail matches, the toast uses
                    // amber and the neutral background instead of red and the danger background.
                    bool looksLikeScEnvironmentalDeath = FleetStarmapViewModel.IsLikelyAiOrNpcName(ev.Summary)
                        || FleetStarmapViewModel.IsLikelyAiOrNpcName(ev.Detail)
                        || FleetStarmapViewModel.IsNonCombatOrUncertainCause(ev.Detail);
                    Brush warningBar = looksLikeScEnvironmentalDeath ? UiBrushes.Amber : UiBrushes.Red;
                    Brush warningBg = looksLikeScEnvironmentalDeath ? NeutralToastBg : SelfCombatDangerBg;

                    CombatVicinityWarningVm toast = new CombatVicinityWarningVm(
                        ev.TimeText,
                        toastStampUtc,
                        affiliationBadge,
                        ev.Category,
                        ev.Summary,
                        ev.Detail,
                        warningAccent,
                        warningBar,
                        warningBg,
                        isRemote: false);

                    CombatVicinityWarnings.Insert(0, toast);
                    while (CombatVicinityWarnings.Count > _maxCombatVicinityToasts)
                        CombatVicinityWarnings.RemoveAt(CombatVicinityWarnings.Count - 1);
                }
                Raise(nameof(HasCombatVicinityWarnings));
            }

            // Refreshes every display property after each applied batch, since the service state
            // may have changed along with it.
            RaiseAll();
        }

        /// <summary>
        /// Shows a fleet report as a toast and, for non-QT kinds, as a feed row. kindTag 'CONTACT
        /// QT' (any case) goes to the QT toasts; every other kind goes to the combat toasts and the
        /// combat feed.
        /// </summary>
        public void PushRemoteTacticalToast(string kindTag, string nodeName, string systemName, string summary, string reporter, Brush accentBrush, bool isDanger, bool isDepartedLocation = false)
        {
            DateTimeOffset nowUtc = DateTimeOffset.UtcNow;
            // A blank summary falls back to the node name, and a blank reporter to FLEET. The
            // reporter is upper-cased and cut to 16 characters.
            string cleanSummary = string.IsNullOrWhiteSpace(summary) ? nodeName : summary.Trim();
            string cleanReporter = string.IsNullOrWhiteSpace(reporter) ? "FLEET" : reporter.Trim().ToUpperInvariant();
            if (cleanReporter.Length > 16) cleanReporter = cleanReporter.Substring(0, 16);
            // For example, node 'Port A' in system 'Sys' gives 'PORT A (SYS)', shown as 'AT PORT A
            // (SYS)', or as 'NEAR PORT A (SYS) (LAST REPORTED)' when departed. With no node, the
            // detail is 'REPORTED BY' plus the reporter.
            string locText = string.IsNullOrWhiteSpace(nodeName) ? "" : (string.IsNullOrWhiteSpace(systemName) ? nodeName.ToUpperInvariant() : $"{nodeName.ToUpperInvariant()} ({systemName.ToUpperInvariant()})");
            string locationDetail = string.IsNullOrEmpty(locText) ? $"REPORTED BY {cleanReporter}" : (isDepartedLocation ? $"NEAR {locText} (LAST REPORTED)" : $"AT {locText}");

            string upperSummary = cleanSummary.ToUpperInvariant();

            if (string.Equals(kindTag, "CONTACT QT", StringComparison.OrdinalIgnoreCase))
            {
                if (!_showTeammateQtToasts)
                    return;

                // Counts as a duplicate if a QT toast under 8 seconds old has a ship name of at
                // least 3 characters that appears in this summary, ignoring case. The length floor
                // stops very short names from matching almost anything.
                bool recentDup = QtVicinityWarnings.Any(q =>
                    (nowUtc - q.CreatedUtc).TotalSeconds < 8 &&
                    !string.IsNullOrWhiteSpace(q.ShipName) &&
                    q.ShipName.Length >= 3 &&
                    upperSummary.Contains(q.ShipName, StringComparison.OrdinalIgnoreCase));
                
                if (recentDup) return;

                // 'XYZ QT ARRIVAL' becomes 'XYZ'. If removing the suffix leaves nothing, the whole
                // summary is kept.
                string extractedShip = cleanSummary.Replace(" QT ARRIVAL", "", StringComparison.OrdinalIgnoreCase).Trim();
                if (string.IsNullOrWhiteSpace(extractedShip)) extractedShip = cleanSummary;

                QtVicinityWarningVm toast = new QtVicinityWarningVm(
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    nowUtc,
                    extractedShip,
                    $"BY {cleanReporter} · {locationDetail}",
                    false,
                    accentBrush,
                    NeutralToastBg,
                    isRemote: true);

                QtVicinityWarnings.Insert(0, toast);
                while (QtVicinityWarnings.Count > MaxQtVicinityToasts)
                    QtVicinityWarnings.RemoveAt(QtVicinityWarnings.Count - 1);
                Raise(nameof(HasQtVicinityWarnings));
            }
            else
            {
                // Counts as a duplicate if a combat toast under 8 seconds old has the same
                // summary. It also counts if the toast has the same category and the same summary
                // once ' (DESTROYED)' is removed, with at least 4 characters left: 'ZEUS
                // (DESTROYED)' then matches an incoming 'ZEUS'. A duplicate also skips the feed
                // row.
                bool recentDup = CombatVicinityWarnings.Any(w =>
                    (nowUtc - w.CreatedUtc).TotalSeconds < 8 &&
                    (string.Equals(w.Summary, upperSummary, StringComparison.OrdinalIgnoreCase) ||
                     (string.Equals(w.Category, kindTag, StringComparison.OrdinalIgnoreCase) &&
                     w.Summary.Replace(" (DESTROYED)", "", StringComparison.OrdinalIgnoreCase).Trim().Length >= 4 &&
                     string.Equals(w.Summary.Replace(" (DESTROYED)", "", StringComparison.OrdinalIgnoreCase).Trim(), upperSummary.Replace(" (DESTROYED)", "", StringComparison.OrdinalIgnoreCase).Trim(), StringComparison.OrdinalIgnoreCase))));
                
                if (recentDup) return;

                // The teammate setting hides only the toast; the feed row below is still written.
                if (_showTeammateCombatToasts)
                {
                    // accentBrush == UiBrushes.Amber compares references, so only that exact brush
                    // instance selects the neutral background; any other non-danger accent gets
                    // the friendly one.
                    Brush bg = isDanger ? SelfCombatDangerBg : (accentBrush == UiBrushes.Amber ? NeutralToastBg : FriendlyToastBg);

                    CombatVicinityWarningVm toast = new CombatVicinityWarningVm(
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        nowUtc,
                        cleanReporter,
                        kindTag,
                        cleanSummary,
                        locationDetail,
                        FriendlyBlue,
                        accentBrush,
                        bg,
                        isRemote: true);
                    
                    CombatVicinityWarnings.Insert(0, toast);
                    while (CombatVicinityWarnings.Count > _maxCombatVicinityToasts)
                        CombatVicinityWarnings.RemoveAt(CombatVicinityWarnings.Count - 1);
                    Raise(nameof(HasCombatVicinityWarnings));
                }

                // Feed category examples: 'pvp kill' → 'ALLY PVP', 'MEDEVAC' → 'ALLY DOWN', and an
                // unlisted 'SCAN' → 'ALLY SCAN'.
                string feedCategory = kindTag.ToUpperInvariant() switch
                {
                    "PVP KILL" => "ALLY PVP",
                    "AI KILL" => "ALLY KILL",
                    "MEDEVAC" => "ALLY DOWN",
                    "COMBAT" => "ALLY COMBAT",
                    _ => $"ALLY {kindTag.ToUpperInvariant()}"
                };

                string feedDetail = $"BY {cleanReporter} // {locationDetail}";

                // As with hostile alerts, only the 12 newest master rows are checked for the same
                // summary and category, with no time window.
                bool onFeedAlready = _allCombatEvents.Take(12).Any(existing =>
                    string.Equals(existing.Summary, cleanSummary, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(existing.Category, feedCategory, StringComparison.OrdinalIgnoreCase));

                if (!onFeedAlready)
                {
                    // Danger takes precedence; otherwise any kind containing KILL is Good and the
                    // rest are Accent. The entry is marked friendly so it passes the
                    // only-my-combat filter.
                    GameLogSeverity sev = isDanger ? GameLogSeverity.Danger : kindTag.Contains("KILL", StringComparison.OrdinalIgnoreCase) ? GameLogSeverity.Good : GameLogSeverity.Accent;
                    GameLogEntry gameEntry = new GameLogEntry(DateTime.Now.ToString("HH:mm:ss"), feedCategory, cleanSummary, feedDetail, sev, false, false, true);
                    GameLogEventVm feedVm = ToVm(gameEntry, isCombat: true);

                    _allCombatEvents.Insert(0, feedVm);
                    while (_allCombatEvents.Count > MaxFeedRows)
                        _allCombatEvents.RemoveAt(_allCombatEvents.Count - 1);

                    if (!_onlyMyCombat || feedVm.InvolvesSelf || feedVm.InvolvesFriendly)
                        InsertCapped(CombatEvents, feedVm);
                    Raise(nameof(HasCombatEvents));
                }
            }
        }

        /// <summary>
        /// Ages both toast lists against their hold and fade settings: full opacity until the hold
        /// time, then a linear fade, then removal at hold + fade. With hold 12 and fade 8, opacity
        /// at 16 s is 1 - 4/8 = 0.5, and at 20 s the toast is removed.
        /// </summary>
        public void UpdateQtVicinityFade()
        {
            DateTimeOffset nowUtc = DateTimeOffset.UtcNow;

            if (QtVicinityWarnings.Count > 0)
            {
                bool changed = false;
                // Walks backwards so RemoveAt does not shift toasts that have not been visited
                // yet.
                for (int i = QtVicinityWarnings.Count - 1; i >= 0; i--)
                {
                    QtVicinityWarningVm toast = QtVicinityWarnings[i];
                    double ageSeconds = (nowUtc - toast.CreatedUtc).TotalSeconds;

                    if (ageSeconds >= (QtToastHoldSeconds + QtToastFadeSeconds))
                    {
                        QtVicinityWarnings.RemoveAt(i);
                        changed = true;
                    }
                    else if (ageSeconds > QtToastHoldSeconds)
                    {
                        toast.Opacity = Math.Clamp(1.0 - ((ageSeconds - QtToastHoldSeconds) / QtToastFadeSeconds), 0.0, 1.0);
                    }
                }
                if (changed) Raise(nameof(HasQtVicinityWarnings));
            }

            if (CombatVicinityWarnings.Count > 0)
            {
                bool changed = false;
                for (int i = CombatVicinityWarnings.Count - 1; i >= 0; i--)
                {
                    CombatVicinityWarningVm toast = CombatVicinityWarnings[i];
                    double ageSeconds = (nowUtc - toast.CreatedUtc).TotalSeconds;

                    // Same hold, fade and removal rule as the QT toasts, using the combat timings.
                    if (ageSeconds >= (CombatToastHoldSeconds + CombatToastFadeSeconds))
                    {
                        CombatVicinityWarnings.RemoveAt(i);
                        changed = true;
                    }
                    else if (ageSeconds > CombatToastHoldSeconds)
                    {
                        toast.Opacity = Math.Clamp(1.0 - ((ageSeconds - CombatToastHoldSeconds) / CombatToastFadeSeconds), 0.0, 1.0);
                    }
                }
                if (changed) Raise(nameof(HasCombatVicinityWarnings));
            }
        }

        public void ToggleCombatFilter() => OnlyMyCombat = !OnlyMyCombat;
        public void ToggleNearbyQt() => ShowNearbyQt = !ShowNearbyQt;

        /// <summary>
        /// Ignored in demo mode. The QT texts are raised only when the service reports that it
        /// cleared an active transit.
        /// </summary>
        public void NotifyQtExitedFromTelemetry()
        {
            if (_isDemoMode)
                return;
            if (_service.ClearActiveQtTransitFromTelemetry())
            {
                Raise(nameof(LastQtStatusText));
                Raise(nameof(LastQtDurationText));
                Raise(nameof(LastQtStatusBrush));
            }
        }

        /// <summary>
        /// Empties both master lists and both visible feeds; toasts and service state are left
        /// alone.
        /// </summary>
        public void ClearFeeds()
        {
            _allStateChanges.Clear();
            StateChanges.Clear();
            _allCombatEvents.Clear();
            CombatEvents.Clear();
            Raise(nameof(HasStateChanges));
            Raise(nameof(HasCombatEvents));
        }

        /// <summary>
        /// Does nothing unless watching. Follows the same reset sequence as the live branch of
        /// StopDemo, while keeping the current toasts.
        /// </summary>
        public void ReloadLog()
        {
            if (!_isWatching)
                return;
            _allStateChanges.Clear();
            StateChanges.Clear();
            _allCombatEvents.Clear();
            CombatEvents.Clear();
            _hasCompletedInitialPoll = false;
            _service.ResetAndReparse();
            _lastPollMs = 0;
            Poll(force: true);
        }

        /// <summary>
        /// Rebuilds in master order, newest first, so the result matches what incremental filtered
        /// inserts would have produced.
        /// </summary>
        private void RebuildStateFeed()
        {
            StateChanges.Clear();
            foreach (GameLogEventVm row in _allStateChanges)
            {
                if (_showNearbyQt || !row.IsOtherEntity)
                    StateChanges.Add(row);
            }
            Raise(nameof(HasStateChanges));
        }

        /// <summary>
        /// Same rebuild as the state feed, using the only-my-combat filter instead.
        /// </summary>
        private void RebuildCombatFeed()
        {
            CombatEvents.Clear();
            foreach (GameLogEventVm row in _allCombatEvents)
            {
                if (!_onlyMyCombat || row.InvolvesSelf || row.InvolvesFriendly)
                    CombatEvents.Add(row);
            }
            Raise(nameof(HasCombatEvents));
        }

        /// <summary>
        /// Inserts at 0 and trims to MaxFeedRows, so a visible feed never holds more rows than the
        /// master cap.
        /// </summary>
        private static void InsertCapped(ObservableCollection<GameLogEventVm> list, GameLogEventVm item)
        {
            list.Insert(0, item);
            while (list.Count > MaxFeedRows)
                list.RemoveAt(list.Count - 1);
        }

        /// <summary>
        /// Maps a log entry to a feed row. Combat rows are red unless a check flags the summary or
        /// detail, in which case they are amber; severity is not used for them. State rows go by
        /// other-entity (amber), then friendly 'ALLY QT' (blue), then severity.
        /// </summary>
        private static GameLogEventVm ToVm(GameLogEntry entry, bool isCombat)
        {
            Brush severityBrush;
            string attribution;
            Brush attributionBrush;

            if (isCombat)
            {
                severityBrush = FleetStarmapViewModel.IsLikelyAiOrNpcName(entry.Summary)
                || FleetStarmapViewModel.IsLikelyAiOrNpcName(entry.Detail)
                || FleetStarmapViewModel.IsNonCombatOrUncertainCause(entry.Detail)
                    ? UiBrushes.Amber
                    : UiBrushes.Red;
            }
            else
            {
                severityBrush = entry.IsOtherEntity ? UiBrushes.Amber
                    : entry.InvolvesFriendly && entry.Category == "ALLY QT" ? FriendlyBlue
                    : entry.Severity switch
                {
                    GameLogSeverity.Good => UiBrushes.Green,
                    GameLogSeverity.Warn => UiBrushes.Amber,
                    GameLogSeverity.Danger => UiBrushes.Red,
                    GameLogSeverity.Accent => UiBrushes.Cyan,
                    _ => UiBrushes.Text
                };
            }

            // Combat scope is YOU, FRIENDLY, else NEARBY. State scope checks OTHER first, then
            // FRIENDLY, then YOU, else empty.
            attribution = isCombat
                ? entry.InvolvesSelf ? "YOU" : entry.InvolvesFriendly ? "FRIENDLY" : "NEARBY"
                : entry.IsOtherEntity ? "OTHER" : entry.InvolvesFriendly ? "FRIENDLY" : entry.InvolvesSelf ? "YOU" : "";

            // The scope brush priority is self, friendly, other entity, then muted, for both kinds
            // of row.
            attributionBrush = entry.InvolvesSelf ? UiBrushes.Cyan
                : entry.InvolvesFriendly ? FriendlyBlue
                : entry.IsOtherEntity ? UiBrushes.Amber
                : UiBrushes.Muted;

            return new GameLogEventVm(
                TimeText: entry.TimeText,
                Category: entry.Category,
                Summary: entry.Summary,
                Detail: entry.Detail,
                Brush: severityBrush,
                InvolvesSelf: entry.InvolvesSelf,
                IsOtherEntity: entry.IsOtherEntity,
                InvolvesFriendly: entry.InvolvesFriendly,
                ScopeText: attribution,
                ScopeBrush: attributionBrush);
        }

        /// <summary>
        /// Returns an em dash for null, empty or whitespace values.
        /// </summary>
        private static string OrDash(string? value) => string.IsNullOrWhiteSpace(value) ? "—" : value!;

        /// <summary>
        /// Notifies every display text and brush plus the two feed-presence flags. The Raw
        /// properties, friendlies, filter texts and toast-presence flags are not included.
        /// </summary>
        private void RaiseAll()
        {
            Raise(nameof(IsWatching));
            Raise(nameof(IsConnected));
            Raise(nameof(LogPathText));
            Raise(nameof(StatusText));
            Raise(nameof(StatusBrush));
            Raise(nameof(PlayerNameText));
            Raise(nameof(PlayerGeidText));
            Raise(nameof(ChannelText));
            Raise(nameof(VersionText));
            Raise(nameof(BranchText));
            Raise(nameof(EnvironmentText));
            Raise(nameof(ShardText));
            Raise(nameof(GameModeText));
            Raise(nameof(SessionStateText));
            Raise(nameof(SessionStateBrush));
            Raise(nameof(LocationText));
            Raise(nameof(JurisdictionText));
            Raise(nameof(SpaceStatusText));
            Raise(nameof(SpaceStatusBrush));
            Raise(nameof(CurrentZoneText));
            Raise(nameof(CurrentVehicleText));
            Raise(nameof(CurrentVehicleBrush));
            Raise(nameof(LastNotificationText));
            Raise(nameof(GameTelemetryStatusText));
            Raise(nameof(GameTelemetryStatusBrush));
            Raise(nameof(LastQtStatusText));
            Raise(nameof(LastQtStatusBrush));
            Raise(nameof(LastQtRouteText));
            Raise(nameof(LastQtDestinationText));
            Raise(nameof(LastQtFuelText));
            Raise(nameof(LastQtDurationText));
            Raise(nameof(EquippedLoadoutText));
            Raise(nameof(LoadoutHelmetText));
            Raise(nameof(LoadoutHelmetBrush));
            Raise(nameof(LoadoutSuitText));
            Raise(nameof(LoadoutCoreText));
            Raise(nameof(LoadoutPackText));
            Raise(nameof(LoadoutPrimaryText));
            Raise(nameof(LoadoutSidearmText));
            Raise(nameof(LoadoutToolText));
            Raise(nameof(LoadoutMedpenText));
            Raise(nameof(LoadoutMedpenBrush));
            Raise(nameof(KillsText));
            Raise(nameof(DeathsText));
            Raise(nameof(VehiclesDestroyedText));
            Raise(nameof(LinesParsedText));
            Raise(nameof(LastEventText));
            Raise(nameof(HasStateChanges));
            Raise(nameof(HasCombatEvents));
        }
    }
}
