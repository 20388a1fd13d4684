/*
 * Records other players' names seen on the starmap and keeps the net filter lists in step with the
 * comms nets. Local sightings are filtered, stored through RecordExternalContactCore in a
 * name-keyed dictionary and a list capped at 50, and sent to the relay as ContactSpotted events no
 * more than once every 12 seconds per name. HandleRemoteContactSpotted parses the "NAME|TAG ·
 * DETAIL" summary built by that broadcast and runs it through the same filters and store. Contacts
 * already marked hostile take an alert path instead, with toasts, speech and nearby-squadmate
 * text. SyncNetFilters rebuilds the filter and pin-target lists only when the nets change, and it
 * keeps the user's toggles.
 */
using System.Windows.Media;
using dorvonix.Models;
using dorvonix.Relay.Protocol;
using dorvonix.Services;

namespace dorvonix;

public sealed partial class FleetStarmapViewModel : VoipObservable
{
    /// <summary>
    /// A sourceShardHash of 0 makes RecordExternalContactCore use the local player's shard instead.
    /// The remote handler calls this with isLocal false to raise hostile alerts.
    /// </summary>
    private void TryRecordExternalContact(
        string candidateName,
        StarmapNode? node,
        string eventTag,
        string shipOrDetail,
        string reporter,
        Brush accent,
        DateTimeOffset seenUtc,
        bool isLocal = true,
        uint sourceShardHash = 0)
    {
        // The name is checked again after cleaning, because removing quotes or brackets can leave
        // a generic label.
        if (node == null || IsGenericContactLabel(candidateName))
            return;

        // Example: "  [ab_cd] " trims to "[ab_cd]", then loses its brackets and becomes "AB_CD".
        var cleanName = candidateName.Trim().Trim('"', '\'', '[', ']').ToUpperInvariant();
        // Any cleaned name that contains a space is rejected, so labels made of several words
        // never become contacts.
        if (IsGenericContactLabel(cleanName) || cleanName.Contains(' '))
            return;

        if (IsLikelyAiOrNpcName(cleanName))
            return;
        if (IsPlayerInAnyCommsNet(cleanName))
            return;

        // A known hostile returns early on both branches, so hostile sightings are never broadcast
        // from here and the caller's accent is ignored.
        if (_externalContactsByName.TryGetValue(cleanName, out var existingHostile) && existingHostile.IsHostile)
        {
            if (isLocal)
            {
                HandleLocalHostileSpotted(cleanName, node, eventTag, shipOrDetail, reporter, seenUtc);
            }
            else
            {
                RecordExternalContactCore(cleanName, node, eventTag, shipOrDetail, reporter, UiBrushes.Red, seenUtc, forceHostile: true, sourceShardHash: sourceShardHash);
                // The squadmates found near the node become the proximity text. When no squadmate
                // is near, the reporter's name is used instead.
                var nearby = FindSquadmatesNearNode(node, out var reporterNear, reporter);
                var proximity = nearby.Count > 0 ? string.Join(", ", nearby) : reporter;
                if (_externalContactsByName.TryGetValue(cleanName, out var mergedContact))
                    mergedContact.NearbyFriendliesText = FormatHostileProximityLine(node, proximity);
                // When the reporter is near, the toast shows "NEAR YOU" with a warning glyph.
                // Otherwise it shows "SPOTTED" with a skull.
                _gameLog.PushHostileAlertToast(reporterNear ? "NEAR YOU" : "SPOTTED", "HOSTILE", $"{(reporterNear ? "⚠ " : "☠ ")}{cleanName} @ {node.Name} ({node.SystemId})", "NEAR: " + proximity + " · VIA " + reporter);
                SpeakHostileSpottedWarning(cleanName, node, reporterNear, proximity);
                MapDataChanged?.Invoke();
            }
            return;
        }

        RecordExternalContactCore(cleanName, node, eventTag, shipOrDetail, reporter, accent, seenUtc, forceHostile: false);

        if (isLocal && !_isDemoMode && _link.IsConnected)
        {
            var nowUtc = DateTimeOffset.UtcNow;
            // Each name has its own throttle. For example, sightings at 0s, 5s and 13s send only
            // at 0s and 13s.
            if (!_lastLocalContactBroadcastUtc.TryGetValue(cleanName, out var lastUtc) ||
                nowUtc - lastUtc >= TimeSpan.FromSeconds(12))
            {
                _lastLocalContactBroadcastUtc[cleanName] = nowUtc;
                // Past 128 tracked names, entries older than 2 minutes are pruned. The ToList call
                // copies the keys before removal. If every entry is recent, the count stays above
                // 128.
                if (_lastLocalContactBroadcastUtc.Count > 128)
                {
                    foreach (var key in _lastLocalContactBroadcastUtc
                                 .Where(kv => nowUtc - kv.Value > TimeSpan.FromMinutes(2))
                                 .Select(kv => kv.Key)
                                 .ToList())
                        _lastLocalContactBroadcastUtc.Remove(key);
                }

                var eventId = Guid.NewGuid();
                // The new id is stored in the seen-event set before the event is sent.
                _seenTacticalEventIds.Add(eventId);
                var cleanTag = string.IsNullOrWhiteSpace(eventTag) ? "CONTACT" : eventTag.Trim();
                var cleanShip = string.IsNullOrWhiteSpace(shipOrDetail) ? cleanTag : cleanTag + " · " + shipOrDetail.Trim();
                // Example summary: "ABC|CONTACT · Cutlass". The cut at 62 characters can shorten
                // the detail, or the name as well if it is very long.
                var summary = cleanName + "|" + cleanShip;
                if (summary.Length > 62)
                    summary = summary[..62];

                // ContactSpotted is the live-contact event that HandleRemoteContactSpotted handles.
                _link.SendTacticalEvent(new RelayTacticalEvent(
                    eventId,
                    (byte)RelayTacticalEventKind.ContactSpotted,
                    _comms.SelfPlayer.ShardHash,
                    node.Id,
                    summary,
                    reporter));
            }
        }
    }

