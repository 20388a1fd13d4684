namespace dorvonix.Relay.Protocol;

/// <summary>Shared starmap marker action.</summary>
public enum RelayStarmapPinAction : byte
{
    /// <summary>
    /// Upsert both creates and replaces a pin, so there is no separate add action.
    /// </summary>
    Upsert = 1,
    Delete = 2,
    ClearAll = 3,

    /// <summary>Client→server request for every live relay-local pin already stored on the relay.</summary>
    SnapshotRequest = 4
}
