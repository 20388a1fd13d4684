/*
 * Each handler reads one client datagram, resolves its token to a session through TryTouchSender,
 * updates the relay's shared state under the matching lock and rewrites the packet in relay form
 * for EnqueueSend. Voice goes only to the sessions routed to its net, and a net's priority speaker
 * can hold the others back. Telemetry is forwarded at once to sessions off the batched feed and
 * cached per client; the timer-driven BroadcastTelemetryBatches and BroadcastHealth read that
 * cache and the running counters. Pins, tactical events and cargo routes pass permission or rate
 * checks, then are stored so snapshots can replay them, and are broadcast to every other session.
 */
using System.Diagnostics.CodeAnalysis;
using dorvonix.Relay.Protocol;
using dorvonix.Services.Voice;

namespace dorvonix.Relay.Services;

/// <summary>
/// The forwarding half of the relay: voice to the other members of a net, telemetry (per packet
/// and in 2 Hz batches), health, video frames, starmap pins, tactical alerts and cargo routes.
/// </summary>
public sealed partial class RelayServer
{
    // While a net's priority speaker talks, and this long after the last packet, the others
    // on that net are held back.
    private const int PriorityHoldMilliseconds = 500;
    private const int IdentityRefreshSeconds = 60;
    /// <summary>
    /// A sender may pass at most 20 tactical events in any sliding 10 s window; the 21st inside the
    /// window is rejected.
    /// </summary>
    private const int TacticalRateLimit = 20;
    private static readonly TimeSpan TacticalRateWindow = TimeSpan.FromSeconds(10);
    /// <summary>
    /// A non-hostile report matching one passed within the last 5 s is discarded.
    /// </summary>
    private static readonly TimeSpan TacticalDedupWindow = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Counts a packet that did not read as dropped and one with an unknown token as rejected;
    /// otherwise gives its session, marked as heard from.
    /// </summary>
    private bool TryTouchSender(bool read, uint token, [NotNullWhen(true)] out Session? sender)
    {
        // Cleared first so that both failure paths leave the out value null, as NotNullWhen(true)
        // promises.
        sender = null;
        // A packet that failed to parse counts as dropped, not as rejected.
        if (!read)
        {
            Interlocked.Increment(ref _dropped);
            return false;
        }
        // An unknown token counts in both the rejected and bad-token totals.
        if (!_sessions.TryGetValue(token, out sender))
        {
            Interlocked.Increment(ref _rejected);
            Interlocked.Increment(ref _badTokens);
            return false;
        }
        sender.Touch(DateTime.UtcNow.Ticks);
        Interlocked.Increment(ref sender.PacketsIn);
        return true;
    }

    /// <summary>
    /// Forwards one voice packet after recording when and on which net the sender last spoke;
    /// LastVoiceTicks is what BroadcastHealth uses to mark a session as talking.
    /// </summary>
    private void HandleVoice(ReadOnlySpan<byte> buffer)
    {
        if (!TryTouchSender(RelayProtocol.TryReadClientVoice(buffer, out var token, out var net, out var sequence,
                out var timestamp, out var flags, out var payload), token, out var sender))
            return;

        var nowTicks = DateTime.UtcNow.Ticks;
        Interlocked.Increment(ref _voicePacketsIn);
        Interlocked.Exchange(ref sender.LastVoiceTicks, nowTicks);
        sender.LastVoiceNet = net;
        // Only the first voice packet of a session is logged.
        if (!sender.VoiceSeen)
        {
            sender.VoiceSeen = true;
            Log($"VOICE {sender.Name} N{net}");
        }

        // Only the leader's own packets push the hold forward, so the leader is never suppressed.
        // Example: leader packet at 0 ms sets the hold to 500 ms; another member at 300 ms is
        // dropped and counted, at 600 ms forwarded. A net with a priority speaker who has not yet
        // spoken has no hold entry, so nothing is held back.
        if (TryGetPrioritySpeaker(net, out var leaderId))
        {
            if (leaderId == sender.ClientId)
            {
                // The deadline is kept in ticks: 500 ms is 5,000,000 ticks past the packet.
                _priorityUntilTicks[net] = nowTicks + TimeSpan.FromMilliseconds(PriorityHoldMilliseconds).Ticks;
            }
            else if (_priorityUntilTicks.TryGetValue(net, out var untilTicks) && untilTicks > nowTicks)
            {
                Interlocked.Increment(ref _prioritySuppressed);
                return;
            }
        }

        // With no route, an empty route, or a route holding only the sender, there is no one to
        // send to, so the packet counts as unrouted.
        if (!_netRoutes.TryGetValue(net, out var recipients) ||
            recipients.Length == 0 ||
            (recipients.Length == 1 && ReferenceEquals(recipients[0], sender)))
        {
            Interlocked.Increment(ref _unrouted);
            return;
        }

        // The relay form carries the sender's client id instead of its token; a zero length means
        // nothing was written and nothing is sent.
        Span<byte> data = stackalloc byte[RelayProtocol.MaxDatagramBytes];
        var length = RelayProtocol.WriteRelayVoice(data, sender.ClientId, net, sequence, timestamp, flags, payload);
        if (length > 0)
            EnqueueSend(data[..length], sender, recipients, SendKind.Voice);
    }

