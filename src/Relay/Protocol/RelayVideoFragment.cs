namespace dorvonix.Relay.Protocol;

/// <summary>
/// One fragment of an encoded video frame in relay form. Payload is a copy, not a view of the
/// receive buffer.
/// </summary>
public readonly record struct RelayVideoFragment(
    Guid SenderId,
    Guid NetId,
    uint FrameId,
    ushort FragmentIndex,
    ushort FragmentCount,
    byte Flags,
    ushort Width,
    ushort Height,
    byte[] Payload);
