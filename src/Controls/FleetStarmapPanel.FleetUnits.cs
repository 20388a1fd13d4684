/*
 * Builds the map marker for one fleet unit and adds it to MapCanvas. The marker has status rings,
 * a ship silhouette turned toward its quantum-travel target, and a label box, all placed inside an
 * anchor canvas at the unit's projected position. Rings, transforms and engine flares are added to
 * the panel's shared _rotatingTransforms, _pulsingRings and _blinkingElements lists rather than
 * animated here. Mouse handlers show hover telemetry and a reticle. A click selects the unit
 * through the view model and calls RenderMap, and a double click also calls FocusPoint on the
 * unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using dorvonix.Models;

namespace dorvonix.Controls
{
    public partial class FleetStarmapPanel : UserControl
    {
        /// <summary>
        /// The elevation from GetUnitElevation feeds both the projection and the double-click
        /// FocusPoint call, so the marker and the focus use the same height.
        /// </summary>
        private void DrawFleetUnit(StarmapFleetUnitVm unit, Dictionary<string, StarmapNode> nodeLookup)
        {
            double unitZ = GetUnitElevation(unit, nodeLookup);
            var p0 = Project(unit.X, unit.Y, unitZ);
            // The unit counts as selected if it is the selected unit, or if the selected ship or
            // any of that ship's crew targets it.
            bool isSelected = _vm?.SelectedUnit?.UnitId == unit.UnitId ||
                              (_vm?.SelectedShip is { } selectedShip &&
                               (selectedShip.TargetUnitId == unit.UnitId ||
                                selectedShip.Crew.Any(cr => cr.TargetUnitId == unit.UnitId)));

            // Tag holds the UnitId. Stale units are drawn at 0.58 opacity. The shard warning and
            // ship text lines are added to the tooltip only when their flags are set.
            var unitNode = new Grid
            {
                Cursor = Cursors.Hand,
                Opacity = unit.IsStale ? 0.58 : 1.0,
                Tag = unit.UnitId,
                ToolTip = $"{unit.MapLabel} ({unit.PrimaryNetName})\n{unit.LastReportedDetail}" +
                          (unit.HasShardMismatch ? "\nWARNING: DIFFERENT SERVER SHARD" : "") +
                          (unit.HasShipText ? "\n" + unit.ShipText : "")
            };

            var glyph = new Grid { Width = 24, Height = 24 };

            // 1. Animated Radar Rings
            if (unit.IsTalking || unit.IsInQt || isSelected)
            {
                // A selected unit that is neither talking nor in QT gets a ring that rotates but
                // does not pulse. The stroke is cyan in QT even when the unit is selected.
                RotateTransform rt = new RotateTransform(0);
                var transmissionDialRing = new Ellipse
                {
                    Width = 23,
                    Height = 23,
                    Stroke = unit.IsInQt ? CyanBrush : (isSelected ? System.Windows.Media.Brushes.White : CyanBrush),
                    StrokeThickness = isSelected ? 1.5 : 1.15,
                    StrokeDashArray = FineDashArray,
                    Opacity = 0.92,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = rt
                };
                glyph.Children.Add(transmissionDialRing);
                // Each entry pairs the ring's transform with 1.4 when the unit is in QT and 0.7
                // otherwise.
                _rotatingTransforms.Add((rt, unit.IsInQt ? 1.4 : 0.7));
                if (unit.IsTalking || unit.IsInQt) _pulsingRings.Add(transmissionDialRing);
            }

            // The stroke is chosen in priority order: red for combat, then the alert brush, then
            // amber, which is left for a leader with no other status. Only the combat ring pulses.
            if (unit.HasAlertStatus || unit.IsInCombat || unit.IsLeader)
            {
                var combatRing = new Ellipse
                {
                    Width = 17.5,
                    Height = 17.5,
                    Stroke = unit.IsInCombat ? RedBrush : (unit.HasAlertStatus ? unit.AlertBrush : AmberBrush),
                    StrokeThickness = unit.IsInCombat ? 1.55 : 1.15
                };
                glyph.Children.Add(combatRing);
                if (unit.IsInCombat) _pulsingRings.Add(combatRing);
            }

            // 2. Heading angle
            double headingAngle = 0;
            // The heading stays 0 (nose up) unless the unit is in QT and its route text resolves
            // to a node in the same system, compared case-insensitively.
            if (unit.IsInQt && !string.IsNullOrWhiteSpace(unit.QtRouteText))
            {
                var target = StarmapCatalog.Resolve(unit.QtRouteText!);
                if (target != null && string.Equals(target.Node.SystemId, unit.SystemId, StringComparison.OrdinalIgnoreCase))
                {
                    var p1 = Project(target.Node.X, target.Node.Y, GetNodeElevation(target.Node, nodeLookup));
                    double dx = p1.X - p0.X;
                    double dy = p1.Y - p0.Y;
                    // If the target projects within 1 pixel, the angle is left at 0 instead of
                    // being taken from a near-zero vector.
                    if ((dx * dx + dy * dy) > 1.0)
                    {
                        // Atan2 measures from the +X axis, and the silhouette's nose points up, so
                        // 90 is added. For example, a target straight right (dx=10, dy=0) gives
                        // 90, and a target straight up (dx=0, dy=-10) gives -90+90=0.
                        headingAngle = Math.Atan2(dy, dx) * 180.0 / Math.PI + 90.0;
                    }
                }
            }

            var heading = new Canvas 
            { 
                Width = 18, 
                Height = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new RotateTransform(headingAngle)
            };

            // If NetAccent is not a SolidColorBrush, a fixed green color is used instead.
            var factionAccentBrush = unit.NetAccent as SolidColorBrush;
            Color accentColor = factionAccentBrush != null ? factionAccentBrush.Color : Color.FromRgb(106, 247, 160);
            SolidColorBrush bodyFill = unit.IsDeparted ? TagBg : Freeze(242, accentColor.R, accentColor.G, accentColor.B);
            // Departed units use TagBg for both halves. Otherwise the edge scales each accent
            // channel by 0.42 and truncates, so (106,247,160) becomes (44,103,67).
            SolidColorBrush bodyEdge = unit.IsDeparted ? TagBg : Freeze(230, (byte)(accentColor.R * 0.42), (byte)(accentColor.G * 0.42), (byte)(accentColor.B * 0.42));
            // The player's own unit is outlined in white instead of its net accent.
            System.Windows.Media.Brush dotStroke = unit.IsSelf ? System.Windows.Media.Brushes.White : unit.NetAccent;

            SolidColorBrush engineAccentBrush = unit.IsInQt ? CyanBrush : Freeze(221, 106, 230, 255);
            double flareLength = unit.IsInQt ? 5.6 : 2.6;

            var flareLeft = new Polygon { Points = new PointCollection { new Point(6.4, 13), new Point(7.8, 13), new Point(7.1, 13 + flareLength) }, Fill = engineAccentBrush };
            var flareRight = new Polygon { Points = new PointCollection { new Point(10.2, 13), new Point(11.6, 13), new Point(10.9, 13 + flareLength) }, Fill = engineAccentBrush };
            heading.Children.Add(flareLeft);
            heading.Children.Add(flareRight);
            // The tuple's second value is X·0.05, plus 0.6 for the right flare, so the two flares
            // and units at different X get different values. The third value is 5.2 in QT and 2.8
            // otherwise.
            _blinkingElements.Add((flareLeft, unit.X * 0.05, unit.IsInQt ? 5.2 : 2.8, 0.45));
            _blinkingElements.Add((flareRight, unit.X * 0.05 + 0.6, unit.IsInQt ? 5.2 : 2.8, 0.45));

            // The 18-wide canvas has its centerline at x=9. The two hull halves meet there, the
            // right half filled with bodyFill and the left with the darker bodyEdge, and the cyan
            // diamond sits on top.
            heading.Children.Add(new Polygon { Points = new PointCollection { new Point(9, 1.2), new Point(11.4, 6.2), new Point(16.2, 12.6), new Point(11.8, 13.4), new Point(9, 11.4) }, Fill = bodyFill, Stroke = dotStroke, StrokeThickness = 0.85 });
            heading.Children.Add(new Polygon { Points = new PointCollection { new Point(9, 1.2), new Point(9, 11.4), new Point(6.2, 13.4), new Point(1.8, 12.6), new Point(6.6, 6.2) }, Fill = bodyEdge, Stroke = dotStroke, StrokeThickness = 0.85 });
            heading.Children.Add(new Polygon { Points = new PointCollection { new Point(9, 4.2), new Point(10.4, 7.6), new Point(9, 9.0), new Point(7.6, 7.6) }, Fill = CyanBrush, Opacity = 0.92 });

            // The red left light and the green right light sit inside the heading canvas, so they
            // turn with the ship.
            var portDot = new Ellipse { Width = 1.8, Height = 1.8, Fill = RedBrush };
            Canvas.SetLeft(portDot, 1.3);
            Canvas.SetTop(portDot, 11.8);
            heading.Children.Add(portDot);

            var starbDot = new Ellipse { Width = 1.8, Height = 1.8, Fill = GreenBrightBrush };
            Canvas.SetLeft(starbDot, 14.9);
            Canvas.SetTop(starbDot, 11.8);
            heading.Children.Add(starbDot);

            glyph.Children.Add(heading);

            var labelPilotPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            labelPilotPanel.Children.Add(new TextBlock { Text = unit.MapLabel, FontFamily = MonoFont, FontSize = 9.5, FontWeight = System.Windows.FontWeights.Bold, Foreground = LabelBrush, Margin = new Thickness(0, 0, 4, 0) });
            // The last-reported tag is cyan while the unit is in QT and amber otherwise. The
            // action tag and the shard flag follow it only when present.
            labelPilotPanel.Children.Add(new TextBlock { Text = unit.LastReportedTag, FontFamily = MonoFont, FontSize = 6.5, FontWeight = System.Windows.FontWeights.Bold, Foreground = unit.IsInQt ? CyanBrush : AmberBrush, VerticalAlignment = VerticalAlignment.Center });
            if (unit.HasMapActionTag)
            {
                labelPilotPanel.Children.Add(new TextBlock { Text = " " + unit.MapActionTag, FontFamily = MonoFont, FontSize = 6.0, FontWeight = System.Windows.FontWeights.Bold, Foreground = unit.MapActionBrush, VerticalAlignment = VerticalAlignment.Center });
            }
            if (unit.HasShardMismatch)
            {
                labelPilotPanel.Children.Add(new TextBlock
                {
                    Text = " !SHARD",
                    FontFamily = MonoFont,
                    FontSize = 6.0,
                    FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = AmberBrush,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }

            // The border color is cyan when the unit is selected, otherwise the alert brush,
            // otherwise the net accent.
            var labelPilotBox = new Border
            {
                Background = PinBg,
                BorderBrush = isSelected ? CyanBrush : (unit.HasAlertStatus ? unit.AlertBrush : unit.NetAccent),
                BorderThickness = new Thickness(isSelected ? 1.3 : 0.85),
                Padding = new Thickness(5, 1.5, 5, 1.5),
                VerticalAlignment = VerticalAlignment.Center,
                Child = labelPilotPanel
            };

            var glyphLabelRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The margin always sits between label and glyph, whichever side the label is on.
            if (unit.LabelOnLeft) { labelPilotBox.Margin = new Thickness(0, 0, 3, 0); glyphLabelRow.Children.Add(labelPilotBox); glyphLabelRow.Children.Add(glyph); }
            else { labelPilotBox.Margin = new Thickness(3, 0, 0, 0); glyphLabelRow.Children.Add(glyph); glyphLabelRow.Children.Add(labelPilotBox); }
            unitNode.Children.Add(glyphLabelRow);

            // Measuring with unbounded space fills DesiredSize before any layout pass. The box
            // position below depends on that size.
            unitNode.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var desiredSize = unitNode.DesiredSize;
            // Child positions are relative to the anchor's point, which shares the _invZoomScale
            // transform. Selected markers are drawn above others (90 vs 60).
            var unitAnchor = new Canvas { RenderTransform = _invZoomScale };
            Canvas.SetLeft(unitAnchor, p0.X);
            Canvas.SetTop(unitAnchor, p0.Y);
            Panel.SetZIndex(unitAnchor, isSelected ? 90 : 60);

            double offsetDist = Math.Sqrt(unit.ScreenOffsetX * unit.ScreenOffsetX + unit.ScreenOffsetY * unit.ScreenOffsetY);
            // A callout is drawn only when the label is offset more than 10 from the anchor. It
            // starts 5 out from the anchor and stops 8 short of the offset point. For example, an
            // offset of (30,40) gives a distance of 50, a unit vector of (0.6,0.8), and a line
            // from (3,4) to (25.2,33.6).
            if (offsetDist > 10.0)
            {
                double nx = unit.ScreenOffsetX / offsetDist, ny = unit.ScreenOffsetY / offsetDist;
                var calloutLine = new Line { X1 = nx * 5, Y1 = ny * 5, X2 = unit.ScreenOffsetX - nx * 8, Y2 = unit.ScreenOffsetY - ny * 8, Stroke = unit.NetAccent, StrokeThickness = 0.85, StrokeDashArray = FineDashArray, Opacity = 0.55, IsHitTestVisible = false };
                unitAnchor.Children.Add(calloutLine);
            }

            // The glyph is 24 wide, so subtracting 12 centers it on the offset point when it comes
            // first. When the label is on the left, the glyph is last, so Width-12 back from the
            // right edge does the same. The row is centered vertically on the offset.
            double boxLeft = unit.ScreenOffsetX + (unit.LabelOnLeft ? -desiredSize.Width + 12 : -12);
            double boxTop = unit.ScreenOffsetY - desiredSize.Height * 0.5;
            Canvas.SetLeft(unitNode, boxLeft);
            Canvas.SetTop(unitNode, boxTop);
            unitAnchor.Children.Add(unitNode);

            // Hover targeting reticle events: draw actual reticle on ReticleLayer
            unitNode.MouseEnter += (_, _) =>
            {
                // A z-index of 100 puts the hovered marker above even a selected one.
                Panel.SetZIndex(unitAnchor, 100);
                HoverTargetText.Text = unit.MapLabel;
                HoverSubText.Text = string.IsNullOrWhiteSpace(unit.ShipText) ? unit.PrimaryNetName + " · " + unit.NodeName : unit.ShipText + " · " + unit.NodeName;
                // This applies the same offset scaling as the anchor's transform, so the reticle
                // lands on the glyph's screen position.
                double sx = p0.X + unit.ScreenOffsetX * _invZoomScale.ScaleX;
                double sy = p0.Y + unit.ScreenOffsetY * _invZoomScale.ScaleY;
                DrawReticleAt(sx, sy, 13, unit.NetAccent, false);
            };
            unitNode.MouseLeave += (_, _) =>
            {
                // This restores the z-index from the isSelected value captured when the marker was
                // drawn.
                Panel.SetZIndex(unitAnchor, isSelected ? 90 : 60);
                ResetHoverTelemetry();
                _reticleLayer?.Children.Clear();
            };
            unitNode.MouseLeftButtonDown += (_, args) =>
            {
                _vm?.SelectMapUnitSmart(unit.UnitId);
                
                if (args.ClickCount == 2)
                {
                    // A double click focuses the view on the unit's position and elevation, using
                    // 1.85 as the FocusPoint argument.
                    FocusPoint(unit.X, unit.Y, 1.85, unitZ);
                }
                
                // RenderMap rebuilds the map so the selection highlight updates. Setting Handled
                // keeps the click from reaching handlers further up.
                RenderMap();
                args.Handled = true;
            };

            MapCanvas?.Children.Add(unitAnchor);
        }

    }
}
