using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using dorvonix.Models;
using dorvonix.Relay.Protocol;
using dorvonix.Services;
using Velopack;
using Microsoft.Win32;

namespace dorvonix;

/// <summary>
/// Fleet tactical starmap surface consuming PlatoonCommsViewModel roster state.
/// Read model is systems → nodes(stations) → units(players). Ships are Units, not nodes.
/// </summary>
public sealed partial class FleetStarmapViewModel : VoipObservable
{
    private readonly PlatoonCommsViewModel _comms;
    private readonly RelayLinkViewModel _link;
    private readonly GameLogViewModel _gameLog;

    // Org mode:
    //   false — MILITARY ORG (Command ▸ Squadron ▸ Group ◆ ship ▸ pilot)   [persisted]
    //   true  — FLEET SHIP  (grid/alphabetical ship ▸ pilot)               [persisted]
    private bool _isFleetShipView;

    private bool _isActive;

    // Demo mode: hostile management is open and nothing is sent to the relay.
    private bool _isDemoMode;

    // Cached selection. Stored as IDs so they survive roster rebuilds.
    private string _selectedUnitId;
    private string _selectedShipKey;
    private string _selectedHubNodeId;

    // Resolved selection; null when nothing (valid) is selected.
    private StarmapFleetUnitVm _selectedUnit;
    private StarmapShipGroupVm _selectedShip;
    private StarmapHubDetailVm _selectedHub;
    private StarmapPlanetaryDrawerVm _planetaryDrawer;

    // Summary counts.
    private int _stantonCount;
    private int _pyroCount;
    private int _nyxCount;
    private int _totalOnlineCount;
    private int _shipsCount;
    private int _inQtCount;
    private int _alertsCount;
    private int _diffShardCount;
    private int _lowQtCount;
    private int _engagedCount;
    private int _qtReadyShipsCount;
    private int _totalPilotedShipsCount;

    // Round-robin cycle state for the HUD indicator chips.
    private int _alertCycleIndex;
    private int _lowQtCycleIndex;
    private int _pinCycleIndex;
    private int _threatCycleIndex;
    private bool _enableShowLocationBeacon;

    // Narrator hook: main window injects its SpeakAnnouncement so hostile proximity warnings are voiced.
    private Action<string> _speakAnnouncement;
    private StarmapExternalContactVm _selectedContact;

    // Set when an admin opens the CONTACTS drawer while there are no contacts yet.
    private bool _contactsOpenedEmpty;

    // When true the CONTACTS list holds ONLY fleet-marked hostiles — every other detection stays hidden.
    private bool _hostilesOnlyFilter;

    // CARGO ROUTES: hauling-reconnaissance tool.
    private CargoRouteViewModel _cargoRoute;
    private uint _lastObservedSelfShard;

    public event Action MapDataChanged;

    private string _selectedSystemId = "STANTON";
    private bool _groupCrew = true;
    private readonly HashSet<string> _collapsedShipKeys = new(StringComparer.OrdinalIgnoreCase);
    private DateTimeOffset _lastRefreshUtc = DateTimeOffset.MinValue;
    private string _searchStatusText = "";
    private bool _autoMedevacEnabled = true;
    private bool _showAiKills = true;
    private readonly List<StarmapBattleLogVm> _allBattleLog = new();
    private readonly Dictionary<string, DateTimeOffset> _recentBattleLogDedup = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by handle, ignoring case, so "abc" and "ABC" share one row.
    /// </summary>
    private readonly Dictionary<string, StarmapExternalContactVm> _externalContactsByName = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _lastLocalHostileSpottedUtc = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _lastLocalContactBroadcastUtc = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _lastHostileVoiceUtc = new(StringComparer.OrdinalIgnoreCase);
    private bool _showContactsPanel = true;
    private string _contactsSearchText = "";
    private bool _hostileVoiceAlertsEnabled = true;
    private readonly List<RelayStarmapPin> _pins = new();
    private readonly Dictionary<Guid, RelayCargoRoute> _remoteCargoRoutes = new();
    private readonly List<ContactPingRecord> _pings = new();
    private bool _showCargoRoutes = true;
    private bool _sameShardOnly = true;
    private readonly HashSet<Guid> _seenTacticalEventIds = new();
    private readonly Dictionary<string, bool> _lastAlertStateByPlayerId = new(StringComparer.Ordinal);
    private readonly Dictionary<string, bool> _lastCombatStateByPlayerId = new(StringComparer.Ordinal);
    private DateTimeOffset _lastObservedQtVicinityUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _lastObservedCombatVicinityUtc = DateTimeOffset.MinValue;
    private readonly ShowLocationBeaconService _showLocationBeacon = new();
    private List<LocatedUnitIndex> _allLocatedIndex = new();

