/*
 * Runs a UDP relay. Clients register with a room hash and receive a random session token. After
 * that, each datagram is dispatched by its message type to handlers that route voice, telemetry,
 * video and control traffic to other sessions. The same handlers maintain a shared, versioned
 * directory of nets, officers, leaders and members. The receive loop and the timers only parse and
 * decide; fan-out goes through three bounded queues, each drained by its own background thread, so
 * a slow recipient on one traffic kind does not stall the others. Session state lives in a
 * token-keyed concurrent dictionary that is written under _sync and republished as immutable
 * arrays and dictionaries for lock-free readers. Directory edits clone the current snapshot,
 * change the clone and swap it in under _directoryLock, then bump the version, debounce a save and
 * rebroadcast. Start must run before any traffic flows, and Stop tears down in an order that lets
 * the send threads finish before the socket closes.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;
using dorvonix.Relay.Protocol;
using dorvonix.Services.Voice;

namespace dorvonix.Relay.Services;

public sealed partial class RelayServer : IDisposable
{
    /// <summary>
    /// Read on every admin proof check and directory permission check. A blank or whitespace value
    /// turns admin login into the disabled status and makes AdminDirectoryStatus return
    /// DirectoryDisabled.
    /// </summary>
    public string AdminPassword { get; set; } = "";
    /// <summary>
    /// A blank or whitespace scope becomes null and any other value is trimmed, so " alpha " and
    /// "alpha" load and save the same directory and statistics files.
    /// </summary>
    public RelayServer(string? storageScope = null)
    {
        _storageScope = string.IsNullOrWhiteSpace(storageScope) ? null : storageScope.Trim();
        _directory = RelayDirectoryStore.Load(_storageScope);
        _statistics = new RelayStatisticsStore(_storageScope);
    }

    /// <summary>
    /// The socket reference is the single running flag: Start assigns it only after binding
    /// succeeds, and Stop nulls it near the end of teardown.
    /// </summary>
    public bool IsRunning => _socket is not null;
    public int Port { get; private set; }
    public RelayStatisticsSnapshot GetStatisticsSnapshotCopy()
        => _statistics.GetSnapshotCopy();

    /// <summary>
    /// Builds one row per connected session from the lock-free _allSessions array. Only the shield
    /// and hull lookup takes _sync, once per session, because _latestTelemetry is a plain
    /// dictionary.
    /// </summary>
    public List<RelayApiFleetPlayer> GetOnlineFleetSnapshot(bool includeLocations)
    {
        // One volatile read of the session array, so the loop walks a stable set even if sessions
        // join or leave while it runs.
        var snap = _allSessions;
        var nowTicks = DateTime.UtcNow.Ticks;
        // A session counts as talking when its last voice packet is at most 900 ms old. For
        // example, voice stamped 500 ms ago is talking, while voice stamped 1.2 s ago is not.
        var fresh = TimeSpan.FromMilliseconds(900).Ticks;
        var list = new List<RelayApiFleetPlayer>(snap.Length);
        foreach (var session in snap)
        {
            var isTalking = nowTicks - Interlocked.Read(ref session.LastVoiceTicks) <= fresh;

            // Bit 0x20 of the cached context flags is taken as inQt. When includeLocations is set,
            // it also decides whether LastQtDestination is reported.
            var inQt = (session.LastContextFlags & 0x20) != 0;
            int? shield = null, hull = null;
            lock (_sync)
            {
                if (_latestTelemetry.TryGetValue(session.ClientId, out var telemetry))
                {
                    // Values above 100, and missing values, are left as null, so a row never
                    // carries a percentage outside 0..100 from this path.
                    if (telemetry.ShieldPercent is <= 100) shield = telemetry.ShieldPercent;
                    if (telemetry.HullPercent is <= 100) hull = telemetry.HullPercent;
                }
            }
            list.Add(new RelayApiFleetPlayer(
                session.ClientId,
                session.Name,
                session.LastScHandle ?? "",
                session.LastShip ?? "",
                session.LastRole ?? "",
                session.Nets.Count,
                isTalking,
                inQt,
                includeLocations ? session.LastLocation : null,
                includeLocations && inQt ? session.LastQtDestination : null,
                shield,
                hull));
        }
        return list;
    }
    /// <summary>
    /// The setting is kept in _videoEnabled even while stopped, so the next Start hands it to the
    /// new video server. While running, it is also pushed to the live server straight away.
    /// </summary>
    public bool VideoEnabled
    {
        get => _videoEnabled;
        set
        {
            _videoEnabled = value;
            if (_videoServer is not null) _videoServer.VideoEnabled = value;
        }
    }
    public VideoQualityPreset VideoQuality
    {
        get => _videoQuality;
        set
        {
            _videoQuality = value;
            if (_videoServer is not null) _videoServer.VideoQuality = value;
        }
    }
    /// <summary>
    /// Clamped before it is stored or forwarded: 120 becomes 60 and 0 becomes 5. The getter
    /// therefore always reports a value in 5..60.
    /// </summary>
    public int VideoMaxFps
    {
        get => _videoMaxFps;
        set
        {
            _videoMaxFps = Math.Clamp(value, 5, 60);
            if (_videoServer is not null) _videoServer.VideoMaxFps = _videoMaxFps;
        }
    }

    /// <summary>
    /// Returns false with a short reason for a bad port, a blank room key or a startup exception.
    /// Port 0 is accepted, and the bound port is then read back from the socket.
    /// </summary>
    public bool Start(int port, string roomCode, out string message)
    {
        // Any earlier run is torn down first, so a second Start rebinds instead of leaking a
        // socket, threads and timers.
        Stop();
        if (port is < 0 or > 65535)
        {
            message = "PORT OUT OF RANGE";
            return false;
        }

        if (string.IsNullOrWhiteSpace(roomCode))
        {
            message = "ROOM KEY REQUIRED";
            return false;
        }

        try
        {
            // Binds every local IPv4 address on the port and raises both kernel socket buffers to
            // 1 MiB (1 << 20), so a burst of datagrams can queue in the kernel while a handler is
            // busy.
            _socket = new UdpClient(new IPEndPoint(IPAddress.Any, port))
            {
                Client =
                {
                    ReceiveBufferSize = 1 << 20,
                    SendBufferSize = 1 << 20
                }
            };
            // The stored hash is what HandleRegister and TryValidateVideoSession compare in fixed
            // time. The room code itself is not kept.
            _roomHash = RelayProtocol.HashRoom(roomCode);
            try
            {
                // The room-derived key is used with a 16-byte tag. The same tag length is sliced
                // out of each payload in TryReadTelemetryPayload.
                _telemetryDecrypt = new AesGcm(RelayWire.DeriveAudioKey(roomCode), 16);
                Log("TELEMETRY PARSE // AES-GCM ENABLED");
            }
            catch (Exception cryptoEx)
            {
                // If the cipher cannot be created, the relay still starts. Telemetry then skips
                // decryption and goes straight to the plain reader.
                _telemetryDecrypt = null;
                LogError("TELEMETRY KEY", cryptoEx);
                Log("TELEMETRY PARSE // PER-SENDER ONLY");
            }
            // Reading the actual local port matters when port 0 was passed, because the OS then
            // picks the port, and the log lines and the video server must use the real number.
            Port = ((IPEndPoint)_socket.Client.LocalEndPoint!).Port;
            _startedUtc = DateTime.UtcNow;
            _cts = new CancellationTokenSource();
            var socket = _socket;
            // The socket is captured in a local so the loop keeps using this run's socket even if
            // Stop nulls the field.
            _receiveTask = Task.Run(() => ReceiveLoopAsync(socket, _cts.Token));

            // Send cancellation is separate from receive cancellation, so Stop can cancel both,
            // then complete and drain the queues before the socket goes away.
            _sendCts = new CancellationTokenSource();
            // Bounded queues: ~4K voice packets is roughly 80 s of one
            // talker at 20 ms cadence, comfortably more headroom than
            // 64 clients * 150 pps ever needs in practice. A brief
            // send stall (Windows QoS scheduler hiccup, GC, brief
            // oversubscription) just means queue depth ticks up
            // a few hundred packets before draining.
            _voiceSendQueue = new BlockingCollection<SendJob>(new ConcurrentQueue<SendJob>(), boundedCapacity: 4096);
            // Telemetry also carries every Control job (see EnqueueSend), so it gets the largest
            // cap. Video gets the smallest, and when its queue is full, video frames are dropped
            // instead of blocking.
            _telemetrySendQueue = new BlockingCollection<SendJob>(new ConcurrentQueue<SendJob>(), boundedCapacity: 8192);
            _videoSendQueue = new BlockingCollection<SendJob>(new ConcurrentQueue<SendJob>(), boundedCapacity: 2048);
            // Each queue has its own background thread, so process exit is never held up by a send
            // thread, and a backlog in one queue does not delay the others.
            _voiceSendThread = new Thread(() => SendLoop(_voiceSendQueue!, _sendCts.Token)) { IsBackground = true, Name = "dornetia-relay-voice-send" };
            _telemetrySendThread = new Thread(() => SendLoop(_telemetrySendQueue!, _sendCts.Token)) { IsBackground = true, Name = "dornetia-relay-telemetry-send" };
            _videoSendThread = new Thread(() => SendLoop(_videoSendQueue!, _sendCts.Token)) { IsBackground = true, Name = "dornetia-relay-video-send" };
            _voiceSendThread.Start();
            _telemetrySendThread.Start();
            _videoSendThread.Start();

            // Timer periods: sweep every 5 s, directory resend every 1 s, telemetry batches every
            // 500 ms, health every 1 s. Each callback is wrapped in RunTimerSafe so a throw is
            // logged instead of escaping the timer thread.
            _sweepTimer = new Timer(_ => RunTimerSafe("SWEEP", Sweep), null,
                TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
            _directoryTimer = new Timer(_ => RunTimerSafe("DIR-SYNC", RetryDirectorySync), null,
                TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            _batchTimer = new Timer(_ => RunTimerSafe("BATCH", BroadcastTelemetryBatches), null,
                TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(500));
            _healthTimer = new Timer(_ => RunTimerSafe("HEALTH", BroadcastHealth), null,
                TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            // The cumulative counters are copied into the _health* fields as a starting baseline
            // for this run. _priorityUntilTicks is emptied so no entries survive from an earlier
            // run.
            _healthSince = DateTime.UtcNow;
            _priorityUntilTicks.Clear();
            _healthVoiceIn = Interlocked.Read(ref _voicePacketsIn);
            _healthVoiceOut = Interlocked.Read(ref _voicePacketsOut);
            _healthTelemetryIn = Interlocked.Read(ref _telemetryPacketsIn);
            _healthTelemetryOut = Interlocked.Read(ref _telemetryPacketsOut);
            _healthBytesOut = Interlocked.Read(ref _bytesOut);
            // Cached telemetry from an earlier run is discarded under the same lock that guards it
            // everywhere else.
            lock (_sync)
            {
                _latestTelemetry.Clear();
                _latestTelemetryUtc.Clear();
                _identityDirty.Clear();
            }
            RelayDirectorySnapshot directory;
            lock (_directoryLock)
            {
                // The priority-leader map is rebuilt from the loaded directory before traffic
                // arrives, and a clone is taken for the startup log so the log reads a stable
                // copy.
                RebuildPriorityLeaders(_directory);
                directory = CloneDirectory(_directory);
            }

            // The video server gets callbacks into this relay: session validation, watch
            // permission, publisher wake-up, control delivery and logging. It receives the current
            // video settings, and it is started on the same port number as the UDP socket.
            _videoServer = new RelayVideoServer(
                TryValidateVideoSession,
                CanWatchNetMember,
                WakeVideoPublisherUdp,
                SendVideoControlUdp,
                Log)
            {
                VideoEnabled = _videoEnabled,
                VideoQuality = _videoQuality,
                VideoMaxFps = _videoMaxFps
            };
            _videoServer.Start(Port, out var videoFailure);

            Log($"LISTENING UDP {Port}");
            Log("VIDEO UDP // 1200B FRAGMENTS // SEPARATE LOW-PRIORITY QUEUE");
            Log($"DIRECTORY v{directory.Version} // {directory.Nets.Count} NETS // " +
                (directory.Initialized ? "SHARED" : "LOCAL"));
            Log(string.IsNullOrWhiteSpace(AdminPassword)
                ? "ADMIN CONTROL DISABLED // NO ADMIN PASSWORD"
                : "ADMIN CONTROL ENABLED");
            // Only a log hint. It prints a ready-made pair of inbound allow rules, one for UDP and
            // one for TCP, on the bound port.
            Log($"FIREWALL: press the FIREWALL button to allow UDP + TCP {Port}, or run as admin: " +
                $"netsh advfirewall firewall add rule " +
                $"name=\"SelreBex Relay {Port} (UDP)\" dir=in action=allow " +
                $"protocol=UDP localport={Port} & " +
                $"netsh advfirewall firewall add rule " +
                $"name=\"SelreBex Relay {Port} (TCP)\" dir=in action=allow " +
                $"protocol=TCP localport={Port}");
            Log($"CAPACITY // {MaxSessions} CLIENTS // 16 NETS " +
                $"// VOICE 20 MS OPUS // HEALTH EVERY 5 S");
            message = "";
            return true;
        }
        catch (Exception ex)
        {
            // Failures after binding release the cipher and the socket, leaving IsRunning false,
            // and the exception message goes back to the caller.
            LogError("START", ex);
            App.Log("RELAY START", ex);
            _telemetryDecrypt?.Dispose();
            _telemetryDecrypt = null;
            _socket?.Dispose();
            _socket = null;
            message = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Does nothing when not running. Otherwise the order matters: stop producers, complete and
    /// drain the queues, close the socket, then flush the directory save and clear the in-memory
    /// tables.
    /// </summary>
    public void Stop()
    {
        if (_socket is null) return;
        // Cancelling both tokens first makes the receive loop and the send loops start exiting
        // before their resources are disposed underneath them.
        _cts?.Cancel();
        _sendCts?.Cancel();
        _videoServer?.Stop();
        _videoServer = null;
        // Pins and tactical caches are memory-only, so they are dropped here. Only the directory
        // and the statistics outlive a stop.
        lock (_pinsLock) _starmapPins.Clear();
        lock (_tacticalLock) { _recentTacticalByClient.Clear(); _recentTacticalDedup.Clear(); _hostileMarks.Clear(); }
        _sweepTimer?.Dispose();
        _sweepTimer = null;
        _directoryTimer?.Dispose();
        _directoryTimer = null;
        _batchTimer?.Dispose();
        _batchTimer = null;
        _healthTimer?.Dispose();
        _healthTimer = null;
        try
        {
            // Once a queue is marked complete, EnqueueSend's TryAdd throws
            // InvalidOperationException, which it counts as a drop. TryTake in SendLoop then ends
            // the loop when the queue is empty.
            _voiceSendQueue?.CompleteAdding();
            _telemetrySendQueue?.CompleteAdding();
            _videoSendQueue?.CompleteAdding();
        }
        catch
        {
            /* stopping */
        }
        // Pending statistics are written before the slower thread joins, so a hang there does not
        // cost them.
        _statistics.FlushIfDirty();
        try
        {
            // Each join waits at most 1 s. A thread that does not finish is abandoned, which is
            // acceptable only because all three are background threads.
            _voiceSendThread?.Join(TimeSpan.FromSeconds(1));
            _telemetrySendThread?.Join(TimeSpan.FromSeconds(1));
            _videoSendThread?.Join(TimeSpan.FromSeconds(1));
        }
        catch
        {
            /* stopping */
        }
        _voiceSendThread = null;
        _telemetrySendThread = null;
        _videoSendThread = null;
        // Jobs still queued own rented ArrayPool buffers. Draining returns those buffers before
        // the collections are disposed.
        DrainSendQueue(_voiceSendQueue);
        DrainSendQueue(_telemetrySendQueue);
        DrainSendQueue(_videoSendQueue);
        _voiceSendQueue?.Dispose();
        _telemetrySendQueue?.Dispose();
        _videoSendQueue?.Dispose();
        _voiceSendQueue = null;
        _telemetrySendQueue = null;
        _videoSendQueue = null;
        _sendCts?.Dispose();
        _sendCts = null;
        // Disposing the socket makes a pending ReceiveAsync throw, which ReceiveLoopAsync treats
        // as a signal to exit.
        _socket.Dispose();
        _socket = null;
        try { _receiveTask?.Wait(TimeSpan.FromSeconds(1)); }
        catch { /* stopping */ }
        _receiveTask = null;
        _cts?.Dispose();
        _cts = null;
        // The debounce timer is disposed first so it cannot fire during or after the synchronous
        // flush below. The flush then writes any snapshot still pending.
        lock (_directorySaveLock)
        {
            _directorySaveTimer?.Dispose();
            _directorySaveTimer = null;
        }
        FlushDirectorySave();
        // The cipher is disposed under the same lock that TryReadTelemetryPayload holds while
        // decrypting, so a decrypt in progress never runs on a disposed instance.
        lock (_telemetryCryptoLock)
        {
            _telemetryDecrypt?.Dispose();
            _telemetryDecrypt = null;
        }
        _telemetryParseErrorsLogged.Clear();
        _priorityUntilTicks.Clear();
        // Sessions and all derived routing snapshots are replaced together under _sync, so readers
        // see either the full old set or empty collections.
        lock (_sync)
        {
            _sessions.Clear();
            _allSessions = [];
            _netRoutes = new();
            _sessionsByClientId = new();
            _latestTelemetry.Clear();
            _latestTelemetryUtc.Clear();
            _identityDirty.Clear();
        }
        lock (_directoryLock)
        {
            _seedStaging.Clear();
            _upsertChunks.Clear();
            _seedChunks.Clear();
        }
        Log("RELAY STOPPED");
    }

    /// <summary>
    /// Peer rows are built under _sync and sorted by name without regard to case. The global
    /// counters are read with Interlocked afterwards, so the figures are not one atomic cut across
    /// all counters.
    /// </summary>
    public RelaySnapshot Snapshot()
    {
        List<RelayPeerSnapshot> peers;
        lock (_sync)
        {
            var now = DateTime.UtcNow;
            // Idle time is clamped at 0, so a session touched between taking now and reading
            // LastSeenTicks never shows negative seconds.
            peers = _sessions.Values
                .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .Select(s => new RelayPeerSnapshot(
                    s.Name,
                    s.ClientId,
                    s.EndPoint.ToString(),
                    FormatNets(s.Nets),
                    Math.Max(0, (now - s.LastSeenUtc).TotalSeconds),
                    Interlocked.Read(ref s.PacketsIn),
                    Interlocked.Read(ref s.PacketsOut),
                    Interlocked.Read(ref s.BytesOut)))
                .ToList();
        }

        var uptime = IsRunning ? (DateTime.UtcNow - _startedUtc).TotalSeconds : 0;
        // Uses the same 2 s voice window as ActiveSpeakerCount: a session whose last voice packet
        // is newer than two seconds ago counts as an active speaker.
        var recentTicks = DateTime.UtcNow.AddSeconds(-2).Ticks;
        var active = 0;
        foreach (var session in _allSessions)
        {
            if (Interlocked.Read(ref session.LastVoiceTicks) >= recentTicks) active++;
        }
        return new RelaySnapshot(
            IsRunning,
            Port,
            peers,
            Interlocked.Read(ref _packetsIn),
            Interlocked.Read(ref _packetsOut),
            Interlocked.Read(ref _bytesIn),
            Interlocked.Read(ref _bytesOut),
            Interlocked.Read(ref _dropped),
            Interlocked.Read(ref _rejected),
            Interlocked.Read(ref _unrouted),
            Interlocked.Read(ref _voicePacketsIn),
            Interlocked.Read(ref _voicePacketsOut),
            Interlocked.Read(ref _telemetryPacketsIn),
            Interlocked.Read(ref _telemetryPacketsOut),
            Interlocked.Read(ref _prioritySuppressed),
            Interlocked.Read(ref _sendErrors),
            Interlocked.Read(ref _badTokens),
            Interlocked.Read(ref _sendQueueDrops),
            SafeQueueDepth(_voiceSendQueue),
            SafeQueueDepth(_telemetrySendQueue),
            active,
            uptime,
            _videoServer?.IsListening == true,
            _videoServer?.ActiveStreamCount ?? 0,
            _videoServer?.FramesDropped ?? 0);
    }

    /// <summary>
    /// Hands out relay log lines in order, one per call. The queue is capped at 500 by Log, so a
    /// caller that polls slowly loses the oldest lines.
    /// </summary>
    public bool TryDequeueLog(out string text) => _events.TryDequeue(out text!);

    /// <summary>
    /// Stops first, so the statistics store is disposed only after Stop has flushed it.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _statistics.Dispose();
    }

    /// <summary>
    /// Receives datagrams one at a time. All parsing and routing for a datagram runs synchronously
    /// on this loop before the next receive is issued.
    /// </summary>
    private async Task ReceiveLoopAsync(UdpClient socket, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            UdpReceiveResult result;
            try
            {
                // Passing the token makes ReceiveAsync return at once on cancellation instead of
                // waiting for the next datagram.
                result = await socket.ReceiveAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation and socket disposal both mean Stop is in progress, so the loop ends
                // quietly without logging.
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException ex)
            {
                // A socket error during shutdown ends the loop. Any other socket error is logged,
                // and the loop keeps receiving, so one bad datagram exchange does not kill the
                // relay.
                if (token.IsCancellationRequested)
                    break;
                App.Log("RELAY RECV", ex);
                LogError("RECV", ex);
                continue;
            }

            // Every received datagram is counted, even ones the handlers later reject or drop.
            Interlocked.Increment(ref _packetsIn);
            Interlocked.Add(ref _bytesIn, result.Buffer.Length);
            try
            {
                HandleDatagram(result.Buffer, result.RemoteEndPoint);
            }
            catch (Exception ex)
            {
                // A handler that throws costs only that datagram: it is counted as dropped and
                // logged, and the loop moves on.
                Interlocked.Increment(ref _dropped);
                App.Log("RELAY HANDLE", ex);
                LogError("HANDLE", ex);
            }
        }
    }

    /// <summary>
    /// Reads the message-type prefix and dispatches to a handler. Each parser must succeed before
    /// its handler runs, and a datagram that fails to parse is ignored without reply.
    /// </summary>
    private void HandleDatagram(ReadOnlySpan<byte> buffer, IPEndPoint endpoint)
    {
        if (!RelayProtocol.TryReadPrefix(buffer, out var type))
        {
            Interlocked.Increment(ref _dropped);
            return;
        }

        switch (type)
        {
            case RelayMessageType.Register:
                HandleRegister(buffer, endpoint);
                break;
            case RelayMessageType.Heartbeat:
                // A heartbeat counts only when the token exists and the source IP matches the
                // session. Either failure is counted as a rejection with no reply.
                if (RelayProtocol.TryReadTokenMessage(buffer, RelayMessageType.Heartbeat, out var heartbeatToken) &&
                    Touch(heartbeatToken, endpoint))
                    break;
                Interlocked.Increment(ref _rejected);
                break;
            case RelayMessageType.UpdateNets:
                HandleUpdateNets(buffer, endpoint);
                break;
            case RelayMessageType.Voice:
                HandleVoice(buffer);
                break;
            case RelayMessageType.VideoFrame:
                HandleUdpVideoFrame(buffer);
                break;
            case RelayMessageType.VideoControl:
                HandleUdpVideoControl(buffer);
                break;
            case RelayMessageType.StarmapPin:
                HandleStarmapPin(buffer);
                break;
            case RelayMessageType.TacticalEvent:
                HandleTacticalEvent(buffer);
                break;
            case RelayMessageType.CargoRoute:
                HandleCargoRoute(buffer);
                break;
            case RelayMessageType.Telemetry:
                HandleTelemetry(buffer);
                break;
            case RelayMessageType.TelemetryBatchRequest:
                if (RelayProtocol.TryReadTokenMessage(buffer, RelayMessageType.TelemetryBatchRequest, out var batchToken))
                    HandleTelemetryBatchRequest(batchToken);
                break;
            // The old plaintext admin login is always answered with a denial. Only the nonce-based
            // proof path in HandleAdminLoginProof can grant admin.
            case RelayMessageType.AdminLogin:
                Interlocked.Increment(ref _rejected);
                Log($"ADMIN REJECTED {endpoint} // PLAINTEXT LOGIN DISABLED");
                SendAdminResult(endpoint, RelayProtocol.AdminDenied);
                break;
            case RelayMessageType.AdminLoginProof:
                HandleAdminLoginProof(buffer, endpoint);
                break;
            case RelayMessageType.DirectoryRequest:
                if (RelayProtocol.TryReadTokenMessage(buffer, RelayMessageType.DirectoryRequest, out var directoryToken))
                    HandleDirectoryRequest(directoryToken, endpoint);
                break;
            case RelayMessageType.DirectoryAck:
                if (RelayProtocol.TryReadDirectoryAck(buffer, out var ackToken, out var version))
                    HandleDirectoryAck(ackToken, version);
                break;
            case RelayMessageType.DirectoryUpsertNet:
                if (RelayProtocol.TryReadDirectoryUpsertNet(buffer, out var upsertToken, out var upsertNet))
                    HandleDirectoryUpsert(upsertToken, upsertNet, endpoint);
                break;
            case RelayMessageType.DirectoryUpsertNetChunk:
                if (RelayProtocol.TryReadDirectoryUpsertNetChunk(buffer, out var upsertChunkToken, out var upsertChunkIndex, out var upsertChunkCount, out var upsertChunk))
                    HandleDirectoryUpsertChunk(
                        upsertChunkToken,
                        upsertChunkIndex,
                        upsertChunkCount,
                        upsertChunk,
                        endpoint);
                break;
            case RelayMessageType.DirectorySeedNet:
                if (RelayProtocol.TryReadDirectorySeedNet(buffer, out var seedToken, out var seedNet))
                    HandleDirectorySeedNet(seedToken, seedNet, endpoint);
                break;
            case RelayMessageType.DirectorySeedNetChunk:
                if (RelayProtocol.TryReadDirectorySeedNetChunk(buffer, out var seedChunkToken, out var seedChunkIndex, out var seedChunkCount, out var seedChunk))
                    HandleDirectorySeedChunk(
                        seedChunkToken,
                        seedChunkIndex,
                        seedChunkCount,
                        seedChunk,
                        endpoint);
                break;
            case RelayMessageType.DirectoryDeleteNet:
                if (RelayProtocol.TryReadDirectoryDeleteNet(buffer, out var deleteToken, out var deletedNetId))
                    HandleDirectoryDelete(deleteToken, deletedNetId, endpoint);
                break;
            case RelayMessageType.DirectorySeedBegin:
                if (RelayProtocol.TryReadTokenMessage(buffer, RelayMessageType.DirectorySeedBegin, out var seedBeginToken))
                    HandleDirectorySeedBegin(seedBeginToken, endpoint);
                break;
            case RelayMessageType.DirectorySeedCommit:
                if (RelayProtocol.TryReadTokenMessage(buffer, RelayMessageType.DirectorySeedCommit, out var seedCommitToken))
                    HandleDirectorySeedCommit(seedCommitToken, endpoint);
                break;
            case RelayMessageType.DirectorySelfMembership:
                if (RelayProtocol.TryReadDirectorySelfMembership(buffer, out var membershipToken, out var membershipNetId, out var membershipJoin))
                    HandleDirectorySelfMembership(membershipToken, membershipNetId, membershipJoin, endpoint);
                break;
            case RelayMessageType.DirectoryPrioritySpeaker:
                if (RelayProtocol.TryReadDirectoryPrioritySpeaker(buffer, out var priorityToken, out var priorityNetId, out var priorityEnabled))
                    HandleDirectoryPrioritySpeaker(priorityToken, priorityNetId, priorityEnabled, endpoint);
                break;
            case RelayMessageType.DirectoryMemberVideo:
                if (RelayProtocol.TryReadDirectoryMemberVideo(buffer, out var memberVideoToken, out var memberVideoNetId, out var memberVideoEnabled))
                    HandleDirectoryMemberVideo(memberVideoToken, memberVideoNetId, memberVideoEnabled, endpoint);
                break;
            case RelayMessageType.DirectorySelfBoss:
                if (RelayProtocol.TryReadDirectorySelfBoss(buffer, out var bossToken, out var bossNetId, out var bossClaim))
                    HandleDirectorySelfBoss(bossToken, bossNetId, bossClaim, endpoint);
                break;
            case RelayMessageType.DirectorySetOfficer:
                if (RelayProtocol.TryReadDirectorySetOfficer(buffer, out var officerToken, out var targetClientId, out var isOfficer))
                    HandleDirectorySetOfficer(officerToken, targetClientId, isOfficer, endpoint);
                break;
            case RelayMessageType.StatisticsRequest:
                if (RelayProtocol.TryReadTokenMessage(buffer, RelayMessageType.StatisticsRequest, out var statsToken))
                    HandleStatisticsRequest(statsToken, endpoint);
                break;
            case RelayMessageType.StatisticsReset:
                if (RelayProtocol.TryReadStatisticsResetPlayer(buffer, out var statsResetToken, out var statsTargetClientId))
                    HandleStatisticsResetPlayer(statsResetToken, statsTargetClientId, endpoint);
                break;
            // Leaving requires the session's own source IP, through TryGetSession, so a Bye with a
            // valid token from another address does not remove the session.
            case RelayMessageType.Bye:
                if (RelayProtocol.TryReadTokenMessage(buffer, RelayMessageType.Bye, out var token) &&
                    TryGetSession(token, endpoint, out _))
                    RemoveSession(token, "LEFT");
                break;
            default:
                Interlocked.Increment(ref _dropped);
                break;
        }
    }

    /// <summary>
    /// Validates the register message and room, resolves client-id and callsign conflicts, issues a
    /// fresh token, rebuilds routing, and then sends the joiner everything it needs to resume its
    /// state.
    /// </summary>
    private void HandleRegister(ReadOnlySpan<byte> buffer, IPEndPoint endpoint)
    {
        if (!RelayProtocol.TryReadRegister(buffer, out var clientId, out var roomHash, out var displayName, out var nets))
        {
            Interlocked.Increment(ref _rejected);
            Log($"REJECT MALFORMED {endpoint}");
            SendReject(endpoint, RelayRejectReason.Malformed);
            return;
        }
        // A fixed-time comparison of the room hash, so a mismatch does not return faster on an
        // earlier differing byte.
        if (!CryptographicOperations.FixedTimeEquals(roomHash, _roomHash))
        {
            Interlocked.Increment(ref _rejected);
            SendReject(endpoint, RelayRejectReason.BadRoom);
            Log($"REJECT ROOM {endpoint}");
            return;
        }

        // A blank name becomes "CLIENT-" plus the first four hex digits of the client id,
        // upper-cased. Otherwise the trimmed name is cut to MaxMemberNameBytes characters.
        var displayNameText = string.IsNullOrWhiteSpace(displayName)
            ? "CLIENT-" + clientId.ToString("N")[..4].ToUpperInvariant()
            : displayName.Trim()[..Math.Min(displayName.Trim().Length, RelayProtocol.MaxMemberNameBytes)];
        // Only the first MaxNets entries of the requested nets are kept. Duplicates collapse in
        // the set.
        var initialNets = new HashSet<uint>(nets.Take(RelayProtocol.MaxNets));

        uint token;
        Session session;
        bool replaced = false;
        lock (_sync)
        {
            // A client id may hold only one session. An earlier one that is still fresh (under 20
            // s) and sits on a different IP wins, and the newcomer is rejected. Otherwise the old
            // session is replaced, for example after a crash and reconnect from the same address.
            var staleSession = _sessions.Values.FirstOrDefault(session => session.ClientId == clientId);
            if (staleSession is not null)
            {
                var age = DateTime.UtcNow - staleSession.LastSeenUtc;
                if (age.TotalSeconds < SessionTimeoutSeconds && !staleSession.EndPoint.Address.Equals(endpoint.Address))
                {
                    Interlocked.Increment(ref _rejected);
                    Log($"REJECT CLIENT ID {displayNameText} {endpoint} // ACTIVE ON DIFFERENT IP");
                    SendRejectLocked(endpoint, RelayRejectReason.NameInUse);
                    return;
                }

                Log($"REPLACED {staleSession.Name} {staleSession.EndPoint} " +
                    "// SAME CLIENT ID");
                // The old session's token and its cached telemetry are dropped, but no peer-left
                // is broadcast: the same client id reappears below with its new token.
                _sessions.TryRemove(staleSession.Token, out _);
                _latestTelemetry.Remove(staleSession.ClientId);
                _latestTelemetryUtc.Remove(staleSession.ClientId);
                _identityDirty.Remove(staleSession.ClientId);
                replaced = true;
            }
            // Callsigns must be unique without regard to case across different client ids. A
            // client re-registering with its own name passes.
            if (_sessions.Values.Any(session => session.ClientId != clientId &&
                                                session.Name.Equals(displayNameText, StringComparison.OrdinalIgnoreCase)))
            {
                Interlocked.Increment(ref _rejected);
                Log($"REJECT CALLSIGN {displayNameText} {endpoint}");
                SendRejectLocked(endpoint, RelayRejectReason.NameInUse);
                return;
            }
            // The capacity check comes after the stale session was removed, so a reconnect at
            // 64/64 reuses its own slot instead of being turned away.
            if (_sessions.Count >= MaxSessions)
            {
                Interlocked.Increment(ref _rejected);
                Log($"REJECT FULL {endpoint}");
                SendRejectLocked(endpoint, RelayRejectReason.Full);
                return;
            }

            // Tokens are drawn from 1..int.MaxValue-1, so 0 is never issued, and the draw repeats
            // until the token is unused.
            do
            {
                token = (uint)RandomNumberGenerator.GetInt32(1, int.MaxValue);
            }
            while (_sessions.ContainsKey(token));

            session = new Session
            {
                Token = token,
                ClientId = clientId,
                Name = displayNameText,
                EndPoint = endpoint,
                Nets = initialNets,
                LastSeenTicks = DateTime.UtcNow.Ticks,
                AdminNonce = RandomNumberGenerator.GetBytes(RelayProtocol.AdminNonceBytes)
            };
            // The token is the dictionary key for all later lookups. A fresh admin nonce is issued
            // with every session, and admin rights always start off.
            _sessions[token] = session;
            // A new session clears this client's entry in the set of already-logged telemetry
            // parse errors, so its next telemetry parse error is logged again.
            _telemetryParseErrorsLogged.Remove(clientId);
            RebuildRoutingLocked();
        }

        // The ack goes out before the snapshots, so the client knows its token and nonce before
        // directory, pin, cargo, hostile-mark and contact packets arrive.
        SendAck(endpoint, token, session.AdminNonce);
        // Attribute any burst-buffered telemetry to this (client, callsign) at
        // exactly this moment — the client flushes right after its register ack.
        _statistics.RecordSessionJoin(clientId, displayNameText);
        // Peer info goes both ways: every existing peer learns the joiner, and the joiner learns
        // each existing peer.
        AnnounceJoin(session);
        // Push the persisted snapshot (station directory + org membership) to
        // the joiner so reconnect silently restores membership.
        SendDirectorySnapshot(session);
        // Pins are filtered per session by IsPinVisibleToSession. Cargo routes are sent
        // unfiltered.
        SendStarmapPinsSnapshot(session);
        SendCargoRoutesSnapshot(session);
        SendHostileMarksSnapshot(session);
        SendExternalContactsSnapshot(session);
        // Any directory membership saved under an older callsign for this client id is renamed. A
        // change bumps the directory version and rebroadcasts it.
        UpdateDirectoryMemberName(clientId, displayNameText);
        Log($"{(replaced ? "REJOIN" : "JOIN")} {displayNameText} {endpoint} NET {FormatNets(initialNets)}");
    }

    /// <summary>
    /// Replaces a session's net list and republishes routing, so voice fan-out uses the new nets
    /// from the next packet on.
    /// </summary>
    private void HandleUpdateNets(ReadOnlySpan<byte> buffer, IPEndPoint endpoint)
    {
        if (!RelayProtocol.TryReadUpdateNets(buffer, out var token, out var nets))
        {
            Interlocked.Increment(ref _rejected);
            return;
        }

        Session session;
        lock (_sync)
        {
            // Only the session's own IP may change its nets. The port is allowed to change and is
            // stored below.
            if (!_sessions.TryGetValue(token, out session) ||
                !session.EndPoint.Address.Equals(endpoint.Address))
            {
                Interlocked.Increment(ref _rejected);
                return;
            }
            // A new set replaces the old one instead of being edited in place, so
            // RebuildRoutingLocked and other readers never see a half-updated set.
            session.Nets = new HashSet<uint>(nets.Take(RelayProtocol.MaxNets));
            session.Touch(DateTime.UtcNow.Ticks);
            session.EndPoint = endpoint;
            RebuildRoutingLocked();
            Log($"NETS {session.Name} {FormatNets(session.Nets)}");
        }
        // Peers are told the new nets. The sender is excluded by passing it as the job's sender.
        BroadcastPeerInfo(session);
        // Pin visibility depends on session.Nets through the wire-id check in
        // IsPinVisibleToSession, so the updated session is offered pins again.
        SendStarmapPinsSnapshot(session);
    }

    /// <summary>
    /// Passes a client's video control payload to the video server when one is running, together
    /// with the caller's identity and whether it is an admin or an officer.
    /// </summary>
    private void HandleUdpVideoControl(ReadOnlySpan<byte> buffer)
    {
        var video = _videoServer;
        if (video is null) return;
        if (!RelayProtocol.TryReadClientVideoControl(buffer,
                out var token, out var payload))
        {
            Interlocked.Increment(ref _dropped);
            return;
        }
        // An unknown token counts as both a rejection and a bad token. Unlike TryGetSession, no
        // source-IP match is checked here.
        if (!_sessions.TryGetValue(token, out var session))
        {
            Interlocked.Increment(ref _rejected);
            Interlocked.Increment(ref _badTokens);
            return;
        }

        session.Touch(DateTime.UtcNow.Ticks);
        Interlocked.Increment(ref session.PacketsIn);
        video.HandleUdpControl(
            session.ClientId,
            session.Name,
            session.IsAdmin || IsOfficer(session),
            payload);
    }

    /// <summary>
    /// Wraps a control packet from the video server in a relay frame and queues it for one client.
    /// Unknown or departed client ids are ignored.
    /// </summary>
    private void SendVideoControlUdp(Guid targetClientId, byte[] controlPacket)
    {
        if (!_sessionsByClientId.TryGetValue(targetClientId, out var target)) return;
        // The frame is built on the stack. EnqueueSend copies it into a pooled buffer, so the
        // stack span does not have to outlive this call.
        Span<byte> data = stackalloc byte[RelayProtocol.MaxDatagramBytes];
        var length = RelayProtocol.WriteRelayVideoControl(data, controlPacket);
        if (length > 0)
            EnqueueSend(data[..length], null, [target], SendKind.Control);
    }

    /// <summary>
    /// Verifies a nonce-based admin proof with a per-IP lockout. The session's nonce is rotated
    /// after every attempt, and the result is sent back with the new nonce.
    /// </summary>
    private void HandleAdminLoginProof(ReadOnlySpan<byte> buffer, IPEndPoint endpoint)
    {
        if (!RelayProtocol.TryReadAdminLoginProof(buffer, out var token, out var proof))
        {
            Interlocked.Increment(ref _rejected);
            return;
        }
        var now = DateTime.UtcNow;
        lock (_sync)
        {
            // An address still inside its lockout window gets a denial before the proof is even
            // looked at. The failure count is not increased during the lockout.
            if (_adminFailures.TryGetValue(endpoint.Address, out var recent) && recent.Blocked > now)
            {
                Interlocked.Increment(ref _rejected);
                Log($"ADMIN RATE LIMITED {endpoint.Address}");
                SendAdminResult(endpoint, RelayProtocol.AdminDenied);
                return;
            }
        }

        Session requester;
        byte[] nonce;
        lock (_sync)
        {
            // The proof must come from the IP the session registered from. A mismatch is counted
            // but gets no reply.
            if (!_sessions.TryGetValue(token, out var found) ||
                !found.EndPoint.Address.Equals(endpoint.Address))
            {
                Interlocked.Increment(ref _rejected);
                return;
            }
            requester = found;
            requester.Touch(now.Ticks);
            requester.EndPoint = endpoint;
            nonce = requester.AdminNonce;
        }

        // Status is chosen in three ways: no password gives AdminDisabled; a nonce of the right
        // length gives Ok or Denied from a fixed-time comparison against
        // ComputeAdminProof(password, nonce, clientId, token); any other nonce gives Denied.
        var password = AdminPassword ?? "";
        byte status;
        if (password.Length == 0)
            status = RelayProtocol.AdminDisabled;
        else if (nonce.Length == RelayProtocol.AdminNonceBytes)
            status = CryptographicOperations.FixedTimeEquals(
                RelayProtocol.ComputeAdminProof(password, nonce, requester.ClientId, requester.Token),
                proof)
                ? RelayProtocol.AdminOk
                : RelayProtocol.AdminDenied;
        else
            status = RelayProtocol.AdminDenied;
        // A fresh nonce is drawn whatever the outcome, so each nonce is checked against at most
        // one proof.
        var nextNonce = RandomNumberGenerator.GetBytes(RelayProtocol.AdminNonceBytes);

        lock (_sync)
        {
            requester.AdminNonce = nextNonce;
            // Admin is granted only on Ok. A failed or disabled attempt also clears admin rights
            // the session already held.
            requester.IsAdmin = status == RelayProtocol.AdminOk;
            if (status == RelayProtocol.AdminOk)
            {
                _adminFailures.Remove(endpoint.Address);
            }
            else if (status == RelayProtocol.AdminDenied)
            {
                // The failure table is cleared wholesale once it holds more than 512 addresses,
                // which also lifts every current lockout.
                if (_adminFailures.Count > 512)
                    _adminFailures.Clear();
                var failures = _adminFailures.TryGetValue(endpoint.Address, out var previous)
                    ? previous.Failures + 1
                    : 1;
                // Lockout starts on the fifth consecutive denial: failures 1 to 4 store
                // DateTime.MinValue, and failure 5 blocks the address for 60 s. Later failures
                // during the lockout are not counted, because of the early return above. The
                // Disabled status never counts as a failure.
                var blocked = failures >= AdminMaxFailures ? now + AdminLockoutDuration : DateTime.MinValue;
                _adminFailures[endpoint.Address] = (failures, blocked);
            }
        }
        // The new nonce goes back with the result, so the client's next attempt signs the right
        // nonce.
        SendAdminResult(endpoint, status, nextNonce);
        // An admin can see pins hidden from ordinary members, so the full visible set is sent
        // again after login.
        if (status == RelayProtocol.AdminOk)
            SendStarmapPinsSnapshot(requester);
        Log(status == RelayProtocol.AdminOk ? $"ADMIN LOGIN {requester.Name}" : $"ADMIN DENIED {requester.Name}");
    }

    /// <summary>
    /// With no nonce, an empty span is written, as used for plaintext-login and rate-limit denials.
    /// </summary>
    private void SendAdminResult(IPEndPoint endpoint, byte status, ReadOnlySpan<byte> nextNonce = default)
    {
        Span<byte> data = stackalloc byte[32];
        var length = RelayProtocol.WriteAdminLoginResult(data, status, nextNonce);
        Send(endpoint, data[..length]);
    }

    /// <summary>
    /// Lets a client pull the current directory on demand. It needs a live session on the same IP.
    /// </summary>
    private void HandleDirectoryRequest(uint token, IPEndPoint endpoint)
    {
        if (!TryGetSession(token, endpoint, out var requester) || requester is null)
        {
            Interlocked.Increment(ref _rejected);
            return;
        }
        SendDirectorySnapshot(requester);
    }

    /// <summary>
    /// Records which directory version a client confirmed. RetryDirectorySync keeps resending the
    /// snapshot to any session whose acked version differs from the current one.
    /// </summary>
    private void HandleDirectoryAck(uint token, uint version)
    {
        if (!_sessions.TryGetValue(token, out var session))
        {
            Interlocked.Increment(ref _rejected);
            return;
        }
        session.DirectoryVersionAcked = version;
        session.DirectoryAcked = true;
    }

    /// <summary>
    /// Adds or replaces one net in the shared directory. Admins and officers only. The net is
    /// normalized first, and the result is committed copy-on-write.
    /// </summary>
    private void HandleDirectoryUpsert(
        uint token,
        RelayDirectoryNet request,
        IPEndPoint endpoint)
    {
        lock (_directoryLock)
        {
            // A complete upsert supersedes any chunked upsert of the same net from this token, so
            // its partial assembly is thrown away.
            _upsertChunks.Remove((token, request.Id));
        }
        if (!TryGetSession(token, endpoint, out var requester) || requester is null)
        {
            Interlocked.Increment(ref _rejected);
            return;
        }
        // Non-admin, non-officer callers are refused with DirectoryDisabled when no admin password
        // is set, and with Denied otherwise.
        var officer = !requester.IsAdmin && IsOfficer(requester);
        if (!requester.IsAdmin && !officer)
        {
            var denied = AdminDirectoryStatus(requester);
            SendDirectoryResult(endpoint, denied, _directory.Version,
                denied == RelayProtocol.DirectoryDisabled ? "ADMIN DISABLED" : "ADMIN REQUIRED");
            return;
        }
        // Normalization rejects an empty id or a blank name. It also trims and caps text fields,
        // drops duplicate or empty members, and drops a boss who is not a member.
        if (!TryNormalizeNet(request, out var clean))
        {
            SendDirectoryResult(endpoint, RelayProtocol.DirectoryInvalid, _directory.Version, "INVALID NET");
            return;
        }

        byte status;
        RelayDirectorySnapshot snapshot;
        lock (_directoryLock)
        {
            // The change is made on a clone, so _directory is swapped in whole and readers that
            // grabbed the old reference keep a consistent object.
            var next = CloneDirectory(_directory);
            var existing = next.Nets.FindIndex(candidate => candidate.Id == clean.Id);
            // A new id is refused once the directory holds MaxNets nets. A rename that collides,
            // without regard to case, with a different net's name is refused too.
            if (existing < 0 && next.Nets.Count >= RelayProtocol.MaxNets)
            {
                status = RelayProtocol.DirectoryInvalid;
                snapshot = CloneDirectory(_directory);
            }
            else if (next.Nets.Any(candidate =>
                         candidate.Id != clean.Id &&
                         string.Equals(candidate.Name, clean.Name, StringComparison.OrdinalIgnoreCase)))
            {
                status = RelayProtocol.DirectoryInvalid;
                snapshot = CloneDirectory(_directory);
            }
            else
            {
                if (existing >= 0) next.Nets[existing] = clean;
                else next.Nets.Add(clean);
                next.Initialized = true;
                // The version always moves forward and never lands on 0: at uint.MaxValue the +1
                // wraps to 0, and Math.Max lifts it to 1.
                next.Version = Math.Max(_directory.Version + 1, 1);
                // Initialized is set both before and after Sanitize, so the swapped-in snapshot is
                // marked shared whatever Sanitize hands back.
                next = RelayDirectoryStore.Sanitize(next);
                next.Initialized = true;
                _directory = next;
                RebuildPriorityLeaders(next);
                snapshot = CloneDirectory(next);
                status = RelayProtocol.DirectoryOk;
            }
        }

        // Saving, broadcasting and pin resends run outside _directoryLock, on the snapshot copy
        // taken inside it.
        if (status == RelayProtocol.DirectoryOk)
        {
            ScheduleDirectorySave(snapshot);
            BroadcastDirectorySnapshot(snapshot);
            // Every member and the boss of the changed net get pins again, because pin visibility
            // depends on net membership.
            var memberIds = clean.Members.Select(m => m.ClientId).ToHashSet();
            if (clean.BossClientId is { } boss) memberIds.Add(boss);
            Session[] members;
            lock (_sync)
                members = _allSessions.Where(s => memberIds.Contains(s.ClientId)).ToArray();
            foreach (var member in members)
                SendStarmapPinsSnapshot(member);
            Log($"DIRECTORY UPSERT {clean.Name} // v{snapshot.Version}");
        }
        SendDirectoryResult(endpoint, status, snapshot.Version,
            status == RelayProtocol.DirectoryOk ? "SYNCED" : "REJECTED");
    }

    /// <summary>
    /// Collects a large net that arrives as several member chunks, keyed by token and net id. When
    /// all chunks are in, the assembled net goes through the normal upsert path.
    /// </summary>
    private void HandleDirectoryUpsertChunk(
        uint token,
        byte chunkIndex,
        byte chunkCount,
        RelayDirectoryNet chunk,
        IPEndPoint endpoint)
    {
        // Malformed chunk headers are dropped silently: a zero count, an index at or past the
        // count, a count above 64 or an empty net id.
        if (chunk.Id == Guid.Empty || chunkCount == 0 || chunkIndex >= chunkCount ||
            chunkCount > MaxSessions)
            return;
        if (!TryGetSession(token, endpoint, out var requester) || requester is null ||
            (!requester.IsAdmin && !IsOfficer(requester)))
        {
            Interlocked.Increment(ref _rejected);
            return;
        }

        RelayDirectoryNet? complete = null;
        lock (_directoryLock)
        {
            var key = (token, chunk.Id);
            if (!_upsertChunks.TryGetValue(key, out var assembly))
            {
                // No more than 64 assemblies are in progress at once across all clients. Beyond
                // that, chunks starting a new net are ignored until Sweep expires idle ones.
                if (_upsertChunks.Count >= MaxSessions) return;
                assembly = new DirectoryChunkAssembly();
                _upsertChunks[key] = assembly;
            }
            // MergeChunk returns false for a duplicate chunk index, so a resent chunk cannot
            // complete the set twice.
            if (MergeChunk(assembly, chunk, chunkIndex, chunkCount) && assembly.Complete)
            {
                complete = assembly.Net;
                _upsertChunks.Remove(key);
            }
        }
        // The completed net is handed to HandleDirectoryUpsert outside the lock. That method
        // checks the permissions again and removes the same key.
        if (complete is not null)
            HandleDirectoryUpsert(token, complete, endpoint);
    }

    /// <summary>
    /// Removes a net by id. Admins and officers only. An unknown id returns DirectoryInvalid
    /// without bumping the version.
    /// </summary>
    private void HandleDirectoryDelete(uint token, Guid netId, IPEndPoint endpoint)
    {
        if (!TryGetSession(token, endpoint, out var requester) || requester is null)
        {
            Interlocked.Increment(ref _rejected);
            return;
        }
        if (!requester.IsAdmin && !IsOfficer(requester))
        {
            var denied = AdminDirectoryStatus(requester);
            SendDirectoryResult(endpoint, denied, _directory.Version,
                denied == RelayProtocol.DirectoryDisabled ? "ADMIN DISABLED" : "ADMIN REQUIRED");
            return;
        }

        byte status;
        RelayDirectorySnapshot snapshot;
        lock (_directoryLock)
        {
            var next = CloneDirectory(_directory);
            // RemoveAll returns the number of nets removed. Zero means the id was never in the
            // directory.
            if (next.Nets.RemoveAll(net => net.Id == netId) == 0)
            {
                status = RelayProtocol.DirectoryInvalid;
                snapshot = CloneDirectory(_directory);
            }
            else
            {
                next.Initialized = true;
                next.Version = Math.Max(_directory.Version + 1, 1);
                next = RelayDirectoryStore.Sanitize(next);
                next.Initialized = true;
                _directory = next;
                RebuildPriorityLeaders(next);
                snapshot = CloneDirectory(next);
                status = RelayProtocol.DirectoryOk;
            }
        }
        if (status == RelayProtocol.DirectoryOk)
        {
            ScheduleDirectorySave(snapshot);
            BroadcastDirectorySnapshot(snapshot);
            Log($"DIRECTORY DELETE {netId:N} // v{snapshot.Version}");
        }
        SendDirectoryResult(endpoint, status, snapshot.Version,
            status == RelayProtocol.DirectoryOk ? "DELETED" : "REJECTED");
    }

    /// <summary>
    /// Lets any session join or leave a directory net as itself. The version is bumped only when
    /// membership or the stored name actually changes.
    /// </summary>
    private void HandleDirectorySelfMembership(
        uint token,
        Guid netId,
        bool join,
        IPEndPoint endpoint)
    {
        if (!TryGetSession(token, endpoint, out var session) || session is null)
        {
            Interlocked.Increment(ref _rejected);
            return;
        }
        byte status = RelayProtocol.DirectoryOk;
        string reason;
        bool changed = false;
        RelayDirectorySnapshot snapshot;
        lock (_directoryLock)
        {
            var next = CloneDirectory(_directory);
            var net = next.Nets.FirstOrDefault(candidate => candidate.Id == netId);
            if (net is null)
            {
                status = RelayProtocol.DirectoryInvalid;
                reason = "NET NOT FOUND";
                snapshot = CloneDirectory(_directory);
                // The goto skips the commit block and goes straight to the reply, carrying the
                // unchanged snapshot and the reason.
                goto Respond;
            }
            // Locked nets can be joined only by an admin. Leaving a locked net is always allowed.
            if (join && net.Locked && !session.IsAdmin)
            {
                status = RelayProtocol.DirectoryLocked;
                reason = "NET LOCKED";
                snapshot = CloneDirectory(_directory);
                goto Respond;
            }

            var member = net.Members.FirstOrDefault(candidate => candidate.ClientId == session.ClientId);
            // The live callsign, trimmed and capped, is what gets written. A rejoin under a new
            // callsign updates the stored name instead of adding a second entry.
            var name = (session.Name ?? "").Trim();
            if (name.Length > RelayProtocol.MaxMemberNameBytes)
                name = name[..RelayProtocol.MaxMemberNameBytes];
            if (join)
            {
                if (member is null)
                {
                    // A new member is refused once the net holds MaxNetMembers members.
                    if (net.Members.Count >= RelayProtocol.MaxNetMembers)
                    {
                        status = RelayProtocol.DirectoryInvalid;
                        reason = "NET FULL";
                        snapshot = CloneDirectory(_directory);
                        goto Respond;
                    }
                    net.Members.Add(new RelayDirectoryMember
                    {
                        ClientId = session.ClientId,
                        Name = name
                    });
                    changed = true;
                }
                else if (!string.Equals(member.Name, name, StringComparison.Ordinal))
                {
                    member.Name = name;
                    changed = true;
                }
            }
            else if (member is not null)
            {
                // A member who leaves a net they lead also gives up the leader role, so no net
                // keeps a boss who is not a member.
                net.Members.Remove(member);
                if (net.BossClientId == session.ClientId)
                    net.BossClientId = null;
                changed = true;
            }

            if (changed)
            {
                next.Initialized = true;
                next.Version = Math.Max(_directory.Version + 1, 1);
                next = RelayDirectoryStore.Sanitize(next);
                next.Initialized = true;
                _directory = next;
                RebuildPriorityLeaders(next);
            }
            // With no change, the reply still reports JOINED or LEFT at the current version, so a
            // repeated request is answered the same way.
            snapshot = CloneDirectory(_directory);
            reason = join ? "JOINED" : "LEFT";
        }

// Shared exit: the success path and every goto land here. The save and broadcast run only when the
// directory actually changed.
Respond:
        if (changed)
        {
            ScheduleDirectorySave(snapshot);
            BroadcastDirectorySnapshot(snapshot);
            // The region just gained the joiner. Re-running the sweep here means
            // an admin "add fleet" puts its linked pins onto your sensors the
            // instant you become visible in it, not only at your next login.
            if (join) SendStarmapPinsSnapshot(session);
            Log($"DIRECTORY {(join ? "JOIN" : "LEAVE")} {session.Name} {netId:N} // v{snapshot.Version}");
        }
        SendDirectoryResult(endpoint, status, snapshot.Version, reason);
    }

    /// <summary>
    /// Toggles the priority-speaker flag on a net. Only an admin or that net's boss may do it.
    /// Priority leaders are rebuilt so voice routing sees the change at once.
    /// </summary>
    private void HandleDirectoryPrioritySpeaker(
        uint token,
        Guid netId,
        bool enabled,
        IPEndPoint endpoint)
    {
        if (!TryGetSession(token, endpoint, out var session) || session is null)
        {
            Interlocked.Increment(ref _rejected);
            return;
        }

        byte status = RelayProtocol.DirectoryOk;
        string reason;
        bool changed = false;
        RelayDirectorySnapshot snapshot;
        lock (_directoryLock)
        {
            var next = CloneDirectory(_directory);
            var net = next.Nets.FirstOrDefault(candidate => candidate.Id == netId);
            if (net is null)
            {
                status = RelayProtocol.DirectoryInvalid;
                reason = "NET NOT FOUND";
                snapshot = CloneDirectory(_directory);
                goto Respond;
            }
            // A net with no boss can be changed only by an admin, because a null BossClientId
            // never equals a session's client id.
            if (!session.IsAdmin && net.BossClientId != session.ClientId)
            {
                status = RelayProtocol.DirectoryLeaderOnly;
                reason = "GROUP LEADER ONLY";
                snapshot = CloneDirectory(_directory);
                goto Respond;
            }
            // Setting the flag to the value it already has is a successful no-op, with no version
            // bump and no broadcast.
            if (net.PrioritySpeaker != enabled)
            {
                net.PrioritySpeaker = enabled;
                next.Initialized = true;
                next.Version = Math.Max(_directory.Version + 1, 1);
                next = RelayDirectoryStore.Sanitize(next);
                next.Initialized = true;
                _directory = next;
                RebuildPriorityLeaders(next);
                changed = true;
            }
            snapshot = CloneDirectory(_directory);
            reason = enabled ? "PRIORITY ON" : "PRIORITY OFF";
        }

Respond:
        if (changed)
        {
            ScheduleDirectorySave(snapshot);
            BroadcastDirectorySnapshot(snapshot);
            Log($"DIRECTORY PRIORITY {session.Name} {netId:N} {(enabled ? "ON" : "OFF")} // v{snapshot.Version}");
        }
        SendDirectoryResult(endpoint, status, snapshot.Version, reason);
    }

    /// <summary>
    /// Toggles whether members may watch each other's video in a net. Same permission rule as the
    /// priority toggle. Priority leaders are left alone because they do not depend on this flag.
    /// </summary>
    private void HandleDirectoryMemberVideo(
        uint token,
        Guid netId,
        bool enabled,
        IPEndPoint endpoint)
    {
        if (!TryGetSession(token, endpoint, out var session) || session is null)
        {
            Interlocked.Increment(ref _rejected);
            return;
        }

        byte status = RelayProtocol.DirectoryOk;
        string reason;
        bool changed = false;
        RelayDirectorySnapshot snapshot;
        lock (_directoryLock)
        {
            var next = CloneDirectory(_directory);
            var net = next.Nets.FirstOrDefault(candidate => candidate.Id == netId);
            if (net is null)
            {
                status = RelayProtocol.DirectoryInvalid;
                reason = "NET NOT FOUND";
                snapshot = CloneDirectory(_directory);
                goto Respond;
            }
            if (!session.IsAdmin && net.BossClientId != session.ClientId)
            {
                status = RelayProtocol.DirectoryLeaderOnly;
                reason = "GROUP LEADER ONLY";
                snapshot = CloneDirectory(_directory);
                goto Respond;
            }
            // CanWatchNetMember reads this flag, and the broadcast below calls
            // NotifyDirectoryChanged on the video server.
            if (net.AllowMemberVideo != enabled)
            {
                net.AllowMemberVideo = enabled;
                next.Initialized = true;
                next.Version = Math.Max(_directory.Version + 1, 1);
                next = RelayDirectoryStore.Sanitize(next);
                next.Initialized = true;
                _directory = next;
                changed = true;
            }
            snapshot = CloneDirectory(_directory);
            reason = enabled ? "MEMBER VIDEO ON" : "MEMBER VIDEO OFF";
        }

Respond:
        if (changed)
        {
            ScheduleDirectorySave(snapshot);
            BroadcastDirectorySnapshot(snapshot);
            Log($"DIRECTORY MEMBER VIDEO {session.Name} {netId:N} {(enabled ? "ON" : "OFF")} // v{snapshot.Version}");
        }
        SendDirectoryResult(endpoint, status, snapshot.Version, reason);
    }

    /// <summary>
    /// Claims or clears the leader role on a net for the calling session. A claim also adds the
    /// caller as a member if needed, and a non-admin claim starts a per-net cooldown.
    /// </summary>
    private void HandleDirectorySelfBoss(
        uint token,
        Guid netId,
        bool claim,
        IPEndPoint endpoint)
    {
        if (!TryGetSession(token, endpoint, out var session) || session is null)
        {
            Interlocked.Increment(ref _rejected);
            return;
        }

        byte status = RelayProtocol.DirectoryOk;
        string reason;
        bool changed = false;
        bool pinsChanged = false;
        RelayDirectorySnapshot snapshot;
        lock (_directoryLock)
        {
            var next = CloneDirectory(_directory);
            var net = next.Nets.FirstOrDefault(candidate => candidate.Id == netId);
            if (net is null)
            {
                status = RelayProtocol.DirectoryInvalid;
                reason = "NET NOT FOUND";
                snapshot = CloneDirectory(_directory);
                goto Respond;
            }
            if (claim)
            {
                // Non-admin claims on the same net must be at least 2 s apart, measured from the
                // last successful non-admin claim on that net. Admins skip the check and do not
                // reset the timer.
                if (!session.IsAdmin &&
                    _lastSelfBossUtc.TryGetValue(netId, out var lastClaim) &&
                    DateTime.UtcNow - lastClaim < SelfBossCooldown)
                {
                    status = RelayProtocol.DirectoryDenied;
                    reason = "LEADER COOLDOWN";
                    snapshot = CloneDirectory(_directory);
                    goto Respond;
                }
                var member = net.Members.FirstOrDefault(candidate => candidate.ClientId == session.ClientId);
                // A non-member cannot claim leadership of a locked net unless they are an admin.
                // An existing member can.
                if (member is null && net.Locked && !session.IsAdmin)
                {
                    status = RelayProtocol.DirectoryLocked;
                    reason = "NET LOCKED";
                    snapshot = CloneDirectory(_directory);
                    goto Respond;
                }
                var name = (session.Name ?? "").Trim();
                if (name.Length > RelayProtocol.MaxMemberNameBytes) name = name[..RelayProtocol.MaxMemberNameBytes];
                // A claimer who is not yet a member is added, and marked for a pin resend, because
                // becoming a member can reveal pins targeted at this net.
                if (member is null)
                {
                    if (net.Members.Count >= RelayProtocol.MaxNetMembers)
                    {
                        status = RelayProtocol.DirectoryInvalid;
                        reason = "NET FULL";
                        snapshot = CloneDirectory(_directory);
                        goto Respond;
                    }
                    net.Members.Add(new RelayDirectoryMember
                    {
                        ClientId = session.ClientId,
                        Name = name
                    });
                    changed = true;
                    pinsChanged = true;
                }
                else if (!string.Equals(member.Name, name, StringComparison.Ordinal))
                {
                    member.Name = name;
                    changed = true;
                }
                // Only a real change of boss restarts the cooldown, so re-claiming a net you
                // already lead does not lock out others.
                if (net.BossClientId != session.ClientId)
                {
                    net.BossClientId = session.ClientId;
                    changed = true;
                    if (!session.IsAdmin)
                        _lastSelfBossUtc[netId] = DateTime.UtcNow;
                }
                if (changed)
                {
                    next.Initialized = true;
                    next.Version = Math.Max(_directory.Version + 1, 1);
                    next = RelayDirectoryStore.Sanitize(next);
                    next.Initialized = true;
                    _directory = next;
                    RebuildPriorityLeaders(next);
                }
                snapshot = CloneDirectory(_directory);
                reason = "LEADER CLAIMED";
                goto Respond;
            }

            // Clearing is allowed for an admin or the current boss. When there is no boss, the
            // clear is a no-op and reports LEADER CLEARED.
            if (!session.IsAdmin && net.BossClientId != session.ClientId)
            {
                status = RelayProtocol.DirectoryLeaderOnly;
                reason = "GROUP LEADER ONLY";
                snapshot = CloneDirectory(_directory);
                goto Respond;
            }
            if (net.BossClientId is not null)
            {
                net.BossClientId = null;
                next.Initialized = true;
                next.Version = Math.Max(_directory.Version + 1, 1);
                next = RelayDirectoryStore.Sanitize(next);
                next.Initialized = true;
                _directory = next;
                RebuildPriorityLeaders(next);
                changed = true;
            }
            snapshot = CloneDirectory(_directory);
            reason = "LEADER CLEARED";
        }

Respond:
        if (changed)
        {
            ScheduleDirectorySave(snapshot);
            BroadcastDirectorySnapshot(snapshot);
            if (pinsChanged) SendStarmapPinsSnapshot(session);
            Log($"DIRECTORY SELF LEADER {session.Name} {netId:N} {(claim ? "CLAIM" : "CLEAR")} // v{snapshot.Version}");
        }
        SendDirectoryResult(endpoint, status, snapshot.Version, reason);
    }

    /// <summary>
    /// Sends the full statistics export to a requesting session on the same IP.
    /// </summary>
    private void HandleStatisticsRequest(uint token, IPEndPoint endpoint)
    {
        if (!TryGetSession(token, endpoint, out var session) || session is null)
        {
            Interlocked.Increment(ref _rejected);
            return;
        }
        SendStatisticsSnapshot(endpoint);
        Log($"STATS SENT -> {session.Name}");
    }

    /// <summary>
    /// Resets one player's statistics and sends the refreshed export back. Players may reset only
    /// themselves; admins may reset anyone.
    /// </summary>
    private void HandleStatisticsResetPlayer(uint token, Guid targetClientId, IPEndPoint endpoint)
    {
        if (!TryGetSession(token, endpoint, out var session) || session is null)
        {
            Interlocked.Increment(ref _rejected);
            return;
        }
        // Empty GUID = caller is asking to reset themselves; map to sender.
        if (targetClientId == Guid.Empty)
            targetClientId = session.ClientId;

        // Self-reset allowed for everyone; resetting someone else needs admin.
        if (!session.IsAdmin && targetClientId != session.ClientId)
        {
            Interlocked.Increment(ref _rejected);
            Log($"STATS RESET DENIED {session.Name} -> {targetClientId:N}");
            return;
        }

        // The reset goes through before the export, so the reply already reflects it.
        _statistics.ResetPlayer(targetClientId);
        SendStatisticsSnapshot(endpoint);
        Log($"STATS RESET {targetClientId:N} BY {session.Name}");
    }

    /// <summary>
    /// Sends the gzip-compressed statistics JSON as numbered chunks straight to one endpoint,
    /// bypassing the send queues. Each chunk is sized by RelayProtocol.MaxStatisticsChunkBytes.
    /// </summary>
    private void SendStatisticsSnapshot(IPEndPoint endpoint)
    {
        var payload = _statistics.ExportGzipJson();
        // Each export takes the next id from _statsRequestSeq, so every chunk of one export
        // carries the same id, and it differs from the previous export's id.
        var id = Interlocked.Increment(ref _statsRequestSeq);
        var chunkContentSize = RelayProtocol.MaxStatisticsChunkBytes;
        // Ceiling division with a minimum of one. With a chunk size of 1000, a 2500-byte payload
        // gives (2500 + 999) / 1000 = 3 chunks of 1000, 1000 and 500 bytes. An empty payload still
        // sends one empty chunk.
        var chunkCount = (ushort)Math.Max(1,
            (payload.Length + chunkContentSize - 1) / chunkContentSize);
        // One reusable buffer holds the chunk content plus 14 more bytes for what
        // WriteStatisticsChunk adds. Each Send finishes before the buffer is overwritten.
        var packet = new byte[14 + chunkContentSize];

        for (ushort i = 0; i < chunkCount; i++)
        {
            int offset = i * chunkContentSize;
            // For the last chunk, the remaining length is smaller than the chunk size, which sets
            // the tail's length.
            int takeSize = Math.Min(chunkContentSize, payload.Length - offset);
            var chunkContent = takeSize > 0
                ? payload.AsSpan(offset, takeSize)
                : ReadOnlySpan<byte>.Empty;
            int written = RelayProtocol.WriteStatisticsChunk(packet, id, i, chunkCount, chunkContent);
            if (written > 0)
                Send(endpoint, packet.AsSpan(0, written));
        }
    }

    /// <summary>
    /// Lock-free lookup in the current priority map, which is replaced whole on each directory
    /// change.
    /// </summary>
    private bool TryGetPrioritySpeaker(uint wireId, out Guid leaderId) =>
        _priorityLeaders.TryGetValue(wireId, out leaderId);

    /// <summary>
    /// Maps the wire id of every priority-speaker net that has a non-empty boss to that boss. The
    /// map is built fresh and published by a single reference assignment.
    /// </summary>
    private void RebuildPriorityLeaders(RelayDirectorySnapshot snapshot)
    {
        var leaders = new Dictionary<uint, Guid>();
        foreach (var net in snapshot.Nets)
        {
            // The key is derived from the net's name, not its directory id, because that
            // name-derived id is what voice packets carry.
            if (net.PrioritySpeaker && net.BossClientId is { } boss && boss != Guid.Empty)
                leaders[RelayProtocol.NetIdFromName(net.Name)] = boss;
        }
        _priorityLeaders = leaders;
    }

    /// <summary>
    /// Opens a seed session for the calling token. Admins and officers only, and only while the
    /// directory is not yet shared. Any earlier staging and chunk assemblies for that token are
    /// discarded.
    /// </summary>
    private void HandleDirectorySeedBegin(uint token, IPEndPoint endpoint)
    {
        if (!TryGetSession(token, endpoint, out var requester) || requester is null)
        {
            Interlocked.Increment(ref _rejected);
            return;
        }
        if (!requester.IsAdmin && !IsOfficer(requester))
        {
            var denied = AdminDirectoryStatus(requester);
            SendDirectoryResult(endpoint, denied, _directory.Version,
                denied == RelayProtocol.DirectoryDisabled ? "ADMIN DISABLED" : "ADMIN REQUIRED");
            return;
        }
        // Once the directory is initialized, seeding is closed for good. Later changes must use
        // upsert and delete.
        if (_directory.Initialized)
        {
            SendDirectoryResult(endpoint, RelayProtocol.DirectoryAlreadyInitialized, _directory.Version, "ALREADY SHARED");
            return;
        }
        lock (_directoryLock)
        {
            foreach (var key in _seedChunks.Keys.Where(entry => entry.Token == token).ToList())
                _seedChunks.Remove(key);
            _seedStaging[token] = [];
        }
        SendDirectoryResult(endpoint, RelayProtocol.DirectoryOk, _directory.Version, "SEED READY");
    }

    /// <summary>
    /// Stages one normalized net for a later seed commit. Success sends no reply; only the commit
    /// reports a result.
    /// </summary>
    private void HandleDirectorySeedNet(
        uint token,
        RelayDirectoryNet request,
        IPEndPoint endpoint)
    {
        if (!TryGetSession(token, endpoint, out var requester) || requester is null)
        {
            Interlocked.Increment(ref _rejected);
            return;
        }
        if (!requester.IsAdmin && !IsOfficer(requester))
        {
            var denied = AdminDirectoryStatus(requester);
            SendDirectoryResult(endpoint, denied, _directory.Version,
                denied == RelayProtocol.DirectoryDisabled ? "ADMIN DISABLED" : "ADMIN REQUIRED");
            return;
        }
        // The initialized check is repeated here because another seeder may have committed after
        // this token's SeedBegin.
        if (_directory.Initialized)
        {
            SendDirectoryResult(endpoint, RelayProtocol.DirectoryAlreadyInitialized, _directory.Version, "ALREADY SHARED");
            return;
        }
        if (!TryNormalizeNet(request, out var clean))
        {
            SendDirectoryResult(endpoint, RelayProtocol.DirectoryInvalid, _directory.Version, "INVALID NET");
            return;
        }

        lock (_directoryLock)
        {
            if (!_seedStaging.TryGetValue(token, out var staged))
            {
                staged = [];
                _seedStaging[token] = staged;
            }
            // A net resent with the same id replaces its staged copy. Nets past MaxNets are
            // dropped without notice.
            staged.RemoveAll(net => net.Id == clean.Id);
            if (staged.Count < RelayProtocol.MaxNets)
                staged.Add(clean);
        }
    }

    /// <summary>
    /// The chunked twin of HandleDirectorySeedNet, with the same header checks, the same limit of
    /// 64 assemblies and the same assembly rules as HandleDirectoryUpsertChunk.
    /// </summary>
    private void HandleDirectorySeedChunk(
        uint token,
        byte chunkIndex,
        byte chunkCount,
        RelayDirectoryNet chunk,
        IPEndPoint endpoint)
    {
        if (chunk.Id == Guid.Empty || chunkCount == 0 || chunkIndex >= chunkCount ||
            chunkCount > MaxSessions)
            return;
        if (!TryGetSession(token, endpoint, out var requester) || requester is null ||
            (!requester.IsAdmin && !IsOfficer(requester)))
        {
            Interlocked.Increment(ref _rejected);
            return;
        }

        RelayDirectoryNet? complete = null;
        lock (_directoryLock)
        {
            var key = (token, chunk.Id);
            if (!_seedChunks.TryGetValue(key, out var assembly))
            {
                if (_seedChunks.Count >= MaxSessions) return;
                assembly = new DirectoryChunkAssembly();
                _seedChunks[key] = assembly;
            }
            if (MergeChunk(assembly, chunk, chunkIndex, chunkCount) && assembly.Complete)
            {
                complete = assembly.Net;
                _seedChunks.Remove(key);
            }
        }
        if (complete is not null)
            HandleDirectorySeedNet(token, complete, endpoint);
    }

    /// <summary>
    /// Turns this token's staged nets into the first shared directory. Member names are refreshed
    /// from the live sessions, and the result is sanitized, versioned, saved and broadcast.
    /// </summary>
    private void HandleDirectorySeedCommit(uint token, IPEndPoint endpoint)
    {
        if (!TryGetSession(token, endpoint, out var requester) || requester is null)
        {
            Interlocked.Increment(ref _rejected);
            return;
        }
        if (!requester.IsAdmin && !IsOfficer(requester))
        {
            var denied = AdminDirectoryStatus(requester);
            SendDirectoryResult(endpoint, denied, _directory.Version,
                denied == RelayProtocol.DirectoryDisabled ? "ADMIN DISABLED" : "ADMIN REQUIRED");
            return;
        }
        lock (_directoryLock)
        {
            // A commit is refused while any chunked net from this token is still partly assembled,
            // so a net cannot be lost to a commit that arrives before its last chunk.
            if (_seedChunks.Any(entry => entry.Key.Token == token && !entry.Value.Complete))
            {
                SendDirectoryResult(endpoint, RelayProtocol.DirectoryInvalid, _directory.Version, "SEED INCOMPLETE");
                return;
            }
        }

        // Identity names come from the live session table, never from stale
        // seed-chunk text. This removes the race between a seeding client and
        // an already-connected client whose callsign has just arrived.
        Dictionary<Guid, string> liveNames;
        lock (_sync)
        {
            liveNames = _sessions.Values
                .Where(candidate => !string.IsNullOrWhiteSpace(candidate.Name))
                .GroupBy(candidate => candidate.ClientId)
                .ToDictionary(group => group.Key, group => group.First().Name.Trim());
        }

        byte status;
        RelayDirectorySnapshot committed;
        // The initialized check runs again under the lock, so only one of two concurrent seeders
        // can commit.
        lock (_directoryLock)
        {
            if (_directory.Initialized)
            {
                status = RelayProtocol.DirectoryAlreadyInitialized;
                committed = CloneDirectory(_directory);
            }
            else
            {
                // The staging entry is taken out even when it is missing. A commit without staged
                // nets then creates an initialized, empty directory.
                _seedStaging.TryGetValue(token, out var staged);
                _seedStaging.Remove(token);
                var next = new RelayDirectorySnapshot
                {
                    Initialized = true,
                    Version = Math.Max(_directory.Version + 1, 1),
                    Nets = staged ?? []
                };
                // Names staged with the nets are overwritten by a connected client's current
                // callsign where one exists. Offline members keep their staged names.
                foreach (var net in next.Nets)
                {
                    foreach (var member in net.Members)
                    {
                        if (liveNames.TryGetValue(member.ClientId, out var name) &&
                            !string.IsNullOrWhiteSpace(name))
                            member.Name = name.Length > RelayProtocol.MaxMemberNameBytes ? name[..RelayProtocol.MaxMemberNameBytes] : name;
                    }
                }
                // The version is set after Sanitize, so the committed snapshot carries the bumped
                // version whatever Sanitize returns.
                next = RelayDirectoryStore.Sanitize(next);
                next.Initialized = true;
                next.Version = Math.Max(_directory.Version + 1, 1);
                _directory = next;
                RebuildPriorityLeaders(next);
                committed = CloneDirectory(next);
                status = RelayProtocol.DirectoryOk;
            }
        }
        if (status == RelayProtocol.DirectoryOk)
        {
            ScheduleDirectorySave(committed);
            BroadcastDirectorySnapshot(committed);
            Log($"DIRECTORY SEEDED // {committed.Nets.Count} NETS // " +
                $"v{committed.Version}");
        }
        SendDirectoryResult(endpoint, status, committed.Version,
            status == RelayProtocol.DirectoryOk ? "SHARED" : "REJECTED");
    }

    /// <summary>
    /// Officer status comes from the directory's officer list. An empty client id is never an
    /// officer.
    /// </summary>
    private bool IsOfficer(Session session)
    {
        if (session.ClientId == Guid.Empty) return false;
        lock (_directoryLock)
            return _directory.OfficerClientIds.Contains(session.ClientId);
    }

    /// <summary>
    /// Grants or revokes officer status. Only a logged-in admin may do this; officers cannot
    /// promote anyone.
    /// </summary>
    private void HandleDirectorySetOfficer(uint token, Guid targetClientId, bool isOfficer, IPEndPoint endpoint)
    {
        if (!TryGetSession(token, endpoint, out var requester) || requester is null)
        {
            Interlocked.Increment(ref _rejected);
            return;
        }
        // Uses the strict admin check, so an officer gets Denied (or Disabled when no password is
        // set), unlike the upsert and seed handlers.
        byte denied = AdminDirectoryStatus(requester);
        if (denied != RelayProtocol.DirectoryOk)
        {
            SendDirectoryResult(endpoint, denied, _directory.Version,
                denied == RelayProtocol.DirectoryDisabled ? "ADMIN DISABLED" : "ADMIN REQUIRED");
            return;
        }
        if (targetClientId == Guid.Empty)
        {
            SendDirectoryResult(endpoint, RelayProtocol.DirectoryInvalid, _directory.Version, "INVALID USER");
            return;
        }

        RelayDirectorySnapshot committed;
        bool changed;
        lock (_directoryLock)
        {
            var next = CloneDirectory(_directory);
            if (isOfficer)
            {
                changed = !next.OfficerClientIds.Contains(targetClientId);
                if (changed) next.OfficerClientIds.Add(targetClientId);
            }
            else
            {
                // RemoveAll also clears duplicate entries. changed is true when at least one entry
                // was removed.
                changed = next.OfficerClientIds.RemoveAll(id => id == targetClientId) > 0;
            }
            if (changed)
            {
                next.Initialized = true;
                next.Version = Math.Max(_directory.Version + 1, 1);
                next = RelayDirectoryStore.Sanitize(next);
                next.Initialized = true;
                _directory = next;
            }
            committed = CloneDirectory(_directory);
        }
        if (changed)
        {
            ScheduleDirectorySave(committed);
            BroadcastDirectorySnapshot(committed);
        }
        // The reply is Ok even when nothing changed, so granting an existing officer or removing a
        // non-officer reports success at the current version.
        SendDirectoryResult(endpoint, RelayProtocol.DirectoryOk, committed.Version,
            isOfficer ? "OFFICER GRANTED" : "OFFICER REMOVED");
    }

    /// <summary>
    /// Returns Disabled when no admin password is configured, whatever the session's state, then Ok
    /// for a logged-in admin and Denied for anyone else.
    /// </summary>
    private byte AdminDirectoryStatus(Session session)
    {
        if (string.IsNullOrWhiteSpace(AdminPassword)) return RelayProtocol.DirectoryDisabled;
        return session.IsAdmin ? RelayProtocol.DirectoryOk : RelayProtocol.DirectoryDenied;
    }

    /// <summary>
    /// Looks up a session by token and requires the datagram's source IP to match. On a match it
    /// refreshes last-seen and adopts the new endpoint, so a client whose port changed behind NAT
    /// keeps working.
    /// </summary>
    private bool TryGetSession(uint token, IPEndPoint endpoint, out Session? session)
    {
        if (_sessions.TryGetValue(token, out session))
        {
            // An IP mismatch is counted here as well as by most callers, so a single such datagram
            // can raise _rejected by two.
            if (!session.EndPoint.Address.Equals(endpoint.Address))
            {
                Interlocked.Increment(ref _rejected);
                session = null;
                return false;
            }
            session.Touch(DateTime.UtcNow.Ticks);
            // Only the port can differ at this point. Send threads read EndPoint through a
            // volatile field and pick up the new port on their next packet.
            session.EndPoint = endpoint;
            return true;
        }
        session = null;
        return false;
    }

    /// <summary>
    /// Writes a status, version and short message into 96 stack bytes and sends it directly. If
    /// writing fails it returns 0, and nothing is sent.
    /// </summary>
    private void SendDirectoryResult(IPEndPoint endpoint, byte status, uint version, string message)
    {
        Span<byte> data = stackalloc byte[96];
        var length = RelayProtocol.WriteDirectoryResult(data, status, version, message);
        if (length > 0) Send(endpoint, data[..length]);
    }

    /// <summary>
    /// Debounces directory writes. Every call replaces the pending snapshot and restarts a 250 ms
    /// one-shot timer. For example, upserts at 0, 100 and 200 ms produce one write at about 450 ms
    /// containing the 200 ms snapshot.
    /// </summary>
    private void ScheduleDirectorySave(RelayDirectorySnapshot snapshot)
    {
        lock (_directorySaveLock)
        {
            _pendingDirectorySave = snapshot;
            _directorySaveTimer ??= new Timer(_ => RunTimerSafe("DIR-SAVE", FlushDirectorySave));
            // Timer.Change restarts the countdown on every call, so a steady stream of edits less
            // than 250 ms apart delays the write until the stream pauses.
            _directorySaveTimer.Change(250, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Takes and clears the pending snapshot under the lock, then writes it outside the lock. A
    /// second flush that finds nothing pending does nothing.
    /// </summary>
    private void FlushDirectorySave()
    {
        RelayDirectorySnapshot? snapshot;
        lock (_directorySaveLock)
        {
            snapshot = _pendingDirectorySave;
            _pendingDirectorySave = null;
        }
        // Disk I/O runs outside _directorySaveLock, so ScheduleDirectorySave is not blocked by a
        // slow write.
        if (snapshot is not null)
            RelayDirectoryStore.Save(snapshot, _storageScope);
    }

    /// <summary>
    /// Copies the directory under its lock and queues the full snapshot for one session.
    /// </summary>
    private void SendDirectorySnapshot(Session session)
    {
        RelayDirectorySnapshot snapshot;
        lock (_directoryLock) snapshot = CloneDirectory(_directory);
        EnqueueDirectorySnapshot([session], snapshot);
    }

    /// <summary>
    /// Serializes a snapshot as Begin, one packet or several chunks per net, an officers packet,
    /// and End. Each packet is copied out of one shared stack buffer.
    /// </summary>
    private static List<byte[]> BuildDirectorySnapshotPackets(RelayDirectorySnapshot snapshot)
    {
        var packets = new List<byte[]>(2 + snapshot.Nets.Count);
        Span<byte> data = stackalloc byte[4096];
        int written = RelayProtocol.WriteDirectorySnapshotBegin(
            data,
            snapshot.Version,
            snapshot.Initialized,
            snapshot.Nets.Count);
        // If the Begin packet cannot be written, the list is returned empty, so no partial
        // snapshot without a header is ever sent.
        if (written <= 0) return packets;
        packets.Add(data[..written].ToArray());

        for (int netIndex = 0; netIndex < snapshot.Nets.Count; netIndex++)
        {
            // Keep smaller net packets compact and split larger rosters into
            // addressed chunks, preserving one-ACK-per-snapshot.
            var net = snapshot.Nets[netIndex];
            int memberCount = net.Members?.Count ?? 0;
            // Nets with up to 30 members go in one packet. A net that fails to serialize is logged
            // and left out, and the rest of the snapshot is still built.
            if (memberCount <= 30)
            {
                written = RelayProtocol.WriteDirectorySnapshotNet(data, snapshot.Version, netIndex, net);
                if (written <= 0)
                    App.Log("RELAY DIRECTORY NET SERIALIZE", new InvalidOperationException(net.Name));
                else packets.Add(data[..written].ToArray());
                continue;
            }

            // Ceiling division of the member count. With 45 members and 20 per chunk, (45 + 19) /
            // 20 = 3 chunks of 20, 20 and 5 members.
            int chunkCount = (memberCount + RelayProtocol.MaxDirectoryMembersPerChunk - 1) / RelayProtocol.MaxDirectoryMembersPerChunk;
            for (int chunk = 0; chunk < chunkCount; chunk++)
            {
                var part = SliceNet(net, chunk * RelayProtocol.MaxDirectoryMembersPerChunk, RelayProtocol.MaxDirectoryMembersPerChunk);
                written = RelayProtocol.WriteDirectorySnapshotNetChunk(
                    data,
                    snapshot.Version,
                    netIndex,
                    (byte)chunk,
                    (byte)chunkCount,
                    part);
                if (written <= 0)
                {
                    App.Log("RELAY DIRECTORY NET CHUNK SERIALIZE", new InvalidOperationException(net.Name));
                    // A failed chunk stops the remaining chunks of that net only. The following
                    // nets, officers and End are still written.
                    break;
                }
                packets.Add(data[..written].ToArray());
            }
        }

        // Officers and End are added only if they serialize. Every packet carries the snapshot
        // version.
        written = RelayProtocol.WriteDirectorySnapshotOfficers(
            data,
            snapshot.Version,
            snapshot.OfficerClientIds);
        if (written > 0) packets.Add(data[..written].ToArray());
        written = RelayProtocol.WriteDirectorySnapshotEnd(data, snapshot.Version);
        if (written > 0) packets.Add(data[..written].ToArray());

        return packets;
    }

    /// <summary>
    /// Serializes once and queues each packet for every recipient as Control traffic, which
    /// EnqueueSend routes to the telemetry queue.
    /// </summary>
    private void EnqueueDirectorySnapshot(Session[] recipients, RelayDirectorySnapshot snapshot)
    {
        if (recipients.Length == 0) return;
        foreach (var packet in BuildDirectorySnapshotPackets(snapshot))
            EnqueueSend(packet, null, recipients, SendKind.Control);
    }

    /// <summary>
    /// Convenience form that clones the current directory under the lock before broadcasting.
    /// </summary>
    private void BroadcastDirectorySnapshot()
    {
        RelayDirectorySnapshot snapshot;
        lock (_directoryLock) snapshot = CloneDirectory(_directory);
        BroadcastDirectorySnapshot(snapshot);
    }

    /// <summary>
    /// Queues the snapshot for every connected session.
    /// </summary>
    private void BroadcastDirectorySnapshot(RelayDirectorySnapshot snapshot)
    {
        EnqueueDirectorySnapshot(_allSessions, snapshot);
        // The video server is told after each broadcast, so stream permissions are re-evaluated
        // against the new directory.
        _videoServer?.NotifyDirectoryChanged();
    }

    /// <summary>
    /// Runs every second. It resends the current directory to each session that has never acked or
    /// acked a different version, so a lost snapshot packet is made up within about one second.
    /// </summary>
    private void RetryDirectorySync()
    {
        if (_socket is null) return;
        uint version;
        lock (_directoryLock) version = _directory.Version;

        var snapshot = _allSessions;
        List<Session>? stale = null;
        foreach (var session in snapshot)
        {
            // A client that acks an old version after a newer broadcast still counts as stale, and
            // it keeps getting the current snapshot until it acks that version.
            if (!session.DirectoryAcked || session.DirectoryVersionAcked != version)
            {
                stale ??= [];
                stale.Add(session);
            }
        }
        if (stale is null) return;

        RelayDirectorySnapshot committed;
        lock (_directoryLock) committed = CloneDirectory(_directory);
        // One clone is shared by all stale recipients. The version read above may be older than
        // this clone if an edit landed in between.
        EnqueueDirectorySnapshot([.. stale], committed);
    }

    /// <summary>
    /// Renames a client's entries in every net to its live callsign, trimmed and capped. The
    /// version is bumped and the directory broadcast only if at least one stored name changed.
    /// </summary>
    private void UpdateDirectoryMemberName(Guid clientId, string name)
    {
        var clean = (name ?? "").Trim();
        if (clean.Length > RelayProtocol.MaxMemberNameBytes) clean = clean[..RelayProtocol.MaxMemberNameBytes];
        RelayDirectorySnapshot snapshot;
        lock (_directoryLock)
        {
            bool changed = false;
            // Edits the current _directory objects directly under the lock instead of cloning
            // first.
            foreach (var net in _directory.Nets)
            foreach (var member in net.Members)
            {
                if (member.ClientId == clientId && !string.Equals(member.Name, clean, StringComparison.Ordinal))
                {
                    member.Name = clean;
                    changed = true;
                }
            }
            if (!changed) return;
            // Uses the same wrap rule as the other edits: the version moves forward and is never
            // 0.
            _directory.Version = Math.Max(_directory.Version + 1, 1);
            RebuildPriorityLeaders(_directory);
            snapshot = CloneDirectory(_directory);
        }
        ScheduleDirectorySave(snapshot);
        BroadcastDirectorySnapshot(snapshot);
    }

    /// <summary>
    /// Builds a clean copy of a requested net, or returns false for a null source, an empty id or a
    /// blank name. It never changes the source.
    /// </summary>
    private static bool TryNormalizeNet(RelayDirectoryNet source, out RelayDirectoryNet net)
    {
        net = new RelayDirectoryNet();
        if (source is null || source.Id == Guid.Empty) return false;
        var name = (source.Name ?? "").Trim();
        if (name.Length == 0) return false;
        // Names are trimmed, then cut to 32 characters. A 40-character name keeps its first 32.
        if (name.Length > 32)
            name = name[..32];
        net.Id = source.Id;
        net.Name = name;
        // A blank accent becomes "green". Otherwise the trimmed accent is cut to 12 characters.
        net.Accent = string.IsNullOrWhiteSpace(source.Accent) ? "green" : source.Accent.Trim();
        net.Locked = source.Locked;
        net.PrioritySpeaker = source.PrioritySpeaker;
        net.AllowMemberVideo = source.AllowMemberVideo;
        if (net.Accent.Length > 12) net.Accent = net.Accent[..12];
        var members = new HashSet<Guid>();
        foreach (var member in source.Members ?? [])
        {
            // Skips null members, empty client ids and repeated ids. The first occurrence of an id
            // wins.
            if (member is null || member.ClientId == Guid.Empty || !members.Add(member.ClientId))
                continue;
            var memberName = (member.Name ?? "").Trim();
            if (memberName.Length > RelayProtocol.MaxMemberNameBytes)
                memberName = memberName[..RelayProtocol.MaxMemberNameBytes];
            net.Members.Add(new RelayDirectoryMember
            {
                ClientId = member.ClientId,
                Name = memberName
            });
            // Stops at MaxNetMembers. Later entries are ignored, and so is a boss listed only
            // among them.
            if (net.Members.Count >= RelayProtocol.MaxNetMembers) break;
        }
        // A boss is kept only if they are among the kept members, so a normalized net never has a
        // boss who is not a member.
        if (source.BossClientId is { } boss && members.Contains(boss))
            net.BossClientId = boss;
        return true;
    }

    /// <summary>
    /// Deep copy of the snapshot, its nets, members and officer list, so callers can edit or send
    /// the copy without touching _directory.
    /// </summary>
    private static RelayDirectorySnapshot CloneDirectory(RelayDirectorySnapshot source) => new()
    {
        Version = source.Version,
        Initialized = source.Initialized,
        OfficerClientIds = new List<Guid>(source.OfficerClientIds ?? []),
        Nets = source.Nets.Select(net => new RelayDirectoryNet
        {
            Id = net.Id,
            Name = net.Name,
            Accent = net.Accent,
            Locked = net.Locked,
            PrioritySpeaker = net.PrioritySpeaker,
            AllowMemberVideo = net.AllowMemberVideo,
            BossClientId = net.BossClientId,
            Members = net.Members.Select(member => new RelayDirectoryMember
            {
                ClientId = member.ClientId,
                Name = member.Name
            }).ToList()
        }).ToList()
    };

    /// <summary>
    /// Reads a telemetry payload, trying AES-GCM first and falling back to the raw reader. The
    /// payload layout is a 12-byte nonce, a 16-byte tag, then ciphertext, which adds up to
    /// TelemetryEncryptionOverhead of 28.
    /// </summary>
    private bool TryReadTelemetryPayload(
        ReadOnlySpan<byte> payload,
        out RelayTelemetry telemetry)
    {
        telemetry = default;

        // Encrypted telemetry uses the same room key as encrypted voice.
        // Plaintext packets from older clients fail decryption and fall
        // back to the original reader.
        if (payload.Length > TelemetryEncryptionOverhead)
        {
            // A 100-byte payload gives 72 bytes of ciphertext, and decryption is tried only if 72
            // fits in RelayTelemetryWire.MaxPayloadBytes.
            int plaintextLength = payload.Length - TelemetryEncryptionOverhead;
            // The plaintext buffer lives on the stack and is sized to the largest valid telemetry
            // payload, so a decrypted payload never needs heap memory.
            Span<byte> plaintext = stackalloc byte[RelayTelemetryWire.MaxPayloadBytes];
            if (plaintextLength <= plaintext.Length)
            {
                bool decrypted = false;
                try
                {
                    // One AesGcm instance serves every thread that handles telemetry. Holding the
                    // lock also stops Stop from disposing it in the middle of a decrypt.
                    lock (_telemetryCryptoLock)
                    {
                        if (_telemetryDecrypt is not null)
                        {
                            // The nonce is bytes 0..11, the ciphertext starts at byte 28 and the
                            // tag is bytes 12..27. No associated data is authenticated.
                            _telemetryDecrypt.Decrypt(
                                payload[..12],
                                payload[TelemetryEncryptionOverhead..],
                                payload.Slice(12, 16),
                                plaintext[..plaintextLength],
                                ReadOnlySpan<byte>.Empty);
                            decrypted = true;
                        }
                    }
                }
                catch (CryptographicException)
                {
                    // Plaintext compatibility/spoof traffic fails AEAD
                    // authentication here rather than being logged to a
                    // player name. Continue to the original parser.
                }

                // A decrypted payload that fails to parse does not return here. It falls through
                // to the raw reader below.
                if (decrypted && RelayTelemetryWire.TryRead(plaintext[..plaintextLength], out telemetry))
                    return true;
            }
        }

        // Reached when the payload is too short or too long to decrypt, when no cipher exists,
        // when authentication fails, or when the decrypted text did not parse.
        return RelayTelemetryWire.TryRead(payload, out telemetry);
    }

    /// <summary>
    /// Moves a session onto the batched telemetry feed and asks for an identity snapshot on the
    /// next batch tick.
    /// </summary>
    private void HandleTelemetryBatchRequest(uint token)
    {
        string? name = null;
        lock (_sync)
        {
            if (!_sessions.TryGetValue(token, out var session))
            {
                Interlocked.Increment(ref _rejected);
                Interlocked.Increment(ref _badTokens);
                return;
            }
            var now = DateTime.UtcNow;
            session.Touch(now.Ticks);
            session.BatchTelemetry = true;
            // A downgraded client (or a rejoin after a server restart) can't
            // assume any earlier snapshot survived; force an immediate
            // identity batch on the next 500 ms beat so it resyncs its
            // LastShip/LastRole/LastScHandle without waiting out the
            // periodic refresh.
            session.NeedsIdentitySnapshot = true;
            // Adds 0..29 s of random jitter on top of IdentityRefreshSeconds, so sessions that
            // switch over together do not all refresh their identity on the same tick.
            session.NextIdentityRefreshTicks = now.AddSeconds(IdentityRefreshSeconds + Random.Shared.Next(0, 30)).Ticks;
            name = session.Name;
        }
        Log($"TELEMETRY BATCH {name}");
    }

    /// <summary>
    /// Counts sessions whose last voice packet is less than 2 s old, reading the lock-free session
    /// array.
    /// </summary>
    private int ActiveSpeakerCount()
    {
        var recent = DateTime.UtcNow.AddSeconds(-2).Ticks;
        var active = 0;
        foreach (var session in _allSessions)
        {
            if (Interlocked.Read(ref session.LastVoiceTicks) >= recent) active++;
        }
        return active;
    }

    /// <summary>
    /// Must be called with _sync held. It rebuilds the all-sessions array, the client-id index and
    /// the per-net routes from _sessions, and publishes each one by a single reference swap.
    /// </summary>
    private void RebuildRoutingLocked()
    {
        var snapshot = _sessions.Values.ToArray();
        _allSessions = snapshot;
        // If two sessions ever share a client id, the one enumerated later wins in this index.
        var byClientId = new Dictionary<Guid, Session>(snapshot.Length);
        foreach (var session in snapshot)
            byClientId[session.ClientId] = session;
        _sessionsByClientId = byClientId;
        var byNet = new Dictionary<uint, List<Session>>();
        foreach (var session in snapshot)
        {
            foreach (var net in session.Nets)
            {
                if (!byNet.TryGetValue(net, out var list))
                {
                    list = [];
                    byNet[net] = list;
                }
                list.Add(session);
            }
        }
        // Example: A on nets {1, 2} and B on {2} give routes {1: [A], 2: [A, B]}. Nets with no
        // sessions get no entry at all.
        var routes = new Dictionary<uint, Session[]>(byNet.Count);
        foreach (var (net, list) in byNet)
            routes[net] = list.ToArray();
        _netRoutes = routes;
    }

    /// <summary>
    /// The heartbeat form of TryGetSession: it does not count rejections itself, because
    /// HandleDatagram counts a failed heartbeat once.
    /// </summary>
    private bool Touch(uint token, IPEndPoint endpoint)
    {
        if (!_sessions.TryGetValue(token, out var session)) return false;
        if (!session.EndPoint.Address.Equals(endpoint.Address)) return false;
        session.Touch(DateTime.UtcNow.Ticks);
        session.EndPoint = endpoint;
        return true;
    }

    /// <summary>
    /// Removes a session and, outside _sync, clears its directory staging, video state and cargo
    /// route, then tells the remaining peers it left.
    /// </summary>
    private void RemoveSession(uint token, string reason)
    {
        string? name = null;
        Guid clientId = Guid.Empty;
        lock (_sync)
        {
            if (_sessions.TryRemove(token, out var session))
            {
                name = session.Name;
                clientId = session.ClientId;
                _latestTelemetry.Remove(session.ClientId);
                _latestTelemetryUtc.Remove(session.ClientId);
                _identityDirty.Remove(session.ClientId);
                RebuildRoutingLocked();
            }
        }
        // A token that was already gone (for example, a Bye after a timeout) ends here without
        // logging or broadcasting anything.
        if (name is null) return;
        // Staging and chunk assemblies are keyed by token, which is never reused while the session
        // exists, so they can be discarded once the session is gone.
        lock (_directoryLock)
        {
            _seedStaging.Remove(token);
            ClearDirectoryChunks(token);
        }
        Log($"{reason} {name}");
        _videoServer?.RemoveClient(clientId);
        RemoveAndBroadcastCargoRouteClear(clientId, name);
        BroadcastPeerLeft(clientId);
    }

    /// <summary>
    /// Every 5 s, removes sessions not heard from for 20 s, doing the same per-session cleanup as
    /// RemoveSession, and discards chunk assemblies idle for 30 s.
    /// </summary>
    private void Sweep()
    {
        List<(uint Token, string Name, Guid ClientId)> removed = [];
        var now = DateTime.UtcNow;
        // The cutoff is 20 s. With a 5 s heartbeat in the register ack and a 5 s sweep, a silent
        // client is gone between 20 and about 25 s after its last packet.
        var voiceCutoff = now.AddSeconds(-SessionTimeoutSeconds);
        lock (_sync)
        {
            foreach (var session in _sessions.Values
                .Where(session => session.LastSeenUtc < voiceCutoff)
                .ToList())
            {
                _sessions.TryRemove(session.Token, out _);
                _latestTelemetry.Remove(session.ClientId);
                _latestTelemetryUtc.Remove(session.ClientId);
                _identityDirty.Remove(session.ClientId);
                removed.Add((session.Token, session.Name, session.ClientId));
            }
            // Routing is rebuilt once for the whole batch instead of once per expired session.
            if (removed.Count > 0)
                RebuildRoutingLocked();
        }

        // Log lines, video and cargo cleanup and peer-left broadcasts run after _sync is released,
        // so slow sends never hold the session lock.
        foreach (var (token, name, clientId) in removed)
        {
            lock (_directoryLock)
            {
                _seedStaging.Remove(token);
                ClearDirectoryChunks(token);
            }
            Log($"TIMEOUT {name}");
            _videoServer?.RemoveClient(clientId);
            RemoveAndBroadcastCargoRouteClear(clientId, name);
            BroadcastPeerLeft(clientId);
        }

        // A chunked upsert or seed that has received no chunk for 30 s is abandoned. This also
        // frees room under the limit of 64 assemblies.
        var chunkCutoff = DateTime.UtcNow.AddSeconds(-30);
        lock (_directoryLock)
        {
            foreach (var key in _upsertChunks
                .Where(pair => pair.Value.LastUpdatedUtc < chunkCutoff)
                .Select(pair => pair.Key)
                .ToList())
            {
                _upsertChunks.Remove(key);
            }
            foreach (var key in _seedChunks
                .Where(pair => pair.Value.LastUpdatedUtc < chunkCutoff)
                .Select(pair => pair.Key)
                .ToList())
            {
                _seedChunks.Remove(key);
            }
        }
    }

    /// <summary>
    /// Lets the video server confirm a connection: the room hash must be exactly 16 bytes and match
    /// in fixed time, the token must exist, and its client id must match the claimed one.
    /// </summary>
    private bool TryValidateVideoSession(uint token, Guid clientId, ReadOnlySpan<byte> roomHash,
        out string name, out bool isAdmin)
    {
        name = "";
        isAdmin = false;
        if (roomHash.Length != 16 ||
            !CryptographicOperations.FixedTimeEquals(roomHash, _roomHash) ||
            !_sessions.TryGetValue(token, out var session) ||
            session.ClientId != clientId)
            return false;
        name = session.Name;
        isAdmin = session.IsAdmin;
        return true;
    }

    /// <summary>
    /// Decides whether a requester may watch a target in a net, and always reports whether the
    /// target is online.
    /// </summary>
    private bool CanWatchNetMember(Guid requesterId, bool isAdmin, Guid netId,
        Guid targetId, out bool targetOnline)
    {
        // targetOnline is set before any permission checks, so the caller gets it on every return
        // path, including the denials.
        targetOnline = _allSessions.Any(session => session.ClientId == targetId);
        if (isAdmin) return true;
        RelayDirectoryNet? net;
        lock (_directoryLock)
        {
            if (!_directory.Initialized) return false;
            net = _directory.Nets.FirstOrDefault(candidate => candidate.Id == netId);
            if (net is null) return false;
            bool requesterIsBoss = net.BossClientId == requesterId;
            bool requesterInNet = net.Members.Any(member => member.ClientId == requesterId);
            // A boss may watch any member of their net. Anyone else must be a member and the net
            // must have AllowMemberVideo set. In both cases the target must be a member of that
            // net.
            if (!requesterIsBoss && (!net.AllowMemberVideo || !requesterInNet)) return false;
            return net.Members.Any(member => member.ClientId == targetId);
        }
    }

    /// <summary>
    /// Tells every existing peer about the joiner, and tells the joiner about each existing peer,
    /// one packet per peer.
    /// </summary>
    private void AnnounceJoin(Session joined)
    {
        var peers = _allSessions;
        Span<byte> data = stackalloc byte[160];
        var length = RelayProtocol.WritePeerInfo(data, joined.ClientId, joined.Name, joined.Nets);
        if (length > 0)
            EnqueueSend(data[..length], joined, peers, SendKind.Control);

        // One shared single-recipient array for all the per-peer packets to the joiner.
        var singleton = new[] { joined };
        foreach (var peer in peers)
        {
            if (ReferenceEquals(peer, joined)) continue;
            // The 160-byte stack buffer is reused for each peer. This works because EnqueueSend
            // copies the bytes into a pooled buffer before the next write.
            var peerLength = RelayProtocol.WritePeerInfo(data, peer.ClientId, peer.Name, peer.Nets);
            if (peerLength > 0)
                EnqueueSend(data[..peerLength], null, singleton, SendKind.Control);
        }
    }

    /// <summary>
    /// Sends an updated session's name and nets to every other session. The session itself is
    /// skipped because it is passed as sender.
    /// </summary>
    private void BroadcastPeerInfo(Session? updated)
    {
        if (updated is null) return;
        Span<byte> data = stackalloc byte[160];
        var length = RelayProtocol.WritePeerInfo(data, updated.ClientId, updated.Name, updated.Nets);
        if (length > 0)
            EnqueueSend(data[..length], updated, _allSessions, SendKind.Control);
    }

    /// <summary>
    /// Sends every remaining session a packet carrying the departed client id.
    /// </summary>
    private void BroadcastPeerLeft(Guid clientId)
    {
        Span<byte> data = stackalloc byte[24];
        var length = RelayProtocol.WritePeerLeft(data, clientId);
        if (length > 0)
            EnqueueSend(data[..length], null, _allSessions, SendKind.Control);
    }

    /// <summary>
    /// The ack carries the new token, the 5000 ms heartbeat interval and the session's first admin
    /// nonce.
    /// </summary>
    private void SendAck(IPEndPoint endpoint, uint token, ReadOnlySpan<byte> adminNonce)
    {
        Span<byte> data = stackalloc byte[32];
        var length = RelayProtocol.WriteRegisterAck(data, token, HeartbeatMs, adminNonce);
        Send(endpoint, data[..length]);
    }

    /// <summary>
    /// Reject packets go straight out on the socket, because the endpoint has no session to queue
    /// for.
    /// </summary>
    private void SendReject(IPEndPoint endpoint, RelayRejectReason reason)
    {
        Span<byte> data = stackalloc byte[8];
        var length = RelayProtocol.WriteRegisterReject(data, reason);
        Send(endpoint, data[..length]);
    }

    /// <summary>
    /// Same send as SendReject. HandleRegister calls it while holding _sync.
    /// </summary>
    private void SendRejectLocked(IPEndPoint endpoint, RelayRejectReason reason)
    {
        SendReject(endpoint, reason);
    }

    /// <summary>
    /// Sends synchronously on the calling thread, bypassing the queues. Used for replies to one
    /// endpoint. Errors are counted and logged but never thrown to the caller.
    /// </summary>
    private void Send(IPEndPoint endpoint, ReadOnlySpan<byte> data)
    {
        var socket = _socket;
        if (socket is null) return;
        try
        {
            socket.Send(data, endpoint);
        }
        catch (Exception ex)
        {
            Interlocked.Increment(ref _sendErrors);
            App.Log("RELAY SEND", ex);
            LogError("SEND", ex);
        }
    }

    /// <summary>
    /// Queues one datagram for many recipients without blocking. Voice and video have their own
    /// queues; Control and Telemetry share the telemetry queue.
    /// </summary>
    private void EnqueueSend(ReadOnlySpan<byte> data, Session? sender,
        Session[] recipients, SendKind kind)
    {
        if (data.Length == 0 || recipients.Length == 0) return;
        var queue = kind == SendKind.Voice
            ? _voiceSendQueue
            : kind == SendKind.Video
                ? _videoSendQueue
                : _telemetrySendQueue;
        if (queue is null) return;

        // The bytes are copied because callers usually pass stack memory. On success, ownership of
        // the rented buffer passes to the job, and ProcessSendJob or DrainSendQueue returns it.
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(data.Length);
        data.CopyTo(buffer);
        var job = new SendJob(buffer, data.Length, sender, recipients, kind);
        bool enqueued = false;
        try
        {
            // TryAdd without a timeout returns false right away when the queue is at its bound, so
            // a backlog drops new packets instead of stalling the receive loop or a timer.
            enqueued = queue.TryAdd(job);
        }
        catch (InvalidOperationException)
        {
            // Queue marked complete (server stopping). Fall through to
            // the drop accounting below.
        }
        // When a packet is not queued, the buffer goes straight back to the pool and the drop
        // shows in _sendQueueDrops.
        if (!enqueued)
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
            Interlocked.Increment(ref _sendQueueDrops);
        }
    }

    /// <summary>
    /// Worker body for one queue thread. It exits on cancellation, on disposal, or once a completed
    /// queue is empty.
    /// </summary>
    private void SendLoop(BlockingCollection<SendJob> queue, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            SendJob job;
            try
            {
                // Short TryTake timeout so the loop notices Stop() quickly.
                if (!queue.TryTake(out job, millisecondsTimeout: 100, cancellationToken: token))
                    continue;
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (InvalidOperationException)
            {
                // Queue was completed (Stop called). Drain loop exits.
                break;
            }
            ProcessSendJob(job);
        }
    }

    /// <summary>
    /// Sends one job to each recipient except its sender, at each recipient's current endpoint. It
    /// updates the global and per-session counters and always returns the job's buffer.
    /// </summary>
    private void ProcessSendJob(SendJob job)
    {
        try
        {
            var socket = _socket;
            if (socket is null) return;
            int sent = 0;
            foreach (var recipient in job.Recipients)
            {
                // The sender is matched by reference, so a re-registered client with a new Session
                // object would still receive its own old packets.
                if (job.Sender is not null && ReferenceEquals(recipient, job.Sender)) continue;
                try
                {
                    socket.Send(job.Data.AsSpan(0, job.Length), recipient.EndPoint);
                    Interlocked.Increment(ref _packetsOut);
                    Interlocked.Increment(ref recipient.PacketsOut);
                    Interlocked.Add(ref recipient.BytesOut, job.Length);
                    Interlocked.Add(ref _bytesOut, job.Length);
                    sent++;
                }
                catch (Exception ex)
                {
                    Interlocked.Increment(ref _sendErrors);
                    Interlocked.Increment(ref _dropped);
                    App.Log("RELAY SEND", ex);
                    LogError("SEND", ex);
                }
            }
            // Only Voice and Telemetry jobs feed the per-kind out counters. Control and Video
            // sends show up only in the global packet and byte totals.
            if (sent > 0)
            {
                if (job.Kind == SendKind.Voice)
                    Interlocked.Add(ref _voicePacketsOut, sent);
                else if (job.Kind == SendKind.Telemetry)
                    Interlocked.Add(ref _telemetryPacketsOut, sent);
            }
        }
        finally
        {
            // Always return the rented buffer to the pool.
            System.Buffers.ArrayPool<byte>.Shared.Return(job.Data);
        }
    }

    /// <summary>
    /// The Length field matters because ArrayPool may hand back an array longer than requested.
    /// Only the first Length bytes are sent.
    /// </summary>
    private readonly record struct SendJob(byte[] Data, int Length, Session? Sender,
        Session[] Recipients, SendKind Kind);

    /// <summary>
    /// Reading Count on a disposed collection throws, so 0 is reported while a queue is missing or
    /// torn down.
    /// </summary>
    private static int SafeQueueDepth(BlockingCollection<SendJob>? queue)
    {
        try { return queue?.Count ?? 0; }
        catch { return 0; }
    }

    /// <summary>
    /// Takes every job left in a queue and returns its rented buffer. A queue that is already
    /// disposed is skipped.
    /// </summary>
    private static void DrainSendQueue(BlockingCollection<SendJob>? queue)
    {
        if (queue is null) return;
        try
        {
            while (queue.TryTake(out var leftover))
                System.Buffers.ArrayPool<byte>.Shared.Return(leftover.Data);
        }
        catch
        {
            /* queue already disposed */
        }
    }

    /// <summary>
    /// System.Threading.Timer callbacks run on pool threads, where an unhandled exception would end
    /// the process. Here it is turned into a log line, and the timer keeps firing.
    /// </summary>
    private void RunTimerSafe(string name, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            Log($"TIMER {name} ERROR: {ex.Message}");
        }
    }

    /// <summary>
    /// Adds one chunk to an assembly. A chunk count different from the stored one restarts the
    /// assembly, using this chunk's header. Returns true once every index is present.
    /// </summary>
    private static bool MergeChunk(
        DirectoryChunkAssembly assembly,
        RelayDirectoryNet chunk,
        byte chunkIndex,
        byte chunkCount)
    {
        if (chunkCount == 0 || chunkIndex >= chunkCount) return false;
        // A client that re-sends a net with a different chunk count starts the assembly over.
        // Chunks gathered under the old count are discarded.
        if (assembly.ChunkCount == 0 || assembly.ChunkCount != chunkCount)
        {
            assembly.Chunks.Clear();
            assembly.ChunkCount = chunkCount;
            assembly.Net = chunk.CloneHeader();
        }
        assembly.LastUpdatedUtc = DateTime.UtcNow;
        // A repeated chunk index changes nothing and returns false, so a duplicate datagram cannot
        // add members twice.
        if (!assembly.Chunks.Add(chunkIndex)) return false;
        // Members already present by client id are skipped, and the total is capped at
        // MaxNetMembers across all chunks.
        foreach (var member in chunk.Members ?? [])
        {
            if (member is null || member.ClientId == Guid.Empty ||
                assembly.Net.Members.Any(existing => existing.ClientId == member.ClientId))
                continue;
            if (assembly.Net.Members.Count >= RelayProtocol.MaxNetMembers) break;
            assembly.Net.Members.Add(member);
        }
        return assembly.Complete;
    }

    /// <summary>
    /// Drops every chunked upsert and seed assembly owned by the token. The lock is re-entrant, so
    /// callers that already hold _directoryLock can call this.
    /// </summary>
    private void ClearDirectoryChunks(uint token)
    {
        lock (_directoryLock)
        {
            foreach (var key in _upsertChunks.Keys.Where(entry => entry.Token == token).ToList())
                _upsertChunks.Remove(key);
            foreach (var key in _seedChunks.Keys.Where(entry => entry.Token == token).ToList())
                _seedChunks.Remove(key);
        }
    }

    /// <summary>
    /// Copies the net's header with a window of its members. For example, start 20 with count 20
    /// takes members 20..39, or fewer at the end of the list.
    /// </summary>
    private static RelayDirectoryNet SliceNet(RelayDirectoryNet net, int start, int count)
    {
        var part = net.CloneHeader();
        part.Members = net.Members.Skip(start).Take(count).ToList();
        return part;
    }

    /// <summary>
    /// Formats net ids in ascending order as "N&lt;id&gt;", for example {7, 2} becomes "N2 N7". An
    /// empty set becomes a dash.
    /// </summary>
    private static string FormatNets(IEnumerable<uint> nets)
    {
        var labels = nets.OrderBy(id => id).Select(id => "N" + id).ToList();
        return labels.Count == 0 ? "—" : string.Join(" ", labels);
    }

    /// <summary>
    /// Appends a line to the log queue and trims it back to 500 lines, oldest first, so an unread
    /// log never grows without bound.
    /// </summary>
    private void Log(string text)
    {
        _events.Enqueue(text);
        while (_events.Count > 500)
            _events.TryDequeue(out _);
    }

    /// <summary>
    /// Throttles error logging to one line per 5 s across all sources. Messages are cut to 90
    /// characters plus an ellipsis and upper-cased.
    /// </summary>
    private void LogError(string source, Exception exception)
    {
        var now = DateTime.UtcNow;
        if ((now - _lastErrorLogUtc).TotalSeconds < 5) return;
        _lastErrorLogUtc = now;
        var message = exception.Message.Trim();
        if (message.Length > 90) message = message[..90] + "…";
        Log($"{source} ERROR // {message.ToUpperInvariant()}");
    }

    /// <summary>
    /// Admins, officers and the boss of any net qualify.
    /// </summary>
    private bool IsAuthorizedForPins(Session session)
    {
        if (session.IsAdmin || IsOfficer(session)) return true;
        lock (_directoryLock)
            return _directory.Nets.Any(n => n.BossClientId == session.ClientId);
    }

    /// <summary>
    /// A pin with no targets is public. For a targeted pin, admins and officers see everything;
    /// anyone else must be the boss or a member of a targeted net, or be tuned to that net's
    /// name-derived wire id.
    /// </summary>
    private bool IsPinVisibleToSession(RelayStarmapPin pin, Session session)
    {
        if (string.IsNullOrWhiteSpace(pin.TargetNetIds)) return true;
        if (session.IsAdmin || IsOfficer(session)) return true;
        // Targets are a comma-separated list. Empty entries and surrounding spaces are dropped
        // before parsing.
        var parts = pin.TargetNetIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return true;
        var targetIds = new HashSet<Guid>();
        var targetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Entries that parse as GUIDs go into targetIds. Other entries are compared against each
        // net's id in its "N" and default string forms.
        foreach (var part in parts)
        {
            if (Guid.TryParse(part, out var id)) targetIds.Add(id);
            else targetNames.Add(part);
        }
        lock (_directoryLock)
        {
            // With no nets in the directory, targeting cannot be checked, so every pin is shown.
            if (_directory.Nets.Count == 0) return true;
            foreach (var net in _directory.Nets)
            {
                if (!targetIds.Contains(net.Id) &&
                    !targetNames.Contains(net.Id.ToString("N")) &&
                    !targetNames.Contains(net.Id.ToString()))
                    continue;
                // Directory membership or leadership of a targeted net is enough, even when the
                // session is not currently tuned to it.
                if (net.BossClientId == session.ClientId ||
                    net.Members.Any(m => m.ClientId == session.ClientId))
                    return true;
                // A wire id of 0 is never matched, so a name whose wire id is 0 grants no
                // visibility through the tuned-nets check.
                var wireId = RelayWire.NetId(net.Name);
                if (wireId != 0 && session.Nets.Contains(wireId)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Admins and officers may change any pin. An untargeted pin may be changed only by its author,
    /// matched without regard to case. A targeted pin needs the session to be boss of every GUID
    /// target.
    /// </summary>
    private bool CanModifyPin(RelayStarmapPin pin, Session session)
    {
        if (session.IsAdmin || IsOfficer(session)) return true;
        if (string.IsNullOrWhiteSpace(pin.TargetNetIds))
            return string.Equals(pin.Author, session.Name, StringComparison.OrdinalIgnoreCase);
        var parts = pin.TargetNetIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
            return string.Equals(pin.Author, session.Name, StringComparison.OrdinalIgnoreCase);
        var targetIds = new HashSet<Guid>();
        foreach (var part in parts)
        {
            if (Guid.TryParse(part, out var id)) targetIds.Add(id);
        }
        // A targeted pin whose entries contain no GUID cannot be changed by an ordinary session.
        if (targetIds.Count == 0) return false;
        lock (_directoryLock)
        {
            var bossNetIds = _directory.Nets
                .Where(n => n.BossClientId == session.ClientId)
                .Select(n => n.Id)
                .ToHashSet();
            // All targets must be nets this session leads. Leading one of two targeted nets is not
            // enough.
            return targetIds.All(id => bossNetIds.Contains(id));
        }
    }

    /// <summary>
    /// Must be called with _pinsLock held. It removes pins not updated in the last 2 hours.
    /// </summary>
    private void PruneExpiredPinsLocked(DateTime nowUtc)
    {
        var cutoff = nowUtc.AddHours(-2);
        _starmapPins.RemoveAll(p => p.updated < cutoff);
    }

    /// <summary>
    /// Sends the target each pin it may see, one datagram per pin, directly on the socket. Nothing
    /// is sent when there are no pins.
    /// </summary>
    private void SendStarmapPinsSnapshot(Session target)
    {
        List<RelayStarmapPin> pins;
        lock (_pinsLock)
        {
            PruneExpiredPinsLocked(DateTime.UtcNow);
            if (_starmapPins.Count == 0) return;
            pins = _starmapPins.Select(p => p.pin).ToList();
        }
        Span<byte> data = stackalloc byte[768];
        // Visibility is checked outside _pinsLock on a copied list, because IsPinVisibleToSession
        // takes _directoryLock.
        foreach (var pin in pins)
        {
            if (!IsPinVisibleToSession(pin, target)) continue;
            var length = RelayProtocol.WriteServerStarmapPin(data, RelayStarmapPinAction.Upsert, pin);
            if (length > 0)
                Send(target.EndPoint, data[..length]);
        }
    }

    /// <summary>
    /// The handle key is the text before the first '|', trimmed and upper-cased. For example,
    /// "Raven | near gate" becomes "RAVEN". With no bar, or a bar at position 0, the whole trimmed
    /// summary is used.
    /// </summary>
    private static string ExtractHostileHandleKey(string summary)
    {
        if (string.IsNullOrWhiteSpace(summary)) return "";
        var bar = summary.IndexOf('|');
        return (bar > 0 ? summary[..bar].Trim() : summary.Trim()).ToUpperInvariant();
    }

    /// <summary>
    /// Keeps one mark per "shard|handle" for the hostile event kinds, updated by mark, clear and
    /// spotted events. Other kinds and events without a handle are ignored.
    /// </summary>
    private void UpdateHostileMarksCache(RelayTacticalEvent ev, DateTime nowUtc)
    {
        if (ev.Kind is not ((byte)RelayTacticalEventKind.HostileMarked or (byte)RelayTacticalEventKind.HostileCleared or (byte)RelayTacticalEventKind.HostileSpotted or (byte)RelayTacticalEventKind.HostileAutoMarked)) return;
        var handle = ExtractHostileHandleKey(ev.Summary);
        if (string.IsNullOrWhiteSpace(handle)) return;
        var key = $"{ev.ShardHash}|{handle}";
        lock (_tacticalLock)
        {
            var cutoff = nowUtc.AddHours(-3);
            // Marks older than 3 h are pruned only once more than 40 marks are held, so a small
            // cache keeps even old marks.
            if (_hostileMarks.Count > 40)
            {
                foreach (var stale in _hostileMarks
                    .Where(kv => kv.Value.seen < cutoff)
                    .Select(kv => kv.Key)
                    .ToList())
                {
                    _hostileMarks.Remove(stale);
                }
            }

            // A mark or auto-mark stores the whole event and stamps it as seen now, replacing any
            // earlier mark under the same key.
            if (ev.Kind is (byte)RelayTacticalEventKind.HostileMarked or (byte)RelayTacticalEventKind.HostileAutoMarked)
            {
                _hostileMarks[key] = (ev, nowUtc);
                return;
            }
            // A clear removes the mark for this shard and the shard-0 mark. A clear with shard 0
            // removes the handle's marks on every shard.
            if (ev.Kind == (byte)RelayTacticalEventKind.HostileCleared)
            {
                _hostileMarks.Remove(key);
                _hostileMarks.Remove("0|" + handle);
                if (ev.ShardHash == 0)
                {
                    var suffix = "|" + handle;
                    foreach (var other in _hostileMarks.Keys
                        .Where(k => k.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                        .ToList())
                    {
                        _hostileMarks.Remove(other);
                    }
                }
            }
            else if (ev.Kind == (byte)RelayTacticalEventKind.HostileSpotted)
            {
                // A spotted event only refreshes an existing mark, either for this shard or for
                // shard 0. A handle with no mark is not added.
                var existingKey = _hostileMarks.ContainsKey(key)
                    ? key
                    : _hostileMarks.ContainsKey("0|" + handle) ? "0|" + handle : null;
                if (existingKey is not null && _hostileMarks.TryGetValue(existingKey, out var existing))
                {
                    // An "unknown-space" sighting keeps the stored node, unless the stored node is
                    // "watchlist-unseen". In that case, or for any other sighting, the new node
                    // replaces it. The reporter is always updated.
                    var nodeId = string.Equals(ev.NodeId, "unknown-space", StringComparison.OrdinalIgnoreCase) &&
                                 !string.Equals(existing.ev.NodeId, "watchlist-unseen", StringComparison.OrdinalIgnoreCase)
                        ? existing.ev.NodeId
                        : ev.NodeId;
                    var updated = existing.ev with { NodeId = nodeId, Reporter = ev.Reporter };
                    _hostileMarks[existingKey] = (updated, nowUtc);
                }
            }
        }
    }

    /// <summary>
    /// Caches the latest contact-spotted event per "shard|handle", with a 30-minute staleness prune
    /// and eviction of the oldest entries.
    /// </summary>
    private void UpdateRecentContactsCache(RelayTacticalEvent ev, DateTime nowUtc)
    {
        if (ev.Kind != (byte)RelayTacticalEventKind.ContactSpotted) return;
        var handle = ExtractHostileHandleKey(ev.Summary);
        if (string.IsNullOrWhiteSpace(handle)) return;
        var key = $"{ev.ShardHash}|{handle}";
        lock (_tacticalLock)
        {
            var cutoff = nowUtc.AddMinutes(-30);
            // Trimming starts above 40 entries: stale entries go first, then the oldest are
            // evicted while 40 or more remain. For example, 41 fresh entries drop to 39 before the
            // new one is stored, leaving 40.
            if (_recentContacts.Count > 40)
            {
                foreach (var stale in _recentContacts
                    .Where(kv => kv.Value.seen < cutoff)
                    .Select(kv => kv.Key)
                    .ToList())
                {
                    _recentContacts.Remove(stale);
                }
                while (_recentContacts.Count >= 40)
                {
                    var oldest = _recentContacts.OrderBy(kv => kv.Value.seen).First().Key;
                    _recentContacts.Remove(oldest);
                }
            }
            _recentContacts[key] = (ev, nowUtc);
        }
    }

    /// <summary>
    /// Must be called with _cargoRoutesLock held. It drops routes not reported in the last 4 hours.
    /// </summary>
    private void PruneExpiredCargoRoutesLocked(DateTime nowUtc)
    {
        var cutoff = nowUtc.AddHours(-4);
        foreach (var stale in _cargoRoutes
            .Where(kv => kv.Value.seen < cutoff)
            .Select(kv => kv.Key)
            .ToList())
        {
            _cargoRoutes.Remove(stale);
        }
    }

    /// <summary>
    /// Sends every stored cargo route to one session, unfiltered, one datagram each.
    /// </summary>
    private void SendCargoRoutesSnapshot(Session target)
    {
        List<RelayCargoRoute> routes;
        lock (_cargoRoutesLock)
        {
            PruneExpiredCargoRoutesLocked(DateTime.UtcNow);
            if (_cargoRoutes.Count == 0) return;
            routes = _cargoRoutes.Values.Select(v => v.route).ToList();
        }
        Span<byte> data = stackalloc byte[RelayProtocol.MaxDatagramBytes];
        foreach (var route in routes)
        {
            var length = RelayProtocol.WriteServerCargoRoute(data, RelayCargoRouteAction.Upsert, route);
            if (length > 0)
                Send(target.EndPoint, data[..length]);
        }
    }

    /// <summary>
    /// Picks the queue in EnqueueSend: Voice and Video have their own queues, and Control shares
    /// the telemetry queue.
    /// </summary>
    private enum SendKind : byte
    {
        Voice,
        Telemetry,
        Control,
        Video
    }

    /// <summary>
    /// Per-connection state. It is reached from the receive loop, the timers and the send threads,
    /// so the fields those threads share are volatile or updated through Interlocked.
    /// </summary>
    private sealed class Session
    {
        public uint Token { get; init; }
        public Guid ClientId { get; init; }
        public string Name { get; init; } = "";
        /// <summary>
        /// Volatile so a port change stored by the receive loop is seen by the send threads on
        /// their next packet.
        /// </summary>
        private volatile IPEndPoint _endPoint = new(IPAddress.Any, 0);

        // LastSeen is read from the send-queue worker thread as well as
        // the receive loop, so keep it as atomic UTC ticks.
        public long LastSeenTicks;

        public IPEndPoint EndPoint
        {
            get => _endPoint;
            set => _endPoint = value;
        }

        /// <summary>
        /// Rebuilds a UTC DateTime from the atomic tick field, so comparisons against
        /// DateTime.UtcNow in Sweep and Snapshot work without a lock.
        /// </summary>
        public DateTime LastSeenUtc
            => new(Interlocked.Read(ref LastSeenTicks), DateTimeKind.Utc);

        /// <summary>
        /// An atomic store, so a concurrent read never sees a torn 64-bit value.
        /// </summary>
        public void Touch(long utcTicks) => Interlocked.Exchange(ref LastSeenTicks, utcTicks);
        public bool IsAdmin { get; set; }
        /// <summary>
        /// Written by HandleDirectoryAck and read by the once-per-second resend timer, hence
        /// volatile.
        /// </summary>
        public volatile bool DirectoryAcked;
        public volatile uint DirectoryVersionAcked;
        /// <summary>
        /// Replaced whole on each net update, never changed in place, so a reader holding the old
        /// set keeps a consistent view.
        /// </summary>
        public HashSet<uint> Nets { get; set; } = [];
        /// <summary>
        /// Starts as a random value at registration and is replaced after each admin proof attempt.
        /// </summary>
        public byte[] AdminNonce { get; set; } = [];
        public long PacketsIn;
        public long PacketsOut;
        public long BytesOut;
        /// <summary>
        /// Read with Interlocked by the fleet and speaker counts. The 900 ms and 2 s windows are
        /// measured against these ticks.
        /// </summary>
        public long LastVoiceTicks;
        public uint LastVoiceNet;
        public bool VoiceSeen;

        public bool TelemetrySeen;

        // Set when the client asks for the batched telemetry feed (a
        // TelemetryBatchRequest message). The 2Hz BroadcastTelemetryBatches
        // loop skips any session without this flag, so an old downgraded
        // client keeps getting the legacy per-update telemetry forwarding
        // path and never sees a Batch packet type it doesn't understand.
        public bool BatchTelemetry;
        public bool NeedsIdentitySnapshot;
        public long NextIdentityRefreshTicks;

        // Cached last-received strings, stored here rather than reparsed
        // on every batch broadcast tick.
        public string? LastShip;
        public string? LastRole;
        public string? LastScHandle;
        public string? LastScGeid;
        public string? LastScVehicleId;
        public string? LastLocation;
        public string? LastQtDestination;
        public byte LastContextFlags;
        public uint LastShardHash;
        public byte LastFlightFlags;
        public byte LastQtFuelPercent = 255;
        public byte LastH2FuelPercent = 255;
        public byte LastQtProgressPct = 255;
        public ushort LastQtEtaSeconds;
        public byte LastThreatFlags;
    }

    /// <summary>
    /// Accumulates one chunked net: its header, the chunk count, the distinct indices received, and
    /// a last-update time that Sweep uses to expire it after 30 s.
    /// </summary>
    private sealed class DirectoryChunkAssembly
    {
        public RelayDirectoryNet Net { get; set; } = new();
        public int ChunkCount { get; set; }
        public HashSet<int> Chunks { get; } = [];
        public DateTime LastUpdatedUtc { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Complete only after ChunkCount distinct indices have arrived. A fresh assembly, with a
        /// count of 0, is never complete.
        /// </summary>
        public bool Complete => ChunkCount > 0 && Chunks.Count >= ChunkCount;
    }

    /// <summary>
    /// Caps registered sessions. It also limits chunk counts per net and the number of chunk
    /// assemblies in progress at once.
    /// </summary>
    private const int MaxSessions = 64;
    /// <summary>
    /// Idle time after which Sweep removes a session. HandleRegister also uses it: a session this
    /// fresh on another IP blocks a new register for the same client id.
    /// </summary>
    private const int SessionTimeoutSeconds = 20;
    private const ushort HeartbeatMs = 5000;
    /// <summary>
    /// 12-byte nonce plus 16-byte tag, matching the slices in TryReadTelemetryPayload.
    /// </summary>
    private const int TelemetryEncryptionOverhead = 28;
    private const int TelemetryEntryLifetimeSeconds = 5;
    /// <summary>
    /// The fifth consecutive denial from one IP starts a lockout of AdminLockoutDuration.
    /// </summary>
    private const int AdminMaxFailures = 5;
    private const int MaxStarmapPins = 24;

    /// <summary>
    /// Null whenever the relay is stopped. IsRunning, Send and ProcessSendJob all check it.
    /// </summary>
    private UdpClient? _socket;
    private CancellationTokenSource? _cts;
    private Task? _receiveTask;
    private CancellationTokenSource? _sendCts;

    // Dedicated send queues + worker threads. Splitting voice from
    // telemetry into its own thread + its own bounded queue lets voice
    // packets keep draining to healthy receivers regardless of whether any
    // one recipient is behind on telemetry.
    // Bounded so a persistent slow client can't grow the heap unbounded
    // during a long stall; TryAdd returns false at the cap and we accumulate
    // _sendQueueDrops for the admin UI.
    private BlockingCollection<SendJob>? _voiceSendQueue;
    private BlockingCollection<SendJob>? _telemetrySendQueue;
    private BlockingCollection<SendJob>? _videoSendQueue;
    private Thread? _voiceSendThread;
    private Thread? _telemetrySendThread;
    private Thread? _videoSendThread;
    private Timer? _sweepTimer;
    private Timer? _directoryTimer;
    private Timer? _batchTimer;
    private Timer? _healthTimer;
    /// <summary>
    /// Created in Start from the room key. Used and disposed only under _telemetryCryptoLock
    /// outside Start.
    /// </summary>
    private AesGcm? _telemetryDecrypt;
    /// <summary>
    /// Counter values recorded in Start as this run's baseline.
    /// </summary>
    private long _healthVoiceIn;
    private long _healthVoiceOut;
    private long _healthTelemetryIn;
    private long _healthTelemetryOut;
    private long _healthBytesOut;
    private int _batchBusy;
    private readonly string? _storageScope;
    private readonly RelayStatisticsStore _statistics;
    /// <summary>
    /// Incremented once per statistics export to give that export's chunks a shared id.
    /// </summary>
    private uint _statsRequestSeq;
    private long _prioritySuppressed;
    private DateTime _startedUtc;
    private long _packetsIn;
    private long _packetsOut;
    private long _bytesIn;
    private long _bytesOut;
    private long _dropped;
    private long _rejected;
    private long _unrouted;
    private long _voicePacketsIn;
    private long _voicePacketsOut;
    private long _telemetryPacketsIn;
    private long _telemetryPacketsOut;
    private long _sendErrors;
    private long _badTokens;
    private long _sendQueueDrops;

    /// <summary>
    /// Guards every write to _sessions, the telemetry caches and the admin failure table, and all
    /// routing rebuilds.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Token-keyed sessions. Writes happen under _sync; some hot-path lookups read it without the
    /// lock, which the concurrent dictionary allows.
    /// </summary>
    private readonly ConcurrentDictionary<uint, Session> _sessions = new();
    private readonly ConcurrentQueue<string> _events = new();
    private readonly object _pinsLock = new();
    /// <summary>
    /// Each pin is paired with its last update time, which PruneExpiredPinsLocked compares against
    /// a 2-hour cutoff.
    /// </summary>
    private readonly List<(RelayStarmapPin pin, DateTime updated)> _starmapPins = [];
    private readonly object _tacticalLock = new();
    private readonly Dictionary<Guid, Queue<DateTime>> _recentTacticalByClient = new();
    private readonly Dictionary<string, DateTime> _recentTacticalDedup = new(StringComparer.OrdinalIgnoreCase);

    // Live hostile marks. Keyed "shardHash|handle" (resolved) or "0|handle"
    // (unseen); value = contact + last-seen UTC for stale expiry.
    private readonly Dictionary<string, (RelayTacticalEvent ev, DateTime seen)> _hostileMarks
        = new(StringComparer.OrdinalIgnoreCase);
    // Non-hostile reporter contacts -> (contact, last-reported UTC).
    private readonly Dictionary<string, (RelayTacticalEvent ev, DateTime seen)> _recentContacts = new(StringComparer.OrdinalIgnoreCase);
    // Latest reported CARGO ROUTE per sender, snapshotted to joiners.
    private readonly object _cargoRoutesLock = new();
    private readonly Dictionary<Guid, (RelayCargoRoute route, DateTime seen)> _cargoRoutes = new();

    private bool _videoEnabled = true;
    private VideoQualityPreset _videoQuality = VideoQualityPreset.Medium;
    private int _videoMaxFps = 30;
    private RelayVideoServer? _videoServer;

    /// <summary>
    /// Latest telemetry per client id, with a receive time in the companion dictionary. Both are
    /// cleared together whenever a session is replaced, removed or timed out.
    /// </summary>
    private readonly Dictionary<Guid, RelayTelemetry> _latestTelemetry = new();
    private readonly Dictionary<Guid, DateTime> _latestTelemetryUtc = new();
    private readonly HashSet<Guid> _identityDirty = new();
    /// <summary>
    /// Client ids whose telemetry parse failure has already been logged. A client's entry is
    /// cleared when it registers again.
    /// </summary>
    private readonly HashSet<Guid> _telemetryParseErrorsLogged = new();
    private readonly object _telemetryCryptoLock = new();
    private DateTime _healthSince = DateTime.UtcNow;
    private readonly object _directoryLock = new();

    // Coalesced directory saves: an officer dragging a member between nets or
    // a prime syncing a large fleet sends many UPSERT_NET packets in quick
    // succession. ScheduleDirectorySave stashes the latest snapshot and arms a
    // 250ms one-shot timer; FlushDirectorySave writes whatever's most recent.
    // Stop() flushes synchronously to catch any pending save before teardown.
    private readonly object _directorySaveLock = new();
    private RelayDirectorySnapshot? _pendingDirectorySave;
    private Timer? _directorySaveTimer;

    /// <summary>
    /// The current directory. Edits replace it with a modified clone under _directoryLock. Some
    /// read-only checks read its Version and Initialized fields without the lock.
    /// </summary>
    private RelayDirectorySnapshot _directory;

    /// <summary>
    /// Nets staged per seeding token between SeedBegin and SeedCommit. A token's staging is
    /// discarded when its session is removed.
    /// </summary>
    private readonly Dictionary<uint, List<RelayDirectoryNet>> _seedStaging = new();
    /// <summary>
    /// Chunk assemblies in progress, keyed by token and net id, so two clients sending the same net
    /// assemble separately.
    /// </summary>
    private readonly Dictionary<(uint Token, Guid NetId), DirectoryChunkAssembly> _upsertChunks = new();
    private readonly Dictionary<(uint Token, Guid NetId), DirectoryChunkAssembly> _seedChunks = new();

    // _priorityLeaders maps a priority net's wire id -> its BossClientId. Rebuilt
    // under _directoryLock by RebuildPriorityLeaders whenever the directory changes,
    // and published as a fresh volatile dictionary so readers don't take any lock.
    private readonly ConcurrentDictionary<uint, long> _priorityUntilTicks = new();
    /// <summary>
    /// Read by TryGetPrioritySpeaker through one volatile reference. RebuildPriorityLeaders
    /// replaces the whole dictionary instead of editing it.
    /// </summary>
    private volatile Dictionary<uint, Guid> _priorityLeaders = new();
    /// <summary>
    /// Time of the last non-admin leader claim per net id, used for the 2 s claim cooldown.
    /// </summary>
    private readonly Dictionary<Guid, DateTime> _lastSelfBossUtc = new();
    /// <summary>
    /// Per-IP count of consecutive admin denials and the lockout end time. An Ok login removes the
    /// entry.
    /// </summary>
    private readonly Dictionary<IPAddress, (int Failures, DateTime Blocked)> _adminFailures = new();
    private static readonly TimeSpan SelfBossCooldown = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan AdminLockoutDuration = TimeSpan.FromSeconds(60);
    /// <summary>
    /// The 16-byte room hash set in Start, compared in fixed time by registration and video-session
    /// validation.
    /// </summary>
    private byte[] _roomHash = [];
    private DateTime _lastErrorLogUtc = DateTime.MinValue;

    // All Session objects, swapped atomically (whole-array replace under _sync).
    // Hot-path readers take a single volatile read instead of locking _sync.
    private volatile Session[] _allSessions = [];

    // Immutable per-net routing snapshot (wire net id -> member array). Swapped
    // atomically whenever membership or net lists change, so cross-net voice
    // fan-out reads one volatile dictionary.
    private volatile Dictionary<uint, Session[]> _netRoutes = new();
    /// <summary>
    /// Client-id index of the current sessions, replaced together with _allSessions and _netRoutes
    /// in RebuildRoutingLocked.
    /// </summary>
    private volatile Dictionary<Guid, Session> _sessionsByClientId = new();
}
