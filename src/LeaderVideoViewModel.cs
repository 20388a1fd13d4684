/*
 * Manages the leader-side video overlay: which players' camera feeds are watched, how they are
 * laid out, and whether this client is itself publishing. User actions (toggle, cycle, focus,
 * overlay hide) add or remove VideoFeedTileVm entries in ActiveTiles and issue matching
 * StartWatch/StopWatch calls on a RelayVideoClient. Frames and feed-status events from that client
 * are marshalled onto the UI dispatcher and routed to the tile with the matching client id. A 400
 * ms lifecycle timer closes tiles that never go live or that stall, keeps closed tiles on screen
 * briefly, then removes them. Most changes to the tile set end in NotifyWatchesChanged, which
 * rebuilds VisibleTiles and reports the watched set back to the comms view model.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;

using dorvonix.Models;
using dorvonix.Relay.Protocol;
using dorvonix.Services.Video;
using dorvonix.Services.Voice;

namespace dorvonix;

// Owns leader-side video preview + publishing lifecycle.
public sealed class LeaderVideoViewModel : VoipObservable, IDisposable
{
    /// <summary>
    /// How long a tile stays on screen in its closed state before CheckTileLifecycles removes it.
    /// </summary>
    private static readonly TimeSpan ConnectionClosedDisplayDuration = TimeSpan.FromSeconds(4);
    /// <summary>
    /// A tile that has shown at least one live frame is closed once no new frame arrives for this
    /// long.
    /// </summary>
    private static readonly TimeSpan LiveFrameStallTimeout = TimeSpan.FromSeconds(6);
    /// <summary>
    /// A tile that has never received a live frame is closed once this long has passed since it was
    /// created.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(12);
    /// <summary>
    /// Upper bound on ActiveTiles; starting one more watch evicts the tile at index 0, the oldest
    /// still present.
    /// </summary>
    private const int MaxConcurrentWatches = 4;

    private readonly PlatoonCommsViewModel _comms;
    private readonly Dispatcher _dispatcher;
    private readonly RelayVideoClient _client;
    private readonly Func<bool> _isConnected;
    private readonly Func<bool> _isAdmin;
    private readonly DispatcherTimer _lifecycleTimer;
    /// <summary>
    /// Net id and client id of each tile that was active when the overlay was hidden, so
    /// ToggleOverlayVideo can re-resolve and restart them when it is shown again.
    /// </summary>
    private readonly List<(string NetId, Guid ClientId)> _pausedWatches = [];

    /// <summary>
    /// Null means no solo focus and every tile is visible; otherwise only the tile with this client
    /// id is shown and it is watched at the Solo profile.
    /// </summary>
    private Guid? _focusedClientId;
    /// <summary>
    /// Wire net id sent to the relay for admin watches of players with no resolvable net; such
    /// tiles carry an empty NetId, which is how pause/restore routes them back to the admin path.
    /// </summary>
    private static readonly Guid AdminWatchNetGuid = new("D9AD0000-0000-0000-0000-000000000001");
    private bool _isSelfPublishing;
    private bool _isOverlayVideoVisible = true;
    private string _publishingBannerText = "";
    private string _videoErrorText = "";
    private bool _isOverlayMouseMode;
    private bool _disposed;

    public ObservableCollection<VideoFeedTileVm> ActiveTiles { get; } = new();
    public ObservableCollection<VideoFeedTileVm> VisibleTiles { get; } = new();

    public LeaderVideoViewModel(
        PlatoonCommsViewModel comms,
        RelayVoiceClient voiceClient,
        Dispatcher dispatcher,
        Func<bool> isConnected,
        Func<bool> isAdmin)
    {
        _comms = comms;
        _dispatcher = dispatcher;
        _isConnected = isConnected;
        _isAdmin = isAdmin;

        // The client starts from the current comms settings; the handler below keeps both settings
        // in sync afterwards.
        _client = new RelayVideoClient(voiceClient)
        {
            AllowPublishing = _comms.AllowLeaderVideoFeed,
            Transport = VideoTransportModes.Parse(_comms.VideoTransport),
        };

        // Video settings changed: light up / tear down publishing without waiting for reconnect.
        _comms.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PlatoonCommsViewModel.AllowLeaderVideoFeed))
                _client.AllowPublishing = _comms.AllowLeaderVideoFeed;
            else if (e.PropertyName == nameof(PlatoonCommsViewModel.VideoTransport))
                _client.Transport = VideoTransportModes.Parse(_comms.VideoTransport);
        };

        // Client events are marshalled through OnUi because tiles and observable collections must
        // only be touched on the dispatcher thread.
        _client.FrameDecoded += frame => OnUi(() => HandleFrameDecoded(frame));
        _client.FeedStatusReceived += (senderId, _, status) => OnUi(() => HandleFeedStatus(senderId, status));
        _client.PublishingStateChanged += (publishing, viewer, _) => OnUi(() =>
        {
            IsSelfPublishing = publishing;
            // A blank viewer name falls back to the generic net-leader banner; when publishing
            // stops the banner is cleared and the comms view model's viewer is reset to null.
            PublishingBannerText = publishing
                ? string.IsNullOrWhiteSpace(viewer)
                    ? "CAM LIVE // STREAMING TO NET LEADER"
                    : "CAM LIVE // WATCHED BY " + viewer.ToUpperInvariant()
                : "";
            _comms.SetMyFeedViewer(publishing ? viewer : null);
        });
        _client.ConnectionErrorChanged += err => OnUi(() =>
        {
            // A null error becomes an empty string, which makes HasVideoError false.
            VideoErrorText = err ?? "";
        });

        // Bound to the UI dispatcher, so Tick runs on the same thread as every other tile
        // mutation; started and stopped by EnsureLifecycleTimer according to whether any tiles
        // exist.
        _lifecycleTimer = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(400),
        };
        _lifecycleTimer.Tick += (_, _) => CheckTileLifecycles();
    }

    public bool HasActiveFeeds => ActiveTiles.Count > 0;
    public int ActiveFeedCount => ActiveTiles.Count;
    /// <summary>
    /// Grid mode depends on visible tiles, not active ones: with a focused tile only one tile is
    /// visible, so the layout drops to a single column.
    /// </summary>
    public bool IsGridMode => VisibleTiles.Count > 1;
    public int GridColumns => IsGridMode ? 2 : 1;

    public Guid? FocusedClientId
    {
        get => _focusedClientId;
        private set
        {
            // Set returns false when the value is unchanged, which skips the layout refresh.
            if (!Set(ref _focusedClientId, value)) return;
            Raise(nameof(IsGridMode));
            Raise(nameof(GridColumns));
            RefreshTileLayoutFlags();
        }
    }

    public bool IsOverlayVideoVisible
    {
        get => _isOverlayVideoVisible;
        private set => Set(ref _isOverlayVideoVisible, value);
    }

    public bool IsSelfPublishing
    {
        get => _isSelfPublishing;
        private set => Set(ref _isSelfPublishing, value);
    }

    public string PublishingBannerText
    {
        get => _publishingBannerText;
        private set => Set(ref _publishingBannerText, value);
    }

    public string VideoErrorText
    {
        get => _videoErrorText;
        private set
        {
            if (!Set(ref _videoErrorText, value)) return;
            Raise(nameof(HasVideoError));
        }
    }

    public bool HasVideoError => !string.IsNullOrWhiteSpace(_videoErrorText);

    public bool IsOverlayMouseMode { get => _isOverlayMouseMode; set => Set(ref _isOverlayMouseMode, value); }

    // ---------------------------------------------------------- actions

    // Returns true if the current user may watch video on this net.
    // Requires a connection plus the net's self-watch grant or admin.
    public bool CanWatchNet(VoipNetVm net)
        => _isConnected()
           && (net.CanSelfWatchVideo || _isAdmin());

    // Resolves the relay clientId that identifies this member for video routing.
    private Guid? ResolveTargetClientId(VoipPlayerVm player)
        => player.IsSelf ? (_comms.ClientId != Guid.Empty ? _comms.ClientId : null) : player.RelayId;

    /// <summary>
    /// Starts or stops watching one player: if a tile for the resolved client id exists it is
    /// stopped, otherwise a new watch is started; offline players, nets the user may not watch, and
    /// a self id not yet assigned are ignored.
    /// </summary>
    public void ToggleWatch(VoipNetVm net, VoipPlayerVm player, bool showInOverlay = true)
    {
        if (!CanWatchNet(net) || !player.IsOnline) return;
        var targetId = ResolveTargetClientId(player);
        if (targetId is null) return;

        if (ActiveTiles.Any(t => t.ClientId == targetId.Value))
            StopWatch(targetId.Value);
        else
            StartWatchCore(net, player, targetId.Value, showInOverlay);
    }

    // Watch toggle from raw ids. Resolves net + player from raw ids.
    // Admins may pass an empty or unknown netId to connect to any online player (unassigned or any net).
    public void ToggleWatchByIds(string netId, Guid relayId, bool showInOverlay = true)
    {
        // An empty relay id can never match a tile or player, so it is rejected up front.
        if (relayId == Guid.Empty) return;

        // If already watching this player — stop.
        if (ActiveTiles.Any(t => t.ClientId == relayId))
        {
            StopWatch(relayId);
            return;
        }

        // Net ids are compared case-insensitively; an empty or unknown netId leaves net null and
        // drops through to the admin path.
        var net = _comms.Nets.FirstOrDefault(n => string.Equals(n.Id, netId, StringComparison.OrdinalIgnoreCase));
        var player = net?.Members.FirstOrDefault(m => ResolveTargetClientId(m) == relayId);

        // If net was resolved (non-empty netId), use the normal path.
        if (net is not null && player is not null)
        {
            ToggleWatch(net, player, showInOverlay);
            return;
        }

        // Net was not found OR player not in the net's members (unassigned / just launched).
        // Admin path: search Players for anyone with this clientId and watch without net context.
        if (!_isConnected() || !_isAdmin()) return;

        var anyPlayer = _comms.Players.FirstOrDefault(p => p.IsOnline && ResolveTargetClientId(p) == relayId);
        if (anyPlayer is null) return;

        // Try to match a net if the player is in one.
        var netForPlayer = _comms.Nets.FirstOrDefault(n => n.Contains(anyPlayer));
        if (netForPlayer is not null)
            StartWatchCore(netForPlayer, anyPlayer, relayId, showInOverlay);
        else
            StartAdminWatchUnassigned(anyPlayer, relayId, showInOverlay);
    }

    // Connect to any online player without requiring net membership.
    // Used when the net is unknown or not yet loaded in the local player list.
    private void StartAdminWatchUnassigned(VoipPlayerVm player, Guid targetId, bool showInOverlay = true)
    {
        // The evicted tile's focus is cleared on the field directly; the layout flags are rebuilt
        // later by ReevaluateProfiles and NotifyWatchesChanged.
        if (ActiveTiles.Count >= MaxConcurrentWatches)
        {
            var oldest = ActiveTiles[0];
            ActiveTiles.RemoveAt(0);
            if (_focusedClientId == oldest.ClientId) _focusedClientId = null;
            _client.StopWatch(oldest.WireNetGuid, oldest.ClientId);
        }

        // The profile is chosen before the tile is added: the first tile or a focused one gets
        // Solo. Example: with one tile already watched, the new tile starts at Grid, and
        // ReevaluateProfiles then re-sends the existing tile as Grid because the count is now 2.
        var profile = ActiveTiles.Count == 0 || _focusedClientId == targetId
            ? VideoProfile.Solo
            : VideoProfile.Grid;

        var liveTile = new VideoFeedTileVm
        {
            ClientId    = targetId,
            WireNetGuid = AdminWatchNetGuid,
            NetId       = "",
            PlayerName  = player.DisplayName.ToUpperInvariant(),
            NetName     = "ADMIN CAM",
            Player      = player,
        };
        liveTile.SetStatus(VideoFeedStatus.Connecting);
        ActiveTiles.Add(liveTile);
        IsOverlayVideoVisible = showInOverlay;
        _client.StartWatch(AdminWatchNetGuid, targetId, profile);
        EnsureLifecycleTimer();
        // The new tile is skipped here because it was just started with its own profile.
        ReevaluateProfiles(targetId);
        NotifyWatchesChanged();
    }

    public void StopWatch(Guid clientId)
    {
        var liveTile = ActiveTiles.FirstOrDefault(t => t.ClientId == clientId);
        if (liveTile is null) return;

        ActiveTiles.Remove(liveTile);
        _client.StopWatch(liveTile.WireNetGuid, liveTile.ClientId);
        // Goes through the property setter so focus-related layout and grid properties are
        // re-raised.
        if (_focusedClientId == clientId) FocusedClientId = null;
        ReevaluateProfiles();
        NotifyWatchesChanged();
    }

    public void StopAllWatches()
    {
        // Clearing the paused list also cancels any pending restore from a hidden overlay.
        _pausedWatches.Clear();
        if (ActiveTiles.Count == 0) return;
        ActiveTiles.Clear();
        _client.StopAllWatches();
        FocusedClientId = null;
        NotifyWatchesChanged();
    }

    public void ToggleSoloFocus(Guid clientId)
    {
        // Focus only means something with two or more tiles; choosing the already focused id
        // clears focus.
        if (ActiveTiles.Count <= 1) return;
        FocusedClientId = _focusedClientId == clientId ? null : clientId;
        // Re-sends profiles so the newly focused tile is upgraded to Solo and the rest drop to
        // Grid.
        ReevaluateProfiles();
    }

    public void StopPublishingSelf() => _client.StopSelfPublishing();

    /// <summary>
    /// Hiding stops every stream rather than just hiding tiles, remembering what was watched;
    /// showing restarts those watches, or cycles to the first candidate when nothing was paused.
    /// </summary>
    public void ToggleOverlayVideo()
    {
        if (ActiveTiles.Count > 0 && IsOverlayVideoVisible)
        {
            // Visible with feeds -> hide by pausing
            _pausedWatches.Clear();
            foreach (var tile in ActiveTiles)
                _pausedWatches.Add((tile.NetId, tile.ClientId));
            ActiveTiles.Clear();
            _client.StopAllWatches();
            FocusedClientId = null;
            IsOverlayVideoVisible = false;
            NotifyWatchesChanged();
            return;
        }

        // Hidden (or no feeds) -> show
        IsOverlayVideoVisible = true;
        if (ActiveTiles.Count == 0 && _pausedWatches.Count > 0)
        {
            // A copy is iterated because the restart calls below add tiles and must not see stale
            // pause entries.
            var restore = _pausedWatches.ToList();
            _pausedWatches.Clear();
            foreach (var (netId, targetId) in restore)
            {
                // Entries with an empty net id came from admin watches; they are only restored
                // while the user is still admin and the player is online.
                if (string.IsNullOrEmpty(netId) && _isAdmin())
                {
                    var unassignedPlayer = _comms.Players.FirstOrDefault(p =>
                        ResolveTargetClientId(p) == targetId && p.IsOnline);
                    if (unassignedPlayer is not null)
                        StartAdminWatchUnassigned(unassignedPlayer, targetId, showInOverlay: true);
                }
                else
                {
                    var net = _comms.Nets.FirstOrDefault(n => string.Equals(n.Id, netId, StringComparison.OrdinalIgnoreCase));
                    var player = net?.Members.FirstOrDefault(m => ResolveTargetClientId(m) == targetId);
                    // Permissions and online state are checked again, so entries that no longer
                    // qualify are silently dropped.
                    if (net is not null && player is not null && CanWatchNet(net) && player.IsOnline)
                        StartWatchCore(net, player, targetId, showInOverlay: true);
                }
            }
        }
        else if (ActiveTiles.Count == 0)
        {
            // No paused watches either — auto-connect to next online player.
            CycleWatchedTeammate(direction: 1);
        }
    }

    // Cycle through all online players across all nets the current user can watch.
    // direction: +1 = next, -1 = prev. If already watching someone, advances from current.
    public void CycleWatchedTeammate(int direction)
    {
        if (!_isConnected()) return;

        // Build ordered list of (net, player) pairs the user can watch.
        var candidates = new List<(VoipNetVm? Net, VoipPlayerVm Player, Guid RelayId)>();
        foreach (var net in _comms.Nets)
        {
            if (!CanWatchNet(net)) continue;
            foreach (var player in net.Members)
            {
                if (!player.IsOnline) continue;
                var relayId = ResolveTargetClientId(player);
                if (relayId is null) continue;
                if (candidates.All(c => c.RelayId != relayId.Value))
                    candidates.Add((net, player, relayId.Value));
            }
        }

        // Admins can also cycle through unassigned players.
        if (_isAdmin())
        {
            foreach (var player in _comms.Players)
            {
                if (!player.IsOnline) continue;
                var relayId = ResolveTargetClientId(player);
                if (relayId is null) continue;
                if (candidates.All(c => c.RelayId != relayId.Value))
                    candidates.Add((null, player, relayId.Value));
            }
        }

        if (candidates.Count == 0) return;

        IsOverlayVideoVisible = true;

        // Find current index (the player currently being watched, if any).
        var currentId = ActiveTiles.FirstOrDefault()?.ClientId;
        int currentIdx = currentId is null ? -1
            : candidates.FindIndex(c => c.RelayId == currentId.Value);

        int nextIdx;
        // With nothing watched, +1 starts at the first candidate and -1 at the last. Example:
        // three candidates, watching index 2, direction +1 gives 3, which is out of range, so all
        // watches stop.
        if (currentIdx < 0)
            nextIdx = direction >= 0 ? 0 : candidates.Count - 1;
        else
        {
            nextIdx = currentIdx + (direction >= 0 ? 1 : -1);
            if (nextIdx < 0 || nextIdx >= candidates.Count)
            {
                // Past the end — turn off, same as tapping again.
                StopAllWatches();
                return;
            }
        }

        var (nextNet, nextPlayer, nextRelayId) = candidates[nextIdx];

        // Cycling replaces every existing watch with the single next candidate.
        ActiveTiles.Clear();
        _client.StopAllWatches();
        FocusedClientId = null;

        if (nextNet is not null)
            StartWatchCore(nextNet, nextPlayer, nextRelayId, showInOverlay: true);
        else
            StartAdminWatchUnassigned(nextPlayer, nextRelayId, showInOverlay: true);
    }

    /// <summary>
    /// The tile is shown as closed and removed later by the lifecycle timer instead of disappearing
    /// at once.
    /// </summary>
    public void OnPeerLeft(Guid clientId)
    {
        var tile = ActiveTiles.FirstOrDefault(t => t.ClientId == clientId);
        if (tile is not null) BeginConnectionClosed(tile);
    }

    public void OnRelayDisconnected()
    {
        _pausedWatches.Clear();
        IsSelfPublishing = false;
        PublishingBannerText = "";
        VideoErrorText = "";
        _comms.SetMyFeedViewer(null);
        // Tiles are marked closed directly rather than through BeginConnectionClosed, so no
        // per-tile StopWatch is sent after the client has been reset.
        _client.ResetAll();

        // Existing tiles stay visible for the closed display duration; the timer removes them and
        // clears focus afterwards.
        if (ActiveTiles.Count > 0)
        {
            foreach (var tile in ActiveTiles.ToList())
                tile.MarkConnectionClosed(ConnectionClosedDisplayDuration);
            EnsureLifecycleTimer();
            NotifyWatchesChanged();
            return;
        }

        FocusedClientId = null;
        NotifyWatchesChanged();
    }

    // ---------------------------------------------------------- internals

    private void StartWatchCore(VoipNetVm net, VoipPlayerVm player, Guid targetId, bool showInOverlay = true)
    {
        if (ActiveTiles.Count >= MaxConcurrentWatches)
        {
            var oldest = ActiveTiles[0];
            ActiveTiles.RemoveAt(0);
            if (_focusedClientId == oldest.ClientId) _focusedClientId = null;
            _client.StopWatch(oldest.WireNetGuid, oldest.ClientId);
        }

        // Net ids must parse as a non-empty GUID because that GUID is the wire net id sent to the
        // relay; otherwise no watch is started.
        if (!Guid.TryParse(net.Id, out var netGuid) || netGuid == Guid.Empty) return;

        var profile = ActiveTiles.Count == 0 || _focusedClientId == targetId
            ? VideoProfile.Solo
            : VideoProfile.Grid;

        var liveTile = new VideoFeedTileVm
        {
            ClientId = targetId,
            WireNetGuid = netGuid,
            NetId = net.Id,
            PlayerName = player.DisplayName.ToUpperInvariant(),
            NetName = net.Name.ToUpperInvariant(),
            Player = player,
        };
        liveTile.SetStatus(VideoFeedStatus.Connecting);
        ActiveTiles.Add(liveTile);
        IsOverlayVideoVisible = showInOverlay;
        _client.StartWatch(netGuid, targetId, profile);
        EnsureLifecycleTimer();
        ReevaluateProfiles(targetId);
        NotifyWatchesChanged();
    }

    /// <summary>
    /// Re-issues StartWatch for each live tile with its current profile: Solo when it is the only
    /// tile or the focused one, Grid otherwise. Closing tiles and the optional skipped id are left
    /// alone.
    /// </summary>
    private void ReevaluateProfiles(Guid? skipClientId = null)
    {
        foreach (var tile in ActiveTiles)
        {
            if (tile.IsClosing) continue;
            if (skipClientId == tile.ClientId) continue;
            var profile = ActiveTiles.Count == 1 || _focusedClientId == tile.ClientId
                ? VideoProfile.Solo
                : VideoProfile.Grid;
            _client.StartWatch(tile.WireNetGuid, tile.ClientId, profile);
        }
        RefreshTileLayoutFlags();
    }

    private void RefreshTileLayoutFlags()
    {
        // VisibleTiles is rebuilt from ActiveTiles in order; with no focus all tiles are visible,
        // with a focus only that one.
        VisibleTiles.Clear();
        foreach (var tile in ActiveTiles)
        {
            tile.IsFocused = _focusedClientId == tile.ClientId;
            tile.IsVisibleInOverlay = _focusedClientId == null || _focusedClientId == tile.ClientId;
            if (tile.IsVisibleInOverlay) VisibleTiles.Add(tile);
        }
        Raise(nameof(IsGridMode));
        Raise(nameof(GridColumns));
    }

    /// <summary>
    /// The pixel buffer is rented from the shared ArrayPool and is returned in the finally block
    /// even when no tile matches, so UpdateFrame must not keep a reference to the array.
    /// </summary>
    private void HandleFrameDecoded(DecodedVideoFrame frame)
    {
        try
        {
            var liveTile = ActiveTiles.FirstOrDefault(t => t.ClientId == frame.SenderId);
            if (liveTile is null) return;

            liveTile.UpdateFrame(frame.Width, frame.Height, frame.Bgra);
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(frame.Bgra);
        }
    }

    private void HandleFeedStatus(Guid senderId, VideoFeedStatus status)
    {
        App.Log($"VIDEO STATUS {senderId:N} -> {status}");

        var tile = ActiveTiles.FirstOrDefault(t => t.ClientId == senderId);
        if (tile is null) return;

        // Live, Connecting and Reconnecting only update the tile's status; any other status closes
        // the tile and shows that status as the reason.
        switch (status)
        {
            case VideoFeedStatus.Live:
            case VideoFeedStatus.Connecting:
            case VideoFeedStatus.Reconnecting:
                tile.SetStatus(status);
                break;
            default:
                BeginConnectionClosed(tile, status);
                break;
        }
    }

    private void BeginConnectionClosed(VideoFeedTileVm tile, VideoFeedStatus? reason = null)
    {
        // Repeated close signals for the same tile are ignored so the close deadline is not pushed
        // back and StopWatch is sent once.
        if (tile.IsClosing) return;
        tile.MarkConnectionClosed(ConnectionClosedDisplayDuration, reason);
        _client.StopWatch(tile.WireNetGuid, tile.ClientId);
        EnsureLifecycleTimer();
    }

    /// <summary>
    /// Runs every 400 ms on the dispatcher. Closing tiles are removed once past CloseAtUtc;
    /// minimized tiles skip stall checks. Example: a tile that never goes live is closed 12 s after
    /// creation, then removed on the first tick at least 4 s later.
    /// </summary>
    private void CheckTileLifecycles()
    {
        if (ActiveTiles.Count == 0)
        {
            _lifecycleTimer.Stop();
            return;
        }

        var now = DateTimeOffset.UtcNow;
        // Removals are collected first because ActiveTiles cannot be modified while it is being
        // enumerated.
        var toRemove = new List<VideoFeedTileVm>();

        foreach (var tile in ActiveTiles)
        {
            if (tile.IsClosing)
            {
                if (now >= tile.CloseAtUtc) toRemove.Add(tile);
                continue;
            }
            if (tile.IsMinimized) continue;

            if (tile.HasReceivedLiveFrame && now - tile.LastFrameUtc >= LiveFrameStallTimeout)
                BeginConnectionClosed(tile);
            else if (!tile.HasReceivedLiveFrame && now - tile.CreatedUtc >= ConnectTimeout)
                BeginConnectionClosed(tile);
        }

        if (toRemove.Count == 0) return;

        foreach (var tile in toRemove)
        {
            ActiveTiles.Remove(tile);
            if (_focusedClientId == tile.ClientId) FocusedClientId = null;
        }

        // Remaining tiles may now warrant a different profile, for example a lone survivor moving
        // from Grid to Solo.
        ReevaluateProfiles();
        NotifyWatchesChanged();
    }

    private void EnsureLifecycleTimer()
    {
        if (ActiveTiles.Count > 0 && !_lifecycleTimer.IsEnabled)
            _lifecycleTimer.Start();
        else if (ActiveTiles.Count == 0 && _lifecycleTimer.IsEnabled)
            _lifecycleTimer.Stop();
    }

    private void NotifyWatchesChanged()
    {
        EnsureLifecycleTimer();
        RefreshTileLayoutFlags();
        Raise(nameof(HasActiveFeeds));
        Raise(nameof(ActiveFeedCount));
        // Admin tiles report an empty net id here.
        _comms.SetWatchedVideos(ActiveTiles.Select(t => (t.NetId, t.ClientId)));
    }

    private void OnUi(Action action)
    {
        // Callbacks arriving after Dispose are dropped; calls already on the dispatcher thread run
        // inline, others are queued with BeginInvoke.
        if (_disposed) return;
        if (_dispatcher.CheckAccess()) action();
        else _dispatcher.BeginInvoke(action);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first so OnUi ignores any client events raised while the client is being
        // disposed.
        _disposed = true;
        _lifecycleTimer.Stop();
        _client.Dispose();
    }
}
