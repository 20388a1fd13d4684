/*
 * Builds the visual pieces of the fleet starmap: ring glyphs, shaded sphere brushes, per-body
 * surface decorations, a selection reticle and a route overlay. Body decorations go into a
 * caller-supplied Grid, and some are also appended to the instance lists _driftingClouds and
 * _blinkingElements as tuples. The reticle is drawn into _reticleLayer. The route overlay goes
 * onto MapCanvas through DrawLine and DrawArrowhead, and its dashed line is appended to
 * _animatedQtLines. The reticle, arrowhead and distance pin share the _invZoomScale render
 * transform, and the reticle can use _bodyZoomScale instead.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using dorvonix.Models;
using ColorConverter = System.Windows.Media.ColorConverter;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Ellipse = System.Windows.Shapes.Ellipse;
using Line = System.Windows.Shapes.Line;
using Polygon = System.Windows.Shapes.Polygon;
using Polyline = System.Windows.Shapes.Polyline;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace dorvonix.Controls;

public partial class FleetStarmapPanel : UserControl
{
    /// <summary>
    /// Draws a filled ring with two short diagonal ticks at the top-left and bottom-right, plus an
    /// inner accent ring when isDoubleRing is set. The canvas is 5 units wider than size so the
    /// ticks, which reach 2.2 past the ring, stay inside it. For size 20: outer 25, centre 12.5, r
    /// 8.4, and the outer tick end sits 10.6*0.7071≈7.5 from centre, at (5.0, 5.0).
    /// </summary>
    private static Canvas BuildScRingGlyph(double size, bool isDoubleRing, Brush stroke, Brush accent)
    {
        var outer = size + 5d;
        var g = new Canvas { Width = outer, Height = outer, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        var cx = outer * 0.5; var cy = outer * 0.5; var r = size * 0.42;
        var ring = new Ellipse { Width = r * 2, Height = r * 2, Stroke = stroke, StrokeThickness = isDoubleRing ? 1.35 : 1.15, Fill = TagBg };
        Canvas.SetLeft(ring, cx - r); Canvas.SetTop(ring, cy - r); g.Children.Add(ring);
        if (isDoubleRing)
        {
            // The inner ring sits at 52% of the outer radius and uses the accent brush with a
            // thinner stroke.
            var inner = r * 0.52;
            var ring2 = new Ellipse { Width = inner * 2, Height = inner * 2, Stroke = accent, StrokeThickness = 0.85 };
            Canvas.SetLeft(ring2, cx - inner); Canvas.SetTop(ring2, cy - inner); g.Children.Add(ring2);
        }
        var tickInnerRadius = r * 0.88;
        var tickOuterRadius = r + 2.2;
        // 0.7071 is cos 45°, which turns a radial distance into equal x and y offsets along the
        // diagonal.
        var outerPx = tickOuterRadius * 0.7071;
        var innerPx = tickInnerRadius * 0.7071;
        g.Children.Add(new Line { X1 = cx - innerPx, Y1 = cy - innerPx, X2 = cx - outerPx, Y2 = cy - outerPx, Stroke = stroke, StrokeThickness = 1.25 });
        g.Children.Add(new Line { X1 = cx + innerPx, Y1 = cy + innerPx, X2 = cx + outerPx, Y2 = cy + outerPx, Stroke = stroke, StrokeThickness = 1.25 });
        return g;
    }

    /// <summary>
    /// Stars get a centred white-hot gradient. Every other kind gets a highlight pushed toward the
    /// catalog centre point, so its lit side faces that point.
    /// </summary>
    private static Brush CreateSphereBrush(StarmapNode node, Color baseColor)
    {
        if (node.Kind == StarmapBodyKind.Star)
        {
            var sun = new RadialGradientBrush
            {
                Center = new System.Windows.Point(0.5, 0.5),
                GradientOrigin = new System.Windows.Point(0.45, 0.45),
                RadiusX = 0.55,
                RadiusY = 0.55
            };
            sun.GradientStops.Add(new GradientStop(Colors.White, 0.0));
            sun.GradientStops.Add(new GradientStop(ScaleColor(baseColor, 1.15), 0.45));
            sun.GradientStops.Add(new GradientStop(ScaleColor(baseColor, 0.85), 1.0));
            // Freezing makes the brush immutable, so WPF can share it without change tracking.
            sun.Freeze();
            return sun;
        }

        var dx = StarmapCatalog.CenterX - node.X;
        var dy = StarmapCatalog.CenterY - node.Y;
        var dist = Math.Sqrt(dx * dx + dy * dy);
        // Moves the gradient origin 0.28 of the unit box along the direction to the centre. A node
        // 100 units right of centre gives dx=-100 and focusX=0.22, so the highlight sits on its
        // left. At 1 unit or less from the centre it falls back to (0.35, 0.35), which avoids
        // dividing by a near-zero distance.
        var focusX = dist > 1 ? 0.5 + dx / dist * 0.28 : 0.35;
        var focusY = dist > 1 ? 0.5 + dy / dist * 0.28 : 0.35;

        var g = new RadialGradientBrush
        {
            Center = new System.Windows.Point(0.5, 0.5),
            GradientOrigin = new System.Windows.Point(focusX, focusY),
            RadiusX = 0.66,
            RadiusY = 0.66
        };
        // The factors go 1.52 at the origin, then 1.15, the base colour, and 0.16 at 0.9. The edge
        // rises back to 0.42, giving a lighter rim outside the darkest band.
        g.GradientStops.Add(new GradientStop(ScaleColor(baseColor, 1.52), 0.0));
        g.GradientStops.Add(new GradientStop(ScaleColor(baseColor, 1.15), 0.24));
        g.GradientStops.Add(new GradientStop(baseColor, 0.54));
        g.GradientStops.Add(new GradientStop(ScaleColor(baseColor, 0.16), 0.9));
        g.GradientStops.Add(new GradientStop(ScaleColor(baseColor, 0.42), 1.0));
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Chooses decorations by lower-cased node id first, then by body kind, so a named body never
    /// also gets the generic planet haze. Moons smaller than r 4.2 and any other kind still get an
    /// empty 2r×2r canvas added to surfaceClip.
    /// </summary>
    private void AddProceduralPlanetaryDetails(Grid surfaceClip, StarmapNode node, double r, Color baseColor)
    {
        var id = node.Id.ToLowerInvariant();
        var details = new Canvas { Width = r * 2, Height = r * 2, IsHitTestVisible = false };

        if (id is "crusader" or "pyro-v")
        {
            var gasShift = new TranslateTransform(0, 0);
            // The gas canvas is 2.8r wide and starts 0.4r left of the body, so the bands overhang
            // both sides of the 2r disc.
            var gasCanvas = new Canvas { Width = r * 2.8, Height = r * 2.0, RenderTransform = gasShift };
            double[] bandY = [0.24, 0.44, 0.62, 0.78];
            double[] bandH = [0.14, 0.16, 0.13, 0.11];
            for (var i = 0; i < bandY.Length; i++)
            {
                // Even bands use a fixed light brush. Odd bands scale the base colour's channels
                // by 0.55, 0.45 and 0.42, which keeps each byte within 0–255. With r 10, band 0
                // has its top at y 4.8 and a height of 2.8.
                var band = new Rectangle { Width = r * 2.8, Height = r * 2d * bandH[i], Fill = i % 2 == 0 ? Freeze(68, 255, 236, 220) : Freeze(66, (byte)(baseColor.R * 0.55), (byte)(baseColor.G * 0.45), (byte)(baseColor.B * 0.42)), RadiusX = r * 0.2, RadiusY = r * 0.2 };
                Canvas.SetLeft(band, -r * 0.4);
                Canvas.SetTop(band, r * 2d * bandY[i]);
                gasCanvas.Children.Add(band);
            }
            var spot = new Ellipse { Width = r * 0.58, Height = r * 0.3, Fill = Freeze(102, 255, 210, 184), Stroke = Freeze(112, 255, 158, 122), StrokeThickness = 0.7 };
            Canvas.SetLeft(spot, r * 0.85);
            Canvas.SetTop(spot, r * 1.05);
            gasCanvas.Children.Add(spot);
            details.Children.Add(gasCanvas);
            // The last tuple value is 0.4 for crusader and 2.1 for pyro-v; the other values scale
            // with r or are fixed.
            _driftingClouds.Add((gasShift, r * 0.26, 0.16, id == "crusader" ? 0.4 : 2.1));
        }
        else if (id == "arccorp")
        {
            var city = Freeze(153, 255, 184, 76);
            var hull = Freeze(85, 90, 216, 230);
            // Each tuple is (left, top, width, height) as fractions of r.
            var buildings = new[]
            {
                (0.95, 0.6, 0.55, 0.1),
                (1.1, 0.88, 0.62, 0.12),
                (0.85, 1.15, 0.7, 0.11),
                (1.18, 1.38, 0.48, 0.1),
                (0.65, 1.42, 0.42, 0.09),
                (1.3, 0.72, 0.35, 0.08)
            };
            var lights = new Canvas { Width = r * 2, Height = r * 2 };
            foreach (var b in buildings)
            {
                // The height is floored at 1.0, so thin towers still render on small bodies. With
                // r 5, 0.08*5=0.4 becomes 1.0.
                var tower = new Rectangle { Width = r * b.Item3, Height = Math.Max(1.0, r * b.Item4), Fill = city, RadiusX = 0.6, RadiusY = 0.6 };
                Canvas.SetLeft(tower, r * b.Item1);
                Canvas.SetTop(tower, r * b.Item2);
                lights.Children.Add(tower);
            }
            lights.Children.Add(new Line { X1 = r * 0.7, Y1 = r * 0.9, X2 = r * 1.8, Y2 = r * 1.25, Stroke = hull, StrokeThickness = 0.6 });
            lights.Children.Add(new Line { X1 = r * 0.9, Y1 = r * 0.5, X2 = r * 1.7, Y2 = r * 1.55, Stroke = hull, StrokeThickness = 0.55 });
            details.Children.Add(lights);
            // The whole lights canvas is registered, not the individual towers, so the towers and
            // hull lines are handled as one element.
            _blinkingElements.Add((lights, 1.1, 0.85, 0.62));
        }
        else if (id == "microtech")
        {
            // Two pale caps sit at the top, starting above the disc at -0.12r, and at the bottom.
            var capPole = new Ellipse { Width = r * 1.5, Height = r * 0.55, Fill = Freeze(170, 232, 248, 255) };
            Canvas.SetLeft(capPole, r * 0.25);
            Canvas.SetTop(capPole, -r * 0.12);
            details.Children.Add(capPole);
            var baseIce = new Ellipse { Width = r * 1.4, Height = r * 0.48, Fill = Freeze(136, 216, 242, 255) };
            Canvas.SetLeft(baseIce, r * 0.3);
            Canvas.SetTop(baseIce, r * 1.66);
            details.Children.Add(baseIce);
            // Only the storm band carries the transform, so the caps stay fixed when it is
            // shifted.
            var cloudTr = new TranslateTransform(0, 0);
            var storm = new Ellipse { Width = r * 1.15, Height = r * 0.24, Fill = Freeze(104, 255, 255, 255), RenderTransform = cloudTr };
            Canvas.SetLeft(storm, r * 0.45);
            Canvas.SetTop(storm, r * 0.88);
            details.Children.Add(storm);
            _driftingClouds.Add((cloudTr, r * 0.28, 0.19, 1.4));
        }
        else if (id is "hurston" or "pyro-i" or "monox" or "bloom")
        {
            var lavaCanvas = new Canvas { Width = r * 2, Height = r * 2 };
            // Hurston uses its own heat brush; pyro-i, monox and bloom share another.
            var heat = id == "hurston" ? Freeze(133, 255, 168, 66) : Freeze(187, 255, 82, 38);
            // Vein thickness scales with r but never drops below 0.8 (0.7 for the second vein).
            var vein1 = new Polyline { Stroke = heat, StrokeThickness = Math.Max(0.8, r * 0.08) };
            vein1.Points = [
                new System.Windows.Point(r * 0.45, r * 0.72),
                new System.Windows.Point(r * 0.88, r * 0.95),
                new System.Windows.Point(r * 1.25, r * 0.84),
                new System.Windows.Point(r * 1.58, r * 1.18)
            ];
            lavaCanvas.Children.Add(vein1);
            var vein2 = new Polyline { Stroke = heat, StrokeThickness = Math.Max(0.7, r * 0.07) };
            vein2.Points = [
                new System.Windows.Point(r * 0.65, r * 1.38),
                new System.Windows.Point(r * 1.05, r * 1.28),
                new System.Windows.Point(r * 1.48, r * 1.48)
            ];
            lavaCanvas.Children.Add(vein2);
            details.Children.Add(lavaCanvas);
            // The second value comes from the node's X position, so bodies sharing this branch get
            // different values.
            _blinkingElements.Add((lavaCanvas, node.X * 0.02, 0.95, 0.45));
        }
        else if (node.Kind == StarmapBodyKind.Planet)
        {
            var windShift = new TranslateTransform(0, 0);
            var haze = new Ellipse { Width = r * 1.1, Height = r * 0.24, Fill = Freeze(69, 255, 255, 255), RenderTransform = windShift };
            Canvas.SetLeft(haze, r * 0.42);
            Canvas.SetTop(haze, r * 0.65);
            details.Children.Add(haze);
            // The last value is derived from node.Y, so each generic planet gets its own value.
            _driftingClouds.Add((windShift, r * 0.24, 0.17, node.Y * 0.02));
        }
        else if (node.Kind == StarmapBodyKind.Moon && r >= 4.2)
        {
            var crater = Freeze(69, 0, 0, 0);
            var rim = Freeze(56, 255, 255, 255);
            // string.GetHashCode is randomised per process on .NET Core, so the crater layout is
            // stable within one run but can differ between runs.
            var hash = Math.Abs(node.Id.GetHashCode());
            for (var ci = 0; ci < 3; ci++)
            {
                // Reads 4-bit fields at shifts 0, 4 and 8 for x and 2, 6 and 10 for y, so the
                // fields overlap. It maps 0–15 onto 0.45–1.40 of r; a field value of 15 puts the
                // centre at 1.4r.
                var cx = 0.45 + ((hash >> (ci * 4)) & 0xF) / 15.0 * 0.95;
                var cy = 0.45 + ((hash >> (ci * 4 + 2)) & 0xF) / 15.0 * 0.95;
                // Crater diameters alternate 0.2r, 0.3r, 0.2r, with 1.6 as the smallest.
                var cr = Math.Max(1.6, r * (0.2 + ci % 2 * 0.1));
                var pit = new Ellipse { Width = cr, Height = cr, Fill = crater, Stroke = rim, StrokeThickness = 0.45 };
                Canvas.SetLeft(pit, r * cx - cr * 0.5);
                Canvas.SetTop(pit, r * cy - cr * 0.5);
                details.Children.Add(pit);
            }
        }

        surfaceClip.Children.Add(details);
    }

    /// <summary>
    /// Only one reticle exists at a time, because the layer is cleared first. Nothing happens
    /// before _reticleLayer exists.
    /// </summary>
    private void DrawReticleAt(double cx, double cy, double radius, Brush stroke, bool useBodyScale = false)
    {
        if (_reticleLayer is null) return;
        _reticleLayer.Children.Clear();
        // The bracket arm is 45% of the radius, clamped to 4–8. Radius 6 gives 2.7, raised to 4;
        // radius 30 gives 13.5, cut to 8.
        var arm = Math.Clamp(radius * 0.45, 4, 8);
        // Four open, unfilled L-shaped corner brackets are drawn around the origin. The path is
        // then placed at (cx, cy), so its render transform scales about the target point.
        var figure = new StreamGeometry();
        using (var ctx = figure.Open())
        {
            ctx.BeginFigure(new System.Windows.Point(-radius, -radius + arm), false, false);
            ctx.LineTo(new System.Windows.Point(-radius, -radius), true, false);
            ctx.LineTo(new System.Windows.Point(-radius + arm, -radius), true, false);
            ctx.BeginFigure(new System.Windows.Point(radius - arm, -radius), false, false);
            ctx.LineTo(new System.Windows.Point(radius, -radius), true, false);
            ctx.LineTo(new System.Windows.Point(radius, -radius + arm), true, false);
            ctx.BeginFigure(new System.Windows.Point(radius, radius - arm), false, false);
            ctx.LineTo(new System.Windows.Point(radius, radius), true, false);
            ctx.LineTo(new System.Windows.Point(radius - arm, radius), true, false);
            ctx.BeginFigure(new System.Windows.Point(-radius + arm, radius), false, false);
            ctx.LineTo(new System.Windows.Point(-radius, radius), true, false);
            ctx.LineTo(new System.Windows.Point(-radius, radius - arm), true, false);
        }
        figure.Freeze();
        var path = new System.Windows.Shapes.Path
        {
            Data = figure,
            Stroke = stroke,
            StrokeThickness = 1.35,
            RenderTransform = useBodyScale ? _bodyZoomScale : _invZoomScale,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(path, cx);
        Canvas.SetTop(path, cy);
        _reticleLayer.Children.Add(path);
    }

    private void DrawRouteOverlay(StarmapSystem sys, Dictionary<string, StarmapNode> nodeLookup)
    {
        // Without a resolvable start node the banner is hidden and nothing is drawn. A start with
        // no resolvable end only shows the prompt.
        if (string.IsNullOrEmpty(_routeStartNodeId) || !nodeLookup.TryGetValue(_routeStartNodeId, out var rs))
        {
            RouteBanner.Visibility = Visibility.Collapsed;
            return;
        }
        if (string.IsNullOrEmpty(_routeEndNodeId) || !nodeLookup.TryGetValue(_routeEndNodeId, out var re))
        {
            RouteSummaryText.Text = rs.Name + " → CLICK SECOND HUB TO MEASURE";
            RouteBanner.Visibility = Visibility.Visible;
            return;
        }
        // A surface POI is drawn at its parent body's position when that parent is in the lookup.
        // The distance below still uses the original nodes rs and re.
        var ls = rs.Kind == StarmapBodyKind.SurfacePoi && !string.IsNullOrEmpty(rs.ParentId) && nodeLookup.TryGetValue(rs.ParentId, out var bs) ? bs : rs;
        var le = re.Kind == StarmapBodyKind.SurfacePoi && !string.IsNullOrEmpty(re.ParentId) && nodeLookup.TryGetValue(re.ParentId, out var be) ? be : re;
        var a = Project(ls.X, ls.Y, GetNodeElevation(ls, nodeLookup));
        var b = Project(le.X, le.Y, GetNodeElevation(le, nodeLookup));
        // A wide soft line is drawn first and a thin dashed line on top. Only the dashed line is
        // raised to z 38 and appended to _animatedQtLines.
        DrawLine(a.X, a.Y, b.X, b.Y, CyanSoftBrush, 4.0);
        var dashed = DrawLine(a.X, a.Y, b.X, b.Y, CyanBrush, 1.5, RouteDashArray);
        Panel.SetZIndex(dashed, 38);
        _animatedQtLines.Add(dashed);
        var mx = (a.X + b.X) * 0.5;
        var my = (a.Y + b.Y) * 0.5;
        // The arrowhead is skipped when the projected endpoints are within 12 units by summed x
        // and y difference, which keeps very short routes uncluttered.
        if (Math.Abs(b.X - a.X) + Math.Abs(b.Y - a.Y) > 12)
        {
            DrawArrowhead(mx, my, a.X, a.Y, b.X, b.Y, CyanBrush);
        }
        // Falls back to the first catalog drive profile when the combo's selection is missing or
        // of another type.
        var drive = RouteDriveCombo.SelectedItem as StarmapQtDriveProfile ?? StarmapCatalog.QtDriveProfiles[0];
        var gm = StarmapCatalog.DistanceGm(rs, re);
        var distStr = StarmapCatalog.FormatDistance(gm);
        var etaStr = StarmapCatalog.FormatQtEta(gm, drive);
        RouteSummaryText.Text = $"{rs.Name} ⇢ {re.Name}  ·  {distStr}  ({etaStr})";
        RouteBanner.Visibility = Visibility.Visible;
        var pin = new Border { Background = PinBg, BorderBrush = CyanBrush, BorderThickness = new Thickness(1), Padding = new Thickness(5, 2, 5, 2), IsHitTestVisible = false };
        pin.Child = new TextBlock { Text = $"{distStr} · {etaStr}", FontFamily = MonoFont, FontSize = 9.5, FontWeight = FontWeights.Bold, Foreground = CyanBrush };
        var pinCanvas = new Canvas { RenderTransform = _invZoomScale, IsHitTestVisible = false };
        // Measuring with unbounded size fills DesiredSize before layout has run. The pin can then
        // be centred horizontally with its bottom 8 units above the route midpoint.
        pin.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(pin, -pin.DesiredSize.Width * 0.5);
        Canvas.SetTop(pin, -pin.DesiredSize.Height - 8);
        pinCanvas.Children.Add(pin);
        // The pin's offsets live inside pinCanvas, whose origin is the midpoint, so the shared
        // transform scales the pin about that point.
        Canvas.SetLeft(pinCanvas, mx);
        Canvas.SetTop(pinCanvas, my);
        Panel.SetZIndex(pinCanvas, 48);
        MapCanvas.Children.Add(pinCanvas);
    }

    /// <summary>
    /// Every map line goes through here so its base thickness is passed to RegisterScaledStroke.
    /// The line is returned so callers can set its z-order or keep it.
    /// </summary>
    private Line DrawLine(double x1, double y1, double x2, double y2, Brush stroke, double thickness, DoubleCollection? dash = null)
    {
        var line = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = stroke, StrokeThickness = thickness, IsHitTestVisible = false };
        if (dash is not null) line.StrokeDashArray = dash;
        RegisterScaledStroke(line, thickness);
        MapCanvas.Children.Add(line);
        return line;
    }

    /// <summary>
    /// Builds a triangle whose tip is at the local origin, with two back corners 7.5 units behind
    /// it at ±0.45 rad from the route direction. For a left-to-right route (angle 0) the corners
    /// are about (-6.75, ±3.26), so it points along the route. The shape is then placed at (tipX,
    /// tipY).
    /// </summary>
    private void DrawArrowhead(double tipX, double tipY, double fromX, double fromY, double toX, double toY, Brush fill)
    {
        var angle = Math.Atan2(toY - fromY, toX - fromX);
        var tip = new System.Windows.Point(0, 0);
        var p2 = new System.Windows.Point(-7.5 * Math.Cos(angle - 0.45), -7.5 * Math.Sin(angle - 0.45));
        var p3 = new System.Windows.Point(-7.5 * Math.Cos(angle + 0.45), -7.5 * Math.Sin(angle + 0.45));
        var head = new Polygon { Points = [tip, p2, p3], Fill = fill, RenderTransform = _invZoomScale, IsHitTestVisible = false };
        Canvas.SetLeft(head, tipX);
        Canvas.SetTop(head, tipY);
        Panel.SetZIndex(head, 42);
        MapCanvas.Children.Add(head);
    }
}
