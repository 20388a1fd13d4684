/*
 * Handles the starmap camera and rebuilds the whole map scene. AnimateCameraTo only records a
 * target scale and offset and sets _hasCameraTarget, which the animation timer then uses.
 * FitToViewport, FocusPoint and ZoomByFactor work out those targets from the viewport size. When a
 * target is pending they start from it rather than the live matrix, so chained calls build on each
 * other. RenderMap clears MapCanvas and every animation list, then redraws in back-to-front order:
 * backdrop, starfield, grid, belts and orbits, tethers, routes and pings, nodes, QT vectors, pins,
 * cargo routes, units, contacts, the hover reticle and the preview globe. Level of detail is taken
 * from the zoom at the moment of rendering.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using dorvonix.Models;

namespace dorvonix.Controls
{
    public partial class FleetStarmapPanel
    {
        /// <summary>
        /// The scale is clamped to 0.45–7.5 and the offsets are stored unchanged. The zoom readout
        /// is fed the live matrix scale, not the new target, so it shows where the camera is now.
        /// </summary>
        private void AnimateCameraTo(double scale, double ox, double oy)
        {
            _targetScale = Math.Clamp(scale, 0.45, 7.5);
            _targetOffsetX = ox;
            _targetOffsetY = oy;
            _hasCameraTarget = true;
            EnsureAnimTimerState();
            UpdateZoomReadout(MapTransform.Matrix.M11);
        }

        private void FitToViewport(bool animate = true)
        {
            var vw = MapViewport.ActualWidth;
            var vh = MapViewport.ActualHeight;
            // Below about 20 px the viewport has no usable size, for example before layout. The
            // call then does nothing and _viewInitialized keeps its old value.
            if (vw <= 20 || vh <= 20) return;

            // Fits the whole canvas with a 6% margin. For example, a 1000×700 viewport and a
            // 2000×1400 canvas give min(0.5, 0.5) × 0.94 = 0.47, which is then clamped to
            // 0.45–2.5. The offsets centre the result: (1000 − 940) × 0.5 = 30.
            var s = Math.Min(vw / StarmapCatalog.CanvasWidth, vh / StarmapCatalog.CanvasHeight) * 0.94;
            s = Math.Clamp(s, 0.45, 2.5);
            var ox = (vw - StarmapCatalog.CanvasWidth * s) * 0.5;
            var oy = (vh - StarmapCatalog.CanvasHeight * s) * 0.5;

            // Set before either branch, so an animated fit also counts as initialised.
            _viewInitialized = true;

            if (animate)
            {
                AnimateCameraTo(s, ox, oy);
                return;
            }

            // Dropping the pending target stops the timer from pulling the camera away from the
            // matrix applied immediately below.
            _hasCameraTarget = false;
            ApplyCameraMatrix(s, ox, oy);
        }

        /// <summary>
        /// Centres a map point, including its elevation, by projecting it first. When a target is
        /// pending, its scale is used so repeated focusing does not start from a mid-animation
        /// scale. The scale never drops below minScale and is limited to 0.95–5.5. From 1.0 with
        /// the default 1.45 it zooms in to 1.45; from 6.0 it zooms out to 5.5.
        /// </summary>
        private void FocusPoint(double mapX, double mapY, double minScale = 1.45, double mapZ = 0.0)
        {
            var vw = MapViewport.ActualWidth;
            var vh = MapViewport.ActualHeight;
            if (vw <= 20 || vh <= 20) return;

            var projected = Project(mapX, mapY, mapZ);
            var currentScale = _hasCameraTarget ? _targetScale : MapTransform.Matrix.M11;
            var s = Math.Clamp(Math.Max(currentScale, minScale), 0.95, 5.5);
            // Places the projected point at the viewport centre. With vw = 800, projected X = 300
            // and s = 2, ox = 400 − 600 = −200, so 300 × 2 − 200 = 400.
            var ox = vw * 0.5 - projected.X * s;
            var oy = vh * 0.5 - projected.Y * s;

            AnimateCameraTo(s, ox, oy);
        }

        private void ZoomByFactor(double factor, Point? pivotViewport = null)
        {
            var vw = MapViewport.ActualWidth;
            var vh = MapViewport.ActualHeight;
            if (vw <= 20 || vh <= 20) return;

            // Without a pivot, the zoom centres on the middle of the viewport.
            var pivot = pivotViewport ?? new Point(vw * 0.5, vh * 0.5);
            var currentScale = _hasCameraTarget ? _targetScale : MapTransform.Matrix.M11;
            var currentOffsetX = _hasCameraTarget ? _targetOffsetX : MapTransform.Matrix.OffsetX;
            var currentOffsetY = _hasCameraTarget ? _targetOffsetY : MapTransform.Matrix.OffsetY;

            // The map point under the pivot stays put. From scale 1, offset 0 and pivot X 100, a
            // factor of 2 gives offset 100 − 100 × 2 = −100, and map X 100 still lands at 100 × 2
            // − 100 = 100. The ratio is taken after clamping, so at the 7.5 limit deltaScale is 1
            // and the offsets do not move.
            var nextScale = Math.Clamp(currentScale * factor, 0.45, 7.5);
            var deltaScale = nextScale / currentScale;
            var nextOffsetX = pivot.X - (pivot.X - currentOffsetX) * deltaScale;
            var nextOffsetY = pivot.Y - (pivot.Y - currentOffsetY) * deltaScale;

            AnimateCameraTo(nextScale, nextOffsetX, nextOffsetY);
        }

        private void UpdateSystemBackdrop()
        {
            // With no view model or an unrecognised system id, the default third palette applies.
            // The match is exact and case-sensitive.
            var systemId = _vm?.SelectedSystemId ?? "STANTON";
            var (inner, mid, outer) = systemId switch
            {
                "PYRO" => (Color.FromRgb(20, 27, 32), Color.FromRgb(9, 14, 18), Color.FromRgb(2, 4, 6)),
                "NYX" => (Color.FromRgb(11, 29, 40), Color.FromRgb(5, 14, 20), Color.FromRgb(1, 4, 6)),
                _ => (Color.FromRgb(12, 31, 40), Color.FromRgb(5, 15, 21), Color.FromRgb(1, 4, 6))
            };
            // The three colours are placed at 0, 0.46 and 1 of a centred radial gradient. The
            // brush is frozen because it is built once and only assigned.
            var brush = new RadialGradientBrush
            {
                Center = new Point(0.5, 0.5),
                GradientOrigin = new Point(0.5, 0.5),
                RadiusX = 0.72,
                RadiusY = 0.72
            };
            brush.GradientStops.Add(new GradientStop(inner, 0));
            brush.GradientStops.Add(new GradientStop(mid, 0.46));
            brush.GradientStops.Add(new GradientStop(outer, 1));
            brush.Freeze();
            MapBackdrop.Background = brush;
        }

        private void RenderMap()
        {
            // With no view model, nothing is cleared and the previous drawing stays on screen.
            if (_vm is null) return;

            UpdateSystemBackdrop();
            MapCanvas.Children.Clear();
            // These lists and the two radar fields point at elements of the old canvas. They are
            // emptied together with its children so the animation code only touches elements that
            // are drawn.
            _animatedQtLines.Clear();
            _pulsingRings.Clear();
            _rotatingTransforms.Clear();
            _blinkingElements.Clear();
            _driftingClouds.Clear();
            _breathingTransforms.Clear();
            _driftingBelts.Clear();
            _scaledStrokes.Clear();
            _radarSweepLine = null;
            _radarSweepWedge = null;

            var sys = _vm.ActiveSystem;
            // ToDictionary throws if two nodes share an id ignoring case. The lookup is
            // case-insensitive to match the activity set.
            var byId = sys.Nodes.ToDictionary(n => n.Id, StringComparer.OrdinalIgnoreCase);
            // Nodes carrying a unit, pin or ping count as active. Active moons and stations are
            // drawn even when their layer is switched off.
            var activityNodeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var unit in _vm.ActiveSystemUnits) activityNodeIds.Add(unit.NodeId);
            foreach (var pin in _vm.ActiveSystemPins) activityNodeIds.Add(pin.NodeId);
            foreach (var ping in _vm.ActiveSystemPings) activityNodeIds.Add(ping.NodeId);

            // Both level-of-detail thresholds, 1.15 and 2.0, are read from the live matrix. During
            // an animation they reflect the frame at which rendering happens, not the target.
            var zoom = MapTransform.Matrix.M11;
            var detailedLod = zoom >= 1.15;
            var surfaceLod = zoom >= 2.0;
            _lastDetailedLod = detailedLod;
            _lastSurfaceLod = surfaceLod;

            DrawStarfield();
            DrawAstrometricGrid(sys);

            // Belts and then orbit rings both depend on the orbits toggle, and both are drawn
            // beneath the tethers and nodes.
            if (_showOrbits)
            {
                DrawAstrometricBelts(sys);
            }
            if (_showOrbits)
            {
                DrawOrbitRings(sys);
            }

            // Draws a dashed tether from each visible node to its parent. Nodes with no parent, or
            // whose parent is not among this system's nodes, get none. Both ends use projected
            // elevation so tethers follow the nodes in 3D.
            foreach (var node in sys.Nodes)
            {
                var hasActivity = activityNodeIds.Contains(node.Id);
                if (!IsNodeVisibleByLayer(node, surfaceLod, hasActivity)) continue;
                if (node.ParentId is null || !byId.TryGetValue(node.ParentId, out var anchor)) continue;

                var thickness = node.Kind == StarmapBodyKind.SurfacePoi ? 0.35 : 0.75;
                var from = Project(anchor.X, anchor.Y, GetNodeElevation(anchor, byId));
                var to = Project(node.X, node.Y, GetNodeElevation(node, byId));
                DrawLine(
                    from.X,
                    from.Y,
                    to.X,
                    to.Y,
                    TetherStroke,
                    thickness,
                    FineDashArray);
            }

            // Routes and pings are added before the nodes, so at equal z-index the nodes cover
            // them.
            DrawRouteOverlay(sys, byId);
            foreach (var ping in _vm.ActiveSystemPings)
            {
                DrawContactPing(ping, byId);
            }

            // Projection and elevation are computed once per node here and reused for sorting, the
            // 3D scene and drawing. A null ParentId is looked up as an empty string, which leaves
            // the anchor null.
            var renderQueue = new List<(StarmapNode node, StarmapNode? anchor, bool hasActivity, double elevation, ProjectedPoint projected)>();
            foreach (var node in sys.Nodes)
            {
                var hasActivity = activityNodeIds.Contains(node.Id);
                if (!IsNodeVisibleByLayer(node, surfaceLod, hasActivity)) continue;

                byId.TryGetValue(node.ParentId ?? "", out var anchor);
                var nodeElev = GetNodeElevation(node, byId);
                var p = Project(node.X, node.Y, nodeElev);

                renderQueue.Add((node, anchor, hasActivity, nodeElev, p));
            }

            if (Is3DProjectionActive)
            {
                // Sorting by ascending Depth adds smaller-depth nodes first, so they end up
                // beneath the others. List.Sort is not stable, so nodes with equal depth may swap
                // order.
                renderQueue.Sort((a, b) => a.projected.Depth.CompareTo(b.projected.Depth));
            }

            if (Is3DProjectionActive)
            {
                var sceneNodes = new List<(StarmapNode node, double elevation)>(renderQueue.Count);
                foreach (var queued in renderQueue)
                {
                    sceneNodes.Add((queued.node, queued.elevation));
                }

                // The scene gets the same visible, depth-ordered nodes as the 2D pass, plus the
                // layer toggles, pitch and zoom. The camera is updated afterwards in either
                // projection mode.
                _scene3D.EnsureScene(sys, sceneNodes, _showMoons, _showStations, _showLagrange, _pitchDeg, MajorStationIds, zoom);
            }
            Update3DCamera();

            foreach (var queued in renderQueue)
            {
                DrawCelestialNode(queued.node, queued.anchor, detailedLod, surfaceLod, queued.hasActivity, queued.elevation, queued.projected);
            }

            if (_showQtLines)
            {
                foreach (var qt in _vm.ActiveSystemQtVectors)
                {
                    DrawQtVector(qt, byId);
                }
            }

            // Gives pins that share a spot the indices 0, 1, 2 and so on. Pins on surface POIs are
            // grouped under the POI's parent. Two pins on different POIs of one moon therefore get
            // 0 and 1. A node missing from the catalog falls back to the pin's own NodeId.
            var stackIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var pin in _vm.ActiveSystemPins)
            {
                var node = StarmapCatalog.GetNodeById(pin.NodeId);
                var stackKey = node?.Kind == StarmapBodyKind.SurfacePoi && !string.IsNullOrEmpty(node.ParentId)
                    ? node.ParentId
                    : pin.NodeId;
                stackIndex.TryGetValue(stackKey, out var idx);
                stackIndex[stackKey] = idx + 1;
                DrawCommanderPin(pin, idx, byId);
            }

            // Cargo routes are drawn only when enabled and at least one exists.
            if (_vm.ShowCargoRoutes && _vm.ActiveSystemCargoRoutes.Count > 0)
            {
                DrawSharedCargoRoutes(sys, byId);
            }

            foreach (var unit in _vm.ActiveSystemUnits)
            {
                DrawFleetUnit(unit, byId);
            }

            var drawnExternalNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var hostileContactStackIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Only hostile contacts with a known location in this system and on the same shard get
            // beacons. Each node keeps its own stack counter, and drawn names are recorded so the
            // selected contact is not drawn twice.
            foreach (var contact in _vm.ExternalContacts)
            {
                if (!contact.IsHostile || !contact.IsLocationKnown) continue;
                if (_vm.IsContactCrossShard(contact)) continue;
                if (!string.Equals(contact.SystemId, sys.Id, System.StringComparison.OrdinalIgnoreCase)) continue;

                hostileContactStackIndex.TryGetValue(contact.NodeId, out var stackIdx);
                hostileContactStackIndex[contact.NodeId] = stackIdx + 1;
                DrawExternalContactBeacon(contact, byId, stackIdx);
                drawnExternalNames.Add(contact.PlayerName);
            }

            // The selected contact gets a beacon at stack 0 even if it is not hostile or is
            // cross-shard. It still needs a known location in this system and must not have been
            // drawn by name already.
            var selectedForBeacon = _vm.SelectedContact;
            if (selectedForBeacon is not null
                && selectedForBeacon.IsLocationKnown
                && !drawnExternalNames.Contains(selectedForBeacon.PlayerName)
                && string.Equals(selectedForBeacon.SystemId, sys.Id, System.StringComparison.OrdinalIgnoreCase))
            {
                DrawExternalContactBeacon(selectedForBeacon, byId, 0);
            }

            // Runs after all animation lists are refilled, so the timer state reflects the new
            // scene.
            EnsureAnimTimerState();
            UpdateZoomReadout(MapTransform.Matrix.M11);

            // A new top layer, z-index 120 and not hit-testable, is added last on every render.
            _reticleLayer = new Canvas { IsHitTestVisible = false };
            Panel.SetZIndex(_reticleLayer, 120);
            MapCanvas.Children.Add(_reticleLayer);

            if (!string.IsNullOrEmpty(_hoveredNodeId) && byId.TryGetValue(_hoveredNodeId, out var hoveredNode))
            {
                var ph = Project(hoveredNode.X, hoveredNode.Y, GetNodeElevation(hoveredNode, byId));
                var isPlanet = hoveredNode.Kind == StarmapBodyKind.Star ||
                               hoveredNode.Kind == StarmapBodyKind.Planet ||
                               hoveredNode.Kind == StarmapBodyKind.DwarfPlanet;
                // The reticle clears the body by 7 units of projected radius and is never smaller
                // than 13. A visual radius of 4 at scale 1 gives 11, so 13 is used; a radius of 10
                // gives 17.
                var r = Math.Max(hoveredNode.VisualRadius * ph.Scale + 7.0, 13);
                DrawReticleAt(ph.X, ph.Y, r, CyanBrush, isPlanet);
            }

            RenderPlanetaryPreviewGlobe();
        }

        private void RenderPlanetaryPreviewGlobe()
        {
            // The canvas is cleared before the drawer check, so the globe disappears when there is
            // no planetary drawer.
            if (PlanetaryGlobeCanvas is null) return;

            PlanetaryGlobeCanvas.Children.Clear();
            var drawer = _vm?.PlanetaryDrawer;
            if (drawer is null) return;

            var holoEdge = HoloSlateColor;

            // Holographic atmospheric halo
            var glow = new RadialGradientBrush
            {
                Center = new Point(0.5, 0.5),
                GradientOrigin = new Point(0.5, 0.5),
                RadiusX = 0.5,
                RadiusY = 0.5
            };
            glow.GradientStops.Add(new GradientStop(ScaleColor(holoEdge, 1.15, 85), 0.55));
            glow.GradientStops.Add(new GradientStop(ScaleColor(holoEdge, 1.0, 0), 1.0));
            glow.Freeze();
            // Every globe layer is centred on (22, 22). The 42-wide halo sits at 1, the 38-wide
            // outline at 3 and the 29-wide body at 7.5, giving 1 + 21 = 3 + 19 = 7.5 + 14.5 = 22.
            var halo = new Ellipse { Width = 42, Height = 42, Fill = glow };
            Canvas.SetLeft(halo, 1);
            Canvas.SetTop(halo, 1);
            PlanetaryGlobeCanvas.Children.Add(halo);

            // Translucent tactical sphere outline
            var sphere = new Ellipse
            {
                Width = 38,
                Height = 38,
                Stroke = CyanSoftBrush,
                StrokeThickness = 0.8,
                StrokeDashArray = FineDashArray
            };
            Canvas.SetLeft(sphere, 3);
            Canvas.SetTop(sphere, 3);
            PlanetaryGlobeCanvas.Children.Add(sphere);

            // Holographic wireframe body with 3D radial lighting
            var bodyBrush = new RadialGradientBrush
            {
                Center = new Point(0.5, 0.5),
                GradientOrigin = new Point(0.32, 0.30),
                RadiusX = 0.65,
                RadiusY = 0.65
            };
            bodyBrush.GradientStops.Add(new GradientStop(ScaleColor(holoEdge, 1.38), 0.0));
            bodyBrush.GradientStops.Add(new GradientStop(holoEdge, 0.52));
            bodyBrush.GradientStops.Add(new GradientStop(ScaleColor(holoEdge, 0.24), 1.0));
            bodyBrush.Freeze();
            var body = new Ellipse
            {
                Width = 29,
                Height = 29,
                Fill = bodyBrush,
                Stroke = Freeze(153, holoEdge.R, holoEdge.G, holoEdge.B),
                StrokeThickness = 0.9
            };
            Canvas.SetLeft(body, 7.5);
            Canvas.SetTop(body, 7.5);
            PlanetaryGlobeCanvas.Children.Add(body);

            var latBrush = Freeze(68, 90, 216, 230);
            // Latitude ring
            var latTop = new Ellipse { Width = 29, Height = 8.99, Stroke = latBrush, StrokeThickness = 0.7 };
            Canvas.SetLeft(latTop, 7.5);
            Canvas.SetTop(latTop, 17.505);
            PlanetaryGlobeCanvas.Children.Add(latTop);

            // Meridian line
            var mer = new Ellipse { Width = 11.31, Height = 29, Stroke = latBrush, StrokeThickness = 0.7 };
            // 16.345 plus half of 11.31 is 22, so the meridian is centred horizontally on the
            // body.
            Canvas.SetLeft(mer, 16.345);
            Canvas.SetTop(mer, 7.5);
            PlanetaryGlobeCanvas.Children.Add(mer);

            // Show ring for ringed systems
            if (drawer.ParentNodeId is "yela" or "crusader" or "pyro-v")
            {
                var ring = new Ellipse
                {
                    Width = 40,
                    Height = 13,
                    Stroke = Freeze(170, holoEdge.R, holoEdge.G, holoEdge.B),
                    StrokeThickness = 1.2,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new RotateTransform(-16)
                };
                Canvas.SetLeft(ring, 2);
                Canvas.SetTop(ring, 15.5);
                PlanetaryGlobeCanvas.Children.Add(ring);
            }
        }

        private bool IsNodeVisibleByLayer(StarmapNode node, bool surfaceLod, bool hasActivity)
        {
            // Moons follow their toggle. Stations follow the Lagrange toggle or the station toggle
            // depending on their kind. Activity overrides both toggles. Surface POIs are always
            // hidden here, even when active, and every other kind is always shown.
            return node.Kind switch
            {
                StarmapBodyKind.Moon => _showMoons || hasActivity,
                StarmapBodyKind.Station => (IsLagrangeOrSecondaryStation(node) ? _showLagrange : _showStations) || hasActivity,
                StarmapBodyKind.SurfacePoi => false,
                _ => true
            };
        }

        /// <summary>
        /// Paints all stars into one frozen DrawingImage, so the starfield becomes a single
        /// element. Each entry's x and y mark the top-left of a size-wide box. A star of size 2 at
        /// (10, 10) becomes a circle of radius 1 centred at (11, 11). Opacity from 0 to 1 becomes
        /// the alpha byte.
        /// </summary>
        private static ImageSource CreateStarfieldImage()
        {
            var group = new DrawingGroup();
            using (var dc = group.Open())
            {
                foreach (var (x, y, size, opacity, r, g, b) in Starfield)
                {
                    var fill = Freeze((byte)(opacity * 255), r, g, b);
                    var d = size * 0.5;
                    dc.DrawEllipse(fill, null, new Point(x + d, y + d), d, d);
                }
            }
            group.Freeze();
            var image = new DrawingImage(group);
            image.Freeze();
            return image;
        }

        private void DrawStarfield()
        {
            // A single non-hit-testable image at the canvas origin. Stretch.None keeps the drawing
            // at its own size instead of scaling it to Width and Height.
            var starfieldImg = new Image
            {
                Source = StarfieldImage,
                Width = StarmapCatalog.CanvasWidth,
                Height = StarmapCatalog.CanvasHeight,
                IsHitTestVisible = false,
                Stretch = Stretch.None
            };
            Canvas.SetLeft(starfieldImg, 0);
            Canvas.SetTop(starfieldImg, 0);
            MapCanvas.Children.Add(starfieldImg);
        }

        private void DrawAstrometricGrid(StarmapSystem sys)
        {
            const double cx = StarmapCatalog.CenterX;
            const double cy = StarmapCatalog.CenterY;
            // The grid lies in the map plane at elevation 0 and uses an ellipse with a 0.72
            // aspect. Every point is projected, so the grid tilts along with the 3D view.
            const double rx = 456.0;
            const double ry = 328.32; // rx * 0.72

            var pCenter = Project(cx, cy, 0);
            var gridBrush = Freeze(22, 90, 216, 230);
            var radarWedgeBrush = Freeze(20, 90, 216, 230);

            // 1. Parallels and meridians clipped to the horizon ellipse
            for (double offset = -440; offset <= 440; offset += 110)
            {
                // Both ends of each parallel lie on the horizon ellipse. At offset 440 the
                // half-width is √(456² − 440²) ≈ 119.7, and the vertical offset is scaled by 0.72
                // to match ry.
                var halfWidth = Math.Sqrt(Math.Max(0, rx * rx - offset * offset));
                if (halfWidth > 24)
                {
                    var ly = cy + offset * 0.72;
                    var p1 = Project(cx - halfWidth, ly, 0);
                    var p2 = Project(cx + halfWidth, ly, 0);
                    // Nine offsets from −440 to 440 in steps of 110. Only the central parallel and
                    // meridian, at offset 0, get the heavier 0.85 stroke.
                    var lineThickness = Math.Abs(offset) < 1 ? 0.85 : 0.45;
                    var parLine = DrawLine(p1.X, p1.Y, p2.X, p2.Y, gridBrush, lineThickness);
                    Panel.SetZIndex(parLine, 1);
                }

                // A meridian's half-height is the same chord scaled by 0.72, which puts its ends
                // on the ellipse as well.
                var halfHeight = Math.Sqrt(Math.Max(0, rx * rx - offset * offset)) * 0.72;
                if (halfHeight > 24)
                {
                    var vxOff = cx + offset;
                    var pVert1 = Project(vxOff, cy - halfHeight, 0);
                    var pVert2 = Project(vxOff, cy + halfHeight, 0);
                    var vertThickness = Math.Abs(offset) < 1 ? 0.85 : 0.45;
                    var medLine = DrawLine(pVert1.X, pVert1.Y, pVert2.X, pVert2.Y, gridBrush, vertThickness);
                    Panel.SetZIndex(medLine, 1);
                }
            }

            // 2. Main crossing axes
            var pCrossTop = Project(cx, cy - ry * 1.15, 0);
            var pCrossBottom = Project(cx, cy + ry * 1.15, 0);
            var pLeft = Project(cx - rx * 1.15, cy, 0);
            var pRight = Project(cx + rx * 1.15, cy, 0);

            // The two dashed axes run 15% past the ellipse on each side and sit above the grid
            // lines, at z-index 2 against 1.
            var vLine = DrawLine(pCrossTop.X, pCrossTop.Y, pCrossBottom.X, pCrossBottom.Y, AxisCrosshairStroke, 0.85, DashedArray);
            var hLine = DrawLine(pLeft.X, pLeft.Y, pRight.X, pRight.Y, AxisCrosshairStroke, 0.85, DashedArray);

            Panel.SetZIndex(vLine, 2);
            Panel.SetZIndex(hLine, 2);

            // 3. Azimuth protractor ring in 15 degree increments
            var majorTickBrush = Freeze(74, 90, 216, 230);
            for (var angle = 0; angle < 360; angle += 15)
            {
                // Subtracting 90° puts 0° at the top. Because canvas Y grows downward, angles
                // increase clockwise, so 90° points right before projection.
                var rad = (angle - 90) * Math.PI / 180.0;
                var isMajor = angle % 30 == 0;

                // Radial spokes from the center
                if (isMajor)
                {
                    var pLineEnd = Project(cx + Math.Cos(rad) * rx, cy + Math.Sin(rad) * ry, 0);
                    // Spokes are drawn only at major 30° steps. Those at multiples of 90° are
                    // heavier.
                    var longLine = DrawLine(pCenter.X, pCenter.Y, pLineEnd.X, pLineEnd.Y, GridStroke, angle % 90 == 0 ? 0.95 : 0.55);
                    Panel.SetZIndex(longLine, 1);
                }

                var outerTickLength = isMajor ? 7.0 : 3.5;
                var innerTickLength = isMajor ? 5.0 : 2.5;
                // Each tick runs from outerTickLength inside the rim to innerTickLength outside
                // it: 7 and 5 for major ticks, 3.5 and 2.5 for minor ones. The Y parts are scaled
                // by 0.72 to keep the ellipse's aspect.
                var pOut = Project(cx + Math.Cos(rad) * (rx - outerTickLength), cy + Math.Sin(rad) * (ry - outerTickLength * 0.72), 0);
                var pIn = Project(cx + Math.Cos(rad) * (rx + innerTickLength), cy + Math.Sin(rad) * (ry + innerTickLength * 0.72), 0);
                var tick = DrawLine(pOut.X, pOut.Y, pIn.X, pIn.Y, isMajor ? majorTickBrush : OrbitStroke, isMajor ? 1.05 : 0.7);
                Panel.SetZIndex(tick, 2);

                // Labels appear every 60°, six in all, formatted to three digits such as 060°.
                // They share the _invZoomScale render transform, and the −11 and −5 shifts roughly
                // centre the text on its anchor.
                if (angle % 60 == 0)
                {
                    var lp = Project(cx + Math.Cos(rad) * (rx + 16), cy + Math.Sin(rad) * (ry + 12), 0);
                    var aziText = new TextBlock
                    {
                        Text = $"{angle:000}°",
                        FontFamily = MonoFont,
                        FontSize = 8.5,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = AzimuthTextBrush,
                        IsHitTestVisible = false,
                        RenderTransformOrigin = new Point(0.5, 0.5),
                        RenderTransform = _invZoomScale
                    };
                    Canvas.SetLeft(aziText, lp.X - 11);
                    Canvas.SetTop(aziText, lp.Y - 5);
                    Panel.SetZIndex(aziText, 3);
                    MapCanvas.Children.Add(aziText);
                }
            }

            // 4. Draw high resolution horizon outline layers
            DrawProjectedEllipse(rx, majorTickBrush, 1.05, null, 2);
            DrawProjectedEllipse(rx - 8, OrbitStroke, 0.7, BeltDashArray, 2);

            // 5. Radar sweep
            _radarSweepWedge = new Polygon
            {
                Fill = radarWedgeBrush,
                IsHitTestVisible = false
            };
            // The wedge and the line are created without geometry and kept in fields.
            // UpdateRadarSweepGeometry gives them their shape, and RenderMap resets the fields
            // before every rebuild.
            Panel.SetZIndex(_radarSweepWedge, 2);
            MapCanvas.Children.Add(_radarSweepWedge);

            _radarSweepLine = new Line
            {
                Stroke = Freeze(68, 90, 216, 230),
                StrokeThickness = 1.1,
                IsHitTestVisible = false
            };
            Panel.SetZIndex(_radarSweepLine, 3);
            // Registered with a base thickness of 1.1, so its stroke can be rescaled later through
            // the scaled-stroke list.
            RegisterScaledStroke(_radarSweepLine, 1.1);
            MapCanvas.Children.Add(_radarSweepLine);
            UpdateRadarSweepGeometry();
        }
    }
}
