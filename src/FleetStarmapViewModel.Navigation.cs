/*
 * Implements the starmap's navigation and pin handling: search suggestions and search-to-focus,
 * cycling through pins, alerts, low-QT units and threats, and focusing clicked pins or battle-log
 * entries. Each focus method first switches the selected system if it differs (ignoring case),
 * then selects a unit or hub, and returns system-relative coordinates for the view to centre on,
 * or null when nothing matches. Pin edits are applied to the local list first, then sent over the
 * relay link unless offline or in demo mode. Demo mode seeds sample pins, battle-log lines and
 * contacts, and leaving it wipes that state. Refreshes are throttled to one per 900 ms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorvonix.Models;
using dorvonix.Relay.Protocol;

namespace dorvonix;

public sealed partial class FleetStarmapViewModel : VoipObservable
{
    /// <summary>Search-as-you-type: list of matching units and nodes.</summary>
    public System.Collections.Generic.IReadOnlyList<StarmapSearchSuggestionVm> GetSearchSuggestions(string query)
    {
        // A null query is treated as empty. A whitespace-only query trims to nothing and yields an
        // empty list without scanning anything.
        query = (query ?? "").Trim();
        if (query.Length == 0)
            return System.Array.Empty<StarmapSearchSuggestionVm>();

        // Capacity 10 matches the overall cap enforced by the node loop below.
        var results = new System.Collections.Generic.List<StarmapSearchSuggestionVm>(10);

        foreach (var u in _allLocatedIndex)
        {
            // Units match on callsign or ship name, case-insensitively, in the enumeration order
            // of _allLocatedIndex.
            if (u.Callsign.Contains(query, System.StringComparison.OrdinalIgnoreCase) || u.ShipName.Contains(query, System.StringComparison.OrdinalIgnoreCase))
            {
                // A blank ship name gives the subtitle "system · node name"; otherwise it is "ship
                // · system". Units in alert or combat get a red accent, all others cyan.
                results.Add(new StarmapSearchSuggestionVm(
                    Kind: "UNIT",
                    Title: u.Callsign,
                    Subtitle: string.IsNullOrWhiteSpace(u.ShipName) ? u.SystemId + " · " + u.Node.Name : u.ShipName + " · " + u.SystemId,
                    SystemId: u.SystemId,
                    TargetId: u.UnitId,
                    IsUnit: true,
                    AccentBrush: (u.HasAlert || u.IsInCombat) ? UiBrushes.Red : UiBrushes.Cyan));
                // At most 4 units are listed, which leaves at least 6 of the 10 slots for nodes.
                if (results.Count >= 4) break;
            }
        }

        // Tracks node ids already listed so that the catalog-resolved node is not added a second
        // time by the substring scan.
        var listedNodeIds = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var resolved = StarmapCatalog.Resolve(query);
        // The resolved node is added before the count check, so it is always included when found
        // (the list holds at most 5 entries at this point).
        if (resolved is not null && listedNodeIds.Add(resolved.Node.Id))
            results.Add(CreateNodeSuggestion(resolved.Node));

        foreach (var sys in StarmapCatalog.Systems)
        {
            foreach (var node in sys.Nodes)
            {
                // The inner break stops the current system's nodes, and the matching check after
                // the inner loop stops the outer loop, so the total never exceeds 10.
                if (results.Count >= 10) break;
                if (listedNodeIds.Contains(node.Id)) continue;
                // Nodes match on name or on a non-null subtitle, case-insensitively.
                if (node.Name.Contains(query, System.StringComparison.OrdinalIgnoreCase) ||
                    (node.Subtitle is not null && node.Subtitle.Contains(query, System.StringComparison.OrdinalIgnoreCase)))
                {
                    listedNodeIds.Add(node.Id);
                    results.Add(CreateNodeSuggestion(node));
                }
            }
            if (results.Count >= 10) break;
        }

        return results;
    }

    /// <summary>Click on a search suggestion: selects its system and node or unit, and returns system-relative coordinates.</summary>
    public (double X, double Y)? FocusSearchSuggestion(StarmapSearchSuggestionVm item)
    {
        // Clears any earlier "NO MATCH" left by SearchAndFocus.
        SearchStatusText = "";
        if (!string.Equals(_selectedSystemId, item.SystemId, System.StringComparison.OrdinalIgnoreCase))
            SelectedSystemId = item.SystemId;

        if (item.IsUnit)
        {
            SelectUnit(item.TargetId);
            // The unit's drawn position is preferred. If it is not among the active system's
            // units, the position of the node it is located at is used instead, and null is
            // returned if the unit is gone from the index too.
            var unit = ActiveSystemUnits.FirstOrDefault(u => u.UnitId == item.TargetId);
            if (unit != null) return (unit.X, unit.Y);
            var located = _allLocatedIndex.FirstOrDefault(u => u.UnitId == item.TargetId);
            return located == null ? null : (located.Node.X, located.Node.Y);
        }

        // Node suggestions store the node id in TargetId, so an id the catalog no longer knows
        // gives null and changes no hub selection.
        var node = StarmapCatalog.GetNodeById(item.TargetId);
        if (node == null) return null;
        SelectHub(node.Id);
        return (node.X, node.Y);
    }

    /// <summary>Click on a squad-map pin: returns its system-relative coordinates.</summary>
    public (double X, double Y)? FocusPin(StarmapPinVm pin)
    {
        if (!string.Equals(_selectedSystemId, pin.SystemId, System.StringComparison.OrdinalIgnoreCase))
            SelectedSystemId = pin.SystemId;

        // Returns the pin's own stored X/Y rather than looking the node up in the catalog.
        SelectHub(pin.NodeId);
        return (pin.X, pin.Y);
    }

    private static StarmapSearchSuggestionVm CreateNodeSuggestion(StarmapNode n)
    {
        // Maps body kind to a short badge; any kind not listed, including stars, falls through to
        // "STAR".
        var kind = n.Kind switch
        {
            StarmapBodyKind.JumpPoint => "GATE",
            StarmapBodyKind.Station => "STN",
            StarmapBodyKind.SurfacePoi => "POI",
            StarmapBodyKind.Planet => "PLANET",
            StarmapBodyKind.Moon => "MOON",
            _ => "STAR"
        };
        // Gates and surface POIs share amber, stations are cyan, and everything else is green.
        var accent = n.Kind switch
        {
            StarmapBodyKind.JumpPoint => UiBrushes.Amber,
            StarmapBodyKind.Station => UiBrushes.Cyan,
            StarmapBodyKind.SurfacePoi => UiBrushes.Amber,
            _ => UiBrushes.Green
        };
        // The subtitle is the system id alone, or "system · subtitle" when the node has one.
        var subtitle = string.IsNullOrWhiteSpace(n.Subtitle) ? n.SystemId : n.SystemId + " · " + n.Subtitle;
        return new StarmapSearchSuggestionVm(kind, n.Name, subtitle, n.SystemId, n.Id, false, accent);
    }

    public void ToggleWatchCam(string netId, Guid relayId)
    {
        // An empty relay id is ignored, so nothing is toggled.
        if (relayId == Guid.Empty) return;
        _link.Video.ToggleWatchByIds(netId, relayId, false);
    }

    public void SetPin(string nodeId, byte kind, string label)
    {
        // Does nothing without pin permission or with a blank node id.
        if (!CanManagePins || string.IsNullOrWhiteSpace(nodeId)) return;
        // Labels are stored uppercase and capped at 24 characters; for example, a 30-character
        // label keeps its first 24.
        var safeLabel = (label ?? "").Trim().ToUpperInvariant();
        if (safeLabel.Length > 24) safeLabel = safeLabel[..24];

        var activeTargetNets = GetActivePinTargetNetIds();

        var pin = new RelayStarmapPin(
            Guid.NewGuid(),
            (byte)(kind is >= 1 and <= 12 ? kind : 1),
            nodeId.Trim(),
            safeLabel,
            _comms.SelfDisplayName.ToUpperInvariant(),
            activeTargetNets);
        // The pin is applied locally first so the map updates even when offline or in demo mode.
        ApplyPinLocally(RelayStarmapPinAction.Upsert, pin);
        if (_link.IsConnected && !_isDemoMode)
        {
            _link.SendStarmapPin(RelayStarmapPinAction.Upsert, pin);
            // Sends the same upsert a second time 250 ms later on the UI dispatcher, but only if
            // still connected, not in demo mode, and the pin still exists locally, so a pin
            // deleted within that window is not re-sent.
            _ = System.Threading.Tasks.Task.Delay(250).ContinueWith(_ =>
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    if (_link.IsConnected && !_isDemoMode)
                        if (_pins.Any(p => p.PinId == pin.PinId))
                            _link.SendStarmapPin(RelayStarmapPinAction.Upsert, pin);
                }));
        }
    }

    /// <summary>Admin or officer: any pin. Platoon/squad leader: only their own (author is self when the pin has no target nets, otherwise every target net is one they lead). Demo/offline: any pin.</summary>
    private bool CanModifyPinLocally(RelayStarmapPin pin)
    {
        // Demo, offline, admin and officer all short-circuit to true before any ownership check.
        if (_isDemoMode || !_link.IsConnected || _link.IsAdmin || _link.IsOfficer) return true;
        if (string.IsNullOrWhiteSpace(pin.TargetNetIds))
            return string.Equals(pin.Author, _comms.SelfDisplayName, System.StringComparison.OrdinalIgnoreCase);
        // Ids are split on commas with empty entries dropped and whitespace trimmed, so a value
        // like " , " yields zero ids and falls back to the author rule.
        var ids = pin.TargetNetIds.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        if (ids.Length == 0)
            return string.Equals(pin.Author, _comms.SelfDisplayName, System.StringComparison.OrdinalIgnoreCase);
        // Collects the nets whose Boss is the very same object as SelfPlayer; the object casts
        // force a reference comparison.
        var bossNetIds = new System.Collections.Generic.HashSet<string>(
            _comms.Nets.Where(n => (object)n.Boss == (object)_comms.SelfPlayer).Select(n => n.Id),
            System.StringComparer.OrdinalIgnoreCase);
        // Every target net must be one the user leads; for example, targets "A,B" when the user
        // leads only A gives false.
        return ids.All(id => bossNetIds.Contains(id));
    }

    public void ClearPin(string nodeId)
    {
        if (!CanManagePins || string.IsNullOrWhiteSpace(nodeId)) return;
        var trimmed = nodeId.Trim();
        // Removes local pins on that node (case-insensitive) that the user may modify. Pins by
        // others that fail the check stay.
        _pins.RemoveAll(p => string.Equals(p.NodeId, trimmed, System.StringComparison.OrdinalIgnoreCase) && CanModifyPinLocally(p));
        RebuildPinsAndHub();
        MapDataChanged?.Invoke();
        if (_link.IsConnected && !_isDemoMode)
            _link.SendStarmapPin(RelayStarmapPinAction.Delete,
                new RelayStarmapPin(Guid.Empty, 0, trimmed, "", "", ""));
    }

    public void DeletePinById(Guid pinId)
    {
        if (!CanManagePins || pinId == Guid.Empty) return;
        var existing = _pins.FirstOrDefault(p => p.PinId == pinId);
        // An empty PinId here means no local copy was found; the permission check is then skipped
        // and the delete is still applied and sent.
        if (existing.PinId != Guid.Empty && !CanModifyPinLocally(existing)) return;
        var pin = new RelayStarmapPin(pinId, 0, "", "", "", "");
        ApplyPinLocally(RelayStarmapPinAction.Delete, pin);
        if (_link.IsConnected && !_isDemoMode)
        {
            _link.SendStarmapPin(RelayStarmapPinAction.Delete, pin);
            _ = System.Threading.Tasks.Task.Delay(250).ContinueWith(_ =>
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    // The delayed resend runs whether or not the pin is still present locally,
                    // unlike the upsert resend in SetPin.
                    if (_link.IsConnected && !_isDemoMode)
                        _link.SendStarmapPin(RelayStarmapPinAction.Delete, pin);
                }));
        }
    }

    /// <summary>Besides one's own pins, only an admin, an officer, or the lead of every target net of a pin may clear others.</summary>
    public void ClearAllPins()
    {
        if (!CanManagePins) return;
        // Only pins passing CanModifyPinLocally are removed locally, while the relay receives a
        // ClearAll with a default payload.
        _pins.RemoveAll(CanModifyPinLocally);
        RebuildPinsAndHub();
        MapDataChanged?.Invoke();
        if (_link.IsConnected && !_isDemoMode)
            _link.SendStarmapPin(RelayStarmapPinAction.ClearAll, default);
    }

    /// <summary>Next pin — cycles like alerts: returns the pin's coordinates, nothing when empty.</summary>
    public (double X, double Y)? CycleNextPin()
    {
        if (AllPins.Count == 0) return null;
        // Resets the cursor if the pin list shrank since the last call; for example, an index of 2
        // with only 2 pins left restarts at 0.
        if (_pinCycleIndex >= AllPins.Count) _pinCycleIndex = 0;
        var p = AllPins[_pinCycleIndex];
        // The cursor advances modulo the count, so with 3 pins the order is 0, 1, 2, 0, and so on.
        _pinCycleIndex = (_pinCycleIndex + 1) % AllPins.Count;
        if (!string.Equals(_selectedSystemId, p.SystemId, System.StringComparison.OrdinalIgnoreCase))
            SelectedSystemId = p.SystemId;
        SelectHub(p.NodeId);
        return (p.X, p.Y);
    }

    public (double X, double Y)? CycleNextAlert()
    {
        // The alert list is rebuilt on every call from _allLocatedIndex; units in combat count as
        // alerts even without an alert flag.
        var alerts = _allLocatedIndex.Where(u => u.HasAlert || u.IsInCombat).ToList();
        if (alerts.Count == 0) return null;

        if (_alertCycleIndex >= alerts.Count) _alertCycleIndex = 0;
        var target = alerts[_alertCycleIndex];
        _alertCycleIndex = (_alertCycleIndex + 1) % alerts.Count;

        if (!string.Equals(_selectedSystemId, target.SystemId, System.StringComparison.OrdinalIgnoreCase))
            SelectedSystemId = target.SystemId;
        SelectUnit(target.UnitId);
        var unit = ActiveSystemUnits.FirstOrDefault(u => u.UnitId == target.UnitId);
        // Uses the unit's drawn position after the system switch, falling back to its located
        // node's position.
        return unit != null ? (unit.X, unit.Y) : (target.Node.X, target.Node.Y);
    }

    public (double X, double Y)? CycleNextLowQt()
    {
        // Uses its own cursor, independent of the alert and pin cursors, over units flagged low on
        // QT fuel.
        var low = _allLocatedIndex.Where(u => u.IsLowQtFuel).ToList();
        if (low.Count == 0) return null;

        if (_lowQtCycleIndex >= low.Count) _lowQtCycleIndex = 0;
        var target = low[_lowQtCycleIndex];
        _lowQtCycleIndex = (_lowQtCycleIndex + 1) % low.Count;

        if (!string.Equals(_selectedSystemId, target.SystemId, System.StringComparison.OrdinalIgnoreCase))
            SelectedSystemId = target.SystemId;
        SelectUnit(target.UnitId);
        var unit = ActiveSystemUnits.FirstOrDefault(u => u.UnitId == target.UnitId);
        return unit != null ? (unit.X, unit.Y) : (target.Node.X, target.Node.Y);
    }

    public (double X, double Y)? CycleNextThreat()
    {
        // Threats come from ActiveThreats rather than _allLocatedIndex.
        if (ActiveThreats.Count == 0) return null;

        if (_threatCycleIndex >= ActiveThreats.Count) _threatCycleIndex = 0;
        var target = ActiveThreats[_threatCycleIndex];
        _threatCycleIndex = (_threatCycleIndex + 1) % ActiveThreats.Count;

        if (!string.Equals(_selectedSystemId, target.SystemId, System.StringComparison.OrdinalIgnoreCase))
            SelectedSystemId = target.SystemId;
        SelectUnit(target.UnitId);
        var unit = ActiveSystemUnits.FirstOrDefault(u => u.UnitId == target.UnitId);
        // The fallback is the threat entry's own X/Y rather than a node position.
        return unit != null ? (unit.X, unit.Y) : (target.X, target.Y);
    }

    /// <summary>Click on a battle-log entry: navigates to its node and returns that node's coordinates.</summary>
    public (double X, double Y)? FocusBattleLogItem(StarmapBattleLogVm entry)
    {
        if (!string.Equals(_selectedSystemId, entry.SystemId, System.StringComparison.OrdinalIgnoreCase))
            SelectedSystemId = entry.SystemId;

        // An unknown node id returns null after the system has already been switched.
        var node = StarmapCatalog.GetNodeById(entry.NodeId);
        if (node == null) return null;

        SelectHub(node.Id);

        // A surface POI selects itself as the hub but returns its parent body's coordinates when
        // that parent exists in the catalog; otherwise it returns its own.
        var drawnNode = node.Kind == StarmapBodyKind.SurfacePoi && !string.IsNullOrEmpty(node.ParentId)
            ? (StarmapCatalog.GetNodeById(node.ParentId) ?? node)
            : node;
        return (drawnNode.X, drawnNode.Y);
    }

    public (double X, double Y)? SearchAndFocus(string query)
    {
        // An empty query clears the status text and returns null without changing the selection.
        var q = (query ?? "").Trim();
        if (q.Length == 0)
        {
            SearchStatusText = "";
            return null;
        }

        // Units take priority (callsign or ship name).
        var unitMatch = _allLocatedIndex.FirstOrDefault(u =>
            u.Callsign.Contains(q, System.StringComparison.OrdinalIgnoreCase) ||
            u.ShipName.Contains(q, System.StringComparison.OrdinalIgnoreCase));
        // Takes only the first unit match in index order, unlike the suggestion list, which offers
        // up to 4.
        if (unitMatch != null)
        {
            SearchStatusText = "";
            if (!string.Equals(_selectedSystemId, unitMatch.SystemId, System.StringComparison.OrdinalIgnoreCase))
                SelectedSystemId = unitMatch.SystemId;
            SelectUnit(unitMatch.UnitId);
            var unit = ActiveSystemUnits.FirstOrDefault(u => u.UnitId == unitMatch.UnitId);
            return unit != null ? (unit.X, unit.Y) : (unitMatch.Node.X, unitMatch.Node.Y);
        }

        // Only the catalog resolver is tried for nodes; the name/subtitle substring scan used for
        // suggestions is not repeated here.
        var match = StarmapCatalog.Resolve(q);
        if (match is not null)
        {
            SearchStatusText = "";
            if (!string.Equals(_selectedSystemId, match.Node.SystemId, System.StringComparison.OrdinalIgnoreCase))
                SelectedSystemId = match.Node.SystemId;
            SelectHub(match.Node.Id);
            return (match.Node.X, match.Node.Y);
        }
        // The status text is set only when neither a unit nor a node resolves.
        SearchStatusText = "NO MATCH";
        return null;
    }

    public void SetDemoMode(bool isDemo)
    {
        // Calling with the current mode returns early, skipping the rebuilds and property
        // notifications.
        if (_isDemoMode == isDemo) return;
        _isDemoMode = isDemo;
        // Seeding happens only when no pins exist yet; with existing pins, no battle-log lines or
        // contacts are seeded either.
        if (_isDemoMode && _pins.Count == 0)
        {
            // Demo pins, battle log and contacts on the map.
            _pins.Add(new RelayStarmapPin(
                Guid.NewGuid(), 1, "seraphim", "FLEET FORM UP", "DORNETIA-ALPHA", ""));
            _pins.Add(new RelayStarmapPin(
                Guid.NewGuid(), 3, "daymar", "HOSTILE CORVETTE", "DORNETIA-SCOUT", ""));

            if (BattleLog.Count == 0)
            {
                BattleLog.Add(new StarmapBattleLogVm(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "CONTACT QT", "daymar", "STANTON", "DAYMAR", "2× ANVL F7A MK II DROPPED QT", "DORNETIA-MEDIC", UiBrushes.Amber));
                BattleLog.Add(new StarmapBattleLogVm(DateTime.Now.AddSeconds(-42).ToString("yyyy-MM-dd HH:mm:ss"), "MEDEVAC", "daymar", "STANTON", "DAYMAR", "DORNETIA-MEDIC SOFT DEATH / DOWNED", "AUTO-SAR", MedevacBrush));
                // HasBattleLog is raised by hand after adding to BattleLog.
                Raise(nameof(HasBattleLog));
            }

            if (ExternalContacts.Count == 0)
            {
                var now = DateTimeOffset.UtcNow;
                var yela = StarmapCatalog.GetNodeById("yela");
                var daymar = StarmapCatalog.GetNodeById("daymar");
                // Both catalog nodes are required before the two VEX_CORSAIR sightings are
                // recorded, and the contact is then looked up by name to flag it hostile.
                if (yela is not null && daymar is not null)
                {
                    RecordExternalContactCore("VEX_CORSAIR", yela, "QT EXIT", "ANVL F7A MK II", "DORNETIA-SCOUT", UiBrushes.Red, now.AddMinutes(-8));
                    RecordExternalContactCore("VEX_CORSAIR", daymar, "COMBAT", "ANVL F7A MK II", "DORNETIA-SCOUT", UiBrushes.Red, now.AddMinutes(-1));
                    if (_externalContactsByName.TryGetValue("VEX_CORSAIR", out var vex))
                    {
                        vex.IsHostile = true;
                        vex.MarkedHostileBy = "DORNETIA-ALPHA";
                        vex.NearbyFriendliesText = "NEAR: DORNETIA-SCOUT, DORNETIA-MEDIC";
                    }
                }
                var grimhex = StarmapCatalog.GetNodeById("grimhex");
                if (grimhex is not null)
                    RecordExternalContactCore("KRAKEN_ACTUAL", grimhex, "COMBAT", "AEGS SABRE", "DORNETIA-ALPHA", UiBrushes.Amber, now.AddMinutes(-9));
                if (yela is not null)
                    RecordExternalContactCore("GHOST_REAPER", yela, "QT EXIT", "RSI MANTIS", "DORNETIA-MEDIC", UiBrushes.Amber, now.AddMinutes(-26));
                // Sorting runs once, after all demo contacts are recorded.
                SortExternalContacts();
            }
        }
        else if (!_isDemoMode)
        {
            // Leaving demo mode clears pins, pings, the battle log, all contacts (including
            // hostiles) and the per-player alert and combat state.
            _pins.Clear();
            _pings.Clear();
            BattleLog.Clear();
            Raise(nameof(HasBattleLog));
            ClearExternalContacts(forceClearHostiles: true);
            _lastAlertStateByPlayerId.Clear();
            _lastCombatStateByPlayerId.Clear();
            // Once connected, the relay is also told to clear all pins and the cargo route.
            if (_link.IsConnected)
            {
                _link.SendStarmapPin(RelayStarmapPinAction.ClearAll, default);
                _link.SendCargoRoute(RelayCargoRouteAction.Clear, default);
            }
        }
        RebuildPinsAndHub();
        RebuildCargoRoutes();
        Raise(nameof(IsAdminInteractive));
        Raise(nameof(IsReadOnlyMapView));
        Raise(nameof(CanManagePins));
        Raise(nameof(CanManageHostiles));
        Raise(nameof(ShowContactsOverlay));

        if (_isActive) ForceRefresh();
    }

    private void OnRelayStarmapPinReceived(RelayStarmapPinAction action, RelayStarmapPin pin)
    {
        // Relay pin messages go straight to ApplyPinLocally, with no permission or demo check
        // here.
        ApplyPinLocally(action, pin);
    }

    private void OnRelayCargoRouteReceived(RelayCargoRouteAction action, RelayCargoRoute route)
    {
        // Demo mode, an empty owner id, voice callouts and the client's own routes are all
        // ignored.
        if (_isDemoMode || route.OwnerId == Guid.Empty) return;

        if (action == RelayCargoRouteAction.VoiceCallout) return;

        if (route.OwnerId == _comms.ClientId) return;

        // A Clear, or any route with null or no stops, removes that owner's remote route. Upsert
        // replaces it. Other actions with stops leave the dictionary unchanged but still trigger a
        // rebuild.
        if (action == RelayCargoRouteAction.Clear || route.Stops == null || route.Stops.Count == 0)
            _remoteCargoRoutes.Remove(route.OwnerId);
        else if (action == RelayCargoRouteAction.Upsert)
            _remoteCargoRoutes[route.OwnerId] = route;

        RebuildCargoRoutes();
    }

    public void TickRefresh()
    {
        var now = DateTimeOffset.UtcNow;
        // Throttle: a refresh at t=0 makes a call at t=500 ms return immediately, while a call at
        // t=950 ms proceeds.
        if (now - _lastRefreshUtc < TimeSpan.FromMilliseconds(900)) return;

        // Contact ages update on every tick that passes the throttle, whether or not the map is
        // active.
        RefreshExternalContactAges(now);

        if (!_isActive)
        {
            // The timestamp is set here because ForceRefresh, which would normally set it, is not
            // called while the map is inactive.
            _lastRefreshUtc = now;
            // The map has not been opened yet: sync only.
            SyncNetFilters();
            // The inactive path rebuilds pins and hub but skips RebuildFleet.
            ObserveLocalGameLogContacts();
            RebuildPinsAndHub();
            return;
        }

        ForceRefresh();
    }

    public void ForceRefresh()
    {
        // The timestamp is set first, so ticks within the next 900 ms are skipped even when
        // ForceRefresh was called directly.
        _lastRefreshUtc = DateTimeOffset.UtcNow;
        SyncNetFilters();
        ObserveLocalGameLogContacts();
        RebuildFleet();
    }
}
