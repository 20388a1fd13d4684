namespace dorvonix.Relay.Services;

/// <summary>
/// Point-in-time health for the admin GUI.
///
/// Telemetry vs voice queue depths are reported separately, alongside the
/// video counters VideoListening, VideoStreams and VideoFramesDropped.
/// </summary>
public sealed record RelaySnapshot(
    bool   Running,
    int    Port,
    IReadOnlyList<RelayPeerSnapshot> Peers,
    long   PacketsIn,
    long   PacketsOut,
    long   BytesIn,
    long   BytesOut,
    long   Dropped,
    long   Rejected,
    long   Unrouted,
    long   VoicePacketsIn,
    long   VoicePacketsOut,
    long   TelemetryPacketsIn,
    long   TelemetryPacketsOut,
    long   PrioritySuppressed,
    long   SendErrors,
    long   BadTokens,
    long   SendQueueDrops,
    int    VoiceQueueDepth,
    int    TelemetryQueueDepth,
    int    ActiveSpeakers,
    double UptimeSeconds,
    bool   VideoListening = false,
    int    VideoStreams = 0,
    long   VideoFramesDropped = 0);
