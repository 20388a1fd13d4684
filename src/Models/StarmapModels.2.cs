namespace dorvonix.Models;

/// <summary>High-level classification for starmap rendering.</summary>
public enum StarmapBodyKind
{
    /// <summary>
    /// Declaration order has no effect on matching. StarmapCatalog.ArriveOrder sets whole-word
    /// priority, and a Star never takes part in whole-word matching.
    /// </summary>
    Star,
    Planet,
    Moon,
    Station,
    SurfacePoi,
    JumpPoint
}

/// <summary>
/// A single location drawn on the tactical starmap (station, planet, moon, POI, jump point).
/// </summary>
public sealed record StarmapNode(
    string Id,
    string SystemId,
    string Name,
    StarmapBodyKind Kind,
    double X,
    double Y,
    double OrbitRadius,
    double VisualRadius,
    string ColorHex,
    string? ParentId,
    string? Subtitle,
    double WorldX,
    double WorldY,
    double WorldZ);
