/*
 * Carries leader video over the relay for one voice session, in both directions. As a viewer,
 * watches held in _watches are announced and re-sent on a timer. Incoming fragments from the voice
 * socket or the TCP channel go through a per-publisher assembler. Completed frames pass through a
 * bounded queue to a single decode loop, which owns the decoders and raises FrameDecoded. As a
 * publisher, the relay's PublishControl starts or stops a window capture and encoder, whose frames
 * are split into fragments and sent. _sync guards watch and link state, _publishLock guards
 * capture and encoder state, and _writeLock serializes TCP writes.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Threading.Channels;
using dorvonix.Models;
using dorvonix.Relay.Protocol;
using dorvonix.Services.Voice;

namespace dorvonix.Services.Video;

/// <summary>
/// Leader video over the relay, on the voice client's session. As a viewer it asks the relay for a
/// teammate's feed, joins the fragments and decodes them to BGRA. As a publisher it captures the
/// game window and sends it, encoded, while the relay says a leader is watching and
/// <see cref="AllowPublishing"/> is on.
/// Video control messages (RelayProtocol.Video.cs) travel in VideoControl datagrams on the voice
/// socket, or length-prefixed on the relay's TCP video channel, chosen by <see cref="Transport"/>.
/// </summary>
public sealed class RelayVideoClient : IDisposable
{
    /// <summary>
    /// Every active watch is re-sent at this interval; the timer's first tick comes after the same
    /// delay.
    /// </summary>
    private const int HeartbeatIntervalMs = 2000;
    private const int ConnectTimeoutMs = 4000;
    private const int MaxReconnectDelayMs = 5000;
    /// <summary>
    /// At most one keyframe request per publisher per second, however many broken frames arrive.
    /// </summary>
    private const long KeyframeRequestIntervalTicks = TimeSpan.TicksPerSecond;

    private readonly RelayVoiceClient _voice;
    private readonly object _sync = new();
    private readonly object _writeLock = new();
    /// <summary>
    /// One entry per net and publisher pair; a publisher watched on two nets shares a single
    /// assembler.
    /// </summary>
    private readonly Dictionary<(Guid NetId, Guid TargetId), VideoProfile> _watches = new();
    private readonly Dictionary<Guid, VideoFrameAssembler> _assemblers = new();
    /// <summary>
    /// Time of the last keyframe request per publisher, in UTC ticks. A missing entry reads as 0,
    /// so the first request always goes out.
    /// </summary>
    private readonly Dictionary<Guid, long> _keyframeRequestedTicks = new();
    /// <summary>
    /// Holds at most eight completed frames. TryWrite fails instead of waiting when the queue is
    /// full, and only DecodeLoopAsync reads it.
    /// </summary>
    private readonly Channel<(RelayVideoFragment Last, byte[] Data)> _decodeQueue =
        Channel.CreateBounded<(RelayVideoFragment, byte[])>(new BoundedChannelOptions(8) { SingleReader = true });
    private readonly Timer _heartbeatTimer;
    /// <summary>
    /// Bumped whenever all watches are dropped, telling the decode loop to dispose every decoder it
    /// holds.
    /// </summary>
    private int _decoderGeneration;

    private bool _allowPublishing;
    private VideoTransportMode _transport = VideoTransportMode.Auto;
    /// <summary>
    /// Set once Auto mode has given up on TCP; cleared on a transport change and by ResetAll.
    /// </summary>
    private bool _udpFallback;
    private CancellationTokenSource? _tcpCts;
    private NetworkStream? _stream;
    /// <summary>
    /// Refusal text from the last HelloAck; it takes precedence over the generic link error while
    /// reconnecting.
    /// </summary>
    private string? _refusal;

    private readonly object _publishLock = new();
    private StarCitizenWindowCapture? _capture;
    private H264VideoEncoder? _encoder;
    private bool _publishRequested;
    private Guid _publishNetId;
    private string? _publishViewer;
    private VideoProfile _publishProfile;
    private VideoQualityPreset _publishQuality;
    private int _publishFps;
    /// <summary>
    /// Counts Encode calls in a row that gave no output; changed with Interlocked from the capture
    /// callback.
    /// </summary>
    private int _encodeFailures;
    private uint _nextFrameId;
    private bool _disposed;

    /// <summary>A decoded frame; its Bgra buffer is rented from ArrayPool and the receiver returns it.</summary>
    public event Action<DecodedVideoFrame>? FrameDecoded;
    /// <summary>Publisher id, net id and the feed status the relay (or this client) reports.</summary>
    public event Action<Guid, Guid, VideoFeedStatus>? FeedStatusReceived;
    /// <summary>Whether this client's own feed is being sent, the watching leader's name, and the net.</summary>
    public event Action<bool, string?, Guid>? PublishingStateChanged;
    /// <summary>The video link's trouble in words, or null once it works.</summary>
    public event Action<string?>? ConnectionErrorChanged;

    /// <summary>
    /// Subscribes to the voice client's video datagrams and starts the heartbeat timer and the
    /// decode loop at once; both run until Dispose.
    /// </summary>
    public RelayVideoClient(RelayVoiceClient voiceClient)
    {
        _voice = voiceClient;
        _voice.VideoDatagramReceived += OnVideoDatagram;
        _heartbeatTimer = new Timer(_ => SendHeartbeats(), null, HeartbeatIntervalMs, HeartbeatIntervalMs);
        _ = Task.Run(DecodeLoopAsync);
    }

    /// <summary>
    /// A change acts only while the relay has asked for this feed. Turning it on starts publishing
    /// with the stored request; turning it off stops and reports OptedOut. Otherwise the value is
    /// only stored for the next PublishControl.
    /// </summary>
    public bool AllowPublishing
    {
        get => _allowPublishing;
        set
        {
            bool requested;
            lock (_publishLock)
            {
                if (_allowPublishing == value) return;
                _allowPublishing = value;
                requested = _publishRequested;
            }
            if (!requested) return;
            if (value)
            {
                StartOrUpdatePublishing();
            }
            else
            {
                StopPublishing();
                SendStatus(_publishNetId, VideoFeedStatus.OptedOut);
            }
        }
    }

    /// <summary>
    /// Any change drops the TCP link and the UDP fallback, then Resync announces again on the
    /// channel now chosen.
    /// </summary>
    public VideoTransportMode Transport
    {
        get => _transport;
        set
        {
            lock (_sync)
            {
                if (_transport == value) return;
                _transport = value;
                _udpFallback = false;
            }
            CloseTcp();
            Resync();
        }
    }

    /// <summary>
    /// Tcp mode always uses TCP. Auto uses TCP until RunTcpAsync has set the fallback. Any other
    /// mode uses datagrams on the voice socket.
    /// </summary>
    private bool UseTcp => _transport == VideoTransportMode.Tcp || (_transport == VideoTransportMode.Auto && !_udpFallback);

    // ---------------------------------------------------------------- watching

    /// <summary>Starts watching a teammate, or changes the profile of a running watch.</summary>
    public void StartWatch(Guid netId, Guid targetClientId, VideoProfile profile)
    {
        // Calling again for an existing pair only replaces the profile; the existing assembler is
        // kept.
        lock (_sync)
        {
            _watches[(netId, targetClientId)] = profile;
            if (!_assemblers.ContainsKey(targetClientId)) _assemblers[targetClientId] = new VideoFrameAssembler();
        }
        // Sent outside the lock. In TCP mode with no link yet, the message is dropped, and the
        // watch goes out with Resync once the link connects.
        Send(Watch(RelayVideoMessageType.WatchStart, netId, targetClientId, profile));
    }

    public void StopWatch(Guid netId, Guid targetClientId)
    {
        lock (_sync)
        {
            // A pair that is not watched returns without telling the relay.
            if (!_watches.Remove((netId, targetClientId))) return;
            // The assembler is dropped only when no other net still watches this publisher.
            if (!_watches.Keys.Any(k => k.TargetId == targetClientId)) _assemblers.Remove(targetClientId);
        }
        Send(Watch(RelayVideoMessageType.WatchStop, netId, targetClientId));
    }

    public void StopAllWatches()
    {
        List<(Guid NetId, Guid TargetId)> watches;
        lock (_sync)
        {
            watches = _watches.Keys.ToList();
            _watches.Clear();
            _assemblers.Clear();
            // The decoders are disposed lazily: the decode loop notices the new generation on its
            // next frame.
            _decoderGeneration++;
        }
        // WatchStop messages go out from the snapshot after the lock is released.
        foreach (var (netId, targetId) in watches)
            Send(Watch(RelayVideoMessageType.WatchStop, netId, targetId));
    }

    private void SendHeartbeats()
    {
        List<KeyValuePair<(Guid NetId, Guid TargetId), VideoProfile>> watches;
        // The snapshot is taken under the lock because the timer thread runs alongside watch
        // changes.
        lock (_sync) watches = _watches.ToList();
        foreach (var ((netId, targetId), profile) in watches)
            Send(Watch(RelayVideoMessageType.WatchHeartbeat, netId, targetId, profile));
    }

    private void OnFragment(RelayVideoFragment fragment)
    {
        byte[]? frame;
        bool requestKeyframe;
        lock (_sync)
        {
            // Fragments from publishers that are not watched are dropped.
            if (!_assemblers.TryGetValue(fragment.SenderId, out var assembler)) return;
            // Returns a completed frame or null, and may flag that a keyframe is needed.
            frame = assembler.Add(fragment, out requestKeyframe);
            if (requestKeyframe)
            {
                long now = DateTime.UtcNow.Ticks;
                // For example, a request at tick T blocks further ones from that publisher until T
                // plus one second.
                requestKeyframe = now - _keyframeRequestedTicks.GetValueOrDefault(fragment.SenderId) >= KeyframeRequestIntervalTicks;
                if (requestKeyframe) _keyframeRequestedTicks[fragment.SenderId] = now;
            }
        }
        // The keyframe request goes out after the lock is released, tagged with the fragment's own
        // net id.
        if (requestKeyframe)
            Send(Watch(RelayVideoMessageType.KeyframeRequest, fragment.NetId, fragment.SenderId));
        // A full decode queue drops the frame; a fresh assembler then waits for a keyframe.
        if (frame is not null && !_decodeQueue.Writer.TryWrite((fragment, frame)))
            lock (_sync)
                if (_assemblers.ContainsKey(fragment.SenderId)) _assemblers[fragment.SenderId] = new VideoFrameAssembler();
    }

    /// <summary>
    /// One loop for the client's lifetime, so the decoders dictionary is touched only here and
    /// needs no lock. It ends when Dispose completes the queue writer.
    /// </summary>
    private async Task DecodeLoopAsync()
    {
        var decoders = new Dictionary<Guid, H264VideoDecoder>();
        int generation = 0;
        try
        {
            await foreach (var (last, data) in _decodeQueue.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                bool watched;
                lock (_sync)
                {
                    // The generation check runs under _sync, so a bump from StopAllWatches or
                    // ResetAll discards every decoder before the next frame is decoded.
                    if (generation != _decoderGeneration)
                    {
                        generation = _decoderGeneration;
                        foreach (var d in decoders.Values) d.Dispose();
                        decoders.Clear();
                    }
                    watched = _watches.Keys.Any(k => k.TargetId == last.SenderId);
                }
                // Frames queued before a StopWatch land here, and that publisher's decoder is
                // released too.
                if (!watched)
                {
                    if (decoders.Remove(last.SenderId, out var stale)) stale.Dispose();
                    continue;
                }

                bool hevc = (last.Flags & VideoFrameAssembler.FlagHevc) != 0;
                // A decoder is rebuilt when the publisher changes size or codec, for example when
                // a switch from Solo to another profile changes 1280x720 to 768x432.
                if (!decoders.TryGetValue(last.SenderId, out var decoder) ||
                    decoder.Width != last.Width || decoder.Height != last.Height || decoder.IsHevc != hevc)
                {
                    decoder?.Dispose();
                    decoder = new H264VideoDecoder(last.Width, last.Height, hevc);
                    decoders[last.SenderId] = decoder;
                    // An unavailable decoder stays cached, so the error is raised once per rebuild
                    // and later frames fail quietly in Decode.
                    if (!decoder.IsAvailable) ConnectionErrorChanged?.Invoke("VIDEO DECODER UNAVAILABLE");
                }
                if (!decoder.Decode(data, out var bgra)) continue;

                // The handler is read once, so it cannot become null between the check and the
                // call. With no subscriber, the buffer goes straight back to the pool.
                var handler = FrameDecoded;
                if (handler is null) ArrayPool<byte>.Shared.Return(bgra);
                else handler(new DecodedVideoFrame(last.SenderId, last.NetId, last.Width, last.Height, bgra));
            }
        }
        catch (Exception ex)
        {
            // An exception here ends the loop for good; the finally still disposes all decoders.
            App.Log("VIDEO DECODE LOOP", ex);
        }
        finally
        {
            foreach (var d in decoders.Values) d.Dispose();
        }
    }

    // ---------------------------------------------------------------- publishing

    /// <summary>Stops sending the own feed; watching leaders see it switched off.</summary>
    public void StopSelfPublishing()
    {
        // OptedOut is reported only if the relay had asked for the feed, using the last requested
        // net id.
        bool requested;
        lock (_publishLock)
        {
            requested = _publishRequested;
            _publishRequested = false;
        }
        StopPublishing();
        if (requested) SendStatus(_publishNetId, VideoFeedStatus.OptedOut);
    }

    private void HandlePublishControl(Guid netId, bool active, VideoProfile profile, VideoQualityPreset quality, int maxFps, string? viewer)
    {
        bool allowed;
        lock (_publishLock)
        {
            // Stored even when publishing is not allowed, so enabling AllowPublishing later can
            // start at once.
            _publishRequested = active;
            if (active)
            {
                _publishNetId = netId;
                _publishViewer = viewer;
                _publishProfile = profile;
                _publishQuality = quality;
                // The relay's frame rate is kept within 5 to 30; for example, 60 becomes 30 and 0
                // becomes 5.
                _publishFps = Math.Clamp(maxFps, 5, 30);
            }
            allowed = _allowPublishing;
        }
        // A stop drops capture and encoder without a status; a start that is not allowed is
        // answered with OptedOut.
        if (!active) StopPublishing();
        else if (!allowed) SendStatus(netId, VideoFeedStatus.OptedOut);
        else StartOrUpdatePublishing();
    }

    /// <summary>
    /// Creates capture and encoder on first use, or reconfigures both in place. Solo gets 1280x720,
    /// and every other profile gets 768x432.
    /// </summary>
    private void StartOrUpdatePublishing()
    {
        Guid netId;
        string? viewer;
        lock (_publishLock)
        {
            if (_disposed || !_publishRequested) return;
            var (width, height) = _publishProfile == VideoProfile.Solo ? (1280, 720) : (768, 432);
            int bitrate = BitrateFor(_publishQuality, _publishProfile);
            netId = _publishNetId;
            viewer = _publishViewer;
            // Each start or update resets the failure counter, so earlier misses do not count
            // toward an encoder error.
            _encodeFailures = 0;
            // While capture runs, only the encoder's and the capture's targets change; no new
            // objects are made.
            if (_capture is not null)
            {
                _encoder?.Reconfigure(width, height, _publishFps, bitrate);
                _capture.UpdateTarget(width, height, _publishFps);
            }
            else
            {
                try
                {
                    _encoder = new H264VideoEncoder(width, height, _publishFps, bitrate);
                }
                catch (Exception ex)
                {
                    App.Log("VIDEO ENCODER START", ex);
                    // Guid.Empty marks the failure for the check after the lock.
                    netId = Guid.Empty;
                }
                if (_encoder is not null)
                {
                    _capture = new StarCitizenWindowCapture(width, height, _publishFps);
                    _capture.FrameCaptured += OnFrameCaptured;
                    _capture.StatusChanged += status =>
                    {
                        // The lambda reads _publishNetId when it fires, not the net id in use when
                        // publishing started.
                        SendStatus(_publishNetId, status);
                        // A capture that cannot start stays down; the next PublishControl retries.
                        if (status == VideoFeedStatus.EncoderError) _ = Task.Run(StopPublishing);
                    };
                    _capture.Start();
                }
            }
        }
        // The status is sent outside _publishLock, using the stored net id because the local copy
        // was cleared to mark the failure.
        if (netId == Guid.Empty)
        {
            SendStatus(_publishNetId, VideoFeedStatus.EncoderError);
            return;
        }
        // Raised outside the lock, on a reconfigure as well as on a fresh start, with the current
        // viewer name.
        PublishingStateChanged?.Invoke(true, viewer, netId);
    }

    /// <summary>
    /// Swaps both objects out under the lock and disposes them outside it. With nothing running, it
    /// returns without raising PublishingStateChanged.
    /// </summary>
    private void StopPublishing()
    {
        StarCitizenWindowCapture? capture;
        H264VideoEncoder? encoder;
        lock (_publishLock)
        {
            capture = _capture;
            encoder = _encoder;
            _capture = null;
            _encoder = null;
        }
        if (capture is null && encoder is null) return;
        capture?.Dispose();
        encoder?.Dispose();
        PublishingStateChanged?.Invoke(false, null, Guid.Empty);
    }

    private void OnFrameCaptured(byte[] nv12, int width, int height)
    {
        H264VideoEncoder? encoder;
        Guid netId;
        int fps;
        lock (_publishLock)
        {
            encoder = _encoder;
            netId = _publishNetId;
            fps = _publishFps;
        }
        // Frames that arrive after StopPublishing has cleared the encoder are dropped.
        if (encoder is null) return;

        if (!encoder.Encode(nv12, width, height, out var annexB, out var keyframe, out var hevc))
        {
            // Two seconds of frames without output: the encoder is not working (no codec).
            if (Interlocked.Increment(ref _encodeFailures) != fps * 2) return;
            // The counter must equal fps*2 exactly (60 misses at 30 fps), so the error is reported
            // once rather than on every later miss.
            SendStatus(netId, VideoFeedStatus.EncoderError);
            // Stopping is moved off this callback, so the capture is not disposed from inside its
            // own frame event.
            _ = Task.Run(StopPublishing);
            return;
        }
        Interlocked.Exchange(ref _encodeFailures, 0);
        SendEncodedFrame(netId, annexB, keyframe, hevc, width, height);
    }

    /// <summary>Splits one encoded frame into fragments and sends them.</summary>
    internal void SendEncodedFrame(Guid netId, byte[] annexB, bool keyframe, bool hevc, int width, int height)
    {
        // Ceiling division. If a fragment carried 1,000 bytes, a 2,500-byte frame would need 3
        // fragments, the last holding 500.
        int count = (annexB.Length + RelayProtocol.VideoFragmentPayloadBytes - 1) / RelayProtocol.VideoFragmentPayloadBytes;
        // Empty frames, and frames that need more fragments than the protocol allows, are dropped
        // whole.
        if (count == 0 || count > RelayProtocol.MaxVideoFragments) return;
        // All fragments of one frame share one id, taken from a counter whose first value is 1.
        uint frameId = Interlocked.Increment(ref _nextFrameId);
        byte flags = (byte)((keyframe ? VideoFrameAssembler.FlagKeyframe : 0) | (hevc ? VideoFrameAssembler.FlagHevc : 0));
        var datagram = new byte[RelayProtocol.MaxDatagramBytes];
        var message = new byte[RelayProtocol.MaxVideoMessageBytes];
        // The channel is chosen once per frame, so one frame's fragments never split between TCP
        // and UDP.
        bool tcp = UseTcp;
        for (int i = 0; i < count; i++)
        {
            int offset = i * RelayProtocol.VideoFragmentPayloadBytes;
            var payload = annexB.AsSpan(offset, Math.Min(RelayProtocol.VideoFragmentPayloadBytes, annexB.Length - offset));
            int n = RelayProtocol.WriteClientVideoFrame(datagram, _voice.Token, netId, frameId,
                (ushort)i, (ushort)count, flags, (ushort)width, (ushort)height, payload);
            // A fragment that fails to serialize abandons the rest of the frame.
            if (n <= 0) return;
            // On TCP, each datagram is wrapped as a video frame message, which WriteTcp then
            // length-prefixes.
            if (tcp) WriteTcp(message.AsSpan(0, RelayProtocol.WriteVideoFrameMessage(message, datagram.AsSpan(0, n))));
            else _voice.SendDatagram(datagram.AsSpan(0, n));
        }
    }

    private void SendStatus(Guid netId, VideoFeedStatus status)
    {
        // Nothing is sent for Guid.Empty, the net id held before any PublishControl.
        if (netId == Guid.Empty) return;
        var message = new byte[34];
        RelayProtocol.WriteVideoStatus(message, _voice.ClientId, netId, status);
        Send(message);
    }

    private static int BitrateFor(VideoQualityPreset quality, VideoProfile profile)
    {
        int solo = quality switch
        {
            VideoQualityPreset.Low => 800_000,
            VideoQualityPreset.Medium => 1_500_000,
            VideoQualityPreset.High => 2_500_000,
            VideoQualityPreset.VeryHigh => 3_500_000,
            _ => 5_000_000,
        };
        // Any profile other than Solo halves the rate; for example, High gives 2,500,000 for Solo
        // and 1,250,000 otherwise, and an unlisted preset gives 5,000,000.
        return profile == VideoProfile.Solo ? solo : solo / 2;
    }

    // ---------------------------------------------------------------- incoming

    private void OnVideoDatagram(RelayMessageType type, byte[] buffer)
    {
        // A message whose type matches but fails to parse falls through the switch and is ignored.
        switch (type)
        {
            case RelayMessageType.VideoPublishWake when RelayProtocol.TryReadVideoPublishWake(buffer, out _):
                // The relay wants this client's feed: announce on the chosen channel, after which
                // it sends PublishControl.
                if (UseTcp) EnsureTcp();
                else Send(Hello());
                break;
            // UDP control datagrams and TCP messages end up in the same HandleControl.
            case RelayMessageType.VideoControl when RelayProtocol.TryReadRelayVideoControl(buffer, out var control):
                HandleControl(control);
                break;
            case RelayMessageType.VideoFrame when RelayProtocol.TryReadRelayVideoFrame(buffer, out var fragment):
                OnFragment(fragment);
                break;
        }
    }

    private void HandleControl(ReadOnlySpan<byte> message)
    {
        if (!RelayProtocol.TryReadVideoMessageType(message, out var type)) return;
        switch (type)
        {
            case RelayVideoMessageType.HelloAck when RelayProtocol.TryReadVideoHelloAck(message, out var status, out _, out _):
                // AdminOk clears any refusal; AdminDisabled and every other status set an error
                // text.
                _refusal = status switch
                {
                    RelayProtocol.AdminOk => null,
                    RelayProtocol.AdminDisabled => "VIDEO DISABLED ON THIS RELAY",
                    _ => "VIDEO LINK REFUSED",
                };
                ConnectionErrorChanged?.Invoke(_refusal);
                break;
            case RelayVideoMessageType.PublishControl when RelayProtocol.TryReadVideoPublishControl(message,
                    out var publish, out var netId, out var profile, out var quality, out var maxFps, out var viewer):
                HandlePublishControl(netId, publish, profile, quality, maxFps, viewer);
                break;
            case RelayVideoMessageType.KeyframeRequest:
                // Takes effect only while an encoder exists.
                lock (_publishLock) _encoder?.ForceNextKeyframe();
                break;
            case RelayVideoMessageType.Status when RelayProtocol.TryReadVideoStatus(message, out var publisherId, out var statusNetId, out var feedStatus):
                FeedStatusReceived?.Invoke(publisherId, statusNetId, feedStatus);
                break;
            // On TCP, fragments arrive wrapped in a Frame message and are unwrapped to the same
            // datagram form that UDP delivers.
            case RelayVideoMessageType.Frame when RelayProtocol.TryReadVideoFrameMessage(message, out var datagram)
                                                  && RelayProtocol.TryReadRelayVideoFrame(datagram, out var fragment):
                OnFragment(fragment);
                break;
        }
    }

    // ---------------------------------------------------------------- channel

    private void Send(byte[] message)
    {
        // Nothing goes out before the voice session is connected or after Dispose.
        if (_disposed || !_voice.IsConnected) return;
        if (UseTcp)
        {
            // Until the TCP link is up, nothing is sent: on connecting it announces itself and
            // re-sends every watch.
            if (!WriteTcp(message)) EnsureTcp();
            return;
        }
        // On UDP, the control message is wrapped with the voice token into a VideoControl datagram
        // built on the stack.
        Span<byte> datagram = stackalloc byte[RelayProtocol.MaxDatagramBytes];
        int n = RelayProtocol.WriteClientVideoControl(datagram, _voice.Token, message);
        if (n > 0) _voice.SendDatagram(datagram[..n]);
    }

    /// <summary>Announces this client on the TCP link and re-sends every watch.</summary>
    private void Resync()
    {
        List<KeyValuePair<(Guid NetId, Guid TargetId), VideoProfile>> watches;
        lock (_sync) watches = _watches.ToList();
        // In TCP mode, a failed Hello means there is no link yet. A connection is started only
        // when watches need restoring, and its connect calls Resync again.
        if (UseTcp && !WriteTcp(Hello()))
        {
            if (watches.Count > 0) EnsureTcp();
            return;
        }
        // In UDP mode no Hello is sent here; only the watches are re-sent.
        foreach (var ((netId, targetId), profile) in watches)
            Send(Watch(RelayVideoMessageType.WatchStart, netId, targetId, profile));
    }

    private byte[] Hello()
    {
        // Fixed 37-byte message carrying the voice token, the client id and the room hash.
        var message = new byte[37];
        RelayProtocol.WriteVideoHello(message, _voice.Token, _voice.ClientId, _voice.RoomHash);
        return message;
    }

    private bool WriteTcp(ReadOnlySpan<byte> message)
    {
        NetworkStream? stream;
        lock (_sync) stream = _stream;
        if (stream is null) return false;
        // Two-byte little-endian length, then the message; a 34-byte watch goes out as 36 bytes
        // starting 0x22 0x00.
        var framed = new byte[2 + message.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(framed, (ushort)message.Length);
        message.CopyTo(framed.AsSpan(2));
        try
        {
            // _writeLock keeps writes from different threads from interleaving on the stream.
            lock (_writeLock) stream.Write(framed);
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // The read loop sees the broken link and reconnects.
            return false;
        }
    }

    private void EnsureTcp()
    {
        lock (_sync)
        {
            // _tcpCts doubles as the running flag, so at most one connect loop exists; the loop
            // clears it when it ends.
            if (_disposed || _tcpCts is not null || !UseTcp) return;
            _tcpCts = new CancellationTokenSource();
            var ct = _tcpCts.Token;
            _ = Task.Run(() => RunTcpAsync(ct));
        }
    }

    /// <summary>
    /// Cancelling ends the connect loop, and disposing the stream breaks a pending read.
    /// </summary>
    private void CloseTcp()
    {
        CancellationTokenSource? cts;
        NetworkStream? stream;
        lock (_sync)
        {
            cts = _tcpCts;
            stream = _stream;
            _tcpCts = null;
            _stream = null;
        }
        cts?.Cancel();
        stream?.Dispose();
    }

    /// <summary>
    /// Keeps the TCP video link to the relay's port up while it is wanted. A lost link is reported
    /// as Reconnecting for every watch and retried; in Auto mode a relay that never answers on TCP
    /// is used over UDP instead.
    /// </summary>
    private async Task RunTcpAsync(CancellationToken ct)
    {
        bool everConnected = false;
        int failures = 0;
        while (!ct.IsCancellationRequested)
        {
            // The endpoint is read again on each pass, so a reconnect follows the voice client's
            // current server.
            var endpoint = _voice.ServerEndPoint;
            if (!_voice.IsConnected || endpoint is null) break;

            bool connected = false;
            // A new TcpClient per attempt, disposed when the pass ends.
            using var tcp = new TcpClient(endpoint.AddressFamily) { NoDelay = true };
            try
            {
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // The connect gives up after four seconds and counts as a failure, like a
                    // refused connection.
                    timeout.CancelAfter(ConnectTimeoutMs);
                    await tcp.ConnectAsync(endpoint, timeout.Token).ConfigureAwait(false);
                }
                var stream = tcp.GetStream();
                stream.WriteTimeout = 2000;
                lock (_sync)
                {
                    // If a close raced with the connect, it wins: the new stream is never
                    // published.
                    if (ct.IsCancellationRequested) return;
                    _stream = stream;
                }
                connected = everConnected = true;
                failures = 0;
                // Resync runs after _stream is set, so Hello and the watches go over this link.
                Resync();
                ConnectionErrorChanged?.Invoke(null);
                await ReadLoopAsync(stream, ct).ConfigureAwait(false);
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (!everConnected && _transport == VideoTransportMode.Auto)
            {
                // Auto falls back to UDP only if TCP never connected in this loop; once it has
                // worked, later failures keep retrying TCP.
                App.Log("VIDEO TCP UNAVAILABLE // USING UDP", ex);
                lock (_sync)
                {
                    _udpFallback = true;
                    // The token check keeps a newer loop's source from being cleared.
                    if (_tcpCts?.Token == ct) _tcpCts = null;
                }
                Resync();
                return;
            }
            catch (Exception ex)
            {
                App.Log("VIDEO TCP", ex);
            }
            finally
            {
                lock (_sync)
                {
                    // Cleared only if it is still this attempt's stream, so a newer link set
                    // meanwhile survives.
                    if (_stream is not null && ReferenceEquals(_stream.Socket, tcp.Client)) _stream = null;
                }
            }

            if (ct.IsCancellationRequested) return;
            // Each watched feed is reported as Reconnecting only after a link that had worked.
            if (connected)
            {
                List<(Guid NetId, Guid TargetId)> watches;
                lock (_sync) watches = _watches.Keys.ToList();
                foreach (var (netId, targetId) in watches)
                    FeedStatusReceived?.Invoke(targetId, netId, VideoFeedStatus.Reconnecting);
            }
            // A relay refusal takes precedence over the generic message.
            ConnectionErrorChanged?.Invoke(_refusal
                ?? (connected ? "VIDEO LINK LOST // RECONNECTING" : $"VIDEO LINK FAILED // TCP {endpoint.Port}"));
            try
            {
                // Backoff starts at 500 ms and doubles per failure: 500, 1000, 2000, 4000, then
                // capped at 5000 from the fifth failure on. A successful connect resets the count.
                await Task.Delay(Math.Min(MaxReconnectDelayMs, 500 << Math.Min(failures++, 4)), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
        // Reached when the voice session is gone; a later EnsureTcp may start a new loop.
        lock (_sync)
        {
            if (_tcpCts?.Token == ct) _tcpCts = null;
        }
    }

    private async Task ReadLoopAsync(NetworkStream stream, CancellationToken ct)
    {
        var header = new byte[2];
        // The body buffer fits the largest length a two-byte prefix allows and is reused for every
        // message.
        var message = new byte[ushort.MaxValue];
        while (!ct.IsCancellationRequested)
        {
            await stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
            int length = BinaryPrimitives.ReadUInt16LittleEndian(header);
            // Zero-length frames are skipped without reading a body.
            if (length == 0) continue;
            await stream.ReadExactlyAsync(message.AsMemory(0, length), ct).ConfigureAwait(false);
            // Handled before the next read, because the span points into the reused buffer.
            HandleControl(message.AsSpan(0, length));
        }
    }

    /// <summary>
    /// Fixed 34-byte watch message; the profile defaults to Grid for stop and keyframe messages.
    /// </summary>
    private static byte[] Watch(RelayVideoMessageType type, Guid netId, Guid publisherId, VideoProfile profile = VideoProfile.Grid)
    {
        var message = new byte[34];
        RelayProtocol.WriteVideoWatch(message, type, netId, publisherId, profile);
        return message;
    }

    // ---------------------------------------------------------------- lifetime

    /// <summary>
    /// Forgets every watch and stops publishing without telling the relay (it is gone), and closes
    /// the video link.
    /// </summary>
    public void ResetAll()
    {
        lock (_sync)
        {
            _watches.Clear();
            _assemblers.Clear();
            _keyframeRequestedTicks.Clear();
            _decoderGeneration++;
            // Fallback and refusal are cleared too, so in Auto mode the next session tries TCP
            // again.
            _udpFallback = false;
            _refusal = null;
        }
        // The request is cleared first, so AllowPublishing cannot restart the feed.
        lock (_publishLock) _publishRequested = false;
        StopPublishing();
        CloseTcp();
        ConnectionErrorChanged?.Invoke(null);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Unsubscribes first so new datagrams are no longer delivered. Completing the queue writer
        // ends DecodeLoopAsync, which disposes its decoders.
        _voice.VideoDatagramReceived -= OnVideoDatagram;
        ResetAll();
        _disposed = true;
        _heartbeatTimer.Dispose();
        _decodeQueue.Writer.TryComplete();
    }
}
