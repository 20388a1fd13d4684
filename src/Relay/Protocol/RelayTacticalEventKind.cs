namespace dorvonix.Relay.Protocol;

/// <summary>Shared combat/threat alert kinds. Append new values only.</summary>
public enum RelayTacticalEventKind : byte
{
    /// <summary>
    /// New kinds take the next unused byte, currently 13. The existing numbers are fixed.
    /// </summary>
    HostileQt = 1,
    Combat = 2,
    Casualty = 3,
    Kill = 4,
    Alert = 5,
    PvpKill = 6,
    HostileMarked = 7,
    HostileCleared = 8,
    HostileSpotted = 9,
    ContactSpotted = 10,
    HostileAutoMarked = 11,
    /// <summary>The member's own ship or exact vehicle was destroyed.</summary>
    ShipKill = 12,
}
