/*
 * Connects to the relay over UDP and carries voice and messages both ways. `ConnectAsync` resolves
 * an IPv4 address, opens a connected UdpClient and derives the AES-GCM keys from the room code. It
 * then starts `ReceiveLoopAsync` and repeats Register until an ack supplies the token that every
 * later send depends on. Incoming datagrams go through `HandleDatagram` to per-type handlers.
 * Voice is queued in per-sender jitter buffers that `MixerLoop` drains once per frame into the
 * shared `_output` buffer played through WASAPI. Outgoing voice starts in `OnCaptureFrame`, which
 * merges the push-to-talk nets with the open voice-activation gates, encodes once and sends one
 * datagram per net. `Disconnect` clears the token, ciphers, streams and audio.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using dorvonix.Models;
using dorvonix.Relay.Protocol;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace dorvonix.Services.Voice;

/// <summary>
/// Client side of the relay: registers over UDP, keeps the session alive, and carries voice,
/// telemetry, directory, pins, cargo routes, tactical events and statistics. Voice is captured
/// from the microphone, Opus-encoded and sealed with AES-GCM under the room key; received voice
/// goes through a jitter buffer per sender, is mixed per net and per player with volume and pan,
/// and played through WASAPI. Audio devices that fail to open are logged and skipped, so the
/// network side works without them. Events are raised on network, capture or mixer threads.
/// </summary>
public sealed class RelayVoiceClient : IDisposable
{
    /// <summary>
    /// A 12-byte nonce plus a 16-byte GCM tag. `Seal` and `TryOpen` share this layout, so every
    /// sealed payload is exactly 28 bytes longer than its plain text.
    /// </summary>
    private const int SealOverheadBytes = 12 + 16;
    private const int RegisterAttempts = 5;
    private const int RegisterRetryMs = 1000;
    private const int AdminTimeoutMs = 3000;
    /// <summary>
    /// If the relay sends nothing for longer than this, `Heartbeat` reports RELAY LOST once per
    /// session.
    /// </summary>
    private const int LinkTimeoutMs = 20_000;
    /// <summary>
    /// A sender and net pair counts as talking until this long after its last packet.
    /// `ExpireTalking` then clears it.
    /// </summary>
    private const int TalkingTimeoutMs = 400;
    /// <summary>
    /// An open gate stays open this long after the level drops below its threshold, so short pauses
    /// between words do not cut the transmission.
    /// </summary>
    private const int VoxHangoverMs = 400;
    private const int FrameMs = VoiceFormat.FrameMilliseconds;
    private const int Samples = VoiceFormat.SamplesPerFrame;
    /// <summary>
    /// Mixed frames are dropped while the output already holds this much audio, which bounds the
    /// playback delay.
    /// </summary>
    private const int MaxOutputBufferMs = 120;

    /// <summary>
    /// `_sync` guards the session fields (socket, token, pending waits, admin nonce). `_sendLock`
    /// guards creating and disposing the ciphers and every `Seal` call.
    /// </summary>
    private readonly object _sync = new();
    private readonly object _sendLock = new();
    private readonly object _encoderLock = new();
    private readonly object _audioLock = new();
    private readonly object _voxLock = new();
    private UdpClient? _udp;
    private CancellationTokenSource? _cts;
    private Timer? _heartbeatTimer;
    private Thread? _mixerThread;
    private volatile bool _mixerRunning;
    private volatile bool _connected;
    private volatile bool _linkLostRaised;
    /// <summary>
    /// Zero means not registered. Every send path reads it first and returns false or does nothing
    /// while it is zero.
    /// </summary>
    private uint _token;
    private Guid _clientId;
    private byte[] _roomHash = [];
    /// <summary>
    /// The challenge from the latest register ack or admin result. `LoginAdminAsync` refuses to run
    /// unless it has the expected length.
    /// </summary>
    private byte[] _adminNonce = [];
    private IPEndPoint? _serverEndPoint;
    private AesGcm? _sendAes;
    private AesGcm? _receiveAes;
    private TaskCompletionSource<string?>? _registerWait;
    private TaskCompletionSource<byte>? _adminWait;
    /// <summary>
    /// Set when connecting and on every received datagram, whether or not it parses. `Heartbeat`
    /// measures link silence from it.
    /// </summary>
    private long _lastReceiveTicks;
    /// <summary>
    /// Replaced by the value in the register ack, and clamped to 1 to 10 seconds before the timer
    /// is created.
    /// </summary>
    private ushort _heartbeatMs = 5000;
    private uint[] _subscribedNets = [];
    private uint[] _transmitNets = [];
    private bool _playbackEnabled = true;

    private readonly ConcurrentDictionary<Guid, string> _peers = new();
    private readonly ConcurrentDictionary<Guid, RemoteStream> _streams = new();
    /// <summary>
    /// Each value is the `TickCount64` of the pair's last voice packet. `ExpireTalking` compares it
    /// against `TalkingTimeoutMs`.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid Sender, uint Net), long> _talking = new();
    private readonly ConcurrentDictionary<uint, double> _netVolumes = new();
    private readonly ConcurrentDictionary<uint, string> _netPans = new();
    private readonly ConcurrentDictionary<Guid, double> _playerVolumes = new();
    /// <summary>
    /// A plain dictionary, always accessed under `_voxLock`.
    /// </summary>
    private readonly Dictionary<uint, VoxGate> _voxGates = [];

    // Directory snapshot and statistics reassembly; touched only by the receive loop.
    private DirectoryAssembly? _directory;
    private readonly Dictionary<uint, StatisticsAssembly> _statistics = [];

    private readonly OpusVoiceEncoder _encoder = new();
    /// <summary>
    /// Stereo float output with 250 ms of capacity, created once and reused across sessions.
    /// Samples that overflow are discarded, and `ReadFully` pads short reads with silence, so the
    /// player keeps running when nothing is mixed.
    /// </summary>
    private readonly BufferedWaveProvider _output = new(WaveFormat.CreateIeeeFloatWaveFormat(VoiceFormat.SampleRate, 2), TimeSpan.FromMilliseconds(250))
    {
        DiscardOnBufferOverflow = true,
        ReadFully = true,
    };
    /// <summary>
    /// Interleaved stereo scratch buffer, two floats per sample, cleared and refilled by every
    /// `MixTick` on the mixer thread.
    /// </summary>
    private readonly float[] _mix = new float[Samples * 2];
    private MicrophonePcmSource? _mic;
    private WasapiPlayer? _player;
    private MMDevice? _renderDevice;
    private string? _captureDeviceId;
    private string? _renderDeviceId;
    private double _micGain = 1.0;
    private bool _micAutoGain = true;
    private bool _autoFixSilentStereo = true;
    private volatile bool _receiveAgcEnabled = true;
    private volatile float _receiveAgcLevel = 1f;
    /// <summary>
    /// Counts encoded frames. One value is shared by all nets a frame is sent to, and it also sets
    /// that frame's timestamp.
    /// </summary>
    private uint _sequence;

    private long _packetsSent, _packetsReceived, _bytesSent, _bytesReceived;
    private long _decodeErrors, _decryptErrors, _telemetrySent, _telemetryReceived;
    /// <summary>
    /// Totals folded in from streams that have been retired, so `GetStats` keeps counting after
    /// peers leave or the client disconnects.
    /// </summary>
    private long _retiredLate, _retiredLost, _retiredFec, _retiredPlc;

    public event Action<string>? StatusChanged;
    public event Action? RemoteVoicePacketReceived;
    public event Action<Guid, string, IReadOnlyCollection<uint>>? PeerJoined;
    public event Action<Guid>? PeerLeft;
    public event Action<Guid, uint, bool>? TalkingChanged;
    public event Action<Guid, RelayTelemetry>? TelemetryReceived;
    public event Action<IReadOnlyList<RelayTelemetryEntry>>? TelemetryBatchReceived;
    public event Action<Guid, string?, string?, string?, string?, string?, string?, string?, byte, uint, byte, byte, byte, byte, ushort, byte>? TelemetryIdentityReceived;
    public event Action<RelayStarmapPinAction, RelayStarmapPin>? StarmapPinReceived;
    public event Action<RelayTacticalEvent>? TacticalEventReceived;
    public event Action<RelayCargoRouteAction, RelayCargoRoute>? CargoRouteReceived;
    public event Action<string>? StatisticsReceived;
    public event Action<RelayHealthInfo>? RelayHealthReceived;
    public event Action<RelayDirectorySnapshot>? DirectoryReceived;
    public event Action<byte, uint, string>? DirectoryResultReceived;
    public event Action<double>? InputLevelChanged;
    public event Action<uint, bool>? VoiceActivationStateChanged;
    /// <summary>Video datagrams (publish wake, control, frame) in relay form, for the video client.</summary>
    public event Action<RelayMessageType, byte[]>? VideoDatagramReceived;

    public bool IsConnected => _connected;
    public Guid ClientId => _clientId;
    public uint Token => _token;
    public byte[] RoomHash => _roomHash;
    public IPEndPoint? ServerEndPoint => _serverEndPoint;

    /// <summary>
    /// Registers with the relay and, once acknowledged, starts heartbeats, asks for batched
    /// telemetry and starts capture and playback. Returns null on success, otherwise the text to
    /// show ("CALLSIGN IN USE" when the relay reports the name taken).
    /// </summary>
    public async Task<string?> ConnectAsync(RelayClientOptions options, IReadOnlyList<uint> nets, CancellationToken cancellationToken)
    {
        // Tears down any earlier session first, so a reconnect starts with no token, a fresh
        // socket and new ciphers.
        Disconnect();
        IPAddress? address;
        try
        {
            // Only IPv4 is used. DNS is asked for InterNetwork addresses, and a literal IPv6 host
            // fails the family check below with HOST NOT FOUND.
            address = IPAddress.TryParse(options.Host, out var literal)
                ? literal
                : (await Dns.GetHostAddressesAsync(options.Host, AddressFamily.InterNetwork, cancellationToken)).FirstOrDefault();
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            App.Log("RELAY RESOLVE", ex);
            address = null;
        }
        if (address is null || address.AddressFamily != AddressFamily.InterNetwork)
            return "HOST NOT FOUND";

        var endpoint = new IPEndPoint(address, options.Port);
        var udp = new UdpClient(AddressFamily.InterNetwork);
        var cts = new CancellationTokenSource();
        // `RunContinuationsAsynchronously` keeps the code awaiting registration off the receive
        // thread that completes it.
        var registerWait = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var key = RelayWire.DeriveAudioKey(options.RoomCode);
        try
        {
            // Connecting a UDP socket sends nothing. It fixes the remote endpoint used by `Send`
            // and the peer that replies are accepted from.
            udp.Connect(endpoint);
        }
        catch (SocketException ex)
        {
            App.Log("RELAY CONNECT", ex);
            udp.Dispose();
            return "RELAY UNREACHABLE";
        }
        lock (_sync)
        {
            _udp = udp;
            _cts = cts;
            _registerWait = registerWait;
            _clientId = options.ClientId;
            _roomHash = RelayProtocol.HashRoom(options.RoomCode);
            _serverEndPoint = endpoint;
            _subscribedNets = nets.Take(RelayProtocol.MaxNets).ToArray();
            _playbackEnabled = options.Playback;
            _linkLostRaised = false;
            // Starts the link-silence clock now, so the first `Heartbeat` does not report a lost
            // link before any reply.
            Volatile.Write(ref _lastReceiveTicks, Environment.TickCount64);
        }
        lock (_sendLock)
        {
            // One cipher per direction from the same key, with 16-byte tags. Each `Seal` call runs
            // under `_sendLock`; `TryOpen` runs on the receive loop and copes with the cipher
            // being disposed.
            _sendAes = new AesGcm(key, 16);
            _receiveAes = new AesGcm(key, 16);
        }
        // The receive loop starts before the first Register is sent, so an early ack cannot arrive
        // unheard.
        _ = Task.Run(() => ReceiveLoopAsync(udp, cts.Token));

        var register = new byte[RelayProtocol.MaxDatagramBytes];
        var length = RelayProtocol.WriteRegister(register, options.ClientId, _roomHash, options.DisplayName, _subscribedNets);
        // A write length of zero or less means the registration did not fit, so no attempt is sent
        // and the error stays CALLSIGN TOO LONG. Otherwise the error stays NO RESPONSE FROM RELAY
        // unless the wait completes.
        string? error = length > 0 ? "NO RESPONSE FROM RELAY" : "CALLSIGN TOO LONG";
        try
        {
            // Up to five sends, one second apart. A relay that answers the third send resolves
            // after about two seconds; five silent attempts give up after about five.
            for (int attempt = 0; length > 0 && attempt < RegisterAttempts; attempt++)
            {
                Send(register.AsSpan(0, length));
                // Cancelling the token makes `Task.Delay` throw `OperationCanceledException`,
                // which the catch below turns into CANCELLED.
                var finished = await Task.WhenAny(registerWait.Task, Task.Delay(RegisterRetryMs, cancellationToken));
                if (finished == registerWait.Task)
                {
                    // The result is null from an ack, a reject text from `RejectText`, or
                    // DISCONNECTED when `Disconnect` ran during the wait.
                    error = await registerWait.Task;
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            error = "CANCELLED";
        }
        if (error != null)
        {
            Disconnect();
            return error;
        }

        _connected = true;
        // The relay's interval is clamped to 1 to 10 seconds; for example, 500 becomes 1000.
        var heartbeatMs = Math.Clamp((int)_heartbeatMs, 1000, 10_000);
        _heartbeatTimer = new Timer(_ => Heartbeat(), null, heartbeatMs, heartbeatMs);
        // Telemetry batches are requested only after a token exists, since `SendTokenMessage`
        // returns false without one.
        SendTokenMessage(RelayMessageType.TelemetryBatchRequest);
        StartAudio();
        return null;
    }

    /// <summary>Says goodbye to the relay and stops the network loop and all audio.</summary>
    public void Disconnect()
    {
        UdpClient? udp;
        CancellationTokenSource? cts;
        lock (_sync)
        {
            // Bye carries the token, so it has to be sent before the token is cleared below.
            if (_udp != null && _token != 0)
                SendTokenMessage(RelayMessageType.Bye);
            udp = _udp;
            cts = _cts;
            _udp = null;
            _cts = null;
            _connected = false;
            _token = 0;
            _adminNonce = [];
            // Completing the pending waits wakes any `ConnectAsync` or `LoginAdminAsync` with a
            // failure at once, instead of leaving it to time out.
            _registerWait?.TrySetResult("DISCONNECTED");
            _registerWait = null;
            _adminWait?.TrySetResult(RelayProtocol.AdminDenied);
            _adminWait = null;
        }
        _heartbeatTimer?.Dispose();
        _heartbeatTimer = null;
        // Cancelling and then disposing the socket ends `ReceiveLoopAsync` through its
        // cancellation or ObjectDisposed catch.
        cts?.Cancel();
        udp?.Dispose();
        cts?.Dispose();
        StopAudio();
        // Retiring adds each stream's counters to the retired totals and frees its decoder before
        // the dictionary is cleared.
        foreach (var stream in _streams.Values)
            RetireStream(stream);
        _streams.Clear();
        _peers.Clear();
        _talking.Clear();
        lock (_voxLock)
        {
            // Gates keep their settings but are closed silently; no `VoiceActivationStateChanged`
            // event is raised here.
            foreach (var gate in _voxGates.Values)
                gate.Open = false;
        }
        lock (_sendLock)
        {
            _sendAes?.Dispose();
            _receiveAes?.Dispose();
            _sendAes = null;
            _receiveAes = null;
        }
    }

    /// <summary>
    /// Answers the relay's admin challenge with a proof of the password. A relay that does not
    /// answer in time counts as denied.
    /// </summary>
    public async Task<RelayAdminResult> LoginAdminAsync(string password, CancellationToken cancellationToken)
    {
        TaskCompletionSource<byte> wait;
        byte[] proof;
        uint token;
        lock (_sync)
        {
            // Without a registered session and a current nonce of the expected size, there is
            // nothing to answer, so the result is an immediate denial.
            if (!_connected || _token == 0 || _adminNonce.Length != RelayProtocol.AdminNonceBytes)
                return RelayAdminResult.Denied;
            token = _token;
            // A null password is treated as empty. The proof binds the nonce, client id and token.
            proof = RelayProtocol.ComputeAdminProof(password ?? "", _adminNonce, _clientId, token);
            wait = new TaskCompletionSource<byte>(TaskCreationOptions.RunContinuationsAsynchronously);
            _adminWait = wait;
        }
        Span<byte> data = stackalloc byte[64];
        var length = RelayProtocol.WriteAdminLoginProof(data, token, proof);
        // A proof that does not fit or a failed send counts as denied without waiting.
        if (length <= 0 || !Send(data[..length]))
            return RelayAdminResult.Denied;
        try
        {
            var finished = await Task.WhenAny(wait.Task, Task.Delay(AdminTimeoutMs, cancellationToken));
            if (finished != wait.Task)
                return RelayAdminResult.Denied;
        }
        catch (OperationCanceledException)
        {
            return RelayAdminResult.Denied;
        }
        // The task has already completed at this point; awaiting it only takes the relay's status
        // byte.
        var status = await wait.Task;
        // Any status other than these two, including the `AdminDenied` set by `Disconnect`, maps
        // to Denied.
        return status switch
        {
            RelayProtocol.AdminOk => RelayAdminResult.Admin,
            RelayProtocol.AdminDisabled => RelayAdminResult.Disabled,
            _ => RelayAdminResult.Denied,
        };
    }

    public RelayClientStats GetStats()
    {
        // Starts from the retired totals and adds each live stream. Each stream is read under its
        // own lock, so the mixer cannot change it mid-read.
        long late = Interlocked.Read(ref _retiredLate), lost = Interlocked.Read(ref _retiredLost);
        long fec = Interlocked.Read(ref _retiredFec), plc = Interlocked.Read(ref _retiredPlc);
        foreach (var stream in _streams.Values)
        {
            lock (stream)
            {
                late += stream.Buffer.LatePackets;
                lost += stream.Buffer.LostFrames;
                fec += stream.Buffer.FecRecovered;
                plc += stream.Buffer.PlcFrames;
            }
        }
        return new RelayClientStats(
            _peers.Count,
            Interlocked.Read(ref _packetsSent),
            Interlocked.Read(ref _packetsReceived),
            Interlocked.Read(ref _bytesSent),
            Interlocked.Read(ref _bytesReceived),
            Interlocked.Read(ref _decodeErrors),
            Interlocked.Read(ref _decryptErrors),
            Interlocked.Read(ref _telemetrySent),
            Interlocked.Read(ref _telemetryReceived),
            _mic?.IsRunning == true,
            late, lost, fec, plc);
    }

    // ── Nets, volumes, pans, voice activation ────────────────────────────────

    public void SetSubscribedNets(IReadOnlyList<uint> nets)
    {
        // Duplicates are removed before the cap is applied; for example, [3, 3, 5] becomes [3, 5].
        var next = nets.Distinct().Take(RelayProtocol.MaxNets).ToArray();
        _subscribedNets = next;
        // Before registration the list is only stored; nothing is sent without a token.
        if (_token == 0) return;
        // Room for 16 header bytes plus 4 bytes per net.
        Span<byte> data = stackalloc byte[16 + RelayProtocol.MaxNets * 4];
        var length = RelayProtocol.WriteUpdateNets(data, _token, next);
        if (length > 0) Send(data[..length]);
    }

    /// <summary>The nets push-to-talk is currently keying.</summary>
    public void SetTransmitNets(IReadOnlyCollection<uint> nets) => _transmitNets = nets.Distinct().ToArray();

    /// <summary>
    /// Clamped to 0 to 2, so a net can be muted or at most doubled. `MixTick` multiplies this with
    /// the player volume.
    /// </summary>
    public void SetNetVolume(uint netId, double volume) => _netVolumes[netId] = Math.Clamp(volume, 0.0, 2.0);

    public void SetNetPan(uint netId, string pan) => _netPans[netId] = AudioPanModes.Normalize(pan);

    /// <summary>
    /// Replaces the whole set. Nets not listed fall back to 1.0 in `MixTick`.
    /// </summary>
    public void SetNetVolumes(IReadOnlyList<(uint WireId, double Volume)> volumes)
    {
        _netVolumes.Clear();
        foreach (var (wireId, volume) in volumes)
            SetNetVolume(wireId, volume);
    }

    public void SetNetPans(IReadOnlyList<(uint WireId, string Pan)> pans)
    {
        _netPans.Clear();
        foreach (var (wireId, pan) in pans)
            SetNetPan(wireId, pan);
    }

    /// <summary>
    /// Also clamped to 0 to 2. A player with no entry is mixed at 1.0.
    /// </summary>
    public void SetPlayerVolume(Guid clientId, double volume) => _playerVolumes[clientId] = Math.Clamp(volume, 0.0, 2.0);

    public void SetPlayerVolumes(IReadOnlyList<(Guid ClientId, double Volume)> volumes)
    {
        _playerVolumes.Clear();
        foreach (var (clientId, volume) in volumes)
            SetPlayerVolume(clientId, volume);
    }

    public void SetVoiceActivation(uint netId, bool enabled, double threshold)
    {
        bool closed;
        lock (_voxLock)
        {
            // A gate is created on first use, so setting a net makes it take part in
            // `OnCaptureFrame`.
            if (!_voxGates.TryGetValue(netId, out var gate))
                _voxGates[netId] = gate = new VoxGate();
            gate.Enabled = enabled;
            gate.Threshold = threshold;
            // Disabling an open gate closes it here, because `OnCaptureFrame` skips disabled gates
            // and would never close it.
            closed = !enabled && gate.Open;
            if (closed) gate.Open = false;
        }
        if (closed) VoiceActivationStateChanged?.Invoke(netId, false);
    }

    /// <summary>Replaces every net's voice-activation setting; nets left out lose theirs.</summary>
    public void SetVoiceActivationStates(IEnumerable<(uint WireId, bool IsVoiceActivated, double VoiceActivationThreshold)> states)
    {
        var list = states.ToList();
        List<uint> closed = [];
        lock (_voxLock)
        {
            // Works on a snapshot copy, so gates can be removed while iterating.
            foreach (var (netId, gate) in _voxGates.ToList())
            {
                if (list.Any(state => state.WireId == netId)) continue;
                // Removed gates that were open are reported closed after the lock is released.
                if (gate.Open) closed.Add(netId);
                _voxGates.Remove(netId);
            }
        }
        foreach (var netId in closed)
            VoiceActivationStateChanged?.Invoke(netId, false);
        // Listed nets are then applied one by one, and each may raise its own close event.
        foreach (var (wireId, enabled, threshold) in list)
            SetVoiceActivation(wireId, enabled, threshold);
    }

    // ── Devices and processing ───────────────────────────────────────────────

    public void SetCaptureDevice(string? deviceId)
    {
        // A blank id means the system default device.
        _captureDeviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId;
        // The device is only restarted when connected; otherwise it is used at the next
        // `StartAudio`.
        if (_connected) StartCapture();
    }

    public void SetRenderDevice(string? deviceId)
    {
        _renderDeviceId = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId;
        if (_connected) StartPlayback();
    }

    public void SetReceiveAgc(bool enabled, double level)
    {
        _receiveAgcEnabled = enabled;
        // Clamped to 0.5 to 1.5 and applied as a gain on every sender. With AGC disabled,
        // `MixTick` uses 1 instead.
        _receiveAgcLevel = (float)Math.Clamp(level, 0.5, 1.5);
    }

    public void SetCaptureProcessing(double micGain, bool autoGain, bool autoFixSilentStereo)
    {
        lock (_audioLock)
        {
            _micGain = micGain;
            _micAutoGain = autoGain;
            _autoFixSilentStereo = autoFixSilentStereo;
            // A running microphone is updated in place rather than restarted.
            _mic?.UpdateProcessing(micGain, autoGain, autoFixSilentStereo);
        }
    }

    public void SetVoiceQuality(int bitrate, int fecLossPercent)
    {
        lock (_encoderLock)
        {
            _encoder.SetBitrate(bitrate);
            _encoder.SetPacketLossPercent(fecLossPercent);
        }
    }

    // ── Sending ──────────────────────────────────────────────────────────────

    /// <summary>Serialises, seals with the room key and sends one telemetry record.</summary>
    public void SendTelemetry(RelayTelemetry telemetry)
    {
        // The token is read once, so the whole message uses one value even if `Disconnect` runs at
        // the same moment.
        var token = _token;
        if (token == 0) return;
        Span<byte> plain = stackalloc byte[RelayTelemetryWire.MaxPayloadBytes];
        var plainLength = RelayTelemetryWire.Write(plain, telemetry);
        // A writer length of zero or less means the record did not fit, and nothing is sent.
        if (plainLength <= 0) return;
        Span<byte> sealedPayload = stackalloc byte[RelayTelemetryWire.MaxPayloadBytes + SealOverheadBytes];
        var sealedLength = Seal(plain[..plainLength], sealedPayload);
        if (sealedLength <= 0) return;
        Span<byte> data = stackalloc byte[RelayProtocol.MaxDatagramBytes];
        var length = RelayProtocol.WriteClientTelemetry(data, token, sealedPayload[..sealedLength]);
        // Counted only when the socket accepted the datagram.
        if (length > 0 && Send(data[..length]))
            Interlocked.Increment(ref _telemetrySent);
    }

    public bool SendStarmapPin(RelayStarmapPinAction action, RelayStarmapPin pin) =>
        SendWritten(data => RelayProtocol.WriteClientStarmapPin(data, _token, action, pin));

    public bool SendCargoRoute(RelayCargoRouteAction action, RelayCargoRoute route) =>
        SendWritten(data => RelayProtocol.WriteClientCargoRoute(data, _token, action, route));

    public bool SendTacticalEvent(RelayTacticalEvent tacticalEvent) =>
        SendWritten(data => RelayProtocol.WriteClientTacticalEvent(data, _token, tacticalEvent));

    public bool SendStatisticsRequest() => SendTokenMessage(RelayMessageType.StatisticsRequest);

    public bool SendStatisticsResetPlayer(Guid targetClientId) =>
        SendWritten(data => RelayProtocol.WriteStatisticsResetPlayer(data, _token, targetClientId));

    public bool RequestDirectory() => SendTokenMessage(RelayMessageType.DirectoryRequest);

    /// <summary>Nets with more than 30 members go out in chunks of 16 members.</summary>
    public bool SendDirectoryUpsert(RelayDirectoryNet net) => SendDirectoryNet(net, seed: false);

    public bool SendDirectoryDelete(Guid netId) =>
        SendWritten(data => RelayProtocol.WriteDirectoryDeleteNet(data, _token, netId));

    public bool SendDirectoryPrioritySpeaker(Guid netId, bool enabled) =>
        SendWritten(data => RelayProtocol.WriteDirectoryPrioritySpeaker(data, _token, netId, enabled));

    public bool SendDirectoryMemberVideo(Guid netId, bool enabled) =>
        SendWritten(data => RelayProtocol.WriteDirectoryMemberVideo(data, _token, netId, enabled));

    public bool SendDirectorySelfMembership(Guid netId, bool join) =>
        SendWritten(data => RelayProtocol.WriteDirectorySelfMembership(data, _token, netId, join));

    public bool SendDirectorySelfBoss(Guid netId, bool claim) =>
        SendWritten(data => RelayProtocol.WriteDirectorySelfBoss(data, _token, netId, claim));

    public bool SendDirectorySetOfficer(Guid targetClientId, bool isOfficer) =>
        SendWritten(data => RelayProtocol.WriteDirectorySetOfficer(data, _token, targetClientId, isOfficer));

    /// <summary>Seeds an empty relay directory: begin, every net (chunked when large), commit.</summary>
    public bool SendDirectorySeed(IReadOnlyList<RelayDirectoryNet> nets)
    {
        if (!SendTokenMessage(RelayMessageType.DirectorySeedBegin)) return false;
        foreach (var net in nets)
        {
            if (!SendDirectoryNet(net, seed: true)) return false;
        }
        return SendTokenMessage(RelayMessageType.DirectorySeedCommit);
    }

    /// <summary>Sends a prepared datagram for the video client.</summary>
    public bool SendDatagram(ReadOnlySpan<byte> datagram) => _token != 0 && Send(datagram);

    private bool SendDirectoryNet(RelayDirectoryNet net, bool seed)
    {
        var token = _token;
        if (token == 0) return false;
        var data = new byte[RelayProtocol.MaxDatagramBytes * 3];
        var members = net.Members ?? [];
        // Nets of up to 30 members go out as a single message.
        if (members.Count <= 30)
        {
            var length = seed
                ? RelayProtocol.WriteDirectorySeedNet(data, token, net)
                : RelayProtocol.WriteDirectoryUpsertNet(data, token, net);
            return SendWritten(data, length);
        }
        var chunkSize = RelayProtocol.MaxDirectoryMembersPerChunk;
        // Ceiling division. With a chunk size of 16, 40 members give (40 + 15) / 16 = 3 chunks
        // holding 16, 16 and 8 members.
        var chunkCount = (members.Count + chunkSize - 1) / chunkSize;
        for (int chunk = 0; chunk < chunkCount; chunk++)
        {
            // Each chunk carries the net's header with only its slice of members.
            var part = net.CloneHeader();
            part.Members = members.Skip(chunk * chunkSize).Take(chunkSize).ToList();
            // Chunk index and count are sent as bytes; the receiving side rejects an index not
            // below the count.
            var length = seed
                ? RelayProtocol.WriteDirectorySeedNetChunk(data, token, (byte)chunk, (byte)chunkCount, part)
                : RelayProtocol.WriteDirectoryUpsertNetChunk(data, token, (byte)chunk, (byte)chunkCount, part);
            // Stops at the first failed send and reports false.
            if (!SendWritten(data, length)) return false;
        }
        return true;
    }

    private bool SendTokenMessage(RelayMessageType type)
    {
        var token = _token;
        if (token == 0) return false;
        // Sixteen bytes hold the type prefix and the token.
        Span<byte> data = stackalloc byte[16];
        return SendWritten(data, RelayProtocol.WriteTokenMessage(data, type, token));
    }

    /// <summary>
    /// A length of zero or less means the writer failed, and nothing is sent.
    /// </summary>
    private bool SendWritten(ReadOnlySpan<byte> buffer, int length) => length > 0 && Send(buffer[..length]);

    /// <summary>Sends the message write puts in a datagram buffer, once the relay has given a token.</summary>
    private bool SendWritten(Func<Span<byte>, int> write)
    {
        // Checked before the writer runs; the writer lambdas read `_token` themselves.
        if (_token == 0) return false;
        Span<byte> data = stackalloc byte[RelayProtocol.MaxDatagramBytes];
        return SendWritten(data, write(data));
    }

    private bool Send(ReadOnlySpan<byte> datagram)
    {
        // Local copy, so a concurrent `Disconnect` cannot null the field mid-call. A disposed
        // socket throws, and the catch below returns false.
        var udp = _udp;
        if (udp is null) return false;
        try
        {
            udp.Send(datagram);
            Interlocked.Increment(ref _packetsSent);
            Interlocked.Add(ref _bytesSent, datagram.Length);
            return true;
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException)
        {
            // Send failures are silent; callers only see false, and no counter moves.
            return false;
        }
    }

    /// <summary>Layout: nonce[12] | tag[16] | ciphertext, no associated data.</summary>
    private int Seal(ReadOnlySpan<byte> plain, Span<byte> destination)
    {
        // The destination needs 28 bytes more than the plain text; for example, 60 plain bytes
        // need 88.
        if (destination.Length < plain.Length + SealOverheadBytes) return 0;
        lock (_sendLock)
        {
            if (_sendAes is null) return 0;
            // A fresh random nonce for every message, stored in front so the receiver reads it
            // back.
            RandomNumberGenerator.Fill(destination[..12]);
            // Ciphertext is written after the nonce and tag; the tag goes at bytes 12 to 27.
            _sendAes.Encrypt(destination[..12], plain, destination.Slice(SealOverheadBytes, plain.Length), destination.Slice(12, 16));
        }
        return plain.Length + SealOverheadBytes;
    }

    private bool TryOpen(ReadOnlySpan<byte> payload, Span<byte> plain, out int length)
    {
        length = 0;
        // For example, an 88-byte payload opens to 60 plain bytes. Payloads shorter than 28 bytes
        // are rejected.
        if (payload.Length < SealOverheadBytes || plain.Length < payload.Length - SealOverheadBytes) return false;
        length = payload.Length - SealOverheadBytes;
        try
        {
            // Local copy because `Disconnect` may null or dispose the cipher; an
            // ObjectDisposedException is caught below as a failure.
            var aes = _receiveAes;
            if (aes is null) return false;
            aes.Decrypt(payload[..12], payload[SealOverheadBytes..], payload.Slice(12, 16), plain[..length]);
            return true;
        }
        catch (Exception ex) when (ex is CryptographicException or ObjectDisposedException)
        {
            return false;
        }
    }

    private void Heartbeat()
    {
        if (!_connected) return;
        SendTokenMessage(RelayMessageType.Heartbeat);
        // Raised once per session; `_linkLostRaised` is reset only by `ConnectAsync`.
        if (Environment.TickCount64 - Volatile.Read(ref _lastReceiveTicks) > LinkTimeoutMs && !_linkLostRaised)
        {
            _linkLostRaised = true;
            StatusChanged?.Invoke("RELAY LOST");
        }
    }

    // ── Receiving ────────────────────────────────────────────────────────────

    private async Task ReceiveLoopAsync(UdpClient udp, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            UdpReceiveResult result;
            try
            {
                result = await udp.ReceiveAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException)
            {
                // An ICMP port-unreachable from a relay that is not up yet surfaces here.
                if (cancellationToken.IsCancellationRequested) break;
                continue;
            }
            // Counted before parsing, so malformed datagrams are included in the stats.
            Interlocked.Increment(ref _packetsReceived);
            Interlocked.Add(ref _bytesReceived, result.Buffer.Length);
            // Any datagram, even one that fails to parse, counts as a sign that the link is alive.
            Volatile.Write(ref _lastReceiveTicks, Environment.TickCount64);
            try
            {
                // Handler exceptions are logged per datagram, so one bad message does not end the
                // loop.
                HandleDatagram(result.Buffer);
            }
            catch (Exception ex)
            {
                App.Log("RELAY CLIENT", ex);
            }
        }
    }

    private void HandleDatagram(byte[] buffer)
    {
        // A datagram with an unreadable prefix is dropped silently.
        if (!RelayProtocol.TryReadPrefix(buffer, out var type)) return;
        switch (type)
        {
            case RelayMessageType.RegisterAck:
                if (RelayProtocol.TryReadRegisterAck(buffer, out var token, out var heartbeatMs, out var nonce))
                {
                    // A later ack answers a repeated Register that replaced the first session, so
                    // its token is the live one.
                    lock (_sync)
                    {
                        // An ack that arrives after `Disconnect` is ignored, so it cannot revive a
                        // closed session.
                        if (_udp is null) return;
                        _token = token;
                        _heartbeatMs = heartbeatMs;
                        _adminNonce = nonce;
                        // Wakes `ConnectAsync`. Later acks only refresh the token, interval and
                        // nonce, because the wait is already gone.
                        _registerWait?.TrySetResult(null);
                        _registerWait = null;
                    }
                }
                break;
            case RelayMessageType.RegisterReject:
                if (RelayProtocol.TryReadRegisterReject(buffer, out var reason))
                {
                    lock (_sync)
                    {
                        _registerWait?.TrySetResult(RejectText(reason));
                        _registerWait = null;
                    }
                }
                break;
            case RelayMessageType.AdminLoginResult:
                if (RelayProtocol.TryReadAdminLoginResult(buffer, out var status, out var nextNonce))
                {
                    lock (_sync)
                    {
                        // Only a nonce of the expected size replaces the stored one, so a short
                        // reply does not break the next login.
                        if (nextNonce.Length == RelayProtocol.AdminNonceBytes)
                            _adminNonce = nextNonce;
                        _adminWait?.TrySetResult(status);
                        _adminWait = null;
                    }
                }
                break;
            case RelayMessageType.PeerInfo:
                // The relay's echo of this client's own info is ignored.
                if (RelayProtocol.TryReadPeerInfo(buffer, out var peerId, out var name, out var nets) && peerId != _clientId)
                {
                    _peers[peerId] = name;
                    PeerJoined?.Invoke(peerId, name, nets);
                }
                break;
            case RelayMessageType.PeerLeft:
                if (RelayProtocol.TryReadPeerLeft(buffer, out var leftId))
                    HandlePeerLeft(leftId);
                break;
            case RelayMessageType.Voice:
                HandleVoice(buffer);
                break;
            case RelayMessageType.Telemetry:
                HandleTelemetry(buffer);
                break;
            case RelayMessageType.TelemetryBatch:
                if (RelayProtocol.TryReadTelemetryBatch(buffer, out _, out _, out var entries))
                {
                    Interlocked.Increment(ref _telemetryReceived);
                    TelemetryBatchReceived?.Invoke(entries);
                }
                break;
            case RelayMessageType.TelemetryIdentity:
                if (RelayProtocol.TryReadTelemetryIdentity(buffer, out var identityId, out var ship, out var role, out var scHandle,
                        out var scGeid, out var scVehicleId, out var location, out var qtDestination, out var contextFlags,
                        out var shardHash, out var flightFlags, out var qtFuel, out var h2Fuel, out var qtProgress,
                        out var qtEta, out var threatFlags))
                {
                    Interlocked.Increment(ref _telemetryReceived);
                    TelemetryIdentityReceived?.Invoke(identityId, ship, role, scHandle, scGeid, scVehicleId, location, qtDestination,
                        contextFlags, shardHash, flightFlags, qtFuel, h2Fuel, qtProgress, qtEta, threatFlags);
                }
                break;
            case RelayMessageType.RelayHealth:
                if (RelayProtocol.TryReadRelayHealth(buffer, out var health))
                    RelayHealthReceived?.Invoke(health);
                break;
            case RelayMessageType.StarmapPin:
                if (RelayProtocol.TryReadServerStarmapPin(buffer, out var pinAction, out var pin))
                    StarmapPinReceived?.Invoke(pinAction, pin);
                break;
            case RelayMessageType.TacticalEvent:
                if (RelayProtocol.TryReadServerTacticalEvent(buffer, out var tacticalEvent))
                    TacticalEventReceived?.Invoke(tacticalEvent);
                break;
            case RelayMessageType.CargoRoute:
                if (RelayProtocol.TryReadServerCargoRoute(buffer, out var routeAction, out var route))
                    CargoRouteReceived?.Invoke(routeAction, route);
                break;
            case RelayMessageType.StatisticsChunk:
                if (RelayProtocol.TryReadStatisticsChunk(buffer, out var requestId, out var chunkIndex, out var chunkCount, out var payload))
                    HandleStatisticsChunk(requestId, chunkIndex, chunkCount, payload);
                break;
            case RelayMessageType.DirectoryResult:
                if (RelayProtocol.TryReadDirectoryResult(buffer, out var resultStatus, out var resultVersion, out var message))
                    DirectoryResultReceived?.Invoke(resultStatus, resultVersion, message);
                break;
            case RelayMessageType.DirectorySnapshotBegin:
                // Snapshots are limited to 64 nets. A new Begin replaces any partial snapshot,
                // which drops whatever it had gathered.
                if (RelayProtocol.TryReadDirectorySnapshotBegin(buffer, out var beginVersion, out var initialized, out var netCount) &&
                    netCount is >= 0 and <= 64)
                    _directory = new DirectoryAssembly(beginVersion, initialized, netCount);
                break;
            case RelayMessageType.DirectorySnapshotNet:
                if (RelayProtocol.TryReadDirectorySnapshotNet(buffer, out var netVersion, out var netIndex, out var directoryNet))
                    _directory?.AddNet(netVersion, netIndex, directoryNet);
                break;
            case RelayMessageType.DirectorySnapshotNetChunk:
                if (RelayProtocol.TryReadDirectorySnapshotNetChunk(buffer, out var chunkVersion, out var chunkNetIndex,
                        out var netChunkIndex, out var netChunkCount, out var chunkNet))
                    _directory?.AddChunk(chunkVersion, chunkNetIndex, netChunkIndex, netChunkCount, chunkNet);
                break;
            case RelayMessageType.DirectorySnapshotOfficers:
                // Officers are accepted only for the snapshot version being assembled.
                if (RelayProtocol.TryReadDirectorySnapshotOfficers(buffer, out var officerVersion, out var officers) &&
                    _directory?.Version == officerVersion)
                    _directory.Officers = officers;
                break;
            case RelayMessageType.DirectorySnapshotEnd:
                if (RelayProtocol.TryReadDirectorySnapshotEnd(buffer, out var endVersion))
                    HandleDirectoryEnd(endVersion);
                break;
            case RelayMessageType.VideoPublishWake:
            case RelayMessageType.VideoControl:
            case RelayMessageType.VideoFrame:
                // The whole datagram, prefix included, is passed on untouched.
                VideoDatagramReceived?.Invoke(type, buffer);
                break;
        }
    }

    private static string RejectText(RelayRejectReason reason) => reason switch
    {
        RelayRejectReason.BadRoom => "ROOM KEY REJECTED",
        RelayRejectReason.Full => "RELAY FULL",
        RelayRejectReason.NameInUse => "CALLSIGN IN USE",
        _ => "REGISTER REJECTED",
    };

    private void HandlePeerLeft(Guid peerId)
    {
        _peers.TryRemove(peerId, out _);
        if (_streams.TryRemove(peerId, out var stream))
            RetireStream(stream);
        // Works on a snapshot of the sender's keys. `TryRemove` competes with `ExpireTalking`, so
        // exactly one of them raises the talking-off event for each key.
        foreach (var key in _talking.Keys.Where(key => key.Sender == peerId).ToList())
        {
            if (_talking.TryRemove(key, out _))
                TalkingChanged?.Invoke(key.Sender, key.Net, false);
        }
        PeerLeft?.Invoke(peerId);
    }

    private void HandleVoice(byte[] buffer)
    {
        // The relay's echo of this client's own voice is dropped.
        if (!RelayProtocol.TryReadRelayVoice(buffer, out var senderId, out var netId, out var sequence, out _, out var flags, out var payload) ||
            senderId == _clientId)
            return;
        byte[] opus;
        if ((flags & RelayProtocol.FlagEncrypted) != 0)
        {
            // The plain buffer is sized to the payload minus 28 bytes. A shorter payload gives an
            // empty buffer, and `TryOpen` fails.
            var plain = new byte[Math.Max(0, payload.Length - SealOverheadBytes)];
            if (!TryOpen(payload, plain, out _))
            {
                Interlocked.Increment(ref _decryptErrors);
                return;
            }
            opus = plain;
        }
        else
        {
            // Copied into its own array because the jitter buffer keeps the packet after this call
            // returns.
            opus = payload.ToArray();
        }
        if (opus.Length == 0) return;

        RemoteVoicePacketReceived?.Invoke();
        var now = Environment.TickCount64;
        var key = (senderId, netId);
        // A successful add marks the first packet after silence and raises talking on; otherwise
        // only the timestamp is refreshed.
        if (_talking.TryAdd(key, now))
            TalkingChanged?.Invoke(senderId, netId, true);
        else
            _talking[key] = now;

        // One stream per sender across all nets; each frame carries its net id into `MixTick` for
        // volume and pan.
        var stream = _streams.GetOrAdd(senderId, _ => new RemoteStream());
        lock (stream)
            stream.Buffer.Push(sequence, netId, opus);
    }

    private void HandleTelemetry(byte[] buffer)
    {
        if (!RelayProtocol.TryReadRelayTelemetry(buffer, out var senderId, out var payload)) return;
        // A payload that fails to decrypt is then parsed as plain.
        Span<byte> plain = stackalloc byte[RelayProtocol.MaxPayloadBytes];
        // Like the relay, a payload that does not decrypt is tried as plain text.
        var parsed = TryOpen(payload, plain, out var length)
            ? RelayTelemetryWire.TryRead(plain[..length], out var telemetry)
            : RelayTelemetryWire.TryRead(payload, out telemetry);
        // A record that parses neither way is counted as a decrypt error.
        if (!parsed)
        {
            Interlocked.Increment(ref _decryptErrors);
            return;
        }
        Interlocked.Increment(ref _telemetryReceived);
        TelemetryReceived?.Invoke(senderId, telemetry);
    }

    private void HandleStatisticsChunk(uint requestId, ushort chunkIndex, ushort chunkCount, byte[] payload)
    {
        var now = Environment.TickCount64;
        // Partial assemblies older than ten seconds are dropped before the new chunk is handled.
        foreach (var stale in _statistics.Where(entry => now - entry.Value.StartedTicks > 10_000).Select(entry => entry.Key).ToList())
            _statistics.Remove(stale);
        // A new request, or a chunk count different from the stored one, starts a fresh assembly
        // and discards earlier parts.
        if (!_statistics.TryGetValue(requestId, out var assembly) || assembly.Parts.Length != chunkCount)
            _statistics[requestId] = assembly = new StatisticsAssembly(new byte[chunkCount][], now);
        // A repeated chunk simply overwrites the earlier copy.
        assembly.Parts[chunkIndex] = payload;
        if (assembly.Parts.Any(part => part is null)) return;
        _statistics.Remove(requestId);

        // The parts are joined in index order, gunzipped and decoded as UTF-8 JSON text.
        using var compressed = new MemoryStream(assembly.Parts.SelectMany(part => part!).ToArray());
        using var gzip = new GZipStream(compressed, CompressionMode.Decompress);
        using var reader = new StreamReader(gzip, System.Text.Encoding.UTF8);
        string json;
        try
        {
            json = reader.ReadToEnd();
        }
        catch (InvalidDataException ex)
        {
            App.Log("RELAY STATISTICS", ex);
            return;
        }
        StatisticsReceived?.Invoke(json);
    }

    /// <summary>
    /// A complete snapshot is raised and acknowledged. One with a lost part is dropped unacknowledged,
    /// so the relay sends it again.
    /// </summary>
    private void HandleDirectoryEnd(uint version)
    {
        var assembly = _directory;
        // An End for another version is ignored, and the current assembly is kept.
        if (assembly is null || assembly.Version != version) return;
        // Cleared before building, so an incomplete snapshot is discarded without an ack.
        _directory = null;
        var snapshot = assembly.Build();
        if (snapshot is null) return;
        DirectoryReceived?.Invoke(snapshot);
        var token = _token;
        if (token == 0) return;
        Span<byte> data = stackalloc byte[16];
        // The ack goes out only after `DirectoryReceived` has run.
        SendWritten(data, RelayProtocol.WriteDirectoryAck(data, token, version));
    }

    // ── Audio ────────────────────────────────────────────────────────────────

    private void StartAudio()
    {
        StartCapture();
        StartPlayback();
        // The mixer runs even if both devices failed to open. It still drains the jitter buffers
        // and expires talking flags.
        _mixerRunning = true;
        _mixerThread = new Thread(MixerLoop) { IsBackground = true, Name = "Relay voice mixer" };
        _mixerThread.Start();
    }

    private void StopAudio()
    {
        _mixerRunning = false;
        var mixer = _mixerThread;
        _mixerThread = null;
        // Joining is skipped on the mixer's own thread, and the wait is capped at 500 ms.
        if (mixer != null && mixer != Thread.CurrentThread)
            mixer.Join(500);
        lock (_audioLock)
        {
            StopCaptureLocked();
            StopPlaybackLocked();
        }
        // Leftover samples are cleared so the next session does not start with stale audio.
        _output.ClearBuffer();
    }

    private void StartCapture()
    {
        lock (_audioLock)
        {
            // Any earlier microphone is released first, so changing the device replaces it.
            StopCaptureLocked();
            MicrophonePcmSource? mic = null;
            try
            {
                mic = new MicrophonePcmSource(_captureDeviceId);
                mic.UpdateProcessing(_micGain, _micAutoGain, _autoFixSilentStereo);
                mic.FrameReady += OnCaptureFrame;
                mic.Start();
                // Assigned only after `Start` succeeds. A failure leaves `_mic` null, so nothing
                // is sent while the network side keeps working.
                _mic = mic;
            }
            catch (Exception ex)
            {
                App.Log("VOICE MIC", ex);
                mic?.Dispose();
            }
        }
    }

    private void StopCaptureLocked()
    {
        if (_mic is null) return;
        _mic.FrameReady -= OnCaptureFrame;
        _mic.Dispose();
        _mic = null;
    }

    private void StartPlayback()
    {
        lock (_audioLock)
        {
            StopPlaybackLocked();
            // With playback disabled no player exists, and `MixTick` then writes nothing.
            if (!_playbackEnabled) return;
            MMDevice? device = null;
            try
            {
                var builder = new WasapiPlayerBuilder().WithSharedMode().WithLowLatency(true);
                if (_renderDeviceId != null)
                {
                    using var enumerator = new MMDeviceEnumerator();
                    // The enumerator is disposed at the end of this block. The device stays alive
                    // with the player and is disposed in `StopPlaybackLocked`.
                    device = enumerator.GetDevice(_renderDeviceId);
                    builder = builder.WithDevice(device);
                }
                var player = builder.Build();
                // Every player reads the same `_output` buffer, so a device change needs no mixer
                // change.
                player.Init(_output);
                player.Play();
                _player = player;
                _renderDevice = device;
            }
            catch (Exception ex)
            {
                App.Log("VOICE PLAYBACK", ex);
                device?.Dispose();
            }
        }
    }

    private void StopPlaybackLocked()
    {
        try
        {
            // Errors while stopping are logged, but the fields are still cleared below.
            _player?.Stop();
            _player?.Dispose();
        }
        catch (Exception ex)
        {
            App.Log("VOICE PLAYBACK", ex);
        }
        _player = null;
        _renderDevice?.Dispose();
        _renderDevice = null;
    }

    /// <summary>
    /// One 20 ms microphone frame: meter and voice-activation gates first, then, when any net is
    /// keyed, one Opus packet sealed once and sent to each keyed net.
    /// </summary>
    internal void OnCaptureFrame(short[] pcm, double rms)
    {
        // The meter is raised on every frame, even when nothing is sent.
        var level = MeterLevel(rms);
        InputLevelChanged?.Invoke(level);
        // A copy, so nets from open voice-activation gates can be added without changing the
        // push-to-talk list.
        var nets = new HashSet<uint>(_transmitNets);
        List<(uint Net, bool Open)>? voxChanges = null;
        var now = Environment.TickCount64;
        lock (_voxLock)
        {
            foreach (var (netId, gate) in _voxGates)
            {
                if (!gate.Enabled) continue;
                var open = gate.Open;
                // For example, threshold 0.33 and level 0.4 open the gate and hold it until 400 ms
                // after this frame.
                if (level >= gate.Threshold)
                {
                    open = true;
                    gate.HoldUntilTicks = now + VoxHangoverMs;
                }
                else if (now > gate.HoldUntilTicks)
                {
                    // The gate closes only once the hold has passed, so levels briefly under the
                    // threshold keep it open.
                    open = false;
                }
                if (open != gate.Open)
                {
                    gate.Open = open;
                    (voxChanges ??= []).Add((netId, open));
                }
                // An open gate transmits on its net even when push-to-talk does not key it.
                if (open) nets.Add(netId);
            }
        }
        // Events are raised after `_voxLock` is released, so handlers can call
        // `SetVoiceActivation`.
        if (voxChanges != null)
        {
            foreach (var (netId, open) in voxChanges)
                VoiceActivationStateChanged?.Invoke(netId, open);
        }

        var token = _token;
        // Nothing is encoded when no net is keyed or there is no token. The encoder state and
        // sequence advance only for frames that are sent.
        if (nets.Count == 0 || token == 0) return;
        Span<byte> sealedPayload = stackalloc byte[VoiceFormat.MaxPayloadBytes];
        int sealedLength;
        uint sequence;
        // Encoding, sealing and taking the sequence share one lock, so sequence order matches
        // encode order.
        lock (_encoderLock)
        {
            if (_encoder.Encode(pcm) <= 0) return;
            sealedLength = Seal(_encoder.Encoded, sealedPayload);
            sequence = _sequence++;
        }
        if (sealedLength <= 0) return;
        Span<byte> data = stackalloc byte[RelayProtocol.MaxDatagramBytes];
        foreach (var netId in nets)
        {
            // Each net gets the same sealed payload and sequence. The timestamp is sequence times
            // `Samples`; for example, frame 10 is stamped 10 × `Samples`.
            var length = RelayProtocol.WriteClientVoice(data, token, netId, sequence, sequence * (uint)Samples,
                RelayProtocol.FlagEncrypted, sealedPayload[..sealedLength]);
            SendWritten(data, length);
        }
    }

    /// <summary>
    /// Maps RMS to the 0–1 meter scale over -60..0 dBFS, e.g. RMS 0.01 (-40 dBFS) gives 0.33.
    /// Voice-activation thresholds are on the same scale.
    /// </summary>
    internal static double MeterLevel(double rms) =>
        rms <= 0 ? 0 : Math.Clamp((20 * Math.Log10(rms) + 60) / 60, 0, 1);

    private void MixerLoop()
    {
        var clock = Stopwatch.StartNew();
        long done = 0;
        while (_mixerRunning)
        {
            // Frames due are counted from the stopwatch, so sleep jitter does not drift the clock.
            // After a stall of 300 ms with 20 ms frames, 15 frames are behind; since that exceeds
            // 10, done becomes due − 1 and only one frame is mixed.
            var due = clock.ElapsedMilliseconds / FrameMs;
            // After a stall (suspend, debugger) skip ahead instead of bursting many frames.
            if (due - done > 10) done = due - 1;
            while (done < due && _mixerRunning)
            {
                try
                {
                    MixTick();
                }
                catch (Exception ex)
                {
                    App.Log("VOICE MIX", ex);
                }
                done++;
            }
            // A 5 ms sleep, shorter than a frame, checks the clock often.
            Thread.Sleep(5);
        }
    }

    /// <summary>
    /// Pulls one frame from every sender, applies receive AGC, player and net volume and net pan,
    /// sums into stereo and soft-limits. Talking flags age out here too.
    /// </summary>
    private void MixTick()
    {
        Array.Clear(_mix);
        var mixed = false;
        var agcEnabled = _receiveAgcEnabled;
        var agcLevel = agcEnabled ? _receiveAgcLevel : 1f;
        foreach (var (senderId, stream) in _streams)
        {
            uint netId;
            lock (stream)
            {
                // `Pop` chooses a real packet, forward error correction from the next packet, or
                // loss concealment. None means this sender has nothing to play yet.
                var kind = stream.Buffer.Pop(out netId, out var payload);
                if (kind == VoiceJitterBuffer.FrameKind.None) continue;
                try
                {
                    var decoded = kind switch
                    {
                        VoiceJitterBuffer.FrameKind.Packet => stream.Decoder.Decode(payload!, stream.Pcm),
                        VoiceJitterBuffer.FrameKind.Fec => stream.Decoder.DecodeFec(payload!, stream.Pcm),
                        _ => stream.Decoder.DecodeLost(stream.Pcm),
                    };
                    // A zero or negative decode result skips this sender for the tick.
                    if (decoded <= 0) continue;
                }
                catch (Exception)
                {
                    Interlocked.Increment(ref _decodeErrors);
                    continue;
                }
                // Converts 16-bit samples to floats in the range -1 to 1.
                for (int index = 0; index < Samples; index++)
                    stream.Mono[index] = stream.Pcm[index] / 32768f;
                // Per-sender AGC on the mono frame, given the frame length in seconds. The enabled
                // flag is passed in rather than skipping the call.
                stream.Agc.ProcessInPlace(stream.Mono, FrameMs / 1000f, agcEnabled);
            }

            // For example, AGC level 1.0, player volume 1.5 and net volume 0.5 give a gain of
            // 0.75.
            var gain = agcLevel
                       * (float)_playerVolumes.GetValueOrDefault(senderId, 1.0)
                       * (float)_netVolumes.GetValueOrDefault(netId, 1.0);
            var pan = _netPans.GetValueOrDefault(netId, AudioPanModes.Both);
            // Right silences the left channel and Left silences the right; Both, or any other
            // value, feeds both channels.
            var left = pan == AudioPanModes.Right ? 0f : gain;
            var right = pan == AudioPanModes.Left ? 0f : gain;
            for (int index = 0; index < Samples; index++)
            {
                _mix[index * 2] += stream.Mono[index] * left;
                _mix[index * 2 + 1] += stream.Mono[index] * right;
            }
            mixed = true;
        }
        // Talking flags age out on every tick, even when nothing was mixed.
        ExpireTalking();
        // Nothing is written without any sender or player; the player then reads silence through
        // `ReadFully`.
        if (!mixed || _player is null) return;
        // Limiting is applied after all senders are summed, so overlapping talkers do not push
        // samples past the output range.
        for (int index = 0; index < _mix.Length; index++)
            _mix[index] = SoftLimiter.Limit(_mix[index]);
        // Mixing runs on its own clock; dropping a frame when the device lags keeps delay bounded.
        if (_output.BufferedDuration.TotalMilliseconds < MaxOutputBufferMs)
            _output.AddSamples(MemoryMarshal.AsBytes(_mix.AsSpan()));
    }

    private void ExpireTalking()
    {
        var now = Environment.TickCount64;
        foreach (var entry in _talking)
        {
            if (now - entry.Value < TalkingTimeoutMs) continue;
            // Removes the entry only if its timestamp is unchanged, so a packet that refreshed it
            // meanwhile keeps the talker active.
            if (_talking.TryRemove(entry))
                TalkingChanged?.Invoke(entry.Key.Sender, entry.Key.Net, false);
        }
    }

    private void RetireStream(RemoteStream stream)
    {
        lock (stream)
        {
            // Adds the stream's counters to the retired totals before the decoder is freed, so
            // `GetStats` totals do not shrink.
            Interlocked.Add(ref _retiredLate, stream.Buffer.LatePackets);
            Interlocked.Add(ref _retiredLost, stream.Buffer.LostFrames);
            Interlocked.Add(ref _retiredFec, stream.Buffer.FecRecovered);
            Interlocked.Add(ref _retiredPlc, stream.Buffer.PlcFrames);
            stream.Decoder.Dispose();
        }
    }

    public void Dispose()
    {
        Disconnect();
        // The encoder is disposed under its lock, so a capture frame in progress finishes first.
        lock (_encoderLock)
            _encoder.Dispose();
    }

    /// <summary>One remote sender's playout state. Locked on itself.</summary>
    private sealed class RemoteStream
    {
        public VoiceJitterBuffer Buffer { get; } = new();
        public OpusVoiceDecoder Decoder { get; } = new();
        public VoiceAgcProcessor Agc { get; } = new(0.12f, 0.35f, 3f, 0.006f, 0.9f, 0.035f, 0.3f, 3f);
        /// <summary>
        /// Buffers reused on every tick; both are accessed under the stream's lock during decoding.
        /// </summary>
        public short[] Pcm { get; } = new short[Samples];
        public float[] Mono { get; } = new float[Samples];
    }

    private sealed class VoxGate
    {
        public bool Enabled;
        public double Threshold;
        public bool Open;
        /// <summary>
        /// Tick deadline in `TickCount64` milliseconds until which an open gate stays open without
        /// new loud frames.
        /// </summary>
        public long HoldUntilTicks;
    }

    /// <summary>
    /// Parts are indexed by chunk, and null marks a missing one. `StartedTicks` drives the
    /// ten-second expiry.
    /// </summary>
    private sealed record StatisticsAssembly(byte[]?[] Parts, long StartedTicks);

    /// <summary>One directory snapshot being put together from Begin, Net/NetChunk, Officers, End.</summary>
    private sealed class DirectoryAssembly(uint version, bool initialized, int netCount)
    {
        private readonly RelayDirectoryNet?[] _nets = new RelayDirectoryNet?[netCount];
        /// <summary>
        /// For each net index, the chunk indices received so far and the chunk count expected.
        /// </summary>
        private readonly Dictionary<int, (HashSet<byte> Received, byte Count)> _chunks = [];

        public uint Version { get; } = version;
        public List<Guid> Officers { get; set; } = [];

        public void AddNet(uint snapshotVersion, int index, RelayDirectoryNet net)
        {
            if (snapshotVersion != Version || index < 0 || index >= _nets.Length) return;
            _nets[index] = net;
            // A whole-net message replaces any chunk assembly in progress for that index.
            _chunks.Remove(index);
        }

        public void AddChunk(uint snapshotVersion, int index, byte chunkIndex, byte chunkCount, RelayDirectoryNet part)
        {
            if (snapshotVersion != Version || index < 0 || index >= _nets.Length || chunkCount == 0 || chunkIndex >= chunkCount) return;
            // The first chunk, a changed count, or a missing net starts over from a copy of this
            // chunk's header.
            if (!_chunks.TryGetValue(index, out var state) || state.Count != chunkCount || _nets[index] is null)
            {
                state = (new HashSet<byte>(), chunkCount);
                _chunks[index] = state;
                _nets[index] = part.CloneHeader();
            }
            // A repeated chunk index is ignored, so its members are never added twice.
            if (state.Received.Add(chunkIndex))
                _nets[index]!.Members.AddRange(part.Members ?? []);
        }

        public RelayDirectorySnapshot? Build()
        {
            // Returns null when any net is missing or any chunked net lacks chunks;
            // `HandleDirectoryEnd` then sends no ack.
            if (_nets.Any(net => net is null) || _chunks.Values.Any(state => state.Received.Count != state.Count))
                return null;
            var snapshot = new RelayDirectorySnapshot { Version = Version, Initialized = initialized };
            snapshot.Nets.AddRange(_nets!);
            snapshot.OfficerClientIds.AddRange(Officers);
            return snapshot;
        }
    }
}