    private void HandleTelemetry(ReadOnlySpan<byte> buffer)
    {
        // An empty payload fails this condition, so it counts as dropped before the token is
        // looked up.
        if (!TryTouchSender(RelayProtocol.TryReadClientTelemetry(buffer, out var token, out var payload) && !payload.IsEmpty,
                token, out var sender))
            return;

        var now = DateTime.UtcNow;
        Interlocked.Increment(ref _telemetryPacketsIn);
        if (!sender.TelemetrySeen)
        {
            sender.TelemetrySeen = true;
            Log($"TELEMETRY {sender.Name}");
        }

        if (TryReadTelemetryPayload(payload, out var telemetry))
        {
            lock (_sync)
            {
                // The token is checked again under _sync so that telemetry is cached only while
                // the session is still registered.
                if (_sessions.ContainsKey(token))
                {
                    _latestTelemetry[sender.ClientId] = telemetry;
                    _latestTelemetryUtc[sender.ClientId] = now;
                    // An identity change is only marked here; the next batch tick sends it to the
                    // batched sessions.
                    if (UpdateSessionIdentity(sender, telemetry))
                        _identityDirty.Add(sender.ClientId);
                }
            }
            // Statistics are recorded outside _sync.
            _statistics.RecordTelemetry(sender.ClientId, sender.Name, telemetry);
        }
        else
        {
            // HashSet.Add returns true once per client, so an unreadable payload is logged once
            // per sender yet still forwarded every time.
            bool first;
            lock (_sync) first = _telemetryParseErrorsLogged.Add(sender.ClientId);
            if (first) Log($"TELEMETRY UNREADABLE {sender.Name} // FORWARDED AS IS");
        }

        // Clients on the batched feed get this state from the next batch and identity instead.
        var recipients = _allSessions.Where(session => !session.BatchTelemetry).ToArray();
        // Caching above has already happened, so batched sessions still see this state even when
        // nobody needs the raw packet.
        if (recipients.Length == 0) return;
        Span<byte> data = stackalloc byte[RelayProtocol.MaxDatagramBytes];
        // The sender is passed to EnqueueSend as the session to skip, so it does not get its own
        // telemetry back.
        var length = RelayProtocol.WriteRelayTelemetry(data, sender.ClientId, payload);
        if (length > 0)
            EnqueueSend(data[..length], sender, recipients, SendKind.Telemetry);
    }

