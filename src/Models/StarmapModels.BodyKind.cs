namespace dorvonix.Models;

/// <summary>High-level classification for starmap rendering.</summary>
public enum StarmapBodyKind
{
    /// <summary>
    /// Declaration order has no effect on matching. StarmapCatalog.WholeWordMatchOrder sets whole-word
    /// priority, and a Star never takes part in whole-word matching.
    /// </summary>
    Star,
    Planet,
    Moon,
    Station,
    SurfacePoi,
    JumpPoint,
    DwarfPlanet
}
