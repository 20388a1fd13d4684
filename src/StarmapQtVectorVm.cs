using System.Windows.Media;

namespace dorvonix;

/// <summary>
/// One unit-to-unit QT path for the Starmap canvas, already resolved to
/// screen coordinates. The coordinates live on the row rather than needing a
/// `Binding` per geometry property.
/// </summary>
public sealed record StarmapQtVectorVm(
    string UnitId,
    string Callsign,
    double StartX,
    double StartY,
    double EndX,
    double EndY,
    double MidX,
    double MidY,
    string Label,
    Brush Accent,
    string StartNodeId = "",
    string EndNodeId = "");
