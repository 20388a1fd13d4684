/*
 * Draws the starmap's radar sweep, asteroid belts and orbit rings on the z = 0 plane, passing
 * points through Project and ellipses through DrawProjectedEllipse. The sweep geometry is
 * recomputed from _radarSweepDeg, and belt shapes are appended to _driftingBelts with signed
 * speeds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using dorvonix.Models;

namespace dorvonix.Controls;

public partial class FleetStarmapPanel : UserControl
{
    /// <summary>
    /// Builds a line from the centre to the rim at the sweep angle, plus a wedge fan that trails it
    /// over 24 degrees.
    /// </summary>
    private void UpdateRadarSweepGeometry()
    {
        // Exits early until both sweep shapes exist.
        if (_radarSweepLine is null || _radarSweepWedge is null) return;
        const double cx = StarmapCatalog.CenterX, cy = StarmapCatalog.CenterY, rx = 456, ry = 328.32;
        var origin = Project(cx, cy, 0);
        // Subtracting 90 puts 0 degrees at the top: at _radarSweepDeg = 0 the rim point is (cx, cy
        // - 328.32).
        double lineDeg = _radarSweepDeg - 90;
        double lineRad = lineDeg * Math.PI / 180;
        var lineEnd = Project(cx + Math.Cos(lineRad) * rx, cy + Math.Sin(lineRad) * ry, 0);
        _radarSweepLine.X1 = origin.X; _radarSweepLine.Y1 = origin.Y;
        _radarSweepLine.X2 = lineEnd.X; _radarSweepLine.Y2 = lineEnd.Y;
        // Capacity 6 holds the origin plus five rim points.
        var pts = new PointCollection(6);
        pts.Add(new Point(origin.X, origin.Y));
        for (int i = 0; i <= 4; i++)
        {
            // For i = 0..4 the angles are sweep, sweep-6, ..., sweep-24, so the wedge lags behind
            // the line.
            double deg = _radarSweepDeg - i * 6 - 90;
            double rad = deg * Math.PI / 180;
            var p = Project(cx + Math.Cos(rad) * rx, cy + Math.Sin(rad) * ry, 0);
            pts.Add(new Point(p.X, p.Y));
        }
        _radarSweepWedge.Points = pts;
    }

    /// <summary>
    /// Draws the asteroid belts of the given system:
    ///   Stanton: Aaron Halo band plus a fine inner ring.
    ///   Nyx:     Glaciem Ring band plus a fine inner ring, and the Keeger belt.
    /// Each shape is registered with its drift speed for animation.
    /// </summary>
    private void DrawAstrometricBelts(StarmapSystem sys)
    {
        // IDs are matched case-insensitively, and any other system gets no belts.
        if (sys.Id.Equals("STANTON", StringComparison.OrdinalIgnoreCase))
        {
            double haloBase = StarmapCatalog.AaronHaloRadiusPx;
            // The band and the fine ring sit 3 px outside and inside the base radius.
            var halo = DrawProjectedEllipse(haloBase + 3, AaronHaloBrush, 6.5, BeltDashArray, 2);
            var inner = DrawProjectedEllipse(haloBase - 3, Freeze(40, 98, 196, 226), 1.6, FineDashArray, 2);
            // The inner ring's speed has the opposite sign, so the two drift in opposite
            // directions.
            _driftingBelts.Add((halo, 0.25));
            _driftingBelts.Add((inner, -0.40));
        }
        else if (sys.Id.Equals("NYX", StringComparison.OrdinalIgnoreCase))
        {
            double ringBase = StarmapCatalog.GlaciemRingRadiusPx;
            var glaciem = DrawProjectedEllipse(ringBase + 3, GlaciemBeltBrush, 10, BeltDashArray, 2);
            var inner = DrawProjectedEllipse(ringBase - 3, Freeze(54, 128, 220, 245), 1.8, FineDashArray, 2);
            _driftingBelts.Add((glaciem, 0.22));
            _driftingBelts.Add((inner, -0.35));

            // Keeger belt — reuses the Aaron Halo brush with a thinner stroke.
            double keegerBase = StarmapCatalog.KeegerBeltRadiusPx;
            var keeger = DrawProjectedEllipse(keegerBase, AaronHaloBrush,
                                              7.0, BeltDashArray, 2);
            _driftingBelts.Add((keeger, 0.18));
        }
    }

    private void DrawOrbitRings(StarmapSystem sys)
    {
        foreach (var r in sys.OrbitRings)
        {
            // The returned shape is not stored, so orbit rings are not added to the drifting set.
            DrawProjectedEllipse(r, OrbitStroke, 0.9, null, 2);
        }
    }
}
