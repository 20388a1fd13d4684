namespace dorvonix.Relay.Protocol;

/// <summary>Who may act, after server authorisation from DORNETIA cargo identities.</summary>
public enum RelayCargoRouteAction : byte
{
    /// <summary>
    /// Numbering starts at 1, so a zero byte matches no action.
    /// </summary>
    Upsert = 1,
    Clear = 2,
    SnapshotRequest = 3,

    /// <summary>Announce that an AI has produced an arrival call-out.</summary>
    VoiceCallout = 4,
}