    /// <summary>Copies the identity fields into the session; true when any of them changed.</summary>
    private static bool UpdateSessionIdentity(Session session, RelayTelemetry telemetry)
    {
        // Comparisons are ordinal, and a null against an empty string counts as a change.
        var changed =
            !string.Equals(session.LastShip, telemetry.Ship, StringComparison.Ordinal) ||
            !string.Equals(session.LastRole, telemetry.CrewRole, StringComparison.Ordinal) ||
            !string.Equals(session.LastScHandle, telemetry.ScHandle, StringComparison.Ordinal) ||
            !string.Equals(session.LastScGeid, telemetry.ScGeid, StringComparison.Ordinal) ||
            !string.Equals(session.LastScVehicleId, telemetry.ScVehicleId, StringComparison.Ordinal) ||
            !string.Equals(session.LastLocation, telemetry.Location, StringComparison.Ordinal) ||
            !string.Equals(session.LastQtDestination, telemetry.QtDestination, StringComparison.Ordinal) ||
            session.LastContextFlags != telemetry.ContextFlags ||
            session.LastShardHash != telemetry.ShardHash ||
            session.LastFlightFlags != telemetry.FlightFlags ||
            session.LastQtFuelPercent != telemetry.QtFuelPercent ||
            session.LastH2FuelPercent != telemetry.H2FuelPercent ||
            session.LastQtProgressPct != telemetry.QtProgressPct ||
            session.LastQtEtaSeconds != telemetry.QtEtaSeconds ||
            session.LastThreatFlags != telemetry.ThreatFlags;
        // Nothing is written when every field matches, so the caller marks a client dirty only on
        // a real change.
        if (!changed) return false;
        // All fields are copied together, so the session always holds the whole of its last
        // identity.
        session.LastShip = telemetry.Ship;
        session.LastRole = telemetry.CrewRole;
        session.LastScHandle = telemetry.ScHandle;
        session.LastScGeid = telemetry.ScGeid;
        session.LastScVehicleId = telemetry.ScVehicleId;
        session.LastLocation = telemetry.Location;
        session.LastQtDestination = telemetry.QtDestination;
        session.LastContextFlags = telemetry.ContextFlags;
        session.LastShardHash = telemetry.ShardHash;
        session.LastFlightFlags = telemetry.FlightFlags;
        session.LastQtFuelPercent = telemetry.QtFuelPercent;
        session.LastH2FuelPercent = telemetry.H2FuelPercent;
        session.LastQtProgressPct = telemetry.QtProgressPct;
        session.LastQtEtaSeconds = telemetry.QtEtaSeconds;
        session.LastThreatFlags = telemetry.ThreatFlags;
        return true;
    }

    /// <summary>
    /// Every 500 ms: vitals and ship status of everyone with fresh telemetry, in chunks of 32, to
    /// the sessions on the batched feed; then changed identities to all of them, and every
    /// identity to a session that asked for a snapshot or is due its periodic refresh.
    /// </summary>
    private void BroadcastTelemetryBatches()
    {
        // Exchange sets the flag and returns its old value; a 1 means a run is still in progress,
        // so this tick is skipped. The finally block clears it.
        if (Interlocked.Exchange(ref _batchBusy, 1) == 1) return;
        try
        {
            var now = DateTime.UtcNow;
            // Cached telemetry older than TelemetryEntryLifetimeSeconds is left out of the batch.
            var cutoff = now.AddSeconds(-TelemetryEntryLifetimeSeconds);
            var recipients = _allSessions.Where(session => session.BatchTelemetry).ToArray();
            var entries = new List<RelayTelemetryEntry>();
            List<Guid> dirty;
            lock (_sync)
            {
                foreach (var (clientId, telemetry) in _latestTelemetry)
                {
                    // A client needs both a cached value and a fresh timestamp to get an entry.
                    if (!_latestTelemetryUtc.TryGetValue(clientId, out var at) || at < cutoff) continue;
                    // Ship status counts as present when either shield or hull is known.
                    entries.Add(new RelayTelemetryEntry(
                        clientId,
                        telemetry.HasVitals,
                        telemetry.HeartRate,
                        telemetry.HealthPercent,
                        telemetry.ShieldPercent is not null || telemetry.HullPercent is not null,
                        telemetry.ShieldPercent,
                        telemetry.HullPercent,
                        telemetry.FallbackLifeState,
                        telemetry.FallbackShipState));
                }
                // The dirty set is copied and cleared inside the same lock, so a change marked
                // after this point waits for the next tick.
                dirty = _identityDirty.ToList();
                _identityDirty.Clear();
            }
            // The dirty set is already drained here, so changes from a tick with no batched
            // recipients reach later recipients only through the full identity sends.
            if (recipients.Length == 0) return;

            Span<byte> data = stackalloc byte[RelayProtocol.MaxDatagramBytes];
            // Ceiling division: with 32 entries per chunk, 70 entries give (70 + 31) / 32 = 3
            // chunks of 32, 32 and 6; no entries give no chunks and no batch.
            var chunkCount = (entries.Count + RelayProtocol.MaxTelemetryBatchEntries - 1) / RelayProtocol.MaxTelemetryBatchEntries;
            for (var chunk = 0; chunk < chunkCount; chunk++)
            {
                var part = entries.Skip(chunk * RelayProtocol.MaxTelemetryBatchEntries)
                    .Take(RelayProtocol.MaxTelemetryBatchEntries).ToArray();
                // Each chunk carries its index and the chunk count so a receiver can tell when it
                // has the whole set.
                var length = RelayProtocol.WriteTelemetryBatch(data, (byte)chunk, (byte)chunkCount, part);
                if (length > 0)
                    EnqueueSend(data[..length], null, recipients, SendKind.Telemetry);
            }

            // Each changed identity goes to every batched session except its owner, passed as the
            // skip; an owner with no client-id session is passed over.
            var byClientId = _sessionsByClientId;
            foreach (var clientId in dirty)
            {
                if (byClientId.TryGetValue(clientId, out var owner))
                    SendIdentity(owner, owner, recipients, data);
            }

            var nowTicks = now.Ticks;
            foreach (var recipient in recipients)
            {
                // A recipient gets the full set only when it asked for a snapshot or its refresh
                // time has come.
                if (!recipient.NeedsIdentitySnapshot && recipient.NextIdentityRefreshTicks > nowTicks) continue;
                recipient.NeedsIdentitySnapshot = false;
                recipient.NextIdentityRefreshTicks = now.AddSeconds(IdentityRefreshSeconds + Random.Shared.Next(0, 30)).Ticks;
                // A one-element array lets SendIdentity target just this recipient, so no skip is
                // needed.
                Session[] single = [recipient];
                foreach (var owner in _allSessions)
                {
                    // Only owners that have sent telemetry have identity fields to report, and a
                    // recipient is not sent its own; each owner is one datagram.
                    if (owner.TelemetrySeen && !ReferenceEquals(owner, recipient))
                        SendIdentity(owner, null, single, data);
                }
            }
        }
        finally
        {
            Volatile.Write(ref _batchBusy, 0);
        }
    }

