using System.Windows.Media;

namespace dorvonix;

/// <summary>
/// One row in the nameplate: a player, a net header, or a "+N more" continuation.
/// </summary>
public sealed class NameplateRowVm : VoipObservable
{
    private bool _isTalking;
    private bool _isVideoWatched;
    private bool _isWatchingMyFeed;

    /// <summary>
    /// At most one row kind flag is expected. With neither flag set, the row is a player row.
    /// </summary>
    public bool IsHeader { get; init; }
    public bool IsMore { get; init; }
    public bool IsLeader { get; init; }

    /// <summary>
    /// Vitals are shown unless the builder turns them off.
    /// </summary>
    public bool ShowPersonalVitals { get; init; } = true;
    public bool ShowShipVitals { get; init; } = true;
    public bool IsSelfLeaderOfNet { get; init; }
    public bool CanSelfWatchNet { get; init; }
    public bool IsAdminMode { get; init; }
    /// <summary>
    /// A camera is offered only on player rows with an online player, when self leads the net, may
    /// watch it, or is in admin mode.
    /// </summary>
    public bool CanShowOverlayCam => !IsHeader && !IsMore && (IsSelfLeaderOfNet || CanSelfWatchNet || IsAdminMode) && Player is { IsOnline: true };
    public string NetId { get; init; } = "";
    public string Header { get; init; } = "";
    public Brush Accent { get; init; } = UiBrushes.Green;

    /// <summary>Label for the "+N more" row.</summary>
    public string MoreText { get; init; } = "";

    /// <summary>Player shown in this row, if any.</summary>
    public VoipPlayerVm? Player { get; init; }

    /// <summary>Whether this player is talking.</summary>
    public bool IsTalking
    {
        get => _isTalking;
        set => Set(ref _isTalking, value);
    }

    /// <summary>Whether this player's video is being watched.</summary>
    public bool IsVideoWatched
    {
        get => _isVideoWatched;
        // IsVideoWatched is the only input with a setter on this row, so this is where
        // IsOnlineAndWatched gets raised.
        set { if (Set(ref _isVideoWatched, value)) Raise(nameof(IsOnlineAndWatched)); }
    }

    /// <summary>
    /// Always false on header and "+N more" rows, even if IsVideoWatched is set.
    /// </summary>
    public bool IsOnlineAndWatched => CanShowOverlayCam && IsVideoWatched;

    /// <summary>True when this player is watching this user's video feed.</summary>
    public bool IsWatchingMyFeed
    {
        get => _isWatchingMyFeed;
        set => Set(ref _isWatchingMyFeed, value);
    }
}