    public ObservableCollection<StarmapSharedCargoRouteVm> AllCargoRoutes { get; } = new();
    public ObservableCollection<StarmapSharedCargoRouteVm> ActiveSystemCargoRoutes { get; } = new();
    public ObservableCollection<StarmapExternalContactVm> ExternalContacts { get; } = new();
    public ObservableCollection<StarmapExternalContactVm> DisplayedExternalContacts { get; } = new();
    public ObservableCollection<StarmapNetFilterVm> NetFilters { get; } = new();
    public ObservableCollection<StarmapPinTargetNetVm> PinTargetNets { get; } = new();
    public ObservableCollection<StarmapFleetUnitVm> ActiveSystemUnits { get; } = new();
    public ObservableCollection<StarmapRosterUserVm> ActiveSystemUserRows { get; } = new();
    public ObservableCollection<StarmapShipGroupVm> ActiveSystemShipGroups { get; } = new();
    public ObservableCollection<StarmapRosterUserVm> ActiveSystemOnFootUsers { get; } = new();

    private bool _pinTargetAllNets = true;

    public ObservableCollection<StarmapQtVectorVm> ActiveSystemQtVectors { get; } = new();
    public ObservableCollection<StarmapUnlocatedUnitVm> UnlocatedUnits { get; } = new();
    public ObservableCollection<StarmapPinVm> ActiveSystemPins { get; } = new();
    public ObservableCollection<StarmapPinVm> AllPins { get; } = new();
    public ObservableCollection<StarmapPinVm> HudPins { get; } = new();
    public ObservableCollection<StarmapContactPingVm> ActiveSystemPings { get; } = new();
    public ObservableCollection<StarmapBattleLogVm> BattleLog { get; } = new();
    public ObservableCollection<StarmapThreatAlertVm> ActiveThreats { get; } = new();

    private DateTimeOffset _lastPinSnapshotRequestUtc = DateTimeOffset.MinValue;