    /// <summary>
    /// Writes the owner's last known identity into the caller's buffer, which is reused across
    /// calls; a zero length sends nothing.
    /// </summary>
    private void SendIdentity(Session owner, Session? skip, Session[] recipients, Span<byte> data)
    {
        var length = RelayProtocol.WriteTelemetryIdentity(
            data,
            owner.ClientId,
            owner.LastShip,
            owner.LastRole,
            owner.LastScHandle,
            owner.LastScGeid,
            owner.LastScVehicleId,
            owner.LastLocation,
            owner.LastQtDestination,
            owner.LastContextFlags,
            owner.LastShardHash,
            owner.LastFlightFlags,
            owner.LastQtFuelPercent,
            owner.LastH2FuelPercent,
            owner.LastQtProgressPct,
            owner.LastQtEtaSeconds,
            owner.LastThreatFlags);
        if (length > 0)
            EnqueueSend(data[..length], skip, recipients, SendKind.Telemetry);
    }

    /// <summary>
    /// Every second: rates since the last report, active speakers, totals and uptime to every
    /// session; the same interval feeds the per-player statistics.
    /// </summary>
    private void BroadcastHealth()
    {
        var now = DateTime.UtcNow;
        // Seconds since the last report; if the clock has not moved forward, return before the
        // baselines are touched.
        var seconds = (now - _healthSince).TotalSeconds;
        if (seconds <= 0) return;
        // Each counter is read once, so the rate and the new baseline use the same value.
        var voiceIn = Interlocked.Read(ref _voicePacketsIn);
        var voiceOut = Interlocked.Read(ref _voicePacketsOut);
        var telemetryIn = Interlocked.Read(ref _telemetryPacketsIn);
        var telemetryOut = Interlocked.Read(ref _telemetryPacketsOut);
        var bytesOut = Interlocked.Read(ref _bytesOut);
        var sessions = _allSessions;
        // Rates are deltas over the interval. KbpsOut: 250,000 bytes in 2 s gives 250,000 * 8 /
        // 1000 / 2 = 1000 kbps.
        var health = new RelayHealthInfo(
            sessions.Length,
            ActiveSpeakerCount(),
            (voiceIn - _healthVoiceIn) / seconds,
            (voiceOut - _healthVoiceOut) / seconds,
            (telemetryIn - _healthTelemetryIn) / seconds,
            (telemetryOut - _healthTelemetryOut) / seconds,
            (bytesOut - _healthBytesOut) * 8 / 1000.0 / seconds,
            Interlocked.Read(ref _dropped),
            Interlocked.Read(ref _sendErrors),
            (now - _startedUtc).TotalSeconds);
        // The interval start is kept before _healthSince moves, so talking means spoke since this
        // report's interval began.
        var sinceTicks = _healthSince.Ticks;
        // Baselines move even with no sessions, so the next report covers only its own interval.
        _healthVoiceIn = voiceIn;
        _healthVoiceOut = voiceOut;
        _healthTelemetryIn = telemetryIn;
        _healthTelemetryOut = telemetryOut;
        _healthBytesOut = bytesOut;
        _healthSince = now;

        // With no sessions there is nothing to sample and no one to send to.
        if (sessions.Length == 0) return;
        var fresh = now.AddSeconds(-TelemetryEntryLifetimeSeconds);
        var active = new List<(Guid ClientId, string Name, bool IsTalking, RelayTelemetry? Telemetry)>(sessions.Length);
        lock (_sync)
        {
            foreach (var session in sessions)
            {
                // Telemetry that is missing or stale is passed on as null.
                RelayTelemetry? telemetry = _latestTelemetry.TryGetValue(session.ClientId, out var latest) &&
                                            _latestTelemetryUtc.TryGetValue(session.ClientId, out var at) && at >= fresh
                    ? latest
                    : null;
                active.Add((session.ClientId, session.Name,
                    Interlocked.Read(ref session.LastVoiceTicks) >= sinceTicks, telemetry));
            }
        }
        // Statistics get the same interval length as the rates.
        _statistics.SampleActiveSessions(active, seconds);

        Span<byte> data = stackalloc byte[32];
        var length = RelayProtocol.WriteRelayHealth(data, health);
        if (length > 0)
            EnqueueSend(data[..length], null, sessions, SendKind.Control);
    }

