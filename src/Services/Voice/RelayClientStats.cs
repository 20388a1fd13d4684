namespace dorvonix.Services.Voice;

/// <summary>
/// Running traffic and audio-quality counters. The jitter-buffer counts default to zero when not
/// given.
/// </summary>
public sealed record RelayClientStats(
int Peers, long PacketsSent, long PacketsReceived,
long BytesSent, long BytesReceived, long DecodeErrors, long DecryptErrors,
long TelemetrySent, long TelemetryReceived, bool Capturing,
// Jitter-buffer health: frames that arrived past their slot, slots that
// aged out unrecovered, and concealment counts.
long LatePackets = 0, long LostFrames = 0, long FecRecovered = 0, long PlcFrames = 0);