    /// <summary>Live contact spotted by a remote squadmate (relay event type 10).</summary>
    private void HandleRemoteContactSpotted(RelayTacticalEvent ev, StarmapNode node)
    {
        if (node == null) return;
        var spotter = string.IsNullOrWhiteSpace(ev.Reporter) ? "FLEET" : ev.Reporter.Trim().ToUpperInvariant();
        var raw = (ev.Summary ?? "").Trim();
        var sep = raw.IndexOf('|');
        // A '|' at index 0 or no '|' at all makes the whole text the name, with an empty ship.
        var name = (sep > 0 ? raw[..sep] : raw).Trim().ToUpperInvariant();
        var ship = sep > 0 ? raw[(sep + 1)..].Trim() : "";
        if (IsGenericContactLabel(name) || name.Contains(' ') ||
            IsLikelyAiOrNpcName(name) || IsPlayerInAnyCommsNet(name))
            return;

        var tag = "CONTACT";
        var detail = ship;
        // Example: "KILL · Cutlass" gives tag KILL and detail Cutlass. Without a dot, text of up
        // to 14 characters becomes the tag only. Longer text stays as the detail under the tag
        // CONTACT.
        var dotIdx = ship.IndexOf('·');
        if (dotIdx > 0)
        {
            tag = ship[..dotIdx].Trim();
            detail = ship[(dotIdx + 1)..].Trim();
        }
        else if (!string.IsNullOrWhiteSpace(ship) && ship.Length <= 14)
        {
            tag = ship;
            detail = "";
        }

        // An event with an id sends a known hostile through the full alert path. An event with an
        // empty id only places the contact on the map while its location is unknown.
        if (_externalContactsByName.TryGetValue(name, out var existing) && existing.IsHostile)
        {
            if (ev.EventId != Guid.Empty)
            {
                TryRecordExternalContact(name, node, tag, detail, spotter, UiBrushes.Red, DateTimeOffset.UtcNow, isLocal: false, sourceShardHash: ev.ShardHash);
            }
            else if (!existing.IsLocationKnown)
            {
                RecordExternalContactCore(name, node, tag, detail, spotter, UiBrushes.Red, DateTimeOffset.UtcNow, forceHostile: true, sourceShardHash: ev.ShardHash);
                MapDataChanged?.Invoke();
            }
            return;
        }

        // Non-hostile remote sightings are shown in amber, unlike the caller-chosen accent used
        // for local ones.
        RecordExternalContactCore(name, node, tag, detail, spotter, UiBrushes.Amber, DateTimeOffset.UtcNow, sourceShardHash: ev.ShardHash);
        MapDataChanged?.Invoke();
    }