    /// <summary>
    /// Drops frames when video is off; otherwise rewrites the frame in relay form and sends it to
    /// the viewers the video server names for this publisher and net.
    /// </summary>
    private void HandleUdpVideoFrame(ReadOnlySpan<byte> buffer)
    {
        // The video server is read once into a local; when it is null, frames return before the
        // sender is touched or counted.
        var video = _videoServer;
        if (video is null) return;
        if (!TryTouchSender(RelayProtocol.TryReadClientVideoFrame(buffer, out var token, out var netId, out var frameId,
                out var fragmentIndex, out var fragmentCount, out var flags, out var width, out var height, out var payload),
                token, out var publisher))
            return;

        Span<byte> data = stackalloc byte[RelayProtocol.MaxDatagramBytes];
        var length = RelayProtocol.WriteRelayVideoFrame(data, publisher.ClientId, netId, frameId,
            fragmentIndex, fragmentCount, flags, width, height, payload);
        if (length <= 0) return;
        // The video server picks the viewers; when none is returned, nothing is sent.
        var viewers = video.HandleUdpFrame(publisher.ClientId, netId, data[..length]);
        if (viewers.Count == 0) return;
        var byClientId = _sessionsByClientId;
        // Viewer ids without a session are left out.
        var recipients = viewers
            .Select(viewer => byClientId.TryGetValue(viewer, out var session) ? session : null)
            .OfType<Session>()
            .ToArray();
        // The publisher is passed as the skip, so it does not get its own frame.
        EnqueueSend(data[..length], publisher, recipients, SendKind.Video);
    }

    /// <summary>Tells a publisher over its voice socket that someone wants its video on a net.</summary>
    private void WakeVideoPublisherUdp(Guid publisherClientId, Guid netId)
    {
        // An unknown publisher id sends nothing.
        if (!_sessionsByClientId.TryGetValue(publisherClientId, out var publisher)) return;
        Span<byte> data = stackalloc byte[20];
        var length = RelayProtocol.WriteVideoPublishWake(data, netId);
        if (length > 0)
            EnqueueSend(data[..length], null, [publisher], SendKind.Control);
    }

