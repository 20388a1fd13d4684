/*
 * Builds the WPF visuals for one starmap node on MapCanvas and wires its mouse input. It adds an
 * elevation stem, a star glow with flares or a planet belt, and a selection ring. It then adds a
 * clickable Grid holding a glyph or shaded sphere, and an optional uppercase label. Every element
 * is placed from the projected point. In 3D mode the projection's scale and depth adjust the
 * radius and add a shared z-index offset. Zoom is handled by shared transforms: bodies follow
 * _bodyZoomScale, while fixed-size icons and labels follow _invZoomScale. Per-node transforms go
 * into the _breathingTransforms, _driftingBelts and _driftingClouds lists, and the mouse handlers
 * update hover, selection and route state before calling RenderMap.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using dorvonix.Models;

namespace dorvonix.Controls;

public partial class FleetStarmapPanel
{
    // ════════════════════════════════════════════════════════════════
    //  HOLOGRAPHIC HELPERS (inline pure-vector rendering)
    // ════════════════════════════════════════════════════════════════

    private void DrawCelestialNode(StarmapNode node, StarmapNode? parentNode, bool detailedLod, bool surfaceLod,
        bool hasActivity, double nodeZ, ProjectedPoint proj)
    {
        // The projection mode is read once so that every branch below makes the same 2D/3D choice
        // for this node.
        bool is3d = Is3DProjectionActive;
        // Two specific star ids get their own base colour and every other node falls back to a
        // third. Only the Star case of strokeColor actually reads baseColor.
        Color baseColor = node.Id.Equals("pyro-star", StringComparison.OrdinalIgnoreCase)
            ? Color.FromRgb(0xFF, 0x9C, 0x42)
            : node.Id.Equals("nyx-star", StringComparison.OrdinalIgnoreCase)
                ? Color.FromRgb(0xCC, 0xEE, 0xFF)
                : Color.FromRgb(0xFF, 0xCE, 0x6E);
        // strokeColor feeds the star gradient, the flare lines and CreateSphereBrush, so it
        // decides the tint of everything drawn for the body.
        Color strokeColor = node.Kind switch
        {
            StarmapBodyKind.Star => baseColor,
            StarmapBodyKind.Station => HoloWhiteColor,
            StarmapBodyKind.JumpPoint => HoloCyanColor,
            _ => HoloSlateColor
        };
        SolidColorBrush strokeBrush = node.Kind switch
        {
            StarmapBodyKind.Station => HoloWhiteBrush,
            StarmapBodyKind.JumpPoint => CyanBrush,
            StarmapBodyKind.Star => Freeze(0xFF, baseColor.R, baseColor.G, baseColor.B),
            _ => CyanBrush
        };

        double px = proj.X, py = proj.Y;
        // The perspective scale is clamped to 0.74–1.32 so far or near bodies never vanish or
        // balloon. For example, proj.Scale 1.5 gives 1.32, so a VisualRadius of 10 becomes r =
        // 13.2. In 2D the factor is 1.0.
        double scaleFactor = is3d ? Math.Clamp(proj.Scale, 0.74, 1.32) : 1.0;
        double r = node.VisualRadius * scaleFactor;
        // depthZ is Depth × 0.015, clamped to ±8 and truncated. Depth 300 gives 4.5, then 4. Depth
        // −1000 gives −15, then −8. It is added to every z-index below, so bodies with larger
        // Depth stack above others.
        int depthZ = is3d ? (int)Math.Clamp(proj.Depth * 0.015, -8, 8) : 0;

        bool isSurfacePoi = node.Kind == StarmapBodyKind.SurfacePoi;
        // A missing view model or selected hub yields a null id, and string.Equals then returns
        // false, so the node counts as unselected.
        bool isSelected = string.Equals(_vm?.SelectedHub?.NodeId, node.Id, StringComparison.OrdinalIgnoreCase);
        bool isHovered = string.Equals(_hoveredNodeId, node.Id, StringComparison.OrdinalIgnoreCase);
        bool isRouteEndpoint = string.Equals(_routeStartNodeId, node.Id, StringComparison.OrdinalIgnoreCase)
                               || string.Equals(_routeEndNodeId, node.Id, StringComparison.OrdinalIgnoreCase);

        // The stem is drawn from the node's world X/Y and nodeZ at z 18 + depthZ. That is the
        // lowest layer used here, so the glow and glyphs cover it.
        DrawElevationStem(node.X, node.Y, nodeZ, HoloCyanColor, 18 + depthZ);

        // Star breathing radiance
        if (node.Kind == StarmapBodyKind.Star)
        {
            // The radial fill runs from a white core to a fully transparent rim. It is frozen once
            // all stops are added.
            RadialGradientBrush starFill = new()
            {
                Center = new Point(0.5, 0.5), GradientOrigin = new Point(0.5, 0.5),
                RadiusX = 0.5, RadiusY = 0.5
            };
            starFill.GradientStops.Add(new GradientStop(Colors.White, 0.0));
            // The stops at 18%, 48% and 100% use strokeColor scaled by 1.15, 0.92 and 0.70 with
            // alpha 204, 66 and 0.
            starFill.GradientStops.Add(new GradientStop(ScaleColor(strokeColor, 1.15, alpha: 204), 0.18));
            starFill.GradientStops.Add(new GradientStop(ScaleColor(strokeColor, 0.92, alpha: 66), 0.48));
            starFill.GradientStops.Add(new GradientStop(ScaleColor(strokeColor, 0.70, alpha: 0), 1.0));
            starFill.Freeze();

            // The glow is 5.6 times the radius; r = 10 gives a 56-pixel disc. It is offset by half
            // its size so its centre sits on the projected point.
            double d = r * 5.6;
            // Each star gets its own ScaleTransform, placed ahead of the shared zoom scale. Only
            // that own transform is registered for breathing, so stars pulse independently while
            // all of them still follow zoom.
            ScaleTransform starScaleXform = new(1.0, 1.0);
            TransformGroup starZoomCompound = new();
            starZoomCompound.Children.Add(starScaleXform);
            starZoomCompound.Children.Add(_bodyZoomScale);

            Ellipse star = new() { Width = d, Height = d, Fill = starFill, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = starZoomCompound, IsHitTestVisible = false };
            Canvas.SetLeft(star, px - d * 0.5);
            Canvas.SetTop(star, py - d * 0.5);
            Panel.SetZIndex(star, 19 + depthZ);
            MapCanvas.Children.Add(star);
            _breathingTransforms.Add((starScaleXform, 1.0, 0.06, 0.85, 0.0));

            SolidColorBrush flareBrush = Freeze(0x68, strokeColor.R, strokeColor.G, strokeColor.B);
            Line flareH = DrawLine(px - r * 3, py, px + r * 3, py, flareBrush, 0.9);
            Line flareV = DrawLine(px, py - r * 2.2, px, py + r * 2.2, flareBrush, 0.75);
            Panel.SetZIndex(flareH, 20 + depthZ);
            Panel.SetZIndex(flareV, 20 + depthZ);
        }

        // Planet axial tilt belt
        if (!is3d && node.Kind == StarmapBodyKind.Planet)
        {
            TransformGroup ringCompound = new();
            ringCompound.Children.Add(new RotateTransform(-14));
            ringCompound.Children.Add(_bodyZoomScale);

            Ellipse ring = new()
            {
                Width = r * 3.1, Height = r * 1.02,
                Stroke = Freeze(0x52, 0x5A, 0xD8, 0xE6), StrokeThickness = 0.8,
                StrokeDashArray = FineDashArray,
                RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = ringCompound,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(ring, px - r * 1.55);
            Canvas.SetTop(ring, py - r * 0.51);
            Panel.SetZIndex(ring, 22 + depthZ);
            MapCanvas.Children.Add(ring);
            _driftingBelts.Add((ring, 0.22));
        }
        else if (!is3d && node.Id.Equals("yela", StringComparison.OrdinalIgnoreCase))
        {
            TransformGroup satCompound = new();
            satCompound.Children.Add(new RotateTransform(-18));
            satCompound.Children.Add(_bodyZoomScale);

            Ellipse accretion = new()
            {
                Width = r * 4.2, Height = r * 1.5,
                Stroke = Freeze(0x88, 0x84, 0xD0, 0xE8), StrokeThickness = 1.0,
                StrokeDashArray = FineDashArray,
                RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = satCompound,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(accretion, px - r * 2.1);
            Canvas.SetTop(accretion, py - r * 0.75);
            Panel.SetZIndex(accretion, 21 + depthZ);
            MapCanvas.Children.Add(accretion);
            _driftingBelts.Add((accretion, 0.30));
        }

        // ── ZOOM COMPENSATORS ──
        bool isFixedScreenIcon = node.Kind is StarmapBodyKind.Station or StarmapBodyKind.JumpPoint or StarmapBodyKind.SurfacePoi;
        ScaleTransform nodeZoomComp = isFixedScreenIcon ? _invZoomScale : _bodyZoomScale;

        // Selection rings
        if (isSelected || isRouteEndpoint)
        {
            // The focus ring radius is r + 6 but never below 10: r = 2 gives 10 and r = 8 gives
            // 14. When a node is both selected and a route endpoint, the dashed amber endpoint
            // style wins.
            double focusR = Math.Max(r + 6, 10);

            Ellipse focusRing = new()
            {
                Width = focusR * 2, Height = focusR * 2,
                Stroke = isRouteEndpoint ? AmberBrush : CyanBrush, StrokeThickness = 1.4,
                StrokeDashArray = isRouteEndpoint ? FineDashArray : null,
                RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = nodeZoomComp,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(focusRing, px - focusR);
            Canvas.SetTop(focusRing, py - focusR);
            Panel.SetZIndex(focusRing, 24 + depthZ);
            MapCanvas.Children.Add(focusRing);
        }

        // Node clickable target container
        double hitSize = isSurfacePoi ? 9 : Math.Max(r * 2 + 10, 18);
        Grid nodeButton = new()
        {
            Width = hitSize, Height = hitSize,
            Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = nodeZoomComp
        };
        Canvas.SetLeft(nodeButton, px - hitSize * 0.5);
        Canvas.SetTop(nodeButton, py - hitSize * 0.5);
        // POI targets sit at z 32, above a body's target at 25. A POI drawn over its parent
        // therefore receives the click.
        Panel.SetZIndex(nodeButton, (isSurfacePoi ? 32 : 25) + depthZ);

        if (isSurfacePoi)
        {
            // The POI glyph is a 4.2-pixel square rotated 45° into a diamond, with a 1.6-pixel dot
            // layered at its centre.
            nodeButton.Children.Add(new Rectangle
            {
                Width = 4.2, Height = 4.2, Fill = TagBg, Stroke = HoloWhiteBrush, StrokeThickness = 0.85,
                RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform(45),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            nodeButton.Children.Add(new Ellipse
            {
                Width = 1.6, Height = 1.6, Fill = CyanBrush,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
        }
        else if (node.Kind == StarmapBodyKind.JumpPoint)
        {
            // Jump-point rings are slightly smaller in 3D: 11 pixels instead of 12.5.
            double ringDia = is3d ? 11 : 12.5;
            nodeButton.Children.Add(BuildScRingGlyph(ringDia, true, HoloWhiteBrush, CyanBrush));
        }
        else if (node.Kind == StarmapBodyKind.Station)
        {
            // Major stations get a larger ring and pass true as the second glyph argument; other
            // stations get 8.2 and false.
            bool hasMajorStation = MajorStationIds.Contains(node.Id);
            double ringDia = hasMajorStation ? 10.5 : 8.2;
            nodeButton.Children.Add(BuildScRingGlyph(ringDia, hasMajorStation, HoloWhiteBrush, CyanBrush));
        }
        else
        {
            // In 3D mode nothing is added here, so the button is only a transparent hit area. In
            // 2D, stars also receive a sphere on top of their glow.
            if (!is3d)
            {
                Grid sphereRoot = new()
                {
                    Width = r * 2, Height = r * 2,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };

                Brush sphereBrush = CreateSphereBrush(node, strokeColor);
                sphereRoot.Children.Add(new Ellipse
                {
                    Width = r * 2, Height = r * 2, Fill = sphereBrush,
                    Stroke = node.Kind == StarmapBodyKind.Planet ? Freeze(0xB8, 0x62, 0xD2, 0xEE)
                             : node.Kind == StarmapBodyKind.Moon ? Freeze(0x78, 0x62, 0xD2, 0xEE) : null,
                    StrokeThickness = node.Kind == StarmapBodyKind.Planet ? 0.95 : 0.6
                });

                // Surface detail is added only to planets and moons with r ≥ 4.2. The inner grid
                // is clipped to a circle of radius r so the bands never spill past the sphere's
                // edge.
                if ((node.Kind == StarmapBodyKind.Planet || node.Kind == StarmapBodyKind.Moon) && r >= 4.2)
                {
                    Grid clippedInner = new()
                    {
                        Width = r * 2, Height = r * 2,
                        Clip = new EllipseGeometry(new Point(r, r), r, r),
                        IsHitTestVisible = false
                    };
                    // Cloud bands appear only on planets with r ≥ 6. One band is static. The
                    // drifting band applies its translate before the −14° rotation, so its
                    // movement follows the tilted axis.
                    if (node.Kind == StarmapBodyKind.Planet && r >= 6.0)
                    {
                        SolidColorBrush cloudSlate = Freeze(0x58, 0x62, 0xD8, 0xEE);
                        clippedInner.Children.Add(new Ellipse
                        {
                            Width = r * 2, Height = r * 0.62,
                            Stroke = cloudSlate, StrokeThickness = 0.65,
                            RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform(-14)
                        });
                        TranslateTransform cloudTransform = new(0, 0);
                        TransformGroup cloudCompound = new();
                        cloudCompound.Children.Add(cloudTransform);
                        cloudCompound.Children.Add(new RotateTransform(-14));

                        clippedInner.Children.Add(new Ellipse
                        {
                            Width = r * 0.85, Height = r * 2.05,
                            Stroke = cloudSlate, StrokeThickness = 0.6,
                            RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = cloudCompound
                        });
                        // The translate is registered with r × 0.42, 0.22 and node.X × 0.02, so
                        // the registered values differ with each planet's radius and horizontal
                        // position.
                        _driftingClouds.Add((cloudTransform, r * 0.42, 0.22, node.X * 0.02));
                    }
                    sphereRoot.Children.Add(clippedInner);
                }
                nodeButton.Children.Add(sphereRoot);
            }
        }

        // Input bindings
        nodeButton.MouseEnter += (_, _) =>
        {
            // If the subtitle is blank, the hover subtext reads as the uppercased kind, " // " and
            // the system id. Otherwise it is the uppercased kind, " · " and the subtitle.
            _hoveredNodeId = node.Id;
            HoverTargetText.Text = node.Name;
            HoverSubText.Text = string.IsNullOrWhiteSpace(node.Subtitle)
                ? node.Kind.ToString().ToUpperInvariant() + " // " + node.SystemId
                : node.Kind.ToString().ToUpperInvariant() + " · " + node.Subtitle;

            // The reticle radius is at least 13. The last argument is false for fixed-size icons
            // and true for zoom-scaled bodies.
            DrawReticleAt(px, py, Math.Max(r + 7, 13), CyanBrush, !isFixedScreenIcon);
        };

        nodeButton.MouseLeave += (_, _) =>
        {
            // Hover state is cleared only while this node still owns it, so another node's hover
            // text and reticle are never wiped.
            if (_hoveredNodeId == node.Id)
            {
                _hoveredNodeId = null;
                ResetHoverTelemetry();
                _reticleLayer?.Children.Clear();
            }
        };

        nodeButton.MouseLeftButtonDown += (_, args) =>
        {
            // The press position is stored on every press so the MouseLeftButtonUp handler can
            // tell a click from a drag.
            _nodeDownPoint = args.GetPosition(MapViewport);
            // On double-click, a jump point first tries the gateway. On success it clears the
            // route, focuses the returned point at zoom 1.35 and elevation 0, redraws, and
            // returns. On failure, or without a view model, it falls through to the deep zoom
            // below.
            if (args.ClickCount == 2)
            {
                if (node.Kind == StarmapBodyKind.JumpPoint && _vm is not null)
                {
                    (double tx, double ty)? jump = _vm.TryJumpThroughGateway(node.Id);
                    if (jump is not null)
                    {
                        ClearRouteState();
                        FocusPoint(jump.Value.tx, jump.Value.ty, 1.35, 0);
                        RenderMap();
                        args.Handled = true;
                        return;
                    }
                }
                // Planets, moons and POIs zoom in to 3.2, everything else to 2.1. The focus uses
                // the node's own elevation.
                double deepZoom = node.Kind is StarmapBodyKind.Planet or StarmapBodyKind.Moon or StarmapBodyKind.SurfacePoi ? 3.2 : 2.1;
                FocusPoint(node.X, node.Y, deepZoom, nodeZ);
                args.Handled = true;
            }
        };

        nodeButton.MouseLeftButtonUp += (_, args) =>
        {
            // A release counts as a click only if the pointer moved less than 5 pixels since the
            // press. Larger moves are treated as drags and left unhandled.
            if ((args.GetPosition(MapViewport) - _nodeDownPoint).Length < 5.0)
            {
                // Route mode or a held Shift key adds the node to the route; otherwise the node
                // becomes the selected hub. The map is redrawn in both cases.
                if (_isRouteMode || System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift))
                {
                    HandleRouteNodePick(node);
                }
                else
                {
                    _vm?.SelectHub(node.Id);
                }
                RenderMap();
                args.Handled = true;
            }
        };

        nodeButton.MouseRightButtonUp += (_, args) =>
        {
            // A right-button release that ends an orbit drag opens no menu and is left unhandled.
            if (_rightOrbitMoved)
            {
                return;
            }
            OpenHubContextMenu(node);
            args.Handled = true;
        };

        MapCanvas.Children.Add(nodeButton);

        // ── TEXT LABEL ──
        bool showLabel = node.Kind == StarmapBodyKind.Star || node.Kind == StarmapBodyKind.Planet || node.Kind == StarmapBodyKind.JumpPoint ||
                         MajorStationIds.Contains(node.Id) || (isSurfacePoi ? surfaceLod : detailedLod) ||
                         isSelected || isHovered || isRouteEndpoint || hasActivity;

        if (showLabel)
        {
            double fontPx = node.Kind switch
            {
                StarmapBodyKind.Star => 11,
                StarmapBodyKind.Planet => 10,
                StarmapBodyKind.JumpPoint => 9.5,
                StarmapBodyKind.SurfacePoi => 8.5,
                _ => MajorStationIds.Contains(node.Id) ? 9 : 8.5
            };

            // The label colour is chosen in priority order: selected or hovered uses cyan;
            // otherwise POIs use holo white; then stars, planets and jump points; then major
            // stations; and everything else is muted.
            TextBlock label = new()
            {
                Text = node.Name.ToUpperInvariant(),
                FontFamily = MonoFont,
                FontSize = fontPx,
                FontWeight = (node.Kind is StarmapBodyKind.Star or StarmapBodyKind.Planet or StarmapBodyKind.JumpPoint)
                    ? FontWeights.Bold : FontWeights.Normal,
                Foreground = (isSelected || isHovered) ? CyanBrush
                    : isSurfacePoi ? HoloWhiteBrush
                    : node.Kind is StarmapBodyKind.Star or StarmapBodyKind.Planet or StarmapBodyKind.JumpPoint
                        ? LabelBrush : MajorStationIds.Contains(node.Id) ? SubLabelBrush : MutedLabelBrush,
                IsHitTestVisible = false,
                RenderTransform = _invZoomScale
            };

            if (isSurfacePoi && parentNode is not null)
            {
                // The label is measured first because DesiredSize stays zero until a measure pass,
                // and its width is needed to right-align it.
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                ProjectedPoint parentProj = Project(parentNode.X, parentNode.Y, GetNodeElevation(parentNode, null));
                // A POI label goes on the side facing away from its parent. If the POI sits more
                // than 1 pixel left of the parent's projection, the label goes to its left,
                // right-aligned with a 3.5-pixel gap. Its transform origin is set to the edge
                // nearest the POI so inverse zoom keeps that edge anchored.
                bool sitsRight = px < parentProj.X - 1;
                label.RenderTransformOrigin = sitsRight ? new Point(1, 0.5) : new Point(0, 0.5);
                Canvas.SetLeft(label, sitsRight ? px - label.DesiredSize.Width - 3.5 : px + 3.5);
                Canvas.SetTop(label, py - label.DesiredSize.Height * 0.5);
                Panel.SetZIndex(label, 31 + depthZ);
                MapCanvas.Children.Add(label);
            }
            else
            {
                if (isFixedScreenIcon)
                {
                    // For fixed-size icons, the inverse zoom moves from the label onto a zero-size
                    // canvas at the node centre. This keeps the label's offset, as well as its
                    // text, constant in screen pixels. For example, r = 4 gives max(5, 6.5) + 5 =
                    // 11.5 pixels.
                    label.RenderTransform = null;
                    Canvas cluster = new() { IsHitTestVisible = false, RenderTransform = _invZoomScale };

                    double labelDist = Math.Max(r * 1.25, 6.5) + 5.0;
                    Canvas.SetLeft(label, labelDist);
                    // Shifting up by 0.65 × font size roughly centres the text on the node.
                    Canvas.SetTop(label, -fontPx * 0.65);

                    cluster.Children.Add(label);
                    Canvas.SetLeft(cluster, px);
                    Canvas.SetTop(cluster, py);
                    Panel.SetZIndex(cluster, 22 + depthZ);
                    MapCanvas.Children.Add(cluster);
                }
                else
                {
                    // Body labels start r + 5 pixels right of centre and are anchored left-middle
                    // so inverse zoom keeps that edge fixed. Planet labels sit at z 28, above
                    // their belts.
                    label.RenderTransformOrigin = new Point(0, 0.5);
                    Canvas.SetLeft(label, px + r + 5);
                    Canvas.SetTop(label, py - fontPx * 0.65);
                    Panel.SetZIndex(label, (node.Kind == StarmapBodyKind.Planet ? 28 : 22) + depthZ);
                    MapCanvas.Children.Add(label);
                }
            }
        }
    }
}
