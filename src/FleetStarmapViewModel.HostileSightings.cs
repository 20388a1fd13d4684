/*
 * Turns game-log activity, a clipboard location beacon and hostile events relayed from other
 * pilots into starmap pings, battle-log entries, watchlist contacts, alert toasts, voice warnings
 * and outgoing relay events. ObserveLocalGameLogContacts is the entry point. It drains queued
 * hostile sightings and aggressor attacks, walks QT and combat warnings newer than two stored
 * watermarks, and finally polls the beacon. Local sightings, local aggression and remote sync all
 * record hostiles through RecordExternalContactCore. They share helpers that reject generic labels
 * and friendly pilots. Pings are capped at 20 with a 15-second duplicate window, and both local
 * hostile handlers share one 8-second cooldown per handle.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using dorvonix.Models;
using dorvonix.Relay.Protocol;
using dorvonix.Services;

namespace dorvonix;

public sealed partial class FleetStarmapViewModel : VoipObservable
{
    /// <summary>
    /// Processes everything new from the game log in one pass. Nothing is drained or advanced in
    /// demo mode or while the log is disconnected, so queued items wait for the next call.
    /// </summary>
    private void ObserveLocalGameLogContacts()
    {
        if (_isDemoMode || !_gameLog.IsConnected)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        VoipPlayerVm self = _comms.SelfPlayer;
        StarmapResolution locationResolution = StarmapCatalog.Resolve(self.Location);
        // Takes the two-bit field at bits 3–4 of ContextFlags. When it equals 2 or 3, sightings,
        // attacks, QT and combat callouts are suppressed, though the watermarks still advance. For
        // example, flags 16 gives 16 >> 3 = 2, then 2 & 3 = 2, so callouts are suppressed.
        bool isSiegedOrCritical = ((self.ContextFlags >> 3) & 3) is 2 or 3;
        // The armistice check matches the "ARM" space tag or a resolved, non-departed node listed
        // in ArmisticeMajorHubIds. It only silences QT arrival pings, log entries and relays
        // further down.
        bool inArmisticeZone = string.Equals(self.SpaceTagText, "ARM", StringComparison.OrdinalIgnoreCase)
                               || locationResolution is { IsDeparted: false } && ArmisticeMajorHubIds.Contains(locationResolution.Node.Id);
        bool canCallHostiles = !isSiegedOrCritical;

        // Draining happens even when callouts are blocked, so hits queued during that time are
        // discarded rather than held for later.
        IReadOnlyList<HostileSightingEvent> hostileHits = _gameLog.DrainHostileSightings();
        if (canCallHostiles && hostileHits.Count > 0)
        {
            string selfName = self.DisplayName.ToUpperInvariant();
            foreach (HostileSightingEvent hit in hostileHits)
            {
                // The node is null when the location did not resolve, and the handlers then label
                // the sighting DEEP SPACE.
                HandleLocalHostileSpotted(hit.Handle, locationResolution?.Node, hit.EventTag, hit.ShipOrDetail, selfName, hit.TimestampUtc);
            }
        }

        IReadOnlyList<AggressorAttackEvent> aggressorAttacks = _gameLog.DrainAggressorAttacks();
        if (canCallHostiles && aggressorAttacks.Count > 0)
        {
            string selfName = self.DisplayName.ToUpperInvariant();
            foreach (AggressorAttackEvent attack in aggressorAttacks)
            {
                HandleLocalAutoHostileAggression(attack.AttackerHandle, locationResolution?.Node, attack.AttackTag,
                    attack.VictimLabel, attack.WeaponOrDetail, selfName, attack.TimestampUtc);
            }
        }

        // Keeps only warnings newer than the watermark and orders them oldest first, so the
        // watermark finishes at the newest one handled. Warnings with a blank pilot label are
        // dropped here and never move the watermark.
        List<QtVicinityWarningVm> orderedQtWarnings = _gameLog.QtVicinityWarnings
            .Where(w => w.CreatedUtc > _lastObservedQtVicinityUtc && !string.IsNullOrWhiteSpace(w.PilotLabel))
            .OrderBy(w => w.CreatedUtc)
            .ToList();

        foreach (QtVicinityWarningVm qt in orderedQtWarnings)
        {
            // The watermark advances before any continue below, so a suppressed warning is not
            // reconsidered on the next pass.
            if (qt.CreatedUtc > _lastObservedQtVicinityUtc)
            {
                _lastObservedQtVicinityUtc = qt.CreatedUtc;
            }

            // The contact is recorded even inside an armistice zone. Only the ping, log entry and
            // relay after the next check are skipped there.
            if (canCallHostiles && !IsGenericContactLabel(qt.PilotLabel) && locationResolution is { } locRes)
            {
                TryRecordExternalContact(
                    qt.PilotLabel,
                    locRes.Node,
                    "QT EXIT",
                    qt.ShipName,
                    self.DisplayName.ToUpperInvariant(),
                    UiBrushes.Amber,
                    qt.CreatedUtc,
                    isLocal: true);
            }

            if (!canCallHostiles || inArmisticeZone)
            {
                continue;
            }

            if (IsLikelyAiOrNpcName(qt.PilotLabel) || IsLikelyAiOrNpcName(qt.ShipName))
            {
                continue;
            }

            // Builds the QT summary. Pilot "RAVEN" with ship "CUTLASS" gives "RAVEN · CUTLASS QT
            // ARRIVAL". A generic pilot with a blank ship gives "CONTACT QT ARRIVAL".
            // TryRecordContactsFromSummary parses this shape back using " · " and "QT ARRIVAL".
            string qtPilotPrefix = IsGenericContactLabel(qt.PilotLabel) ? "" : qt.PilotLabel + " · ";
            string qtSummary = string.IsNullOrWhiteSpace(qt.ShipName)
                ? qtPilotPrefix + "CONTACT QT ARRIVAL"
                : qtPilotPrefix + qt.ShipName + " QT ARRIVAL";
            string qtCleanReporter = self.DisplayName.ToUpperInvariant();
            // Only the map label is cut to 12 characters. The battle log and the relay keep the
            // full uppercase name.
            string qtLabel = qtCleanReporter.Length > 12 ? qtCleanReporter[..12] : qtCleanReporter;

            if (locationResolution is { } qtLoc)
            {
                AddContactPing(qtLoc.Node, "CONTACT QT · " + qtLabel, UiBrushes.Amber, now);
                AddBattleLogEntry("CONTACT QT", qtLoc.Node, qtSummary, qtCleanReporter, UiBrushes.Amber);
            }

            if (_link.IsConnected)
            {
                // The new id is added to _seenTacticalEventIds before the event is sent.
                Guid relayEventId = Guid.NewGuid();
                _seenTacticalEventIds.Add(relayEventId);
                // An unresolved location is sent as the node id "unknown-space".
                _link.SendTacticalEvent(new RelayTacticalEvent(
                    relayEventId,
                    (byte)RelayTacticalEventKind.HostileQt,
                    self.ShardHash,
                    locationResolution?.Node.Id ?? "unknown-space",
                    qtSummary,
                    qtCleanReporter));
            }
        }

        // Uses the same watermark pattern as the QT warnings, keyed on a separate timestamp.
        // Warnings with a blank summary are skipped without moving it.
        List<CombatVicinityWarningVm> orderedCombatWarnings = _gameLog.CombatVicinityWarnings
            .Where(w => w.CreatedUtc > _lastObservedCombatVicinityUtc && !string.IsNullOrWhiteSpace(w.Summary))
            .OrderBy(w => w.CreatedUtc)
            .ToList();
        foreach (CombatVicinityWarningVm combat in orderedCombatWarnings)
        {
            if (combat.CreatedUtc > _lastObservedCombatVicinityUtc)
            {
                _lastObservedCombatVicinityUtc = combat.CreatedUtc;
            }

            if (!canCallHostiles)
            {
                continue;
            }

            // A kill credited to me.
            bool isKillEvent = combat.Category.Contains("KILL", StringComparison.OrdinalIgnoreCase);
            bool selfInvolved = isKillEvent && string.Equals(combat.AffiliationText, "YOU", StringComparison.OrdinalIgnoreCase);

            // This check only applies to non-kill events. A kill line always takes one of the two
            // kill branches below.
            bool isNonCombatOrUncertainCauseKill = !isKillEvent && IsNonCombatOrUncertainCause(combat.Detail);
            string cleanCauseChip = ExtractCauseLabel(combat.Detail);
            string knownKiller = ExtractKillerLabel(combat.Detail);
            // Removes the status suffixes so FormatWhoKilledWho can add its own verb without
            // doubling the status.
            string victimForFormat = combat.Summary
                .Replace(" (DESTROYED)", "", StringComparison.OrdinalIgnoreCase)
                .Replace(" (SOFT DEATH)", "", StringComparison.OrdinalIgnoreCase)
                .Trim();

            string effectiveTag;
            RelayTacticalEventKind effectiveKind;
            System.Windows.Media.Brush effAccent;

            string combatSummary;

            // The branches are chosen in order: a kill credited to self, any other kill, a
            // non-combat or uncertain cause, then plain combat. Each branch sets the tag, relay
            // kind, accent brush and summary.
            if (selfInvolved)
            {
                bool isAiCase = IsLikelyAiOrNpcName(victimForFormat);
                bool isShipCase = combat.Category.Contains("SHIP", StringComparison.OrdinalIgnoreCase);

                // The NPC test is checked before the SHIP category. An NPC victim in a SHIP KILL
                // line is therefore reported as AI KILL, the only case that uses the Kill relay
                // kind.
                if (isAiCase)
                {
                    effectiveTag = "AI KILL"; effectiveKind = RelayTacticalEventKind.Kill; effAccent = UiBrushes.Amber;
                }
                else if (isShipCase)
                {
                    effectiveTag = "SHIP KILL"; effectiveKind = RelayTacticalEventKind.ShipKill; effAccent = UiBrushes.Amber;
                }
                else
                {
                    effectiveTag = "PVP KILL"; effectiveKind = RelayTacticalEventKind.PvpKill; effAccent = UiBrushes.Red;
                }

                // When the detail names no killer, the credit falls back to the local player's own
                // name.
                string killerForFormat = !string.IsNullOrEmpty(knownKiller)
                    ? knownKiller
                    : self.DisplayName.ToUpperInvariant();

                string victimFinal = victimForFormat;

                // A bare ship name without parentheses is rewritten as "UNKNOWN (ship)", so the
                // victim side still holds a pilot slot.
                if (!isAiCase && !victimForFormat.Contains('(') && IsLikelyShipName(victimForFormat))
                {
                    victimFinal = "UNKNOWN (" + victimForFormat + ")";
                }

                combatSummary = FormatWhoKilledWho(victimFinal, killerForFormat, "DESTROYED");

                // Only PvP kills whose summary has no parentheses get the victim's ship appended
                // from the detail.
                if (effectiveKind == RelayTacticalEventKind.PvpKill && !combatSummary.Contains('('))
                {
                    string shipForVictim = ExtractVictimShipFromDetail(combat.Detail);
                    if (!string.IsNullOrEmpty(shipForVictim))
                    {
                        string shipSuffix = " (" + shipForVictim + ")";
                        // The ship is appended whole when the result stays within the 62-character
                        // relay limit.
                        if (combatSummary.Length + shipSuffix.Length <= 62)
                        {
                            combatSummary += shipSuffix;
                        }
                        else if (combatSummary.Length < 54)
                        {
                            // Otherwise the ship is shortened to fill up to 62 characters. A
                            // 50-character summary leaves 62 - 50 - 3 = 9, so "ANVIL CARRACK"
                            // becomes "ANVIL CAR" and the result is 62 long. Summaries of 54 or
                            // more get no suffix.
                            int avail = 62 - combatSummary.Length - 3;
                            avail = Math.Max(3, avail);
                            string trimmedShip = shipForVictim.Substring(0, Math.Min(shipForVictim.Length, avail)).Trim();
                            combatSummary = combatSummary + " (" + trimmedShip + ")";
                        }
                    }
                }
            }
            else if (isKillEvent)
            {
                // Kills not credited to self are always relayed as Alert with an amber accent,
                // tagged AI COMBAT or COMBAT.
                effectiveTag = IsLikelyAiOrNpcName(victimForFormat)
                    ? "AI COMBAT" : "COMBAT";
                effectiveKind = RelayTacticalEventKind.Alert;
                effAccent = UiBrushes.Amber;

                // Standardized formatting: what happened (victim) first, then who / what caused it (killer).
                string rawKiller = ExtractKillerLabel(combat.Detail);
                string rawVictim = combat.Summary
                    .Replace(" (DESTROYED)", "", StringComparison.OrdinalIgnoreCase)
                    .Replace(" (SOFT DEATH)", "", StringComparison.OrdinalIgnoreCase)
                    .Trim();
                combatSummary = FormatWhoKilledWho(rawVictim, rawKiller, "DESTROYED");
            }
            else if (isNonCombatOrUncertainCauseKill)
            {
                // A non-combat or uncertain cause uses "→" as the verb. It appends the extracted
                // cause chip, or "(DESTROYED)" when no cause was found.
                effectiveTag = "ALERT"; effectiveKind = RelayTacticalEventKind.Alert; effAccent = UiBrushes.Amber;

                string whoWhat = FormatWhoKilledWho(victimForFormat, knownKiller, "→");
                combatSummary = string.IsNullOrEmpty(cleanCauseChip) ? whoWhat + " (DESTROYED)" : whoWhat + " (" + cleanCauseChip + ")";
            }
            else
            {
                // Plain combat counts as AI when either the victim or the raw detail looks like an
                // NPC. That case becomes an amber Alert; otherwise it is a red Combat event.
                bool isAiSummary = IsLikelyAiOrNpcName(victimForFormat) || IsLikelyAiOrNpcName(combat.Detail);
                effectiveTag = isAiSummary ? "AI COMBAT" : "COMBAT";
                effectiveKind = isAiSummary ? RelayTacticalEventKind.Alert : RelayTacticalEventKind.Combat;
                effAccent = isAiSummary ? UiBrushes.Amber : UiBrushes.Red;

                string fmtSummary = FormatWhoKilledWho(victimForFormat, knownKiller, "DESTROYED");
                combatSummary = string.IsNullOrEmpty(cleanCauseChip) ? fmtSummary : fmtSummary + " (" + cleanCauseChip + ")";
            }

            // Ensure we stay within bounds, respecting existing parens if truncating.
            if (combatSummary.Length > 62)
            {
                // If the 62-character cut leaves an unclosed "(", the text is cut to 61 characters
                // and closed with ")". A 70-character summary whose "(" sits at index 50 therefore
                // ends as the first 61 characters plus ")".
                string candidate = combatSummary.Substring(0, 62).TrimEnd();
                if (candidate.LastIndexOf('(') > candidate.LastIndexOf(')'))
                {
                    candidate = candidate.Substring(0, Math.Min(candidate.Length, 61)).TrimEnd() + ")";
                }
                combatSummary = candidate;
            }

            // Always reporter self for map labeling.
            string combatCleanReporter = self.DisplayName.ToUpperInvariant();
            // The map label is truncated to 12 characters, as in the QT path.
            string combatLabel = combatCleanReporter.Length > 12 ? combatCleanReporter[..12] : combatCleanReporter;


            // Only AI KILL carries the Kill kind, so this hides map pings for AI kills when
            // _showAiKills is off. The battle-log entry and relay still happen.
            bool suppressAiPing = !_showAiKills && effectiveKind == RelayTacticalEventKind.Kill;

            AddBattleLogEntry(effectiveTag, locationResolution?.Node, combatSummary, combatCleanReporter, effAccent);
            if (locationResolution is { } combatLoc)
            {
                if (!suppressAiPing)
                {
                    AddContactPing(combatLoc.Node, effectiveTag + " · " + combatLabel, effAccent, now);
                }

                // AI KILL never seeds contacts, even when its ping is shown.
                if (!suppressAiPing && effectiveTag != "AI KILL")
                {
                    // A killer named in the detail is recorded directly. The summary parse below
                    // may then record both sides of the formatted line.
                    if (!string.IsNullOrWhiteSpace(knownKiller))
                    {
                        TryRecordExternalContact(
                            knownKiller,
                            combatLoc.Node,
                            effectiveTag,
                            combatSummary,
                            combatCleanReporter,
                            effAccent,
                            combat.CreatedUtc,
                            isLocal: true);
                    }
                    TryRecordContactsFromSummary(
                        combatSummary,
                        combatLoc.Node,
                        effectiveTag,
                        combatCleanReporter,
                        effAccent,
                        combat.CreatedUtc,
                        isLocal: true);
                }
            }

            // Every combat warning that passes the callout gate ends in one relay event, sent
            // whether or not a node resolved.
            Guid combatRelayId = Guid.NewGuid();
            _seenTacticalEventIds.Add(combatRelayId);
            _link.SendTacticalEvent(new RelayTacticalEvent(
                combatRelayId,
                (byte)effectiveKind,
                self.ShardHash,
                locationResolution?.Node.Id ?? "unknown-space",
                combatSummary,
                combatCleanReporter));
        }

        // The beacon is polled regardless of the callout gate or armistice state. It only acts
        // when the feature is enabled and the clipboard poll returns a reading.
        if (_enableShowLocationBeacon && _showLocationBeacon.TryPollClipboard(self.Location, out ShowLocationReading? reading) && reading is not null)
        {
            // FallbackLifeState 2 or 3 selects the MEDEVAC variant: pin kind 8, the medevac brush
            // and the Casualty relay kind. Any other value gives RECON with pin kind 7 and the
            // Alert kind.
            bool isMedevac = self.FallbackLifeState is 2 or 3;
            byte beaconPinKind = isMedevac ? (byte)8 : (byte)7;
            // Pilots who can manage pins set a pin instead. Everyone else gets a local ping, a log
            // entry and, when linked, a relay broadcast.
            if (CanManagePins)
            {
                SetPin(reading.ResolvedNodeId, beaconPinKind, reading.ShortCoordLabel);
            }
            else
            {
                string beaconSummary = (isMedevac ? "MEDEVAC" : "RECON") + " " + reading.ShortCoordLabel;
                // The ping and log entry need the node to exist in the catalog. The relay is still
                // sent with the raw node id when it does not.
                StarmapNode? beaconNode = StarmapCatalog.GetNodeById(reading.ResolvedNodeId);
                if (beaconNode is not null)
                {
                    System.Windows.Media.SolidColorBrush beaconBrush = isMedevac ? MedevacBrush : ReconBrush;
                    AddContactPing(beaconNode, isMedevac ? "MEDEVAC" : "RECON", beaconBrush, now);
                    AddBattleLogEntry(isMedevac ? "MEDEVAC" : "RECON", beaconNode, beaconSummary, self.DisplayName.ToUpperInvariant(), beaconBrush);
                }
                if (_link.IsConnected)
                {
                    _link.SendTacticalEvent(new RelayTacticalEvent(
                        Guid.NewGuid(),
                        isMedevac ? (byte)RelayTacticalEventKind.Casualty : (byte)RelayTacticalEventKind.Alert,
                        self.ShardHash,
                        reading.ResolvedNodeId,
                        beaconSummary,
                        self.DisplayName.ToUpperInvariant()));
                }
            }
        }
    }

    /// <summary>
    /// Adds a map ping unless one with the same node id and label was created less than 15 seconds
    /// ago, compared case-insensitively. New pings are appended, so trimming from index 0 drops the
    /// oldest once there are more than 20.
    /// </summary>
    private void AddContactPing(StarmapNode node, string label, System.Windows.Media.Brush brush, DateTimeOffset now)
    {
        if (_pings.Any(p => string.Equals(p.NodeId, node.Id, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(p.Label, label, StringComparison.OrdinalIgnoreCase) &&
            (now - p.CreatedUtc) < TimeSpan.FromSeconds(15)))
        {
            return;
        }

        _pings.Add(new ContactPingRecord(node.SystemId, node.Id, node.X, node.Y, label, brush, now));
        while (_pings.Count > 20)
        {
            _pings.RemoveAt(0);
        }
    }

    /// <summary>
    /// Iterates backwards so RemoveAt does not skip the next contact. Outside demo mode it drops
    /// contacts who turned out to be friendly pilots and clears the selection if it pointed at one.
    /// For the rest it refreshes the age and recomputes the NEAR line of hostile contacts with a
    /// known location.
    /// </summary>
    private void RefreshExternalContactAges(DateTimeOffset now)
    {
        bool contactsChanged = false;
        for (int i = ExternalContacts.Count - 1; i >= 0; i--)
        {
            StarmapExternalContactVm contact = ExternalContacts[i];
            if (!_isDemoMode && IsPlayerInAnyCommsNet(contact.PlayerName))
            {
                _externalContactsByName.Remove(contact.PlayerName);
                ExternalContacts.RemoveAt(i);
                if (ReferenceEquals(SelectedContact, contact))
                {
                    SelectedContact = null;
                }

                contactsChanged = true;
                continue;
            }

            contact.RefreshAge(now);

            // Refresh the NEAR: line on every tick.
            if (contact.IsHostile && contact.IsLocationKnown && !_isDemoMode)
            {
                StarmapNode? hostileNode = StarmapCatalog.GetNodeById(contact.NodeId);
                if (hostileNode is not null)
                {
                    List<string> squadmates = FindSquadmatesNearNode(hostileNode, out _);
                    contact.NearbyFriendliesText = FormatHostileProximityLine(hostileNode, squadmates.Count > 0 ? string.Join(", ", squadmates) : "");
                }
            }
        }

        // Watchlist sync and change events fire only when a contact was removed. Age and NEAR text
        // updates alone do not raise them here.
        if (contactsChanged)
        {
            SyncHostileWatchlistToGameLog();
            RaiseContactsChanged();
            MapDataChanged?.Invoke();
        }
    }

    /// <summary>
    /// Log-driven hostile aggression: an attack line from the game log names the attacker, who is
    /// recorded as hostile, pinged, logged, announced and relayed to the fleet.
    /// </summary>
    private void HandleLocalAutoHostileAggression(string attackerHandle, StarmapNode? node, string attackTag, string victimLabel,
        string weaponOrDetail, string selfName, DateTimeOffset seenUtc)
    {
        // Normalizes the attacker handle, so "  [Raven_01] " becomes "RAVEN_01". Handles
        // containing a space, generic labels, NPC-looking names and friendly pilots are ignored.
        string handle = attackerHandle.Trim().Trim('"', '\'', '[', ']').ToUpperInvariant();
        if (IsGenericContactLabel(handle) || handle.Contains(' ') || IsLikelyAiOrNpcName(handle)
            || IsPlayerInAnyCommsNet(handle))
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // This cooldown dictionary is shared with HandleLocalHostileSpotted and keyed by the
        // normalized handle. It is stamped with the current clock rather than the log timestamp.
        if (_lastLocalHostileSpottedUtc.TryGetValue(handle, out DateTimeOffset lastSeen)
            && now - lastSeen < TimeSpan.FromSeconds(8))
        {
            return;
        }
        _lastLocalHostileSpottedUtc[handle] = now;

        // Keeps an existing hostile marker's name. Only new or unmarked contacts are credited to
        // "AUTO (COMBAT)".
        string markedBy = _externalContactsByName.TryGetValue(handle, out StarmapExternalContactVm? existing)
                          && existing.IsHostile
                          && !string.IsNullOrWhiteSpace(existing.MarkedHostileBy)
            ? existing.MarkedHostileBy!
            : "AUTO (COMBAT)";
        // Builds the detail text. Tag "ATTACKED", victim "YOU" and weapon "LASER" give "ATTACKED
        // YOU · LASER". Without a weapon it is just the tag and victim, trimmed.
        string detail = string.IsNullOrWhiteSpace(weaponOrDetail)
            ? (attackTag + " " + victimLabel).Trim()
            : $"{attackTag} {victimLabel} · {weaponOrDetail}".Trim();

        RecordExternalContactCore(handle, node, "AUTO-HOSTILE", detail, selfName,
            UiBrushes.Red, seenUtc, forceHostile: true, markedBy: markedBy, sourceShardHash: 0);

        // With no node, the nearby-friendlies list is just YOU.
        var squadmates = node is not null
            ? FindSquadmatesNearNode(node, out _, "YOU")
            : ["YOU"];
        var friendlyLabel = squadmates.Count > 0 ? string.Join(", ", squadmates) : "YOU";
        // The NEAR line is set after recording, because the contact may have just been created by
        // RecordExternalContactCore.
        if (_externalContactsByName.TryGetValue(handle, out StarmapExternalContactVm? marked))
        {
            marked.NearbyFriendliesText = node is not null
                ? FormatHostileProximityLine(node, friendlyLabel)
                : "NEAR: " + friendlyLabel;
        }

        var nodeLabel = node is not null ? node.Name + " (" + node.SystemId + ")" : "DEEP SPACE";
        if (node is not null)
        {
            AddContactPing(node, "☠ HOSTILE · " + handle, UiBrushes.Red, now);
        }
        AddBattleLogEntry("AUTO-HOSTILE", node, $"{handle} ({detail}) · NEAR: {friendlyLabel}", selfName, UiBrushes.Red);
        _gameLog.PushHostileAlertToast("NEAR YOU", "HOSTILE", $"⚠ AUTO-HOSTILE: {handle} ({attackTag})", $"AT {nodeLabel} · {detail} · NEAR: {friendlyLabel}");
        SpeakHostileSpottedWarning(handle, node, selfIsNear: true, friendlyLabel);

        if (!_isDemoMode && _link.IsConnected)
        {
            Guid relayEventId = Guid.NewGuid();
            _seenTacticalEventIds.Add(relayEventId);
            // The relay summary is "handle|detail", cut to 62 characters.
            // HandleRemoteHostileSyncEvent splits it at the first pipe.
            string relaySummary = handle + "|" + detail;
            if (relaySummary.Length > 62)
            {
                relaySummary = relaySummary[..62];
            }
            _link.SendTacticalEvent(new RelayTacticalEvent(
                relayEventId,
                (byte)RelayTacticalEventKind.HostileAutoMarked,
                _comms.SelfPlayer.ShardHash,
                node?.Id ?? "unknown-space",
                relaySummary,
                selfName));
        }

        MapDataChanged?.Invoke();
    }

    /// <summary>
    /// Local hostile sighting from the game log: records, pings, logs, announces and relays the
    /// handle. Shares an 8 s dedup with <see cref="HandleLocalAutoHostileAggression"/>.
    /// </summary>
    private void HandleLocalHostileSpotted(string handle, StarmapNode? node, string eventTag, string shipOrDetail,
        string selfName, DateTimeOffset seenUtc)
    {
        // Unlike the aggression path, only whitespace is trimmed. Blank and friendly names are the
        // only ones rejected.
        string clean = handle.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(clean) || IsPlayerInAnyCommsNet(clean))
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        if (_lastLocalHostileSpottedUtc.TryGetValue(clean, out DateTimeOffset lastSeen)
            && now - lastSeen < TimeSpan.FromSeconds(8))
        {
            return;
        }

        _lastLocalHostileSpottedUtc[clean] = now;

        // markedBy is passed as null, so a sighting is not credited to any marker here.
        RecordExternalContactCore(clean, node, eventTag, shipOrDetail, selfName, UiBrushes.Red, seenUtc,
            forceHostile: true, markedBy: null, sourceShardHash: 0);

        var hostileSquadmates = node is not null
            ? FindSquadmatesNearNode(node, out _, "YOU")
            : ["YOU"];
        string hostileNear = hostileSquadmates.Count > 0 ? string.Join(", ", hostileSquadmates) : "YOU";
        if (_externalContactsByName.TryGetValue(clean, out StarmapExternalContactVm? marked))
        {
            marked.NearbyFriendliesText = node is not null
                ? FormatHostileProximityLine(node, hostileNear)
                : "NEAR: " + hostileNear;
        }

        string detailSuffix = string.IsNullOrWhiteSpace(shipOrDetail) ? "" : " · " + shipOrDetail;
        string nodeLabel = node is not null ? node.Name + " (" + node.SystemId + ")" : "DEEP SPACE";

        if (node is not null)
        {
            AddContactPing(node, "☠ HOSTILE · " + clean, UiBrushes.Red, now);
        }

        AddBattleLogEntry("HOSTILE SPOTTED", node, $"{clean} ({eventTag}){detailSuffix} · NEAR: {hostileNear}", selfName, UiBrushes.Red);
        _gameLog.PushHostileAlertToast("NEAR YOU", "HOSTILE", $"⚠ {clean} ({eventTag})", $"AT {nodeLabel}{detailSuffix} · NEAR: {hostileNear}");
        SpeakHostileSpottedWarning(clean, node, selfIsNear: true, hostileNear);

        if (!_isDemoMode && _link.IsConnected)
        {
            Guid relayEventId = Guid.NewGuid();
            _seenTacticalEventIds.Add(relayEventId);
            // When no ship or detail was given, the event tag fills the detail half of the relay
            // summary.
            string detailSummary = string.IsNullOrWhiteSpace(shipOrDetail) ? eventTag : shipOrDetail;
            string relaySummary = clean + "|" + detailSummary;
            if (relaySummary.Length > 62)
            {
                relaySummary = relaySummary[..62];
            }

            _link.SendTacticalEvent(new RelayTacticalEvent(
                relayEventId,
                (byte)RelayTacticalEventKind.HostileSpotted,
                _comms.SelfPlayer.ShardHash,
                node?.Id ?? "unknown-space",
                relaySummary,
                selfName));
        }

        MapDataChanged?.Invoke();
    }

    /// <summary>
    /// Hostile mark/clear/sighting relayed from another pilot — adopted into the local watchlist so the
    /// map and log follow it. Generic labels and friendly pilots are ignored.
    /// </summary>
    private void HandleRemoteHostileSyncEvent(RelayTacticalEvent ev, StarmapNode? node)
    {
        // A blank reporter is shown as "FLEET".
        string reporter = string.IsNullOrWhiteSpace(ev.Reporter) ? "FLEET" : ev.Reporter.Trim().ToUpperInvariant();
        string summaryText = (ev.Summary ?? "").Trim();
        int pipeIdx = summaryText.IndexOf('|');
        // Splits the relayed summary at the first pipe: "RAVEN|ATTACKED YOU" gives name RAVEN and
        // detail "ATTACKED YOU". With no pipe, or a pipe at index 0, the whole summary is taken as
        // the name and the detail is empty.
        string remoteName = (pipeIdx > 0 ? summaryText[..pipeIdx] : summaryText).Trim().ToUpperInvariant();
        string remoteDetail = pipeIdx > 0 ? summaryText[(pipeIdx + 1)..].Trim() : "";

        if (IsGenericContactLabel(remoteName) || IsPlayerInAnyCommsNet(remoteName))
        {
            return;
        }

        // A clear only affects a contact that already exists, and it never creates one. The
        // battle-log entry is written only when the event carries a resolvable node.
        if (ev.Kind == (byte)RelayTacticalEventKind.HostileCleared)
        {
            if (_externalContactsByName.TryGetValue(remoteName, out StarmapExternalContactVm? clearedMarked))
            {
                clearedMarked.IsHostile = false;
                clearedMarked.MarkedHostileBy = "";
                clearedMarked.NearbyFriendliesText = "";
                SortExternalContacts();
                SyncHostileWatchlistToGameLog();
                if (node is not null)
                {
                    AddBattleLogEntry("HOSTILE CLEARED", node, remoteName + " CLEARED BY " + reporter, reporter, UiBrushes.Muted);
                }

                MapDataChanged?.Invoke();
            }

            return;
        }

        // Events without a node, or sent with node id "watchlist-unseen", only update the
        // watchlist and do not place the hostile on the map.
        bool watchlistOnly = node is null || string.Equals(ev.NodeId, "watchlist-unseen", StringComparison.OrdinalIgnoreCase);
        var now = DateTimeOffset.UtcNow;

        bool alreadyHostile = _externalContactsByName.TryGetValue(remoteName, out StarmapExternalContactVm? existing)
                              && existing.IsHostile;
        bool isAutoHostile = ev.Kind == (byte)RelayTacticalEventKind.HostileAutoMarked;
        // An empty event id is treated as an echo relay. The contact is still recorded, but its
        // log entries, toasts and voice warnings are skipped.
        bool legacyEchoRelay = ev.EventId == Guid.Empty;
        // Chooses the marker label. Auto marks keep an existing marker or use "AUTO (COMBAT)",
        // explicit marks credit the reporter, and sightings pass null.
        string? markerLabel = isAutoHostile
            ? (alreadyHostile && !string.IsNullOrWhiteSpace(existing?.MarkedHostileBy)
                ? existing!.MarkedHostileBy
                : "AUTO (COMBAT)")
            : ev.Kind == (byte)RelayTacticalEventKind.HostileMarked
                ? reporter
                : null;

        // Picks the log tag in order: an auto mark, a sighting, watchlist-only, then an explicit
        // mark on a node.
        string postTag = isAutoHostile ? "AUTO-HOSTILE"
            : ev.Kind == (byte)RelayTacticalEventKind.HostileSpotted ? "HOSTILE SPOTTED"
            : watchlistOnly ? "WATCHLIST" : "HOSTILE MARKED";
        RecordExternalContactCore(remoteName, watchlistOnly ? null : node, postTag, remoteDetail, reporter,
            UiBrushes.Red, now, forceHostile: true, markedBy: markerLabel, sourceShardHash: ev.ShardHash);

        if (watchlistOnly || node is null)
        {
            // A watchlist toast is shown only for a new explicit mark. Repeat marks of an already
            // hostile name stay silent.
            if (ev.Kind == (byte)RelayTacticalEventKind.HostileMarked && !alreadyHostile && !legacyEchoRelay)
            {
                _gameLog.PushHostileAlertToast("WATCHLIST", "HOSTILE", remoteName + " ADDED TO WATCHLIST", "BY " + reporter + " · AWAITING FIRST SIGHTING");
            }
            else if ((ev.Kind == (byte)RelayTacticalEventKind.HostileSpotted || isAutoHostile) && !legacyEchoRelay)
            {
                string detailSuffix = string.IsNullOrWhiteSpace(remoteDetail) ? "" : " · " + remoteDetail;
                string prefix = isAutoHostile ? "AUTO-HOSTILE" : "HOSTILE SPOTTED";
                AddBattleLogEntry(prefix, null, $"{remoteName} @ DEEP SPACE{detailSuffix} · NEAR: {reporter}", reporter, UiBrushes.Red);
                _gameLog.PushHostileAlertToast(isAutoHostile ? "AUTO-HOSTILE" : "SPOTTED", "HOSTILE",
                    (isAutoHostile ? "⚠ AUTO-HOSTILE: " : "☠ ") + remoteName + " @ DEEP SPACE",
                    "NEAR: " + reporter + detailSuffix);
                SpeakHostileSpottedWarning(remoteName, null, selfIsNear: false, reporter);
            }

            MapDataChanged?.Invoke();
            return;
        }

        // Looks up friendlies near the node, passing the reporter. When the lookup returns nobody,
        // the reporter alone is used as the NEAR label.
        List<string> hostileFriendlyNames = FindSquadmatesNearNode(node, out bool squadmatesNear, reporter);
        string friendlyLabelForKind = hostileFriendlyNames.Count > 0 ? string.Join(", ", hostileFriendlyNames) : reporter;
        if (_externalContactsByName.TryGetValue(remoteName, out StarmapExternalContactVm? marked))
        {
            marked.NearbyFriendliesText = FormatHostileProximityLine(node, friendlyLabelForKind);
        }

        // An explicit mark only adds a log entry and toast the first time a name turns hostile.
        // There is no map ping for it.
        if (ev.Kind == (byte)RelayTacticalEventKind.HostileMarked)
        {
            if (!alreadyHostile && !legacyEchoRelay)
            {
                AddBattleLogEntry("HOSTILE MARKED", node, remoteName + " SET HOSTILE BY " + reporter, reporter, UiBrushes.Red);
                _gameLog.PushHostileAlertToast("MARKED", "HOSTILE", remoteName + " MARKED HOSTILE", $"BY {reporter} · LAST SEEN @ {node.Name} ({node.SystemId})");
            }
        }
        else if (isAutoHostile)
        {
            if (!legacyEchoRelay)
            {
                string detailSuffix = string.IsNullOrWhiteSpace(remoteDetail) ? "" : " · " + remoteDetail;
                AddContactPing(node, "☠ HOSTILE · " + remoteName, UiBrushes.Red, now);
                AddBattleLogEntry("AUTO-HOSTILE", node, $"{remoteName} @ {node.Name}{detailSuffix} · NEAR: {friendlyLabelForKind}", reporter, UiBrushes.Red);
                _gameLog.PushHostileAlertToast(squadmatesNear ? "NEAR YOU" : "AUTO-HOSTILE", "HOSTILE", $"⚠ AUTO-HOSTILE: {remoteName} @ {node.Name} ({node.SystemId})", $"NEAR: {friendlyLabelForKind}{detailSuffix} · VIA {reporter}");
                SpeakHostileSpottedWarning(remoteName, node, squadmatesNear, friendlyLabelForKind);
            }
        }
        else
        {
            string detailSuffix = string.IsNullOrWhiteSpace(remoteDetail) ? "" : " · " + remoteDetail;
            AddContactPing(node, "☠ HOSTILE · " + remoteName, UiBrushes.Red, now);
            AddBattleLogEntry("HOSTILE SPOTTED", node, $"{remoteName} @ {node.Name} · NEAR: {friendlyLabelForKind}", reporter, UiBrushes.Red);
            _gameLog.PushHostileAlertToast(squadmatesNear ? "NEAR YOU" : "SPOTTED", "HOSTILE", $"{(squadmatesNear ? "⚠ " : "☠ ")}{remoteName} @ {node.Name} ({node.SystemId})", $"NEAR: {friendlyLabelForKind}{detailSuffix} · VIA {reporter}");
            SpeakHostileSpottedWarning(remoteName, node, squadmatesNear, friendlyLabelForKind);
        }

        MapDataChanged?.Invoke();
    }

    /// <summary>
    /// Treats blank names, names shorter than 3 characters after trimming, and a fixed list of
    /// placeholder words as generic. "AI" is caught by the length rule and "CONTACT QT" by the
    /// list.
    /// </summary>
    private static bool IsGenericContactLabel(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return true;
        }

        string upper = name.Trim().ToUpperInvariant();
        if (upper.Length < 3)
        {
            return true;
        }

        return upper is "UNKNOWN" or "NEUTRAL" or "HOSTILE" or "VEHICLE" or "CONTACT" or "FRIENDLY" or "PLAYER" or "PILOT"
            or "FLEET" or "SHIP" or "NPC" or "YOU" or "AI" or "UNIDENTIFIED" or "CONTACT QT" or "UNKNOWN PILOT";
    }

    /// <summary>
    /// True when <paramref name="candidateName"/> is any player in any platoon Comms net — crewed, silent,
    /// offline, or the local player (even if never logged into voice this session). Friendly pilots are not QT
    /// "contact" sightings.
    /// </summary>
    private bool IsPlayerInAnyCommsNet(string candidateName)
    {
        // A blank name counts as friendly, which makes every caller drop blank handles.
        string t = candidateName.Trim();
        if (string.IsNullOrWhiteSpace(t))
        {
            return true;
        }

        VoipPlayerVm self = _comms.SelfPlayer;
        if (string.Equals(t, self.DisplayName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(t, self.Name, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(t, self.EffectiveScHandle, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The player roster only counts online players or self. Net members below are matched
        // whatever their online state.
        foreach (VoipPlayerVm p in _comms.Players)
        {
            if (!p.IsOnline && !p.IsSelf)
            {
                continue;
            }

            if (string.Equals(t, p.DisplayName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t, p.Name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t, p.EffectiveScHandle, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        foreach (VoipNetVm net in _comms.Nets)
        {
            foreach (VoipPlayerVm p in net.Members)
            {
                if (string.Equals(t, p.DisplayName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(t, p.Name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(t, p.EffectiveScHandle, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        // Friendly identities match on display name or handle only.
        foreach (var friend in _comms.GetFriendlyIdentities())
        {
            if (string.Equals(t, friend.DisplayName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t, friend.ScHandle, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Parses a battle-log summary back into contact names. QT arrival text yields a pilot and
    /// ship. Otherwise the first separator token found, checked in list order, splits the text into
    /// two names, and both are passed to TryRecordExternalContact.
    /// </summary>
    private void TryRecordContactsFromSummary(
        string summary,
        StarmapNode node,
        string eventTag,
        string reporter,
        System.Windows.Media.Brush accent,
        DateTimeOffset seenUtc,
        bool isLocal = true)
    {
        if (string.IsNullOrWhiteSpace(summary))
        {
            return;
        }

        string s = summary.Trim();

        int separatorIdx = s.IndexOf(" · ", StringComparison.Ordinal);
        // The separator must sit past index 2, so a pilot part of fewer than 3 characters does not
        // match the QT form.
        if (separatorIdx > 2 && s.Contains("QT ARRIVAL", StringComparison.OrdinalIgnoreCase))
        {
            string pilot = s[..separatorIdx].Trim();
            string ship = s[(separatorIdx + 3)..].Replace("QT ARRIVAL", "", StringComparison.OrdinalIgnoreCase).Trim();
            TryRecordExternalContact(pilot, node, "QT EXIT", ship, reporter, accent, seenUtc, isLocal);
            return;
        }

        // Tokens are tried in this order and only the first match is used. "RAVEN KILLED BY VIPER"
        // matches " KILLED BY " at index 5, giving RAVEN and VIPER. A suffix such as "(DESTROYED)"
        // does not match " DESTROYED ".
        string[] splitTokens = [" DESTROYED ", " KILLED BY ", " KILLED ", " → "];
        foreach (var token in splitTokens)
        {
            int idx = s.IndexOf(token, StringComparison.OrdinalIgnoreCase);
            if (idx > 0)
            {
                string left = StripTrailingParens(s[..idx]);
                string right = StripTrailingParens(s[(idx + token.Length)..]);
                TryRecordExternalContact(left, node, eventTag, s, reporter, accent, seenUtc, isLocal);
                TryRecordExternalContact(right, node, eventTag, s, reporter, accent, seenUtc, isLocal);
                return;
            }
        }
    }

    /// <summary>
    /// Cuts the name at its first "(": "UNKNOWN (CUTLASS)" becomes "UNKNOWN". A "(" at index 0 is
    /// left in place.
    /// </summary>
    private static string StripTrailingParens(string raw)
    {
        string t = raw.Trim();
        int parenIdx = t.IndexOf('(');
        if (parenIdx > 0)
        {
            t = t[..parenIdx].Trim();
        }
        return t;
    }
}