    /// <summary>
    /// Snapshot requests need no rights; upserts and removals need pin rights overall and, for an
    /// existing pin, the right to change that pin.
    /// </summary>
    private void HandleStarmapPin(ReadOnlySpan<byte> buffer)
    {
        if (!TryTouchSender(RelayProtocol.TryReadClientStarmapPin(buffer, out var token, out var action, out var pin),
                token, out var sender))
            return;

        if (action == RelayStarmapPinAction.SnapshotRequest)
        {
            SendStarmapPinsSnapshot(sender);
            return;
        }
        // Any other action value counts as dropped.
        if (action is not (RelayStarmapPinAction.Upsert or RelayStarmapPinAction.Delete or RelayStarmapPinAction.ClearAll))
        {
            Interlocked.Increment(ref _dropped);
            return;
        }
        if (!IsAuthorizedForPins(sender))
        {
            Interlocked.Increment(ref _rejected);
            Log($"PIN DENIED {sender.Name}");
            return;
        }

        var now = DateTime.UtcNow;
        if (action == RelayStarmapPinAction.Upsert)
        {
            // An upsert without a pin id or node id returns without counting.
            if (pin.PinId == Guid.Empty || string.IsNullOrWhiteSpace(pin.NodeId)) return;
            bool replaced;
            lock (_pinsLock)
            {
                // Expired pins are pruned first, so the capacity check counts only live pins.
                PruneExpiredPinsLocked(now);
                var index = _starmapPins.FindIndex(entry => entry.pin.PinId == pin.PinId);
                replaced = index >= 0;
                // Replacing an existing pin needs the right to change that pin.
                if (replaced && !CanModifyPin(_starmapPins[index].pin, sender))
                {
                    Interlocked.Increment(ref _rejected);
                    return;
                }
                // The old entry is removed and the pin re-added at the end with a new time; at
                // capacity the oldest entries at the front are dropped first.
                if (replaced) _starmapPins.RemoveAt(index);
                while (_starmapPins.Count >= MaxStarmapPins) _starmapPins.RemoveAt(0);
                _starmapPins.Add((pin, now));
            }
            // Both messages come out of one buffer, so each is copied to an array before the next
            // write overwrites it.
            Span<byte> data = stackalloc byte[768];
            var upsert = data[..RelayProtocol.WriteServerStarmapPin(data, RelayStarmapPinAction.Upsert, pin)].ToArray();
            var delete = data[..RelayProtocol.WriteServerStarmapPin(data, RelayStarmapPinAction.Delete, pin)].ToArray();
            foreach (var session in _allSessions)
            {
                // Sessions that cannot see a new pin hear nothing of it.
                if (IsPinVisibleToSession(pin, session))
                    EnqueueSend(upsert, null, [session], SendKind.Control);
                else if (replaced)
                    // A pin re-targeted away from this session disappears there.
                    EnqueueSend(delete, null, [session], SendKind.Control);
            }
            Log($"PIN {sender.Name} {pin.NodeId} {pin.Label}");
            return;
        }

        // Delete (by id, or every pin on a node when the id is empty) and ClearAll remove only
        // the pins this sender may change; the others hear of each removed pin by id.
        List<RelayStarmapPin> removed;
        // True only when ClearAll left no pins at all.
        bool clearedAll;
        lock (_pinsLock)
        {
            PruneExpiredPinsLocked(now);
            // ClearAll matches every pin; otherwise a non-empty id matches that id, and an empty
            // id matches every pin on the node, case-insensitively; an empty id with a blank node
            // matches nothing. Pins the sender may not change are kept.
            removed = _starmapPins
                .Select(entry => entry.pin)
                .Where(existing => action == RelayStarmapPinAction.ClearAll ||
                                   (pin.PinId != Guid.Empty
                                       ? existing.PinId == pin.PinId
                                       : !string.IsNullOrWhiteSpace(pin.NodeId) &&
                                         string.Equals(existing.NodeId, pin.NodeId, StringComparison.OrdinalIgnoreCase)))
                .Where(existing => CanModifyPin(existing, sender))
                .ToList();
            var removedIds = removed.Select(existing => existing.PinId).ToHashSet();
            _starmapPins.RemoveAll(entry => removedIds.Contains(entry.pin.PinId));
            // Example: a ClearAll by a sender allowed on 3 of 5 pins leaves 2, so the others get 3
            // Delete messages instead of one ClearAll.
            clearedAll = action == RelayStarmapPinAction.ClearAll && _starmapPins.Count == 0;
        }
        Span<byte> message = stackalloc byte[768];
        if (clearedAll)
        {
            var length = RelayProtocol.WriteServerStarmapPin(message, RelayStarmapPinAction.ClearAll, default);
            // The sender is skipped, as it made the change.
            if (length > 0) EnqueueSend(message[..length], sender, _allSessions, SendKind.Control);
        }
        else
        {
            foreach (var existing in removed)
            {
                var length = RelayProtocol.WriteServerStarmapPin(message, RelayStarmapPinAction.Delete, existing);
                if (length > 0) EnqueueSend(message[..length], sender, _allSessions, SendKind.Control);
            }
        }
        // Nothing is logged when no pin was removed.
        if (removed.Count > 0)
            Log($"PIN {(action == RelayStarmapPinAction.ClearAll ? "CLEAR" : "DELETE")} {sender.Name} // {removed.Count}");
    }

