namespace dorvonix.Relay.Protocol;

/// <summary>
/// Numbering starts at 1 and each byte value is fixed, so existing reasons must never be
/// renumbered.
/// </summary>
public enum RelayRejectReason : byte
{
    /// <summary>Session name not recognized, OR a join credential was required.</summary>
    BadRoom = 1,
    /// <summary>Relay-wide user cap reached (Register).</summary>
    Full = 2,
    /// <summary>Garbage, truncated, oversized, or impossibly-addressed frame.</summary>
    Malformed = 3,
    /// <summary>The callsign is already signed in on another connection (Register). Close the other session, or
    /// adopt a different callsign.</summary>
    NameInUse = 4
}
