/*
 * Holds the display state for one remote video tile: a bitmap filled from raw BGRA pixel buffers,
 * a status caption with its brush, and a frame-rate readout. UpdateFrame checks the incoming size,
 * reuses or reallocates the bitmap, copies the pixels, then marks the feed live through SetStatus
 * and updates the frame counter. SetStatus maps a VideoFeedStatus to a caption and brush, and
 * drops the frame when the game is minimized. MarkConnectionClosed is one-way: after it runs,
 * later frames and status changes are ignored, and CloseAtUtc records when the tile is due to
 * close.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using dorvonix.Relay.Protocol;

namespace dorvonix;

/// <summary>
/// One player's video tile.
/// </summary>
public sealed class VideoFeedTileVm : VoipObservable
{
    private WriteableBitmap? _frame;
    private string _statusText = "CONNECTING";
    private Brush _statusBrush = UiBrushes.Amber;
    private bool _isFocused;
    private bool _isVisibleInOverlay = true;
    private int _frameCounter;
    private string _fpsText = "";
    /// <summary>
    /// The frame-rate window starts when the tile is constructed, so the first readout covers the
    /// time since creation.
    /// </summary>
    private long _fpsWindowStartMs = Environment.TickCount64;
    private DateTimeOffset _lastFrameUtc = DateTimeOffset.MinValue;
    private bool _hasReceivedLiveFrame;
    private bool _isClosing;
    /// <summary>
    /// MaxValue means no close is scheduled until MarkConnectionClosed sets a real time.
    /// </summary>
    private DateTimeOffset _closeAtUtc = DateTimeOffset.MaxValue;
    private const int MaxFrameDimension = 7680;
    private const int MaxFrameHeight = 4320;

    public Guid ClientId { get; init; }
    public string NetId { get; init; } = "";
    public string PlayerName { get; init; } = "";
    public string NetName { get; init; } = "";
    public Guid WireNetGuid { get; init; }
    public VoipPlayerVm Player { get; init; } = null!;
    public DateTimeOffset CreatedUtc { get; } = DateTimeOffset.UtcNow;
    public string HeaderText => $"{PlayerName} // {NetName}";
    public bool HasReceivedLiveFrame => _hasReceivedLiveFrame;
    public DateTimeOffset LastFrameUtc => _lastFrameUtc;
    public bool IsClosing => _isClosing;
    public DateTimeOffset CloseAtUtc => _closeAtUtc;
    public WriteableBitmap? Frame
    {
        get => _frame;
        private set
        {
            // HasFrame is derived from _frame, so its notification is raised only when Set reports
            // that the bitmap reference actually changed.
            if (!Set(ref _frame, value)) return;
            Raise(nameof(HasFrame));
        }
    }
    public bool HasFrame => _frame != null;
    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }
    public Brush StatusBrush
    {
        get => _statusBrush;
        private set => Set(ref _statusBrush, value);
    }

    /// <summary>True when this tile is the currently focused (zoomed) one.</summary>
    public bool IsFocused
    {
        get => _isFocused;
        set => Set(ref _isFocused, value);
    }

    /// <summary>
    /// True when this tile is being drawn in the overlay grid.
    /// </summary>
    public bool IsVisibleInOverlay
    {
        get => _isVisibleInOverlay;
        set => Set(ref _isVisibleInOverlay, value);
    }
    public string FpsText
    {
        get => _fpsText;
        private set => Set(ref _fpsText, value);
    }

    public void UpdateFrame(int width, int height, byte[] bgra)
    {
        if (_isClosing) return;
        // Rejects non-positive sizes, and anything wider than 7680 or taller than 4320, before any
        // allocation.
        if (width <= 0 || height <= 0 || width > MaxFrameDimension || height > MaxFrameHeight) return;
        // Computed as a long so the product cannot overflow int. For example, 1920x1080 needs
        // 8,294,400 bytes, and a longer buffer is still accepted.
        long expectedBytes = (long)width * height * 4;
        if (bgra == null || bgra.Length < expectedBytes) return;
        try
        {
            // The bitmap is reused while the size stays the same. A size change allocates a new
            // one, and assigning it through the Frame setter notifies bindings.
            if (_frame == null || _frame.PixelWidth != width || _frame.PixelHeight != height)
            {
                Frame = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
            }
            _frame!.WritePixels(new System.Windows.Int32Rect(0, 0, width, height), bgra, width * 4, 0);
        }
        catch (Exception ex)
        {
            App.Log($"VIDEO WRITEPIXELS ({width}x{height}, len={bgra.Length})", ex);
            // On failure the bitmap is dropped so HasFrame becomes false, while the status and
            // counters are left as they were.
            Frame = null;
            return;
        }
        _hasReceivedLiveFrame = true;
        _lastFrameUtc = DateTimeOffset.UtcNow;
        // Each successful frame goes through SetStatus(Live), which also clears IsMinimized.
        SetStatus(VideoFeedStatus.Live);
        _frameCounter++;
        long now = Environment.TickCount64;
        long elapsed = now - _fpsWindowStartMs;
        // The rate is computed once at least a second has passed. For example, 45 frames over 1500
        // ms gives 30 FPS, and then the count and window reset.
        if (elapsed >= 1000)
        {
            double fps = _frameCounter * 1000.0 / elapsed;
            FpsText = $"{fps:F0} FPS";
            _frameCounter = 0;
            _fpsWindowStartMs = now;
        }
    }

    public void MarkConnectionClosed(TimeSpan closeDelay, VideoFeedStatus? reason = null)
    {
        // Only the first call counts, so repeated calls do not push CloseAtUtc back.
        if (_isClosing) return;
        // The status is applied before _isClosing is set, because SetStatus ignores every call
        // once the tile is closing.
        if (reason is { } r) SetStatus(r);
        else { StatusText = "CONNECTION CLOSED"; StatusBrush = UiBrushes.Red; }
        _isClosing = true;
        _closeAtUtc = DateTimeOffset.UtcNow + closeDelay;
        Frame = null;
        FpsText = "";
    }
    public bool IsMinimized { get; private set; }

    public void SetStatus(VideoFeedStatus status)
    {
        if (_isClosing) return;
        // Any status other than Minimized clears the flag.
        IsMinimized = status == VideoFeedStatus.Minimized;
        if (IsMinimized)
        {
            Frame = null;
            FpsText = "";
        }
        var (text, brush) = status switch
        {
            VideoFeedStatus.Live => ("LIVE", UiBrushes.Green),
            VideoFeedStatus.OptedOut => ("VIDEO FEED OFF", UiBrushes.Amber),
            VideoFeedStatus.GameNotRunning => ("GAME NOT RUNNING", UiBrushes.Muted),
            VideoFeedStatus.Minimized => ("GAME MINIMIZED", UiBrushes.Amber),
            VideoFeedStatus.EncoderError => ("ENCODER ERROR", UiBrushes.Red),
            VideoFeedStatus.RelayLimitReached => ("RELAY STREAM LIMIT", UiBrushes.Red),
            VideoFeedStatus.NotAuthorized => ("LEADER ONLY", UiBrushes.Red),
            VideoFeedStatus.Offline => ("PLAYER OFFLINE", UiBrushes.Muted),
            VideoFeedStatus.Reconnecting => ("RECONNECTING...", UiBrushes.Amber),
            _ => ("CONNECTING...", UiBrushes.Cyan),
        };
        StatusText = text;
        StatusBrush = brush;
    }
}