    private void HandleTacticalEvent(ReadOnlySpan<byte> buffer)
    {
        if (!TryTouchSender(RelayProtocol.TryReadClientTacticalEvent(buffer, out var token, out var ev), token, out var sender))
            return;
        var now = DateTime.UtcNow;

        lock (_tacticalLock)
        {
            // Each client has a queue of the times of its passed events.
            if (!_recentTacticalByClient.TryGetValue(sender.ClientId, out var recent))
            {
                recent = new Queue<DateTime>();
                _recentTacticalByClient[sender.ClientId] = recent;
            }
            // Times more than 10 s old leave the queue, so the queue holds only the current
            // window.
            while (recent.Count > 0 && now - recent.Peek() > TacticalRateWindow)
                recent.Dequeue();
            // A rejected event is not enqueued, so rejections do not extend the limit.
            if (recent.Count >= TacticalRateLimit)
            {
                Interlocked.Increment(ref _rejected);
                return;
            }
            // Enqueued before the dedup check, so a discarded duplicate still counts toward the
            // rate limit.
            recent.Enqueue(now);

            // Crewmates often report the same sighting; the first report within the window wins.
            // Marking and clearing a hostile are deliberate and always pass.
            if (ev.Kind is not ((byte)RelayTacticalEventKind.HostileMarked or (byte)RelayTacticalEventKind.HostileCleared))
            {
                // Stale keys are pruned on each non-hostile event.
                foreach (var stale in _recentTacticalDedup
                             .Where(pair => now - pair.Value > TacticalDedupWindow)
                             .Select(pair => pair.Key)
                             .ToList())
                    _recentTacticalDedup.Remove(stale);
                // The reporter is not part of the key, so the same sighting from different crew is
                // discarded after the first.
                var key = $"{ev.Kind}|{ev.ShardHash}|{ev.NodeId}|{ev.Summary}";
                // A duplicate returns without counting and is not cached.
                if (_recentTacticalDedup.ContainsKey(key)) return;
                _recentTacticalDedup[key] = now;
            }
        }

        // A blank reporter is replaced by the sender's name before caching and broadcasting.
        if (string.IsNullOrWhiteSpace(ev.Reporter))
            ev = ev with { Reporter = sender.Name };
        UpdateHostileMarksCache(ev, now);
        UpdateRecentContactsCache(ev, now);
        _statistics.RecordTacticalEvent(sender.ClientId, sender.Name, ev);

        Span<byte> data = stackalloc byte[256];
        var length = RelayProtocol.WriteServerTacticalEvent(data, ev);
        if (length > 0)
            EnqueueSend(data[..length], sender, _allSessions, SendKind.Control);
    }

    /// <summary>
    /// Hostile marks are replayed for up to 3 hours.
    /// </summary>
    private void SendHostileMarksSnapshot(Session target) =>
        SendTacticalSnapshot(target, _hostileMarks, TimeSpan.FromHours(3));

    /// <summary>
    /// Contacts are replayed for up to 30 minutes.
    /// </summary>
    private void SendExternalContactsSnapshot(Session target) =>
        SendTacticalSnapshot(target, _recentContacts, TimeSpan.FromMinutes(30));

    /// <summary>Sends the target the cached events seen within maxAge.</summary>
    private void SendTacticalSnapshot(Session target, Dictionary<string, (RelayTacticalEvent ev, DateTime seen)> cache,
        TimeSpan maxAge)
    {
        List<RelayTacticalEvent> events;
        lock (_tacticalLock)
        {
            // Events are copied under the lock so the sends happen outside it.
            var cutoff = DateTime.UtcNow - maxAge;
            events = cache.Values.Where(entry => entry.seen >= cutoff).Select(entry => entry.ev).ToList();
        }
        Span<byte> data = stackalloc byte[256];
        foreach (var ev in events)
        {
            var length = RelayProtocol.WriteServerTacticalEvent(data, ev);
            if (length > 0)
                Send(target.EndPoint, data[..length]);
        }
    }

