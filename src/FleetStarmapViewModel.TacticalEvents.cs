/*
 * Turns relay tactical events into battle-log entries, map pings, contact records and toasts, and
 * keeps pins and shared cargo routes in step with relay state. OnRelayTacticalEventReceived is the
 * entry point: it drops duplicates and filters cross-shard events, hands contact and hostile-sync
 * kinds to their own handlers, and formats every other kind for AddBattleLogEntry, AddContactPing
 * and the game-log toast. The battle log is held twice: the full history in _allBattleLog and the
 * visible BattleLog, which hides "AI KILL" entries while _showAiKills is off. OnRelayDisconnected
 * wipes all relay-sourced state. The static helpers at the end parse kill and death detail
 * strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using dorvonix.Models;
using dorvonix.Relay;
using dorvonix.Relay.Protocol;

namespace dorvonix;

public sealed partial class FleetStarmapViewModel : VoipObservable
{
    private void OnRelayTacticalEventReceived(RelayTacticalEvent ev)
    {
        // Demo mode ignores relay traffic entirely, and an event with no node id has nowhere to be
        // placed, so both are dropped before any bookkeeping.
        if (_isDemoMode || string.IsNullOrWhiteSpace(ev.NodeId)) return;

        // HashSet.Add returns false for an id already seen, so a repeated event is discarded; an
        // empty id skips the check and is never treated as a duplicate.
        if (ev.EventId != Guid.Empty && !_seenTacticalEventIds.Add(ev.EventId))
        {
            return;
        }
        // The seen-id set is bounded by clearing it outright once it holds more than 256 ids,
        // after which earlier ids would be accepted again.
        if (_seenTacticalEventIds.Count > 256) _seenTacticalEventIds.Clear();

        // Reporter names are normalised to trimmed upper case, with "FLEET" for a blank reporter,
        // and this form is used for net matching, the log and the toast alike.
        var cleanReporter = string.IsNullOrWhiteSpace(ev.Reporter) ? "FLEET" : ev.Reporter.Trim().ToUpperInvariant();
        var isSelf = IsReporterInSelfNet(cleanReporter);

        var currentShardHash = _comms.SelfPlayer.ShardHash;
        // A shard hash of 0 on either side means unknown, so the event counts as cross-shard only
        // when both hashes are set and differ.
        var isCrossShardPulse = currentShardHash != 0 && ev.ShardHash != 0 && ev.ShardHash != currentShardHash;

        // With same-shard-only on, a cross-shard event still passes if it marks or clears a
        // hostile, or if it is a global or alert kind reported by someone in one of our own nets;
        // everything else from another shard is dropped here.
        if (isCrossShardPulse && _sameShardOnly)
        {
            var isSharedOverride = ev.Kind == (byte)RelayTacticalEventKind.HostileMarked || ev.Kind == (byte)RelayTacticalEventKind.HostileCleared;
            var isGlobalOrAlert = ev.Kind == (byte)RelayTacticalEventKind.HostileQt || ev.Kind == (byte)RelayTacticalEventKind.Combat || ev.Kind == (byte)RelayTacticalEventKind.Casualty || ev.Kind == (byte)RelayTacticalEventKind.Kill || ev.Kind == (byte)RelayTacticalEventKind.Alert || ev.Kind == (byte)RelayTacticalEventKind.PvpKill || ev.Kind == (byte)RelayTacticalEventKind.ShipKill;
            if (!isSharedOverride && !(isGlobalOrAlert && isSelf))
            {
                return;
            }
        }

        // The node may be null when the id is not in the catalog; the code below then falls back
        // to "DEEP SPACE" and skips the map ping.
        var node = StarmapCatalog.GetNodeById(ev.NodeId);

        // Contact sightings are only acted on when they come from our own shard, but they return
        // here in either case so they never reach the battle log.
        if (ev.Kind == (byte)RelayTacticalEventKind.ContactSpotted)
        {
            if (!isCrossShardPulse)
            {
                HandleRemoteContactSpotted(ev, node);
            }
            return;
        }

        // The range test relies on the kinds from HostileMarked to HostileSpotted being contiguous
        // in the enum; HostileAutoMarked sits outside that range and is added explicitly.
        if (ev.Kind >= (byte)RelayTacticalEventKind.HostileMarked && ev.Kind <= (byte)RelayTacticalEventKind.HostileSpotted || ev.Kind == (byte)RelayTacticalEventKind.HostileAutoMarked)
        {
            HandleRemoteHostileSyncEvent(ev, node);
            return;
        }

        string eventTitle;
        Brush eventBrush;
        // Each remaining kind maps to a title and accent brush; an unlisted kind falls through to
        // the same amber "ALERT" as the Alert case.
        switch (ev.Kind)
        {
            case (byte)RelayTacticalEventKind.HostileQt: eventTitle = "CONTACT QT"; eventBrush = UiBrushes.Amber; break;
            case (byte)RelayTacticalEventKind.Combat: eventTitle = "COMBAT"; eventBrush = UiBrushes.Red; break;
            case (byte)RelayTacticalEventKind.Casualty: eventTitle = "MEDEVAC"; eventBrush = MedevacBrush; break;
            case (byte)RelayTacticalEventKind.Kill: eventTitle = "AI KILL"; eventBrush = UiBrushes.Amber; break;
            case (byte)RelayTacticalEventKind.PvpKill: eventTitle = "PVP KILL"; eventBrush = UiBrushes.Red; break;
            case (byte)RelayTacticalEventKind.ShipKill: eventTitle = "SHIP KILL"; eventBrush = UiBrushes.Amber; break;
            case (byte)RelayTacticalEventKind.Alert: eventTitle = "ALERT"; eventBrush = UiBrushes.Amber; break;
            default: eventTitle = "ALERT"; eventBrush = UiBrushes.Amber; break;
        }

        // The title doubles as the battle-log kind tag, which is why RebuildBattleLogView and
        // AddBattleLogEntry filter on the literal "AI KILL".
        var kindTag = eventTitle;
        // The map label keeps at most 12 characters of the reporter, e.g. "ABCDEFGHIJKLMNOP"
        // becomes "ABCDEFGHIJKL"; the full name still goes to the log and toast.
        var cleanReporterFormatted = cleanReporter.Length > 12 ? cleanReporter[..12] : cleanReporter;
        var signalLabel = isCrossShardPulse ? $"{kindTag} · {cleanReporterFormatted} [DIFF]" : $"{kindTag} · {cleanReporterFormatted}";
        var cleanSummaryFormatted = isCrossShardPulse ? $"[DIFF SHARD] {ev.Summary}" : ev.Summary;

        // Suppressed AI kills are still written to the full history, so switching AI kills back on
        // can reveal them, but they get no ping, no contact records and no toast.
        var isAiKillSuppressed = !_showAiKills && ev.Kind == (byte)RelayTacticalEventKind.Kill;

        AddBattleLogEntry(kindTag, node, cleanSummaryFormatted, cleanReporter, eventBrush);

        if (node is not null)
        {
            if (!isAiKillSuppressed)
            {
                AddContactPing(node, signalLabel, eventBrush, DateTimeOffset.UtcNow);
            }

            // Contacts are read out of the summary only for same-shard hostile QT, combat, alert
            // and PvP kill events; the raw summary is used here, without the "[DIFF SHARD]"
            // prefix.
            var recordContacts = !isAiKillSuppressed && !isCrossShardPulse &&
                (ev.Kind == (byte)RelayTacticalEventKind.HostileQt || ev.Kind == (byte)RelayTacticalEventKind.Combat || ev.Kind == (byte)RelayTacticalEventKind.Alert || ev.Kind == (byte)RelayTacticalEventKind.PvpKill);
            if (recordContacts)
            {
                TryRecordContactsFromSummary(ev.Summary, node, kindTag, cleanReporter, eventBrush, DateTimeOffset.UtcNow, false);
            }
        }

        if (!isAiKillSuppressed)
        {
            // The reporter is looked up among known players by display name or name so the toast
            // can flag a reporter whose location reads "DEPARTED ...".
            var remoteReporterPlayer = _comms.Players.FirstOrDefault(p =>
                string.Equals(p.DisplayName, cleanReporter, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(p.Name, cleanReporter, StringComparison.OrdinalIgnoreCase));
            var departed = remoteReporterPlayer?.Location?.StartsWith("DEPARTED ", StringComparison.OrdinalIgnoreCase) == true;
            // Combat, casualty and PvP kill events are passed to the toast as urgent; the other
            // kinds are not.
            var isUrgentEvent = ev.Kind == (byte)RelayTacticalEventKind.Combat || ev.Kind == (byte)RelayTacticalEventKind.Casualty || ev.Kind == (byte)RelayTacticalEventKind.PvpKill;

            _gameLog.PushRemoteTacticalToast(
                eventTitle,
                node?.Name ?? "DEEP SPACE",
                node?.SystemId ?? "",
                cleanSummaryFormatted,
                cleanReporter,
                eventBrush,
                isUrgentEvent,
                departed);
        }

        // The map is told to redraw even when only the log changed or the AI kill was suppressed.
        MapDataChanged?.Invoke();
    }

    /// <summary>
    /// The entry is removed from both lists, but HasBattleLog is raised only when the visible list
    /// actually changed.
    /// </summary>
    public void DismissBattleLogItem(StarmapBattleLogVm entry)
    {
        _allBattleLog.Remove(entry);
        if (BattleLog.Remove(entry))
        {
            Raise(nameof(HasBattleLog));
        }
    }

    /// <summary>
    /// Skips the property notification when both lists are already empty.
    /// </summary>
    public void ClearBattleLog()
    {
        if (_allBattleLog.Count == 0 && BattleLog.Count == 0)
        {
            return;
        }

        _allBattleLog.Clear();
        BattleLog.Clear();
        Raise(nameof(HasBattleLog));
    }

    /// <summary>
    /// Rebuilds the visible log from the full history in its existing newest-first order, applying
    /// the current AI-kill filter; because _allBattleLog is capped at 20, the result never exceeds
    /// 20 entries.
    /// </summary>
    private void RebuildBattleLogView()
    {
        BattleLog.Clear();
        foreach (var entry in _allBattleLog)
        {
            if (_showAiKills || !string.Equals(entry.KindTag, "AI KILL", StringComparison.OrdinalIgnoreCase))
            {
                BattleLog.Add(entry);
            }
        }

        Raise(nameof(HasBattleLog));
    }

    /// <summary>
    /// True only when the reporter matches, case-insensitively, the display name, name or ScHandle
    /// of a member of some net that also contains the local player; a blank reporter is false.
    /// </summary>
    private bool IsReporterInSelfNet(string reporter)
    {
        if (string.IsNullOrWhiteSpace(reporter))
        {
            return false;
        }

        var selfPlayer = _comms.SelfPlayer;
        foreach (var net in _comms.Nets)
        {
            if (net.Contains(selfPlayer))
            {
                foreach (var member in net.Members)
                {
                    if (string.Equals(member.DisplayName, reporter, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(member.Name, reporter, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(member.ScHandle, reporter, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Adds one entry to the front of the full history and, unless it is a hidden AI kill, to the
    /// front of the visible log, dropping identical entries seen within a short window.
    /// </summary>
    private void AddBattleLogEntry(
        string kindTag,
        StarmapNode? node,
        string summary,
        string reporter,
        Brush brush)
    {
        // A null node is logged as "unknown-space" under the currently selected system, with the
        // location name standing in for an empty summary.
        var nodeId = node?.Id ?? "unknown-space";
        var systemId = node?.SystemId ?? _selectedSystemId;
        var locationName = node?.Name ?? "DEEP SPACE";
        var cleanSummary = string.IsNullOrWhiteSpace(summary) ? locationName : summary.Trim();

        // Deduplicate identical events occurring within rapid-fire game windows
        var now = DateTimeOffset.UtcNow;
        // The key is kind plus trimmed summary, so the same text under a different kind is logged.
        // For example, a combat entry logged at 0 s is dropped if repeated at 15 s but accepted at
        // 21 s, which also restarts the 20 second window.
        var deduplicationKey = kindTag + "|" + cleanSummary;
        if (_recentBattleLogDedup.TryGetValue(deduplicationKey, out var lastSeenUtc) && 
            now - lastSeenUtc < TimeSpan.FromSeconds(20))
        {
            return;
        }
        
        // Trim dedup tracking dictionary to prevent memory leaks
        if (_recentBattleLogDedup.Count > 64)
        {
            // Pruning runs only once the map holds more than 64 keys and removes keys older than
            // 25 seconds; if every key is recent, the map keeps growing until some age out.
            var oldKeys = _recentBattleLogDedup
                .Where(kv => now - kv.Value > TimeSpan.FromSeconds(25))
                .Select(kv => kv.Key)
                .ToList();
            foreach (var key in oldKeys)
            {
                _recentBattleLogDedup.Remove(key);
            }
        }
        // The timestamp is refreshed only for accepted entries, since rejected ones return above.
        _recentBattleLogDedup[deduplicationKey] = now;

        // The displayed time uses local wall-clock time, while deduplication uses UTC.
        var entry = new StarmapBattleLogVm(
            TimeText: DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            KindTag: kindTag,
            NodeId: nodeId,
            SystemId: systemId,
            NodeName: locationName,
            Summary: cleanSummary,
            Reporter: reporter,
            AccentBrush: brush);

        // 1. Add to full history list
        _allBattleLog.Insert(0, entry);
        // The full history keeps the 20 newest entries; the oldest sit at the end and are removed
        // first.
        while (_allBattleLog.Count > 20)
        {
            _allBattleLog.RemoveAt(_allBattleLog.Count - 1);
        }

        // 2. Insert into filtered UI list only if allowed
        if (_showAiKills || !string.Equals(kindTag, "AI KILL", StringComparison.OrdinalIgnoreCase))
        {
            // The visible list is capped at 20 independently, so it may hold fewer entries than
            // the history when AI kills are hidden.
            BattleLog.Insert(0, entry);
            while (BattleLog.Count > 20)
            {
                BattleLog.RemoveAt(BattleLog.Count - 1);
            }
            Raise(nameof(HasBattleLog));
        }
    }

    /// <summary>
    /// Drops every relay-sourced pin, route, ping, dedup set, contact and threat, clears all
    /// selections, then re-raises dependent properties and rebuilds the pin and route views so the
    /// map reflects the empty state; demo mode keeps its synthetic data.
    /// </summary>
    private void OnRelayDisconnected()
    {
        if (_isDemoMode)
        {
            return;
        }

        // We're no longer on that shard — drop everything that was sourced from it.
        _pins.Clear();
        _remoteCargoRoutes.Clear();
        _pings.Clear();
        _seenTacticalEventIds.Clear();
        _lastAlertStateByPlayerId.Clear();
        _lastCombatStateByPlayerId.Clear();
        _allBattleLog.Clear();
        BattleLog.Clear();
        _lastLocalHostileSpottedUtc.Clear();
        _lastLocalContactBroadcastUtc.Clear();
        _lastHostileVoiceUtc.Clear();
        // The true argument is passed straight through; its meaning lives in
        // ClearExternalContacts.
        ClearExternalContacts(true);
        ActiveThreats.Clear();
        ActiveSystemUnits.Clear();
        ActiveSystemUserRows.Clear();
        ActiveSystemShipGroups.Clear();
        ActiveSystemOnFootUsers.Clear();
        UnlocatedUnits.Clear();

        // Both the backing ids and the bound selection properties are reset so no view keeps
        // pointing at a unit, ship or hub that no longer exists.
        _selectedUnitId = null;
        _selectedShipKey = null;
        _selectedHubNodeId = null;
        SelectedUnit = null;
        SelectedShip = null;
        SelectedHub = null;
        PlanetaryDrawer = null;

        Raise(nameof(HasBattleLog));
        Raise(nameof(HasActiveThreats));
        Raise(nameof(ThreatHeadlineText));
        RebuildPinsAndHub();
        RebuildCargoRoutes();

        if (_isActive)
        {
            ForceRefresh();
        }

        Raise(nameof(IsAdminInteractive));
        Raise(nameof(IsReadOnlyMapView));
        Raise(nameof(CanManagePins));

        if (_isActive)
        {
            ForceRefresh();
        }
    }

    /// <summary>
    /// Applies one pin action to the local list and then refreshes pins, cargo routes and the map,
    /// even when the action changed nothing.
    /// </summary>
    private void ApplyPinLocally(RelayStarmapPinAction action, RelayStarmapPin pin)
    {
        switch (action)
        {
            case RelayStarmapPinAction.Upsert:
                // An upsert without a node id is ignored because the pin could not be placed.
                if (string.IsNullOrWhiteSpace(pin.NodeId)) return;
                // Replace any existing pin with the same id.
                _pins.RemoveAll(p => p.PinId == pin.PinId);
                while (_pins.Count >= 24) _pins.RemoveAt(0);
                _pins.Add(pin);
                break;
            case RelayStarmapPinAction.Delete:
                // A delete matches by pin id when one is given and otherwise removes every pin on
                // the named node, ignoring case; with neither, nothing is removed.
                if (pin.PinId != Guid.Empty) _pins.RemoveAll(p => p.PinId == pin.PinId);
                else if (!string.IsNullOrWhiteSpace(pin.NodeId))
                    _pins.RemoveAll(p => string.Equals(p.NodeId, pin.NodeId, StringComparison.OrdinalIgnoreCase));
                break;
            case RelayStarmapPinAction.ClearAll:
                _pins.Clear();
                break;
        }
        RebuildPinsAndHub();
        RebuildCargoRoutes();
        MapDataChanged?.Invoke();
    }

    /// <summary>
    /// The parameterless overload always notifies the map.
    /// </summary>
    private void RebuildCargoRoutes()
    {
        RebuildCargoRoutes(notifyMap: true);
    }

    // notifyMap=false lets batch callers defer the map redraw until the
    // entire batch is committed.
    private void RebuildCargoRoutes(bool notifyMap)
    {
        // Rebuilds both route lists from scratch: the local route first, then remote routes of
        // online players sorted by owner name, then demo routes in demo mode. Any route that
        // resolves to no stops is skipped, and ActiveSystemCargoRoutes gets only routes with a
        // stop in the selected system.
        AllCargoRoutes.Clear();
        ActiveSystemCargoRoutes.Clear();
        var activeSys = SelectedSystemId;
        var selfId = _comms.ClientId;
        // A blank local player name falls back to "YOU" as the owner label for our own route.
        var selfName = string.IsNullOrWhiteSpace(_comms.SelfPlayer.Name) ? "YOU" : _comms.SelfPlayer.Name;

        // 1. My own active route
        if (_cargoRoute is { HasActiveRoute: true })
        {
            // Our route is built from the same relay snapshot format used for remote routes, so
            // both go through one conversion.
            var mySharedVm = ToSharedCargoRouteVm(
                _cargoRoute.BuildRelaySnapshot(),
                isSelf: true,
                accent: UiBrushes.GreenBright,
                fallbackOwner: selfName);

            if (mySharedVm.Stops.Count > 0)
            {
                AllCargoRoutes.Add(mySharedVm);
                if (mySharedVm.Stops.Any(s => s.SystemId.Equals(activeSys, StringComparison.OrdinalIgnoreCase)))
                {
                    ActiveSystemCargoRoutes.Add(mySharedVm);
                }
            }
        }

        // 2. Active remote routes (so Relay clients see each other's lines on the map)
        var paletteIndex = 0;
        // Owner id the server currently holds our own synced route under.
        var mySyncedOwnerId = _cargoRoute?.SyncedOwnerId ?? Guid.Empty;
        // Sorting by owner name keeps palette colours stable across rebuilds regardless of
        // dictionary order.
        foreach (var kv in _remoteCargoRoutes.OrderBy(k => k.Value.OwnerName, StringComparer.OrdinalIgnoreCase))
        {
            // Never stack a second line for our own route.
            var isMyRoute = kv.Key == selfId
                || (mySyncedOwnerId != Guid.Empty && kv.Key == mySyncedOwnerId);
            // The server may file our own route under our client id or under the owner id it
            // synced it as; either match is skipped so the local copy is not drawn twice.
            if (isMyRoute) continue;

            // Only show routes from players currently online in the shard
            // (by current or last relay id).
            var ownerOnline = _comms.Players.Any(p =>
                p.IsOnline &&
                ((p.RelayId  is Guid r  && r  == kv.Key) ||
                 (p.LastRelayId is Guid lr && lr == kv.Key)));
            // Ownership is checked against both current and last relay id, so an owner whose id
            // changed on reconnect still counts.
            if (!ownerOnline)
                continue;

            // Crew members still see a cross-shard owner's route even with same-shard-only on.
            var isCrewMember = kv.Value.CrewMemberIds != null && kv.Value.CrewMemberIds.Contains(selfId);
            if (_sameShardOnly && !isCrewMember && IsPlayerCrossShard(kv.Key, kv.Value.OwnerName))
                continue;
            // Colours cycle through the palette, e.g. with a 4-colour palette the fifth route
            // reuses the first colour; the index advances before the stop check, so a route with
            // no resolvable stops still uses up a colour.
            var accent = SharedCargoPalette[paletteIndex % SharedCargoPalette.Length];
            paletteIndex++;

            var vm = ToSharedCargoRouteVm(kv.Value, isSelf: false, accent: accent, fallbackOwner: kv.Value.OwnerName);
            if (vm.Stops.Count == 0) continue;

            AllCargoRoutes.Add(vm);
            if (vm.Stops.Any(s => s.SystemId.Equals(activeSys, StringComparison.OrdinalIgnoreCase)))
            {
                ActiveSystemCargoRoutes.Add(vm);
            }
        }

        // 3. Demo mode synthetics
        if (_isDemoMode)
        {
            // Demo routes are added on top of whatever real routes were built above.
            var demos = BuildDemoCargoRoutes();
            foreach (var (demo, isSelf, accent) in demos)
            {
                var demoSharedVm = ToSharedCargoRouteVm(
                    demo,
                    isSelf,
                    accent,
                    fallbackOwner: demo.OwnerName);

                if (demoSharedVm.Stops.Count == 0)
                {
                    continue;
                }

                AllCargoRoutes.Add(demoSharedVm);
                if (demoSharedVm.Stops.Any(s => s.SystemId.Equals(activeSys, StringComparison.OrdinalIgnoreCase)))
                {
                    ActiveSystemCargoRoutes.Add(demoSharedVm);
                }
            }
        }

        // Count and visibility properties are raised on every rebuild, while the map redraw waits
        // on notifyMap.
        Raise(nameof(HasAnyCargoRoutes));
        Raise(nameof(CargoRoutesCountText));

        if (notifyMap)
            MapDataChanged?.Invoke();
    }

    /// <summary>
    /// Builds two fixed demo routes: one marked as our own with the bright green accent, one as
    /// another crew's with the first palette colour.
    /// </summary>
    private static List<(RelayCargoRoute Route, bool IsSelf, Brush Accent)> BuildDemoCargoRoutes()
    {
        var selfDemo = new RelayCargoRoute(
            Guid.Parse("11111111-1111-1111-1111-111111111101"),
            "DORNETIA-ALPHA",
            "STANTON",
            1,
            [
                new RelayCargoStop("seraphim", "SERAPHIM STATION", true, "48 SCU TUNGSTEN, 24 SCU TITANIUM", ""),
                new RelayCargoStop("everus", "EVERUS HARBOR", false, "32 SCU MED SUPPLIES", "48 SCU TUNGSTEN"),
                new RelayCargoStop("baijini", "BAIJINI POINT", false, "16 SCU PRESSURIZED ICE", "24 SCU TITANIUM"),
                new RelayCargoStop("tressler", "PORT TRESSLER", false, "", "32 SCU MED SUPPLIES, 16 SCU ICE")
            ],
            null,
            null,
            0,
            Guid.Empty);
        var crewDemo = new RelayCargoRoute(
            Guid.Parse("11111111-1111-1111-1111-111111111105"),
            "DORNETIA-SCOUT",
            "PYRO",
            0,
            [
                new RelayCargoStop("checkmate", "CHECKMATE STATION", false, "36 SCU STIMS, 18 SCU SCRAP", ""),
                new RelayCargoStop("bloom", "BLOOM", false, "12 SCU AGRICIUM", "18 SCU SCRAP"),
                new RelayCargoStop("ruin", "RUIN STATION", false, "", "36 SCU STIMS, 12 SCU AGRICIUM")
            ],
            null,
            null,
            0,
            Guid.Empty);

        return
        [
            (selfDemo, true, UiBrushes.GreenBright),
            (crewDemo, false, SharedCargoPalette[0])
        ];
    }

    /// <summary>
    /// Converts a relay route into a view model, resolving each stop to a catalog node by id and
    /// falling back to its location name; stops that resolve to neither are left out.
    /// </summary>
    private static StarmapSharedCargoRouteVm ToSharedCargoRouteVm(RelayCargoRoute route, bool isSelf, Brush accent, string fallbackOwner)
    {
        var owner = string.IsNullOrWhiteSpace(route.OwnerName)
            ? fallbackOwner
            : route.OwnerName.Trim();

        var stops = new List<StarmapCargoStopVm>();
        if (route.Stops is not null)
        {
            for (var i = 0; i < route.Stops.Count; i++)
            {
                var stop = route.Stops[i];
                var node = StarmapCatalog.GetNodeById(stop.NodeId)
                          ?? StarmapCatalog.Resolve(stop.LocationName)?.Node;
                if (node is null) continue;
                // A surface point of interest is drawn at its parent body's coordinates and system
                // when the parent exists, while NodeId still names the point itself.
                var anchor = node.Kind == StarmapBodyKind.SurfacePoi && !string.IsNullOrEmpty(node.ParentId)
                    ? (StarmapCatalog.GetNodeById(node.ParentId) ?? node)
                    : node;
                // StopNumber keeps the stop's position in the original route, so if the second
                // stop cannot be resolved the remaining stops are numbered 1 and 3.
                stops.Add(new StarmapCargoStopVm(
                    StopNumber: i + 1,
                    NodeId: node.Id,
                    AnchorNodeId: anchor.Id,
                    LocationName: string.IsNullOrWhiteSpace(stop.LocationName) ? node.Name : stop.LocationName,
                    SystemId: anchor.SystemId,
                    X: anchor.X,
                    Y: anchor.Y,
                    IsCompleted: stop.IsCompleted,
                    IsCurrent: !stop.IsCompleted && i == route.CurrentStopIndex,
                    PickupSummary: stop.PickupSummary ?? "",
                    DeliverySummary: stop.DeliverySummary ?? "",
                    OwnerName: owner,
                    AccentBrush: accent));
            }
        }

        // A blank route system defaults to "STANTON".
        return new StarmapSharedCargoRouteVm(
            route.OwnerId,
            owner,
            string.IsNullOrWhiteSpace(route.SystemId) ? "STANTON" : route.SystemId,
            route.CurrentStopIndex,
            isSelf,
            accent,
            stops);
    }

    /// <summary>
    /// Changes the selected system only when it differs, selects the stop's anchor hub, and returns
    /// the anchor coordinates stored on the stop.
    /// </summary>
    public (double X, double Y)? FocusCargoStop(StarmapCargoStopVm stop)
    {
        if (!string.Equals(SelectedSystemId, stop.SystemId, StringComparison.OrdinalIgnoreCase))
        {
            SelectedSystemId = stop.SystemId;
        }

        SelectHub(stop.AnchorNodeId);
        return (stop.X, stop.Y);
    }

    /// <summary>
    /// Case-insensitive substring match against fixed markers, so any name containing one of them
    /// anywhere counts; a blank name returns false.
    /// </summary>
    public static bool IsLikelyAiOrNpcName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;

        return name.Contains("PU_AI", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("PU AI", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("AI CRIM", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("AI_CRIM", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("PU_HUMAN", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("PU HUMAN", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("NPC_", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("NPC ", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("NineTails", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("Nine Tails", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("XenoThreat", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("Xeno Threat", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("Headhunters", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("Dusters", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("Security", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("Advocacy", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("UEE_Navy", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("UEE Navy", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("Kopion", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("Marok", StringComparison.OrdinalIgnoreCase) ||
               name.Contains("Turret", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A blank detail counts as uncertain and returns true; otherwise any of the listed words
    /// anywhere in the text, ignoring case, marks the cause as non-combat.
    /// </summary>
    public static bool IsNonCombatOrUncertainCause(string detail)
    {
        if (string.IsNullOrWhiteSpace(detail)) return true;

        return detail.Contains("COLLISION", StringComparison.OrdinalIgnoreCase) ||
               detail.Contains("CRASH", StringComparison.OrdinalIgnoreCase) ||
               detail.Contains("SUICIDE", StringComparison.OrdinalIgnoreCase) ||
               detail.Contains("SELF DESTRUCT", StringComparison.OrdinalIgnoreCase) ||
               detail.Contains("SELF-DESTRUCT", StringComparison.OrdinalIgnoreCase) ||
               detail.Contains("IMPACT", StringComparison.OrdinalIgnoreCase) ||
               detail.Contains("ENVIRONMENT", StringComparison.OrdinalIgnoreCase) ||
               detail.Contains("FALL", StringComparison.OrdinalIgnoreCase) ||
               detail.Contains("UNKNOWN", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the killer from a detail that starts with "BY ", ending at the first "(" or "//",
    /// whichever comes first. For example "by Raider (LASER) // AEGS GLADIUS" gives "RAIDER"; a
    /// killer of "UNKNOWN" or a detail without the prefix gives "".
    /// </summary>
    private static string ExtractKillerLabel(string detail)
    {
        if (string.IsNullOrWhiteSpace(detail)) return "";

        var trimmed = detail.Trim();
        if (!trimmed.StartsWith("BY ", StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }

        var rest = trimmed[3..].Trim();
        var cut = rest.IndexOf('(');
        var slashIx = rest.IndexOf("//", StringComparison.Ordinal);
        if (slashIx >= 0 && (cut < 0 || slashIx < cut))
        {
            cut = slashIx;
        }

        var killer = (cut >= 0 ? rest[..cut] : rest).Trim();
        return killer.Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase) ? "" : killer.ToUpperInvariant();
    }

    /// <summary>
    /// The value is trimmed and upper-cased before an ordinal prefix match against each entry of
    /// KnownShipPrefixes.
    /// </summary>
    private static bool IsLikelyShipName(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;

        var upper = value.Trim().ToUpperInvariant();
        foreach (var prefix in KnownShipPrefixes)
        {
            if (upper.StartsWith(prefix, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Takes the text after the last "//" as the victim's ship; nothing after the marker, or
    /// "UNKNOWN", gives "".
    /// </summary>
    private static string ExtractVictimShipFromDetail(string detail)
    {
        if (string.IsNullOrWhiteSpace(detail)) return "";

        var slashIx = detail.LastIndexOf("//", StringComparison.Ordinal);
        if (slashIx < 0 || slashIx + 2 >= detail.Length)
        {
            return "";
        }

        var ship = detail[(slashIx + 2)..].Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(ship) || ship == "UNKNOWN")
        {
            return "";
        }

        // Drop a trailing numeric entity id (e.g. "AEGS GLADIUS 123456").
        var parts = ship.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2 && parts[^1].Length >= 5 && parts[^1].All(char.IsDigit))
        {
            ship = string.Join(' ', parts[..^1]);
        }

        // The trailing spaces in these prefixes require a word after the manufacturer code, so
        // "RSI" alone matches nothing.
        string[] manufacturerPrefixes =
        [
            "AEGS ", "ANVL ", "ARGO ", "BANU ", "CNOU ", "CRUS ", "DRAK ", "ESPR ", "GAMA ", "GRIN ",
            "KRIG ", "MISC ", "MRAI ", "ORIG ", "RSI ", "TMBL ", "VNCL ", "XIAN ", "AOPOA ", "GLSN "
        ];
        foreach (var prefix in manufacturerPrefixes)
        {
            if (ship.StartsWith(prefix, StringComparison.Ordinal))
            {
                // Names longer than 24 characters are cut to 24 and trimmed; a name with no known
                // manufacturer prefix is reported as "ON FOOT" rather than "".
                return ship.Length <= 24 ? ship : ship[..24].Trim();
            }
        }

        return "ON FOOT";
    }

    /// <summary>
    /// Rewrites "VICTIM KILLED BY KILLER" as "KILLER verb VICTIM", e.g. "ALPHA KILLED BY BRAVO"
    /// with verb "DESTROYED" becomes "BRAVO DESTROYED ALPHA". The marker must come after at least
    /// one character, so a summary that starts with it falls through to the detail-based killer.
    /// </summary>
    private static string FormatWhoKilledWho(string cleanSummary, string killerFromDetail, string verb)
    {
        const string killedMarker = " KILLED BY ";
        var kIx = cleanSummary.IndexOf(killedMarker, StringComparison.OrdinalIgnoreCase);
        if (kIx > 0)
        {
            var victim = cleanSummary[..kIx].Trim();
            var killer = cleanSummary[(kIx + killedMarker.Length)..].Trim();
            if (!string.IsNullOrEmpty(killer) && !killer.Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase))
            {
                return $"{killer} {verb} {victim}";
            }

            // With the marker present but an empty or "UNKNOWN" killer, the summary is returned
            // unchanged and the detail killer is not used.
            return cleanSummary;
        }

        // Without the marker, a killer taken from the detail is placed in front of the whole
        // summary.
        if (!string.IsNullOrEmpty(killerFromDetail))
        {
            return $"{killerFromDetail} {verb} {cleanSummary}";
        }

        return cleanSummary;
    }

    /// <summary>
    /// Returns the upper-cased text inside the first pair of parentheses, e.g. "BY X (ballistic)"
    /// gives "BALLISTIC"; empty parentheses, a missing ")" or no "(" give "".
    /// </summary>
    private static string ExtractCauseLabel(string detail)
    {
        if (string.IsNullOrWhiteSpace(detail)) return "";

        var open = detail.IndexOf('(');
        var close = open >= 0 ? detail.IndexOf(')', open + 1) : -1;
        if (open >= 0 && close > open + 1)
        {
            return detail[(open + 1)..close].Trim().ToUpperInvariant();
        }

        return "";
    }
}
