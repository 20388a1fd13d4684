/*
 * Recomputes the fleet starmap in one pass from the current comms state, or from demo data when
 * demo mode is on. Candidates are filtered by the enabled net filters and, optionally, by shard. A
 * change in the player's own shard may clear pings, logs and contacts. Each candidate is then
 * either placed on a system or put in the unlocated list, and pings fire only when alert or combat
 * state switches on. From that pass come the counters, threat list, unit index, selected-system
 * collections and faded pings, before pins are rebuilt and property changes are raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorvonix.Relay.Protocol;
using dorvonix.Models;

namespace dorvonix;

public sealed partial class FleetStarmapViewModel : VoipObservable
{
    /// <summary>
    /// The alert and combat dictionaries keep their values between calls, so each rebuild compares
    /// against the previous one to detect state that has just switched on.
    /// </summary>
    private void RebuildFleet()
    {
        var now = DateTimeOffset.UtcNow;
        // The ordinal set of enabled filter net ids goes to whichever candidate source demo mode
        // selects.
        var enabledNetIds = new HashSet<string>(
            NetFilters.Where(f => f.IsEnabled).Select(f => f.NetId),
            StringComparer.Ordinal);

        
        var allCandidates = _isDemoMode
            ? BuildDemoCandidates(now, enabledNetIds)
            : CollectLiveCandidates(enabledNetIds);

        
        // The shard-mismatch count is taken before the same-shard filter, so it still reports
        // players that the filter hides.
        _diffShardCount = allCandidates.Count(c => c.HasShardMismatch);

        
        // The same-shard filter applies only outside demo mode, and normalization runs on the list
        // after filtering.
        var candidates = NormalizeCandidateVehicleIds(
            (_sameShardOnly && !_isDemoMode)
                ? allCandidates.Where(c => !c.HasShardMismatch).ToList()
                : allCandidates);

        var currentSelfShard = _comms.SelfPlayer.ShardHash;
        if (currentSelfShard != _lastObservedSelfShard)
        {
            // A shard of zero counts as unknown, and only a change between two nonzero shards
            // clears state. For example, 0→A is a first sighting and A→B is a transition. A→0 only
            // records 0, so a later 0→B is treated as a first sighting and nothing is cleared.
            var wasShardTransition = _lastObservedSelfShard != 0 && currentSelfShard != 0;
            _lastObservedSelfShard = currentSelfShard;


            if (wasShardTransition)
            {
                // On a transition, pings, both battle logs and every external contact (hostiles
                // included) are dropped, so nothing from the old shard stays on the map.
                _pings.Clear();
                _allBattleLog.Clear();
                BattleLog.Clear();
                Raise(nameof(HasBattleLog));
                ClearExternalContacts(forceClearHostiles: true);
            }
            else if (currentSelfShard != 0 && _sameShardOnly && !_isDemoMode)
            {
                // When the self shard first becomes known under same-shard-only, this drops the
                // external contacts seen on another shard; hostile marks stay.
                var stale = ExternalContacts.Where(x => !x.IsHostile && IsCrossShard(x.SourceShardHash)).ToList();
                // Each stale contact leaves both the name map and the collection so the two stay
                // in step, and the selection is cleared if it pointed at one.
                if (stale.Count > 0)
                {
                    foreach (var c in stale)
                    {
                        _externalContactsByName.Remove(c.PlayerName);
                        ExternalContacts.Remove(c);
                        if (ReferenceEquals(SelectedContact, c)) SelectedContact = null;
                    }
                    SyncHostileWatchlistToGameLog();
                    RaiseContactsChanged();
                }
            }
            // Cargo routes are rebuilt on any self-shard change without notifying the map, because
            // MapDataChanged fires once at the end.
            RebuildCargoRoutes(notifyMap: false);
        }

        // The Add into this dictionary further down indexes it directly, so every resolved node's
        // SystemId must match one of these three keys, ignoring case. _selectedSystemId is used
        // the same way.
        var resolvedBySystem = new Dictionary<string, List<ResolvedCandidate>>(StringComparer.OrdinalIgnoreCase)
        {
            ["STANTON"] = new(),
            ["PYRO"] = new(),
            ["NYX"] = new()
        };
        var unlocated = new List<StarmapUnlocatedUnitVm>();
        foreach (var candidate in candidates)
        {
            // A player not yet in the dictionary counts as previously not alerting, so a first
            // sighting that already has an alert is treated as a new alert. State is stored before
            // any continue, so unlocated players are tracked as well.
            var previousAlert = _lastAlertStateByPlayerId.TryGetValue(candidate.PlayerId, out var prev) && prev;
            _lastAlertStateByPlayerId[candidate.PlayerId] = candidate.HasAlert;

            // Bit 6 (value 64) of FlightFlags is read as in-combat, here and in the engaged count.
            var isInCombat = (candidate.FlightFlags & (1 << 6)) != 0;
            var wasInCombat = _lastCombatStateByPlayerId.TryGetValue(candidate.PlayerId, out var prevCombat) && prevCombat;
            _lastCombatStateByPlayerId[candidate.PlayerId] = isInCombat;

            // Session codes 2 and 3 become MENU and LOADING entries and never reach location
            // resolution, pings or per-system counts.
            if (candidate.SessionCode == 2 || candidate.SessionCode == 3)
            {
                unlocated.Add(new StarmapUnlocatedUnitVm(
                    candidate.PlayerId, 
                    candidate.Callsign, 
                    candidate.PrimaryNetName, 
                    candidate.NetAccent,
                    candidate.SessionCode == 2 ? "MENU" : "LOADING", 
                    candidate.SessionCode == 2 ? UiBrushes.Amber : UiBrushes.Cyan, 
                    candidate.SessionCode == 2 ? "In Star Citizen Main Menu" : "Loading into universe", 
                    candidate.IsLeader, 
                    candidate.IsSelf,
                    candidate.HasShardMismatch));
                continue;
            }

            var resolution = StarmapCatalog.Resolve(candidate.Location);
            if (resolution is null)
            {
                // An empty location and a location missing from the catalog both end up here. The
                // QT flag chooses a QT label over UNKNOWN.
                var detail = string.IsNullOrWhiteSpace(candidate.Location) ? "No location reported yet" : $"Unmapped: {candidate.Location}";
                var isQt = candidate.IsInQt;
                unlocated.Add(new StarmapUnlocatedUnitVm(
                    candidate.PlayerId, 
                    candidate.Callsign, 
                    candidate.PrimaryNetName, 
                    candidate.NetAccent,
                    isQt ? "QT" : "UNKNOWN", 
                    isQt ? UiBrushes.Cyan : UiBrushes.Muted, 
                    detail, 
                    candidate.IsLeader, 
                    candidate.IsSelf,
                    candidate.HasShardMismatch));
                continue;
            }

            // A location with no timestamp counts as fresh. For example, one updated 16 minutes
            // ago is stale and raises no ping.
            var isFresh = !candidate.LocationUpdatedUtc.HasValue || (now - candidate.LocationUpdatedUtc.Value) < TimeSpan.FromMinutes(15);

            // An alert ping takes precedence over a combat ping in the same pass. Departed
            // resolutions never ping. With auto-medevac on, a battle log entry is also written.
            if (candidate.HasAlert && !previousAlert && isFresh && !resolution.IsDeparted)
            {
                if (_autoMedevacEnabled)
                {
                    AddContactPing(resolution.Node, "MEDEVAC", MedevacBrush, now);
                    AddBattleLogEntry("MEDEVAC", resolution.Node, $"{candidate.Callsign} DOWNED / CRITICAL", "AUTO-SAR", MedevacBrush);
                }
                else
                {
                    AddContactPing(resolution.Node, "CASUALTY", candidate.AlertBrush, now);
                }
            }
            else if (isInCombat && !wasInCombat && isFresh && !resolution.IsDeparted)
            {
                AddContactPing(resolution.Node, "COMBAT", UiBrushes.Red, now);
            }

            resolvedBySystem[resolution.Node.SystemId].Add(new ResolvedCandidate(candidate, resolution));
        }

        // The system counts cover only located candidates, while the online total also includes
        // unlocated ones.
        _stantonCount = resolvedBySystem["STANTON"].Count;
        _pyroCount = resolvedBySystem["PYRO"].Count;
        _nyxCount = resolvedBySystem["NYX"].Count;
        _totalOnlineCount = candidates.Count;
        _inQtCount = candidates.Count(c => c.IsInQt);
        _alertsCount = candidates.Count(c => c.HasAlert);
        // A fuel value of 20 or below, including 0, counts as low.
        _lowQtCount = candidates.Count(c => c.QtFuelPercent <= 20);
        _engagedCount = candidates.Count(c => (c.FlightFlags & (1 << 6)) != 0);

        // A ship is keyed by vehicle id when one exists, otherwise one per player. For example,
        // two players sharing a vehicle id plus a third with a ship name and no vehicle id give 2.
        _shipsCount = candidates
            .Where(c => !string.IsNullOrWhiteSpace(c.ShipName))
            .Select(c => !string.IsNullOrWhiteSpace(c.ScVehicleId)
                ? "v:" + c.ScVehicleId
                : "p:" + c.PlayerId)
            .Distinct(StringComparer.Ordinal)
            .Count();

        // Piloted groups exclude menu and loading sessions, candidates without a ship name, and
        // those whose bits 4–5 are both set. Grouping uses the same key as the ship count, and a
        // ship is QT-ready when any member has bit 3 set or is in QT.
        var pilotedGroups = candidates
            .Where(c => c.SessionCode != 2 && c.SessionCode != 3 && !string.IsNullOrWhiteSpace(c.ShipName) && ((c.FlightFlags >> 4) & 3) != 3)
            .GroupBy(c => !string.IsNullOrWhiteSpace(c.ScVehicleId) ? "v:" + c.ScVehicleId : "p:" + c.PlayerId, StringComparer.Ordinal)
            .ToList();
        _totalPilotedShipsCount = pilotedGroups.Count;
        _qtReadyShipsCount = pilotedGroups.Count(g => g.Any(c => (c.FlightFlags & (1 << 3)) != 0 || c.IsInQt));

        
        // A key is node id plus vehicle id, compared ignoring case. It is kept only when grouping
        // is on and more than one located candidate shares it, so the same vehicle reported at two
        // nodes is not merged.
        var multiCrewKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (_groupCrew)
        {
            var allResolved = resolvedBySystem.Values.SelectMany(list => list);
            foreach (var g in allResolved.Where(rc => !string.IsNullOrWhiteSpace(rc.Candidate.ScVehicleId))
                                         .GroupBy(rc => rc.Resolution.Node.Id + "|" + rc.Candidate.ScVehicleId, StringComparer.OrdinalIgnoreCase))
            {
                if (g.Count() > 1)
                {
                    multiCrewKeys.Add(g.Key);
                }
            }
        }

        // Threats are rebuilt with one entry per unit id, so a merged crew yields a single alert
        // taken from its first flagged member. Mask 5 (bits 0 or 2) selects red, and any other
        // flagged threat is amber.
        ActiveThreats.Clear();
        foreach (var rc in resolvedBySystem.Values.SelectMany(list => list))
        {
            var threatFlags = rc.Candidate.ThreatFlags;
            var threatText = FormatPrimaryThreatTag(threatFlags);
            if (string.IsNullOrEmpty(threatText)) continue;

            var unitId = GetLocatedUnitId(rc, multiCrewKeys);
            if (ActiveThreats.Any(t => t.UnitId == unitId)) continue;

            var threatBrush = (threatFlags & 5) != 0 ? UiBrushes.Red : UiBrushes.Amber;
            ActiveThreats.Add(new StarmapThreatAlertVm(
                unitId,
                rc.Resolution.Node.SystemId,
                rc.Candidate.Callsign,
                threatText,
                rc.Resolution.Node.X,
                rc.Resolution.Node.Y,
                threatBrush));
        }

        // The index spans all systems and uses the same unit ids as the units and roster, so
        // lookups by id agree across views.
        _allLocatedIndex = resolvedBySystem.Values.SelectMany(list => list).Select(rc => new LocatedUnitIndex(rc.Candidate, rc.Resolution, GetLocatedUnitId(rc, multiCrewKeys))).ToList();
        var units = BuildSystemUnits(resolvedBySystem[_selectedSystemId], now, out var qtVectors);
        ActiveSystemUnits.Clear();
        // Only the self unit can be marked as route owner, and only when some cargo route belongs
        // to self.
        bool selfRunsRoute = AllCargoRoutes.Any(r => r.IsSelf);
        foreach (var unit in units)
        {
            unit.IsFleetRouteOwner = selfRunsRoute && unit.IsSelf;
            ActiveSystemUnits.Add(unit);
        }

        
        BuildFleetRosterViews(resolvedBySystem[_selectedSystemId], rc => GetLocatedUnitId(rc, multiCrewKeys), now);

        ActiveSystemQtVectors.Clear();
        foreach (var vector in qtVectors) ActiveSystemQtVectors.Add(vector);

        UnlocatedUnits.Clear();
        foreach (var item in unlocated) UnlocatedUnits.Add(item);

        // Age out pings and rebuild the visible set for the current system.
        _pings.RemoveAll(p => (now - p.CreatedUtc).TotalSeconds > 120.0);
        // Pings older than 120 s are removed. Opacity is 1 − 0.75·age/120: 60 s gives 0.625 and
        // 120 s gives 0.25. A negative age is clamped to 1.
        ActiveSystemPings.Clear();
        foreach (var ping in _pings.Where(p => string.Equals(p.SystemId, _selectedSystemId, StringComparison.OrdinalIgnoreCase)))
        {
            var age = (now - ping.CreatedUtc).TotalSeconds;
            var opacity = Math.Clamp(1.0 - ((age / 120.0) * 0.75), 0.2, 1.0);
            ActiveSystemPings.Add(new StarmapContactPingVm(ping.SystemId, ping.NodeId, ping.X, ping.Y, ping.Label, ping.AccentBrush, ping.CreatedUtc, opacity));
        }

        // Selection is looked up again by its stored id in the freshly built collections, and
        // becomes null when the unit or ship is no longer in the selected system.
        RebuildPinsAndHub();
        SelectedUnit = string.IsNullOrEmpty(_selectedUnitId)
            ? null
            : ActiveSystemUnits.FirstOrDefault(x => string.Equals(x.UnitId, _selectedUnitId, StringComparison.Ordinal));
        SelectedShip = string.IsNullOrEmpty(_selectedShipKey)
            ? null
            : ActiveSystemShipGroups.FirstOrDefault(x => string.Equals(x.ShipKey, _selectedShipKey, StringComparison.Ordinal));
        UpdateSelectedShipFlags();

        // These notifications come after all collections and counters are final, so bindings read
        // consistent values.
        Raise(nameof(HasNoSelection));
        Raise(nameof(StantonTabText));
        Raise(nameof(PyroTabText));
        Raise(nameof(NyxTabText));
        Raise(nameof(FleetSummaryText));
        Raise(nameof(ShipsCountText));
        Raise(nameof(InQtCountText));
        Raise(nameof(AlertsCountText));
        Raise(nameof(HasAlerts));
        Raise(nameof(DiffShardCountText));
        Raise(nameof(HasDiffShard));
        Raise(nameof(LowQtCountText));
        Raise(nameof(HasLowQt));
        Raise(nameof(EngagedCountText));
        Raise(nameof(HasEngaged));
        Raise(nameof(JumpReadinessText));
        Raise(nameof(HasJumpReadiness));
        Raise(nameof(IsAllJumpReady));
        Raise(nameof(HasActiveThreats));
        Raise(nameof(ThreatHeadlineText));

        Raise(nameof(CanManagePins));
        Raise(nameof(GroupCrewButtonText));
        Raise(nameof(HasActiveSystemUnits));
        Raise(nameof(UsersToggleText));
        Raise(nameof(ShipsToggleText));
        Raise(nameof(HasActiveSystemShips));
        Raise(nameof(HasActiveSystemOnFoot));
        Raise(nameof(OnFootHeaderText));
        Raise(nameof(HasUnlocatedUnits));
        MapDataChanged?.Invoke();
    }

    /// <summary>
    /// The id CreateUnitFromGroup gives the unit holding this candidate: the vehicle for a crew
    /// merged at one node, else the player.
    /// </summary>
    private static string GetLocatedUnitId(ResolvedCandidate rc, HashSet<string> multiCrewKeys) =>
        !string.IsNullOrWhiteSpace(rc.Candidate.ScVehicleId)
        && multiCrewKeys.Contains(rc.Resolution.Node.Id + "|" + rc.Candidate.ScVehicleId)
            ? "veh:" + rc.Candidate.ScVehicleId
            : rc.Candidate.PlayerId;

    /// <summary>
    /// Ids match on case-insensitive text or on parsed GUID equality, so the same GUID written with
    /// or without braces or hyphens still matches.
    /// </summary>
    private static bool NetIdMatchesTarget(string netId, IReadOnlyList<string> targetIds)
    {
        var hasNetGuid = Guid.TryParse(netId, out var netGuid);
        foreach (var targetId in targetIds)
        {
            if (string.Equals(targetId, netId, StringComparison.OrdinalIgnoreCase))
                return true;
            if (hasNetGuid && Guid.TryParse(targetId, out var targetGuid) && targetGuid == netGuid)
                return true;
        }
        return false;
    }

    /// <summary>
    /// A pin with no target nets is for everyone. Otherwise it needs a net that contains the self
    /// player and matches one of the targets.
    /// </summary>
    private bool IsPinForSelfNet(RelayStarmapPin pin)
    {
        if (string.IsNullOrWhiteSpace(pin.TargetNetIds)) return true;
        var targetIds = pin.TargetNetIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (targetIds.Length == 0) return true;

        return _comms.Nets.Any(n => n.Contains(_comms.SelfPlayer) && NetIdMatchesTarget(n.Id, targetIds));
    }

    /// <summary>
    /// Admins, officers and demo mode can also see pins for enabled filter nets, or every pin when
    /// there are no filters. The Split cannot receive a blank string here, because blank targets
    /// already returned true.
    /// </summary>
    private bool IsPinVisible(RelayStarmapPin pin)
    {
        if (IsPinForSelfNet(pin)) return true;

        if (_link.IsAdmin || _link.IsOfficer || _isDemoMode)
        {
            if (NetFilters.Count == 0) return true;
            var targetIds = pin.TargetNetIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return NetFilters.Any(f => f.IsEnabled && NetIdMatchesTarget(f.NetId, targetIds));
        }

        return false;
    }

    /// <summary>
    /// Visible pins fill AllPins, and the ActiveSystemPins list when they are on the selected
    /// system. Self-net pins fill HudPins, and in demo mode that list uses visibility instead. Pins
    /// whose node is not in the catalog are skipped, and the hub is rebuilt last from the new pins.
    /// </summary>
    private void RebuildPinsAndHub()
    {
        ActiveSystemPins.Clear();
        AllPins.Clear();
        HudPins.Clear();

        foreach (var pin in _pins)
        {
            var isVisible = IsPinVisible(pin);
            var isSelfNet = _isDemoMode ? isVisible : IsPinForSelfNet(pin);

            if (!isVisible && !isSelfNet) continue;
            
            var node = StarmapCatalog.GetNodeById(pin.NodeId);
            if (node is null) continue;

            var pinVm = ToPinVm(pin, node);
            
            if (isVisible)
            {
                AllPins.Add(pinVm);
                if (string.Equals(node.SystemId, _selectedSystemId, StringComparison.OrdinalIgnoreCase))
                {
                    ActiveSystemPins.Add(pinVm);
                }
            }
            
            if (isSelfNet)
            {
                HudPins.Add(pinVm);
            }
        }

        Raise(nameof(HasAnyPins));
        Raise(nameof(HasHudPins));
        Raise(nameof(PinsCountText));
        RebuildSelectedHub();
    }


}
