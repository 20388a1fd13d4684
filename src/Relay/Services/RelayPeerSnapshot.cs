namespace dorvonix.Relay.Services;

/// <summary>One user's tunnel presence (for the admin GUI).</summary>
public sealed record RelayPeerSnapshot(
    string   Name,
    Guid     ClientId,
    string   EndPoint,
    string   Nets,
    double   IdleSeconds,
    long     PacketsIn,
    long     PacketsOut,
    long     BytesOut);
