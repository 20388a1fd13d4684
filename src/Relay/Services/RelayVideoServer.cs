/*
 * Relays live video between relay clients: viewers register watches on a publisher within a net,
 * and the relay keeps each publisher's publish state in step with those watches and forwards its
 * frames to the viewers. A TCP client goes through the accept loop, then a hello that validates
 * its session and registers one Connection per client id, then a read loop that feeds
 * HandleMessage. UDP traffic enters the same HandleMessage through HandleUdpControl. Open
 * channels, watches and running streams are three dictionaries under one lock, and UpdatePublisher
 * brings streams back in line with watches after every change. A timer sweep expires watches whose
 * heartbeats stop.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Channels;
using dorvonix.Relay.Protocol;

namespace dorvonix.Relay.Services;

/// <summary>
/// Video side of the relay. Video clients reach it over a TCP channel on the relay's port, or
/// over UDP through the relay socket (control messages via HandleUdpControl, frames via
/// HandleUdpFrame). A viewer asks to watch a net member; while anyone watches, the member is told
/// to publish (and woken over UDP when it has no video channel open), and each frame goes to every
/// viewer over the viewer's own transport. Message layouts are in RelayProtocol.Video.cs.
/// </summary>
public sealed class RelayVideoServer
{
    /// <summary>
    /// Caps the number of distinct publisher and net pairs in _publishing. With 16 running, a watch
    /// on one of them still succeeds, but a watch on a seventeenth pair gets RelayLimitReached.
    /// </summary>
    private const int MaxActiveStreams = 16;
    /// <summary>
    /// Sweep removes a watch whose last heartbeat is older than this. Sweep runs every two seconds,
    /// so a silent viewer is dropped between 10 and 12 seconds after its last heartbeat.
    /// </summary>
    private const int WatchTimeoutSeconds = 10;
    /// <summary>
    /// A new TCP connection has this long to deliver its hello before the read is cancelled and the
    /// connection closes.
    /// </summary>
    private const int HelloTimeoutMs = 5000;
    /// <summary>
    /// Bound on each connection's outgoing queue. When it is full, TrySend returns false and the
    /// message is counted in FramesDropped instead of blocking the sender.
    /// </summary>
    private const int ConnectionQueueMessages = 512;

    /// <summary>
    /// Checks a token, client id and room hash, and yields the client's name and admin flag.
    /// </summary>
    private readonly TryValidateVideoSessionDelegate _validateSession;
    /// <summary>
    /// Decides whether a viewer may watch a publisher in a net, and reports through its out value
    /// whether that publisher is online.
    /// </summary>
    private readonly CanWatchNetMemberDelegate _canWatchNetMember;
    /// <summary>
    /// Called only when a stream starts for a publisher that has no TCP channel.
    /// </summary>
    private readonly Action<Guid, Guid> _wakePublisher;
    /// <summary>
    /// UDP path to a client, used by SendTo when the client has no TCP channel and by RouteFrame
    /// for UDP viewers of TCP publishers.
    /// </summary>
    private readonly Action<Guid, byte[]> _sendControlUdp;
    private readonly Action<string> _log;
    /// <summary>
    /// Guards the three dictionaries below. Callbacks, sends and socket closes run after the lock
    /// is released.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Holds at most one channel per client id. AcceptHello replaces and closes any earlier one, so
    /// routing always uses the newest.
    /// </summary>
    private readonly Dictionary<Guid, Connection> _connections = new();
    /// <summary>
    /// Keyed by the full viewer, net and publisher triple, so a repeated WatchStart overwrites its
    /// entry rather than adding a second one.
    /// </summary>
    private readonly Dictionary<(Guid Viewer, Guid Net, Guid Publisher), Watch> _watches = new();
    /// <summary>
    /// Maps each running stream to the profile it was last started with. Only UpdatePublisher adds
    /// or changes entries, while Stop, RemoveClient and UpdatePublisher remove them.
    /// </summary>
    private readonly Dictionary<(Guid Publisher, Guid Net), VideoProfile> _publishing = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Timer? _sweepTimer;
    /// <summary>
    /// Updated with Interlocked from many threads outside the lock.
    /// </summary>
    private long _framesDropped;

    public RelayVideoServer(
        TryValidateVideoSessionDelegate validateSession,
        CanWatchNetMemberDelegate canWatchNetMember,
        Action<Guid, Guid> wakePublisher,
        Action<Guid, byte[]> sendControlUdp,
        Action<string> log)
    {
        _validateSession = validateSession;
        _canWatchNetMember = canWatchNetMember;
        _wakePublisher = wakePublisher;
        _sendControlUdp = sendControlUdp;
        _log = log;
    }

    /// <summary>
    /// Checked at each hello and each watch start. Watches and streams that already exist are left
    /// as they are.
    /// </summary>
    public bool VideoEnabled { get; set; } = true;
    /// <summary>
    /// Sent in hello acks and in every publish control, so a change reaches a publisher at its next
    /// start, restart or resume.
    /// </summary>
    public VideoQualityPreset VideoQuality { get; set; } = VideoQualityPreset.Medium;
    public int VideoMaxFps { get; set; } = 30;
    public bool IsListening => _listener is not null;
    public long FramesDropped => Interlocked.Read(ref _framesDropped);

    /// <summary>Publisher and net pairs that currently have at least one viewer.</summary>
    public int ActiveStreamCount
    {
        // The count is taken under the lock because the sweep timer and connection tasks change
        // _publishing concurrently.
        get { lock (_sync) return _publishing.Count; }
    }

    public bool Start(int port, out string? failure)
    {
        // Stopping first closes any previous listener, connections and state, so a restart begins
        // empty.
        Stop();
        try
        {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            _listener = listener;
            var cts = new CancellationTokenSource();
            _cts = cts;
            // The loop captures this listener and token, so a later Stop still ends it after the
            // fields are replaced.
            _ = Task.Run(() => AcceptLoopAsync(listener, cts.Token));
            // The sweep first runs two seconds after start, then every two seconds on a timer
            // thread.
            _sweepTimer = new Timer(_ => Sweep(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
            // LocalEndpoint gives the bound port, which is the one to report when port 0 lets the
            // system pick it.
            _log($"VIDEO TCP {((IPEndPoint)listener.LocalEndpoint).Port}");
            failure = null;
            return true;
        }
        catch (SocketException ex)
        {
            // Stop has already cleared the token source and timer, so a failed bind leaves the
            // server fully stopped.
            _listener = null;
            failure = ex.Message;
            _log($"VIDEO TCP FAILED // {ex.Message.ToUpperInvariant()}");
            return false;
        }
    }

    public void Stop()
    {
        // Every accept, read and write loop shares this token, so cancelling it ends all of them.
        _cts?.Cancel();
        _cts = null;
        // Stopping the listener also breaks an accept that is waiting.
        try { _listener?.Stop(); }
        catch (SocketException) { /* stopping */ }
        _listener = null;
        _sweepTimer?.Dispose();
        _sweepTimer = null;
        Connection[] open;
        lock (_sync)
        {
            // Connections are copied out and cleared under the lock. They are closed only after it
            // is released, because Close completes queues and closes sockets.
            open = _connections.Values.ToArray();
            _connections.Clear();
            _watches.Clear();
            _publishing.Clear();
        }
        foreach (var connection in open)
            connection.Close();
    }

    /// <summary>
    /// Passing null for tcp makes a UDP Hello get an ack and resume publishing, and makes UDP Frame
    /// messages fall through unhandled. The caller supplies the identity and admin flag.
    /// </summary>
    public void HandleUdpControl(Guid clientId, string name, bool privileged, ReadOnlySpan<byte> controlMessage)
        => HandleMessage(clientId, name, privileged, controlMessage, null);

    /// <summary>
    /// Passes a frame fragment a publisher sent over UDP (already in relay form) to its viewers on
    /// TCP, and returns the viewers without a TCP channel for the relay to reach over UDP.
    /// </summary>
    public IReadOnlyList<Guid> HandleUdpFrame(Guid publisherId, Guid netId, ReadOnlySpan<byte> relayFrame)
        => RouteFrame(publisherId, netId, relayFrame, viaUdpControl: false);

    /// <summary>Drops watches the changed directory no longer allows and tells their viewers.</summary>
    public void NotifyDirectoryChanged()
    {
        // Watches are copied first so the directory callback runs outside the lock. The privileged
        // flag stored when each watch began is used for the recheck.
        List<((Guid Viewer, Guid Net, Guid Publisher) Key, bool Privileged)> watches;
        lock (_sync)
            watches = _watches.Select(pair => (pair.Key, pair.Value.Privileged)).ToList();
        foreach (var (key, privileged) in watches)
        {
            if (_canWatchNetMember(key.Viewer, privileged, key.Net, key.Publisher, out _))
                continue;
            // Each removal is followed by UpdatePublisher, which stops a stream that lost its last
            // viewer or downgrades it from Solo.
            lock (_sync) _watches.Remove(key);
            SendStatus(key.Viewer, key.Publisher, key.Net, VideoFeedStatus.NotAuthorized);
            UpdatePublisher(key.Publisher, key.Net);
        }
    }

    /// <summary>Forgets a client that left the relay: its watches, its streams and its channel.</summary>
    public void RemoveClient(Guid clientId)
    {
        List<(Guid Viewer, Guid Net, Guid Publisher)> removed;
        Connection? connection;
        lock (_sync)
        {
            // A client can be both a viewer and a publisher, so watches on either side of it are
            // removed.
            removed = _watches.Keys.Where(key => key.Viewer == clientId || key.Publisher == clientId).ToList();
            foreach (var key in removed)
                _watches.Remove(key);
            // Keys are copied with ToList because the dictionary cannot change while it is being
            // enumerated.
            foreach (var stream in _publishing.Keys.Where(stream => stream.Publisher == clientId).ToList())
                _publishing.Remove(stream);
            _connections.Remove(clientId, out connection);
        }
        connection?.Close();
        foreach (var key in removed)
        {
            // The departed publisher's stream entry is already gone, so its viewers just get
            // Offline. Where it was a viewer, UpdatePublisher may stop another publisher's stream
            // or switch it to Grid.
            if (key.Publisher == clientId)
                SendStatus(key.Viewer, key.Publisher, key.Net, VideoFeedStatus.Offline);
            else
                UpdatePublisher(key.Publisher, key.Net);
        }
    }

    private void HandleMessage(Guid clientId, string name, bool privileged, ReadOnlySpan<byte> message, Connection? tcp)
    {
        // Messages that fail to parse, or whose type has no case below, are ignored without a
        // reply.
        if (!RelayProtocol.TryReadVideoMessageType(message, out var type)) return;
        switch (type)
        {
            // Over TCP the hello is consumed by AcceptHello before the read loop starts, so a
            // later TCP Hello matches no case.
            case RelayVideoMessageType.Hello when tcp is null:
                // Over UDP the session is already known; the ack only reports the settings.
                SendTo(clientId, BuildHelloAck(VideoEnabled ? RelayProtocol.AdminOk : RelayProtocol.AdminDisabled));
                // Resends the start of any stream this client should be publishing, so a publisher
                // that reconnects resumes without its viewers asking again.
                ResumePublishing(clientId);
                break;
            case RelayVideoMessageType.WatchStart:
            case RelayVideoMessageType.WatchHeartbeat:
            case RelayVideoMessageType.WatchStop:
            case RelayVideoMessageType.KeyframeRequest:
                // The first out value of the parse is not used here.
                if (RelayProtocol.TryReadVideoWatch(message, out _, out var netId, out var publisherId, out var profile))
                    HandleWatch(clientId, name, privileged, type, netId, publisherId, profile);
                break;
            case RelayVideoMessageType.Status:
                // The sender is treated as the publisher, and its status is relayed to every
                // viewer it has in that net.
                if (RelayProtocol.TryReadVideoStatus(message, out _, out var statusNetId, out var status))
                    ForwardStatus(clientId, statusNetId, status);
                break;
            // Frames are accepted only from TCP channels. UDP frames arrive already in relay form
            // through HandleUdpFrame.
            case RelayVideoMessageType.Frame when tcp is not null:
                if (RelayProtocol.TryReadVideoFrameMessage(message, out var datagram))
                    HandleTcpFrame(tcp, datagram);
                break;
        }
    }

    private void HandleWatch(Guid viewerId, string viewerName, bool privileged, RelayVideoMessageType type,
        Guid netId, Guid publisherId, VideoProfile profile)
    {
        var key = (viewerId, netId, publisherId);
        switch (type)
        {
            case RelayVideoMessageType.WatchStop:
                // Stopping an unknown watch is harmless, because UpdatePublisher then finds
                // nothing to change and sends nothing.
                lock (_sync) _watches.Remove(key);
                UpdatePublisher(publisherId, netId);
                return;
            // A keyframe request is forwarded only for a viewer that holds a watch on that
            // publisher and net.
            case RelayVideoMessageType.KeyframeRequest:
                lock (_sync)
                {
                    if (!_watches.ContainsKey(key)) return;
                }
                SendTo(publisherId, BuildWatch(RelayVideoMessageType.KeyframeRequest, netId, publisherId));
                return;
            case RelayVideoMessageType.WatchHeartbeat:
                lock (_sync)
                {
                    // Only a heartbeat with an unchanged profile just refreshes the time. A
                    // changed profile falls through and re-registers the watch, which may switch
                    // the stream between Grid and Solo.
                    if (_watches.TryGetValue(key, out var watch) && watch.Profile == profile)
                    {
                        watch.LastHeartbeatUtc = DateTime.UtcNow;
                        return;
                    }
                }
                // A heartbeat for a watch the relay no longer holds starts it again.
                break;
        }

        // WatchStart and re-registering heartbeats pass the same checks. The viewer learns the
        // outcome only as a status message.
        if (!VideoEnabled || !_canWatchNetMember(viewerId, privileged, netId, publisherId, out var online))
        {
            SendStatus(viewerId, publisherId, netId, VideoFeedStatus.NotAuthorized);
            return;
        }
        if (!online)
        {
            SendStatus(viewerId, publisherId, netId, VideoFeedStatus.Offline);
            return;
        }
        bool running, limited;
        // The running check, the limit check and the insert share one lock, so two viewers racing
        // cannot both start a seventeenth stream.
        lock (_sync)
        {
            running = _publishing.ContainsKey((publisherId, netId));
            limited = !running && _publishing.Count >= MaxActiveStreams;
            if (limited)
                _watches.Remove(key);
            else
                _watches[key] = new Watch
                {
                    ViewerName = viewerName,
                    Privileged = privileged,
                    Profile = profile,
                    LastHeartbeatUtc = DateTime.UtcNow
                };
        }
        if (limited)
        {
            SendStatus(viewerId, publisherId, netId, VideoFeedStatus.RelayLimitReached);
            return;
        }
        // A keyframe request is sent only when the stream was already running and no start or
        // restart went out.
        if (!UpdatePublisher(publisherId, netId) && running)
            // A new viewer of a running stream needs a keyframe to start decoding.
            SendTo(publisherId, BuildWatch(RelayVideoMessageType.KeyframeRequest, netId, publisherId));
    }

    /// <summary>
    /// Starts, restarts (new profile) or stops a publisher so it matches its current viewers.
    /// Returns true when a start was sent.
    /// </summary>
    private bool UpdatePublisher(Guid publisherId, Guid netId)
    {
        var stream = (publisherId, netId);
        // Stop messages keep this Grid default and a null viewer name.
        var profile = VideoProfile.Grid;
        string? viewerName = null;
        bool start, hasChannel;
        lock (_sync)
        {
            var viewers = _watches.Where(pair => pair.Key.Publisher == publisherId && pair.Key.Net == netId)
                .Select(pair => pair.Value).ToList();
            start = viewers.Count > 0;
            if (!start)
            {
                // With no viewers and no running entry, there is nothing to stop and no message is
                // sent.
                if (!_publishing.Remove(stream)) return false;
            }
            else
            {
                // Solo wins if any viewer asked for it. With one Grid and one Solo viewer, the
                // stream runs Solo, and when the Solo viewer leaves it is restarted as Grid.
                profile = viewers.Any(viewer => viewer.Profile == VideoProfile.Solo) ? VideoProfile.Solo : VideoProfile.Grid;
                // An unchanged profile sends nothing, so extra viewers and re-registrations do not
                // repeat the start.
                if (_publishing.TryGetValue(stream, out var current) && current == profile) return false;
                _publishing[stream] = profile;
                // The name sent is the first matching watch in dictionary enumeration order.
                viewerName = viewers[0].ViewerName;
            }
            // Read under the same lock as the stream decision, then used after the lock to decide
            // about waking.
            hasChannel = _connections.ContainsKey(publisherId);
        }
        SendTo(publisherId, BuildPublishControl(start, netId, profile, viewerName));
        // The start has already gone through SendTo, over UDP when there is no channel. The wake
        // callback is an extra step for a publisher with no TCP channel.
        if (start && !hasChannel)
            _wakePublisher(publisherId, netId);
        if (start)
            _log($"VIDEO PUBLISH {publisherId:N} NET {netId:N} {profile}");
        return start;
    }

    /// <summary>Repeats the start of every stream a client publishes, once it has a channel.</summary>
    private void ResumePublishing(Guid publisherId)
    {
        List<((Guid Publisher, Guid Net) Stream, VideoProfile Profile, string ViewerName)> streams;
        lock (_sync)
        {
            // For each stream the client publishes, takes its profile and the name of one current
            // viewer, or an empty name when none is found.
            streams = _publishing.Where(pair => pair.Key.Publisher == publisherId)
                .Select(pair => (pair.Key, pair.Value,
                    _watches.Where(watch => watch.Key.Publisher == publisherId && watch.Key.Net == pair.Key.Net)
                        .Select(watch => watch.Value.ViewerName).FirstOrDefault() ?? ""))
                .ToList();
        }
        // Starts are resent even if the publisher already had them. This runs after a UDP hello
        // and after a TCP hello is registered.
        foreach (var (stream, profile, viewerName) in streams)
            SendTo(publisherId, BuildPublishControl(true, stream.Net, profile, viewerName));
    }

    private void ForwardStatus(Guid publisherId, Guid netId, VideoFeedStatus status)
    {
        List<Guid> viewers;
        lock (_sync)
            viewers = _watches.Keys.Where(key => key.Publisher == publisherId && key.Net == netId)
                .Select(key => key.Viewer).ToList();
        foreach (var viewer in viewers)
            SendStatus(viewer, publisherId, netId, status);
    }

    private void HandleTcpFrame(Connection publisher, ReadOnlySpan<byte> clientFrame)
    {
        // The frame's token must match the one accepted at hello, so a channel can publish only
        // under its own client id.
        if (!RelayProtocol.TryReadClientVideoFrame(clientFrame, out var token, out var netId, out var frameId,
                out var fragmentIndex, out var fragmentCount, out var flags, out var width, out var height, out var payload) ||
            token != publisher.Token)
        {
            Interlocked.Increment(ref _framesDropped);
            return;
        }
        // The relay form is rebuilt with the connection's client id as the publisher, not an id
        // taken from the frame.
        Span<byte> relayFrame = stackalloc byte[RelayProtocol.MaxDatagramBytes];
        var length = RelayProtocol.WriteRelayVideoFrame(relayFrame, publisher.ClientId, netId, frameId,
            fragmentIndex, fragmentCount, flags, width, height, payload);
        // Nothing is routed when the writer returns zero.
        if (length > 0)
            RouteFrame(publisher.ClientId, netId, relayFrame[..length], viaUdpControl: true);
    }

    private IReadOnlyList<Guid> RouteFrame(Guid publisherId, Guid netId, ReadOnlySpan<byte> relayFrame, bool viaUdpControl)
    {
        List<Connection> tcpViewers = [];
        List<Guid> udpViewers = [];
        lock (_sync)
        {
            // Frames for a pair that is not running, such as fragments arriving after a stop, are
            // counted as dropped.
            if (!_publishing.ContainsKey((publisherId, netId)))
            {
                Interlocked.Increment(ref _framesDropped);
                return udpViewers;
            }
            foreach (var key in _watches.Keys)
            {
                if (key.Publisher != publisherId || key.Net != netId) continue;
                // Viewers with a TCP channel get the frame over TCP, and all others are gathered
                // as UDP viewers.
                if (_connections.TryGetValue(key.Viewer, out var connection)) tcpViewers.Add(connection);
                else udpViewers.Add(key.Viewer);
            }
        }
        // No message is built when nobody here would receive it. A UDP publisher with only UDP
        // viewers just gets the list back for its caller to forward.
        if (tcpViewers.Count == 0 && (!viaUdpControl || udpViewers.Count == 0)) return udpViewers;
        // Sized one byte larger than the relay frame, for WriteVideoFrameMessage to fill.
        var message = new byte[1 + relayFrame.Length];
        RelayProtocol.WriteVideoFrameMessage(message, relayFrame);
        foreach (var connection in tcpViewers)
        {
            // A full queue loses the frame for that viewer only, so a slow viewer does not delay
            // the others.
            if (!connection.TrySend(message))
                Interlocked.Increment(ref _framesDropped);
        }
        // For a UDP publisher, the UDP viewers are returned to the caller.
        if (!viaUdpControl) return udpViewers;
        foreach (var viewer in udpViewers)
            _sendControlUdp(viewer, message);
        // UDP viewers were already served here, so the caller has nothing left to send.
        return [];
    }

    private void Sweep()
    {
        var cutoff = DateTime.UtcNow.AddSeconds(-WatchTimeoutSeconds);
        List<(Guid Viewer, Guid Net, Guid Publisher)> expired;
        lock (_sync)
        {
            // Expired watches are found and removed under the lock. UpdatePublisher runs
            // afterwards because it takes the lock itself, and the viewers are not notified.
            expired = _watches.Where(pair => pair.Value.LastHeartbeatUtc < cutoff).Select(pair => pair.Key).ToList();
            foreach (var key in expired)
                _watches.Remove(key);
        }
        foreach (var key in expired)
            UpdatePublisher(key.Publisher, key.Net);
    }

    private void SendStatus(Guid viewerId, Guid publisherId, Guid netId, VideoFeedStatus status)
    {
        var message = new byte[34];
        RelayProtocol.WriteVideoStatus(message, publisherId, netId, status);
        // SendTo picks TCP or UDP from the viewer's channel at the moment of sending.
        SendTo(viewerId, message);
    }

    /// <summary>Sends over the client's TCP channel when it has one, otherwise over UDP.</summary>
    private void SendTo(Guid clientId, byte[] message)
    {
        Connection? connection;
        // Only the lookup is under the lock, and the send happens outside it.
        lock (_sync) _connections.TryGetValue(clientId, out connection);
        if (connection is not null)
        {
            // A full or closed queue is counted in FramesDropped even for control messages.
            if (!connection.TrySend(message))
                Interlocked.Increment(ref _framesDropped);
            return;
        }
        _sendControlUdp(clientId, message);
    }

    private byte[] BuildHelloAck(byte status)
    {
        var message = new byte[4];
        // Carries the given status and the current quality and frame rate settings.
        RelayProtocol.WriteVideoHelloAck(message, status, VideoQuality, VideoMaxFps);
        return message;
    }

    private static byte[] BuildWatch(RelayVideoMessageType type, Guid netId, Guid publisherId)
    {
        var message = new byte[34];
        RelayProtocol.WriteVideoWatch(message, type, netId, publisherId);
        return message;
    }

    private byte[] BuildPublishControl(bool publish, Guid netId, VideoProfile profile, string? viewerName)
    {
        // The exact written length is copied into a new array, because the message is queued and
        // outlives the stack buffer.
        Span<byte> data = stackalloc byte[64];
        var length = RelayProtocol.WriteVideoPublishControl(data, publish, netId, profile, VideoQuality, VideoMaxFps, viewerName);
        return data[..length].ToArray();
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                // Passing the token ends the wait when Stop cancels it.
                client = await listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                // A stopped listener disposes its socket, which also ends the loop.
                break;
            }
            catch (SocketException)
            {
                // Other socket errors on accept are skipped unless shutdown is under way.
                if (token.IsCancellationRequested) break;
                continue;
            }
            // Each connection runs on its own task with the server token, so Stop ends it too.
            _ = Task.Run(() => RunConnectionAsync(client, token));
        }
    }

    private async Task RunConnectionAsync(TcpClient client, CancellationToken token)
    {
        // NoDelay sends small messages such as acks and status updates at once, without Nagle
        // coalescing.
        client.NoDelay = true;
        var connection = new Connection(client);
        try
        {
            var stream = client.GetStream();
            // One buffer is reused for every message. This works because HandleMessage finishes
            // with the span before the next read.
            var buffer = new byte[RelayProtocol.MaxVideoMessageBytes];
            int length;
            // The linked source cancels at the hello timeout or on Stop. It is disposed after the
            // hello, so later reads use only the server token.
            using (var helloTimeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                helloTimeout.CancelAfter(HelloTimeoutMs);
                length = await ReadMessageAsync(stream, buffer, helloTimeout.Token).ConfigureAwait(false);
            }
            // A failed hello returns here, and the finally block closes the connection.
            if (!AcceptHello(connection, buffer.AsSpan(0, length), stream)) return;
            // The write loop starts only after the ack has been written directly, so the ack
            // always comes before any queued message.
            _ = Task.Run(() => WriteLoopAsync(connection, stream, token));
            while (!token.IsCancellationRequested)
            {
                length = await ReadMessageAsync(stream, buffer, token).ConfigureAwait(false);
                // Admin state is read from the session for each message, so a later admin login counts.
                _validateSession(connection.Token, connection.ClientId, connection.RoomHash, out _, out var isAdmin);
                // Passing the connection lets Frame messages through and makes a repeated Hello
                // match no case.
                HandleMessage(connection.ClientId, connection.Name, isAdmin, buffer.AsSpan(0, length), connection);
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException
                                       or ObjectDisposedException or InvalidDataException)
        {
            // The viewer or publisher went away, or sent something that is not the protocol.
        }
        finally
        {
            // Runs on every exit, including a rejected hello that was never registered.
            connection.Close();
            bool current;
            lock (_sync)
            {
                // Only removes the entry if it is still this object. A newer channel for the same
                // client id must not be unregistered when the old one closes.
                current = _connections.TryGetValue(connection.ClientId, out var registered) &&
                          ReferenceEquals(registered, connection);
                if (current) _connections.Remove(connection.ClientId);
            }
            if (current) _log($"VIDEO TCP CLOSED {connection.Name}");
        }
    }

    private bool AcceptHello(Connection connection, ReadOnlySpan<byte> message, NetworkStream stream)
    {
        // The name stays empty when the hello fails to parse.
        string name = "";
        byte status;
        if (!RelayProtocol.TryReadVideoHello(message, out var token, out var clientId, out var roomHash) ||
            !_validateSession(token, clientId, roomHash, out name, out _))
            status = RelayProtocol.AdminDenied;
        else
            status = VideoEnabled ? RelayProtocol.AdminOk : RelayProtocol.AdminDisabled;

        // The ack goes out on every outcome, including denial.
        var ack = BuildHelloAck(status);
        // Uses the same two-byte little-endian length prefix as every other message. It is written
        // directly because the write loop is not running yet.
        Span<byte> framed = stackalloc byte[2 + ack.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(framed, (ushort)ack.Length);
        ack.CopyTo(framed[2..]);
        stream.Write(framed);
        // Returning false makes the caller close the connection after the ack.
        if (status != RelayProtocol.AdminOk)
        {
            _log(status == RelayProtocol.AdminDenied ? "VIDEO TCP REJECTED" : $"VIDEO TCP DISABLED {name}");
            return false;
        }

        connection.Token = token;
        connection.ClientId = clientId;
        connection.Name = name;
        // Copied because the span points into the read buffer, which the next read overwrites.
        connection.RoomHash = roomHash.ToArray();
        Connection? previous;
        lock (_sync)
        {
            // A newer hello for the same client id replaces the earlier channel.
            _connections.TryGetValue(clientId, out previous);
            _connections[clientId] = connection;
        }
        // The old channel is closed outside the lock, and its finally block sees it is no longer
        // registered.
        previous?.Close();
        _log($"VIDEO TCP {name}");
        // A publisher that connects after a viewer has asked still receives its starts over TCP.
        ResumePublishing(clientId);
        return true;
    }

    private static async Task<int> ReadMessageAsync(NetworkStream stream, byte[] buffer, CancellationToken token)
    {
        // The two-byte little-endian length is read into the start of the buffer, then overwritten
        // by the body.
        await stream.ReadExactlyAsync(buffer.AsMemory(0, 2), token).ConfigureAwait(false);
        int length = BinaryPrimitives.ReadUInt16LittleEndian(buffer);
        // A length of zero, or one larger than MaxVideoMessageBytes, ends the connection through
        // the caller's catch.
        if (length == 0 || length > buffer.Length)
            throw new InvalidDataException("VIDEO MESSAGE LENGTH");
        await stream.ReadExactlyAsync(buffer.AsMemory(0, length), token).ConfigureAwait(false);
        return length;
    }

    private static async Task WriteLoopAsync(Connection connection, NetworkStream stream, CancellationToken token)
    {
        try
        {
            // The single reader writes packets in queue order, so messages reach the client in the
            // order they were sent.
            await foreach (var packet in connection.Outgoing.Reader.ReadAllAsync(token).ConfigureAwait(false))
                await stream.WriteAsync(packet, token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException
                                       or ObjectDisposedException)
        {
            // Closed from either end.
        }
        finally
        {
            // Closing completes the queue, so later TrySend calls return false, and closes the
            // socket, which ends the read loop.
            connection.Close();
        }
    }

    private sealed class Watch
    {
        public string ViewerName { get; init; } = "";
        public bool Privileged { get; init; }
        public VideoProfile Profile { get; init; }
        /// <summary>
        /// The only field changed after creation, always written and read under _sync.
        /// </summary>
        public DateTime LastHeartbeatUtc { get; set; }
    }

    private sealed class Connection(TcpClient client)
    {
        /// <summary>
        /// Identity fields are set by AcceptHello before the connection is registered, and are not
        /// read before that.
        /// </summary>
        public uint Token { get; set; }
        public Guid ClientId { get; set; }
        public string Name { get; set; } = "";
        public byte[] RoomHash { get; set; } = [];

        /// <summary>
        /// TryWrite never waits, so the Wait mode here means a full queue refuses new messages
        /// rather than discarding older ones.
        /// </summary>
        public Channel<byte[]> Outgoing { get; } = Channel.CreateBounded<byte[]>(
            new BoundedChannelOptions(ConnectionQueueMessages) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });

        /// <summary>Queues one message with its length prefix; false when the queue is full or closed.</summary>
        public bool TrySend(ReadOnlySpan<byte> message)
        {
            var packet = new byte[2 + message.Length];
            BinaryPrimitives.WriteUInt16LittleEndian(packet, (ushort)message.Length);
            message.CopyTo(packet.AsSpan(2));
            return Outgoing.Writer.TryWrite(packet);
        }

        public void Close()
        {
            // TryComplete tolerates repeated calls, so Close can come from the read loop, the
            // write loop, Stop and replacement alike.
            Outgoing.Writer.TryComplete();
            try { client.Close(); }
            catch (SocketException) { /* closing */ }
        }
    }
}