    private void RecordExternalContactCore(string cleanName, StarmapNode? node, string eventTag, string shipOrDetail, string reporter, Brush accent, DateTimeOffset seenUtc, bool forceHostile = false, string? markedBy = null, uint sourceShardHash = 0)
    {
        // If both hashes are 0, the shard is 0, and an existing contact keeps its stored shard.
        uint shard = sourceShardHash != 0 ? sourceShardHash : _comms.SelfPlayer.ShardHash;

        if (_externalContactsByName.TryGetValue(cleanName, out var existing))
        {
            // With a null node, an existing contact keeps its sighting data and only its shard,
            // hostile flag and marker may change.
            if (node != null)
            {
                existing.UpdateSighting(node, eventTag, shipOrDetail, reporter, accent, seenUtc, true);
            }
            if (shard != 0)
                existing.SourceShardHash = shard;
            if (forceHostile)
                existing.IsHostile = true;
            if (!string.IsNullOrWhiteSpace(markedBy))
                existing.MarkedHostileBy = markedBy;
            SortExternalContacts();
            if (forceHostile)
                SyncHostileWatchlistToGameLog();
        }
        else
        {
            var contact = new StarmapExternalContactVm(cleanName, node, eventTag, shipOrDetail, reporter, accent, seenUtc) { SourceShardHash = shard };
            if (forceHostile)
                contact.IsHostile = true;
            if (!string.IsNullOrWhiteSpace(markedBy))
                contact.MarkedHostileBy = markedBy;
            _externalContactsByName[cleanName] = contact;
            // The new contact is inserted at the front only for the moment, because the sort right
            // after decides its place.
            ExternalContacts.Insert(0, contact);
            SortExternalContacts();

            // Eviction removes the last non-hostile contact in sorted order, so hostiles go only
            // when all 50 are hostile. That can be the contact just added. The evicted contact
            // leaves both collections and, if it was selected, the selection.
            while (ExternalContacts.Count > 50)
            {
                var evict = ExternalContacts.LastOrDefault(c => !c.IsHostile) ?? ExternalContacts[^1];
                ExternalContacts.Remove(evict);
                _externalContactsByName.Remove(evict.PlayerName);
                if (ReferenceEquals(SelectedContact, evict))
                    SelectedContact = null;
            }

            if (forceHostile)
                SyncHostileWatchlistToGameLog();

            RaiseContactsChanged();
        }
    }

    private void SyncNetFilters()
    {
        // Current toggle states are saved by net id before the lists are cleared, so the rebuild
        // can restore them.
        var existing = NetFilters.ToDictionary(f => f.NetId, f => f.IsEnabled, StringComparer.Ordinal);
        var existingPin = PinTargetNets.ToDictionary(t => t.NetId, t => t.IsSelected, StringComparer.Ordinal);
        var selfNets = _comms.Nets.Select(n => (n.Id, n.Name.ToUpperInvariant())).ToList();
        // The stored names are upper-case, so this comparison lines up with selfNets. A change in
        // net order alone also triggers a rebuild.
        var needsRebuild = NetFilters.Count != selfNets.Count ||
                      !NetFilters.Select(f => (f.NetId, f.Name)).SequenceEqual(selfNets);
        if (!needsRebuild)
            return;

        NetFilters.Clear();
        PinTargetNets.Clear();
        foreach (var net in _comms.Nets)
        {
            var name = net.Name.ToUpperInvariant();
            var filter = new StarmapNetFilterVm(net.Id, name, net.AccentBrush, ForceRefresh);
            if (existing.TryGetValue(net.Id, out var checkedState))
                filter.IsEnabled = checkedState;
            NetFilters.Add(filter);

            var pinTarget = new StarmapPinTargetNetVm(net.Id, name, net.AccentBrush, OnPinTargetNetToggled);
            if (existingPin.TryGetValue(net.Id, out var pinSelected))
                pinTarget.SetSelectedSilent(pinSelected);
            PinTargetNets.Add(pinTarget);
        }

        // If the rebuild leaves no single net selected and all-nets is off, all-nets is switched
        // back on.
        if (!_pinTargetAllNets && !PinTargetNets.Any(t => t.IsSelected))
        {
            Set(ref _pinTargetAllNets, true, nameof(PinTargetAllNets));
            Raise(nameof(PinTargetSummaryText));
        }
        if (_link.IsConnected && !_isDemoMode && selfNets.Count > 0)
        {
            var now = DateTimeOffset.UtcNow;
            // Pin and cargo snapshots are requested together, at most once every 5 seconds, and
            // only while connected, outside demo mode and with at least one net.
            if (now - _lastPinSnapshotRequestUtc > TimeSpan.FromSeconds(5))
            {
                _lastPinSnapshotRequestUtc = now;
                _link.SendStarmapPin(RelayStarmapPinAction.SnapshotRequest, default);
                _link.SendCargoRoute(RelayCargoRouteAction.SnapshotRequest, default);
            }
        }
    }
}
