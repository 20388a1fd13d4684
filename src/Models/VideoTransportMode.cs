namespace dorvonix.Models;

/// <summary>Transport used for relay video.</summary>
public enum VideoTransportMode
{
    Tcp,
    Udp,
    /// <summary>
    /// Auto leaves the choice between TCP and UDP open instead of fixing one transport.
    /// </summary>
    Auto
}
