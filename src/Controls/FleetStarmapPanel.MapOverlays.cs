using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Media;
using dorvonix.Models;

namespace dorvonix.Controls
{
    public partial class FleetStarmapPanel : UserControl
    {
        /// <summary>
        /// Builds one ping marker: a dashed 54-px ring, a solid 34-px reticle and a label chip, all
        /// placed relative to one canvas whose origin sits on the projected point.
        /// </summary>
        private void DrawContactPing(StarmapContactPingVm ping, Dictionary<string, StarmapNode> nodeLookup)
        {
            var pt = Project(ping.X, ping.Y, GetNodeIdElevation(ping.NodeId, nodeLookup));

            // Children use negative offsets around this canvas's origin, so the whole marker
            // scales about the ping point under the inverse zoom.
            var ring = new Canvas();
            ring.RenderTransform = _invZoomScale;
            // The ping is decorative only, so clicks pass through it to whatever lies beneath.
            ring.IsHitTestVisible = false;

            // Dashed outer ring
            var dash = new Ellipse
            {
                Width = 54, Height = 54,
                Stroke = ping.AccentBrush,
                StrokeThickness = 1.6,
                StrokeDashArray = DashedArray,
                Opacity = ping.Opacity * 0.85,
                IsHitTestVisible = false,
            };
            // An offset of -27 is half the 54-px width, which centres the ellipse on the canvas
            // origin.
            Canvas.SetLeft(dash, -27);
            Canvas.SetTop(dash, -27);
            ring.Children.Add(dash);
            // Only the dashed outer ring goes into _pulsingRings; the inner reticle and the chip
            // stay static.
            _pulsingRings.Add(dash);

            // Solid inner reticle
            var inner = new Ellipse
            {
                Width = 34, Height = 34,
                Stroke = ping.AccentBrush,
                StrokeThickness = 1.0,
                Opacity = ping.Opacity * 0.55,
                IsHitTestVisible = false,
            };
            // An offset of -17 is half the 34-px reticle, so it shares the outer ring's centre.
            Canvas.SetLeft(inner, -17);
            Canvas.SetTop(inner, -17);
            ring.Children.Add(inner);

            // Ping label chip
            var chip = new Border
            {
                Background = PinBg,
                BorderBrush = ping.AccentBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4, 1, 4, 1),
                Opacity = ping.Opacity,
                IsHitTestVisible = false,
            };
            chip.Child = new TextBlock
            {
                Text = ping.Label,
                FontFamily = MonoFont,
                FontSize = 6.5,
                FontWeight = FontWeights.Bold,
                Foreground = ping.AccentBrush,
            };
            Canvas.SetLeft(chip, 0);
            // A top of 29 puts the chip 2 px below the outer ring's bottom edge, which is at +27.
            Canvas.SetTop(chip, 29);
            ring.Children.Add(chip);

            // Center on chip width after measure
            chip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // The chip is measured with unbounded space so DesiredSize is its natural text width;
            // shifting left by half centres it, e.g. a 40-px chip gets left -20.
            Canvas.SetLeft(chip, -chip.DesiredSize.Width * 0.5);

            Canvas.SetLeft(ring, pt.X);
            Canvas.SetTop(ring, pt.Y);
            Panel.SetZIndex(ring, 35);
            MapCanvas.Children.Add(ring);
        }

