namespace dorvonix.Relay.Protocol;

public enum RelayVideoMessageType : byte
{
    Hello = 1,
    HelloAck = 2,
    WatchStart = 3,
    WatchHeartbeat = 4,
    WatchStop = 5,
    PublishControl = 6,
    KeyframeRequest = 7,
    Status = 8,
    Frame = 9,
}

/// <summary>
/// Live is 0, so a default-initialised status reads as Live. Every other value names why no video
/// is showing.
/// </summary>
public enum VideoFeedStatus : byte
{
    Live = 0,
    OptedOut = 1,
    GameNotRunning = 2,
    Minimized = 3,
    EncoderError = 4,
    RelayLimitReached = 5,
    NotAuthorized = 6,
    Offline = 7,
    Connecting = 8,
    /// <summary>The video link to the relay dropped and is being re-established.</summary>
    Reconnecting = 9
}