    private void HandleCargoRoute(ReadOnlySpan<byte> buffer)
    {
        if (!TryTouchSender(RelayProtocol.TryReadClientCargoRoute(buffer, out var token, out var action, out var route),
                token, out var sender))
            return;
        var now = DateTime.UtcNow;

        if (action == RelayCargoRouteAction.SnapshotRequest)
        {
            SendCargoRoutesSnapshot(sender);
            return;
        }
        // Any other action value counts as dropped.
        if (action is not (RelayCargoRouteAction.Upsert or RelayCargoRouteAction.Clear or RelayCargoRouteAction.VoiceCallout))
        {
            Interlocked.Increment(ref _dropped);
            return;
        }

        // An empty owner id means the route belongs to the sender.
        var ownerId = route.OwnerId == Guid.Empty ? sender.ClientId : route.OwnerId;
        lock (_cargoRoutesLock)
        {
            PruneExpiredCargoRoutesLocked(now);
            // When no route is stored, stored stays default and its owner id is empty, which
            // hasStored tests.
            _cargoRoutes.TryGetValue(ownerId, out var stored);
            var hasStored = stored.route.OwnerId != Guid.Empty;
            // The owner, crew the owner listed, and admins or officers may act on a route.
            var allowed = ownerId == sender.ClientId ||
                          (hasStored && stored.route.CrewMemberIds?.Contains(sender.ClientId) == true) ||
                          sender.IsAdmin || IsOfficer(sender);
            // A sender who is not the owner, listed crew, an admin or an officer is rejected and
            // nothing is stored or sent.
            if (!allowed)
            {
                Interlocked.Increment(ref _rejected);
                return;
            }
            // The owner name falls back from the message to the sender, when the sender is the
            // owner, then to the stored route; null stops become an empty list.
            route = route with
            {
                OwnerId = ownerId,
                OwnerName = !string.IsNullOrWhiteSpace(route.OwnerName) ? route.OwnerName
                    : ownerId == sender.ClientId ? sender.Name
                    : stored.route.OwnerName ?? "",
                Stops = route.Stops ?? [],
                // Crew re-send the owner's route without the crew list; the owner's list stays.
                CrewMemberIds = ownerId == sender.ClientId || !hasStored ? route.CrewMemberIds : stored.route.CrewMemberIds,
                ActorId = sender.ClientId
            };
            // An upsert with stops is stored without its voice callout; an upsert with no stops,
            // or a Clear, removes the route; a VoiceCallout leaves the store as it is but is still
            // broadcast.
            if (action == RelayCargoRouteAction.Upsert && route.Stops.Count > 0)
                _cargoRoutes[ownerId] = (route with { VoiceCallout = null }, now);
            else if (action != RelayCargoRouteAction.VoiceCallout)
                _cargoRoutes.Remove(ownerId);
        }

        Span<byte> data = stackalloc byte[RelayProtocol.MaxDatagramBytes];
        var length = RelayProtocol.WriteServerCargoRoute(data, action, route);
        if (length > 0)
            EnqueueSend(data[..length], sender, _allSessions, SendKind.Control);
    }

    /// <summary>
    /// Removes the client's stored route and tells every session it is cleared; with no stored
    /// route nothing is sent or logged.
    /// </summary>
    private void RemoveAndBroadcastCargoRouteClear(Guid clientId, string name)
    {
        RelayCargoRoute route;
        lock (_cargoRoutesLock)
        {
            if (!_cargoRoutes.Remove(clientId, out var stored)) return;
            // The clear message is the stored route with no stops, marked as done by the owner.
            route = stored.route with { Stops = [], VoiceCallout = null, ActorId = clientId };
        }
        Span<byte> data = stackalloc byte[RelayProtocol.MaxDatagramBytes];
        var length = RelayProtocol.WriteServerCargoRoute(data, RelayCargoRouteAction.Clear, route);
        if (length > 0)
            EnqueueSend(data[..length], null, _allSessions, SendKind.Control);
        Log($"CARGO ROUTE CLEARED {name}");
    }
}