        /// <summary>
        /// For each active cargo route, draws the legs that touch this system, a track from the
        /// route-owner ship to its active target, and a tag for each stop inside the system.
        /// localSlotCounter lives across all routes, so stops from different routes anchored at the
        /// same node stack instead of overlapping.
        /// </summary>
        private void DrawSharedCargoRoutes(StarmapSystem sys, Dictionary<string, StarmapNode> nodeLookup)
        {
            // With no view model, nothing is drawn.
            if (_vm == null) return;
            // The keys are anchor node ids, compared case-insensitively like the system ids below.
            var localSlotCounter = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var route in _vm.ActiveSystemCargoRoutes)
            {
                // This list gates both the leg and track drawing and the stop-tag loop at the end.
                var stopsInSystem = route.Stops
                    .Where(s => s.SystemId.Equals(sys.Id, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // Draw route legs touching this system
                if (stopsInSystem.Count != 0)
                {
                    // Walks consecutive stop pairs; a route with fewer than two stops yields no
                    // legs. A pair with both stops in other systems matches no branch and is
                    // skipped.
                    for (int i = 0; i < route.Stops.Count - 1; i++)
                    {
                        var currentStop = route.Stops[i];
                        var nextStop = route.Stops[i + 1];

                        bool curIsLocal = currentStop.SystemId.Equals(sys.Id, StringComparison.OrdinalIgnoreCase);
                        bool nextIsLocal = nextStop.SystemId.Equals(sys.Id, StringComparison.OrdinalIgnoreCase);
                        // A leg counts as completed only when both of its ends are completed,
                        // which makes it dashed and dimmed.
                        bool completedLeg = currentStop.IsCompleted && nextStop.IsCompleted;

                        // Three cases by locality: both ends local draw a direct leg; a local
                        // start draws to the outbound jump point; a local end draws from the jump
                        // point that leads to the previous system.
                        if (curIsLocal && nextIsLocal)
                        {
                            // Both stops are inside this star system: draw solid intra-system leg
                            DrawCargoRouteLine(
                                currentStop.X, currentStop.Y, GetNodeIdElevation(currentStop.AnchorNodeId, nodeLookup),
                                nextStop.X, nextStop.Y, GetNodeIdElevation(nextStop.AnchorNodeId, nodeLookup),
                                route.AccentBrush, completedLeg, null);
                        }
                        else if (curIsLocal && !nextIsLocal)
                        {
                            // Departing this system through a JumpPoint
                            var jp = StarmapCatalog.GetJumpPointForTargetSystem(sys.Id, nextStop.SystemId);
                            // With no jump point catalogued between the two systems, this leg is
                            // silently dropped.
                            if (jp != null)
                            {
                                DrawCargoRouteLine(
                                    currentStop.X, currentStop.Y, GetNodeIdElevation(currentStop.AnchorNodeId, nodeLookup),
                                    jp.X, jp.Y, GetNodeElevation(jp, nodeLookup),
                                    route.AccentBrush, completedLeg, $"JUMP → {nextStop.SystemId.ToUpperInvariant()}");
                            }
                        }
                        else if (!curIsLocal && nextIsLocal)
                        {
                            // Arriving into this system from a JumpPoint
                            var jp = StarmapCatalog.GetJumpPointForTargetSystem(sys.Id, currentStop.SystemId);
                            // The arrival leg starts from this system's jump point toward the
                            // previous stop's system.
                            if (jp != null)
                            {
                                DrawCargoRouteLine(
                                    jp.X, jp.Y, GetNodeElevation(jp, nodeLookup),
                                    nextStop.X, nextStop.Y, GetNodeIdElevation(nextStop.AnchorNodeId, nodeLookup),
                                    route.AccentBrush, completedLeg, $"FROM {currentStop.SystemId.ToUpperInvariant()}");
                            }
                        }
                    }

                    // Draw leg from the route owner's ship to the active stop or its jump point
                    var activeStop = route.Stops.FirstOrDefault(s => s.IsCurrent) ?? route.Stops.FirstOrDefault(s => !s.IsCompleted);
                    // The active stop is the one flagged current, or else the first uncompleted
                    // stop; when every stop is completed there is no track.
                    if (activeStop != null)
                    {
                        // The owner ship is looked up among the active system's units, the same
                        // way for every route.
                        var ownerUnit = _vm.ActiveSystemUnits.FirstOrDefault(u => u.IsFleetRouteOwner);
                        if (ownerUnit != null)
                        {
                            double targetX = 0, targetY = 0, targetElev = 0;
                            string? targetName = null;
                            // hasTarget becomes false only when the active stop is in another
                            // system and no jump point leads there.
                            bool hasTarget = true;

                            // A local active stop is targeted directly; a remote one is targeted
                            // through the jump point toward its system, whose name then labels the
                            // pill.
                            if (activeStop.SystemId.Equals(sys.Id, StringComparison.OrdinalIgnoreCase))
                            {
                                targetX = activeStop.X;
                                targetY = activeStop.Y;
                                targetElev = GetNodeIdElevation(activeStop.AnchorNodeId, nodeLookup);
                            }
                            else
                            {
                                var jp = StarmapCatalog.GetJumpPointForTargetSystem(sys.Id, activeStop.SystemId);
                                if (jp != null)
                                {
                                    targetX = jp.X;
                                    targetY = jp.Y;
                                    targetElev = GetNodeElevation(jp, nodeLookup);
                                    targetName = jp.Name;
                                }
                                else hasTarget = false;
                            }

                            if (hasTarget)
                            {
                                // The ship's elevation comes from GetUnitElevation, so a unit in
                                // quantum travel is drawn between its two nodes' elevations.
                                var shipPos = Project(ownerUnit.X, ownerUnit.Y, GetUnitElevation(ownerUnit, nodeLookup));
                                var targetPos = Project(targetX, targetY, targetElev);

                                // The track and pill are skipped when the projected ship and
                                // target lie within 4 px on both axes, e.g. (100,100) and
                                // (103,102).
                                if (Math.Abs(shipPos.X - targetPos.X) > 4.0 || Math.Abs(shipPos.Y - targetPos.Y) > 4.0)
                                {
                                    // Track line
                                    var track = new Line
                                    {
                                        X1 = shipPos.X, Y1 = shipPos.Y,
                                        X2 = targetPos.X, Y2 = targetPos.Y,
                                        Stroke = route.AccentBrush,
                                        StrokeThickness = 2.4,
                                        Opacity = 0.95,
                                        IsHitTestVisible = false
                                    };
                                    // The line is registered with its base thickness 2.4 through
                                    // RegisterScaledStroke.
                                    RegisterScaledStroke(track, 2.4);
                                    Panel.SetZIndex(track, 29);
                                    MapCanvas.Children.Add(track);

                                    // Telemetry readout pill
                                    double midX = (shipPos.X + targetPos.X) * 0.5;
                                    double midY = (shipPos.Y + targetPos.Y) * 0.5;
                                    // The pill gets its own inverse-zoom canvas placed at the
                                    // track's midpoint, so the pill scales around that point.
                                    var labelPill = new Canvas();
                                    labelPill.RenderTransform = _invZoomScale;
                                    labelPill.IsHitTestVisible = false;
                                    var pillBorder = new Border
                                    {
                                        Background = PinBg,
                                        BorderBrush = route.AccentBrush,
                                        BorderThickness = new Thickness(1),
                                        Padding = new Thickness(4, 1, 4, 1),
                                        IsHitTestVisible = false
                                    };
                                    // Heading for another system shows the jump point's name;
                                    // otherwise it shows the stop number, e.g. "▶ owner → #3".
                                    pillBorder.Child = new TextBlock
                                    {
                                        Text = targetName != null ? $"▶ {route.OwnerName} → {targetName}" : $"▶ {route.OwnerName} → #{activeStop.StopNumber}",
                                        FontFamily = MonoFont,
                                        FontSize = 6.0,
                                        FontWeight = FontWeights.Bold,
                                        Foreground = route.AccentBrush
                                    };
                                    labelPill.Children.Add(pillBorder);
                                    pillBorder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                                    Canvas.SetLeft(pillBorder, -pillBorder.DesiredSize.Width * 0.5);
                                    // Offsetting by half the measured width and height centres the
                                    // border on the canvas origin.
                                    Canvas.SetTop(pillBorder, -pillBorder.DesiredSize.Height * 0.5);
                                    Canvas.SetLeft(labelPill, midX);
                                    Canvas.SetTop(labelPill, midY);
                                    // Z-index 30 keeps the pill above the track line at 29.
                                    Panel.SetZIndex(labelPill, 30);
                                    MapCanvas.Children.Add(labelPill);
                                }
                            }
                        }
                    }
                }

                // Draw standalone stop tags for local system
                foreach (var stop in stopsInSystem)
                {
                    // TryGetValue leaves slotIndex at 0 for an anchor not seen yet. Incrementing
                    // afterwards gives the first stop at an anchor slot 0, the next slot 1, and so
                    // on, across every route.
                    localSlotCounter.TryGetValue(stop.AnchorNodeId, out var slotIndex);
                    localSlotCounter[stop.AnchorNodeId] = slotIndex + 1;

                    var pt = Project(stop.X, stop.Y, GetNodeIdElevation(stop.AnchorNodeId, nodeLookup));

                    // Target beacon ring
                    var beaconSize = stop.IsCurrent ? 26.0 : 20.0;
                    // A current stop gets a larger, thicker ring (26 px, 2.0) than others (20 px,
                    // 1.2); a completed stop is fine-dashed and faded to 0.38.
                    var beacon = new Ellipse
                    {
                        Width = beaconSize, Height = beaconSize,
                        Stroke = route.AccentBrush,
                        StrokeThickness = stop.IsCurrent ? 2.0 : 1.2,
                        StrokeDashArray = stop.IsCompleted ? FineDashArray : null,
                        Opacity = stop.IsCompleted ? 0.38 : 0.92,
                        IsHitTestVisible = false
                    };

                    // This group holds the beacon, leader and pin. Unlike the other overlays it
                    // stays hit-testable, because the pin must receive clicks.
                    var beaconGroup = new Canvas();
                    beaconGroup.RenderTransform = _invZoomScale;
                    Canvas.SetLeft(beacon, -beaconSize * 0.5);
                    Canvas.SetTop(beacon, -beaconSize * 0.5);
                    beaconGroup.Children.Add(beacon);

                    if (stop.IsCurrent)
                    {
                        // Only the current stop's beacon pulses.
                        _pulsingRings.Add(beacon);
                    }

                    // Stop labels
                    var stack = new StackPanel();
                    // The header line combines the owner badge, stop number and status glyph.
                    var headerText = $"{route.OwnerBadge} · #{stop.StopNumber} {stop.StatusGlyph}";
                    stack.Children.Add(new TextBlock
                    {
                        Text = headerText,
                        FontFamily = MonoFont,
                        FontSize = 6.8,
                        FontWeight = FontWeights.Bold,
                        Foreground = route.AccentBrush
                    });

                    // The location name is shown only when the stop's own node differs from its
                    // anchor node, ignoring case.
                    if (!string.Equals(stop.AnchorNodeId, stop.NodeId, StringComparison.OrdinalIgnoreCase))
                    {
                        stack.Children.Add(new TextBlock
                        {
                            Text = stop.LocationName,
                            FontFamily = MonoFont,
                            FontSize = 6.2,
                            Foreground = LabelBrush
                        });
                    }

                    // Pickup and delivery summaries are cut to 34 characters in the tag; the
                    // tooltip below keeps them whole.
                    if (stop.HasPickups)
                    {
                        stack.Children.Add(new TextBlock
                        {
                            Text = $"+ LOAD: {TruncateCargoLabel(stop.PickupSummary, 34)}",
                            FontFamily = MonoFont,
                            FontSize = 6.2,
                            Foreground = GreenBrightBrush
                        });
                    }

                    if (stop.HasDeliveries)
                    {
                        stack.Children.Add(new TextBlock
                        {
                            Text = $"- DROP: {TruncateCargoLabel(stop.DeliverySummary, 34)}",
                            FontFamily = MonoFont,
                            FontSize = 6.2,
                            Foreground = AmberBrush
                        });
                    }

                    // The tooltip's status shows DONE ahead of ACTIVE, and ACTIVE ahead of
                    // PENDING, when several flags are set.
                    var tooltipLines = new List<string>
                    {
                        $"{route.OwnerBadge} // CARGO STOP #{stop.StopNumber} ({(stop.IsCompleted ? "DONE" : stop.IsCurrent ? "ACTIVE" : "PENDING")})",
                        $"DESTINATION: {stop.LocationName} ({stop.SystemId})"
                    };
                    if (stop.HasPickups) tooltipLines.Add($"PICK UP: {stop.PickupSummary}");
                    if (stop.HasDeliveries) tooltipLines.Add($"DELIVER: {stop.DeliverySummary}");

                    var pin = new Border
                    {
                        Background = PinBg,
                        BorderBrush = route.AccentBrush,
                        BorderThickness = new Thickness(1),
                        Padding = new Thickness(5, 2.5, 5, 2.5),
                        Opacity = stop.IsCompleted ? 0.52 : 0.96,
                        Cursor = Cursors.Hand,
                        ToolTip = string.Join("\n", tooltipLines),
                        Child = stack
                    };

                    var capturedStop = stop;
                    // Clicking selects the stop's own NodeId rather than its anchor, then redraws.
                    // Marking the event handled stops it bubbling on to the map's own mouse
                    // handlers.
                    pin.MouseLeftButtonDown += (_, args) =>
                    {
                        _vm?.SelectHub(capturedStop.NodeId);
                        RenderMap();
                        args.Handled = true;
                    };

                    // The pin is measured so its height can space the stacked slots with a 3-px
                    // gap; e.g. at height 20, slot 0 sits at top 12 and slot 1 at 35.
                    pin.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    double pinX = 14;
                    double pinY = 12 + (slotIndex * (pin.DesiredSize.Height + 3.0));

                    // The leader runs from near the beacon centre at (6,6) to the pin's left edge,
                    // 4 px below its top, so it follows the pin down its slot.
                    var stopLeader = new Line
                    {
                        X1 = 6, Y1 = 6, X2 = pinX, Y2 = pinY + 4.0,
                        Stroke = route.AccentBrush,
                        StrokeThickness = 0.9,
                        IsHitTestVisible = false
                    };
                    beaconGroup.Children.Add(stopLeader);
                    Canvas.SetLeft(pin, pinX);
                    Canvas.SetTop(pin, pinY);
                    beaconGroup.Children.Add(pin);

                    Canvas.SetLeft(beaconGroup, pt.X);
                    Canvas.SetTop(beaconGroup, pt.Y);
                    // Z-index 58 keeps stop tags above the route legs, tracks and pings.
                    Panel.SetZIndex(beaconGroup, 58);
                    MapCanvas.Children.Add(beaconGroup);
                }
            }
        }

        /// <summary>
        /// A text longer than max is cut to max - 1 characters plus "…", so the result is exactly
        /// max long; e.g. 40 characters with max 34 become 33 plus the ellipsis. A null text throws
        /// when its Length is read.
        /// </summary>
        private static string TruncateCargoLabel(string text, int max)
        {
            if (text.Length > max) return text.Substring(0, max - 1) + "…";
            return text;
        }

        /// <summary>
        /// Draws a capsule label above the projected pin point. stackIndex raises each further pin
        /// at the same spot by 21 px and lifts its z-order, so stacked pins stay readable.
        /// </summary>
        private void DrawCommanderPin(StarmapPinVm pin, int stackIndex, Dictionary<string, StarmapNode> nodeLookup)
        {
            var hubNode = StarmapCatalog.GetNodeById(pin.NodeId);
            // A surface POI pin takes its parent node's elevation. A pin whose node is unknown,
            // not a POI, or has no parent id uses its own NodeId.
            var anchorNodeId = hubNode?.Kind == StarmapBodyKind.SurfacePoi && !string.IsNullOrEmpty(hubNode.ParentId)
                ? hubNode.ParentId
                : pin.NodeId;

            var pt = Project(pin.X, pin.Y, GetNodeIdElevation(anchorNodeId, nodeLookup));

            var leader = new Canvas();
            leader.RenderTransform = _invZoomScale;
            // Only the bottom pin of a stack draws the leader, from 10 to 24 px above the point,
            // ending where that capsule's bottom edge sits.
            if (stackIndex == 0)
            {
                leader.Children.Add(new Line
                {
                    X1 = 0, Y1 = -10,
                    X2 = 0, Y2 = -24,
                    Stroke = pin.AccentBrush,
                    StrokeThickness = 1.0,
                    IsHitTestVisible = false
                });
            }

            // A pin with a target-net scope gets its target summary appended in brackets.
            var scopeTag = pin.HasTargetNetScope ? $" [{pin.TargetSummary}]" : "";
            // A surface POI pin reads "kind · node" plus ": label" when the label isn't blank; any
            // other pin uses DisplayText.
            var glyphText = hubNode?.Kind == StarmapBodyKind.SurfacePoi
                ? (string.IsNullOrWhiteSpace(pin.Label)
                    ? $"▲ {pin.KindText} · {pin.NodeName}{scopeTag}"
                    : $"▲ {pin.KindText} · {pin.NodeName}: {pin.Label}{scopeTag}")
                : $"▲ {pin.DisplayText}{scopeTag}";

            var pinContent = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            pinContent.Children.Add(new TextBlock
            {
                Text = glyphText,
                FontFamily = MonoFont,
                FontSize = 9.5,
                FontWeight = FontWeights.Bold,
                Foreground = pin.AccentBrush,
                VerticalAlignment = VerticalAlignment.Center
            });

            // The × button appears only when the view model allows pin management.
            if (_vm?.CanManagePins == true)
            {
                var removeBtn = new Border
                {
                    Background = Brushes.Transparent,
                    Padding = new Thickness(4, 0, 1, 0),
                    Margin = new Thickness(4, -1, 0, 0),
                    Cursor = Cursors.Hand,
                    VerticalAlignment = VerticalAlignment.Top,
                    ToolTip = "Remove this pin",
                    Child = new TextBlock
                    {
                        Text = "×",
                        FontFamily = MonoFont,
                        FontSize = 10,
                        FontWeight = FontWeights.Bold,
                        Foreground = LabelBrush
                    }
                };
                // Marking the click handled stops it bubbling to the capsule, so removing a pin
                // does not also select its hub. This handler does not call RenderMap itself.
                removeBtn.MouseLeftButtonDown += (_, args) =>
                {
                    _vm?.DeletePinById(pin.PinId);
                    args.Handled = true;
                };
                pinContent.Children.Add(removeBtn);
            }

            var capsule = new Border
            {
                Background = PinBg,
                BorderBrush = pin.AccentBrush,
                BorderThickness = new Thickness(1.2),
                Padding = new Thickness(5, 1.5, 4, 1.5),
                Cursor = Cursors.Hand,
                Child = pinContent
            };

            // The tooltip mentions the × only when the remove button is actually shown.
            capsule.ToolTip = (_vm?.CanManagePins == true)
                ? $"{pin.DisplayText}\n{pin.MetaText}\nClick pin to inspect hub, or click × to remove"
                : $"{pin.DisplayText}\n{pin.MetaText}\nClick pin to inspect hub";

            capsule.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(capsule, -capsule.DesiredSize.Width * 0.5);
            // The top sits 24 px up, less the capsule's own height, less 21 px per stack level;
            // e.g. height 18 at index 1 gives -24 - 18 - 21 = -63.
            Canvas.SetTop(capsule, -24 - capsule.DesiredSize.Height - (stackIndex * 21));

            capsule.MouseLeftButtonDown += (_, args) =>
            {
                _vm?.SelectHub(pin.NodeId);
                RenderMap();
                args.Handled = true;
            };

            leader.Children.Add(capsule);

            Canvas.SetLeft(leader, pt.X);
            Canvas.SetTop(leader, pt.Y);
            // Higher stack indexes draw above lower ones, and all of them above stop tags at 58.
            Panel.SetZIndex(leader, 75 + stackIndex);
            MapCanvas.Children.Add(leader);
        }

        /// <summary>
        /// Returns the elevation of the unit's node. While the unit is in quantum travel with a
        /// target and progress strictly between 0 and 100, it returns a linear blend toward the
        /// target's elevation.
        /// </summary>
        private double GetUnitElevation(StarmapFleetUnitVm unit, Dictionary<string, StarmapNode> nodeLookup)
        {
            double baseElev = GetNodeIdElevation(unit.NodeId, nodeLookup);
            if (unit.IsInQt && !string.IsNullOrEmpty(unit.QtTargetNodeId))
            {
                byte pct = unit.QtProgressPct;
                // At 0 % or 100 % and above, the base node's elevation is used unchanged.
                if (pct >= 1 && pct <= 99)
                {
                    var targetElev = GetNodeIdElevation(unit.QtTargetNodeId, nodeLookup);
                    var progress = unit.QtProgressPct / 100.0;
                    // For example, a base of 10, a target of 30 and 25 % progress give 10 + 20 ×
                    // 0.25 = 15.
                    return baseElev + (targetElev - baseElev) * progress;
                }
            }
            return baseElev;
        }

        /// <summary>
        /// One cargo-route leg between projected points: solid while open, dashed and dimmed once
        /// completed, with an optional label pill (such as "JUMP → PYRO") at its middle.
        /// </summary>
        private void DrawCargoRouteLine(double x1, double y1, double z1, double x2, double y2, double z2,
            Brush accent, bool completed, string? label)
        {
            var pt1 = Project(x1, y1, z1);
            var pt2 = Project(x2, y2, z2);

            // DrawLine returns the created line, so its opacity and z-index can be set after it is
            // made.
            var leg = DrawLine(pt1.X, pt1.Y, pt2.X, pt2.Y, accent, 1.8, completed ? RouteDashArray : null);
            leg.Opacity = completed ? 0.4 : 0.85;
            Panel.SetZIndex(leg, 28);

            // A null or empty label means a leg with no pill, as for legs between two local stops.
            if (string.IsNullOrEmpty(label)) return;

            var pill = new Border
            {
                Background = PinBg,
                BorderBrush = accent,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4, 1, 4, 1),
                Opacity = completed ? 0.6 : 1.0,
                IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text = label,
                    FontFamily = MonoFont,
                    FontSize = 6.0,
                    FontWeight = FontWeights.Bold,
                    Foreground = accent
                }
            };
            pill.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Centring the render origin makes the inverse zoom scale the pill about its own
            // middle, so it stays centred on the leg's midpoint at every zoom.
            pill.RenderTransformOrigin = new Point(0.5, 0.5);
            pill.RenderTransform = _invZoomScale;
            Canvas.SetLeft(pill, (pt1.X + pt2.X) * 0.5 - pill.DesiredSize.Width * 0.5);
            Canvas.SetTop(pill, (pt1.Y + pt2.Y) * 0.5 - pill.DesiredSize.Height * 0.5);
            Panel.SetZIndex(pill, 30);
            MapCanvas.Children.Add(pill);
        }

        /// <summary>
        /// Draws a quantum-travel vector as a wide soft-cyan glow under a dashed cyan line, with an
        /// arrowhead part way along and a label pill at the midpoint. Both ends take their node
        /// elevations, so the vector follows the projected height of each node.
        /// </summary>
        private void DrawQtVector(StarmapQtVectorVm vec, Dictionary<string, StarmapNode> nodeLookup)
        {
            var elev1 = GetNodeIdElevation(vec.StartNodeId, nodeLookup);
            var elev2 = GetNodeIdElevation(vec.EndNodeId, nodeLookup);

            var pt1 = Project(vec.StartX, vec.StartY, elev1);
            var pt2 = Project(vec.EndX, vec.EndY, elev2);

            var midX = (pt1.X + pt2.X) * 0.5;
            var midY = (pt1.Y + pt2.Y) * 0.5;

            // Glow track
            DrawLine(pt1.X, pt1.Y, pt2.X, pt2.Y, CyanSoftBrush, 3.2, null);

            // Dashed track
            var dottedPath = DrawLine(pt1.X, pt1.Y, pt2.X, pt2.Y, CyanBrush, 1.4, DashedArray);
            Panel.SetZIndex(dottedPath, 36);
            // The dashed line is recorded in _animatedQtLines; the glow line under it is not.
            _animatedQtLines.Add(dottedPath);

            // Arrowhead tip
            double tipX = pt1.X + (pt2.X - pt1.X) * 0.65;
            // The arrowhead sits 65 % of the way from start to end, e.g. at (65,0) on a line from
            // (0,0) to (100,0), past the label pill at the midpoint.
            double tipY = pt1.Y + (pt2.Y - pt1.Y) * 0.65;
            DrawArrowhead(tipX, tipY, pt1.X, pt1.Y, pt2.X, pt2.Y, CyanBrush);

            // QT label
            var pill = new Border
            {
                Background = PinBg,
                BorderBrush = CyanBrush,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4, 1, 4, 1),
                IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text = vec.Label,
                    FontFamily = MonoFont,
                    FontSize = 6.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = CyanBrush
                }
            };
            pill.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            pill.RenderTransformOrigin = new Point(0.5, 0.5);

            // As with route pills, scaling about the pill's centre keeps it centred on the
            // midpoint while its on-screen size stays fixed.
            pill.RenderTransform = _invZoomScale;
            Canvas.SetLeft(pill, midX - pill.DesiredSize.Width * 0.5);
            Canvas.SetTop(pill, midY - pill.DesiredSize.Height * 0.5);
            // Z-index 40 places the label above the dashed QT line at 36.
            Panel.SetZIndex(pill, 40);
            MapCanvas.Children.Add(pill);
        }
    }
}
