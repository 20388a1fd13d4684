/*
 * Turns queued mission screenshots into an optimized multi-stop cargo route and drives a HUD strip
 * that follows the pilot's progress from polled location and quantum-travel state. It also shares
 * that route with chosen teammates over a relay link. Control runs from CaptureMission to
 * OptimizeRouteAsync, where CargoRouteService extracts and optimizes on a background task, and
 * then to ApplyPlan, which rebuilds Stops, saves the plan and broadcasts a snapshot.
 * ObserveLocation marks arrival at a stop and completes it once the pilot leaves after a short
 * settle, while ToggleStopDone completes stops by hand; completing the last stop ends in
 * FinishRoute. Incoming relay packets are filtered by owner, crew list and revision before
 * ApplySyncedRelayRoute updates progress in place or installs the leader's route. _activePlan,
 * Stops and _selectedStopIndex are shared across most members, and mutations are usually followed
 * by RaiseAllHudProperties so bound properties re-read them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using dorvonix.Models;
using dorvonix.Relay.Protocol;
using dorvonix.Services.Ai;

namespace dorvonix;

/// <summary>
/// Pilot-initiated cargo route planner.
/// Captures mission screenshots → AI extraction → route optimization → persisted plan
/// rendered in the in-cockpit overview overlay, shared with synced crew over the relay.
/// </summary>
public sealed class CargoRouteViewModel : VoipObservable, IDisposable
{
    private readonly AiSettings _settings;
    private readonly PlatoonCommsViewModel _comms;
    private readonly CargoRouteService _service;
    /// <summary>
    /// Location, callsign, client id and ship are read through delegates at each call, so every
    /// snapshot, merge and recalculation uses the values current at that moment.
    /// </summary>
    private readonly Func<string> _getLocation;
    private readonly Func<string> _getCallsign;
    private readonly Func<Guid> _getSelfClientId;
    private readonly Func<string?>? _getCurrentShip;
    /// <summary>
    /// Optional text-to-speech sink. Every spoken callout goes through a null-conditional invoke,
    /// so with no sink the voice features are silent rather than failing.
    /// </summary>
    private readonly Action<string>? _speakText;
    private readonly RelayLinkViewModel _link;

    /// <summary>
    /// Token source for the optimization in flight. OptimizeRouteAsync cancels and replaces it on
    /// each run, and Dispose cancels it.
    /// </summary>
    private CancellationTokenSource? _optimizeCts;
    private CargoRoutePlan? _activePlan;
    /// <summary>
    /// Index into Stops of the stop the HUD shows. Most paths copy it into
    /// _activePlan.CurrentStopIndex so it survives save and resume. An out-of-range value, such as
    /// the -1 set when demo mode ends, makes SelectedStop null.
    /// </summary>
    private int _selectedStopIndex;
    /// <summary>
    /// Guid.Empty means this pilot owns or has no route. Any other value is the leader whose route
    /// is mirrored here; it makes IsCrewSynced true and makes outgoing packets carry the leader's
    /// id as owner.
    /// </summary>
    private Guid _syncedOwnerId;
    private string _syncedOwnerName = "";
    /// <summary>
    /// Revision stamped on outgoing snapshots. Wire snapshots and clears increment it, and incoming
    /// packets can raise it, so the receiving side can drop older retries.
    /// </summary>
    private uint _routeRevision;
    private bool _isDemoRouteActive;
    /// <summary>
    /// Teammates this pilot leads. Their ids go out as CrewMemberIds, and receivers use that list
    /// to decide whether a route is meant for them.
    /// </summary>
    private readonly HashSet<Guid> _syncedCrewIds = new();
    /// <summary>
    /// Leaders this pilot chose to leave. Their upserts and voice callouts are ignored until that
    /// leader sends a clear or the relay link disconnects.
    /// </summary>
    private readonly HashSet<Guid> _leftLeaderIds = new();

    public ObservableCollection<CargoMissionCapture> Captures { get; } = new();
    public ObservableCollection<CargoRouteStopVm> Stops { get; } = new();
    public ObservableCollection<CargoCrewMemberVm> AvailableCrew { get; } = new();

    /// <summary>
    /// Builds the commands with CanExecute predicates over live state, resumes a saved plan, and
    /// subscribes to relay and roster events; Dispose removes the same four handlers.
    /// </summary>
    public CargoRouteViewModel(
        AiSettings settings,
        PlatoonCommsViewModel comms,
        RelayLinkViewModel link,
        Func<string> getLocation,
        Func<string> getCallsign,
        Func<Guid> getSelfClientId,
        Action<string>? speakText = null,
        Func<string?>? getCurrentShip = null)
    {
        _settings       = settings;
        _comms          = comms;
        _link           = link;
        _service        = new CargoRouteService(settings);
        _getLocation    = getLocation;
        _getCallsign    = getCallsign;
        _getSelfClientId = getSelfClientId;
        _speakText      = speakText;
        _getCurrentShip = getCurrentShip;

        // The predicates are re-read when RefreshCommands raises CanExecuteChanged, which the
        // IsOptimizing setter and RaiseAllHudProperties both do.
        CaptureMissionCommand   = new RelayCommand(CaptureMission, () => !IsOptimizing);
        // The returned task is discarded. OptimizeRouteAsync catches its own exceptions and
        // reports them through StatusText.
        OptimizeRouteCommand    = new RelayCommand(() => _ = OptimizeRouteAsync(), () => !IsOptimizing && Captures.Count > 0);
        ClearCapturesCommand    = new RelayCommand(ClearCaptures,  () => !IsOptimizing && Captures.Count > 0);
        ClearRouteCommand       = new RelayCommand(ClearRoute,     () => !IsOptimizing && HasActiveRoute);
        // Passing false marks a manual finish; the only difference from an automatic finish is the
        // status message wording.
        FinishRouteCommand      = new RelayCommand(() => FinishRoute(false), () => !IsOptimizing && HasActiveRoute);
        PrevStopCommand         = new RelayCommand(PrevStop,       () => CanPrevStop);
        NextStopCommand         = new RelayCommand(NextStop,       () => CanNextStop);
        ToggleSelectedStopDoneCommand = new RelayCommand(ToggleSelectedStopDone, () => HasActiveRoute);
        SpeakSelectedStopCommand      = new RelayCommand(SpeakSelectedStop,      () => HasActiveRoute);
        LeaveSyncedHaulCommand = new RelayCommand(LeaveSyncedHaul, () => IsCrewSynced);
        // force makes RefreshAvailableCrew rebuild AvailableCrew even when the roster looks
        // unchanged.
        RefreshCrewCommand          = new RelayCommand(() => RefreshAvailableCrew(force: true));
        ToggleHudCrewPickerCommand  = new RelayCommand(() =>
        {
            IsHudCrewPickerOpen = !IsHudCrewPickerOpen;
            if (IsHudCrewPickerOpen) RefreshAvailableCrew(force: true);
        });

        // Resume the persisted plan (e.g. after relaunching the overlay).
        var saved = CargoRouteService.LoadSavedRoute();
        // A saved plan is resumed only if it has at least one stop. It is applied without saving
        // it again or broadcasting it; it is first broadcast when something later calls
        // BroadcastCurrentRoute, such as a relay reconnect.
        if (saved is { Stops.Count: > 0 })
            ApplyPlan(saved, broadcast: false, save: false);

        // These subscriptions hold this instance alive through the link and comms objects until
        // Dispose detaches them.
        _link.PropertyChanged += OnLinkPropertyChanged;
        _link.CargoRouteReceived += OnRelayCargoRouteReceived;
        _comms.Players.CollectionChanged += OnCommsRosterChanged;
        _comms.Nets.CollectionChanged += OnCommsRosterChanged;
        RefreshAvailableCrew(force: true);
    }

    // ── Observable state ────────────────────────────────────────────────────

    public event Action? RouteChanged;
    
    /// <summary>Fires when a route is finished, allowing the UI to log the earned cargo profits.</summary>
    public event Action<CargoRouteCompletionRecord>? RouteCompleted;

    public Guid SyncedOwnerId => _syncedOwnerId;
    /// <summary>
    /// Following a leader and leading crew exclude each other: IsLeadingCrew needs IsCrewSynced to
    /// be false and at least one crew id.
    /// </summary>
    public bool IsCrewSynced => _syncedOwnerId != Guid.Empty;
    public bool IsLeadingCrew => !IsCrewSynced && _syncedCrewIds.Count > 0;
    public bool HasAvailableCrew => AvailableCrew.Count > 0;
    public bool CanEditCrewList => !IsCrewSynced;
    /// <summary>
    /// The banner shows while following a leader or while leading at least one teammate.
    /// </summary>
    public bool ShowCrewSyncBanner => IsCrewSynced || IsLeadingCrew;

    public string CrewSyncBannerText
    {
        get
        {
            if (IsCrewSynced)
                return "CO-OP HAUL SYNCED WITH " + _syncedOwnerName.ToUpperInvariant() + " · BOTH PILOTS CAN ADVANCE STOPS & HEAR AI CALLOUTS";
            if (!IsLeadingCrew) return "";
            // With two crew ids this reads "CREW SYNC ACTIVE (2 NET TEAMMATES) · ...", and with
            // one the plural S is dropped.
            return $"CREW SYNC ACTIVE ({_syncedCrewIds.Count} NET TEAMMATE{(_syncedCrewIds.Count == 1 ? "" : "S")}) · ROUTE UI & AI VOICE SYNCED";
        }
    }

    /// <summary>
    /// Shown when the crew list is empty; the wording depends on whether the relay link is
    /// connected.
    /// </summary>
    public string CrewSyncEmptyText => _link.IsConnected
        ? "NO ONLINE TEAMMATES IN YOUR SHARED NET ON THIS SHARD"
        : "CONNECT TO RELAY & JOIN A NET TO SYNC A HAUL WITH TEAMMATES";

    public CargoRoutePlan? ActivePlan => _activePlan;
    public bool HasCaptures => Captures.Count > 0;
    /// <summary>
    /// A plan with zero stops counts as no route, so every HasActiveRoute gate treats it like null.
    /// </summary>
    public bool HasActiveRoute => _activePlan is { Stops.Count: > 0 };
    public bool HudVisibleInOverlay => HasActiveRoute;

    public string CapturesCountText =>
        Captures.Count == 0 ? "NO SCREENSHOTS QUEUED"
        : $"{Captures.Count} MISSION SCREENSHOT{(Captures.Count == 1 ? "" : "S")} QUEUED";

    public RelayCommand CaptureMissionCommand { get; }
    public RelayCommand OptimizeRouteCommand { get; }
    public RelayCommand ClearCapturesCommand { get; }
    public RelayCommand ClearRouteCommand { get; }
    public RelayCommand FinishRouteCommand { get; }
    public RelayCommand PrevStopCommand { get; }
    public RelayCommand NextStopCommand { get; }
    public RelayCommand ToggleSelectedStopDoneCommand { get; }
    public RelayCommand SpeakSelectedStopCommand { get; }
    public RelayCommand LeaveSyncedHaulCommand { get; }
    public RelayCommand RefreshCrewCommand { get; }
    public RelayCommand ToggleHudCrewPickerCommand { get; }

    private bool _isHudCrewPickerOpen;
    public bool IsHudCrewPickerOpen
    {
        get => _isHudCrewPickerOpen;
        set => Set(ref _isHudCrewPickerOpen, value);
    }

    /// <summary>
    /// Three states: "SYNC" while following, "CREW (n)" while leading n teammates, and "CREW"
    /// otherwise.
    /// </summary>
    public string HudCrewButtonText => IsCrewSynced ? "SYNC" : _syncedCrewIds.Count > 0 ? $"CREW ({_syncedCrewIds.Count})" : "CREW";

    private bool _isOptimizing;
    public bool IsOptimizing
    {
        get => _isOptimizing;
        private set
        {
            // Set's boolean result is used as a change flag, so the HUD texts and command states
            // are refreshed only when the flag actually flips.
            if (Set(ref _isOptimizing, value))
            {
                Raise(nameof(HudVisibleInOverlay));
                Raise(nameof(HudStopStateText));
                Raise(nameof(HudStopStateBrush));
                Raise(nameof(HudDestinationText));
                Raise(nameof(HudLegInfoText));
                RefreshCommands();
            }
        }
    }

    private bool _mergeIntoActiveRoute;
    /// <summary>
    /// Read by OptimizeRouteAsync: when true and a route with stops is active, the new plan is
    /// merged into it instead of replacing it.
    /// </summary>
    public bool MergeIntoActiveRoute
    {
        get => _mergeIntoActiveRoute;
        set => Set(ref _mergeIntoActiveRoute, value);
    }

    private bool _shareWithFleet = true;
    public bool ShareWithFleet
    {
        get => _shareWithFleet;
        set
        {
            // Turning sharing on pushes the current route. Turning it off sends a clear only when
            // nothing else still needs broadcasting; while leading crew or following,
            // ShouldBroadcastRoute stays true and no clear is sent.
            if (!Set(ref _shareWithFleet, value)) return;
            if (value && HasActiveRoute) BroadcastCurrentRoute();
            else if (!value && !ShouldBroadcastRoute) BroadcastClearRoute();
        }
    }

    private bool _autoSpeakArrival = true;
    /// <summary>
    /// Gates arrival, route-start, stop-complete and finish callouts, both local and broadcast, and
    /// incoming crew voice callouts.
    /// </summary>
    public bool AutoSpeakArrival
    {
        get => _autoSpeakArrival;
        set => Set(ref _autoSpeakArrival, value);
    }

    private string _statusText = "READY // PRESS CAPTURE ON A CONTRACT";
    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }

    private Brush _statusBrush = UiBrushes.Muted;
    public Brush StatusBrush
    {
        get => _statusBrush;
        private set => Set(ref _statusBrush, value);
    }

    public string RouteSummaryText
    {
        get
        {
            // A null plan and an empty plan produce the same placeholder text.
            if (_activePlan is null || _activePlan.Stops.Count == 0)
                return "NO ACTIVE CARGO ROUTE";
            var done = _activePlan.Stops.Count(s => s.IsCompleted);
            // Seconds under a minute print as-is, so 45 gives "45S"; otherwise minutes and
            // two-digit seconds, so 272 gives "4M 32S".
            var eta  = _activePlan.TotalQtSeconds < 60
                ? $"{_activePlan.TotalQtSeconds}S"
                : $"{_activePlan.TotalQtSeconds / 60}M {_activePlan.TotalQtSeconds % 60:00}S";
            var payout = _activePlan.TotalPayoutAuec > 0
                ? $" · {_activePlan.TotalPayoutAuec:N0} aUEC"
                : "";
            // The peak label appears only when it is positive and differs from the total, for
            // example TotalScu 120 with PeakConcurrentScu 72 gives " (PEAK 72 SCU)".
            var peakLabel = _activePlan.PeakConcurrentScu > 0 && _activePlan.PeakConcurrentScu != _activePlan.TotalScu
                ? $" (PEAK {_activePlan.PeakConcurrentScu} SCU)"
                : "";
            // Invariant culture keeps a dot as the decimal separator in the distance, whatever the
            // system locale.
            return $"{_activePlan.SystemId} // {done}/{_activePlan.Stops.Count} STOPS · {_activePlan.TotalScu} SCU{peakLabel} · {_activePlan.TotalDistanceGm.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} GM (~{eta}){payout}";
        }
    }

    public bool HasTotalPayout => _activePlan is { TotalPayoutAuec: > 0 };
    public string TotalPayoutText => _activePlan is { TotalPayoutAuec: > 0 } p ? $"{p.TotalPayoutAuec:N0} aUEC" : "";
    public string TotalPayoutBannerText
    {
        get
        {
            if (_activePlan == null || _activePlan.TotalPayoutAuec <= 0) return "";
            // Math.Max keeps the count at one or more, so a plan reporting zero missions still
            // reads "1 CONTRACT".
            var count = Math.Max(1, _activePlan.MissionCount);
            return $"TOTAL PAYOUT: {_activePlan.TotalPayoutAuec:N0} aUEC ({count} CONTRACT{(count == 1 ? "" : "S")})";
        }
    }

    public bool HasShipRecommendation => _activePlan?.RecommendedShips is not null && _activePlan.RecommendedShips.Count > 0;
    
    public string RecommendedShipHeadline
    {
        get
        {
            var top = _activePlan?.RecommendedShips?.FirstOrDefault();
            // Only the first recommended ship appears in the headline; the tooltip below lists
            // them all.
            return top != null ? $"BEST SHIP: {top.ShipName.ToUpperInvariant()} ({top.SpecsLine})" : "";
        }
    }

    public string RecommendedShipReason => _activePlan?.RecommendedShips?.FirstOrDefault()?.FitReason ?? "";

    /// <summary>
    /// Each of these three properties calls EvaluateCurrentShip again with the current ship. Item1
    /// gates whether the fit is shown, Item2 picks green or red, and Item3 supplies the text.
    /// </summary>
    public bool HasCurrentShipFit => CargoShipAdvisorService.EvaluateCurrentShip(_getCurrentShip?.Invoke(), _activePlan).Item1;
    public string CurrentShipFitText => CargoShipAdvisorService.EvaluateCurrentShip(_getCurrentShip?.Invoke(), _activePlan).Item3;
    public Brush CurrentShipFitBrush => CargoShipAdvisorService.EvaluateCurrentShip(_getCurrentShip?.Invoke(), _activePlan).Item2 ? UiBrushes.GreenBright : UiBrushes.Red;

    public string RecommendedShipTooltip
    {
        get
        {
            var ships = _activePlan?.RecommendedShips;
            if (ships is null || ships.Count == 0) return "No ship recommendation yet.";
            // The first two lines are headers. Each ship then adds a line numbered from 1 with its
            // score, specs and fit reason.
            var lines = new List<string>
            {
                $"ROUTE PEAK CARGO: {_activePlan!.PeakConcurrentScu} SCU · TOTAL DIST: {_activePlan.TotalDistanceGm:0.0} GM",
                "TOP RECOMMENDED HAULERS (SCU FIT · SPEED · QT FUEL):"
            };
            for (int i = 0; i < ships.Count; i++)
            {
                var s = ships[i];
                lines.Add($"#{i+1} {s.ShipName} [{s.Score:0}%] — {s.SpecsLine} ({s.FitReason})");
            }
            return string.Join("\n", lines);
        }
    }

    /// <summary>
    /// Returns null when the list is empty or the index is out of range, so HUD getters can
    /// pattern-match it instead of checking bounds.
    /// </summary>
    public CargoRouteStopVm? SelectedStop =>
            Stops.Count == 0 || _selectedStopIndex < 0 || _selectedStopIndex >= Stops.Count
            ? null : Stops[_selectedStopIndex];

    /// <summary>
    /// Both are false with zero or one stop. Otherwise they depend only on position, not on
    /// completion, so stepping through done stops is allowed.
    /// </summary>
    public bool CanPrevStop => Stops.Count > 1 && _selectedStopIndex > 0;
    public bool CanNextStop => Stops.Count > 1 && _selectedStopIndex < Stops.Count - 1;

    // ── HUD strip ───────────────────────────────────────────────────────────

    public string HudStopCounterText
    {
        get
        {
            // Priority order: a selected stop, then a running optimization, then the capture queue
            // count, then "NO ROUTE".
            if (SelectedStop is not null)
                return $"STOP {SelectedStop.StopNumber}/{Stops.Count}";
            if (IsOptimizing)
                return "AI ANALYZING";
            return HasCaptures ? $"QUEUE {Captures.Count}" : "NO ROUTE";
        }
    }

    /// <summary>
    /// Live quantum-travel state written by ObserveQuantumTravel and read by the HUD state, brush
    /// and leg getters.
    /// </summary>
    private bool _qtInTransit;
    private ushort _qtEtaSeconds;
    private double? _qtRemainingM;
    private string _qtDestNodeId = "";
    private string _qtDestRaw = "";

    /// <summary>
    /// Decides whether the current QT destination is the selected stop. It first compares resolved
    /// node ids case-insensitively, then falls back to substring containment in either direction
    /// between the raw destination text and the stop name.
    /// </summary>
    private bool IsQtTargetedAtSelectedStop()
    {
        // A completed stop, or one the pilot is already at, is not treated as a QT target, so the
        // HUD keeps showing DONE or AT STOP.
        if (SelectedStop is null || SelectedStop.IsCompleted || SelectedStop.IsCurrentLocation)
            return false;

        if (!string.IsNullOrEmpty(_qtDestNodeId) &&
            !string.IsNullOrEmpty(SelectedStop.Model.NodeId) &&
            string.Equals(_qtDestNodeId, SelectedStop.Model.NodeId, StringComparison.OrdinalIgnoreCase))
            return true;

        // The name must be four or more characters so very short names do not match unrelated
        // destination text. For example, a raw destination "ABC HARBOR DOCK" matches a stop named
        // "ABC HARBOR".
        if (!string.IsNullOrEmpty(_qtDestRaw) && SelectedStop.LocationName.Length >= 4)
        {
            if (_qtDestRaw.Contains(SelectedStop.LocationName, StringComparison.OrdinalIgnoreCase) ||
                SelectedStop.LocationName.Contains(_qtDestRaw, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// 125 seconds gives "2M 05S" and 59 gives "59S"; this matches RouteSummaryText's format.
    /// </summary>
    private static string FormatCompactQtEta(ushort etaSeconds)
    {
        if (etaSeconds >= 60)
            return $"{etaSeconds / 60}M {etaSeconds % 60:00}S";
        return $"{etaSeconds}S";
    }

    /// <summary>Updates live QT tracking (destination, transit state, ETA and remaining distance).</summary>
    public void ObserveQuantumTravel(
        string? qtDestination,
        bool isInQt,
        ushort etaSeconds,
        double? remainingDistanceM)
    {
        // A null destination becomes an empty string. Empty text skips catalog resolution and
        // clears the node id, so IsQtTargetedAtSelectedStop cannot match.
        var nextDestRaw = (qtDestination ?? "").Trim();
        var nextDestId = string.IsNullOrEmpty(nextDestRaw)
            ? ""
            : StarmapCatalog.Resolve(nextDestRaw)?.Node.Id ?? "";

        // Remaining distances of 1000 m or less become null, and larger ones are rounded to whole
        // kilometres for comparison only. For example, 1,200 m and 1,490 m both round to 1 km, so
        // that change alone raises nothing.
        var distKm = remainingDistanceM is > 1000
            ? (double?)Math.Round(remainingDistanceM.Value / 1000.0)
            : null;
        var prevKm = _qtRemainingM is > 1000
            ? (double?)Math.Round(_qtRemainingM.Value / 1000.0)
            : null;

        // If nothing visible changed, return early so frequent polling does not flood the UI with
        // notifications.
        if (string.Equals(_qtDestRaw, nextDestRaw, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(_qtDestNodeId, nextDestId, StringComparison.OrdinalIgnoreCase) &&
            _qtInTransit == isInQt &&
            _qtEtaSeconds == etaSeconds &&
            distKm == prevKm)
            return;

        _qtDestRaw = nextDestRaw;
        _qtDestNodeId = nextDestId;
        _qtInTransit = isInQt;
        _qtEtaSeconds = etaSeconds;
        // The raw metre value is stored, not the rounded one; HudLegInfoText formats it itself.
        _qtRemainingM = remainingDistanceM;

        // State is stored either way, but notifications are raised only while a route stop is
        // shown, since only then do these getters read it.
        if (_activePlan is not null && SelectedStop is not null)
        {
            Raise(nameof(HudStopStateText));
            Raise(nameof(HudStopStateBrush));
            Raise(nameof(HudLegInfoText));
        }
    }

    public string HudStopStateText
    {
        get
        {
            if (SelectedStop is { } stop)
            {
                // Completion and presence at the stop outrank any QT state.
                if (stop.IsCompleted) return "DONE";
                if (stop.IsCurrentLocation) return "AT STOP";
                if (IsQtTargetedAtSelectedStop())
                {
                    // In transit with a positive ETA shows a countdown, such as "QT · 2M 05S". In
                    // transit with a zero ETA shows "IN QT". Targeted but not yet jumping shows
                    // "QT LOCKED".
                    if (_qtInTransit && _qtEtaSeconds > 0)
                        return "QT · " + FormatCompactQtEta(_qtEtaSeconds);
                    if (!_qtInTransit)
                        return "QT LOCKED";
                    return "IN QT";
                }
                return "EN ROUTE";
            }
            // With no selected stop, the text reflects optimization and then the capture queue.
            if (IsOptimizing) return "WORKING";
            return HasCaptures ? "CAPTURED" : "STANDBY";
        }
    }

    public Brush HudStopStateBrush
    {
        get
        {
            if (SelectedStop is { } stop)
            {
                if (stop.IsCompleted) return UiBrushes.Muted;
                if (stop.IsCurrentLocation) return UiBrushes.GreenBright;
                if (IsQtTargetedAtSelectedStop())
                {
                    // A locked target that is not yet travelling stays cyan like EN ROUTE; amber
                    // marks an active jump toward the stop.
                    if (!_qtInTransit) return UiBrushes.Cyan;
                    return UiBrushes.Amber;
                }
                return UiBrushes.Cyan;
            }
            if (IsOptimizing) return UiBrushes.Amber;
            return HasCaptures ? UiBrushes.GreenBright : UiBrushes.Muted;
        }
    }

    public string HudDestinationText
    {
        get
        {
            // Falls back through optimization and queue states when no stop is selected; the
            // mission count uses the same singular/plural rule as the other texts.
            return SelectedStop?.LocationName
                   ?? (IsOptimizing ? "OPTIMIZING CARGO ROUTE..."
                       : HasCaptures ? $"{Captures.Count} MISSION{(Captures.Count == 1 ? "" : "S")} CAPTURED"
                       : "NO CARGO ROUTE LOADED");
        }
    }

    public string HudLegInfoText
    {
        get
        {
            if (SelectedStop is not { } stop || _activePlan is null)
                return IsOptimizing || HasCaptures ? StatusText : "CAPTURE MISSIONS IN AI TAB OR MAPS";
            var remaining = Stops.Count(s => !s.IsCompleted);
            var payoutSuffix = _activePlan.TotalPayoutAuec > 0
                ? $"  ·  {_activePlan.TotalPayoutAuec:N0} aUEC"
                : "";
            // While QT is aimed at this stop and more than 1000 m remain, the live distance
            // replaces the stop's static leg text. For example, 2.5e9 m gives "2.5 GM", 3.4e6 m
            // gives "3.4 MM", and 45,000 m gives "45 KM".
            if (IsQtTargetedAtSelectedStop() && _qtRemainingM is { } rm and > 1000)
            {
                var distText = rm >= 1e9 ? $"{rm / 1e9:0.0} GM"
                    : rm >= 1e6 ? $"{rm / 1e6:0.0} MM"
                    : $"{rm / 1000.0:0} KM";
                return $"{distText} TO STOP  ·  {remaining} STOP{(remaining == 1 ? "" : "S")} LEFT{payoutSuffix}";
            }
            return $"{stop.LegMetaText}  ·  {remaining} STOP{(remaining == 1 ? "" : "S")} LEFT{payoutSuffix}";
        }
    }

    public bool HudHasPickup => SelectedStop?.HasPickups == true;
    public string HudPickupText => SelectedStop?.HasPickups == true ? SelectedStop.PickupText : "NONE";
    public bool HudHasDelivery => SelectedStop?.HasDeliveries == true;
    public string HudDeliveryText => SelectedStop?.HasDeliveries == true ? SelectedStop.DeliveryText : "NONE";

    public string HudDoneButtonText
    {
        get
        {
            // An incomplete selected stop that is the only stop still open shows "FINISH RUN",
            // because completing it through ToggleStopDone calls FinishRoute. A completed stop
            // shows "REOPEN", since the toggle undoes completion.
            return SelectedStop switch
            {
                null => "✓ STOP DONE",
                { IsCompleted: true } => "↺ REOPEN",
                _ when Stops.Count(s => !s.IsCompleted) > 1 => "✓ STOP DONE",
                _ => "✓ FINISH RUN"
            };
        }
    }

    // ── Commands / actions ──────────────────────────────────────────────────

    public void CaptureMission()
    {
        // _isCapturing stops a second press from starting an overlapping capture, and a running
        // optimization blocks capturing too.
        if (IsOptimizing || _isCapturing) return;
        _ = CaptureMissionAsync();
    }

    /// <summary>
    /// Captures the game window (or the primary screen) into the screenshot queue.
    /// </summary>
    private async Task CaptureMissionAsync()
    {
        _isCapturing = true;
        try
        {
            // The screen grab runs on the thread pool; the await resumes on the calling context
            // before Captures is modified.
            var captured = await Task.Run(ScreenCaptureService.CaptureGameOrPrimaryScreen);
            // Labels number from one upward by queue position at capture time, for example the
            // third capture is "MISSION #3".
            var idx = Captures.Count + 1;
            Captures.Add(new CargoMissionCapture
            {
                Index     = idx,
                Label     = $"MISSION #{idx} ({captured.SourceLabel})",
                JpegBytes = captured.JpegBytes,
                Thumbnail = captured.Thumbnail,
                StatusText = "QUEUED"
            });
            // Audio failures are swallowed so a missing sound device does not turn a good capture
            // into a failure.
            try { System.Media.SystemSounds.Asterisk.Play(); } catch { /* no audio device */ }
            // The size is shown in whole KB, at least 1, so a 300-byte image reads "1 KB".
            SetStatus($"CAPTURED #{idx} ({Math.Max(1, captured.JpegBytes.Length / 1024)} KB) — PRESS {_settings.CargoOptimizeKey} TO OPTIMIZE", UiBrushes.GreenBright);
            Raise(nameof(HasCaptures));
            Raise(nameof(CapturesCountText));
            Raise(nameof(HudVisibleInOverlay));
            RaiseAllHudProperties();
        }
        catch (Exception ex)
        {
            App.Log("CARGO CAPTURE", ex);
            SetStatus("CAPTURE FAILED: " + ex.Message, UiBrushes.Red);
        }
        finally
        {
            // The flag is reset in finally, so a failed capture does not block later ones.
            _isCapturing = false;
        }
    }

    private bool _isCapturing;

    public void RemoveCapture(Guid id)
    {
        // An unknown id is ignored.
        var cap = Captures.FirstOrDefault(c => c.Id == id);
        if (cap is null) return;
        Captures.Remove(cap);
        // Re-index remaining labels.
        for (var i = 0; i < Captures.Count; i++) Captures[i].Index = i + 1;
        Raise(nameof(HasCaptures));
        Raise(nameof(CapturesCountText));
        RefreshCommands();
    }

    public void ClearCaptures()
    {
        Captures.Clear();
        Raise(nameof(HasCaptures));
        Raise(nameof(CapturesCountText));
        SetStatus("SCREENSHOT QUEUE CLEARED", UiBrushes.Muted);
        RefreshCommands();
    }

    /// <summary>
    /// Runs AI extraction + route optimization over the captured mission screenshots
    /// and activates the resulting route.
    /// </summary>
    public async Task OptimizeRouteAsync()
    {
        // Re-entry is refused while a run is in progress; an empty queue only sets a hint.
        if (IsOptimizing) return;
        if (Captures.Count == 0)
        {
            SetStatus("CAPTURE AT LEAST ONE MISSION SCREENSHOT FIRST", UiBrushes.Amber);
            return;
        }

        // Cancel any previous optimization first.
        _optimizeCts?.Cancel();
        _optimizeCts?.Dispose();
        _optimizeCts = new CancellationTokenSource();
        var ct = _optimizeCts.Token;
        
        // Setting this disables the capture, clear and route commands through RefreshCommands
        // until the finally block resets it.
        IsOptimizing = true;

        // Snapshot the captures on the UI thread so a rapid Clear/Capture never
        // invalidates collection iteration inside the background task.
        var snapshotCaptures = Captures.ToList();
        // Location and callsign are read here on the calling thread, before the background task,
        // and reused for merging and tracking below.
        var currentLoc = _getLocation();
        var callsign = _getCallsign();
        // Progress<T> created here posts its callbacks back to this context, so service progress
        // messages update StatusText on the UI thread.
        var progress = new Progress<string>(msg => SetStatus(msg, UiBrushes.Amber));

        try
        {
            SetStatus($"ANALYZING {snapshotCaptures.Count} MISSION SCREENSHOT(S)...", UiBrushes.Amber);
            // The same token is passed to Task.Run and the service, so cancelling surfaces as
            // OperationCanceledException and takes the cancelled branch.
            var plan = await Task.Run(
                () => _service.ExtractAndOptimizeAsync(snapshotCaptures, currentLoc, callsign, progress, ct), ct);

            // A location the star map can resolve is preferred as the merge start and tracking
            // seed; otherwise the start detected from the screenshots is used.
            var hasResolvedCurrentLoc = StarmapCatalog.Resolve(currentLoc) is not null;
            // Merging needs both the user option and an active plan with stops; otherwise the new
            // plan replaces the old one.
            if (MergeIntoActiveRoute && _activePlan?.Stops.Count > 0)
            {
                var mergeStart = hasResolvedCurrentLoc ? currentLoc : plan.DetectedStartLocation;
                var detected = plan.DetectedStartLocation;
                // Merge from the real in-game position when known, but keep the detected start.
                plan = CargoRouteService.MergeIntoActive(_activePlan, plan, mergeStart);
                // The merge result may carry another start, so the start detected from the new
                // screenshots is put back for the status hint.
                plan.DetectedStartLocation = detected;
                // Ship recommendations are recomputed because the merged plan's cargo totals
                // differ from either input plan.
                plan.RecommendedShips = await CargoShipAdvisorService.RecommendAsync(plan, ct);
            }

            // Switching away from a synced haul means we are the new route owner now.
            _syncedOwnerId = Guid.Empty;
            _syncedOwnerName = "";
            RaiseCrewSyncProperties();

            // Queue the first-stop verbal callout before ApplyPlan so it rides along with the broadcast route.
            string? deferredManifestSpeech = null;
            // The route-start speech is built only when auto speech is on and the plan has stops;
            // it names the first stop and the stop count.
            if (AutoSpeakArrival && plan.Stops.Count > 0)
                deferredManifestSpeech = BuildStopManifestSpeech(plan.Stops[0], plan.Stops.Count, isRouteStart: true, isArrival: false);

            // The speech travels inside the broadcast snapshot as its voice callout, so synced
            // crew hear the same announcement.
            ApplyPlan(plan, broadcast: ShouldBroadcastRoute, save: true, voiceCallout: deferredManifestSpeech);

            // The plan is captured; clear the queue ready for the next contract batch.
            Captures.Clear();
            Raise(nameof(HasCaptures));
            Raise(nameof(CapturesCountText));

            // Optional suffixes are empty strings when they do not apply, so the status lines
            // below need no extra conditionals.
            var skippedSuffix = plan.SkippedDeliveredCount > 0
                ? $" · {plan.SkippedDeliveredCount} ALREADY DELIVERED SKIPPED"
                : "";
            var payoutSuffix = plan.TotalPayoutAuec > 0
                ? $" // {plan.TotalPayoutAuec:N0} aUEC"
                : "";
            var startHint = !string.IsNullOrWhiteSpace(plan.DetectedStartLocation)
                ? $" // START: {plan.DetectedStartLocation}"
                : "";
            if (plan.UnresolvedLocations.Count > 0)
            {
                // At most two unresolved names are listed, and the count shows how many there are
                // in all.
                SetStatus($"ROUTE READY ({plan.Stops.Count} STOPS){startHint}{payoutSuffix}{skippedSuffix} · ⚠ {plan.UnresolvedLocations.Count} UNRESOLVED ON MAP: {string.Join(", ", plan.UnresolvedLocations.Take(2))}", UiBrushes.Amber);
            }
            else
            {
                SetStatus($"ROUTE OPTIMIZED: {plan.Stops.Count} STOPS // {plan.TotalScu} SCU (PEAK {plan.PeakConcurrentScu}) // {plan.TotalDistanceGm:0.0} GM{startHint}{payoutSuffix}{skippedSuffix}", UiBrushes.GreenBright);
            }

            // Initialize position tracking so the first leg doesn't instantly auto-complete.
            _lastObservedRawLocation = "";
            // Clearing the last raw location first defeats ObserveLocation's same-text early
            // return, so the starting position is matched now. Speech is suppressed so an arrival
            // callout does not talk over the route-start callout.
            ObserveLocation(hasResolvedCurrentLoc ? currentLoc : plan.DetectedStartLocation, suppressSpeech: true);

            // Local playback of the route-start speech happens only after the plan is applied and
            // the status is set.
            if (!string.IsNullOrWhiteSpace(deferredManifestSpeech))
                _speakText?.Invoke(deferredManifestSpeech);
        }
        catch (OperationCanceledException)
        {
            // A cancelled run leaves the queue and the previous route untouched, because both are
            // changed only after the await succeeds.
            SetStatus("ROUTE OPTIMIZATION CANCELLED", UiBrushes.Muted);
        }
        catch (Exception ex)
        {
            App.Log("CARGO OPTIMIZE", ex);
            SetStatus("OPTIMIZE FAILED: " + ex.Message, UiBrushes.Red);
        }
        finally
        {
            // Runs on success, cancellation and failure alike, re-enabling the commands.
            IsOptimizing = false;
        }
    }

    public void ClearRoute()
    {
        // While following a leader, clearing means leaving that haul. The leader's route, the
        // saved file and the relay are not touched.
        if (IsCrewSynced)
        {
            LeaveSyncedHaul();
            return;
        }

        _activePlan = null;
        _selectedStopIndex = 0;
        _lastArrivedStopIndex = -1;
        IsHudCrewPickerOpen = false;
        Stops.Clear();
        // Null is saved in place of the plan, and a clear is broadcast to anyone following this
        // pilot.
        CargoRouteService.SaveRoute(null);
        BroadcastClearRoute();
        RaiseAllHudProperties();
        SetStatus("CARGO ROUTE CLEARED", UiBrushes.Muted);
        RouteChanged?.Invoke();
    }

    /// <summary>Drops out of the leader's synced haul so you can pick another leader.</summary>
    public void LeaveSyncedHaul()
    {
        // Does nothing unless a leader is being followed.
        if (!IsCrewSynced) return;

        var leftOwner = _syncedOwnerName;
        // The leader is remembered so their later upserts are ignored; a clear from them or a
        // relay disconnect removes the entry.
        _leftLeaderIds.Add(_syncedOwnerId);
        _syncedOwnerId = Guid.Empty;
        _syncedOwnerName = "";
        // Only local state is dropped. Nothing is saved or broadcast, so the leader keeps running
        // the route.
        _activePlan = null;
        _selectedStopIndex = 0;
        _lastArrivedStopIndex = -1;
        IsHudCrewPickerOpen = false;
        Stops.Clear();
        RaiseCrewSyncProperties();
        RaiseAllHudProperties();
        SetStatus($"LEFT {leftOwner.ToUpperInvariant()}'S SYNCED HAUL", UiBrushes.Muted);
        RouteChanged?.Invoke();
    }

    /// <summary>
    /// Finalizes the active route, reports it for cargo profit tracking,
    /// and clears the active route. Called from the FINISH RUN button or auto on final stop.
    /// </summary>
    public void FinishRoute(bool autoCompleted = false)
    {
        // With no plan or no stops there is nothing to log, and no event fires.
        if (_activePlan is null || Stops.Count == 0) return;

        // Count completed stops
        var completedStopCount = Stops.Count(s => s.IsCompleted);
        // Finishing by hand with no stop marked done counts every stop as done. For example, five
        // stops with none ticked log 5.
        if (completedStopCount == 0) completedStopCount = Stops.Count;

        var record = new CargoRouteCompletionRecord(
            TotalScu: _activePlan.TotalScu,
            PayoutAuec: _activePlan.TotalPayoutAuec,
            StopsCompleted: completedStopCount,
            TotalDistanceGm: _activePlan.TotalDistanceGm,
            SystemId: _activePlan.SystemId);

        // The completion record is raised before any state is reset, so handlers see totals from
        // the finished plan.
        RouteCompleted?.Invoke(record);

        string? speechText = null;
        if (_autoSpeakArrival)
        {
            var payoutSuffix = record.PayoutAuec > 0 ? $" for {record.PayoutAuec:N0} aUEC" : "";
            var scuSuffix = record.TotalScu > 0 ? $"{record.TotalScu} SCU hauled across " : "";
            // For 120 SCU, 4 stops and a 250000 payout this reads "Cargo route complete. 120 SCU
            // hauled across 4 stops for 250,000 aUEC. Route cleared." in an English culture.
            speechText = $"Cargo route complete. {scuSuffix}{record.StopsCompleted} stops{payoutSuffix}. Route cleared.";
            _speakText?.Invoke(speechText);
        }

        // Captured before the sync fields are reset below; afterwards IsCrewSynced would read
        // false.
        var wasSynced = IsCrewSynced;
        // Sent before the reset so a follower's clear still carries the leader's owner id. The
        // leader receives it as its own route and clears too, and the finish speech rides along.
        BroadcastClearRoute(speechText);

        _activePlan = null;
        _syncedOwnerId = Guid.Empty;
        _syncedOwnerName = "";
        _selectedStopIndex = 0;
        _lastArrivedStopIndex = -1;
        Stops.Clear();
        // A follower does not own the saved file, so only an owner clears it.
        if (!wasSynced)
            CargoRouteService.SaveRoute(null);
        RaiseCrewSyncProperties();
        RaiseAllHudProperties();
        SetStatus(autoCompleted
            ? $"ROUTE AUTO-FINISHED // LOGGED {record.TotalScu} SCU ({record.StopsCompleted} STOPS)"
            : $"ROUTE FINISHED // LOGGED {record.TotalScu} SCU ({record.StopsCompleted} STOPS)", UiBrushes.GreenBright);

        RouteChanged?.Invoke();
    }

    public void SelectStop(int index)
    {
        if (Stops.Count == 0) return;
        // Out-of-range indexes are clamped rather than rejected, for example 9 with four stops
        // selects 3.
        var clamped = Math.Clamp(index, 0, Stops.Count - 1);
        var changed = clamped != _selectedStopIndex;
        _selectedStopIndex = clamped;
        if (_activePlan is not null) _activePlan.CurrentStopIndex = clamped;

        for (var i = 0; i < Stops.Count; i++)
            Stops[i].IsSelected = i == clamped;

        // The HUD refreshes even when the index did not change. Broadcasting and RouteChanged
        // happen only on a real change, so re-selecting a stop sends no traffic.
        RaiseAllHudProperties();
        if (changed)
        {
            if (ShouldBroadcastRoute) BroadcastCurrentRoute();
            RouteChanged?.Invoke();
        }
    }

    /// <summary>Removes a dropped stop and recalculates the remaining route.</summary>
    public void RemoveStop(int index)
    {
        // The index refers to _activePlan.Stops, which ApplyPlan mirrors one-to-one into Stops, so
        // both lists share positions.
        if (_activePlan is null || index < 0 || index >= _activePlan.Stops.Count) return;
        _activePlan.Stops.RemoveAt(index);
        // Removing the last stop clears the route; for a follower, ClearRoute turns that into
        // leaving the haul.
        if (_activePlan.Stops.Count == 0) { ClearRoute(); return; }

        // Metrics are recalculated from the current location because removing a stop changes the
        // legs around it.
        CargoRouteService.RecalculatePlanMetrics(_activePlan, _getLocation());
        // ApplyPlan rebuilds Stops from the trimmed plan. Followers broadcast but do not save,
        // since the saved file belongs to route owners.
        ApplyPlan(_activePlan, broadcast: ShouldBroadcastRoute, save: !IsCrewSynced);
        SetStatus($"REMOVED STOP — {_activePlan.Stops.Count} STOPS REMAINING", UiBrushes.Amber);
    }

    public void PrevStop()
    {
        if (CanPrevStop) SelectStop(_selectedStopIndex - 1);
    }

    public void NextStop()
    {
        if (CanNextStop) SelectStop(_selectedStopIndex + 1);
    }

    public void ToggleSelectedStopDone()
    {
        if (SelectedStop is not null) ToggleStopDone(_selectedStopIndex);
    }

    public void ToggleStopDone(int index)
    {
        // Out-of-range indexes are ignored. The toggle works both ways, and reopening a stop does
        // not move the selection.
        if (index < 0 || index >= Stops.Count) return;
        var stop = Stops[index];
        stop.IsCompleted = !stop.IsCompleted;

        string? voiceCallout = null;
        if (stop.IsCompleted)
        {
            // Marking the final undone stop done means the whole run is complete.
            if (Stops.All(s => s.IsCompleted))
            {
                // When the toggle closes the final open stop, FinishRoute takes over and the
                // per-stop save and broadcast below are skipped.
                FinishRoute(autoCompleted: true);
                return;
            }

            // The search starts after the toggled stop and wraps to the front. For example, with
            // stops 0 and 3 done, toggling 3 searches past the end, then finds 1.
            var next = FindNextUncompletedIndex(index + 1);
            if (next >= 0)
            {
                _selectedStopIndex = next;
                if (AutoSpeakArrival)
                {
                    voiceCallout = $"Stop complete. Next destination: {Stops[next].LocationName}.";
                    _speakText?.Invoke(voiceCallout);
                }
            }
        }

        if (_activePlan is not null)
        {
            _activePlan.CurrentStopIndex = _selectedStopIndex;
            // The change is timestamped and saved only by an owner; followers send it to the
            // leader through the broadcast below.
            _activePlan.UpdatedUtc = DateTime.UtcNow;
            if (!IsCrewSynced)
                CargoRouteService.SaveRoute(_activePlan);
        }

        for (var i = 0; i < Stops.Count; i++)
            Stops[i].IsSelected = i == _selectedStopIndex;

        // The "Stop complete" callout, if any, travels with the snapshot so synced crew hear it as
        // well.
        if (ShouldBroadcastRoute)
            BroadcastCurrentRoute(voiceCallout);
        RaiseAllHudProperties();
        RouteChanged?.Invoke();
    }

    public void SpeakSelectedStop()
    {
        if (SelectedStop is null) return;
        // Speaks the manifest locally and also sends it as a relay voice callout when crew are
        // linked.
        SpeakStopManifest(SelectedStop, isRouteStart: false, broadcastVoice: true);
    }

    // ── Auto-progression (position tracking) ────────────────────────────────

    private int _lastArrivedStopIndex = -1;
    /// <summary>
    /// MinValue means no arrival is being timed.
    /// </summary>
    private DateTime _arrivedAtStopUtc = DateTime.MinValue;
    private string _lastObservedNodeId = "";
    /// <summary>
    /// Last raw location text, used to skip ticks where the polled text has not changed.
    /// </summary>
    private string _lastObservedRawLocation = "";

    /// <summary>
    /// Feeds the polled HUD location each overlay refresh tick. Marks the stop the
    /// pilot is sitting at and, once they move off it, completes that stop and
    /// advances to the next one (voice callout included).
    /// </summary>
    public void ObserveLocation(string rawLocation, bool suppressSpeech = false)
    {
        // The crew roster is refreshed here at most every two seconds, and this happens before the
        // route check, so it runs even with no active route.
        if ((DateTime.UtcNow - _lastCrewRefreshUtc).TotalSeconds >= 2.0)
            RefreshAvailableCrew(false);

        if (!HasActiveRoute || _activePlan is null) return;

        var trimmed = (rawLocation ?? "").Trim();
        // Unchanged text returns early. The settle timer is therefore checked only when the
        // location text changes.
        if (string.Equals(trimmed, _lastObservedRawLocation, StringComparison.Ordinal))
            return;
        _lastObservedRawLocation = trimmed;

        var resolution = StarmapCatalog.Resolve(trimmed);
        var nodeId = resolution?.Node.Id ?? "";
        var isDeparted = resolution?.IsDeparted == true;
        // Text that resolves to neither a node nor a departure is ignored for matching, though it
        // has already been stored as the last raw location.
        if (string.IsNullOrWhiteSpace(nodeId) && !isDeparted) return;

        // A "departing X in QT → Y" hop reports Y as the location before the ship actually
        // lands (e.g. "Departing Tressler in QT → Everus Harbor" while still on Tressler). Treat
        // that as the pilot having left instead of having arrived, so we don't mark the
        // destination [AT STOP] and instantly hand over to the next stop mid-flight.
        var matchedStopIndex = -1;
        // The first incomplete stop matching the node id wins.
        if (!isDeparted && !string.IsNullOrWhiteSpace(nodeId))
        {
            for (var i = 0; i < Stops.Count; i++)
            {
                if (Stops[i].IsCompleted) continue;
                // Stops whose node id contains '@' can also match when their name, at least four
                // characters long, appears in the raw text.
                if (string.Equals(Stops[i].NodeId, nodeId, StringComparison.OrdinalIgnoreCase) ||
                    (Stops[i].NodeId.Contains('@') && Stops[i].LocationName.Length >= 4 &&
                     trimmed.Contains(Stops[i].LocationName, StringComparison.OrdinalIgnoreCase)))
                {
                    matchedStopIndex = i;
                    break;
                }
            }
        }

        // The pilot must have been at the stop for five seconds before leaving counts as
        // completing it. For example, arriving at t=0 and leaving at t=3 completes nothing.
        const double arrivalSettleSeconds = 5.0;
        var settledAtStop = _arrivedAtStopUtc != DateTime.MinValue &&
                            (DateTime.UtcNow - _arrivedAtStopUtc).TotalSeconds >= arrivalSettleSeconds;

        // Moved off a stop we had been sitting at → that stop is complete.
        if (_lastArrivedStopIndex >= 0 && _lastArrivedStopIndex < Stops.Count &&
            (isDeparted || (matchedStopIndex != _lastArrivedStopIndex &&
             !string.Equals(_lastObservedNodeId, nodeId, StringComparison.OrdinalIgnoreCase))) &&
            settledAtStop)
        {
            var prev = Stops[_lastArrivedStopIndex];
            // An already completed stop is skipped, so a hand-ticked stop is not processed twice.
            if (!prev.IsCompleted)
            {
                prev.IsCompleted = true;
                // Completing the last open stop here finishes the route, clearing arrival tracking
                // first.
                if (Stops.All(s => s.IsCompleted))
                {
                    _lastArrivedStopIndex = -1;
                    _arrivedAtStopUtc = DateTime.MinValue;
                    FinishRoute(autoCompleted: true);
                    return;
                }

                // Selection moves to the next open stop after the one just left, wrapping as
                // FindNextUncompletedIndex does.
                var next = FindNextUncompletedIndex(_lastArrivedStopIndex + 1);
                if (next >= 0) _selectedStopIndex = next;

                _activePlan.CurrentStopIndex = _selectedStopIndex;
                if (!IsCrewSynced)
                    CargoRouteService.SaveRoute(_activePlan);
                if (ShouldBroadcastRoute)
                    BroadcastCurrentRoute();
                RouteChanged?.Invoke();
            }
            _lastArrivedStopIndex = -1;
            _arrivedAtStopUtc = DateTime.MinValue;
        }
        else if (matchedStopIndex != _lastArrivedStopIndex)
        {
            _lastArrivedStopIndex = -1;
            _arrivedAtStopUtc = DateTime.MinValue;
        }

        // Only the matched stop is flagged as the current location; with no match, every flag is
        // cleared.
        for (var i = 0; i < Stops.Count; i++)
            Stops[i].IsCurrentLocation = i == matchedStopIndex;

        // A newly matched stop starts the settle timer, becomes the selection (SelectStop also
        // broadcasts a change), and may trigger the arrival callout.
        if (matchedStopIndex >= 0 && matchedStopIndex != _lastArrivedStopIndex)
        {
            _lastArrivedStopIndex = matchedStopIndex;
            _arrivedAtStopUtc = DateTime.UtcNow;
            SelectStop(matchedStopIndex);
            if (AutoSpeakArrival && !suppressSpeech)
                SpeakStopManifest(Stops[matchedStopIndex], isRouteStart: false, isArrival: true, broadcastVoice: true);
        }

        // Stored for the node-change test on the next tick.
        _lastObservedNodeId = nodeId;
        RaiseAllHudProperties();
    }

    /// <summary>Compact route summary injected into the AI context.</summary>
    public string BuildAiContext()
    {
        // An empty string means no route context is added.
        if (_activePlan is null || Stops.Count == 0) return "";
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"ACTIVE CARGO ROUTE ({RouteSummaryText}):");
        if (HasShipRecommendation)
            sb.AppendLine($"RECOMMENDED SHIP: {RecommendedShipHeadline} // {RecommendedShipReason}");
        foreach (var stop in Stops)
        {
            // Labels follow the HUD's precedence: done, then at the stop, then selected as next,
            // then pending.
            var state = stop.IsCompleted ? "[DONE]" : stop.IsCurrentLocation ? "[AT STOP]" : stop.IsSelected ? "[NEXT]" : "[PENDING]";
            var legs = new List<string>();
            if (stop.HasDeliveries) legs.Add("DELIVER: " + stop.DeliveryText);
            if (stop.HasPickups) legs.Add("PICK UP: " + stop.PickupText);
            sb.AppendLine($"- STOP {stop.StopNumber} {state} {stop.LocationName} ({stop.LegMetaText}) // {string.Join(" | ", legs)}");
        }
        return sb.ToString().Trim();
    }

    // ── Leader broadcast / synced crew route ────────────────────────────────
    private bool ShouldBroadcastRoute => _shareWithFleet || _syncedCrewIds.Count > 0 || IsCrewSynced;

    /// <summary>Route state for the relay, sent with the <c>Upsert</c> action.</summary>
    public RelayCargoRoute BuildRelaySnapshot(string? voiceCallout = null, bool limitForWire = true)
    {
        // At most RelayProtocol.MaxCargoRouteStops stops go on the wire. Only snapshots built for
        // the wire consume a revision number; a full local snapshot reuses the current one.
        var stops = (limitForWire ? Stops.Take(RelayProtocol.MaxCargoRouteStops) : Stops).Select(s => new RelayCargoStop(
            s.NodeId,
            s.LocationName,
            s.IsCompleted,
            s.PickupText,
            s.DeliveryText)).ToList();

        // The local client id travels as the actor id so receivers can skip their own echoes.
        var selfId = _getSelfClientId();
        // A follower sends under the leader's owner id and name, so the leader handles it as its
        // own route being updated by crew.
        var ownerId = IsCrewSynced ? _syncedOwnerId : selfId;
        var ownerName = IsCrewSynced ? _syncedOwnerName : _getCallsign();
        // Followers send no crew list; leaders send theirs, or null when they have none.
        IReadOnlyList<Guid>? crewIds = IsCrewSynced ? null
            : _syncedCrewIds.Count > 0 ? _syncedCrewIds.ToList() : null;
        var revision = limitForWire ? ++_routeRevision : _routeRevision;

        return new RelayCargoRoute(
            ownerId,
            ownerName,
            _activePlan?.SystemId ?? "STANTON",
            (byte)Math.Clamp(_selectedStopIndex, 0, Math.Max(0, stops.Count - 1)),
            stops,
            crewIds,
            voiceCallout,
            revision,
            selfId);
    }

    public void BroadcastCurrentRoute(string? voiceCallout = null)
    {
        // Nothing is sent without an active route or a reason to broadcast.
        if (!ShouldBroadcastRoute || !HasActiveRoute) return;
        var route = BuildRelaySnapshot(voiceCallout);
        _link.SendCargoRoute(RelayCargoRouteAction.Upsert, route);

        // Retry only the snapshot we actually sent, and only if no newer revision
        // superseded it meanwhile (otherwise the retry would resend stale state).
        var retrySnapshot = route with { VoiceCallout = null };
        // Read after BuildRelaySnapshot has incremented the revision, so it identifies this exact
        // send.
        var expectedRev = _routeRevision;
        // The retry runs about 250 ms later on the WPF dispatcher; if no application is running,
        // nothing is scheduled.
        _ = Task.Delay(250).ContinueWith(_ =>
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                if (_link.IsConnected && ShouldBroadcastRoute && HasActiveRoute && _routeRevision == expectedRev)
                    _link.SendCargoRoute(RelayCargoRouteAction.Upsert, retrySnapshot);
            }));
    }

    /// <summary>
    /// Sends a spoken line with no stops attached. It reuses the current revision without
    /// incrementing it, so stale-packet checks are not affected.
    /// </summary>
    private void BroadcastVoiceCallout(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // Voice goes out only while leading or following and while connected; plain fleet sharing
        // alone sends no voice.
        if (!(IsLeadingCrew || IsCrewSynced) || !_link.IsConnected) return;

        var selfId = _getSelfClientId();
        var ownerId = IsCrewSynced ? _syncedOwnerId : selfId;
        var ownerName = IsCrewSynced ? _syncedOwnerName : _getCallsign();
        IReadOnlyList<Guid>? crewIds = IsCrewSynced ? null
            : _syncedCrewIds.ToList();

        var route = new RelayCargoRoute(
            ownerId,
            ownerName,
            _activePlan?.SystemId ?? "STANTON",
            (byte)Math.Clamp(_selectedStopIndex, 0, Math.Max(0, Stops.Count - 1)),
            Array.Empty<RelayCargoStop>(),
            crewIds,
            text.Trim(),
            _routeRevision,
            selfId);
        _link.SendCargoRoute(RelayCargoRouteAction.VoiceCallout, route);
    }

    /// <summary>
    /// Sends a clear regardless of ShouldBroadcastRoute. It increments the revision so later
    /// upserts outrank it, and it carries a fixed system id and no stops.
    /// </summary>
    private void BroadcastClearRoute(string? voiceCallout = null)
    {
        var selfId = _getSelfClientId();
        var ownerId = IsCrewSynced ? _syncedOwnerId : selfId;
        var ownerName = IsCrewSynced ? _syncedOwnerName : _getCallsign();
        IReadOnlyList<Guid>? crewIds = IsCrewSynced ? null
            : _syncedCrewIds.Count > 0 ? _syncedCrewIds.ToList() : null;
        _link.SendCargoRoute(
            RelayCargoRouteAction.Clear,
            new RelayCargoRoute(
                ownerId,
                ownerName,
                "STANTON",
                0,
                Array.Empty<RelayCargoStop>(),
                crewIds,
                voiceCallout,
                ++_routeRevision,
                selfId));
    }

    /// <summary>
    /// Installs a plan as the active route: fills missing peak cargo and ship data, rebuilds Stops,
    /// restores the selection, and optionally saves and broadcasts.
    /// </summary>
    private void ApplyPlan(CargoRoutePlan plan, bool broadcast, bool save, string? voiceCallout = null)
    {
        // A plan without peak cargo uses its total as the peak.
        if (plan.PeakConcurrentScu <= 0)
            plan.PeakConcurrentScu = plan.TotalScu;

        // Plans arriving without recommendations, such as resumed or relay-built ones, get an
        // offline recommendation.
        if (plan.RecommendedShips == null || plan.RecommendedShips.Count == 0)
            plan.RecommendedShips = CargoShipAdvisorService.RecommendOffline(plan);

        _activePlan = plan;
        // Arrival tracking is reset so a settle from the previous plan cannot complete a stop in
        // this one.
        _lastArrivedStopIndex = -1;
        _arrivedAtStopUtc = DateTime.MinValue;
        Stops.Clear();
        for (var i = 0; i < plan.Stops.Count; i++)
        {
            // Each stop view model gets callbacks to SelectStop, ToggleStopDone and RemoveStop,
            // with its index as the argument.
            Stops.Add(new CargoRouteStopVm(
                plan.Stops[i],
                i,
                SelectStop,
                ToggleStopDone,
                RemoveStop));
        }

        // Selection resumes at the plan's saved index, clamped into range, then moves forward to
        // the first open stop. If all stops are done it falls back to 0.
        var next = FindNextUncompletedIndex(System.Math.Clamp(plan.CurrentStopIndex, 0, System.Math.Max(0, Stops.Count - 1)));
        _selectedStopIndex = next >= 0 ? next : 0;
        for (var i = 0; i < Stops.Count; i++)
            Stops[i].IsSelected = i == _selectedStopIndex;

        // Saving happens before broadcasting, so a failed send does not lose the local plan.
        if (save) CargoRouteService.SaveRoute(plan);
        if (broadcast) BroadcastCurrentRoute(voiceCallout);

        RaiseAllHudProperties();
        RouteChanged?.Invoke();
    }

    /// <summary>
    /// Searches forward from fromIndex, then wraps to the start. Returns -1 only when every stop is
    /// complete; a negative fromIndex searches from 0 without wrapping.
    /// </summary>
    private int FindNextUncompletedIndex(int fromIndex)
    {
        for (var i = Math.Max(0, fromIndex); i < Stops.Count; i++)
            if (!Stops[i].IsCompleted) return i;
        for (var i = 0; i < Math.Min(fromIndex, Stops.Count); i++)
            if (!Stops[i].IsCompleted) return i;
        return -1;
    }

    private static string BuildStopManifestSpeech(
        CargoRouteStop stop, int totalStops, bool isRouteStart, bool isArrival)
    {
        var sb = new System.Text.StringBuilder();
        // The opening differs by context, for example "Cargo route ready with 4 stops. First stop
        // is X." at start, "Arrived at X." on arrival, and "Stop 2, X." otherwise.
        if (isRouteStart)
            sb.Append($"Cargo route ready with {totalStops} stops. First stop is {stop.LocationName}. ");
        else if (isArrival)
            sb.Append($"Arrived at {stop.LocationName}. ");
        else
            sb.Append($"Stop {stop.StopNumber}, {stop.LocationName}. ");

        // Delivery and pickup sentences are added only when the stop has those items; trimming
        // removes the trailing space.
        if (stop.Deliveries.Count > 0)
            sb.Append($"Deliver {FormatForSpeech(stop.DeliverySummary)}. ");
        if (stop.Pickups.Count > 0)
            sb.Append($"Pick up {FormatForSpeech(stop.PickupSummary)}.");
        return sb.ToString().Trim();
    }

    private static string FormatForSpeech(string summary)
    {
        // Any "? SCU" in a summary is read aloud as "unknown amount" instead.
        return summary.Replace("? SCU", "unknown amount", StringComparison.OrdinalIgnoreCase);
    }

    private void SpeakStopManifest(CargoRouteStopVm stop, bool isRouteStart, bool isArrival = false, bool broadcastVoice = false)
    {
        var spoken = BuildStopManifestSpeech(stop.Model, Stops.Count, isRouteStart, isArrival);
        // An empty manifest is neither spoken nor broadcast.
        if (string.IsNullOrWhiteSpace(spoken)) return;
        _speakText?.Invoke(spoken);
        if (broadcastVoice)
            BroadcastVoiceCallout(spoken);
    }

    // ── Crew roster / Sync ──────────────────────────────────────────────────

    private DateTime _lastCrewRefreshUtc = DateTime.MinValue;

    /// <summary>
    /// Rebuilds the teammate list from the comms roster, keeping online relay members that share a
    /// voice net or a compatible shard, sorted by name.
    /// </summary>
    public void RefreshAvailableCrew(bool force = false)
    {
        // The timestamp is updated on every call, which also throttles the calls made from
        // ObserveLocation.
        _lastCrewRefreshUtc = DateTime.UtcNow;
        var shardTag = _comms.SelfPlayer.ShardHash;
        var members = new List<(Guid ClientId, string DisplayName, string NetName)>();
        var seenIds = new HashSet<Guid>();

        // Only include relay members already wired into the pilot's comms roster.
        foreach (VoipPlayerVm member in _comms.Players)
        {
            if (member.IsSelf || !member.IsOnline) continue;
            var relayId = member.RelayId ?? Guid.Empty;
            // Members without a relay id, and repeats of an id already seen, are skipped.
            if (relayId == Guid.Empty || !seenIds.Add(relayId)) continue;

            // The net shown is the first one containing the member, or "UNASSIGNED" if none does.
            var net = _comms.Nets.FirstOrDefault(n => n.Contains(member));
            var sameVoiceNet = _comms.Nets.Any(n => n.Contains(_comms.SelfPlayer) && n.Contains(member));
            // Only hide when both sides report a conflicting shard.
            if (sameVoiceNet || shardTag == 0 || member.ShardHash == 0 || member.ShardHash == shardTag)
                members.Add((relayId, member.DisplayName, net?.Name.ToUpperInvariant() ?? "UNASSIGNED"));
        }

        var orderedMembers = members.OrderBy(m => m.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();

        // Sorting by name makes the element-wise comparison stable, so the collection is rebuilt
        // only on a forced call or a real change in id, name or net.
        var unchanged = !force && orderedMembers.Count == AvailableCrew.Count;
        if (unchanged)
        {
            for (var i = 0; i < orderedMembers.Count; i++)
            {
                if (AvailableCrew[i].ClientId != orderedMembers[i].ClientId ||
                    !string.Equals(AvailableCrew[i].DisplayName, orderedMembers[i].DisplayName, StringComparison.Ordinal) ||
                    !string.Equals(AvailableCrew[i].NetName, orderedMembers[i].NetName, StringComparison.Ordinal))
                {
                    unchanged = false;
                    break;
                }
            }
        }

        if (!unchanged)
        {
            AvailableCrew.Clear();
            foreach (var m in orderedMembers)
            {
                // Sync ticks are restored from _syncedCrewIds, so a rebuild keeps each teammate's
                // checkbox state.
                AvailableCrew.Add(new CargoCrewMemberVm(
                    m.ClientId,
                    m.DisplayName,
                    m.NetName,
                    _syncedCrewIds.Contains(m.ClientId),
                    OnCrewMemberToggled));
            }
        }
        RaiseCrewSyncProperties();
    }

    private void OnCrewMemberToggled(Guid clientId, bool isSynced)
    {
        // Crew can only be edited while not following a leader, matching CanEditCrewList.
        if (IsCrewSynced) return;

        if (isSynced)
        {
            _syncedCrewIds.Add(clientId);
            // Immediately broadcast the current route to the new crew member.
            if (HasActiveRoute)
            {
                // A newly added teammate gets the route immediately, with a greeting callout
                // naming the next stop when one is selected.
                var speech = SelectedStop is not null
                    ? $"Cargo route synced from {_getCallsign()}. Next stop: {SelectedStop.LocationName}."
                    : null;
                BroadcastCurrentRoute(speech);
            }
        }
        else
        {
            // Removing a teammate rebroadcasts without them in the crew list; on their side this
            // triggers the removed-from-crew branch.
            _syncedCrewIds.Remove(clientId);
            // Push the updated crew list.
            if (HasActiveRoute) BroadcastCurrentRoute();
        }
        RaiseCrewSyncProperties();
    }

    private void OnRelayCargoRouteReceived(RelayCargoRouteAction action, RelayCargoRoute route)
    {
        var selfId = _getSelfClientId();
        // Packets without a known local id or owner id are ignored.
        if (selfId == Guid.Empty || route.OwnerId == Guid.Empty) return;
        // Ignore our own rebroadcasts from the server.
        if (route.ActorId != Guid.Empty && route.ActorId == selfId) return;

        // Three relations: the route is ours (sent by a follower), we are listed as crew, or it
        // comes from the leader we currently follow.
        var isOwnRoute = route.OwnerId == selfId;
        var isRecipient = !isOwnRoute && route.CrewMemberIds?.Contains(selfId) == true;
        var isActiveSyncedOwner = !isOwnRoute && _syncedOwnerId == route.OwnerId;

        // Routes with no relation to this pilot are dropped.
        if (!isOwnRoute && !isRecipient && !isActiveSyncedOwner)
            return;

        if (action == RelayCargoRouteAction.VoiceCallout)
        {
            // Play the leader's callout unless we explicitly left their haul.
            if ((isActiveSyncedOwner || isOwnRoute || isRecipient) &&
                AutoSpeakArrival &&
                !string.IsNullOrWhiteSpace(route.VoiceCallout) &&
                !_leftLeaderIds.Contains(route.OwnerId))
            {
                App.Log($"CARGO SYNC VOICE RX: {route.VoiceCallout}");
                _speakText?.Invoke(route.VoiceCallout);
            }
            return;
        }

        // A clear, or an upsert with no stops, ends the route.
        if (action == RelayCargoRouteAction.Clear || route.Stops is null || route.Stops.Count == 0)
        {
            // A clear from a leader lifts the left-haul block, so that leader's next route can be
            // joined.
            _leftLeaderIds.Remove(route.OwnerId);

            // Only the followed route or our own route is dropped here; a listed recipient that is
            // not yet following just gets the block lifted.
            if (isActiveSyncedOwner || isOwnRoute)
            {
                if (AutoSpeakArrival && !string.IsNullOrWhiteSpace(route.VoiceCallout))
                    _speakText?.Invoke(route.VoiceCallout);

                _activePlan = null;
                _syncedOwnerId = Guid.Empty;
                _syncedOwnerName = "";
                _selectedStopIndex = 0;
                _lastArrivedStopIndex = -1;
                Stops.Clear();
                // Only an owner clears its saved file, matching the other save rules.
                if (isOwnRoute)
                    CargoRouteService.SaveRoute(null);

                RaiseCrewSyncProperties();
                RaiseAllHudProperties();
                var msg = isOwnRoute ? "ROUTE COMPLETED BY CREW" : $"{route.OwnerName.ToUpperInvariant()} ENDED THE SYNCED ROUTE";
                SetStatus(msg, UiBrushes.GreenBright);
                RouteChanged?.Invoke();
            }
            return;
        }

        // Only upserts carry route state.
        if (action != RelayCargoRouteAction.Upsert) return;

        // If the leader removed us from crew → let go in the UI.
        if (isActiveSyncedOwner && !isRecipient)
        {
            // The leader we follow sent an upsert that no longer lists us, so the mirrored route
            // is dropped locally without sending anything.
            _activePlan = null;
            _syncedOwnerId = Guid.Empty;
            _syncedOwnerName = "";
            _selectedStopIndex = 0;
            _lastArrivedStopIndex = -1;
            Stops.Clear();
            RaiseCrewSyncProperties();
            RaiseAllHudProperties();
            SetStatus($"REMOVED FROM {route.OwnerName.ToUpperInvariant()}'S CREW SYNC", UiBrushes.Muted);
            RouteChanged?.Invoke();
            return;
        }

        // We explicitly left this leader's haul — ignore their packets until they clear
        // the route or the relay link drops.
        if (isRecipient && _leftLeaderIds.Contains(route.OwnerId))
            return;

        // Drop packets from an older local sequence (ignore stale retries).
        if (route.Revision > 0 && route.Revision < _routeRevision && (isOwnRoute || isActiveSyncedOwner))
            return;

        // Adopt the highest revision seen, or a new leader's revision on joining, so our next
        // outgoing snapshot numbers above it and isn't dropped as stale by the other side.
        if (route.Revision > _routeRevision || (isRecipient && !isActiveSyncedOwner))
            _routeRevision = route.Revision;

        // All filters passed: the packet updates the mirrored route, or our own route when a
        // follower changed it.
        ApplySyncedRelayRoute(route, isOwnRoute);
    }

    private void ApplySyncedRelayRoute(RelayCargoRoute route, bool isOwnRoute)
    {
        // The owner is recorded only for others' routes; for our own route, ownership stays local.
        if (!isOwnRoute)
        {
            _syncedOwnerId = route.OwnerId;
            _syncedOwnerName = string.IsNullOrWhiteSpace(route.OwnerName) ? "LEADER" : route.OwnerName.Trim();
        }

        // If our local list matches order and content, only update progress state.
        if (_activePlan is not null &&
            (Stops.Count == route.Stops.Count || (isOwnRoute && route.Stops.Count == RelayProtocol.MaxCargoRouteStops && Stops.Count > route.Stops.Count)) &&
            Enumerable.Range(0, route.Stops.Count).All(i => string.Equals(Stops[i].NodeId, route.Stops[i].NodeId, StringComparison.OrdinalIgnoreCase)))
        {
            // When node ids match in order, only completion and selection are copied. For our own
            // route the sent list may be cut at MaxCargoRouteStops, so a longer local list still
            // matches on that prefix.
            for (var i = 0; i < route.Stops.Count; i++)
                Stops[i].IsCompleted = route.Stops[i].IsCompleted;
            // The incoming byte index is clamped into the local list.
            _selectedStopIndex = Math.Clamp((int)route.CurrentStopIndex, 0, Math.Max(0, Stops.Count - 1));
            _activePlan.CurrentStopIndex = _selectedStopIndex;
            for (var i = 0; i < Stops.Count; i++)
                Stops[i].IsSelected = i == _selectedStopIndex;

            // An owner saves the progress its crew reported.
            if (isOwnRoute)
                CargoRouteService.SaveRoute(_activePlan);
        }
        else
        {
            // Install the full newly synced route from the owner.
            var plan = new CargoRoutePlan
            {
                OwnerCallsign = route.OwnerName,
                SystemId = string.IsNullOrWhiteSpace(route.SystemId) ? "STANTON" : route.SystemId,
                CurrentStopIndex = route.CurrentStopIndex,
                UpdatedUtc = DateTime.UtcNow
            };
            // A new or reordered route is rebuilt from wire stops, resolving each node by id and
            // then by name, and keeping the wire values when neither resolves.
            for (var i = 0; i < route.Stops.Count; i++)
            {
                var rs = route.Stops[i];
                var node = StarmapCatalog.GetNodeById(rs.NodeId) ?? StarmapCatalog.Resolve(rs.LocationName)?.Node;
                var stopModel = new CargoRouteStop
                {
                    StopNumber = i + 1,
                    NodeId = node?.Id ?? rs.NodeId,
                    LocationName = string.IsNullOrWhiteSpace(rs.LocationName) ? node?.Name ?? rs.NodeId : rs.LocationName,
                    SystemId = node?.SystemId ?? plan.SystemId,
                    IsCompleted = rs.IsCompleted
                };

                // Only summary text travels on the wire, so each side becomes a single item
                // holding that text with Scu 0.
                if (!string.IsNullOrWhiteSpace(rs.PickupSummary))
                    stopModel.Pickups.Add(new CargoStopItem { Commodity = rs.PickupSummary, Scu = 0 });

                if (!string.IsNullOrWhiteSpace(rs.DeliverySummary))
                    stopModel.Deliveries.Add(new CargoStopItem { Commodity = rs.DeliverySummary, Scu = 0 });

                plan.Stops.Add(stopModel);
            }
            // Metrics are recomputed locally from the current position, because the wire carries
            // no distances or timings.
            CargoRouteService.RecalculatePlanMetrics(plan, _getLocation());
            // Broadcast is off so applying a received route does not echo it back; only our own
            // route is saved.
            ApplyPlan(plan, broadcast: false, save: isOwnRoute);
        }

        // Any callout in the upsert is spoken after the route is installed, so it matches what the
        // HUD shows.
        if (AutoSpeakArrival && !string.IsNullOrWhiteSpace(route.VoiceCallout))
        {
            App.Log($"CARGO SYNC ROUTE VOICE RX: {route.VoiceCallout}");
            _speakText?.Invoke(route.VoiceCallout);
        }

        // Stop numbers in the status are one-based, for example index 1 of 4 shows "STOP 2/4".
        SetStatus(isOwnRoute
            ? $"CREW UPDATED ROUTE · STOP {_selectedStopIndex + 1}/{Stops.Count}"
            : $"SYNCED HAUL WITH {_syncedOwnerName.ToUpperInvariant()} · STOP {_selectedStopIndex + 1}/{Stops.Count}",
            UiBrushes.Cyan);
        RaiseCrewSyncProperties();
        RaiseAllHudProperties();
        RouteChanged?.Invoke();
    }

    private void OnCommsRosterChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Not forced, so a roster event rebuilds AvailableCrew only when the filtered list
        // actually differs.
        RefreshAvailableCrew();
    }

    private void RaiseCrewSyncProperties()
    {
        Raise(nameof(SyncedOwnerId));
        Raise(nameof(IsCrewSynced));
        Raise(nameof(IsLeadingCrew));
        Raise(nameof(HasAvailableCrew));
        Raise(nameof(CanEditCrewList));
        Raise(nameof(ShowCrewSyncBanner));
        Raise(nameof(CrewSyncBannerText));
        Raise(nameof(CrewSyncEmptyText));
        Raise(nameof(HudCrewButtonText));
        // LeaveSyncedHaulCommand is refreshed here instead of in RefreshCommands, because only
        // sync changes affect it.
        LeaveSyncedHaulCommand.RaiseCanExecuteChanged();
    }

    private void OnLinkPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only connection changes matter here.
        if (e.PropertyName != nameof(RelayLinkViewModel.IsConnected)) return;

        // Re-roster from comms and rebroadcast so teammates pick the route up again
        // after a reconnect.
        RefreshAvailableCrew(force: true);
        // After reconnecting, the route is pushed again if broadcasting applies. On disconnect,
        // the left-leader list is cleared, so every leader can be joined again.
        if (_link.IsConnected && ShouldBroadcastRoute && HasActiveRoute)
            BroadcastCurrentRoute();
        else if (!_link.IsConnected)
            _leftLeaderIds.Clear();
    }

    // ── UI plumbing ─────────────────────────────────────────────────────────

    private void SetStatus(string text, Brush brush)
    {
        // Setting both and then raising HudLegInfoText keeps the leg line current when it echoes
        // StatusText.
        StatusText = text;
        StatusBrush = brush;
        Raise(nameof(HudLegInfoText));
    }

    /// <summary>
    /// Raises every route and HUD property and then the command states; call it after any change to
    /// _activePlan, Stops or the selection.
    /// </summary>
    private void RaiseAllHudProperties()
    {
        Raise(nameof(HasActiveRoute));
        Raise(nameof(HudVisibleInOverlay));
        Raise(nameof(RouteSummaryText));
        Raise(nameof(HasTotalPayout));
        Raise(nameof(TotalPayoutText));
        Raise(nameof(TotalPayoutBannerText));
        Raise(nameof(HasShipRecommendation));
        Raise(nameof(RecommendedShipHeadline));
        Raise(nameof(RecommendedShipReason));
        Raise(nameof(RecommendedShipTooltip));
        Raise(nameof(HasCurrentShipFit));
        Raise(nameof(CurrentShipFitText));
        Raise(nameof(CurrentShipFitBrush));
        Raise(nameof(SelectedStop));
        Raise(nameof(CanPrevStop));
        Raise(nameof(CanNextStop));
        Raise(nameof(HudStopCounterText));
        Raise(nameof(HudStopStateText));
        Raise(nameof(HudStopStateBrush));
        Raise(nameof(HudDestinationText));
        Raise(nameof(HudLegInfoText));
        Raise(nameof(HudHasPickup));
        Raise(nameof(HudPickupText));
        Raise(nameof(HudHasDelivery));
        Raise(nameof(HudDeliveryText));
        Raise(nameof(HudDoneButtonText));
        RefreshCommands();
    }

    private void RefreshCommands()
    {
        // RefreshCrewCommand and ToggleHudCrewPickerCommand have no predicate, so they are not
        // listed here.
        CaptureMissionCommand.RaiseCanExecuteChanged();
        OptimizeRouteCommand.RaiseCanExecuteChanged();
        ClearCapturesCommand.RaiseCanExecuteChanged();
        ClearRouteCommand.RaiseCanExecuteChanged();
        FinishRouteCommand.RaiseCanExecuteChanged();
        PrevStopCommand.RaiseCanExecuteChanged();
        NextStopCommand.RaiseCanExecuteChanged();
        ToggleSelectedStopDoneCommand.RaiseCanExecuteChanged();
        SpeakSelectedStopCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Previews the cargo route overlay with a mock tour starting at Seraphim Station.
    /// </summary>
    public void SetDemoMode(bool enabled)
    {
        // With enabled true, fills Stops with a fixed four-stop list. The mock stops are not
        // attached to any plan and are not saved or broadcast.
        if (enabled)
        {
            // An existing route from a real run blocks demo mode; an active demo can be refilled.
            if (HasActiveRoute && !_isDemoRouteActive) return; // Don't overwrite an active mission run
            _isDemoRouteActive = true;

            Stops.Clear();
            var mockStops = new CargoRouteStop[]
            {
                new() { StopNumber = 1, NodeId = "seraphim", LocationName = "SERAPHIM STATION", SystemId = "STANTON", LegDistanceGm = 0, LegQtSeconds = 0, IsCompleted = true, Pickups = new() { new() { Commodity = "TUNGSTEN", Scu = 48 }, new() { Commodity = "TITANIUM", Scu = 24 } } },
                new() { StopNumber = 2, NodeId = "everus", LocationName = "EVERUS HARBOR", SystemId = "STANTON", LegDistanceGm = 31.9, LegQtSeconds = 132, IsCompleted = false, Pickups = new() { new() { Commodity = "MED SUPPLIES", Scu = 32 } }, Deliveries = new() { new() { Commodity = "TUNGSTEN", Scu = 48 } } },
                new() { StopNumber = 3, NodeId = "baijini", LocationName = "BAIJINI POINT", SystemId = "STANTON", LegDistanceGm = 22.9, LegQtSeconds = 98, IsCompleted = false, Pickups = new() { new() { Commodity = "PRESSURIZED ICE", Scu = 16 } }, Deliveries = new() { new() { Commodity = "TITANIUM", Scu = 24 } } },
                new() { StopNumber = 4, NodeId = "tressler", LocationName = "PORT TRESSLER", SystemId = "STANTON", LegDistanceGm = 59.5, LegQtSeconds = 238, IsCompleted = false, Deliveries = new() { new() { Commodity = "MED SUPPLIES", Scu = 32 }, new() { Commodity = "PRESSURIZED ICE", Scu = 16 } } }
            };

            // The mock stops get the same callbacks as real ones; since no plan is set, their
            // remove action exits at the plan check.
            for (var i = 0; i < mockStops.Length; i++)
                Stops.Add(new CargoRouteStopVm(mockStops[i], i, SelectStop, ToggleStopDone, RemoveStop));

            _selectedStopIndex = 1; // Simulate pilot sitting at Seraphim and pointing at Everus Harbor (Stop 2)
            for (var i = 0; i < Stops.Count; i++)
                Stops[i].IsSelected = i == _selectedStopIndex;

            SetStatus("DEMO HAUL // 4 STOPS (STANTON)", UiBrushes.Cyan);
            RaiseAllHudProperties();
            RouteChanged?.Invoke();
        }
        else
        {
            // Disabling does nothing unless the demo is showing. It then empties the stops and
            // sets the selection to -1, so SelectedStop becomes null.
            if (_isDemoRouteActive)
            {
                _isDemoRouteActive = false;
                Stops.Clear();
                _selectedStopIndex = -1;
                SetStatus("READY // PRESS CAPTURE ON A CONTRACT", UiBrushes.Muted);
                RaiseAllHudProperties();
                RouteChanged?.Invoke();
            }
        }
    }

    /// <summary>
    /// Detaches the four event handlers added in the constructor and cancels any running
    /// optimization.
    /// </summary>
    public void Dispose()
    {
        _link.PropertyChanged -= OnLinkPropertyChanged;
        _link.CargoRouteReceived -= OnRelayCargoRouteReceived;
        _comms.Players.CollectionChanged -= OnCommsRosterChanged;
        _comms.Nets.CollectionChanged -= OnCommsRosterChanged;
        _optimizeCts?.Cancel();
        _optimizeCts?.Dispose();
    }
}
