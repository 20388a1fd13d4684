using System.Windows.Media;

namespace dorvonix;

/// <summary>
/// One live unit that has no plottable position on the Starmap canvas. It
/// carries a human-readable <see cref="DetailText"/> and a short
/// <see cref="ReasonTag"/>/<see cref="ReasonBrush"/>, so the map can list the
/// unit instead of silently dropping it.
/// </summary>
/// <param name="HasShardMismatch">
/// True when the sender of this unit's position report is identified as being
/// on another shard than the viewer's. This flag is only set when such an
/// identification is possible.
/// </param>
public sealed record StarmapUnlocatedUnitVm(
    string UnitId,
    string Callsign,
    string NetName,
    Brush NetAccent,
    string ReasonTag,
    Brush ReasonBrush,
    string DetailText,
    bool IsLeader,
    bool IsSelf,
    bool HasShardMismatch);