    public FleetStarmapViewModel(PlatoonCommsViewModel comms, RelayLinkViewModel link, GameLogViewModel gameLog)
    {
        _comms = comms;
        _link = link;
        _gameLog = gameLog;
        _isFleetShipView = SettingsStore.LoadStarmapFleetShipView();

        _gameLog.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(GameLogViewModel.ShardText))
                Raise(nameof(SameShardTooltip));
        };
        _link.StarmapPinReceived += OnRelayStarmapPinReceived;
        _link.TacticalEventReceived += OnRelayTacticalEventReceived;
        _link.CargoRouteReceived += OnRelayCargoRouteReceived;
        _link.RelayDisconnected += OnRelayDisconnected;
        // A new server session is handled exactly like a relay disconnect.
        _link.ServerSessionStarted += _ => OnRelayDisconnected();
        _link.PropertyChanged += (_, args) =>
        {
            string name = args.PropertyName;
            // Role changes affect every permission-gated property, so all of them are re-raised.
            // The map is refreshed only while this view is active.
            if (name == nameof(RelayLinkViewModel.IsAdmin) || name == nameof(RelayLinkViewModel.IsOfficer))
            {
                Raise(nameof(IsAdminInteractive));
                Raise(nameof(IsReadOnlyMapView));
                Raise(nameof(CanManagePins));
                Raise(nameof(CanManageHostiles));
                Raise(nameof(ShowContactsOverlay));
                if (_isActive) ForceRefresh();
            }
        };
    }

    public LeaderVideoViewModel Video => _link.Video;
    public CargoRouteViewModel CargoRoute => _cargoRoute;
    /// <summary>
    /// Demo mode opens hostile management to everyone.
    /// </summary>
    public bool CanManageHostiles => _isDemoMode || _link.IsAdmin || _link.IsOfficer;
    // CONTACTS panel state.
    public bool HasExternalContacts => ExternalContacts.Count > 0;
    // Counted on each read, not cached.
    public int HostileContactsCount => System.Linq.Enumerable.Count(ExternalContacts, c => c.IsHostile);
    public bool HasHostileContacts => HostileContactsCount > 0;
    public string ContactsButtonText
    {
        get
        {
            int total = ExternalContacts.Count;
            if (total == 0) return "CONTACTS";
            int hostiles = HostileContactsCount;
            // For example, 5 contacts with 2 hostiles read "CONTACTS 5 · 2 ☠".
            return hostiles > 0 ? $"CONTACTS {total} · {hostiles} ☠" : $"CONTACTS {total}";
        }
    }

    // ── CONTACTS: HOSTILES-ONLY FILTER ──
    // When ON, the CONTACTS list shows ONLY hostile detections — every other contact stays hidden
    // until the toggle goes back to ALL.
    public bool HostilesOnlyFilter
    {
        get => _hostilesOnlyFilter;
        set
        {
            if (Set(ref _hostilesOnlyFilter, value))
            {
                Raise(nameof(HostilesFilterButtonText));
                RebuildDisplayedExternalContacts();
            }
        }
    }
    public string HostilesFilterButtonText => _hostilesOnlyFilter ? "HOSTILES" : "ALL";

    // Contacts search: free-text filter across display name, node name, system, and
    // ship/detail. Applied on top of the HOSTILES-ONLY gate. Display-only filter over ExternalContacts.
    public bool HasDisplayedExternalContacts => DisplayedExternalContacts.Count > 0;
    public string ContactsSearchText
    {
        get => _contactsSearchText;
        set
        {
            // Null is stored as "", so the Trim calls on this field never see null.
            var next = value ?? "";
            if (Set(ref _contactsSearchText, next))
            {
                Raise(nameof(HasContactsSearchText));
                RebuildDisplayedExternalContacts();
            }
        }
    }
    public bool HasContactsSearchText => !string.IsNullOrWhiteSpace(_contactsSearchText);
    public string ContactsEmptyText
    {
        get
        {
            // Unified empty copy with the filter-specific wording preserved ("matching", hostiles-only hint).
            string q = _contactsSearchText.Trim();
            if (q.Length > 0) return "NO CONTACTS MATCHING \"" + q.ToUpperInvariant() + "\"";
            return _hostilesOnlyFilter ? "NO TRACKED HOSTILES — SWITCH TO ALL OR ADD HANDLE ABOVE" : "NO NON-NET CONTACTS DETECTED YET";
        }
    }

    // Proximity voice: when a tracked hostile handle is detected, announce it (main window wires TTS).
    // Rate-limited per handle.
    public bool HostileVoiceAlertsEnabled
    {
        get => _hostileVoiceAlertsEnabled;
        set { if (Set(ref _hostileVoiceAlertsEnabled, value)) Raise(nameof(HostileVoiceButtonText)); }
    }
    public string HostileVoiceButtonText => _hostileVoiceAlertsEnabled ? "VOICE: ON" : "VOICE: OFF";

    /// <summary>Main window injects its narrator voice.</summary>
    public void AttachAnnouncementSpeaker(Action<string> speak) => _speakAnnouncement = speak;

    // ── CONTACTS: SYSTEM CONTACTS PANEL ──────────────────────────────
    /// <summary>
    /// Voice warning for a spotted hostile: name the handle, the station or deep space, whether they are near YOU,
    /// otherwise the first friendly near them. Per-handle rate limit (20 s) so the TTS queue never floods.
    /// </summary>
    private void SpeakHostileSpottedWarning(string handle, StarmapNode node, bool selfIsNear, string nearStr)
    {
        if (!_hostileVoiceAlertsEnabled || _isDemoMode || _speakAnnouncement == null) return;
        DateTimeOffset nowU = DateTimeOffset.UtcNow;
        // The timestamp is stored only when something is actually spoken. For example, a sighting
        // at 0 s is spoken, at 15 s it is silent, and at 21 s it is spoken again. Early returns
        // above store nothing, so turning voice back on can speak at once.
        if (_lastHostileVoiceUtc.TryGetValue(handle, out DateTimeOffset last) && nowU - last < TimeSpan.FromSeconds(20))
        {
            return;
        }
        _lastHostileVoiceUtc[handle] = nowU;
        string who = FormatHandleForSpeech(handle);
        string loc = node != null ? $"at {node.Name}" : "in deep space";
        string msg;
        if (selfIsNear) msg = $"Warning. Tracked hostile {who} detected near you {loc}.";
        else if (!string.IsNullOrWhiteSpace(nearStr))
        {
            // First friendly handle only — keep TTS short even in a crowded room.
            var first = nearStr.Split(',')[0].Trim();
            msg = $"Hostile {who} spotted {loc}, near {FormatHandleForSpeech(first)}.";
        }
        else msg = $"Hostile {who} spotted {loc}.";
        _speakAnnouncement(msg);
    }

    private static string FormatHandleForSpeech(string raw)
    {
        // TTS-friendly: underscores and hyphens become spaces.
        if (string.IsNullOrWhiteSpace(raw)) return "unknown contact";
        // For example, "RED_FOX-7" is read out as "RED FOX 7".
        return raw.Replace('_', ' ').Replace('-', ' ').Trim();
    }

    private void RebuildDisplayedExternalContacts()
    {
        // A whitespace-only query counts as no query.
        string q = _contactsSearchText.Trim();
        bool hasQuery = q.Length > 0;

        DisplayedExternalContacts.Clear();
        foreach (var contact in ExternalContacts)
        {
            // SAME SHARD drops cross-shard rows here too.
            if (_sameShardOnly && !_isDemoMode && IsCrossShard(contact.SourceShardHash)) continue;
            // HOSTILES-ONLY toggle: the CONTACTS list holds ONLY fleet-marked hostiles when ON.
            if (_hostilesOnlyFilter && !contact.IsHostile) continue;
            // A row passes the search if any one of the four fields contains the query, ignoring
            // case. The search only narrows what is left after the shard and hostile gates.
            if (hasQuery
                && !contact.PlayerName.Contains(q, StringComparison.OrdinalIgnoreCase)
                && !contact.NodeName.Contains(q, StringComparison.OrdinalIgnoreCase)
                && !contact.SystemId.Contains(q, StringComparison.OrdinalIgnoreCase)
                && !contact.ShipOrDetail.Contains(q, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            DisplayedExternalContacts.Add(contact);
        }

        Raise(nameof(HasDisplayedExternalContacts));
        Raise(nameof(ContactsEmptyText));
    }

    // CONTACTS drawer: open by default, but only shown once there are contacts (or an admin opened it empty).
    public bool ShowContactsPanel
    {
        get => _showContactsPanel;
        set
        {
            // Opening the drawer while empty is allowed for admins (they may be about to block a handle) — the drawer shows the
            // empty copy + manual-block row.
            if (value && !HasExternalContacts && CanManageHostiles) _contactsOpenedEmpty = true;
            else if (!value) _contactsOpenedEmpty = false;
            // ShowContactsOverlay is raised even when the flag is unchanged, because the overlay
            // also depends on _contactsOpenedEmpty, which the lines above may just have flipped.
            if (Set(ref _showContactsPanel, value)) Raise(nameof(ShowContactsOverlay));
            else Raise(nameof(ShowContactsOverlay));
        }
    }

    /// <summary>True while the slide-out drawer is open (contacts exist, or opened empty for an admin manual block).</summary>
    public bool ShowContactsOverlay => _showContactsPanel && (HasExternalContacts || (_contactsOpenedEmpty && CanManageHostiles));

    /// <summary>Toggle the CONTACTS drawer from the top bar.</summary>
    public void ToggleContactsPanel()
    {
        // Toggles on what is actually visible, not on the stored flag: the panel flag starts true
        // while the drawer stays hidden with no contacts, so toggling the flag would "close" a
        // drawer nobody sees.
        if (ShowContactsOverlay) { _contactsOpenedEmpty = false; ShowContactsPanel = false; return; }
        if (!HasExternalContacts && CanManageHostiles) _contactsOpenedEmpty = true;
        ShowContactsPanel = true;
    }

    /// <summary>
    /// The contact currently FOCUSED on the map.
    /// </summary>
    public StarmapExternalContactVm SelectedContact
    {
        get => _selectedContact;
        private set
        {
            // Reassigning the same contact does nothing. Otherwise at most one contact carries
            // IsSelected at a time.
            if (ReferenceEquals(_selectedContact, value)) return;
            if (_selectedContact != null) _selectedContact.IsSelected = false;
            _selectedContact = value;
            if (_selectedContact != null) _selectedContact.IsSelected = true;
            Raise(nameof(SelectedContact));
            Raise(nameof(HasSelectedContact));
        }
    }
    public bool HasSelectedContact => _selectedContact != null;

    /// <summary>
    /// Focus a specific contact: flips the map to its system if needed and signals the map to redraw.
    /// Returns the world point to focus, or null when the contact's location is unknown.
    /// </summary>
    public (double X, double Y, string NodeId)? FocusExternalContact(StarmapExternalContactVm contact)
    {
        if (contact == null) return null;
        SelectedContact = contact;
        // A contact with no sighting does not switch the map's system.
        if (!contact.IsLocationKnown)
        {
            // Watchlist handle with no sighting — selection still changes; no point to focus.
            MapDataChanged?.Invoke();
            return null;
        }
        if (!string.Equals(SelectedSystemId, contact.SystemId, StringComparison.OrdinalIgnoreCase))
        {
            SelectedSystemId = contact.SystemId;
        }

        MapDataChanged?.Invoke();
        return (contact.X, contact.Y, contact.NodeId);
    }

    /// <summary>
    /// Admin/officer path: mark any handle hostile by name, even without a local detection. Adds a
    /// watchlist row and sends a hostile marker to the relay. Names already in your own comms
    /// net are refused.
    /// </summary>
    public bool AddManualHostile(string rawHandle, out string error)
    {
        error = "";
        if (!CanManageHostiles) { error = "ADMIN ONLY"; return false; }
        if (string.IsNullOrWhiteSpace(rawHandle)) { error = "ENTER A PLAYER HANDLE"; return false; }
        // Free-text hygiene: strip whitespace/quotes, uppercase to the game's convention.
        string name = rawHandle.Trim().Trim('"', '\'', '[', ']').ToUpperInvariant();
        // Length is checked after stripping, so "[ab]" fails with only two characters left.
        if (name.Length < 3) { error = "MIN 3 CHARACTERS"; return false; }
        // Player handles never contain spaces — catches pasted free text.
        if (name.Contains(' ')) { error = "HANDLES CANNOT CONTAIN SPACES"; return false; }
        // Generic contact labels are not real handles.
        if (IsGenericContactLabel(name)) { error = "INVALID PLAYER HANDLE"; return false; }

        // Names in your own comms net are rejected before the watchlist lookup, so they are
        // refused even if already listed as a contact.
        bool inOwnNet = IsPlayerInAnyCommsNet(name);
        if (inOwnNet) { error = "PLAYER IS IN YOUR COMMS NET"; return false; }

        string stamp = _comms.SelfPlayer.DisplayName.ToUpperInvariant();
        // The lookup ignores case, so an existing row is re-marked instead of adding a duplicate.
        if (_externalContactsByName.TryGetValue(name, out var existing))
        {
            SetContactHostile(existing, true); // already on the watchlist → mark it
            return true;
        }

        // Synthetic WATCHLIST row, then marked hostile below.
        RecordExternalContactCore(name, null, "WATCHLIST", "MANUAL TRACK", stamp, UiBrushes.Red, DateTimeOffset.UtcNow, true, stamp, 0u);
        // RecordExternalContactCore is followed by a fresh lookup. If no row exists under the name
        // afterwards, the add reports false with an empty error.
        if (_externalContactsByName.TryGetValue(name, out var created))
        {
            SetContactHostile(created, true);
            return true;
        }
        return false;
    }

    public void SetContactHostile(StarmapExternalContactVm contact, bool isHostile)
    {
        // Callers without hostile rights are ignored silently: nothing changes and nothing is
        // sent.
        if (contact == null || !CanManageHostiles) return;
        string stamp = _comms.SelfPlayer.DisplayName.ToUpperInvariant();
        contact.IsHostile = isHostile;
        contact.MarkedHostileBy = isHostile ? stamp : "";
        // Re-sorted before anything else reads the list, since hostility is the primary sort key.
        SortExternalContacts();
        SyncHostileWatchlistToGameLog();
        // The node is null both when the location is unknown and when the id does not resolve in
        // the catalog. Either way the watchlist branch below is taken.
        StarmapNode node = contact.IsLocationKnown ? StarmapCatalog.GetNodeById(contact.NodeId) : null;
        if (isHostile)
        {
            // Enrich proactively: who is in range RIGHT NOW, so operators can weigh engaging vs retreat before QT.
            if (node != null)
            {
                var nearby = FindSquadmatesNearNode(node, out _);
                contact.NearbyFriendliesText = FormatHostileProximityLine(node,
                    nearby.Count > 0 ? string.Join(", ", nearby) : "");
                AddBattleLogEntry("HOSTILE MARKED", node, contact.PlayerName + " SET HOSTILE", stamp, UiBrushes.Red);
                _gameLog.PushHostileAlertToast("MARKED", "HOSTILE", contact.PlayerName + " MARKED HOSTILE",
                    $"LAST SEEN @ {node.Name} ({node.SystemId}) · SYNCED TO FLEET");
            }
            else
            {
                contact.NearbyFriendliesText = "";
                _gameLog.PushHostileAlertToast("WATCHLIST", "HOSTILE", contact.PlayerName + " ADDED TO WATCHLIST",
                    "AWAITING SIGHTING · SYNCED TO FLEET");
            }
        }
        else
        {
            contact.NearbyFriendliesText = "";
            if (node != null)
            {
                AddBattleLogEntry("HOSTILE CLEARED", node, contact.PlayerName + " CLEARED", stamp, UiBrushes.Muted);
            }
        }
        // In demo mode or while disconnected, the change stays local and nothing is queued for
        // later.
        if (!_isDemoMode && _link.IsConnected)
        {
            Guid eventId = Guid.NewGuid();
            // The id goes into the seen set before sending, so the set already holds it by the
            // time any copy of this event arrives back.
            _seenTacticalEventIds.Add(eventId);
            string detail = string.IsNullOrWhiteSpace(contact.ShipOrDetail) ? contact.PlayerName : contact.PlayerName + "|" + contact.ShipOrDetail;
            // Caps name plus detail at 62 characters and cuts from the end, so the ship part is
            // lost first. For example, a 10-character name, the separator and a 60-character
            // detail make 71 characters, and the last 9 of the detail are dropped.
            if (detail.Length > 62) detail = detail[..62];
            // A watchlist-only mark has no node, so it is sent under this fixed id. The dismiss
            // and clear paths use "unknown-space" instead, and send only the name as detail.
            var nodeId = contact.IsLocationKnown && !string.IsNullOrWhiteSpace(contact.NodeId) ? contact.NodeId : "watchlist-unseen";
            _link.SendTacticalEvent(new RelayTacticalEvent(eventId, (byte)(isHostile ? RelayTacticalEventKind.HostileMarked : RelayTacticalEventKind.HostileCleared), _comms.SelfPlayer.ShardHash,
                nodeId, detail, stamp));
        }
        RaiseContactsChanged();
        MapDataChanged?.Invoke();
    }

    public void DismissExternalContact(StarmapExternalContactVm contact, bool syncClearIfHostile = true)
    {
        if (contact == null) return;
        // Only officers/admins may remove hostiles — other contacts dismiss freely.
        if (contact.IsHostile && !CanManageHostiles) return;

        // Name, node and hostility are captured before removal because the Cleared event is sent
        // after the row is gone.
        bool wasHostile = contact.IsHostile;
        string name = contact.PlayerName;
        string nodeId = contact.NodeId;

        // The name index and the collection must change together; the index is what
        // AddManualHostile uses to find existing rows.
        _externalContactsByName.Remove(name);
        ExternalContacts.Remove(contact);
        if (ReferenceEquals(SelectedContact, contact)) SelectedContact = null;

        SyncHostileWatchlistToGameLog();

        if (wasHostile && syncClearIfHostile && !_isDemoMode && _link.IsConnected)
        {
            Guid eventId = Guid.NewGuid();
            _seenTacticalEventIds.Add(eventId);
            _link.SendTacticalEvent(new RelayTacticalEvent(eventId, (byte)RelayTacticalEventKind.HostileCleared, _comms.SelfPlayer.ShardHash,
                string.IsNullOrWhiteSpace(nodeId) ? "unknown-space" : nodeId, name, _comms.SelfPlayer.DisplayName.ToUpperInvariant()));
        }

        RaiseContactsChanged();
        MapDataChanged?.Invoke();
    }

    public void ClearExternalContacts(bool forceClearHostiles = false)
    {
        // With nothing to clear, no events are sent and no change notifications are raised.
        if (_externalContactsByName.Count == 0 && ExternalContacts.Count == 0) return;

        if (forceClearHostiles || CanManageHostiles)
        {
            // Admins: clear everything and tell the relay the hostiles are cleared.
            var hostiles = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(ExternalContacts, c => c.IsHostile));
            _externalContactsByName.Clear();
            ExternalContacts.Clear();
            SelectedContact = null;
            // A forced clear wipes hostiles locally but sends no Cleared events. In demo mode or
            // offline, nothing is sent either.
            if (!forceClearHostiles && !_isDemoMode && _link.IsConnected)
            {
                foreach (var h in hostiles)
                {
                    Guid eventId = Guid.NewGuid();
                    _seenTacticalEventIds.Add(eventId);
                    _link.SendTacticalEvent(new RelayTacticalEvent(eventId, (byte)RelayTacticalEventKind.HostileCleared, _comms.SelfPlayer.ShardHash,
                        string.IsNullOrWhiteSpace(h.NodeId) ? "unknown-space" : h.NodeId, h.PlayerName, _comms.SelfPlayer.DisplayName.ToUpperInvariant()));
                }
            }
        }
        else
        {
            // Others keep hostile watchlist rows and drop only non-hostile contacts.
            var drop = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(ExternalContacts, c => !c.IsHostile));
            foreach (var c in drop)
            {
                _externalContactsByName.Remove(c.PlayerName);
                ExternalContacts.Remove(c);
                if (ReferenceEquals(SelectedContact, c)) SelectedContact = null;
            }
        }

        // Runs on both paths: the admin path may empty the list, while the other path leaves the
        // hostile list unchanged.
        SyncHostileWatchlistToGameLog();
        RaiseContactsChanged();
        MapDataChanged?.Invoke();
    }

    /// <summary>Game Log HOSTILES row mirrors the marked hostiles.</summary>
    private void SyncHostileWatchlistToGameLog()
        => _gameLog.UpdateHostileWatchlist(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(ExternalContacts, c => c.IsHostile), c => c.PlayerName));

    /// <summary>Hostiles first, then most recently seen. Small list — sort on change only.</summary>
    private void SortExternalContacts()
    {
        // OrderBy is stable: equal keys keep their prior relative order, so only real status changes reshuffle.
        var sorted = System.Linq.Enumerable.ThenByDescending(System.Linq.Enumerable.OrderByDescending(
                ExternalContacts, c => c.IsHostile), c => c.LastSeenUtc)
            .ToList();
        // Positions are filled from the front. Every item before index i is already in place, so
        // IndexOf finds sorted[i] at i or later, and Move never disturbs settled rows. Moving
        // keeps the same row instances, so selection flags survive.
        for (int i = 0; i < sorted.Count; i++)
        {
            int index = ExternalContacts.IndexOf(sorted[i]);
            if (index >= 0 && index != i) ExternalContacts.Move(index, i);
        }
        // The displayed list is a separate filtered copy that the moves above do not touch, so it
        // is rebuilt to pick up the new order.
        RebuildDisplayedExternalContacts();
    }

    /// <summary>
    /// Proximity line: first the supplied nearby friendlies, then — when you are elsewhere in the same system —
    /// the distance and Quantum-Travel ETA from your own position.
    /// </summary>
    private string FormatHostileProximityLine(StarmapNode targetNode, string nearStr)
    {
        var parts = new List<string>(2);
        if (!string.IsNullOrWhiteSpace(nearStr)) parts.Add("NEAR: " + nearStr);

        var selfRes = StarmapCatalog.Resolve(_comms.SelfPlayer.Location);
        // Your own distance is added only when you are in the hostile's system but at a different
        // node.
        if (selfRes != null
            && string.Equals(selfRes.Node.SystemId, targetNode.SystemId, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(selfRes.Node.Id, targetNode.Id, StringComparison.OrdinalIgnoreCase))
        {
            double gm = StarmapCatalog.DistanceGm(selfRes.Node, targetNode);
            // Distances under 0.05 Gm are left out, so only the NEAR part (or nothing) remains.
            if (gm >= 0.05)
            {
                // The "s1-mil" drive profile is preferred, then the first one that is not
                // fleet-range. With neither, the distance is shown without an ETA.
                var qt = StarmapCatalog.QtDriveProfiles.FirstOrDefault(p => p.Id == "s1-mil")
                         ?? StarmapCatalog.QtDriveProfiles.FirstOrDefault(p => !p.IsFleetRange);
                string distStr = StarmapCatalog.FormatDistance(gm);
                string eta = qt != null ? StarmapCatalog.FormatQtEta(gm, qt) : "";
                parts.Add(string.IsNullOrWhiteSpace(eta) ? distStr : distStr + " (" + eta + ")");
            }
        }

        // For example, "NEAR: ALPHA" plus a distance gives "NEAR: ALPHA · <distance> (<eta>)".
        // With neither part, the result is an empty string.
        return string.Join(" · ", parts);
    }
}
