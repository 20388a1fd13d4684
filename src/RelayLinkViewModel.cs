/*
 * Links the comms panel's view model to a relay voice client. It takes the relay settings from the
 * comms model, connects, and keeps both sides in step afterwards. Client events are passed to the
 * UI dispatcher through OnUi and then into the comms model. Comms-model events such as
 * subscriptions, volumes, pans and shared-net edits go back to the client, and directory edits go
 * only when connected and allowed. A 500 ms timer refreshes stats and drives an auto-quality
 * controller that sets voice bitrate, FEC and refresh intervals. A second timer sends the local
 * player's telemetry, and session flags such as _connected, _isAdmin, _directorySnapshotReceived
 * and _seedSent are reset together on every disconnect path.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using dorvonix.Relay.Protocol;
using dorvonix.Services.Voice;

namespace dorvonix;

public sealed class RelayLinkViewModel : VoipObservable, IDisposable
{
    /// <summary>
    /// Status colours shared by every instance as statics, used for StatusBrush and the ducking
    /// badge and status properties.
    /// </summary>
    private static readonly System.Windows.Media.Brush Green = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x6A, 0xF7, 0xA0));
    private static readonly System.Windows.Media.Brush Amber = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xB4, 0x54));
    private static readonly System.Windows.Media.Brush Red = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x5B, 0x5B));
    private static readonly System.Windows.Media.Brush Muted = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x7E, 0xA1, 0x8D));
    
    /// <summary>
    /// Ducking badge backgrounds, built through FreezeBrush so they are frozen.
    /// </summary>
    private static readonly System.Windows.Media.Brush DuckActiveBg = FreezeBrush(59, 40, 16);
    private static readonly System.Windows.Media.Brush DuckEnabledBg = FreezeBrush(12, 29, 20);
    private static readonly System.Windows.Media.Brush DuckDisabledBg = FreezeBrush(8, 17, 13);

    /// <summary>
    /// A frozen WPF Freezable is immutable, so one static instance can be shared by all bindings
    /// and read from any thread.
    /// </summary>
    private static System.Windows.Media.Brush FreezeBrush(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
    private readonly PlatoonCommsViewModel _comms;
    private readonly RelayVoiceClient _client = new();
    private readonly GameAudioDucker _ducker = new();
    /// <summary>
    /// Ids added on PeerJoined and removed on PeerLeft; ClearRemoteTelemetry walks this set to
    /// remove every relay player from the comms model.
    /// </summary>
    private readonly HashSet<Guid> _knownPeers = [];
    private readonly DispatcherTimer _timer;
    private readonly DispatcherTimer _telemetryTimer;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Sampled for TotalProcessorTime to derive CPU percent in UpdateQuality; disposed in Dispose.
    /// </summary>
    private readonly Process _process = Process.GetCurrentProcess();
    /// <summary>
    /// Latest relay health report; its Dropped and SendErrors counters are compared against the
    /// _lastRelay* baselines to get per-window deltas.
    /// </summary>
    private RelayHealthInfo _relayHealth = RelayHealthInfo.Empty;
    /// <summary>
    /// Baselines for the current quality window, taken at its start and replaced at the end of each
    /// evaluated window.
    /// </summary>
    private TimeSpan _lastCpuTime;
    private DateTime _lastQualityUtc = DateTime.UtcNow;
    private long _lastQualityLate;
    private long _lastQualityPlc;
    private long _lastRelayDropped;
    private long _lastRelaySendErrors;
    /// <summary>
    /// Consecutive windows that measured worse or better than _qualityState; they give the
    /// controller its hysteresis.
    /// </summary>
    private int _qualityDownWindows;
    private int _qualityUpWindows;
    private QualityState _qualityState = QualityState.Optimal;
    private string _host;
    private string _portText;
    private string _room;
    private string _userName;
    private bool _isAdmin;
    private bool _adminRequired;
    private bool _connected;
    private bool _busy;
    private bool _autoQualityEnabled = true;
    private int _uiRefreshIntervalMs = 100;
    private string _autoQualityText = "AUTO: OPTIMAL";
    private AudioDeviceOption? _selectedCaptureDevice;
    private AudioDeviceOption? _selectedRenderDevice;
    private string _adminPassword = "";
    private string _statusText = "OFFLINE";
    private System.Windows.Media.Brush _statusBrush = Muted;
    private string _statsText = "NO LINK";
    private string _micText = "MIC OFF";
    private string _hintText = "HEADPHONES RECOMMENDED // PTT GATES EACH NET";
    /// <summary>
    /// Together with _seedSent, gates TrySeedSharedDirectory so a seed goes out at most once per
    /// session and only after a directory snapshot has arrived.
    /// </summary>
    private bool _directorySnapshotReceived;
    private bool _seedSent;
    private bool _isGameDetected;
    private bool _isGameDuckingActive;
    /// <summary>
    /// Last quality state and auto flag pushed by ApplyQuality; they start null so the first
    /// ApplyQuality call always applies.
    /// </summary>
    private QualityState? _appliedQualityState;
    private bool? _appliedAutoQualityEnabled;
    /// <summary>
    /// Nets the local player belongs to, keyed by Guid; these ids also feed GetSubscribedWireNets,
    /// so membership survives a reconnect.
    /// </summary>
    private readonly HashSet<Guid> _selfNetIds = [];
    /// <summary>
    /// Remembered net names, used by RetargetSelfNets to find a net again by name when its id is
    /// gone.
    /// </summary>
    private readonly Dictionary<Guid, string> _selfNetNames = [];
    /// <summary>
    /// Nets whose self-join the relay accepted in this session, so SendPendingSelfMembership does
    /// not send them twice.
    /// </summary>
    private readonly HashSet<Guid> _selfMembershipSent = [];
    /// <summary>
    /// While set, PumpTelemetry sends nothing.
    /// </summary>
    private bool _isDemoMode;

    /// <summary>
    /// Copies the relay settings out of the comms model, then subscribes both ways between the
    /// client and the comms model and starts both timers. RefreshAudioDevices runs before the
    /// client handlers are attached, and its device selection is passed straight to the client.
    /// </summary>
    public RelayLinkViewModel(PlatoonCommsViewModel comms)
    {
        _comms = comms;
        _host = comms.RelayHost;
        _portText = comms.RelayPort.ToString(CultureInfo.InvariantCulture);
        _room = comms.RelayRoom;
        // A blank saved relay name falls back to the local display name.
        _userName = string.IsNullOrWhiteSpace(comms.RelayName) ? comms.SelfDisplayName : comms.RelayName;
        _adminPassword = comms.RelayAdminPassword;
        _adminRequired = comms.HasSharedDirectory;
        // Falls back to the current thread's dispatcher when no WPF Application exists.
        _dispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        // The lambdas give the video model the live connection and admin state rather than a copy
        // taken now.
        Video = new LeaderVideoViewModel(_comms, _client, _dispatcher, () => _connected, () => _isAdmin);
        _lastCpuTime = _process.TotalProcessorTime;
        _lastQualityUtc = DateTime.UtcNow;
        RefreshAudioDevices();
        // Client status arrives off the UI thread; while a connect is in progress it is dropped,
        // so ToggleAsync alone sets the status text.
        _client.StatusChanged += status => OnUi(() =>
        {
            if (_busy)
                return;
            StatusText = status;
            // Relay loss tears the session down much like the disconnect branch of ToggleAsync. It
            // keeps "RELAY LOST" as the status text and clears the remembered self net ids.
            if (status == "RELAY LOST")
            {
                _client.Disconnect();
                IsConnected = false;
                StatusBrush = Red;
                MicText = "MIC OFF";
                IsAdmin = false;
                AdminRequired = _comms.HasSharedDirectory;
                _directorySnapshotReceived = false;
                _seedSent = false;
                _selfNetIds.Clear();
                _selfMembershipSent.Clear();
                _comms.SetSelfOnline(false);
                _comms.ClearRelayLinks();
                _comms.ResetInputLevel();
                _ducker.NotifyDisconnected();
                ClearRemoteTelemetry();
            }
        });
        // Every remote voice packet goes to the ducker directly, without OnUi, on whatever thread
        // the client raises it.
        _client.RemoteVoicePacketReceived += _ducker.NotifyVoiceActivity;
        _ducker.StateChanged += (detected, ducking) =>
            OnUi(() => UpdateDuckingState(detected, ducking));
        // Joins are tracked in _knownPeers so the player can be removed again when the session
        // ends.
        _client.PeerJoined += (id, name, nets) => OnUi(() =>
        {
            App.Log($"RELAY PEER JOIN {name} {id:N}");
            _knownPeers.Add(id);
            _comms.UpsertRelayPlayer(id, name, nets);
            RefreshStats();
        });
        _client.PeerLeft += id => OnUi(() =>
        {
            App.Log($"RELAY PEER LEFT {id:N}");
            _knownPeers.Remove(id);
            _comms.RemoveRelayPlayer(id);
            Video.OnPeerLeft(id);
            RefreshStats();
        });
        _client.TalkingChanged += (id, net, talking) => OnUi(() => _comms.SetRelayTalking(id, net, talking));
        _client.TelemetryReceived += (id, telemetry) => OnUi(() => _comms.UpdateRelayPlayerTelemetry(id, telemetry));
        _client.TelemetryBatchReceived += entries => OnUi(() => _comms.UpdateRelayPlayersVitals(entries));
        _client.TelemetryIdentityReceived += (id, ship, role, scHandle, scGeid, scVehicleId, location, qtDest, ctxFlags, shardHash, flightFlags, qtFuel, h2Fuel, qtProg, qtEta, threatFlags) => OnUi(() => _comms.UpdateRelayPlayerIdentity(id, ship, role, scHandle, scGeid, scVehicleId, location, qtDest, ctxFlags, shardHash, flightFlags, qtFuel, h2Fuel, qtProg, qtEta, threatFlags));
        // These are raised again on the UI thread for this view model's own subscribers; with no
        // subscriber they are dropped.
        _client.StarmapPinReceived += (action, pin) => OnUi(() => StarmapPinReceived?.Invoke(action, pin));
        _client.TacticalEventReceived += evt => OnUi(() => TacticalEventReceived?.Invoke(evt));
        _client.CargoRouteReceived += (action, route) => OnUi(() => CargoRouteReceived?.Invoke(action, route));
        _client.StatisticsReceived += json => OnUi(() => StatisticsReceived?.Invoke(json));
        // Health reports always update RelayHealthText, but stats are only refreshed while
        // connected.
        _client.RelayHealthReceived += health => OnUi(() =>
        {
            _relayHealth = health;
            Raise(nameof(RelayHealthText));
            if (_connected) RefreshStats();
        });
        _client.DirectoryReceived += snapshot => OnUi(() => HandleDirectorySnapshot(snapshot));
        _client.DirectoryResultReceived += (status, version, message) => OnUi(() => HandleDirectoryResult(status, version, message));
        _client.InputLevelChanged += level => OnUi(() => _comms.SetInputLevel(level));
        _client.VoiceActivationStateChanged += (netId, open) => OnUi(() => _comms.SetVoiceActivationOpen(netId, open));
        _comms.SubscriptionsChanged += OnSubscriptionsChanged;
        // Transmit nets, net volume and pan go to the client whether or not connected, so the
        // client already holds current values at connect time.
        _comms.TransmitNetsChanged += nets => _client.SetTransmitNets(nets);
        _comms.NetVolumeChanged += (netId, volume) => _client.SetNetVolume(netId, volume);
        _comms.NetPanChanged += (netId, pan) => _client.SetNetPan(netId, pan);
        _comms.PlayerVolumeChanged += OnPlayerVolumeChanged;
        _comms.AudioProcessingSettingsChanged += ApplyAudioProcessingSettings;
        ApplyAudioProcessingSettings();
        _client.SetPlayerVolumes(_comms.GetPlayerVolumes());
        // Voice-activation edits are only sent while connected; on connect
        // PushVoiceActivationSettings sends every net's state.
        _comms.VoiceActivationChanged += net =>
        {
            if (_connected)
                _client.SetVoiceActivation(net.WireId, net.IsVoiceActivated, net.VoiceActivationThreshold);
        };
        _comms.SharedNetChanged += net =>
        {
            // Reads as !_connected || (!_isAdmin && !IsOfficer): edits are sent only when
            // connected and the user is admin or officer.
            if (!_connected || !_isAdmin && !IsOfficer) return;
            var wire = _comms.BuildSharedNet(net);
            // A built net with an empty Guid or a blank name is never sent.
            if (wire.Id == Guid.Empty || string.IsNullOrWhiteSpace(wire.Name)) return;
            _client.SendDirectoryUpsert(wire);
        };
        _comms.SharedNetDeleted += netId =>
        {
            if (!_connected || !_isAdmin && !IsOfficer) return;
            // The id must parse as a non-empty Guid or the delete is dropped.
            if (Guid.TryParse(netId, out var id) && id != Guid.Empty)
                _client.SendDirectoryDelete(id);
        };
        _comms.PrioritySpeakerChanged += net =>
        {
            if (!_connected) return;
            // Besides admin and officer, the net's own leader may change its priority speaker.
            if (!_isAdmin && !IsOfficer && !net.IsSelfLeader) return;
            if (Guid.TryParse(net.Id, out var id) && id != Guid.Empty)
                _client.SendDirectoryPrioritySpeaker(id, net.PrioritySpeaker);
        };
        _comms.AllowMemberVideoChanged += net =>
        {
            if (!_connected) return;
            // Same rights as the priority-speaker handler: admin, officer or the net's own leader.
            if (!_isAdmin && !IsOfficer && !net.IsSelfLeader) return;
            if (Guid.TryParse(net.Id, out var id) && id != Guid.Empty)
                _client.SendDirectoryMemberVideo(id, net.AllowMemberVideo);
        };
        _comms.PropertyChanged += (_, e) =>
        {
            // Only HasSharedDirectory changes matter here, because CanManageNets and the
            // properties built on it read it.
            if (e.PropertyName != nameof(PlatoonCommsViewModel.HasSharedDirectory))
                return;
            // AdminRequired only follows the shared-directory flag while offline; once connected,
            // the admin login result sets it.
            if (!_connected)
                AdminRequired = _comms.HasSharedDirectory;
            Raise(nameof(CanManageNets));
            _comms.SetAdminMode(_isAdmin);
            Raise(nameof(IsViewOnly));
            Raise(nameof(CanAddNet));
            Raise(nameof(CanMoveSelf));
        };
        // Stats refresh every 500 ms. UpdateQuality needs at least one second between windows, so
        // quality is evaluated on about every other tick.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _timer.Tick += (_, _) => RefreshStats();
        _timer.Start();
        // Sends own telemetry every second; ApplyQuality slows this to two seconds in Constrained
        // and Critical.
        _telemetryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _telemetryTimer.Tick += (_, _) => PumpTelemetry();
        _telemetryTimer.Start();
    }

    public string Host { get => _host; set => Set(ref _host, value); }
    public string PortText { get => _portText; set => Set(ref _portText, value); }
    /// <summary>
    /// Null becomes an empty string for Room and UserName; Host and PortText are stored as given.
    /// </summary>
    public string Room { get => _room; set => Set(ref _room, value ?? ""); }
    public string UserName { get => _userName; set => Set(ref _userName, value ?? ""); }
    public string AdminPassword
    {
        get => _adminPassword;
        set
        {
            var next = value ?? "";
            // Written back to the comms model only when the value actually changed.
            if (Set(ref _adminPassword, next))
                _comms.RelayAdminPassword = next;
        }
    }
    public AudioDeviceOption? SelectedCaptureDevice
    {
        get => _selectedCaptureDevice;
        set
        {
            // On a change, the choice is saved as an id in the comms model, where an empty id
            // means system default, and passed to the client.
            if (!Set(ref _selectedCaptureDevice, value))
                return;
            _comms.CaptureDeviceId = value?.Id ?? "";
            _client.SetCaptureDevice(value?.Id);
        }
    }

    public AudioDeviceOption? SelectedRenderDevice
    {
        get => _selectedRenderDevice;
        set
        {
            if (!Set(ref _selectedRenderDevice, value))
                return;
            _comms.RenderDeviceId = value?.Id ?? "";
            _client.SetRenderDevice(value?.Id);
        }
    }

    public ObservableCollection<AudioDeviceOption> CaptureDevices { get; } = [];
    public ObservableCollection<AudioDeviceOption> RenderDevices { get; } = [];

    /// <summary>
    /// Rebuilds both lists with a "SYSTEM DEFAULT" entry with an empty id at index 0. A saved id
    /// that no longer matches any device falls back to that entry, and index 0 always exists even
    /// when enumeration found nothing.
    /// </summary>
    public void RefreshAudioDevices()
    {
        var captureDevices = EnumerateDevices(NAudio.CoreAudioApi.DataFlow.Capture);
        var renderDevices = EnumerateDevices(NAudio.CoreAudioApi.DataFlow.Render);

        CaptureDevices.Clear();
        CaptureDevices.Add(new AudioDeviceOption("", "SYSTEM DEFAULT"));
        foreach (var d in captureDevices)
            CaptureDevices.Add(d);

        RenderDevices.Clear();
        RenderDevices.Add(new AudioDeviceOption("", "SYSTEM DEFAULT"));
        foreach (var d in renderDevices)
            RenderDevices.Add(d);

        SelectedCaptureDevice = CaptureDevices.FirstOrDefault(d => string.Equals(d.Id, _comms.CaptureDeviceId, StringComparison.Ordinal))
                               ?? CaptureDevices[0];
        SelectedRenderDevice = RenderDevices.FirstOrDefault(d => string.Equals(d.Id, _comms.RenderDeviceId, StringComparison.Ordinal))
                               ?? RenderDevices[0];
    }

    /// <summary>
    /// Lists only Active endpoints and disposes each device after reading it. A device that fails
    /// to read is logged and skipped. If enumeration itself fails, the error is logged and whatever
    /// was collected, possibly nothing, is returned.
    /// </summary>
    private static List<AudioDeviceOption> EnumerateDevices(NAudio.CoreAudioApi.DataFlow flow)
    {
        var result = new List<AudioDeviceOption>();
        try
        {
            using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            foreach (var device in enumerator.EnumerateAudioEndPoints(flow, NAudio.CoreAudioApi.DeviceState.Active))
            {
                using (device)
                {
                    try { result.Add(new AudioDeviceOption(device.ID, device.FriendlyName)); }
                    catch (Exception ex) { App.Log("AUDIO DEVICE", ex); }
                }
            }
        }
        catch (Exception ex) { App.Log("AUDIO DEVICES", ex); }
        return result;
    }

    /// <summary>
    /// Setting it pushes admin mode to the comms model and raises every permission property that
    /// depends on it.
    /// </summary>
    public bool IsAdmin
    {
        get => _isAdmin;
        private set
        {
            if (!Set(ref _isAdmin, value)) return;
            _comms.SetAdminMode(_isAdmin);
            Raise(nameof(IsViewOnly));
            Raise(nameof(CanManageNets));
            Raise(nameof(CanAddNet));
            Raise(nameof(CanMoveSelf));
        }
    }

    /// <summary>
    /// True means nets can only be managed with admin or officer rights; false allows local
    /// management when there is no shared directory.
    /// </summary>
    public bool AdminRequired
    {
        get => _adminRequired;
        private set
        {
            if (!Set(ref _adminRequired, value)) return;
            _comms.SetAdminMode(_isAdmin);
            Raise(nameof(IsViewOnly));
            Raise(nameof(CanManageNets));
            Raise(nameof(CanAddNet));
        }
    }

    /// <summary>
    /// Connected, not admin, and unable to manage nets.
    /// </summary>
    public bool IsViewOnly => _connected && !_isAdmin && !CanManageNets;
    public bool IsDisconnected => !_connected;
    public bool CanAddNet => _connected && CanManageNets;
    /// <summary>
    /// Only non-admin users move themselves; admins move players through other paths.
    /// </summary>
    public bool CanMoveSelf => _connected && !_isAdmin;
    public bool IsOfficer => _connected && _comms.IsSelfOfficer;
    public bool CanMovePlayers => CanManageNets || IsOfficer;

    /// <summary>
    /// Example: connected, not admin, not officer, with AdminRequired false and no shared
    /// directory, gives true (local net mode). During a connect AdminRequired is true, so this is
    /// false until the admin login answers.
    /// </summary>
    public bool CanManageNets => _isAdmin || IsOfficer || (!_adminRequired && !_comms.HasSharedDirectory);

    /// <summary>
    /// Setting it also marks the local player online or offline in the comms model and raises every
    /// property that depends on _connected.
    /// </summary>
    public bool IsConnected
    {
        get => _connected;
        private set
        {
            if (!Set(ref _connected, value)) return;
            Raise(nameof(ConnectButtonText));
            Raise(nameof(CanEditConfig));
            _comms.SetSelfOnline(value);
            _comms.SetAdminMode(_isAdmin);
            Raise(nameof(IsViewOnly));
            Raise(nameof(IsOfficer));
            Raise(nameof(CanMovePlayers));
            Raise(nameof(CanManageNets));
            Raise(nameof(IsDisconnected));
            Raise(nameof(CanAddNet));
            Raise(nameof(CanMoveSelf));
        }
    }

    public bool IsBusy
    {
        get => _busy;
        private set
        {
            if (!Set(ref _busy, value)) return;
            Raise(nameof(ConnectButtonText));
            Raise(nameof(CanEditConfig));
        }
    }

    public bool CanEditConfig => !_connected && !_busy;
    /// <summary>
    /// Busy wins over connected, so the button shows "CONNECTING..." during the whole connect.
    /// </summary>
    public string ConnectButtonText => _busy ? "CONNECTING..." : _connected ? "DISCONNECT" : "CONNECT";
    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }
    public System.Windows.Media.Brush StatusBrush { get => _statusBrush; private set => Set(ref _statusBrush, value); }
    public string StatsText { get => _statsText; private set => Set(ref _statsText, value); }
    /// <summary>
    /// Shows a dash whenever disconnected, whatever the last health report held.
    /// </summary>
    public string RelayHealthText => _connected
        ? $"RELAY {_relayHealth.Clients} CLIENTS // {_relayHealth.ActiveSpeakers} ACTIVE // {_relayHealth.KbpsOut:F1} KBPS // {_relayHealth.VoiceOutPerSec:F1} VOICE/S // {_relayHealth.TelemetryOutPerSec:F1} TLM/S"
        : "—";

    /// <summary>
    /// Turning auto quality off forces Optimal settings and shows "AUTO: OFF". Turning it on first
    /// takes new CPU, loss and relay baselines, so the first window does not count what happened
    /// while it was off. ApplyQuality runs in both cases because the applied auto flag differs.
    /// </summary>
    public bool AutoQualityEnabled
    {
        get => _autoQualityEnabled;
        set
        {
            if (!Set(ref _autoQualityEnabled, value))
                return;
            if (!value)
            {
                AutoQualityText = "AUTO: OFF";
                _qualityState = QualityState.Optimal;
                ApplyQuality(_qualityState);
            }
            else
            {
                _lastQualityUtc = DateTime.UtcNow;
                _lastCpuTime = _process.TotalProcessorTime;
                _lastQualityLate = _client.GetStats().LatePackets;
                _lastQualityPlc = _client.GetStats().PlcFrames;
                _lastRelayDropped = _relayHealth.Dropped;
                _lastRelaySendErrors = _relayHealth.SendErrors;
                _qualityState = QualityState.Optimal;
                ApplyQuality(_qualityState);
            }
        }
    }
    public int UiRefreshIntervalMs { get => _uiRefreshIntervalMs; private set => Set(ref _uiRefreshIntervalMs, value); }
    public string AutoQualityText { get => _autoQualityText; private set => Set(ref _autoQualityText, value); }
    public string MicText { get => _micText; private set => Set(ref _micText, value); }
    public string HintText { get => _hintText; private set => Set(ref _hintText, value); }

    /// <summary>
    /// Disconnects when connected and connects otherwise; a second call while a connect is in
    /// progress does nothing.
    /// </summary>
    public async Task ToggleAsync()
    {
        if (_connected)
        {
            _client.Disconnect();
            _ducker.NotifyDisconnected();
            ClearRemoteTelemetry();
            _comms.SetSelfOnline(false);
            _comms.ClearRelayLinks();
            IsAdmin = false;
            AdminRequired = _comms.HasSharedDirectory;
            _directorySnapshotReceived = false;
            _seedSent = false;
            IsConnected = false;
            StatusText = "OFFLINE"; StatusBrush = Muted; StatsText = "NO LINK"; MicText = "MIC OFF";
            _comms.ResetInputLevel();
            _selfMembershipSent.Clear();
            return;
        }

        if (_busy)
            return;
        // PortText is checked first, so it must hold a valid port even when Host carries its own
        // port.
        if (!int.TryParse(PortText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
        {
            StatusText = "BAD PORT"; StatusBrush = Red;
            return;
        }
        var host = Host.Trim();
        var portText = PortText.Trim();
        // A trailing ":port" in Host overrides PortText. Example: Host "myhost:7000" with PortText
        // "5000" becomes host "myhost", port 7000, and PortText "7000".
        var colon = host.LastIndexOf(':');
        if (colon > 0 && colon < host.Length - 1 &&
            int.TryParse(host[(colon + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var embeddedPort) &&
            embeddedPort is > 0 and <= 65535)
        {
            host = host[..colon].Trim();
            port = embeddedPort;
            portText = embeddedPort.ToString(CultureInfo.InvariantCulture);
        }
        Host = host;
        PortText = portText;
        if (string.IsNullOrWhiteSpace(Room))
        {
            StatusText = "ROOM KEY REQUIRED"; StatusBrush = Red;
            return;
        }

        // The room key is trimmed and upper-cased, so keys differing only in case join the same
        // room.
        var room = Room.Trim().ToUpperInvariant();
        var name = string.IsNullOrWhiteSpace(UserName) ? _comms.SelfDisplayName : UserName.Trim();
        // The name is capped at 24 characters and the wire name at 32. Example: a 24-character
        // name plus " #" plus a 7-character label is 33 characters and is cut to 32.
        if (name.Length > 24) name = name[..24];
        var wireName = name;
        if (PlatoonCommsViewModel.HasInstanceLabel)
        {
            wireName = name + " #" + PlatoonCommsViewModel.InstanceLabel;
            if (wireName.Length > 32) wireName = wireName[..32];
        }
        // AdminRequired is true during the connect, so CanManageNets stays false until the admin
        // login answers.
        IsBusy = true; StatusText = "CONNECTING..."; StatusBrush = Amber;
        AdminRequired = true;
        _directorySnapshotReceived = false;
        _seedSent = false;
        _selfMembershipSent.Clear();
        _selfNetIds.Clear();
        _selfNetNames.Clear();
        // Records by Guid and name which local nets contain the local player before connecting,
        // for later self-membership sends and retargeting.
        foreach (var net in _comms.Nets)
            if (net.Contains(_comms.SelfPlayer) && Guid.TryParse(net.Id, out var netId) && netId != Guid.Empty)
            {
                _selfNetIds.Add(netId);
                _selfNetNames[netId] = net.Name;
            }
        // The settings are saved to the comms model before the result is known, so they persist
        // even if the connect fails.
        _comms.RelayHost = host;
        _comms.RelayPort = port;
        _comms.RelayRoom = room;
        _comms.RelayName = name;
        var options = new RelayClientOptions(host, port, room, _comms.ClientId, wireName, true);
        // ConnectAsync returns null on success or an error text, which is shown as the status.
        var error = await _client.ConnectAsync(options, _comms.GetSelfWireNetIds(), CancellationToken.None);
        IsBusy = false;
        if (error != null)
        {
            _comms.SetSelfOnline(false);
            _comms.ClearRelayLinks();
            IsConnected = false;
            IsAdmin = false;
            AdminRequired = _comms.HasSharedDirectory;
            StatusText = error; StatusBrush = Red;
            // An error text containing "CALLSIGN IN USE" also sets a hint to pick another
            // callsign.
            if (error.Contains("CALLSIGN IN USE", StringComparison.Ordinal))
                HintText = "THAT CALLSIGN IS ALREADY ONLINE // CHOOSE A DIFFERENT CALLSIGN";
            MicText = "MIC OFF";
            _comms.ResetInputLevel();
            return;
        }

        // Session key made of the lower-cased host, the port and the hex form of the room hash, so
        // the raw room key is not part of it.
        var serverEndpoint = $"{host.ToLowerInvariant()}:{port}:{Convert.ToHexString(RelayProtocol.HashRoom(room))}";
        _knownPeers.Clear();
        _selfMembershipSent.Clear();
        _directorySnapshotReceived = false;
        _seedSent = false;
        // Clears video state left from any earlier session before the new one starts.
        Video.OnRelayDisconnected();
        _comms.PrepareForServerJoin();
        _relayHealth = RelayHealthInfo.Empty;
        Raise(nameof(RelayHealthText));
        ResetQuality();
        // Must come before the pushes below, since PushVoiceActivationSettings,
        // SendPendingSelfMembership, TrySeedSharedDirectory and RefreshStats return early while
        // disconnected.
        IsConnected = true;
        _comms.SetSelfOnline(true);
        StatusText = "CONNECTED"; StatusBrush = Green;
        ServerSessionStarted?.Invoke(serverEndpoint);
        _client.SetSubscribedNets(GetSubscribedWireNets());
        _client.SetNetVolumes(_comms.GetNetVolumes());
        _client.SetNetPans(_comms.GetNetPans());
        _client.SetPlayerVolumes(_comms.GetPlayerVolumes());
        ApplyAudioProcessingSettings();
        PushVoiceActivationSettings();
        // Asks for the directory, starmap pins, cargo routes and statistics; their answers arrive
        // later through client events.
        _client.RequestDirectory();
        _client.SendStarmapPin(RelayStarmapPinAction.SnapshotRequest, default);
        _client.SendCargoRoute(RelayCargoRouteAction.SnapshotRequest, default);
        _client.SendStatisticsRequest();
        // Until the login answers, the user is treated as non-admin with admin required.
        IsAdmin = false;
        AdminRequired = true;
        var admin = await _client.LoginAdminAsync(AdminPassword ?? "", CancellationToken.None);
        // Disabled sets AdminRequired false, which permits local net mode; only Admin sets
        // IsAdmin.
        AdminRequired = admin != RelayAdminResult.Disabled;
        IsAdmin = admin == RelayAdminResult.Admin;
        switch (admin)
        {
            case RelayAdminResult.Admin:
                StatusText = "CONNECTED // ADMIN";
                StatusBrush = Green;
                HintText = "ADMIN CONNECTED // SHARED NET CONTROL";
                // Seeds only if a directory snapshot has already arrived; otherwise
                // HandleDirectorySnapshot tries again.
                TrySeedSharedDirectory();
                break;
            case RelayAdminResult.Disabled:
                StatusText = "CONNECTED // ADMIN DISABLED";
                StatusBrush = Amber;
                HintText = "RELAY ADMIN DISABLED // LOCAL NET MODE";
                break;
            default:
                StatusText = "CONNECTED";
                StatusBrush = Green;
                HintText = "ENTER THE RELAY ADMIN PASSWORD TO MANAGE NETS";
                break;
        }

        // Sends any self-joins that can go now, then sends telemetry and refreshes stats at once
        // instead of waiting for the timers.
        SendPendingSelfMembership();
        PumpTelemetry();
        RefreshStats();
    }

    private void OnSubscriptionsChanged()
    {
        if (!_connected)
            return;
        // The subscribed nets and voice-activation states are resent together whenever
        // subscriptions change.
        _client.SetSubscribedNets(GetSubscribedWireNets());
        PushVoiceActivationSettings();
    }

    /// <summary>
    /// Sends every net's voice-activation state, not only the ones that changed.
    /// </summary>
    private void PushVoiceActivationSettings()
    {
        if (!_connected)
            return;
        _client.SetVoiceActivationStates(_comms.Nets.Select(n => (n.WireId, n.IsVoiceActivated, n.VoiceActivationThreshold)));
    }

    /// <summary>
    /// Union of the comms model's own wire ids and the wire ids of nets whose Guid is in
    /// _selfNetIds; the HashSet removes duplicates. Example: comms gives {3}, and the remembered
    /// nets carry wire ids 3 and 5, giving {3, 5}.
    /// </summary>
    private IReadOnlyList<uint> GetSubscribedWireNets()
    {
        var ids = new HashSet<uint>(_comms.GetSelfWireNetIds());
        foreach (var net in _comms.Nets)
        {
            if (Guid.TryParse(net.Id, out var guid) && _selfNetIds.Contains(guid))
                ids.Add(net.WireId);
        }
        return [.. ids];
    }

    /// <summary>
    /// Only applies with a shared directory. Skips nets already sent and nets not currently present
    /// in the comms model. A net is marked sent only when the send returns true, so a failed send
    /// is retried on the next call, such as after the next snapshot.
    /// </summary>
    private void SendPendingSelfMembership()
    {
        if (!_connected || !_comms.HasSharedDirectory)
            return;
        foreach (var netId in _selfNetIds)
        {
            if (_selfMembershipSent.Contains(netId))
                continue;
            if (!_comms.Nets.Any(n => Guid.TryParse(n.Id, out var id) && id == netId))
                continue;
            if (_client.SendDirectorySelfMembership(netId, true))
            {
                _selfMembershipSent.Add(netId);
                App.Log($"DIRECTORY SELF JOIN {netId:N}");
            }
        }
    }

    /// <summary>
    /// Officer status comes from the directory, so the permission properties are raised right after
    /// applying it. Volumes and pans are resent because the set of nets may have changed.
    /// Retargeting must come before SendPendingSelfMembership so joins go to the relay's net ids.
    /// </summary>
    private void HandleDirectorySnapshot(RelayDirectorySnapshot snapshot)
    {
        _directorySnapshotReceived = true;
        _comms.ApplySharedDirectory(snapshot);
        Raise(nameof(IsOfficer));
        Raise(nameof(CanMovePlayers));
        Raise(nameof(CanManageNets));
        Raise(nameof(CanAddNet));
        Raise(nameof(IsViewOnly));
        _client.SetNetVolumes(_comms.GetNetVolumes());
        _client.SetNetPans(_comms.GetNetPans());
        RetargetSelfNets();
        SendPendingSelfMembership();
        App.Log($"DIRECTORY v{snapshot.Version} // {snapshot.Nets.Count} NETS // " + (snapshot.Initialized ? "SHARED" : "LOCAL"));
        TrySeedSharedDirectory();
    }

    /// <summary>
    /// Nets that no longer exist under their remembered id are matched to the
    /// relay's copy by name, so own net membership follows it.
    /// </summary>
    private void RetargetSelfNets()
    {
        // Iterates a copy because entries are removed and added inside the loop. Name matching
        // ignores case and takes the first matching net. Example: a remembered net "ALPHA" whose
        // old id is missing moves to the id of the relay's "Alpha".
        foreach (var pair in _selfNetNames.ToList())
        {
            if (_comms.Nets.Any(n => Guid.TryParse(n.Id, out var id) && id == pair.Key))
                continue;
            var relay = _comms.Nets.FirstOrDefault(n => string.Equals(n.Name, pair.Value, StringComparison.OrdinalIgnoreCase));
            if (relay == null || !Guid.TryParse(relay.Id, out var newId) || newId == Guid.Empty)
                continue;
            _selfNetIds.Remove(pair.Key);
            _selfNetNames.Remove(pair.Key);
            _selfNetIds.Add(newId);
            _selfNetNames[newId] = relay.Name;
        }
    }

    /// <summary>
    /// On DirectoryOk the hint changes only for the message "SHARED", and nothing is requested.
    /// Every other status, including unrecognised ones, requests the directory again so the local
    /// view resyncs with the relay.
    /// </summary>
    private void HandleDirectoryResult(byte status, uint version, string message)
    {
        App.Log($"DIRECTORY RESULT {status} v{version} {message}");
        if (status == RelayProtocol.DirectoryOk)
        {
            if (string.Equals(message, "SHARED", StringComparison.OrdinalIgnoreCase))
                HintText = "SHARED NET DIRECTORY ACTIVE";
            return;
        }
        if (status == RelayProtocol.DirectoryLocked)
        {
            HintText = "NET IS LOCKED // ADMIN ONLY";
            _client.RequestDirectory();
            return;
        }
        if (status == RelayProtocol.DirectoryLeaderOnly)
        {
            HintText = "GROUP LEADER OR ADMIN ONLY";
            _client.RequestDirectory();
            return;
        }
        // Denied drops admin and keeps admin required; Disabled drops admin and sets AdminRequired
        // false, allowing local mode.
        if (status == RelayProtocol.DirectoryDenied || status == RelayProtocol.DirectoryDisabled)
        {
            IsAdmin = false;
            AdminRequired = status != RelayProtocol.DirectoryDisabled;
            HintText = status == RelayProtocol.DirectoryDisabled
                ? "RELAY HAS NO ADMIN PASSWORD"
                : "ADMIN PASSWORD REQUIRED";
        }
        else if (status == RelayProtocol.DirectoryInvalid)
            HintText = "NET CHANGE REJECTED // " + message;
        else if (status == RelayProtocol.DirectoryAlreadyInitialized)
            HintText = "RELAY DIRECTORY ALREADY SHARED";
        _client.RequestDirectory();
    }

    /// <summary>
    /// Seeds once per session, only as admin, after a snapshot shows no shared directory yet.
    /// _seedSent is set only when the send succeeds, so a failed send can be retried.
    /// </summary>
    private void TrySeedSharedDirectory()
    {
        if (!_connected || !IsAdmin || _seedSent || !_directorySnapshotReceived || _comms.HasSharedDirectory)
            return;
        var seed = _comms.BuildSharedSeed();
        if (!_client.SendDirectorySeed(seed))
            return;
        _seedSent = true;
        HintText = "SEEDING SHARED NET DIRECTORY";
    }

    /// <summary>
    /// Local tracking is updated even while offline, so the next connect subscribes to these nets
    /// and sends the join. Clearing the sent mark forces a resend; only accepted joins are marked,
    /// and leaves never are.
    /// </summary>
    public void SetSelfMembership(VoipNetVm net, bool join)
    {
        if (!Guid.TryParse(net.Id, out var netId) || netId == Guid.Empty)
            return;
        if (join)
        {
            _selfNetIds.Add(netId);
            _selfNetNames[netId] = net.Name;
        }
        else
        {
            _selfNetIds.Remove(netId);
            _selfNetNames.Remove(netId);
        }
        _selfMembershipSent.Remove(netId);
        if (!_connected)
            return;
        if (_client.SendDirectorySelfMembership(netId, join) && join)
            _selfMembershipSent.Add(netId);
        App.Log($"DIRECTORY SELF {(join ? "JOIN" : "LEAVE")} {netId:N}");
    }

    /// <summary>
    /// Admin only; a request for an empty client id is ignored.
    /// </summary>
    public void SetPlayerOfficer(Guid targetClientId, bool isOfficer)
    {
        if (!_connected || !IsAdmin || targetClientId == Guid.Empty)
            return;
        _client.SendDirectorySetOfficer(targetClientId, isOfficer);
    }

    /// <summary>
    /// Claiming leadership also records membership and marks it as sent, so
    /// SendPendingSelfMembership sends no separate join. Clearing leadership leaves the membership
    /// tracking unchanged.
    /// </summary>
    public void SetSelfBoss(VoipNetVm net, bool claim)
    {
        if (!Guid.TryParse(net.Id, out var netId) || netId == Guid.Empty)
            return;
        if (claim)
        {
            _selfNetIds.Add(netId);
            _selfNetNames[netId] = net.Name;
            _selfMembershipSent.Add(netId);
        }
        if (!_connected)
            return;
        _client.SendDirectorySelfBoss(netId, claim);
        App.Log($"DIRECTORY SELF LEADER {(claim ? "CLAIM" : "CLEAR")} {netId:N}");
    }

    /// <summary>
    /// Evaluates a window only when at least one second has passed. A gap over five seconds, such
    /// as after a stall, only takes new baselines, so one long window cannot count as a spike.
    /// Worse readings must repeat for 2 windows in a row before the state drops, while better ones
    /// need 8.
    /// </summary>
    private void UpdateQuality(RelayClientStats stats, DateTime now)
    {
        if (!_autoQualityEnabled)
            return;
        if (!_connected)
            return;
        var elapsed = (now - _lastQualityUtc).TotalSeconds;
        if (elapsed < 1)
            return;
        var cpu = _process.TotalProcessorTime;
        if (elapsed > 5)
        {
            _lastQualityUtc = now;
            _lastCpuTime = cpu;
            _lastQualityLate = stats.LatePackets;
            _lastQualityPlc = stats.PlcFrames;
            _lastRelayDropped = _relayHealth.Dropped;
            _lastRelaySendErrors = _relayHealth.SendErrors;
            return;
        }

        // CPU share of the whole machine. Example: 0.6 s of CPU over 1 s on 4 cores gives 0.6 / (1
        // × 4) × 100 = 15%.
        var cpuPercent = (cpu - _lastCpuTime).TotalSeconds / (elapsed * Math.Max(1, Environment.ProcessorCount)) * 100.0;
        var lateDelta = stats.LatePackets - _lastQualityLate;
        var plcDelta = stats.PlcFrames - _lastQualityPlc;
        var relayDroppedDelta = _relayHealth.Dropped - _lastRelayDropped;
        var relayErrorsDelta = _relayHealth.SendErrors - _lastRelaySendErrors;
        _lastQualityUtc = now;
        _lastCpuTime = cpu;
        _lastQualityLate = stats.LatePackets;
        _lastQualityPlc = stats.PlcFrames;
        _lastRelayDropped = _relayHealth.Dropped;
        _lastRelaySendErrors = _relayHealth.SendErrors;
        // Late packets and concealed frames count together as loss for the thresholds.
        var loss = lateDelta + plcDelta;
        var detected = QualityState.Optimal;
        // Any new relay send error alone, or more than 20 relay drops in the window, counts as
        // Critical.
        if (cpuPercent > 85 || loss > 20 || relayDroppedDelta > 20 || relayErrorsDelta > 0)
            detected = QualityState.Critical;
        else if (cpuPercent > 65 || loss > 8 || _relayHealth.KbpsOut > 20000)
            detected = QualityState.Constrained;
        else if (cpuPercent > 50 || loss > 2)
            detected = QualityState.Balanced;
        // Example: from Optimal, two windows in a row reading Critical switch to Critical; an
        // Optimal reading in between resets the count. The state jumps to the latest reading, not
        // one step.
        if (detected > _qualityState)
        {
            _qualityDownWindows++;
            _qualityUpWindows = 0;
            if (_qualityDownWindows >= 2)
            {
                _qualityState = detected;
                _qualityDownWindows = 0;
            }
        }
        else if (detected < _qualityState)
        {
            _qualityUpWindows++;
            _qualityDownWindows = 0;
            if (_qualityUpWindows >= 8)
            {
                _qualityState = detected;
                _qualityUpWindows = 0;
            }
        }
        else
        {
            _qualityDownWindows = 0;
            _qualityUpWindows = 0;
        }
        ApplyQuality(_qualityState);
    }

    /// <summary>
    /// Returns early unless the state or the auto flag changed since the last apply. Optimal and
    /// Balanced share the same bitrate and FEC and differ only in UI refresh interval.
    /// </summary>
    private void ApplyQuality(QualityState state)
    {
        if (_appliedQualityState == state && _appliedAutoQualityEnabled == _autoQualityEnabled)
            return;

        _appliedQualityState = state;
        _appliedAutoQualityEnabled = _autoQualityEnabled;

        (var bitrate, var fec) = state switch
        {
            QualityState.Constrained => (22_000, 5),
            QualityState.Critical => (16_000, 3),
            _ => (24_000, 5)
        };
        _client.SetVoiceQuality(bitrate, fec);
        // Published for bindings; it slows as the state degrades.
        UiRefreshIntervalMs = state switch
        {
            QualityState.Critical => 200,
            QualityState.Constrained => 150,
            QualityState.Balanced => 120,
            _ => 100
        };
        var telemetryMs = state is QualityState.Critical or QualityState.Constrained ? 2000 : 1000;
        // The interval is compared in whole milliseconds and only assigned when it differs.
        if ((int)_telemetryTimer.Interval.TotalMilliseconds != telemetryMs)
            _telemetryTimer.Interval = TimeSpan.FromMilliseconds(telemetryMs);
        AutoQualityText = _autoQualityEnabled ? "AUTO: " + state.ToString().ToUpperInvariant() : "AUTO: OFF";
    }

    /// <summary>
    /// Clears the hysteresis counters, takes new baselines from the current counters and health,
    /// and applies Optimal. That apply does nothing if Optimal with the same auto flag is already
    /// applied.
    /// </summary>
    private void ResetQuality()
    {
        _qualityState = QualityState.Optimal;
        _qualityDownWindows = 0;
        _qualityUpWindows = 0;
        _lastQualityUtc = DateTime.UtcNow;
        _lastCpuTime = _process.TotalProcessorTime;
        var stats = _client.GetStats();
        _lastQualityLate = stats.LatePackets;
        _lastQualityPlc = stats.PlcFrames;
        _lastRelayDropped = _relayHealth.Dropped;
        _lastRelaySendErrors = _relayHealth.SendErrors;
        ApplyQuality(QualityState.Optimal);
    }

    /// <summary>
    /// Does nothing while disconnected, so the text set by the disconnect path stays. ERR is decode
    /// errors plus decrypt errors. Formatting is culture-invariant, so numbers read the same on
    /// every locale.
    /// </summary>
    private void RefreshStats()
    {
        if (!_connected)
            return;
        var stats = _client.GetStats();
        var errors = stats.DecodeErrors + stats.DecryptErrors;
        UpdateQuality(stats, DateTime.UtcNow);
        StatsText = string.Create(CultureInfo.InvariantCulture,
            $"{stats.Peers} PEERS // TX {stats.PacketsSent} // RX {stats.PacketsReceived} // TLM {stats.TelemetryReceived} // ERR {errors} // LATE {stats.LatePackets} // PLC {stats.PlcFrames} // FEC {stats.FecRecovered} // RLY {_relayHealth.Clients}C {_relayHealth.ActiveSpeakers}A {_relayHealth.KbpsOut:F0}K");
        MicText = stats.Capturing ? "MIC LIVE" : "MIC OFF";
    }

    public event Action<RelayStarmapPinAction, RelayStarmapPin>? StarmapPinReceived;
    public event Action<RelayTacticalEvent>? TacticalEventReceived;
    /// <summary>
    /// Raised for every outgoing event before sending, even when disconnected or when the send
    /// fails.
    /// </summary>
    public event Action<RelayTacticalEvent>? TacticalEventSent;
    public event Action<RelayCargoRouteAction, RelayCargoRoute>? CargoRouteReceived;
    public event Action<string>? StatisticsReceived;
    public event Action<string>? ServerSessionStarted;
    public event Action? RelayDisconnected;

    /// <summary>
    /// These senders return false while disconnected, without calling the client.
    /// </summary>
    public bool RequestStatistics() => _connected && _client.SendStatisticsRequest();
    public bool ResetPlayerStatistics(Guid targetClientId) => _connected && _client.SendStatisticsResetPlayer(targetClientId);

    public bool SendStarmapPin(RelayStarmapPinAction action, RelayStarmapPin pin) =>
        _connected && _client.SendStarmapPin(action, pin);

    public bool SendTacticalEvent(RelayTacticalEvent evt)
    {
        TacticalEventSent?.Invoke(evt);
        return _connected && _client.SendTacticalEvent(evt);
    }

    public bool SendCargoRoute(RelayCargoRouteAction action, RelayCargoRoute route) =>
        _connected && _client.SendCargoRoute(action, route);

    public void SetDemoMode(bool isDemo) => _isDemoMode = isDemo;
    
    public LeaderVideoViewModel Video { get; }

    /// <summary>
    /// First removes relay telemetry older than six seconds, then sends the local player's state.
    /// Heart rate and health are rounded to whole numbers.
    /// </summary>
    private void PumpTelemetry()
    {
        if (!_connected || _isDemoMode) return;
        _comms.ExpireRelayTelemetry(TimeSpan.FromSeconds(6));
        var me = _comms.SelfPlayer;
        var hr = me.HeartRate == null ? (int?)null : (int)Math.Round(me.HeartRate.Value);
        var hp = me.HealthPercent == null ? (int?)null : (int)Math.Round(me.HealthPercent.Value);
        // Admin bit rides the threat-flags byte so linked hosts see each other
        // without new wire fields.
        var threatWire = (byte)(me.ThreatFlags | (_isAdmin ? VoipPlayerVm.AdminThreatFlagBit : 0));
        _client.SendTelemetry(new RelayTelemetry(
            me.TelemetryOn,
            hr,
            hp,
            me.ShipName,
            me.CrewRole,
            me.ShieldPercent,
            me.HullPercent,
            me.EffectiveScHandle,
            me.ScGeid,
            me.ScVehicleId,
            me.TelemetryOn ? (byte)0 : me.FallbackLifeState,
            me.HullPercent == null ? me.FallbackShipState : (byte)0,
            me.Location,
            me.QtDestination,
            me.ContextFlags,
            me.ShardHash,
            me.FlightFlags,
            me.QtFuelPercent,
            me.H2FuelPercent,
            me.QtProgressPct,
            me.QtEtaSeconds,
            threatWire));
    }

    /// <summary>
    /// Removes every known peer from the comms model, notifies video and RelayDisconnected
    /// listeners, and resets health and quality.
    /// </summary>
    private void ClearRemoteTelemetry()
    {
        foreach (var peerId in _knownPeers.ToList())
            _comms.RemoveRelayPlayer(peerId);
        _knownPeers.Clear();
        _comms.ClearRelayTelemetry();
        Video.OnRelayDisconnected();
        RelayDisconnected?.Invoke();
        _relayHealth = RelayHealthInfo.Empty;
        Raise(nameof(RelayHealthText));
        ResetQuality();
    }

    /// <summary>
    /// Runs inline on the dispatcher thread. From other threads it queues with BeginInvoke and
    /// returns at once, so the handler runs later.
    /// </summary>
    private void OnUi(Action action)
    {
        if (_dispatcher.CheckAccess())
            action();
        else
            _dispatcher.BeginInvoke(action);
    }
    
    /// <summary>
    /// The private setters are for direct use; UpdateDuckingState writes the fields itself.
    /// </summary>
    public bool IsGameDetected
    {
        get => _isGameDetected;
        private set
        {
            if (Set(ref _isGameDetected, value))
                RaiseDuckingUi();
        }
    }

    public bool IsGameDuckingActive
    {
        get => _isGameDuckingActive;
        private set
        {
            if (Set(ref _isGameDuckingActive, value))
                RaiseDuckingUi();
        }
    }

    /// <summary>
    /// Example: with a ducking percent of 40, shows "DUCKING -40%" while ducking and "DUCK 40%"
    /// while waiting.
    /// </summary>
    public string DuckingBadgeText
    {
        get
        {
            if (!_comms.GameDuckingEnabled) return "DUCK OFF";
            return IsGameDuckingActive ? $"DUCKING -{_comms.GameDuckingPercent}%" : $"DUCK {_comms.GameDuckingPercent}%";
        }
    }

    public System.Windows.Media.Brush DuckingBadgeBrush
    {
        get
        {
            if (!_comms.GameDuckingEnabled) return Muted; // Disabled
            return IsGameDuckingActive ? Amber : Green;   // Ducking active vs Waiting
        }
    }

    public System.Windows.Media.Brush DuckingBadgeBackground
    {
        get
        {
            if (!_comms.GameDuckingEnabled) return DuckDisabledBg;
            return IsGameDuckingActive ? DuckActiveBg : DuckEnabledBg;
        }
    }

    /// <summary>
    /// Without active ducking, the text depends on whether the game process has been detected.
    /// </summary>
    public string DuckingStatusText
    {
        get
        {
            if (!_comms.GameDuckingEnabled) return "DISABLED";
            if (!IsGameDuckingActive)
                return IsGameDetected ? "STARCITIZEN.EXE LINKED // READY" : "WAITING FOR STARCITIZEN.EXE";
            return $"DUCKING ACTIVE (-{_comms.GameDuckingPercent}%)";
        }
    }

    public System.Windows.Media.Brush DuckingStatusBrush
    {
        get
        {
            if (!_comms.GameDuckingEnabled) return Muted;
            if (!IsGameDuckingActive) return IsGameDetected ? Green : Muted;
            return Amber;
        }
    }

    public void TestGameDucking()
    {
        _ducker.TriggerTestDuck(1500);
    }

    private void OnPlayerVolumeChanged(Guid senderId, double volume)
    {
        _client.SetPlayerVolume(senderId, volume);
    }

    /// <summary>
    /// Runs in the constructor, again after each connect, and whenever the comms model's audio
    /// settings change; it also refreshes the ducking badges.
    /// </summary>
    private void ApplyAudioProcessingSettings()
    {
        _client.SetReceiveAgc(_comms.ReceiveAgcEnabled, _comms.ReceiveAgcLevel);
        _client.SetCaptureProcessing(_comms.MicGain, _comms.MicAutoGainEnabled, _comms.AutoFixSilentStereoChannel);
        _ducker.Configure(_comms.GameDuckingEnabled, _comms.GameDuckingPercent, _comms.GameDuckingReleaseMs);
        RaiseDuckingUi();
    }

    /// <summary>
    /// Writes both fields, then raises the change events once, instead of going through the
    /// setters, which would refresh the badge properties twice.
    /// </summary>
    private void UpdateDuckingState(bool detected, bool ducking)
    {
        bool changed = _isGameDetected != detected || _isGameDuckingActive != ducking;
        _isGameDetected = detected;
        _isGameDuckingActive = ducking;
        if (changed)
        {
            Raise(nameof(IsGameDetected));
            Raise(nameof(IsGameDuckingActive));
            RaiseDuckingUi();
        }
    }

    private void RaiseDuckingUi()
    {
        Raise(nameof(DuckingBadgeText));
        Raise(nameof(DuckingBadgeBrush));
        Raise(nameof(DuckingBadgeBackground));
        Raise(nameof(DuckingStatusText));
        Raise(nameof(DuckingStatusBrush));
    }

    /// <summary>
    /// Timers stop first so no tick runs against disposed objects. The named handlers on the comms
    /// model and client are removed before the ducker, video model, client and process handle are
    /// disposed.
    /// </summary>
    public void Dispose()
    {
        _timer.Stop();
        _telemetryTimer.Stop();
        _comms.SubscriptionsChanged -= OnSubscriptionsChanged;
        _comms.PlayerVolumeChanged -= OnPlayerVolumeChanged;
        _comms.AudioProcessingSettingsChanged -= ApplyAudioProcessingSettings;
        _client.RemoteVoicePacketReceived -= _ducker.NotifyVoiceActivity;
        _ducker.Dispose();
        Video.Dispose();
        _client.Dispose();
        _process.Dispose();
    }

    /// <summary>
    /// Ordered by severity; UpdateQuality compares states with &lt; and &gt;, so the numeric order
    /// matters.
    /// </summary>
    private enum QualityState
    {
        Optimal = 0,
        Balanced = 1,
        Constrained = 2,
        Critical = 3,
    }
}
