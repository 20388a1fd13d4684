namespace dorvonix.Models;

/// <summary>Kind of body shown on the starmap.</summary>
public enum StarmapBodyKind
{
    /// <summary>
    /// Numbered by position from zero, so reordering changes the numeric value of every later kind.
    /// </summary>
    Star,
    Planet,
    Moon,
    Station,
    JumpPoint,
    SurfacePoi
}
