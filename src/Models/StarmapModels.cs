/*
 * Immutable star map records: a system holds orbit ring radii and body nodes, nodes may point to a
 * parent by id, plus quantum drive profiles.
 */
using System.Collections.Generic;

namespace dorvonix.Models
{
    /// <summary>Quantum drive profile: top speed, stage accelerations and spool time.</summary>
    public sealed record StarmapQtDriveProfile(
        string Id,
        string DisplayName,
        double MaxSpeedMmPerSec,
        double Stage1AccelMmPerSec2,
        double Stage2AccelMmPerSec2,
        double SpoolSeconds,
        bool IsFleetRange = false)
    {
        /// <summary>
        /// Read-only alias of DisplayName, not a separate positional value.
        /// </summary>
        public string Name => DisplayName;
    }

    /// <summary>
    /// A body carries 2D map coordinates (X, Y) and world coordinates that default to zero.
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
        string? ParentId = null,
        string? Subtitle = null,
        double WorldX = 0,
        double WorldY = 0,
        double WorldZ = 0);

    public sealed record StarmapSystem(
        string Id,
        string Name,
        string Tagline,
        IReadOnlyList<double> OrbitRings,
        IReadOnlyList<StarmapNode> Nodes);
}
