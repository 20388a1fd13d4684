/*
 * Keeps the fleet starmap's view state: the shard filter, the pin target nets, the selected star
 * system, the fleet summary texts and a selection that holds at most one of a unit, a ship or a
 * hub. Most setters store a private field only when `Set` reports a change. They then raise the
 * computed properties that read that field and call the rebuilds that depend on it. The selection
 * methods clear the other selection ids and view models before resolving the new one against the
 * active system's collections. Focus and gateway helpers may switch the system first, then select,
 * and return map coordinates for the caller to centre on.
 */
using dorvonix.Models;
using dorvonix.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;

using System.Windows;
using System.Windows.Threading;

namespace dorvonix
{
    public sealed partial class FleetStarmapViewModel : VoipObservable
    {
        /// <summary>
        /// Roster names of your own squadmates currently located in the same orbit
        /// (or parked at) <paramref name="targetNode"/>, uppercased and de-duplicated.
        /// The report's spotter is always included even when their placement is stale.
        /// </summary>
        private System.Collections.Generic.List<string> FindSquadmatesNearNode(StarmapNode targetNode, out bool selfIsNear, string guaranteedSpotter = null)
        {
            // An out parameter must be assigned on every path, so it starts false and only becomes
            // true when the local player passes the proximity tests below.
            selfIsNear = false;
            // Orbit-group identity for a node: a planet's orbiting set spans its
            // stations/jump points (same planet == same orbit). For
            // a top-level node the group is the node itself.
            string OrbitGroupKey(StarmapNode n) => string.IsNullOrEmpty(n.ParentId) ? n.Id : n.ParentId;

            var names = new System.Collections.Generic.List<string>();
            // The case-insensitive set removes duplicate callsigns, while the list keeps them in
            // the order they were first found.
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            string targetGroup = OrbitGroupKey(targetNode);
            // A shard hash of zero means unknown, and it turns the same-shard test below off for
            // everyone.
            uint selfShard = _comms.SelfPlayer.ShardHash;
            foreach (var p in _comms.Players)
            {
                // Offline players are skipped, but the local player is always checked, so their
                // own position can still set selfIsNear.
                if (!p.IsOnline && !p.IsSelf) continue;
                // Same-shard mode, same rule as the contact filter: a teammate
                // on another shard is either dead or irrelevant.
                if (!p.IsSelf && _sameShardOnly && selfShard != 0 && p.ShardHash != 0 && p.ShardHash != selfShard)
                    continue;
                // Players whose location does not resolve to a catalog node, or resolves to
                // another star system, cannot be near the target.
                var res = StarmapCatalog.Resolve(p.Location);
                if (res == null || !string.Equals(res.Node.SystemId, targetNode.SystemId, System.StringComparison.OrdinalIgnoreCase))
                    continue;
                bool isAtTarget = string.Equals(res.Node.Id, targetNode.Id, System.StringComparison.OrdinalIgnoreCase);
                bool sameOrbitGroup = string.Equals(OrbitGroupKey(res.Node), targetGroup, System.StringComparison.OrdinalIgnoreCase);
                // Any one of three tests is enough: the exact node, the same orbit group, or a
                // catalog distance of at most 0.5 Gm. A node 0.4 Gm away in a different orbit
                // group still counts.
                bool isWithinHalfGm = StarmapCatalog.DistanceGm(res.Node, targetNode) <= 0.5;
                if (!isAtTarget && !sameOrbitGroup && !isWithinHalfGm)
                    continue;

                if (p.IsSelf)
                {
                    // Never self-list: mark the prompt and show YOU as the
                    // spotter instead.
                    selfIsNear = true;
                    if (seen.Add("YOU")) names.Add("YOU");
                    continue;
                }
                // Callsigns are uppercased, so two players whose roster names differ only in case
                // produce one entry.
                string callsign = p.RosterDisplayName.ToUpperInvariant();
                if (seen.Add(callsign)) names.Add(callsign);
            }
            // The guaranteed spotter is added after the proximity pass, whether or not they passed
            // it. It is trimmed and uppercased first. It is skipped when it names the local player
            // or "YOU", so self is never listed twice, and skipped when it was already found.
            if (!string.IsNullOrWhiteSpace(guaranteedSpotter))
            {
                string g = guaranteedSpotter.Trim().ToUpperInvariant();
                if (!string.Equals(g, _comms.SelfPlayer.DisplayName, System.StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(g, "YOU", System.StringComparison.OrdinalIgnoreCase)
                    && seen.Add(g))
                    names.Add(g);
            }
            return names;
        }

        /// <summary>
        /// The displayed contact list is rebuilt before the notifications, so bindings that react
        /// to them read the updated list.
        /// </summary>
        private void RaiseContactsChanged()
        {
            RebuildDisplayedExternalContacts();
            Raise(nameof(HasExternalContacts));
            Raise(nameof(HostileContactsCount));
            Raise(nameof(HasHostileContacts));
            Raise(nameof(ContactsButtonText));
            Raise(nameof(ShowContactsOverlay));
        }

        public bool HasAnyCargoRoutes => AllCargoRoutes.Count > 0;
        /// <summary>
        /// For example, three routes read "CARGO 3". An empty list reads just "CARGO".
        /// </summary>
        public string CargoRoutesCountText => AllCargoRoutes.Count > 0 ? $"CARGO {AllCargoRoutes.Count}" : "CARGO";

        public bool ShowCargoRoutes
        {
            get => _showCargoRoutes;
            // The map is only told to redraw when the value actually changed.
            set { if (Set(ref _showCargoRoutes, value)) MapDataChanged?.Invoke(); }
        }

        public bool SameShardOnly
        {
            get => _sameShardOnly;
            set
            {
                // Returning early when the value is unchanged avoids the four rebuilds below.
                if (!Set(ref _sameShardOnly, value)) return;
                Raise(nameof(SameShardButtonText));
                // Contacts, cargo routes and cargo pins from diff-shard players
                // would otherwise keep drawing.
                RaiseContactsChanged();
                RebuildPinsAndHub();
                RebuildCargoRoutes();
                // Ship grouping also filters out other-shard crew; rebuild so
                // the toggle takes effect immediately rather than waiting for
                // the next relay star-map push.
                RebuildFleet();
            }
        }

        public string SameShardButtonText => _sameShardOnly ? "SAME SHARD" : "ALL SHARDS";

        public string SameShardTooltip
        {
            get
            {
                string shard = _gameLog.ShardText;
                // A blank shard text and the "—" placeholder are both treated as having no shard,
                // so no shard line is added.
                string shardLine = string.IsNullOrWhiteSpace(shard) || shard == "—"
                    ? string.Empty : $"\nCurrent shard: {shard}";
                return "When ON, hides fleet ships, shared cargo routes, pins, and events "
                     + "from teammates on a different Star Citizen shard." + shardLine;
            }
        }

        /// <summary>True when a contact's source shard differs from ours
        /// (drives the dim/italic presentation in the contacts list/hover).</summary>
        public bool IsContactCrossShard(StarmapExternalContactVm contact)
        {
            // Dimming applies only outside demo mode and only while the same-shard filter is on.
            return !_isDemoMode && _sameShardOnly && IsCrossShard(contact.SourceShardHash);
        }

        // Cross-shard = both shards known, both nonzero, and not equal.
        // Missing/zero on either side is never treated as cross-shard (we
        // simply have no signal), so nothing is hidden or dimmed by mistake.
        private bool IsCrossShard(uint otherShardHash)
        {
            uint self = _comms.SelfPlayer.ShardHash;
            // With our hash 5: another hash of 7 is cross-shard, 5 is not, and 0 is not.
            return self != 0 && otherShardHash != 0 && otherShardHash != self;
        }

        // Resolve whether a piece of platoon data belongs to a different shard
        // than we're on. Same semantics as IsCrossShard: needs both hashes
        // known and non-zero, else we have no signal and it's treated as
        // same-shard (never hidden by mistake).
        private bool IsPlayerCrossShard(Guid relayId, string displayName = null)
        {
            // Demo data is never treated as cross-shard.
            if (_isDemoMode) return false;
            uint self = _comms.SelfPlayer.ShardHash;
            if (self == 0) return false;

            VoipPlayerVm p = null;
            // The id lookup matches either the player's current or last relay id. The display-name
            // lookup, trimmed and case-insensitive, is used only when no id match was found.
            if (relayId != Guid.Empty)
            {
                if (relayId == _comms.ClientId) return false; // our own data
                p = _comms.Players.FirstOrDefault(x => x.RelayId == relayId || x.LastRelayId == relayId);
            }
            if (p == null && !string.IsNullOrWhiteSpace(displayName))
            {
                string clean = displayName.Trim();
                p = _comms.Players.FirstOrDefault(x =>
                    string.Equals(x.DisplayName, clean, StringComparison.OrdinalIgnoreCase));
            }
            // An unknown player, or one that resolves to ourselves, is never treated as
            // cross-shard.
            if (p == null || p.IsSelf) return false;
            return p.ShardHash != 0 && p.ShardHash != self;
        }

        public void AttachCargoRoute(CargoRouteViewModel cargoRoute)
        {
            // The handler is detached from the previous route view model first, so it no longer
            // triggers rebuilds. The argument must not be null, because it is subscribed to
            // directly.
            if (_cargoRoute != null) _cargoRoute.RouteChanged -= RebuildCargoRoutes;
            _cargoRoute = cargoRoute;
            _cargoRoute.RouteChanged += RebuildCargoRoutes;
            Raise(nameof(CargoRoute));
            RebuildCargoRoutes();
        }

        public bool PinTargetAllNets
        {
            get => _pinTargetAllNets;
            set
            {
                // Turning ALL on clears every per-net selection without per-net notifications.
                // Turning it off is accepted only while some net is selected.
                if (value)
                {
                    foreach (var t in PinTargetNets) t.SetSelectedSilent(false);
                    Set(ref _pinTargetAllNets, true);
                    Raise(nameof(PinTargetSummaryText));
                }
                else if (PinTargetNets.Any(t => t.IsSelected))
                {
                    Set(ref _pinTargetAllNets, false);
                    Raise(nameof(PinTargetSummaryText));
                }
                else
                {
                    // With no net selected the flag stays true. Raising the property anyway makes
                    // the bound control read true again instead of showing off.
                    Raise(nameof(PinTargetAllNets));
                }
            }
        }

        public string PinTargetSummaryText
        {
            get
            {
                if (_pinTargetAllNets) return "ALL NETS";
                // With nets named "A" and "B" selected this gives "A · B".
                return string.Join(" · ", PinTargetNets.Where(t => t.IsSelected).Select(t => t.Name));
            }
        }

        /// <summary>
        /// Runs when a single net is toggled. Selecting any net switches ALL off, and deselecting
        /// the last selected net switches ALL back on.
        /// </summary>
        private void OnPinTargetNetToggled()
        {
            bool anySelected = PinTargetNets.Any(t => t.IsSelected);
            Set(ref _pinTargetAllNets, !anySelected);
            Raise(nameof(PinTargetSummaryText));
        }

        public string GetActivePinTargetNetIds()
        {
            // An empty string stands for "all nets". Otherwise the selected NetIds are joined by
            // commas, such as "n1,n2". The result is also empty if no net is selected.
            if (_pinTargetAllNets) return "";
            var ids = PinTargetNets.Where(t => t.IsSelected).Select(t => t.NetId).ToList();
            return ids.Count > 0 ? string.Join(",", ids) : "";
        }

        public bool HasAnyPins => AllPins.Count > 0;
        public bool HasHudPins => HudPins.Count > 0;
        public string PinsCountText => $"PINS {AllPins.Count}";

        public bool HasBattleLog => BattleLog.Count > 0;
        public bool HasActiveThreats => ActiveThreats.Count > 0;

        /// <summary>
        /// No threats gives an empty string. One threat shows its callsign and tag. Several show
        /// the count plus the first threat.
        /// </summary>
        public string ThreatHeadlineText => ActiveThreats.Count == 0
            ? ""
            : ActiveThreats.Count == 1
                ? $"⚠ {ActiveThreats[0].Callsign}: {ActiveThreats[0].ThreatTag}"
                : $"⚠ {ActiveThreats.Count} THREATS ({ActiveThreats[0].Callsign}: {ActiveThreats[0].ThreatTag})";

        public string JumpReadinessText
        {
            get
            {
                // With 2 of 3 piloted ships ready this shows "QT RDY 2/3". With 3 of 3 it shows
                // "3/3 JUMP READY". With no piloted ships it is empty.
                if (_totalPilotedShipsCount == 0) return "";
                if (_qtReadyShipsCount < _totalPilotedShipsCount)
                    return $"QT RDY {_qtReadyShipsCount}/{_totalPilotedShipsCount}";
                return $"{_qtReadyShipsCount}/{_totalPilotedShipsCount} JUMP READY";
            }
        }

        public bool HasJumpReadiness => _totalPilotedShipsCount > 0;
        /// <summary>
        /// The &gt;= comparison means a ready count above the total still reads as all ready.
        /// </summary>
        public bool IsAllJumpReady => _totalPilotedShipsCount > 0
            && _qtReadyShipsCount >= _totalPilotedShipsCount;

        public bool EnableShowLocationBeacon
        {
            get => _enableShowLocationBeacon;
            set => Set(ref _enableShowLocationBeacon, value);
        }

        public bool AutoMedevacEnabled
        {
            get => _autoMedevacEnabled;
            set => Set(ref _autoMedevacEnabled, value);
        }

        public bool ShowAiKills
        {
            get => _showAiKills;
            set
            {
                // The battle log view is rebuilt only when the value actually changed.
                if (Set(ref _showAiKills, value))
                    RebuildBattleLogView();
            }
        }

        public StarmapSystem ActiveSystem => StarmapCatalog.GetSystem(_selectedSystemId);

        public string SelectedSystemId
        {
            get => _selectedSystemId;
            set
            {
                // Null falls back to STANTON. The value is trimmed and uppercased, so " pyro "
                // becomes "PYRO" and matches the ordinal checks in the IsXSelected properties.
                string nv = (value ?? "STANTON").Trim().ToUpperInvariant();
                if (string.Equals(_selectedSystemId, nv, StringComparison.Ordinal)) return;
                _selectedSystemId = nv;
                Raise(nameof(SelectedSystemId));
                Raise(nameof(ActiveSystem));
                Raise(nameof(IsStantonSelected));
                Raise(nameof(IsPyroSelected));
                Raise(nameof(IsNyxSelected));
                // Cargo routes are rebuilt for the new system before the general refresh runs.
                RebuildCargoRoutes(false);
                ForceRefresh();
            }
        }

        public bool IsStantonSelected => _selectedSystemId == "STANTON";
        public bool IsPyroSelected => _selectedSystemId == "PYRO";
        public bool IsNyxSelected => _selectedSystemId == "NYX";

        public string StantonTabText => $"STANTON ({_stantonCount})";
        public string PyroTabText => $"PYRO ({_pyroCount})";
        public string NyxTabText => $"NYX ({_nyxCount})";
        public string FleetSummaryText
        {
            get
            {
                if (_isFleetShipView)
                {
                    // Crew counts are summed across ship groups. Two ships with 3 and 1 crew plus
                    // 4 users on foot read "2 SHIPS (4 CREW) · 4 ON FOOT". The system id is shown
                    // only when nobody is on foot.
                    int totalLogical = ActiveSystemShipGroups.Sum(s => s.CrewCount);
                    return ActiveSystemOnFootUsers.Count > 0
                        ? $"{ActiveSystemShipGroups.Count} SHIPS ({totalLogical} CREW) · {ActiveSystemOnFootUsers.Count} ON FOOT"
                        : $"{ActiveSystemShipGroups.Count} SHIPS ({totalLogical} CREW) IN {_selectedSystemId}";
                }

                // The user view leads with the number of users in the selected system, then its
                // ship count and the overall online total.
                return $"{ActiveSystemUserRows.Count} IN {_selectedSystemId} · {ActiveSystemShipGroups.Count} SHIPS // {_totalOnlineCount} TOTAL";
            }
        }

        public bool IsFleetShipView
        {
            get => _isFleetShipView;
            set
            {
                // The choice is saved, and the selection is carried across views. A selected unit
                // becomes the ship containing it, if there is one. A selected ship becomes its
                // target unit.
                if (Set(ref _isFleetShipView, value))
                {
                    SettingsStore.SaveStarmapFleetShipView(value);
                    if (value && _selectedUnit != null)
                    {
                        StarmapShipGroupVm ship = FindShipForUnitId(_selectedUnit.UnitId);
                        if (ship != null) SelectShip(ship.ShipKey);
                    }
                    else if (!value && _selectedShip != null)
                    {
                        SelectUnit(_selectedShip.TargetUnitId);
                    }
                    Raise(nameof(IsFleetUserView));
                    Raise(nameof(FleetSummaryText));
                }
            }
        }

        public bool IsFleetUserView => !IsFleetShipView;
        public string UsersToggleText => $"USERS {ActiveSystemUserRows.Count}";
        public string ShipsToggleText => $"SHIPS {ActiveSystemShipGroups.Count}";
        public bool HasActiveSystemShips => ActiveSystemShipGroups.Count > 0;
        public bool HasActiveSystemOnFoot => ActiveSystemOnFootUsers.Count > 0;
        public string OnFootHeaderText => $"ON FOOT / EVA ({ActiveSystemOnFootUsers.Count})";

        public void ToggleShipExpanded(string shipKey)
        {
            if (string.IsNullOrWhiteSpace(shipKey)) return;
            // Remove returns false when the key is absent, and the key is then added, so each call
            // flips the collapsed state. The key is stored even if no group for it is currently
            // shown.
            if (!_collapsedShipKeys.Remove(shipKey)) _collapsedShipKeys.Add(shipKey);
            var group = ActiveSystemShipGroups.FirstOrDefault(s => string.Equals(s.ShipKey, shipKey, StringComparison.OrdinalIgnoreCase));
            // The expanded state is the inverse of whether the key is in the collapsed set.
            if (group != null) group.IsExpanded = !_collapsedShipKeys.Contains(shipKey);
        }

        public string ShipsCountText => $"SHIPS {_shipsCount}";
        public string InQtCountText => $"IN QT {_inQtCount}";
        public string AlertsCountText => $"ALERTS {_alertsCount}";
        public bool HasAlerts => _alertsCount > 0;
        public string DiffShardCountText => $"DIFF SHARD {_diffShardCount}";
        public bool HasDiffShard => _diffShardCount > 0;
        public string LowQtCountText => $"LOW QT {_lowQtCount}";
        public bool HasLowQt => _lowQtCount > 0;

        public string EngagedCountText => $"ENGAGED {_engagedCount}";
        public bool HasEngaged => _engagedCount > 0;

        /// <summary>
        /// Demo mode grants the same map interaction as admins and officers.
        /// </summary>
        public bool IsAdminInteractive => _isDemoMode || _link.IsAdmin || _link.IsOfficer;
        public bool IsReadOnlyMapView => !IsAdminInteractive;
        public bool CanManagePins => IsAdminInteractive;

        public string SearchStatusText
        {
            get => _searchStatusText;
            // HasSearchStatus is derived from this text, so it is raised whenever the text
            // changes.
            private set { if (Set(ref _searchStatusText, value)) Raise(nameof(HasSearchStatus)); }
        }

        public bool HasSearchStatus => !string.IsNullOrEmpty(_searchStatusText);

        public bool GroupCrew
        {
            get => _groupCrew;
            set { if (Set(ref _groupCrew, value)) ForceRefresh(); }
        }

        public string GroupCrewButtonText => _groupCrew ? "CREW: GROUPED" : "CREW: INDIVIDUAL";

        public bool IsActive
        {
            get => _isActive;
            set
            {
                // The field is compared by hand here, and no change notification is raised for
                // IsActive.
                if (_isActive == value) return;
                _isActive = value;
                if (_isActive) ForceRefresh(); // paused refreshes: show current data on entry
            }
        }

        public StarmapFleetUnitVm SelectedUnit
        {
            get => _selectedUnit;
            private set { if (Set(ref _selectedUnit, value)) Raise(nameof(HasSelectedUnit)); }
        }

        public StarmapShipGroupVm SelectedShip
        {
            get => _selectedShip;
            private set { if (Set(ref _selectedShip, value)) Raise(nameof(HasSelectedShip)); }
        }

        public StarmapHubDetailVm SelectedHub
        {
            get => _selectedHub;
            private set { if (Set(ref _selectedHub, value)) Raise(nameof(HasSelectedHub)); }
        }

        public StarmapPlanetaryDrawerVm PlanetaryDrawer
        {
            get => _planetaryDrawer;
            private set { if (Set(ref _planetaryDrawer, value)) Raise(nameof(HasPlanetaryDrawer)); }
        }

        public bool HasSelectedUnit => _selectedUnit != null;
        public bool HasSelectedShip => _selectedShip != null;
        public bool HasSelectedHub => _selectedHub != null;
        public bool HasPlanetaryDrawer => _planetaryDrawer != null;
        public bool HasNoSelection => _selectedUnit == null && _selectedShip == null && _selectedHub == null;
        public bool HasActiveSystemUnits => ActiveSystemUnits.Count > 0;
        public bool HasUnlocatedUnits => UnlocatedUnits.Count > 0;

        /// <summary>
        /// Selecting a unit clears the ship and hub ids, their view models and the planetary
        /// drawer. Clearing the ship key before UpdateSelectedShipFlags drops every ship's
        /// IsSelected flag.
        /// </summary>
        public void SelectUnit(string unitId)
        {
            _selectedUnitId = unitId;
            _selectedShipKey = null;
            _selectedHubNodeId = null;
            SelectedShip = null;
            UpdateSelectedShipFlags();
            SelectedHub = null;
            PlanetaryDrawer = null;
            // The unit is looked up only among the active system's units. An id that is not there
            // leaves SelectedUnit null, while _selectedUnitId still holds it.
            SelectedUnit = string.IsNullOrEmpty(unitId)
                ? null
                : ActiveSystemUnits.FirstOrDefault(u => u.UnitId == unitId);
            Raise(nameof(HasNoSelection));
        }

        public void SelectShip(string shipKey)
        {
            _selectedShipKey = shipKey;
            _selectedUnitId = null;
            _selectedHubNodeId = null;
            SelectedUnit = null;
            SelectedHub = null;
            PlanetaryDrawer = null;
            // The ship key match ignores case. The flags are updated after the key is stored, so
            // the matching group is the one marked as selected.
            SelectedShip = string.IsNullOrEmpty(shipKey)
                ? null
                : ActiveSystemShipGroups.FirstOrDefault(s =>
                    string.Equals(s.ShipKey, shipKey, StringComparison.OrdinalIgnoreCase));
            UpdateSelectedShipFlags();
            Raise(nameof(HasNoSelection));
        }

        /// <summary>
        /// A ship matches when the unit is the ship's own target unit or the target unit of any of
        /// its crew. The first match in group order wins.
        /// </summary>
        public StarmapShipGroupVm FindShipForUnitId(string unitId)
        {
            if (string.IsNullOrEmpty(unitId)) return null;
            return ActiveSystemShipGroups.FirstOrDefault(s =>
                string.Equals(s.TargetUnitId, unitId, StringComparison.OrdinalIgnoreCase) ||
                s.Crew.Any(cr => string.Equals(cr.TargetUnitId, unitId, StringComparison.OrdinalIgnoreCase)));
        }

        public void SelectMapUnitSmart(string unitId)
        {
            // In ship view the ship that contains the unit is preferred. With no such ship, the
            // call falls through to selecting the unit itself.
            if (_isFleetShipView)
            {
                StarmapShipGroupVm ship = FindShipForUnitId(unitId);
                if (ship != null)
                {
                    SelectShip(ship.ShipKey);
                    return;
                }
            }
            SelectUnit(unitId);
        }

        public StarmapFleetUnitVm GetFocusUnitForShip(StarmapShipGroupVm ship)
        {
            if (ship == null) return null;
            // The ship's own target unit is tried first, then the first crew member whose unit is
            // in the active system. The result is null if neither is found.
            StarmapFleetUnitVm u = ActiveSystemUnits.FirstOrDefault(x => x.UnitId == ship.TargetUnitId);
            if (u == null)
                u = ship.Crew.Select(c => ActiveSystemUnits.FirstOrDefault(x => x.UnitId == c.TargetUnitId))
                    .FirstOrDefault(x => x != null);
            return u;
        }

        private void UpdateSelectedShipFlags()
        {
            foreach (StarmapShipGroupVm ship in ActiveSystemShipGroups)
            {
                ship.IsSelected = !string.IsNullOrEmpty(_selectedShipKey) &&
                    string.Equals(ship.ShipKey, _selectedShipKey, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The hub id is stored before RebuildSelectedHub runs. Unlike the unit and ship selectors,
        /// the planetary drawer is left as it is.
        /// </summary>
        public void SelectHub(string nodeId)
        {
            _selectedHubNodeId = nodeId;
            _selectedUnitId = null;
            _selectedShipKey = null;
            SelectedUnit = null;
            SelectedShip = null;
            UpdateSelectedShipFlags();
            RebuildSelectedHub();
            Raise(nameof(HasNoSelection));
        }

        /// <summary>
        /// Besides unit, ship and hub, clearing also drops the selected contact and the planetary
        /// drawer.
        /// </summary>
        public void ClearSelection()
        {
            _selectedUnitId = null;
            _selectedShipKey = null;
            _selectedHubNodeId = null;
            SelectedUnit = null;
            SelectedShip = null;
            UpdateSelectedShipFlags();
            SelectedHub = null;
            SelectedContact = null;
            PlanetaryDrawer = null;
            Raise(nameof(HasNoSelection));
        }

        public (double X, double Y)? FocusSelf()
        {
            // First attempt: the local player's unit is already in the active system.
            StarmapFleetUnitVm self = ActiveSystemUnits.FirstOrDefault(u => u.IsSelf);
            if (self != null)
            {
                SelectUnit(self.UnitId);
                return (self.X, self.Y);
            }

            // Second attempt: resolve the local player's location, switch to its system if needed,
            // and look for the unit again. If it is still missing, the resolved node is selected
            // as a hub.
            StarmapResolution resolution = StarmapCatalog.Resolve(_comms.SelfPlayer.Location);
            if (resolution != null)
            {
                // Setting SelectedSystemId runs its setter's rebuild and refresh, so
                // ActiveSystemUnits is queried again only after the switch.
                if (!string.Equals(_selectedSystemId, resolution.Node.SystemId, StringComparison.OrdinalIgnoreCase))
                    SelectedSystemId = resolution.Node.SystemId;
                self = ActiveSystemUnits.FirstOrDefault(u => u.IsSelf);
                if (self != null)
                {
                    SelectUnit(self.UnitId);
                    return (self.X, self.Y);
                }
                SelectHub(resolution.Node.Id);
                return (resolution.Node.X, resolution.Node.Y);
            }

            // DEMO: self is a regular unit in the seeded roster (not a platoon member).
            if (_isDemoMode)
            {
                // In demo mode the local player is found by callsign in the seeded located-unit
                // index.
                var demoSelf = _allLocatedIndex.FirstOrDefault(u => u.Callsign == "DORNETIA-ALPHA");
                if (demoSelf != null)
                {
                    if (!string.Equals(_selectedSystemId, demoSelf.SystemId, StringComparison.OrdinalIgnoreCase))
                        SelectedSystemId = demoSelf.SystemId;
                    SelectUnit(demoSelf.UnitId);
                    var vm = ActiveSystemUnits.FirstOrDefault(u => u.UnitId == demoSelf.UnitId);
                    // If the unit has no view model in the active list, the coordinates of its
                    // node are used instead.
                    return vm != null ? (vm.X, vm.Y) : (demoSelf.Node.X, demoSelf.Node.Y);
                }
            }

            return null;
        }

        public (double MinX, double MinY, double MaxX, double MaxY)? GetActiveFleetBounds()
        {
            // Every unit and pin adds one value to both lists, so the lists always have the same
            // length and checking one of them is enough.
            List<double> xs = new();
            List<double> ys = new();
            foreach (StarmapFleetUnitVm u in ActiveSystemUnits)
            {
                xs.Add(u.X);
                ys.Add(u.Y);
            }
            foreach (StarmapPinVm p in ActiveSystemPins)
            {
                xs.Add(p.X);
                ys.Add(p.Y);
            }
            if (xs.Count == 0) return null;
            // Units at (1,2) and (5,-3) give bounds (1,-3,5,2). The result is null when the system
            // has no units and no pins.
            return (xs.Min(), ys.Min(), xs.Max(), ys.Max());
        }

        public (double X, double Y)? TryJumpThroughGateway(string nodeId)
        {
            StarmapNode gateway = StarmapCatalog.GetNodeById(nodeId);
            // Only jump-point nodes can be used as gateways.
            if (gateway == null || gateway.Kind != StarmapBodyKind.JumpPoint) return null;

            // The target system is taken from the gateway's name, checking STANTON, then PYRO,
            // then NYX. Nothing happens if no name matches or the map already shows that system.
            string target = gateway.Name.Contains("STANTON", StringComparison.OrdinalIgnoreCase) ? "STANTON" :
                            gateway.Name.Contains("PYRO", StringComparison.OrdinalIgnoreCase) ? "PYRO" :
                            gateway.Name.Contains("NYX", StringComparison.OrdinalIgnoreCase) ? "NYX" : null;
            if (target == null || string.Equals(target, _selectedSystemId, StringComparison.OrdinalIgnoreCase))
                return null;

            // The current system is saved before the switch, because the setter overwrites
            // _selectedSystemId. It is needed to find the arrival jump point that leads back.
            string sourceSystemId = _selectedSystemId;
            SelectedSystemId = target;
            StarmapNode arrival = StarmapCatalog.GetJumpPointForTargetSystem(target, sourceSystemId);
            if (arrival != null)
            {
                SelectHub(arrival.Id);
                return (arrival.X, arrival.Y);
            }
            // If no arrival jump point is found, the view centres on the catalog's centre point.
            return (StarmapCatalog.CenterX, StarmapCatalog.CenterY);
        }
    }
}
