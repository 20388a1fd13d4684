/*
 * Keeps the client's platoon voice state as a WPF view model: the roster, the nets, the audio,
 * overlay and hotkey settings, and the relay connection fields, all backed by a PlatoonCommsData
 * record loaded from PlatoonCommsStore. That record is written back either at once through Save or
 * after a 250 ms pause through SaveSoon. Local edits update the observable Players and Nets,
 * refresh derived state (membership counts, PTT key conflicts, display names, nameplate rows), and
 * raise events such as SharedNetChanged so a relay layer can publish them; these events are
 * suppressed while a relay snapshot is being applied. Relay input comes in through
 * ApplySharedDirectory, UpsertRelayPlayer, the telemetry updaters and SetRelayTalking, which find
 * players through three dictionaries keyed by local id, current relay id and last relay id.
 * Push-to-talk keys and voice activation are folded into SelfPlayer's talking flag and the
 * TransmitNetsChanged event.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Media;
using dorvonix.Models;
using dorvonix.Relay.Protocol;
using dorvonix.Services;
using dorvonix.Services.Voice;
using System.Windows.Input;
using System.Security.Cryptography;
using System.Text;

namespace dorvonix;

public sealed class PlatoonCommsViewModel : VoipObservable
{
    /// <summary>
    /// Global cap on member rows across all nets in RebuildNameplate. Members past the cap are
    /// counted into a single "+N MORE IN COMMS" row instead of getting rows.
    /// </summary>
    private const int MaxNameplateMembers = 50;
    /// <summary>
    /// The 16 accent names a net may carry. EnsureUniqueNetAccents and NextFreeAccent both scan
    /// this array in order, so the earliest unused name is always the one handed out.
    /// </summary>
    private static readonly string[] AccentNames =
        ["green", "cyan", "amber", "red", "blue", "violet", "lime", "orange", "teal", "pink", "yellow", "ice", "magenta", "coral", "lavender", "mint"];

    /// <summary>
    /// The loaded settings record. Setters write straight into it. Its Players and Nets lists are
    /// only read in the constructor; Save rebuilds them from the live view models.
    /// </summary>
    private readonly PlatoonCommsData _data;
    /// <summary>
    /// A single brush kept for the lifetime of the view model. The opacity setter changes its Color
    /// in place, so bindings to NameplateBackground update without a new brush being published.
    /// </summary>
    private readonly SolidColorBrush _nameplateBackground;
    private string _playerFilter = "";
    private bool _showInGameNames;
    private bool _hasNameplateRows;
    private bool _isAdminMode;
    /// <summary>
    /// Static, so the label and the override set by ConfigureInstance apply to every instance.
    /// ClientId reads them on each access rather than caching the result.
    /// </summary>
    private static string? _instanceLabel;
    private static Guid? _clientIdOverride;
    /// <summary>
    /// Maps a remote player's Id and a net's Id to talking. Only true is ever stored; silence is
    /// represented by removing the key, so presence of a key is the signal.
    /// </summary>
    private readonly Dictionary<(string PlayerId, string NetId), bool> _netTalking = new();

    /// <summary>
    /// Pairs of net id and viewer client id reported by SetWatchedVideos. Nameplate rows look up
    /// their own net id and their member's client id here.
    /// </summary>
    private readonly HashSet<(string NetId, Guid ViewerClientId)> _watchedVideos = new();
    /// <summary>
    /// Local per-net preferences captured by PrepareForServerJoin under both the net id and the net
    /// name, compared case-insensitively. ApplySharedDirectory uses them to restore PTT, voice
    /// activation, volume, mute, pan and overlay choices when a net with the same id or name
    /// reappears from the next server.
    /// </summary>
    private readonly Dictionary<string, (string Ptt, bool VoiceActivated, double Threshold, double Volume, bool Muted, string Pan, bool ShowOnOverlay, (bool Self, bool Ship) Vitals)> _savedLocalNetPrefs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Name of whoever is watching this client's feed. Matched against players' Name and
    /// DisplayName; an empty string means nobody is watching.
    /// </summary>
    private string _myFeedViewerName = "";

    /// <summary>
    /// Returns early when the value is unchanged. Otherwise the nameplate must be rebuilt, because
    /// each row copies IsAdminMode once when it is created.
    /// </summary>
    public void SetAdminMode(bool isAdmin)
    {
        if (_isAdminMode == isAdmin)
            return;
        _isAdminMode = isAdmin;
        SelfPlayer.SetIsAdmin(isAdmin);
        RebuildNameplate();
    }

    /// <summary>
    /// Cleared and refilled by RebuildNameplate. Talking, video-watched and feed-viewer flags on
    /// existing rows are also patched in place by other methods, without a rebuild.
    /// </summary>
    public ObservableCollection<NameplateRowVm> NameplateRows { get; } = new();
    public event Action? SubscriptionsChanged;
    public event Action<IReadOnlyCollection<uint>>? TransmitNetsChanged;
    public event Action<uint, double>? NetVolumeChanged;
    public event Action<uint, string>? NetPanChanged;
    public event Action<Guid, double>? PlayerVolumeChanged;
    public event Action? AudioProcessingSettingsChanged;
    public event Action<VoipNetVm>? SharedNetChanged;
    public event Action<string>? SharedNetDeleted;
    public event Action<VoipNetVm>? PrioritySpeakerChanged;
    public event Action<VoipNetVm>? AllowMemberVideoChanged;
    public event Action<VoipNetVm>? VoiceActivationChanged;

    /// <summary>
    /// Last time each remote player (by local Id) sent telemetry. ExpireRelayTelemetry clears the
    /// live data of any player whose stamp is older than its timeout.
    /// </summary>
    private readonly Dictionary<string, DateTime> _lastTelemetryUtc = new();
    /// <summary>
    /// Three lookup indexes kept in step by IndexPlayer and UnindexPlayer. Relay-id keys are never
    /// Guid.Empty, and the self player is never entered in the last-relay-id index.
    /// </summary>
    private readonly Dictionary<string, VoipPlayerVm> _playersById = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, VoipPlayerVm> _playersByRelayId = new();
    private readonly Dictionary<Guid, VoipPlayerVm> _playersByLastRelayId = new();

    public IReadOnlyList<string> VideoTransportOptions { get; } = new[] { "TCP", "UDP", "AUTO" };

    public PlatoonCommsViewModel()
    {
        // Accents are repaired on the raw loaded data before any net view models are built. The
        // repaired data is written back only when something actually changed.
        _data = PlatoonCommsStore.Load();
        if (EnsureUniqueNetAccents(_data.Nets))
            PlatoonCommsStore.Save(_data);
        _hasSharedDirectory = _data.SharedDirectoryInitialized;
        _sharedDirectoryVersion = _data.SharedDirectoryVersion;
        // Opacity is clamped to 0.1..1.0 before it becomes the alpha byte. For example, 0.5
        // becomes 127, because 127.5 is truncated by the byte cast.
        var nameplateOpacity = Math.Clamp(_data.NameplateBackgroundOpacity, 0.1, 1.0);
        _nameplateBackground = new SolidColorBrush(Color.FromArgb((byte)(nameplateOpacity * 255), 8, 18, 13));
        // SelfPlayer is still unassigned while these players are attached, so AttachPlayerEvents
        // skips seeding the shard hash reference during construction.
        Players = new ObservableCollection<VoipPlayerVm>(_data.Players.Select(player => new VoipPlayerVm(player)));
        foreach (var player in Players)
        {
            AttachPlayerEvents(player);
            IndexPlayer(player);
        }

        Nets = new ObservableCollection<VoipNetVm>(_data.Nets.Select(net => new VoipNetVm(net)));
        // Throws if no stored player has IsSelf set, so the loaded data must always contain
        // exactly one usable self entry.
        SelfPlayer = Players.First(player => player.IsSelf);

        // A blank name or the "You" placeholder is replaced by the saved relay name, or failing
        // that the OS user name. If both are blank, the name is left as it is.
        if (string.IsNullOrWhiteSpace(SelfPlayer.Name)
            || SelfPlayer.Name.Equals("You", StringComparison.OrdinalIgnoreCase))
        {
            var savedName = !string.IsNullOrWhiteSpace(_data.RelayName) ? _data.RelayName : Environment.UserName;
            if (!string.IsNullOrWhiteSpace(savedName))
                SelfPlayer.Name = savedName;
        }
        App.Log($"PROFILE {_instanceLabel ?? "default"} // CLIENT {ClientId:N}");

        // Restores each net's members and boss from stored ids. Member ids that match no player
        // are dropped silently, and an unmatched boss id leaves the boss null.
        foreach (var netData in _data.Nets)
        {
            var net = Nets.First(candidate => candidate.Id == netData.Id);
            var members = netData.MemberIds
                .Select(id => Players.FirstOrDefault(player => player.Id == id))
                .Where(player => player != null)
                .Cast<VoipPlayerVm>();
            net.SetMembers(members);
            var boss = Players.FirstOrDefault(player => player.Id == netData.BossId);
            net.SetBoss(boss);
        }

        // FilteredPlayers is the default view over Players. FilterPlayer decides visibility, and
        // every roster change below calls Refresh on this view.
        FilteredPlayers = CollectionViewSource.GetDefaultView(Players);
        FilteredPlayers.Filter = FilterPlayer;
        foreach (var net in Nets)
            AttachNetEvents(net);
        // Derived state is computed only after all net handlers are attached and display names
        // exist, because the nameplate rows read both.
        RefreshMembership();
        RefreshKeyConflicts();
        RefreshDisplayNames();
        RebuildNameplate();
    }

    public ObservableCollection<VoipPlayerVm> Players { get; }
    public ObservableCollection<VoipNetVm> Nets { get; }
    public ICollectionView FilteredPlayers { get; }
    public VoipPlayerVm SelfPlayer { get; }
    /// <summary>
    /// The override always wins. Otherwise the stored id is remapped through the instance label,
    /// which means hashing on every read while a label is set.
    /// </summary>
    public Guid ClientId => _clientIdOverride ?? DeriveClientId(_data.ClientId);
    public static string? InstanceLabel => _instanceLabel;
    public static bool HasInstanceLabel => !string.IsNullOrWhiteSpace(_instanceLabel);
    /// <summary>
    /// A blank label becomes null and Guid.Empty is treated as no override. ClientId on existing
    /// instances changes on its next read.
    /// </summary>
    public static void ConfigureInstance(string? instanceLabel, Guid? clientIdOverride = null)
    {
        _instanceLabel = string.IsNullOrWhiteSpace(instanceLabel) ? null : instanceLabel.Trim();
        _clientIdOverride = clientIdOverride is { } id && id != Guid.Empty ? id : null;
    }
    private static Guid DeriveClientId(Guid baseId)
    {
        // With no label the stored id is returned unchanged, so the default profile keeps the
        // client id it has on disk.
        if (string.IsNullOrWhiteSpace(_instanceLabel))
            return baseId;
        // Deterministic remap: same base + same label → same client id,
        // different label → distinct client id.
        var bytes = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes($"{baseId:N}:{_instanceLabel.ToUpperInvariant()}"));
        // SHA-256 yields 32 bytes; the first 16 become the Guid. The label is upper-cased before
        // hashing, so labels that differ only in case map to the same client id.
        return new Guid(bytes.AsSpan(0, 16));
    }

    private bool _hasSharedDirectory;
    /// <summary>
    /// Seeded from stored data, set from each snapshot and reset by PrepareForServerJoin. While
    /// true, UpsertRelayPlayer stops adding members from wire net lists.
    /// </summary>
    public bool HasSharedDirectory
    {
        get => _hasSharedDirectory;
        private set => Set(ref _hasSharedDirectory, value);
    }

    private uint _sharedDirectoryVersion;
    public uint SharedDirectoryVersion
    {
        get => _sharedDirectoryVersion;
        private set => Set(ref _sharedDirectoryVersion, value);
    }
    /// <summary>
    /// True during ApplySharedDirectory and PrepareForServerJoin. The guarded handlers and methods
    /// skip SharedNetChanged, SharedNetDeleted, PrioritySpeakerChanged and AllowMemberVideoChanged,
    /// so applying relay state does not echo it back out as local edits.
    /// </summary>
    private bool _applyingSharedDirectory;

    public string RelayHost
    {
        get => _data.RelayHost;
        set
        {
            // A blank host is ignored, so the host can never be cleared. The comparison is
            // case-insensitive, so an edit that only changes case is dropped and not saved.
            var clean = (value ?? "").Trim();
            if (clean.Length == 0 || string.Equals(_data.RelayHost, clean, StringComparison.OrdinalIgnoreCase))
                return;
            _data.RelayHost = clean;
            Raise();
            Save();
        }
    }

    public string RelayName
    {
        get => _data.RelayName;
        set
        {
            // The self player is renamed before the stored value is compared. That keeps
            // SelfPlayer and display names in sync even when the stored relay name already equals
            // the input. A blank input clears the stored name but leaves SelfPlayer.Name as it
            // was.
            var clean = (value ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(clean)
                && !string.Equals(SelfPlayer.Name, clean, StringComparison.Ordinal))
            {
                SelfPlayer.Name = clean;
                RefreshDisplayNames();
            }

            if (string.Equals(_data.RelayName, clean, StringComparison.Ordinal))
                return;
            _data.RelayName = clean;
            Raise();
            Save();
        }
    }

    public int RelayPort
    {
        get => _data.RelayPort;
        set
        {
            // Out-of-range ports are clamped rather than rejected. For example, 0 becomes 1 and
            // 70000 becomes 65535.
            var clean = Math.Clamp(value, 1, 65535);
            if (_data.RelayPort == clean)
                return;
            _data.RelayPort = clean;
            Raise();
            Save();
        }
    }

    /// <summary>
    /// Set only by SetInputLevel and ResetInputLevel; the percent and text forms are raised
    /// alongside it.
    /// </summary>
    public double InputLevel => _inputLevel;
    public double InputLevelPercent => _inputLevel * 100.0;
    public string InputLevelText => $"{InputLevelPercent.ToString("F0", System.Globalization.CultureInfo.InvariantCulture)}%";
    public string CaptureDeviceId
    {
        get => _data.CaptureDeviceId;
        set
        {
            // Null is stored as an empty string. Device changes are saved immediately, unlike the
            // audio tuning values below, which use SaveSoon.
            var clean = value ?? "";
            if (string.Equals(_data.CaptureDeviceId, clean, StringComparison.Ordinal))
                return;
            _data.CaptureDeviceId = clean;
            Raise();
            Save();
        }
    }

    public string RenderDeviceId
    {
        get => _data.RenderDeviceId;
        set
        {
            var clean = value ?? "";
            if (string.Equals(_data.RenderDeviceId, clean, StringComparison.Ordinal))
                return;
            _data.RenderDeviceId = clean;
            Raise();
            Save();
        }
    }

    public bool ReceiveAgcEnabled
    {
        get => _data.ReceiveAgcEnabled;
        set
        {
            if (_data.ReceiveAgcEnabled == value)
                return;
            // AgcBadgeText and AgcBadgeBrush derive from this flag, so they are raised by hand.
            // AudioProcessingSettingsChanged tells listeners to pick up the new processing
            // settings.
            _data.ReceiveAgcEnabled = value;
            Raise();
            Raise(nameof(AgcBadgeText));
            Raise(nameof(AgcBadgeBrush));
            AudioProcessingSettingsChanged?.Invoke();
            SaveSoon();
        }
    }

    public double ReceiveAgcLevel
    {
        get => Math.Clamp(_data.ReceiveAgcLevel, 0.5, 1.5);
        set
        {
            // NaN or infinity becomes 1.0, then the value is clamped to 0.5..1.5; for example, 2.0
            // is stored as 1.5. Moves smaller than 0.002 are ignored, so slider jitter neither
            // notifies listeners nor schedules a save.
            var clean = Math.Clamp(double.IsNaN(value) || double.IsInfinity(value) ? 1.0 : value, 0.5, 1.5);
            if (Math.Abs(_data.ReceiveAgcLevel - clean) < 0.002)
                return;
            _data.ReceiveAgcLevel = clean;
            Raise();
            Raise(nameof(ReceiveAgcLevelPercent));
            Raise(nameof(ReceiveAgcLevelText));
            AudioProcessingSettingsChanged?.Invoke();
            SaveSoon();
        }
    }

    /// <summary>
    /// Percent view for sliders: writing 120 stores a level of 1.2, which still passes through the
    /// clamp in ReceiveAgcLevel.
    /// </summary>
    public double ReceiveAgcLevelPercent
    {
        get => ReceiveAgcLevel * 100.0;
        set => ReceiveAgcLevel = value / 100.0;
    }

    public string ReceiveAgcLevelText
    {
        get
        {
            // The level is rounded to a whole percent before tiering, with inclusive bounds. For
            // example, 1.2 gives "120% · LOUD", 0.85 gives "85% · SOFT" and 0.86 gives "86% ·
            // NORMAL".
            var percent = (int)Math.Round(ReceiveAgcLevel * 100.0);
            var tier = percent >= 115 ? "LOUD" : percent <= 85 ? "SOFT" : "NORMAL";
            return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{percent}% · {tier}");
        }
    }

    public void ResetReceiveAgcLevel() => ReceiveAgcLevel = 1.0;

    public string AgcBadgeText => ReceiveAgcEnabled ? "AGC ON" : "AGC OFF";
    public Brush AgcBadgeBrush => ReceiveAgcEnabled ? UiBrushes.Green : UiBrushes.Muted;

    public double MicGain
    {
        get => Math.Clamp(_data.MicGain, 0.25, 3.0);
        set
        {
            // Same sanitising as the AGC level, over 0.25..3.0. For example, a NaN input becomes
            // 1.0 and 5.0 becomes 3.0.
            var clean = Math.Clamp(double.IsNaN(value) || double.IsInfinity(value) ? 1.0 : value, 0.25, 3.0);
            if (Math.Abs(_data.MicGain - clean) < 0.002)
                return;
            _data.MicGain = clean;
            Raise();
            Raise(nameof(MicGainText));
            Raise(nameof(MicGainBrush));
            AudioProcessingSettingsChanged?.Invoke();
            SaveSoon();
        }
    }

    public string MicGainText => string.Create(
        System.Globalization.CultureInfo.InvariantCulture,
        $"{(int)Math.Round(MicGain * 100)}%");

    /// <summary>
    /// Uses a 0.005 band around unity. A gain of 1.004 shows green, 1.01 shows amber and 0.99 shows
    /// cyan.
    /// </summary>
    public Brush MicGainBrush => MicGain > 1.005 ? UiBrushes.Amber
        : MicGain < 0.995 ? UiBrushes.Cyan
        : UiBrushes.Green;

    public void ResetMicGain() => MicGain = 1.0;

    public bool MicAutoGainEnabled
    {
        get => _data.MicAutoGainEnabled;
        set
        {
            if (_data.MicAutoGainEnabled == value)
                return;
            _data.MicAutoGainEnabled = value;
            Raise();
            AudioProcessingSettingsChanged?.Invoke();
            SaveSoon();
        }
    }

    public bool AutoFixSilentStereoChannel
    {
        get => _data.AutoFixSilentStereoChannel;
        set
        {
            if (_data.AutoFixSilentStereoChannel == value)
                return;
            _data.AutoFixSilentStereoChannel = value;
            Raise();
            AudioProcessingSettingsChanged?.Invoke();
            SaveSoon();
        }
    }

    public bool GameDuckingEnabled
    {
        get => _data.GameDuckingEnabled;
        set
        {
            if (_data.GameDuckingEnabled == value)
                return;
            _data.GameDuckingEnabled = value;
            Raise();
            AudioProcessingSettingsChanged?.Invoke();
            SaveSoon();
        }
    }

    public int GameDuckingPercent
    {
        get => Math.Clamp(_data.GameDuckingPercent, 10, 80);
        set
        {
            // Clamped to 10..80. The text below shows both the cut and the remainder; for example,
            // 30 reads "-30% (GAME 70%)".
            var clean = Math.Clamp(value, 10, 80);
            if (_data.GameDuckingPercent == clean)
                return;
            _data.GameDuckingPercent = clean;
            Raise();
            Raise(nameof(GameDuckingPercentText));
            AudioProcessingSettingsChanged?.Invoke();
            SaveSoon();
        }
    }

    public string GameDuckingPercentText =>
        $"-{GameDuckingPercent}% (GAME {100 - GameDuckingPercent}%)";

    public int GameDuckingReleaseMs
    {
        get => Math.Clamp(_data.GameDuckingReleaseMs, 150, 1000);
        set
        {
            // Release time is clamped to 150..1000 ms; for example, 100 is stored as 150.
            var clean = Math.Clamp(value, 150, 1000);
            if (_data.GameDuckingReleaseMs == clean)
                return;
            _data.GameDuckingReleaseMs = clean;
            Raise();
            Raise(nameof(GameDuckingReleaseText));
            AudioProcessingSettingsChanged?.Invoke();
            SaveSoon();
        }
    }

    public string GameDuckingReleaseText => $"{GameDuckingReleaseMs} MS";

    /// <summary>
    /// Writes _data directly and so bypasses the setters. Every property and derived text has to be
    /// raised by hand, followed by one immediate Save. Any new derived audio property must be added
    /// to this list.
    /// </summary>
    public void ResetAudioProcessingDefaults()
    {
        _data.ReceiveAgcEnabled = true;
        _data.ReceiveAgcLevel = 1.0;
        _data.MicGain = 1.0;
        _data.MicAutoGainEnabled = true;
        _data.AutoFixSilentStereoChannel = true;
        _data.GameDuckingEnabled = true;
        _data.GameDuckingPercent = 50;
        _data.GameDuckingReleaseMs = 400;
        Raise(nameof(ReceiveAgcEnabled));
        Raise(nameof(AgcBadgeText));
        Raise(nameof(AgcBadgeBrush));
        Raise(nameof(ReceiveAgcLevel));
        Raise(nameof(ReceiveAgcLevelPercent));
        Raise(nameof(ReceiveAgcLevelText));
        Raise(nameof(MicGain));
        Raise(nameof(MicGainText));
        Raise(nameof(MicGainBrush));
        Raise(nameof(MicAutoGainEnabled));
        Raise(nameof(AutoFixSilentStereoChannel));
        Raise(nameof(GameDuckingEnabled));
        Raise(nameof(GameDuckingPercent));
        Raise(nameof(GameDuckingPercentText));
        Raise(nameof(GameDuckingReleaseMs));
        Raise(nameof(GameDuckingReleaseText));
        AudioProcessingSettingsChanged?.Invoke();
        Save();
    }

    public string RelayRoom
    {
        get => _data.RelayRoom;
        set
        {
            // Room codes are trimmed and upper-cased. Unlike the host, an empty room is accepted
            // and stored.
            var clean = (value ?? "").Trim().ToUpperInvariant();
            if (string.Equals(_data.RelayRoom, clean, StringComparison.Ordinal))
                return;
            _data.RelayRoom = clean;
            Raise();
            Save();
        }
    }

    public string RelayAdminPassword
    {
        get => _data.RelayAdminPassword;
        set
        {
            // Stored exactly as entered, with no trimming, and saved immediately.
            var clean = value ?? "";
            if (string.Equals(_data.RelayAdminPassword, clean, StringComparison.Ordinal))
                return;
            _data.RelayAdminPassword = clean;
            Raise();
            Save();
        }
    }

    /// <summary>
    /// Converts a net into the relay directory form. A net id that is not a valid Guid becomes
    /// Guid.Empty.
    /// </summary>
    public RelayDirectoryNet BuildSharedNet(VoipNetVm net)
    {
        var sharedNet = new RelayDirectoryNet
        {
            Id = Guid.TryParse(net.Id, out var netId) ? netId : Guid.Empty,
            Name = net.Name,
            Accent = net.Accent,
            Locked = net.Locked,
            PrioritySpeaker = net.PrioritySpeaker,
            AllowMemberVideo = net.AllowMemberVideo
        };
        // Members with no client id are skipped, and copying stops once MaxNetMembers entries
        // exist, so later members in the list are not sent.
        foreach (var member in net.Members)
        {
            if (!TryGetSharedClientId(member, out var clientId))
                continue;
            sharedNet.Members.Add(new RelayDirectoryMember
            {
                ClientId = clientId,
                Name = member.Name
            });
            if (sharedNet.Members.Count >= RelayProtocol.MaxNetMembers)
                break;
        }
        // The boss is sent only when it was actually copied into Members. A boss cut off by the
        // cap or lacking any client id is omitted and BossClientId stays unset.
        if (net.Boss is not null
            && TryGetSharedClientId(net.Boss, out var bossId)
            && sharedNet.Members.Any(member => member.ClientId == bossId))
            sharedNet.BossClientId = bossId;
        return sharedNet;
    }

    public IReadOnlyList<RelayDirectoryNet> BuildSharedSeed()
        => Nets.Take(RelayProtocol.MaxNets).Select(BuildSharedNet).ToList();

    /// <summary>
    /// Officer client ids from the latest snapshot. The set is cleared and refilled each time, and
    /// Guid.Empty ids are never added.
    /// </summary>
    private readonly HashSet<Guid> _officerClientIds = new();

    public bool IsSelfOfficer => SelfPlayer.IsOfficer;

    /// <summary>
    /// The self player is matched on ClientId; other players are officers if either their current
    /// or last relay id is in the set. IsSelfOfficer is raised only when the self flag actually
    /// flips.
    /// </summary>
    private void SyncOfficerFlags()
    {
        var before = SelfPlayer.IsOfficer;
        SelfPlayer.SetIsOfficer(_officerClientIds.Contains(ClientId));
        foreach (var player in Players)
        {
            if (player.IsSelf) continue;
            var isOfficer = (player.RelayId is { } relayId && relayId != Guid.Empty && _officerClientIds.Contains(relayId))
                || (player.LastRelayId is { } lastId && lastId != Guid.Empty && _officerClientIds.Contains(lastId));
            player.SetIsOfficer(isOfficer);
        }
        if (before != SelfPlayer.IsOfficer) Raise(nameof(IsSelfOfficer));
    }

    public void ApplySharedDirectory(RelayDirectorySnapshot snapshot)
    {
        // The flag is set first so that net property changes made below do not raise outgoing
        // shared-net events. The finally block clears it even if applying throws.
        _applyingSharedDirectory = true;
        try
        {
            HasSharedDirectory = snapshot.Initialized;
            SharedDirectoryVersion = snapshot.Version;
            _officerClientIds.Clear();
            if (snapshot.OfficerClientIds is not null)
                foreach (var id in snapshot.OfficerClientIds)
                    if (id != Guid.Empty) _officerClientIds.Add(id);
            SyncOfficerFlags();
            if (snapshot.Initialized)
            {
                // Collects the ids of snapshot nets that were applied. Afterwards every local net
                // not in this set is removed, including nets created locally. Only the first 16
                // snapshot nets are applied, so a local net matching a later one is also removed.
                var liveNetIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var sharedNet in snapshot.Nets.Take(16))
                {
                    // Format "N" is 32 hex digits without dashes, the same shape AddNet uses for
                    // new ids. The lookup is case-insensitive.
                    var netId = sharedNet.Id.ToString("N");
                    liveNetIds.Add(netId);
                    var net = Nets.FirstOrDefault(candidate => string.Equals(candidate.Id, netId, StringComparison.OrdinalIgnoreCase));
                    // An unknown net is created from the snapshot. Saved local preferences are
                    // restored by net id first and by net name second.
                    if (net is null)
                    {
                        var netData = new VoipNetData
                        {
                            Id = netId,
                            Name = sharedNet.Name,
                            Accent = sharedNet.Accent,
                            Locked = sharedNet.Locked,
                            PrioritySpeaker = sharedNet.PrioritySpeaker,
                            AllowMemberVideo = sharedNet.AllowMemberVideo
                        };
                        // Preserve local PTT/VA/mute/overlay for nets this machine had in a saved platoon.
                        if (_savedLocalNetPrefs.TryGetValue(netId, out var savedPrefs) ||
                            _savedLocalNetPrefs.TryGetValue(sharedNet.Name, out savedPrefs))
                        {
                            netData.PttKey = savedPrefs.Ptt;
                            netData.VoiceActivated = savedPrefs.VoiceActivated;
                            netData.VoiceActivationThreshold = savedPrefs.Threshold;
                            netData.Volume = savedPrefs.Volume;
                            netData.IsMuted = savedPrefs.Muted;
                            netData.Pan = savedPrefs.Pan;
                            netData.ShowOnOverlay = savedPrefs.ShowOnOverlay;
                            netData.ShowPersonalVitals = savedPrefs.Vitals.Self;
                            netData.ShowShipVitals = savedPrefs.Vitals.Ship;
                        }
                        net = new VoipNetVm(netData);
                        Nets.Add(net);
                        AttachNetEvents(net);
                    }
                    else
                    {
                        // For an existing net, only name, lock, priority speaker and member-video
                        // flag are synced; the accent is left local. Each setter runs only on a
                        // real difference, which avoids firing net events for unchanged values.
                        if (!string.Equals(net.Name, sharedNet.Name, StringComparison.Ordinal))
                            net.Name = sharedNet.Name;
                        if (net.Locked != sharedNet.Locked)
                            net.Locked = sharedNet.Locked;
                        if (net.PrioritySpeaker != sharedNet.PrioritySpeaker)
                            net.PrioritySpeaker = sharedNet.PrioritySpeaker;
                        if (net.AllowMemberVideo != sharedNet.AllowMemberVideo)
                            net.AllowMemberVideo = sharedNet.AllowMemberVideo;
                    }

                    var members = new List<VoipPlayerVm>();
                    foreach (var sharedMember in sharedNet.Members)
                    {
                        // A blank shared name becomes "PLAYER" for matching and for naming a new
                        // player.
                        var name = string.IsNullOrWhiteSpace(sharedMember.Name)
                            ? "PLAYER"
                            : sharedMember.Name;
                        // Lookup order: current relay id; then last relay id, excluding the self
                        // player; then the snapshot id matching ClientId, which maps to
                        // SelfPlayer; then an unlinked remote player with the same name; and
                        // failing all of those, a new player.
                        var player = _playersByRelayId.TryGetValue(sharedMember.ClientId, out var relayPlayer)
                            ? relayPlayer
                            : _playersByLastRelayId.TryGetValue(sharedMember.ClientId, out var lastRelayPlayer)
                                && !lastRelayPlayer.IsSelf
                                ? lastRelayPlayer
                                : null;
                        if (player is null && sharedMember.ClientId == ClientId)
                            player = SelfPlayer;
                        if (player is null)
                        {
                            player = Players.FirstOrDefault(candidate =>
                                !candidate.IsSelf
                                && candidate.RelayId is null
                                && string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase));
                            if (player is null)
                            {
                                // The new player gets the snapshot client id as both its relay id
                                // and last relay id, so later telemetry and talking packets find
                                // it through the indexes.
                                player = new VoipPlayerVm(new VoipPlayerData
                                {
                                    Id = Guid.NewGuid().ToString("N"),
                                    Name = name,
                                    RelayId = sharedMember.ClientId.ToString("N"),
                                    LastRelayId = sharedMember.ClientId.ToString("N")
                                });
                                Players.Add(player);
                                player.SetIsOfficer(_officerClientIds.Contains(sharedMember.ClientId));
                                AttachPlayerEvents(player);
                                IndexPlayer(player);
                            }
                        }
                        // Snapshot names overwrite remote players' names, but the self player's
                        // name is never changed from the relay.
                        if (!player.IsSelf
                            && !string.IsNullOrWhiteSpace(sharedMember.Name)
                            && !string.Equals(player.Name, sharedMember.Name, StringComparison.Ordinal))
                        {
                            player.Name = sharedMember.Name;
                        }
                        // Guards against the same player being listed twice, for example when two
                        // snapshot entries resolve to one roster row through name matching.
                        if (!members.Contains(player))
                            members.Add(player);
                    }
                    net.SetMembers(members);
                    // The boss is resolved only among the members just collected. It is the self
                    // player when the boss id equals ClientId, otherwise a member whose relay id
                    // or last relay id matches; with no match the boss becomes null.
                    var boss = sharedNet.BossClientId is { } bossId
                        ? members.FirstOrDefault(candidate =>
                            (candidate.IsSelf && bossId == ClientId)
                            || candidate.RelayId == bossId
                            || candidate.LastRelayId == bossId)
                        : null;
                    net.SetBoss(boss);
                }
                // A copy is iterated because nets are removed from the live collection inside the
                // loop.
                foreach (var staleNet in Nets.ToList())
                {
                    if (liveNetIds.Contains(staleNet.Id))
                        continue;
                    Nets.Remove(staleNet);
                    // The net has already left Nets at this point, so only its _netTalking keys
                    // are dropped here.
                    PruneTalkingForNet(staleNet.Id);
                }
            }
        }
        finally
        {
            _applyingSharedDirectory = false;
        }

        // These refreshes run after the flag is cleared; none of them raises shared-net events.
        // The nameplate and save run once per snapshot rather than once per net.
        FilteredPlayers.Refresh();
        Raise(nameof(PlayerCountText));
        Raise(nameof(NetCountText));
        RefreshMembership();
        RefreshKeyConflicts();
        RaiseSubscriptions();
        RaiseTransmit();
        RefreshDisplayNames();
        RebuildNameplate();
        SaveSoon();
    }

    /// <summary>True when the player has a relay id, so it can be written to the shared directory.</summary>
    public bool CanSharePlayer(VoipPlayerVm player) => TryGetSharedClientId(player, out _);

    /// <summary>
    /// The self player always maps to ClientId, even if a relay id was recorded for it. Other
    /// players use their current relay id, then their last one. Players never linked to the relay
    /// return false and Guid.Empty.
    /// </summary>
    private bool TryGetSharedClientId(VoipPlayerVm player, out Guid clientId)
    {
        if (player.IsSelf)
        {
            clientId = ClientId;
            return true;
        }
        if (player.RelayId is { } relayId)
        {
            clientId = relayId;
            return true;
        }
        if (player.LastRelayId is { } lastRelayId)
        {
            clientId = lastRelayId;
            return true;
        }
        clientId = Guid.Empty;
        return false;
    }

    public IReadOnlyList<uint> GetSelfWireNetIds() =>
        Nets.Where(net => net.Contains(SelfPlayer)).Select(net => net.WireId).Distinct().ToList();

    public IReadOnlyList<(uint WireId, double Volume)> GetNetVolumes() =>
        Nets.Select(net => (net.WireId, net.EffectiveVolume)).ToList();

    public IReadOnlyList<(uint WireId, string Pan)> GetNetPans() =>
        Nets.Select(net => (net.WireId, net.Pan)).ToList();

    public void CycleNetPan(VoipNetVm net) => net.CyclePan();

    public void ToggleNetMute(VoipNetVm net) => net.ToggleMute();

    // Remote members only, local override. RelayId (current wire sender id) preferred,
    // LastRelayId kept as a stable roster id across reconnects.
    public IReadOnlyList<(Guid ClientId, double Volume)> GetPlayerVolumes()
    {
        // Empty ids are skipped. A player whose last id differs from the current one contributes
        // two entries with the same volume, so the setting applies under either id.
        var list = new List<(Guid, double)>();
        foreach (var player in Players)
        {
            if (player.IsSelf)
                continue;
            if (player.RelayId is { } relay && relay != Guid.Empty)
                list.Add((relay, player.Volume));
            if (player.LastRelayId is { } last && last != Guid.Empty
                && (player.RelayId is null || last != player.RelayId.Value))
                list.Add((last, player.Volume));
        }
        return list;
    }

    private void AttachPlayerEvents(VoipPlayerVm player)
    {
        // Copies the current in-game-name preference, and the self shard hash once SelfPlayer
        // exists. A volume change on a remote player is pushed out immediately, while the save is
        // deferred.
        player.SetPreferScHandle(_showInGameNames);
        if (SelfPlayer is not null && !player.IsSelf)
            player.SetReferenceSelfShardHash(SelfPlayer.ShardHash);
        player.VolumeChanged += (_, _) =>
        {
            if (!player.IsSelf) EmitPlayerVolume(player);
            SaveSoon();
        };
    }

    private void EmitPlayerVolume(VoipPlayerVm player)
    {
        // Uses the same two-id rule as GetPlayerVolumes: the current relay id, plus the last relay
        // id when it differs, with empty ids skipped.
        if (player.RelayId is { } relay && relay != Guid.Empty)
            PlayerVolumeChanged?.Invoke(relay, player.Volume);
        if (player.LastRelayId is { } last && last != Guid.Empty
            && (player.RelayId is null || last != player.RelayId.Value))
            PlayerVolumeChanged?.Invoke(last, player.Volume);
    }

    private void AttachNetEvents(VoipNetVm net)
    {
        // Overlay visibility changes which nets produce nameplate rows, so the nameplate is
        // rebuilt and saved immediately.
        net.OverlayVisibilityChanged += (_, _) =>
        {
            RebuildNameplate();
            Save();
        };
        net.VolumeChanged += (_, _) =>
        {
            NetVolumeChanged?.Invoke(net.WireId, net.EffectiveVolume);
            SaveSoon();
        };
        net.PanChanged += (_, _) =>
        {
            NetPanChanged?.Invoke(net.WireId, net.Pan);
            SaveSoon();
        };
        // Shared-definition, priority-speaker and member-video changes are forwarded only for
        // local edits. Member-video still rebuilds and saves during snapshot application, because
        // rows copy CanSelfWatchVideo when they are built.
        net.SharedDefinitionChanged += (_, _) =>
        {
            if (!_applyingSharedDirectory)
                SharedNetChanged?.Invoke(net);
        };
        net.PrioritySpeakerChanged += (_, _) =>
        {
            if (!_applyingSharedDirectory)
                PrioritySpeakerChanged?.Invoke(net);
        };
        net.AllowMemberVideoChanged += (_, _) =>
        {
            if (!_applyingSharedDirectory)
                AllowMemberVideoChanged?.Invoke(net);
            RebuildNameplate();
            Save();
        };
        net.VoiceActivationChanged += (_, _) =>
        {
            // Turning voice activation off clears the transmit flag, so a net opened by voice
            // activity does not stay keyed. The self talking flag is then recomputed across all
            // nets.
            if (!net.IsVoiceActivated)
                net.IsSelfTransmitting = false;
            SelfPlayer.SetTalking(Nets.Any(candidate => candidate.IsSelfTransmitting));
            RefreshNameplateTalking();
            RaiseTransmit();
            VoiceActivationChanged?.Invoke(net);
            SaveSoon();
        };
    }

    private void SaveSoon()
    {
        // Debounce: each call restarts a 250 ms DispatcherTimer, so a burst of changes produces
        // one Save 250 ms after the last call. Removing and re-adding the Tick handler keeps it
        // subscribed exactly once. The timer ticks on the Dispatcher of the thread that first
        // calls this method.
        _saveTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _saveTimer.Stop();
        _saveTimer.Tick -= SaveTimerTick;
        _saveTimer.Tick += SaveTimerTick;
        _saveTimer.Start();
    }

    private System.Windows.Threading.DispatcherTimer? _saveTimer;
    private void SaveTimerTick(object? sender, EventArgs e)
    {
        // Stopping the timer makes it fire once per burst instead of saving every 250 ms.
        _saveTimer?.Stop();
        Save();
    }

    public string SelfDisplayName
    {
        get
        {
            // Prefers the saved relay name. Without one, the self name is shown unless it is the
            // "You" placeholder and an OS user name is available, in which case the user name is
            // used.
            if (string.IsNullOrWhiteSpace(_data.RelayName))
            {
                if (!SelfPlayer.Name.Equals("You", StringComparison.OrdinalIgnoreCase)
                    || string.IsNullOrWhiteSpace(Environment.UserName))
                    return SelfPlayer.Name;
                return Environment.UserName;
            }
            return _data.RelayName;
        }
    }

    public string PlatoonName
    {
        get => _data.PlatoonName;
        set
        {
            // Blank names are ignored; accepted names are trimmed before being stored and saved
            // immediately.
            if (string.IsNullOrWhiteSpace(value) || _data.PlatoonName == value)
                return;
            _data.PlatoonName = value.Trim();
            Raise();
            Save();
        }
    }

    public string PlayerFilter
    {
        get => _playerFilter;
        set
        {
            // Set reports whether the value changed, so the view is refreshed only on a real
            // change. Null is treated as an empty filter.
            if (!Set(ref _playerFilter, value ?? ""))
                return;
            FilteredPlayers.Refresh();
        }
    }

    public bool ShowInGameNames
    {
        get => _showInGameNames;
        set
        {
            if (!Set(ref _showInGameNames, value))
                return;
            // Each player switches its preferred label. The view is refreshed because FilterPlayer
            // matches on DisplayName.
            foreach (var player in Players)
                player.SetPreferScHandle(value);
            Raise(nameof(ShowInGameNamesButtonText));
            FilteredPlayers.Refresh();
        }
    }

    public string ShowInGameNamesButtonText => _showInGameNames ? "NAMES: IN-GAME" : "NAMES: CALLSIGN";

    public bool HasNameplateRows
    {
        get => _hasNameplateRows;
        private set => Set(ref _hasNameplateRows, value);
    }

    public Brush NameplateBackground => _nameplateBackground;

    public double NameplateBackgroundOpacity
    {
        get => Math.Clamp(_data.NameplateBackgroundOpacity, 0.1, 1.0);
        set
        {
            var clean = Math.Clamp(value, 0.1, 1.0);
            // Changes under 0.001 are ignored. The brush alpha is the clamped value times 255,
            // truncated; for example, 0.8 gives 204.
            if (Math.Abs(_data.NameplateBackgroundOpacity - clean) < 0.001)
                return;

            _data.NameplateBackgroundOpacity = clean;
            _nameplateBackground.Color = Color.FromArgb((byte)(clean * 255), 8, 18, 13);
            Raise();
            Raise(nameof(NameplateOpacityText));
            SaveSoon();
        }
    }

    public string NameplateOpacityText => (NameplateBackgroundOpacity * 100).ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + "%";
    public string NameplateToggleKey
    {
        // A blank stored value reads as the default key. Writes are trimmed and upper-cased so
        // conflict checks compare like with like. The conflict refresh is needed because PTT keys
        // are checked against this overlay key.
        get => string.IsNullOrWhiteSpace(_data.NameplateToggleKey) ? "F10" : _data.NameplateToggleKey;
        set
        {
            var clean = string.IsNullOrWhiteSpace(value) ? "F10" : value.Trim().ToUpperInvariant();
            if (string.Equals(_data.NameplateToggleKey, clean, StringComparison.Ordinal))
                return;
            _data.NameplateToggleKey = clean;
            Raise();
            RefreshKeyConflicts();
            Save();
        }
    }
    public string NameplateSizeUpKey
    {
        // Same default-and-normalise pattern as the toggle key, with its own default chord; any
        // change re-runs the PTT conflict check.
        get => string.IsNullOrWhiteSpace(_data.NameplateSizeUpKey) ? "CTRL+ALT+PAGEUP" : _data.NameplateSizeUpKey;
        set
        {
            var clean = string.IsNullOrWhiteSpace(value) ? "CTRL+ALT+PAGEUP" : value.Trim().ToUpperInvariant();
            if (string.Equals(_data.NameplateSizeUpKey, clean, StringComparison.Ordinal))
                return;
            _data.NameplateSizeUpKey = clean;
            Raise();
            RefreshKeyConflicts();
            Save();
        }
    }
    public string NameplateSizeDownKey
    {
        get => string.IsNullOrWhiteSpace(_data.NameplateSizeDownKey) ? "CTRL+ALT+PAGEDOWN" : _data.NameplateSizeDownKey;
        set
        {
            var clean = string.IsNullOrWhiteSpace(value) ? "CTRL+ALT+PAGEDOWN" : value.Trim().ToUpperInvariant();
            if (string.Equals(_data.NameplateSizeDownKey, clean, StringComparison.Ordinal))
                return;
            _data.NameplateSizeDownKey = clean;
            Raise();
            RefreshKeyConflicts();
            Save();
        }
    }

    public bool AllowLeaderVideoFeed
    {
        get => _data.AllowLeaderVideoFeed;
        set
        {
            if (_data.AllowLeaderVideoFeed == value) return;
            _data.AllowLeaderVideoFeed = value;
            Raise();
            Save();
        }
    }
    public string VideoTransport
    {
        // Both read and write go through Normalize, so the stored value and the value shown always
        // use the normalised form.
        get => VideoTransportModes.Normalize(_data.VideoTransport);
        set
        {
            var clean = VideoTransportModes.Normalize(value);
            if (string.Equals(_data.VideoTransport, clean, StringComparison.Ordinal))
                return;
            _data.VideoTransport = clean;
            Raise();
            Save();
        }
    }
    public string VideoFeedToggleKey
    {
        // Video feed hotkeys follow the same pattern: blank falls back to a default chord, input
        // is upper-cased, and PTT conflicts are recomputed.
        get => string.IsNullOrWhiteSpace(_data.VideoFeedToggleKey) ? "CTRL+ALT+V" : _data.VideoFeedToggleKey;
        set
        {
            var clean = string.IsNullOrWhiteSpace(value) ? "CTRL+ALT+V" : value.Trim().ToUpperInvariant();
            if (string.Equals(_data.VideoFeedToggleKey, clean, StringComparison.Ordinal))
                return;
            _data.VideoFeedToggleKey = clean;
            Raise();
            RefreshKeyConflicts();
            Save();
        }
    }
    public string VideoFeedNextKey
    {
        get => string.IsNullOrWhiteSpace(_data.VideoFeedNextKey) ? "CTRL+ALT+N" : _data.VideoFeedNextKey;
        set
        {
            var clean = string.IsNullOrWhiteSpace(value) ? "CTRL+ALT+N" : value.Trim().ToUpperInvariant();
            if (string.Equals(_data.VideoFeedNextKey, clean, StringComparison.Ordinal))
                return;
            _data.VideoFeedNextKey = clean;
            Raise();
            RefreshKeyConflicts();
            Save();
        }
    }
    public string VideoFeedPrevKey
    {
        get => string.IsNullOrWhiteSpace(_data.VideoFeedPrevKey) ? "CTRL+ALT+B" : _data.VideoFeedPrevKey;
        set
        {
            var clean = string.IsNullOrWhiteSpace(value) ? "CTRL+ALT+B" : value.Trim().ToUpperInvariant();
            if (string.Equals(_data.VideoFeedPrevKey, clean, StringComparison.Ordinal))
                return;
            _data.VideoFeedPrevKey = clean;
            Raise();
            RefreshKeyConflicts();
            Save();
        }
    }

    public void SetWatchedVideos(IEnumerable<(string NetId, Guid ViewerClientId)> watched)
    {
        // Replaces the whole set, then patches existing rows in place rather than rebuilding.
        // Header and overflow rows have no player and are set to false. Remote players are matched
        // only by their current relay id, so an unlinked player is never shown as watched.
        _watchedVideos.Clear();
        foreach (var kv in watched)
            _watchedVideos.Add(kv);
        foreach (var row in NameplateRows)
        {
            if (row.Player is null)
            { row.IsVideoWatched = false; continue; }
            Guid viewerClientId = row.Player.IsSelf ? ClientId : (row.Player.RelayId ?? Guid.Empty);
            row.IsVideoWatched = viewerClientId != Guid.Empty
                                 && _watchedVideos.Contains((row.NetId, viewerClientId));
        }
    }

    public void SetMyFeedViewer(string viewerName)
    {
        // Trimmed and compared case-insensitively, so a repeated report does nothing. An empty
        // name clears every row's flag.
        var name = (viewerName ?? "").Trim();
        if (string.Equals(_myFeedViewerName, name, StringComparison.OrdinalIgnoreCase))
            return;
        _myFeedViewerName = name;
        foreach (var row in NameplateRows)
            row.IsWatchingMyFeed = IsPlayerWatchingMyFeed(row.Player);
    }

    private bool IsPlayerWatchingMyFeed(VoipPlayerVm? player)
    {
        if (string.IsNullOrEmpty(_myFeedViewerName) || player is null)
            return false;
        // Matches by display name or raw name, so two players sharing a Name both show as
        // watching.
        return string.Equals(player.DisplayName, _myFeedViewerName, StringComparison.OrdinalIgnoreCase)
            || string.Equals(player.Name, _myFeedViewerName, StringComparison.OrdinalIgnoreCase);
    }

    public void AdjustNameplateOpacity(double delta)
    {
        // Goes through the setter, so clamping, the brush update and SaveSoon all apply. For
        // example, 0.95 plus 0.1 ends at 1.0.
        NameplateBackgroundOpacity += delta;
    }

    public string PlayerCountText => Players.Count == 1 ? "1 PLAYER" : $"{Players.Count} PLAYERS";
    public string NetCountText => Nets.Count == 1 ? "1 NET" : $"{Nets.Count} NETS";
    public string RosterStatusText => "ROSTER: MANUAL";
    public string VoiceStatusText => "VOICE: RELAY";
    public string PhaseText => "VOICE LINK // AES-GCM // PTT / VOX PER NET";

    private double _inputLevel;
    public void SetInputLevel(double normalized)
    {
        // Peak-hold decay: the new level is the larger of the clamped input and 75% of the
        // previous level. For example, a previous 0.8 and an input of 0.1 give 0.6, then 0.45 on
        // the next quiet sample. Levels under 0.004 snap to zero, and moves under 0.001 raise
        // nothing.
        var smoothed = Math.Max(Math.Clamp(normalized, 0.0, 1.0), _inputLevel * 0.75);
        if (smoothed < 0.004)
            smoothed = 0.0;
        if (Math.Abs(smoothed - _inputLevel) < 0.001)
            return;
        _inputLevel = smoothed;
        Raise(nameof(InputLevel));
        Raise(nameof(InputLevelPercent));
        Raise(nameof(InputLevelText));
    }

    public void ResetInputLevel()
    {
        // The early return avoids raising three notifications when the meter is already at zero.
        if (_inputLevel == 0.0)
            return;
        _inputLevel = 0.0;
        Raise(nameof(InputLevel));
        Raise(nameof(InputLevelPercent));
        Raise(nameof(InputLevelText));
    }

    public VoipPlayerVm? AddPlayer(string name)
    {
        // Blank names return null. An existing player with the same name in any case, the self
        // player included, is returned instead of creating a duplicate.
        var clean = (name ?? "").Trim();
        if (clean.Length == 0)
            return null;

        var existing = Players.FirstOrDefault(player =>
            player.Name.Equals(clean, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
            return existing;

        // The new player has no relay ids, so CanSharePlayer is false for it until the relay links
        // it. No shared-net event is raised here.
        var player = new VoipPlayerVm(new VoipPlayerData
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = clean
        });
        Players.Add(player);
        AttachPlayerEvents(player);
        IndexPlayer(player);
        RefreshDisplayNames();
        RefreshMembership();
        FilteredPlayers.Refresh();
        Raise(nameof(PlayerCountText));
        Save();
        return player;
    }

    public void RemovePlayer(VoipPlayerVm player)
    {
        if (player.IsSelf)
            return;

        // The affected nets are captured before removal; they are needed afterwards for the
        // shared-net events.
        var affected = Nets.Where(net => net.Contains(player)).ToList();
        foreach (var net in affected)
            net.RemoveMember(player);
        // Talking state is pruned while the player is still in its nets' data, and the player is
        // unindexed while its ids are still set. The player and its telemetry stamp are removed
        // after that.
        PruneTalking(player.Id);
        UnindexPlayer(player);
        Players.Remove(player);
        _lastTelemetryUtc.Remove(player.Id);
        RaiseSubscriptions();
        RefreshDisplayNames();
        RefreshMembership();
        FilteredPlayers.Refresh();
        RefreshKeyConflicts();
        RebuildNameplate();
        Raise(nameof(PlayerCountText));
        Save();
        // Each net that lost the member is published after the save, unless a snapshot is being
        // applied.
        if (!_applyingSharedDirectory)
        {
            foreach (var net in affected)
                SharedNetChanged?.Invoke(net);
        }
    }

    /// <summary>
    /// Walks the nets in order. A blank, unknown or already-used accent is replaced by the first
    /// unused name. For example, "Green", "green", "purple" becomes "Green", "cyan", "amber". With
    /// more than 16 nets the fallback repeats the first name. Only replaced accents are written, so
    /// a valid accent keeps its original case.
    /// </summary>
    private static bool EnsureUniqueNetAccents(IReadOnlyList<VoipNetData> nets)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var changed = false;
        foreach (var net in nets)
        {
            var accent = (net.Accent ?? "").Trim().ToLowerInvariant();
            if (accent.Length == 0 || !AccentNames.Contains(accent, StringComparer.OrdinalIgnoreCase) || used.Contains(accent))
            {
                accent = AccentNames.FirstOrDefault(candidate => !used.Contains(candidate)) ?? AccentNames[0];
                net.Accent = accent;
                changed = true;
            }
            used.Add(accent);
        }
        return changed;
    }

    private string NextFreeAccent()
    {
        // Returns the first unused accent. When all 16 are taken it cycles by net count; for
        // example, with 17 nets it picks index 1, "cyan".
        var used = new HashSet<string>(Nets.Select(net => net.Accent.ToLowerInvariant()), StringComparer.OrdinalIgnoreCase);
        return AccentNames.FirstOrDefault(candidate => !used.Contains(candidate))
               ?? AccentNames[Nets.Count % AccentNames.Length];
    }

    public VoipNetVm AddNet()
    {
        // Starts at count plus one and steps up until the name is free. For example, with "NET 1"
        // and "NET 3" present it tries "NET 3", finds it taken, and uses "NET 4".
        var index = Nets.Count + 1;
        var name = $"NET {index}";
        while (Nets.Any(net => net.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            index++;
            name = $"NET {index}";
        }

        var net = new VoipNetVm(new VoipNetData
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = name,
            Accent = NextFreeAccent()
        });
        Nets.Add(net);
        AttachNetEvents(net);
        RaiseSubscriptions();
        RefreshMembership();
        Raise(nameof(NetCountText));
        RebuildNameplate();
        Save();
        if (!_applyingSharedDirectory)
            SharedNetChanged?.Invoke(net);
        return net;
    }

    public void DeleteNet(VoipNetVm net)
    {
        // Remove returns false for a net that is not in the collection, and then nothing else
        // runs.
        if (!Nets.Remove(net))
            return;
        PruneTalkingForNet(net.Id);
        RaiseSubscriptions();
        RaiseTransmit();
        RefreshMembership();
        Raise(nameof(NetCountText));
        RefreshKeyConflicts();
        RebuildNameplate();
        Save();
        if (!_applyingSharedDirectory)
            SharedNetDeleted?.Invoke(net.Id);
    }

    public void RenameNet(VoipNetVm net, string name)
    {
        // Blank names are ignored. After renaming, NetVolumeChanged is emitted for the net's
        // current WireId along with the usual refreshes.
        var cleanName = (name ?? "").Trim();
        if (cleanName.Length == 0)
            return;

        net.Name = cleanName;
        RaiseSubscriptions();
        NetVolumeChanged?.Invoke(net.WireId, net.EffectiveVolume);
        RefreshKeyConflicts();
        RebuildNameplate();
        Save();
        if (!_applyingSharedDirectory)
            SharedNetChanged?.Invoke(net);
    }

    public void AddMember(VoipNetVm net, VoipPlayerVm player)
    {
        // AddMember reporting false (no change) skips every refresh, the save and the shared
        // event.
        if (!net.AddMember(player))
            return;
        RaiseSubscriptions();
        RefreshMembership();
        RebuildNameplate();
        Save();
        if (!_applyingSharedDirectory)
            SharedNetChanged?.Invoke(net);
    }

    public void RemoveMember(VoipNetVm net, VoipPlayerVm player)
    {
        if (!net.RemoveMember(player))
            return;
        // Clears both this view model's talking key and the net's own member talking flag for the
        // removed pair.
        _netTalking.Remove((player.Id, net.Id));
        net.SetMemberTalking(player.Id, false);
        RaiseSubscriptions();
        RefreshMembership();
        RebuildNameplate();
        Save();
        if (!_applyingSharedDirectory)
            SharedNetChanged?.Invoke(net);
    }

    public void SetBoss(VoipNetVm net, VoipPlayerVm player)
    {
        // The player is added as a member first, so the boss is always a member. The AddMember
        // result is ignored because an existing member is fine here.
        net.AddMember(player);
        net.SetBoss(player);
        RaiseSubscriptions();
        RefreshMembership();
        RebuildNameplate();
        Save();
        if (!_applyingSharedDirectory)
            SharedNetChanged?.Invoke(net);
    }

    public void ClearBoss(VoipNetVm net)
    {
        net.SetBoss(null);
        RebuildNameplate();
        Save();
        if (!_applyingSharedDirectory)
            SharedNetChanged?.Invoke(net);
    }

    public void SetPttKey(VoipNetVm net, string? key)
    {
        // After the key changes, conflicts are rechecked and the self talking flag and transmit
        // set are recomputed from every net.
        net.SetPttKey(key);
        RefreshKeyConflicts();
        SelfPlayer.SetTalking(Nets.Any(candidate => candidate.IsSelfTransmitting));
        RefreshNameplateTalking();
        RaiseTransmit();
        Save();
    }

    public void ClearPttKey(VoipNetVm net)
    {
        net.SetPttKey(null);
        RefreshKeyConflicts();
        SelfPlayer.SetTalking(Nets.Any(candidate => candidate.IsSelfTransmitting));
        RefreshNameplateTalking();
        RaiseTransmit();
        Save();
    }

    public void SetVoiceActivation(VoipNetVm net, bool active) => net.SetVoiceActivation(active);

    public void SetVoiceActivationOpen(uint netId, bool open)
    {
        // Applies only to voice-activated nets found by wire id, and only on a real change.
        // RaiseTransmit is not needed because voice-activated nets are excluded from
        // TransmitNetsChanged.
        var net = Nets.FirstOrDefault(candidate => candidate.WireId == netId);
        if (net is null || !net.IsVoiceActivated || net.IsSelfTransmitting == open)
            return;
        net.IsSelfTransmitting = open;
        SelfPlayer.SetTalking(Nets.Any(candidate => candidate.IsSelfTransmitting));
        RefreshNameplateTalking();
    }

    public bool HandlePttKey(uint virtualKey, ModifierKeys modifiers, bool isDown)
    {
        // END, F9 and F10 are reserved by the overlay and never claimed as PTT.
        if (virtualKey is 0x23 or 0x78 or 0x79)
            return false;
        // Every PTT net whose cached binding matches both the key and the exact modifier set
        // follows isDown, so nets sharing a key transmit together. An X binding does not fire for
        // Ctrl+X. Voice-activated nets are skipped.
        var consumed = false;
        foreach (var net in Nets)
        {
            if (!net.HasPttKey || net.IsVoiceActivated)
                continue;
            if (net.TryGetCachedPttBinding(out var boundKey, out var boundModifiers) &&
                boundKey == virtualKey && boundModifiers == modifiers)
            {
                net.IsSelfTransmitting = isDown;
                consumed = true;
            }
        }
        // An unmatched key returns false so the caller can pass it on; a match updates talking and
        // transmit state once for the whole set.
        if (!consumed)
            return false;
        SelfPlayer.SetTalking(Nets.Any(candidate => candidate.IsSelfTransmitting));
        RefreshNameplateTalking();
        RaiseTransmit();
        return true;
    }

    private void RefreshNameplateTalking()
    {
        foreach (var row in NameplateRows)
        {
            if (row.Player is null)
                continue;
            if (row.Player.IsSelf)
            {
                // Self rows reflect that net's own transmit flag; remote rows read the talking key
                // for that player and net.
                row.IsTalking = Nets.FirstOrDefault(candidate => candidate.Id == row.NetId)?.IsSelfTransmitting == true;
            }
            else
            {
                row.IsTalking = IsTalkingOnNet(row.Player, row.NetId);
            }
        }
    }

    public void UpdateSelfVitals(double? heartRate, double? healthPercent)
    {
        SelfPlayer.UpdateVitals(heartRate, healthPercent);
    }

    public event Action? FriendlyRosterChanged;

    public void UpdateSelfScIdentity(string? handle, string? geid, string? vehicleId = null)
    {
        // Saves only when the remembered handle changed, which keeps frequent identity updates
        // from causing writes.
        var prior = SelfPlayer.LastScHandle;
        SelfPlayer.SetScIdentity(handle, geid, vehicleId);
        if (!string.Equals(prior, SelfPlayer.LastScHandle, StringComparison.Ordinal))
            SaveSoon();
    }

    public void SeedSelfScHandle(string? handle)
    {
        // SeedLastScHandle reports whether anything changed; only then is a save scheduled.
        if (SelfPlayer.SeedLastScHandle(handle))
            SaveSoon();
    }

    public IReadOnlyList<FriendlyPlayerIdentity> GetFriendlyIdentities()
    {
        var list = new List<FriendlyPlayerIdentity>();
        foreach (var player in Players)
        {
            // Only online remote players with at least one of handle, GEID or vehicle id are
            // included. Missing parts are passed as empty strings.
            if (player.IsSelf || !player.IsOnline)
                continue;
            var handle = player.EffectiveScHandle;
            if (string.IsNullOrWhiteSpace(handle) && string.IsNullOrWhiteSpace(player.ScGeid)
                && string.IsNullOrWhiteSpace(player.ScVehicleId))
                continue;
            list.Add(new FriendlyPlayerIdentity(
                player.DisplayName,
                handle ?? "",
                player.ScGeid ?? "",
                player.ScVehicleId ?? ""));
        }
        return list;
    }

    public void UpdateSelfContext(
        double? heartRate,
        double? healthPercent,
        string? shipName,
        string? crewRole,
        double? shieldPercent = null,
        double? hullPercent = null,
        byte fallbackLifeState = 0,
        byte fallbackShipState = 0,
        string? location = null,
        string? qtDestination = null,
        byte contextFlags = 0,
        uint shardHash = 0,
        byte flightFlags = 0,
        byte qtFuelPercent = 255,
        byte h2FuelPercent = 255,
        byte qtProgressPct = 255,
        ushort qtEtaSeconds = 0,
        byte threatFlags = 0)
    {
        SelfPlayer.UpdateVitals(heartRate, healthPercent);
        // When telemetry is on, the fallback life state is forced to zero; likewise the fallback
        // ship state is zeroed when a hull value is present.
        SelfPlayer.SetFallbackLifeState(SelfPlayer.TelemetryOn ? (byte)0 : fallbackLifeState);
        SelfPlayer.SetVehicle(shipName, crewRole);
        // Percentages are rounded with Math.Round's default midpoint-to-even rule, so 72.5 becomes
        // 72 and 73.5 becomes 74.
        SelfPlayer.SetShipStatus(
            shieldPercent.HasValue ? (int)Math.Round(shieldPercent.Value) : null,
            hullPercent.HasValue ? (int)Math.Round(hullPercent.Value) : null);
        SelfPlayer.SetFallbackShipState(hullPercent.HasValue ? (byte)0 : fallbackShipState);
        SelfPlayer.SetGameContext(location, qtDestination, contextFlags, shardHash);
        // Every teammate gets the new self shard hash as its reference value.
        foreach (var teammate in Players)
        {
            if (!teammate.IsSelf)
                teammate.SetReferenceSelfShardHash(shardHash);
        }
        SelfPlayer.SetFlightTelemetry(flightFlags, qtFuelPercent, h2FuelPercent, qtProgressPct, qtEtaSeconds, threatFlags);
    }

    public VoipPlayerVm? UpsertRelayPlayer(Guid relayId, string name, IReadOnlyCollection<uint> wireNets)
    {
        // Packets for this client's own id return null so the self player is never turned into a
        // remote row.
        if (relayId == ClientId)
            return null;
        // Match by client id first, then by last client id, then by callsign to avoid duplicate rows.
        // LastRelayId survives reconnects with a fresh wire id so the roster slot stays stable.
        var player = _playersByRelayId.TryGetValue(relayId, out var relayMatch) && !relayMatch.IsSelf
            ? relayMatch
            : _playersByLastRelayId.TryGetValue(relayId, out var lastMatch) && !lastMatch.IsSelf
                ? lastMatch
                : Players.FirstOrDefault(candidate =>
                      !candidate.IsSelf
                      && candidate.RelayId is null
                      && candidate.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (player is null)
        {
            player = new VoipPlayerVm(new VoipPlayerData
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = name
            });
            Players.Add(player);
            AttachPlayerEvents(player);
            IndexPlayer(player);
            Raise(nameof(PlayerCountText));
        }
        // SetPlayerRelayId re-indexes under the new id. The stored volume is then emitted so the
        // audio side applies it to this id as well.
        SetPlayerRelayId(player, relayId);
        if (!player.IsSelf) EmitPlayerVolume(player);
        // The name from the relay wins when non-blank; display names are recomputed because
        // numbering depends on every name.
        if (!string.IsNullOrWhiteSpace(name) && !string.Equals(player.Name, name, StringComparison.Ordinal))
            player.Name = name;
        RefreshDisplayNames();

        var changedMembership = false;
        // In shared-directory mode the wire net list is not the source of truth for nameplates.
        if (!HasSharedDirectory)
        {
            // Wire nets only add memberships here; a player leaving a wire net is not removed from
            // it.
            foreach (var net in Nets)
            {
                if (wireNets.Contains(net.WireId) && !net.Contains(player))
                {
                    net.AddMember(player);
                    changedMembership = true;
                }
            }
        }

        if (changedMembership)
        {
            RefreshMembership();
            RebuildNameplate();
            RaiseSubscriptions();
        }
        FilteredPlayers.Refresh();
        SaveSoon();
        return player;
    }

    public void SetSelfOnline(bool online)
    {
        if (SelfPlayer.IsOnline == online)
            return;

        SelfPlayer.SetSelfOnline(online);
        // The view is refreshed because FilterPlayer hides every remote player while the self
        // player is offline.
        FilteredPlayers.Refresh();
        Raise(nameof(PlayerCountText));
    }

    // Voice-server join: drop any stale roster/nets from the previous server
    // and leave shared-directory mode until the new server sends a snapshot.
    public void PrepareForServerJoin()
    {
        _applyingSharedDirectory = true;
        try
        {
            foreach (var net in Nets)
            {
                // Preferences are stored under both id and name so the next server's nets can be
                // matched either way. Entries from earlier joins stay unless overwritten.
                _savedLocalNetPrefs[net.Id] = (net.PttKey, net.IsVoiceActivated, net.VoiceActivationThreshold, net.Volume, net.IsMuted, net.Pan, net.ShowOnOverlay, (net.ShowPersonalVitals, net.ShowShipVitals));
                if (!string.IsNullOrWhiteSpace(net.Name))
                    _savedLocalNetPrefs[net.Name] = (net.PttKey, net.IsVoiceActivated, net.VoiceActivationThreshold, net.Volume, net.IsMuted, net.Pan, net.ShowOnOverlay, (net.ShowPersonalVitals, net.ShowShipVitals));
            }
            _netTalking.Clear();
            _watchedVideos.Clear();
            _myFeedViewerName = "";
            _lastTelemetryUtc.Clear();
            // Nets and remote players are removed and the indexes rebuilt with only the self
            // player. Nothing is saved here, so the stored roster changes only at the next save.
            foreach (var net in Nets.ToList())
                Nets.Remove(net);
            foreach (var player in Players.Where(p => !p.IsSelf).ToList())
                Players.Remove(player);
            _playersById.Clear();
            _playersByRelayId.Clear();
            _playersByLastRelayId.Clear();
            IndexPlayer(SelfPlayer);

            HasSharedDirectory = false;
            SharedDirectoryVersion = 0;
            FilteredPlayers.Refresh();
            RefreshMembership();
            RefreshKeyConflicts();
            RebuildNameplate();
            Raise(nameof(PlayerCountText));
            Raise(nameof(NetCountText));
            RaiseSubscriptions();
            RaiseTransmit();
        }
        finally
        {
            _applyingSharedDirectory = false;
        }
    }

    public void ClearRelayLinks()
    {
        var changed = false;
        // Each linked remote player is unlinked through SetPlayerRelayId so the relay-id index
        // stays in step; a save is scheduled only if something changed.
        foreach (var player in Players.Where(candidate => !candidate.IsSelf))
        {
            if (player.RelayId is not null)
            {
                SetPlayerRelayId(player, null);
                changed = true;
            }
        }
        if (changed)
            SaveSoon();
    }

    /// <summary>
    /// Existing entries are overwritten, so the player indexed last wins a shared id. Empty relay
    /// ids are skipped, and the self player is never put in the last-id index.
    /// </summary>
    private void IndexPlayer(VoipPlayerVm player)
    {
        _playersById[player.Id] = player;
        if (player.RelayId is { } relayId && relayId != Guid.Empty)
            _playersByRelayId[relayId] = player;
        if (!player.IsSelf && player.LastRelayId is { } lastRelayId && lastRelayId != Guid.Empty)
            _playersByLastRelayId[lastRelayId] = player;
    }

    private void UnindexPlayer(VoipPlayerVm player)
    {
        // Each entry is removed only when it points at this player, so another player now holding
        // the same id keeps its entry.
        if (_playersById.TryGetValue(player.Id, out var indexed) && ReferenceEquals(indexed, player))
            _playersById.Remove(player.Id);

        if (player.RelayId is { } relayId && _playersByRelayId.TryGetValue(relayId, out var relayIndexed)
            && ReferenceEquals(relayIndexed, player))
        {
            _playersByRelayId.Remove(relayId);
        }

        if (player.LastRelayId is { } lastRelayId && _playersByLastRelayId.TryGetValue(lastRelayId, out var lastIndexed)
            && ReferenceEquals(lastIndexed, player))
        {
            _playersByLastRelayId.Remove(lastRelayId);
        }
    }

    private void SetPlayerRelayId(VoipPlayerVm player, Guid? relayId)
    {
        // Must unindex under the old ids before changing them and reindex after; skipping either
        // step leaves stale keys or unreachable players.
        UnindexPlayer(player);
        player.SetRelayId(relayId);
        IndexPlayer(player);
    }

    private VoipPlayerVm? FindRelayPlayer(Guid relayId, bool markOnline)
    {
        // Current relay id first. A last-relay-id hit for a remote player relinks it to this id
        // when markOnline is set, so later lookups use the fast path.
        if (_playersByRelayId.TryGetValue(relayId, out var player))
            return player;
        // Stable across reconnects (wire id rotates): same roster row.
        if (_playersByLastRelayId.TryGetValue(relayId, out player) && !player.IsSelf)
        {
            if (markOnline)
                SetPlayerRelayId(player, relayId);
            return player;
        }
        return null;
    }

    public void RemoveRelayPlayer(Guid relayId)
    {
        // Only players currently linked by this id are affected; the self player is never cleared.
        if (!_playersByRelayId.TryGetValue(relayId, out var player) || player.IsSelf)
            return;

        // Unlinks the player and resets its live data to the same empty values used by
        // ExpireRelayTelemetry. The roster is told only if identity fields actually cleared.
        SetPlayerRelayId(player, null);
        player.SetTalking(false);
        player.UpdateVitals(null, null);
        player.SetFallbackLifeState(0);
        player.SetVehicle(null, null);
        player.SetShipStatus(null, null);
        player.SetFallbackShipState(0);
        player.SetGameContext(null, null, 0, 0);
        player.SetFlightTelemetry(0, 255, 255, 255, 0, 0);
        var identityCleared = player.SetScIdentity(null, null, null);
        _lastTelemetryUtc.Remove(player.Id);
        PruneTalking(player.Id);
        if (identityCleared)
            FriendlyRosterChanged?.Invoke();
        RefreshNameplateTalking();
        SaveSoon();
    }

    public void UpdateRelayPlayerTelemetry(Guid relayId, RelayTelemetry telemetry)
    {
        // Any telemetry relinks a player found by its last relay id. The stamp is refreshed before
        // the fields are applied.
        var player = FindRelayPlayer(relayId, markOnline: true);
        if (player is null || player.IsSelf)
            return;

        _lastTelemetryUtc[player.Id] = DateTime.UtcNow;
        player.SetVehicle(telemetry.Ship, telemetry.CrewRole);
        player.SetShipStatus(telemetry.ShieldPercent, telemetry.HullPercent);
        player.SetFallbackShipState(telemetry.HullPercent is not null ? (byte)0 : telemetry.FallbackShipState);
        player.SetReferenceSelfShardHash(SelfPlayer.ShardHash);
        player.SetGameContext(telemetry.Location, telemetry.QtDestination, telemetry.ContextFlags, telemetry.ShardHash);
        player.SetFlightTelemetry(
            telemetry.FlightFlags,
            telemetry.QtFuelPercent,
            telemetry.H2FuelPercent,
            telemetry.QtProgressPct,
            telemetry.QtEtaSeconds,
            telemetry.ThreatFlags);
        var priorHandle = player.LastScHandle;
        if (player.SetScIdentity(telemetry.ScHandle, telemetry.ScGeid, telemetry.ScVehicleId))
        {
            if (!string.Equals(priorHandle, player.LastScHandle, StringComparison.Ordinal))
                SaveSoon();
            FriendlyRosterChanged?.Invoke();
        }
        // Without vitals, heart rate and health are cleared and the packet's fallback life state
        // is shown; with vitals, the fallback is zeroed.
        if (!telemetry.HasVitals)
        {
            player.UpdateVitals(null, null);
            player.SetFallbackLifeState(telemetry.FallbackLifeState);
            return;
        }
        player.SetFallbackLifeState(0);
        player.UpdateVitals(
            telemetry.HeartRate,
            telemetry.HealthPercent);
    }

    public void UpdateRelayPlayerVitals(RelayTelemetryEntry entry)
        => UpdateRelayPlayerVitals(entry, DateTime.UtcNow);

    public void UpdateRelayPlayersVitals(IReadOnlyList<RelayTelemetryEntry> entries)
    {
        if (entries.Count == 0)
            return;
        // One timestamp is taken for the whole batch, so all of these entries expire together.
        var now = DateTime.UtcNow;
        foreach (var entry in entries)
            UpdateRelayPlayerVitals(entry, now);
    }

    private void UpdateRelayPlayerVitals(RelayTelemetryEntry entry, DateTime now)
    {
        var player = FindRelayPlayer(entry.ClientId, markOnline: true);
        if (player is null || player.IsSelf)
            return;

        _lastTelemetryUtc[player.Id] = now;
        // Ship status and vitals are each applied or cleared by their own presence flag; each
        // fallback state is used only when the real value is absent.
        if (entry.HasShipStatus)
        {
            player.SetShipStatus(entry.ShieldPercent, entry.HullPercent);
            player.SetFallbackShipState(entry.HullPercent is not null ? (byte)0 : entry.FallbackShipState);
        }
        else
        {
            player.SetShipStatus(null, null);
            player.SetFallbackShipState(entry.FallbackShipState);
        }

        if (entry.HasVitals)
        {
            player.SetFallbackLifeState(0);
            player.UpdateVitals(
                entry.HeartRate,
                entry.HealthPercent);
        }
        else
        {
            player.UpdateVitals(null, null);
            player.SetFallbackLifeState(entry.FallbackLifeState);
        }
    }

    public void UpdateRelayPlayerIdentity(
        Guid relayId,
        string? ship,
        string? role,
        string? scHandle = null,
        string? scGeid = null,
        string? scVehicleId = null,
        string? location = null,
        string? qtDestination = null,
        byte contextFlags = 0,
        uint shardHash = 0,
        byte flightFlags = 0,
        byte qtFuelPercent = 255,
        byte h2FuelPercent = 255,
        byte qtProgressPct = 255,
        ushort qtEtaSeconds = 0,
        byte threatFlags = 0)
    {
        var player = FindRelayPlayer(relayId, markOnline: true);
        if (player is null || player.IsSelf)
            return;

        // The stamp is refreshed only when the packet carries some content, so empty identity
        // packets do not keep stale telemetry alive. The fields are applied either way.
        if (!string.IsNullOrEmpty(ship)
            || !string.IsNullOrEmpty(role)
            || !string.IsNullOrEmpty(location)
            || !string.IsNullOrEmpty(qtDestination)
            || contextFlags != 0
            || flightFlags != 0)
        {
            _lastTelemetryUtc[player.Id] = DateTime.UtcNow;
        }
        player.SetVehicle(ship, role);
        player.SetReferenceSelfShardHash(SelfPlayer.ShardHash);
        player.SetGameContext(location, qtDestination, contextFlags, shardHash);
        player.SetFlightTelemetry(flightFlags, qtFuelPercent, h2FuelPercent, qtProgressPct, qtEtaSeconds, threatFlags);
        var priorHandle = player.LastScHandle;
        if (player.SetScIdentity(scHandle, scGeid, scVehicleId))
        {
            if (!string.Equals(priorHandle, player.LastScHandle, StringComparison.Ordinal))
                SaveSoon();
            FriendlyRosterChanged?.Invoke();
        }
    }

    public void ExpireRelayTelemetry(TimeSpan timeout)
    {
        // Entries stamped at or before the cutoff expire. For example, with a 10 s timeout, a
        // stamp 12 s old is cleared and one 8 s old is kept.
        var cutoff = DateTime.UtcNow - timeout;
        var identityCleared = false;
        // A copy is iterated because entries are removed inside the loop. Stamps for players no
        // longer indexed are simply dropped.
        foreach (var kv in _lastTelemetryUtc.ToList())
        {
            var (playerId, lastTime) = (kv.Key, kv.Value);
            if (lastTime > cutoff)
                continue;

            if (_playersById.TryGetValue(playerId, out var player))
            {
                player.UpdateVitals(null, null);
                player.SetFallbackLifeState(0);
                player.SetVehicle(null, null);
                player.SetShipStatus(null, null);
                player.SetFallbackShipState(0);
                player.SetGameContext(null, null, 0, 0);
                player.SetFlightTelemetry(0, 255, 255, 255, 0, 0);
                if (player.SetScIdentity(null, null, null))
                    identityCleared = true;
            }
            _lastTelemetryUtc.Remove(playerId);
        }
        // The roster event is raised at most once per sweep, and only if some identity was
        // cleared.
        if (identityCleared)
            FriendlyRosterChanged?.Invoke();
    }

    public void ClearRelayTelemetry()
    {
        // Clears all stamps and every remote player's live data in one pass, raising the roster
        // event at most once.
        _lastTelemetryUtc.Clear();
        var identityCleared = false;
        foreach (var player in Players.Where(p => !p.IsSelf))
        {
            player.UpdateVitals(null, null);
            player.SetFallbackLifeState(0);
            player.SetVehicle(null, null);
            player.SetShipStatus(null, null);
            player.SetFallbackShipState(0);
            player.SetGameContext(null, null, 0, 0);
            player.SetFlightTelemetry(0, 255, 255, 255, 0, 0);
            if (player.SetScIdentity(null, null, null))
                identityCleared = true;
        }
        if (identityCleared)
            FriendlyRosterChanged?.Invoke();
    }

    public void SetRelayTalking(Guid relayId, uint wireNetId, bool talking)
    {
        var player = FindRelayPlayer(relayId, markOnline: true);
        // Non-members and unknown nets are ignored. A talking packet for a player found by last
        // relay id relinks it.
        if (player is null || player.IsSelf)
            return;

        var net = Nets.FirstOrDefault(candidate => candidate.WireId == wireNetId);
        if (net is null || !net.Contains(player))
            return;

        var key = (player.Id, net.Id);
        if (talking)
            _netTalking[key] = true;
        else
            _netTalking.Remove(key);
        net.SetMemberTalking(player.Id, talking);

        // The player's overall talking flag stays on while any net key for the player remains.
        var inAnyNet = _netTalking.Keys.Any(entry => entry.PlayerId == player.Id);
        player.SetTalking(inAnyNet);
        RefreshNameplateTalking();
    }

    private bool IsTalkingOnNet(VoipPlayerVm player, string netId) =>
        _netTalking.ContainsKey((player.Id, netId));

    private void PruneTalking(string playerId)
    {
        // A copy of the matching keys is taken before removing, and each net's member flag is
        // cleared as well.
        foreach (var key in _netTalking.Keys.Where(entry => entry.PlayerId == playerId).ToList())
        {
            _netTalking.Remove(key);
            Nets.FirstOrDefault(net => net.Id == key.NetId)?.SetMemberTalking(playerId, false);
        }
    }

    private void PruneTalkingForNet(string netId)
    {
        // Clears the net's member flags if it is still in Nets, then drops every talking key for
        // that net id.
        Nets.FirstOrDefault(net => net.Id == netId)?.ClearMemberTalking();
        foreach (var key in _netTalking.Keys.Where(entry => entry.NetId == netId).ToList())
            _netTalking.Remove(key);
    }

    private void RaiseSubscriptions() => SubscriptionsChanged?.Invoke();

    private void RaiseTransmit()
    {
        // Voice-activated nets stream their own audio; only explicit-PTT nets arm the PTT switch.
        TransmitNetsChanged?.Invoke(Nets
            .Where(net => net.IsSelfTransmitting && !net.IsVoiceActivated)
            .Select(net => net.WireId)
            .Distinct()
            .ToList());
    }

    public void Save()
    {
        // Builds a fresh record from _data, the live directory fields and the current view models,
        // rather than saving _data as loaded.
        PlatoonCommsStore.Save(new PlatoonCommsData
        {
            Version = 7,
            PlatoonName = _data.PlatoonName,
            NameplateBackgroundOpacity = _data.NameplateBackgroundOpacity,
            NameplateToggleKey = _data.NameplateToggleKey,
            NameplateSizeUpKey = _data.NameplateSizeUpKey,
            NameplateSizeDownKey = _data.NameplateSizeDownKey,
            VideoFeedToggleKey = _data.VideoFeedToggleKey,
            VideoFeedNextKey = _data.VideoFeedNextKey,
            VideoFeedPrevKey = _data.VideoFeedPrevKey,
            VideoTransport = _data.VideoTransport,
            AllowLeaderVideoFeed = _data.AllowLeaderVideoFeed,
            ClientId = _data.ClientId,
            RelayName = _data.RelayName,
            RelayHost = _data.RelayHost,
            RelayPort = _data.RelayPort,
            RelayRoom = _data.RelayRoom,
            RelayAdminPassword = _data.RelayAdminPassword,
            SharedDirectoryInitialized = _hasSharedDirectory,
            SharedDirectoryVersion = _sharedDirectoryVersion,
            CaptureDeviceId = _data.CaptureDeviceId,
            RenderDeviceId = _data.RenderDeviceId,
            ReceiveAgcEnabled = _data.ReceiveAgcEnabled,
            ReceiveAgcLevel = _data.ReceiveAgcLevel,
            MicGain = _data.MicGain,
            MicAutoGainEnabled = _data.MicAutoGainEnabled,
            AutoFixSilentStereoChannel = _data.AutoFixSilentStereoChannel,
            GameDuckingEnabled = _data.GameDuckingEnabled,
            GameDuckingPercent = _data.GameDuckingPercent,
            GameDuckingReleaseMs = _data.GameDuckingReleaseMs,
            Players = Players.Select(player => player.ToData()).ToList(),
            Nets = Nets.Select(net => net.ToData()).ToList()
        });
    }

    private bool FilterPlayer(object item)
    {
        if (item is not VoipPlayerVm player)
            return false;
        // While the self player is offline, only the self row passes. Otherwise an empty filter
        // shows everyone, or the text must appear, in any case, in the display name or the
        // effective in-game handle.
        if (!player.IsSelf && !SelfPlayer.IsOnline)
            return false;
        return _playerFilter.Length == 0 ||
               player.DisplayName.Contains(_playerFilter, StringComparison.OrdinalIgnoreCase) ||
               (!string.IsNullOrWhiteSpace(player.EffectiveScHandle) &&
                player.EffectiveScHandle.Contains(_playerFilter, StringComparison.OrdinalIgnoreCase));
    }

    private void RefreshMembership()
    {
        // Counts, for each player, how many nets contain it; the constructor and roster changes
        // call this to keep counts current.
        foreach (var player in Players)
            player.SetNetCount(Nets.Count(net => net.Contains(player)));
    }

    private void RefreshKeyConflicts()
    {
        // All conflicts are cleared first, then recomputed. Duplicate keys list the other nets by
        // name: if A and B both use "F5", A reads "ALSO USED BY B" and B reads "ALSO USED BY A".
        // With no duplicate, F9, END and the overlay hotkeys mark the key as reserved. Comparisons
        // ignore case.
        foreach (var net in Nets)
            net.SetConflict(null);

        foreach (var net in Nets.Where(net => net.HasPttKey))
        {
            var conflicts = Nets.Where(other => other != net && other.HasPttKey &&
                String.Equals(other.PttKey, net.PttKey, StringComparison.OrdinalIgnoreCase))
                .Select(other => other.Name)
                .ToList();
            if (conflicts.Count > 0)
                net.SetConflict("ALSO USED BY " + string.Join(", ", conflicts));
            else if (String.Equals(net.PttKey, "F9", StringComparison.OrdinalIgnoreCase) ||
                     String.Equals(net.PttKey, "END", StringComparison.OrdinalIgnoreCase) ||
                     String.Equals(net.PttKey, NameplateToggleKey, StringComparison.OrdinalIgnoreCase) ||
                     String.Equals(net.PttKey, NameplateSizeUpKey, StringComparison.OrdinalIgnoreCase) ||
                     String.Equals(net.PttKey, NameplateSizeDownKey, StringComparison.OrdinalIgnoreCase) ||
                     String.Equals(net.PttKey, VideoFeedToggleKey, StringComparison.OrdinalIgnoreCase) ||
                     String.Equals(net.PttKey, VideoFeedNextKey, StringComparison.OrdinalIgnoreCase) ||
                     String.Equals(net.PttKey, VideoFeedPrevKey, StringComparison.OrdinalIgnoreCase))
                net.SetConflict("RESERVED BY OVERLAY");
        }
    }

    private void RefreshDisplayNames()
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // The self name is seeded with a count of 1, so a remote player with the same name is
        // numbered from #2.
        var selfName = (SelfPlayer.Name ?? "").Trim();
        if (selfName.Length > 0)
            counts[selfName] = 1;

        foreach (var player in Players)
        {
            var baseName = (player.Name ?? "").Trim();
            if (baseName.Length == 0)
                baseName = "PLAYER";

            if (player.IsSelf)
            {
                player.SetDisplayName(baseName);
                continue;
            }

            // Duplicates are numbered in Players order, ignoring case. With self "Bob" and remote
            // players "Ace", "Ace", "Ace", they read "Ace", "Ace #2", "Ace #3". A blank name
            // becomes "PLAYER".
            if (!counts.TryGetValue(baseName, out var count))
            {
                counts[baseName] = 1;
                player.SetDisplayName(baseName);
            }
            else
            {
                count++;
                counts[baseName] = count;
                player.SetDisplayName($"{baseName} #{count}");
            }
        }

        // Refreshes the view only when a filter is active, since display names only matter for
        // matching filter text.
        if (_playerFilter.Length > 0)
            FilteredPlayers.Refresh();
    }

    private void RebuildNameplate()
    {
        NameplateRows.Clear();
        // Only nets shown on the overlay and having members get a header and member rows; a player
        // in two nets appears twice.
        var overlayNets = Nets.Where(net => net.ShowOnOverlay && net.HasMembers).ToList();
        var hiddenCount = 0;
        var shownMembers = 0;
        foreach (var net in overlayNets)
        {
            NameplateRows.Add(new NameplateRowVm
            {
                IsHeader = true,
                Header = net.Name.ToUpperInvariant(),
                Accent = net.AccentBrush
            });

            foreach (var member in net.Members)
            {
                // The cap spans all nets. For example, with two nets of 30 members, all 30 of the
                // first and 20 of the second are shown, and 10 are counted as hidden. Headers are
                // still added when all of a net's members are hidden.
                if (shownMembers >= MaxNameplateMembers)
                {
                    hiddenCount++;
                    continue;
                }

                // Remote members are matched for video by their current relay id only; an unlinked
                // member gets Guid.Empty and is never marked watched.
                Guid viewerClientId = member.IsSelf ? ClientId : (member.RelayId ?? Guid.Empty);
                NameplateRows.Add(new NameplateRowVm
                {
                    Player = member,
                    NetId = net.Id,
                    Accent = net.AccentBrush,
                    ShowPersonalVitals = net.ShowPersonalVitals,
                    ShowShipVitals = net.ShowShipVitals,
                    IsLeader = ReferenceEquals(net.Boss, member),
                    IsSelfLeaderOfNet = net.IsSelfLeader,
                    CanSelfWatchNet = net.CanSelfWatchVideo,
                    IsAdminMode = _isAdminMode,
                    IsVideoWatched = viewerClientId != Guid.Empty
                                     && _watchedVideos.Contains((net.Id, viewerClientId)),
                    IsWatchingMyFeed = IsPlayerWatchingMyFeed(member),
                    IsTalking = member.IsSelf
                        ? net.IsSelfTransmitting
                        : IsTalkingOnNet(member, net.Id)
                });
                shownMembers++;
            }
        }

        if (hiddenCount > 0)
        {
            // A single trailing row reports the hidden total, for example "+10 MORE IN COMMS".
            NameplateRows.Add(new NameplateRowVm
            {
                IsMore = true,
                MoreText = $"+{hiddenCount} MORE IN COMMS",
                Accent = UiBrushes.Muted
            });
        }

        HasNameplateRows = NameplateRows.Count > 0;
    }
}
