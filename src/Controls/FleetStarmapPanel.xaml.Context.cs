/*
 * Draws external player contacts on the starmap canvas and builds the right-click menus for
 * contacts and hubs, along with the route-measurement state and the quick-find autocomplete. A
 * contact is drawn as an optional in-system trail, an animated beacon and a clickable name pill,
 * and its moving parts are registered in the panel's animation lists (_breathingTransforms,
 * _rotatingTransforms, _pulsingRings, _blinkingElements). Pill clicks and menu items call into the
 * view model (_vm) and then call RenderMap so the canvas is redrawn from the updated state. The
 * hub menu's route label and HandleRouteNodePick apply the same test to _routeStartNodeId and
 * _routeEndNodeId, so the label always names the step a click will perform.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using SwMedia = System.Windows.Media;
using SwShapes = System.Windows.Shapes;
using dorvonix.Models;

namespace dorvonix.Controls
{
    public partial class FleetStarmapPanel : UserControl
    {
        /// <summary>
        /// Adds one contact's visuals straight to MapCanvas. stackIndex is the contact's position
        /// among contacts stacked at one spot: only index 0 gets the beacon geometry, but every
        /// index gets a pill, raised above the one before it.
        /// </summary>
        private void DrawExternalContactBeacon(StarmapExternalContactVm contact, Dictionary<string, StarmapNode> nodeLookup, int stackIndex)
        {
            // Uses the elevation of the contact's node so the projected point lines up with the
            // node as drawn on the map.
            double contactElevation = GetNodeIdElevation(contact.NodeId, nodeLookup);
            var pt = Project(contact.X, contact.Y, contactElevation);

            // Hostile contacts are always red, whatever their freshness colour.
            SwMedia.Brush contactBrush = contact.IsHostile ? RedBrush : contact.FreshnessBrush;
            
            // Contacts fade with age on the map; a selected contact is drawn at full opacity
            double finalOpacity = contact.IsSelected ? 1.0 : contact.MapOpacity;

            // Draw hostile vector trails if any (only the points inside the contact's current system)
            if (contact.IsHostile && contact.Trail.Count > 0)
            {
                // Keeps only the trail points whose SystemId matches the contact's current system,
                // compared case-insensitively and in the Trail's own order, so segments join
                // consecutive in-system points only.
                var currentSystemTrail = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(contact.Trail, tp => string.Equals(tp.SystemId, contact.SystemId, System.StringComparison.OrdinalIgnoreCase)));
                
                for (int i = 0; i < currentSystemTrail.Count; i++)
                {
                    var tp = currentSystemTrail[i];
                    double tElevation = GetNodeIdElevation(tp.NodeId, nodeLookup);
                    var p1 = Project(tp.X, tp.Y, tElevation);
                    ProjectedPoint p2;
                    // Each point joins the next one, and the last point joins the contact's own
                    // projected position. N trail points therefore give N segments, the final one
                    // ending at the beacon.
                    if (i + 1 < currentSystemTrail.Count)
                    {
                        var nextTp = currentSystemTrail[i + 1];
                        double nextElevation = GetNodeIdElevation(nextTp.NodeId, nodeLookup);
                        p2 = Project(nextTp.X, nextTp.Y, nextElevation);
                    }
                    else
                    {
                        p2 = pt;
                    }
                    
                    // Drawing the vector trail line
                    double trailOpacity = System.Math.Clamp(0.28 + (i + 1) * 0.14, 0.25, 0.78) * finalOpacity;
                    var trailLine = new SwShapes.Line
                    {
                        X1 = p1.X, Y1 = p1.Y, X2 = p2.X, Y2 = p2.Y,
                        Stroke = RedBrush,
                        StrokeThickness = 1.4,
                        StrokeDashArray = DashedArray,
                        Opacity = trailOpacity,
                        IsHitTestVisible = false
                    };
                    RegisterScaledStroke(trailLine, 1.4);
                    // Z-order 91 for trail lines, 92 for hop dots and 96 or more for the contact
                    // panel keeps dots above lines and the beacon above both.
                    Panel.SetZIndex(trailLine, 91);
                    MapCanvas.Children.Add(trailLine);

                    // Draw a vector directional arrowhead at the transition path midpoint
                    if (System.Math.Abs(p2.X - p1.X) + System.Math.Abs(p2.Y - p1.Y) > 14)
                    {
                        // The arrowhead sits at the segment midpoint and points from p1 toward p2.
                        double midX = (p1.X + p2.X) / 2.0;
                        double midY = (p1.Y + p2.Y) / 2.0;
                        DrawArrowhead(midX, midY, p1.X, p1.Y, p2.X, p2.Y, RedBrush);
                    }

                    // Draw hop node marker dots for intermediate breadcrumbs
                    var hopDot = new Ellipse { Width = 6, Height = 6, Fill = TagBg, Stroke = RedBrush, StrokeThickness = 1.0, Opacity = trailOpacity, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = _invZoomScale, IsHitTestVisible = false };
                    // Offsets of 3 centre the 6-pixel dot on the point.
                    Canvas.SetLeft(hopDot, p1.X - 3); Canvas.SetTop(hopDot, p1.Y - 3);
                    Panel.SetZIndex(hopDot, 92); MapCanvas.Children.Add(hopDot);
                }
            }

            // The contact panel is a size-less canvas anchored at the projected point. All its
            // children use negative offsets to sit around that origin, and the whole group carries
            // _invZoomScale.
            var contactPanel = new Canvas { RenderTransform = _invZoomScale };
            Canvas.SetLeft(contactPanel, pt.X); Canvas.SetTop(contactPanel, pt.Y);
            // A selected contact goes to 105, above every stacked contact. The others get 96, 97
            // and so on, so a higher stackIndex draws above a lower one.
            Panel.SetZIndex(contactPanel, contact.IsSelected ? 105 : 96 + stackIndex);

            // Only render map geometries for the foremost (top) contact in a stack!
            if (stackIndex == 0)
            {
                // Hostile beacons are larger (46 against 36), and this size drives the dashed ring
                // and its centring below.
                double iconSize = contact.IsHostile ? 46.0 : 36.0;

                if (contact.IsHostile)
                {
                    // Radial glow that fades from translucent red at the centre to fully
                    // transparent at the rim. It is frozen because it is not changed after
                    // creation.
                    var gradBrush = new SwMedia.RadialGradientBrush { Center = new Point(0.5, 0.5), RadiusX = 0.5, RadiusY = 0.5 };
                    gradBrush.GradientStops.Add(new SwMedia.GradientStop(SwMedia.Color.FromArgb(88, 255, 53, 53), 0.0));
                    gradBrush.GradientStops.Add(new SwMedia.GradientStop(SwMedia.Color.FromArgb(0, 255, 32, 32), 1.0));
                    gradBrush.Freeze();

                    var scale = new SwMedia.ScaleTransform(1.0, 1.0);
                    var glow = new Ellipse { Width = 52, Height = 52, Fill = gradBrush, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = scale, IsHitTestVisible = false };
                    // Offsets of 26 centre the 52-pixel glow on the panel origin.
                    Canvas.SetLeft(glow, -26); Canvas.SetTop(glow, -26);
                    contactPanel.Children.Add(glow);

                    // Registers the glow's scale transform so it can be changed after drawing. The
                    // last tuple value is derived from pt.X, so contacts at different X positions
                    // get different values.
                    _breathingTransforms.Add((scale, 1.0, 0.16, 2.2, pt.X * 0.02));
                }

                // Dashed outline ring
                var ringRot = new SwMedia.RotateTransform(0);
                // Dashed ring sized by iconSize. It carries its own RotateTransform so it can be
                // spun later, and its stroke is slightly heavier for hostiles.
                var ring = new Ellipse { Width = iconSize, Height = iconSize, Stroke = contactBrush, StrokeThickness = contact.IsHostile ? 1.6 : 1.3, StrokeDashArray = DashedArray, Opacity = finalOpacity, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = ringRot, IsHitTestVisible = false };
                // Half of iconSize on each axis centres the ring, e.g. -23 for a 46-pixel hostile
                // ring.
                Canvas.SetLeft(ring, -iconSize * 0.5); Canvas.SetTop(ring, -iconSize * 0.5);
                contactPanel.Children.Add(ring);
                // Every foreground beacon ring is registered as pulsing. Only hostile rings are
                // also registered for rotation below.
                _pulsingRings.Add(ring);

                if (contact.IsHostile)
                {
                    // Hostile outer ring and inner belt are registered with rates of opposite sign
                    // (0.95 and -1.35).
                    _rotatingTransforms.Add((ringRot, 0.95));

                    // The belt starts at 45 degrees so its dashes do not line up with the outer
                    // ring's at rest.
                    var belt = new SwMedia.RotateTransform(45);
                    var innerBelt = new Ellipse { Width = 30, Height = 30, Stroke = RedBrush, StrokeThickness = 1.15, StrokeDashArray = BeltDashArray, Opacity = finalOpacity * 0.85, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = belt, IsHitTestVisible = false };
                    Canvas.SetLeft(innerBelt, -15); Canvas.SetTop(innerBelt, -15);
                    contactPanel.Children.Add(innerBelt);

                    _rotatingTransforms.Add((belt, -1.35));
                }

                // Pointy spaceship silhouette
                var shipIconHost = new Canvas { Width = 20, Height = 20, Opacity = finalOpacity, IsHitTestVisible = false };

                var leftWingFill = contact.IsHostile ? Freeze(238, 255, 74, 74)  : Freeze(238, 255, 196, 92);
                var rightWingFill = contact.IsHostile ? Freeze(238, 196, 30, 30)  : Freeze(238, 200, 122, 32);
                var fillShadow = contact.IsHostile ? Freeze(238, 88, 11, 11)   : Freeze(238, 94, 56, 11);

                // 1. Pointy left wing (nose pointing up)
                shipIconHost.Children.Add(new SwShapes.Polygon
                {
                    Points = new PointCollection { new Point(10, 1.5), new Point(10, 11.8), new Point(2, 10) },
                    Fill = leftWingFill,
                    Stroke = contactBrush,
                    StrokeThickness = 0.9
                });

                // 2. Pointy right wing (darker shaded side)
                shipIconHost.Children.Add(new SwShapes.Polygon
                {
                    Points = new PointCollection { new Point(10, 1.5), new Point(18, 10), new Point(10, 11.8) },
                    Fill = rightWingFill,
                    Stroke = contactBrush,
                    StrokeThickness = 0.9
                });

                // 3. Shield/cockpit body center bottom
                shipIconHost.Children.Add(new SwShapes.Polygon
                {
                    Points = new PointCollection { new Point(2, 10), new Point(10, 11.8), new Point(18, 10), new Point(10, 18.5) },
                    Fill = fillShadow,
                    Stroke = contactBrush,
                    StrokeThickness = 0.95
                });

                // 4. Refined reactor glow core
                var coreDot = new Ellipse { Width = 3.8, Height = 3.8, Fill = SwMedia.Brushes.White };
                // A 3.8-pixel dot at 8.1 has its centre at 10, the centre of the 20x20 icon host.
                Canvas.SetLeft(coreDot, 8.1); Canvas.SetTop(coreDot, 8.1);
                shipIconHost.Children.Add(coreDot);
                // The core dot's blink entry uses a value derived from pt.Y and a faster third
                // value for hostiles (3.4 against 1.5).
                _blinkingElements.Add((coreDot, pt.Y * 0.03, contact.IsHostile ? 3.4 : 1.5, 0.35));

                // Offsets of 10 centre the 20x20 icon on the panel origin.
                Canvas.SetLeft(shipIconHost, -10); Canvas.SetTop(shipIconHost, -10);
                contactPanel.Children.Add(shipIconHost);

                // Center anchor bracket stub reaching up
                contactPanel.Children.Add(new Line { X1 = 0, Y1 = -10, X2 = 0, Y2 = -26, Stroke = contactBrush, StrokeThickness = 1.1, Opacity = finalOpacity, IsHitTestVisible = false });
            }

            // Floating Name/Status Tag Pill
            var textPanel = new StackPanel();
            // Only the hostile prefix includes a text label; friendly contacts get just a glyph.
            string iconChar = contact.IsHostile ? "☠ HOSTILE " : "◉ ";
            textPanel.Children.Add(new TextBlock { Text = $"{iconChar}{contact.PlayerName} · {contact.TimeSinceText}", FontFamily = MonoFont, FontSize = 9.5, FontWeight = FontWeights.Bold, Foreground = contactBrush });
            // The second line shows nearby friendlies when any exist, otherwise only the last-seen
            // node.
            textPanel.Children.Add(new TextBlock { Text = contact.HasNearbyFriendlies ? $"@ {contact.NodeName} · {contact.NearbyFriendliesText}" : $"LAST SEEN @ {contact.NodeName}", FontFamily = MonoFont, FontSize = 8.5, Foreground = LabelBrush });

            // The border turns amber when the contact is selected. Hostile pills get a dark red
            // background instead of the shared PinBg.
            var pill = new Border { Background = contact.IsHostile ? Freeze(235, 26, 8, 8) : PinBg, BorderBrush = contact.IsSelected ? AmberBrush : contactBrush, BorderThickness = new Thickness(contact.IsSelected ? 1.6 : 1.2), Padding = new Thickness(6, 2.5, 6, 2.5), Opacity = finalOpacity };
            pill.Cursor = Cursors.Hand;
            pill.ToolTip = contact.TooltipText;
            pill.Child = textPanel;

            // A left click asks the view model to focus the contact and pans to the returned
            // position with its node's elevation. A null result skips the pan, but the map is
            // still re-rendered. Handled stops the click from also reaching the map beneath.
            pill.MouseLeftButtonUp += (_, args) =>
            {
                var reported = _vm?.FocusExternalContact(contact);
                if (reported != null)
                {
                    FocusPoint(reported.Value.X, reported.Value.Y, 1.85, GetNodeIdElevation(reported.Value.NodeId));
                }
                RenderMap();
                args.Handled = true;
            };
            // The right press is swallowed so the map does not react to it, and the menu opens on
            // the release.
            pill.MouseRightButtonDown += (_, args) => { args.Handled = true; };
            pill.MouseRightButtonUp += (_, args) => { OpenExternalContactContextMenu(contact); args.Handled = true; };

            // Measures with unlimited space so DesiredSize is known before layout; both the
            // centring and the stacking offset depend on it.
            pill.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Stacks pills upward with a 6-pixel gap. With a 30-pixel pill, index 0 sits at top
            // -56 and index 1 at top -92.
            double stackPillOffsetY = 26 + stackIndex * (pill.DesiredSize.Height + 6);
            // Half the measured width centres the pill horizontally over the beacon.
            Canvas.SetLeft(pill, -pill.DesiredSize.Width * 0.5);
            Canvas.SetTop(pill, -stackPillOffsetY - pill.DesiredSize.Height);
            contactPanel.Children.Add(pill);

            // The panel is added to the canvas only after all its children have been positioned.
            MapCanvas.Children.Add(contactPanel);
        }

        // ══════════════════════════════════════════════════════════
        //  RIGHT-CLICK CONTEXT MENU — MARK/CLEAR HOSTILE
        // ══════════════════════════════════════════════════════════

        private void OpenExternalContactContextMenu(StarmapExternalContactVm contact)
        {
            // Without a view model no action could run, so no menu is shown.
            if (_vm == null) return;

            var menu = new ContextMenu
            {
                Background = PinBg,
                BorderBrush = contact.IsHostile ? RedBrush : CyanBrush,
                BorderThickness = new Thickness(1),
                Foreground = LabelBrush,
                FontFamily = MonoFont,
                FontSize = 10
            };

            // Option 1: Mark / Clear Player as Hostile (isolated — SYNC FLEET to publish system-wide)
            if (_vm.CanManageHostiles)
            {
                // The hostile toggle appears only for users who can manage hostiles, and its label
                // reflects the current state.
                if (contact.IsHostile)
                {
                    menu.Items.Add(MakeItem(
                        $"✓  CLEAR HOSTILE ({contact.PlayerName}) — SYNC FLEET",
                        GreenBrightBrush,
                        () => { _vm.SetContactHostile(contact, false); RenderMap(); }));
                }
                else
                {
                    menu.Items.Add(MakeItem(
                        $"☠  SET HOSTILE ({contact.PlayerName}) — SYNC FLEET",
                        RedBrush,
                        () => { _vm.SetContactHostile(contact, true); RenderMap(); }));
                }
            }

            // Option 2: Navigate / Center Map on last known position
            if (contact.IsLocationKnown)
            {
                // Offered only when the contact's location is known. It repeats the pill's
                // left-click focus-and-pan behaviour.
                menu.Items.Add(MakeItem(
                    $"⊕  SHOW LAST SEEN ON MAP ({contact.NodeName})",
                    CyanBrush,
                    () =>
                    {
                        var reported = _vm.FocusExternalContact(contact);
                        if (reported != null)
                            FocusPoint(reported.Value.X, reported.Value.Y, 1.85, GetNodeIdElevation(reported.Value.NodeId));
                        RenderMap();
                    }));
            }

            // Option 3: Dismiss / Delete from contacts list
            if (!contact.IsHostile || _vm.CanManageHostiles)
            {
                // Non-hostile contacts can always be deleted, but hostile ones only by users who
                // can manage hostiles. The deletion passes syncClearIfHostile.
                menu.Items.Add(new Separator());
                menu.Items.Add(MakeItem(
                    $"×  DELETE FROM CONTACTS LIST",
                    AmberBrush,
                    () => { _vm.DismissExternalContact(contact, syncClearIfHostile: true); RenderMap(); }));
            }

            // A hostile contact with an unknown location, seen by a user without hostile rights,
            // gets no items, so no menu opens.
            if (menu.Items.Count == 0) return;

            // The menu is attached to the viewport and, with WPF's default mouse-point placement,
            // opens at the cursor.
            menu.PlacementTarget = MapViewport;
            menu.IsOpen = true;

            // Shared helper that builds a coloured menu item running the given action when
            // clicked.
            MenuItem MakeItem(string header, SwMedia.Brush fg, Action onClick)
            {
                var item = new MenuItem { Header = header, Foreground = fg };
                item.Click += (_, _) => onClick();
                return item;
            }
        }

        // ══════════════════════════════════════════════════════════
        //  RIGHT-CLICK CONTEXT MENU — HUB TARGET COMMANDS
        // ══════════════════════════════════════════════════════════

        private void OpenHubContextMenu(StarmapNode node)
        {
            if (_vm == null) return;

            // Selects the hub and redraws before the menu opens, so the hub is highlighted while
            // the menu is showing.
            _vm.SelectHub(node.Id);
            RenderMap();

            var menu = new ContextMenu
            {
                Background = PinBg,
                BorderBrush = CyanBrush,
                BorderThickness = new Thickness(1),
                Foreground = LabelBrush,
                FontFamily = MonoFont,
                FontSize = 10
            };

            // Zoom & Focus Option
            menu.Items.Add(MakeItem($"⊕  FOCUS & ZOOM ({node.Name})", CyanBrush, () =>
            {
                // Focuses with elevation 0, unlike contact focusing, which uses the node's
                // elevation.
                FocusPoint(node.X, node.Y, 1.9, 0);
            }));

            // Gateway Jump Option
            if (node.Kind == StarmapBodyKind.JumpPoint)
            {
                // Offered only on jump points. If the jump returns null, nothing changes. On
                // success the route measurement is cleared before the view pans to the returned
                // point.
                menu.Items.Add(MakeItem($"⇄  JUMP THROUGH {node.Name}", GreenBrightBrush, () =>
                {
                    var jumpRes = _vm.TryJumpThroughGateway(node.Id);
                    if (jumpRes != null)
                    {
                        ClearRouteState();
                        FocusPoint(jumpRes.Value.X, jumpRes.Value.Y, 1.35, 0);
                        RenderMap();
                    }
                }));
            }

            // Route Measurement Options
            string routeOption = string.IsNullOrEmpty(_routeStartNodeId) || !string.IsNullOrEmpty(_routeEndNodeId)
                ? $"⇢  MEASURE ROUTE FROM {node.Name}"
                : $"⇢  MEASURE ROUTE TO {node.Name}";
            
            // Label and action share one rule: it reads FROM when no start exists or a route is
            // already complete, and TO when only a start has been picked.
            menu.Items.Add(MakeItem(routeOption, AmberBrush, () =>
            {
                HandleRouteNodePick(node);
                RenderMap();
            }));

            // Pinning Options
            if (_vm.CanManagePins)
            {
                // Extra colours used only by the tactical sub-menu items.
                var purpleBrush = Freeze(255, 198, 136, 255);
                var pinkBrush   = Freeze(255, 255, 112, 150);

                menu.Items.Add(new Separator());

                // Each pin item passes a distinct integer from 1 to 12, in menu order, to the
                // drop-pin box for this node.
                var pinMenu = new MenuItem { Header = "▲  DROP RALLY PIN...", Foreground = GreenBrightBrush };
                pinMenu.Click += (_, _) => { OpenFloatingDropPinBox(node, 1); };
                menu.Items.Add(pinMenu);

                var objPinMenu = new MenuItem { Header = "▲  DROP OBJECTIVE PIN...", Foreground = CyanBrush };
                objPinMenu.Click += (_, _) => { OpenFloatingDropPinBox(node, 2); };
                menu.Items.Add(objPinMenu);

                var hosPinMenu = new MenuItem { Header = "▲  DROP HOSTILE PIN...", Foreground = RedBrush };
                hosPinMenu.Click += (_, _) => { OpenFloatingDropPinBox(node, 3); };
                menu.Items.Add(hosPinMenu);

                var evacPinMenu = new MenuItem { Header = "▲  DROP EVAC PIN...", Foreground = AmberBrush };
                evacPinMenu.Click += (_, _) => { OpenFloatingDropPinBox(node, 4); };
                menu.Items.Add(evacPinMenu);

                // Extended Tactical Options child sub-menu
                var moreMenu = new MenuItem { Header = "▲  MORE TACTICAL PINS", Foreground = LabelBrush };
                var subMenu1 = new MenuItem { Header = "▲  DEFEND...", Foreground = CyanBrush }; subMenu1.Click += (_, _) => { OpenFloatingDropPinBox(node, 5); }; moreMenu.Items.Add(subMenu1);
                var subMenu2 = new MenuItem { Header = "▲  ATTACK...", Foreground = RedBrush }; subMenu2.Click += (_, _) => { OpenFloatingDropPinBox(node, 6); }; moreMenu.Items.Add(subMenu2);
                var subMenu3 = new MenuItem { Header = "▲  RECON...", Foreground = purpleBrush }; subMenu3.Click += (_, _) => { OpenFloatingDropPinBox(node, 7); }; moreMenu.Items.Add(subMenu3);
                var subMenu4 = new MenuItem { Header = "▲  MEDEVAC...", Foreground = pinkBrush }; subMenu4.Click += (_, _) => { OpenFloatingDropPinBox(node, 8); }; moreMenu.Items.Add(subMenu4);
                var subMenu5 = new MenuItem { Header = "▲  REFUEL / REARM...", Foreground = AmberBrush }; subMenu5.Click += (_, _) => { OpenFloatingDropPinBox(node, 9); }; moreMenu.Items.Add(subMenu5);
                var subMenu6 = new MenuItem { Header = "▲  PATROL / CAP...", Foreground = GreenBrightBrush }; subMenu6.Click += (_, _) => { OpenFloatingDropPinBox(node, 10); }; moreMenu.Items.Add(subMenu6);
                var subMenu7 = new MenuItem { Header = "▲  AMBUSH / SNARE...", Foreground = RedBrush }; subMenu7.Click += (_, _) => { OpenFloatingDropPinBox(node, 11); }; moreMenu.Items.Add(subMenu7);
                var subMenu8 = new MenuItem { Header = "▲  CARGO / SALVAGE...", Foreground = AmberBrush }; subMenu8.Click += (_, _) => { OpenFloatingDropPinBox(node, 12); }; moreMenu.Items.Add(subMenu8);
                menu.Items.Add(moreMenu);

                // Clear Pins button visible only when node carries a pin
                if (_vm.SelectedHub?.HasActivePin == true)
                {
                    menu.Items.Add(new Separator());
                    menu.Items.Add(MakeItem("×  CLEAR PINS AT THIS HUB", RedBrush, () => { _vm.ClearPin(node.Id); }));
                }
            }

            if (menu.Items.Count == 0) return;

            menu.PlacementTarget = MapViewport;
            menu.IsOpen = true;

            MenuItem MakeItem(string header, SwMedia.Brush fg, Action onClick)
            {
                var item = new MenuItem { Header = header, Foreground = fg };
                item.Click += (_, _) => onClick();
                return item;
            }
        }

        // ══════════════════════════════════════════════════════════
        //  ROUTE MEASUREMENT STATE
        // ══════════════════════════════════════════════════════════

        private void HandleRouteNodePick(StarmapNode node)
        {
            // Begins a new route when no start exists or when the previous route is complete. For
            // example, picking A sets start A; picking A again is ignored; picking B sets end B;
            // picking C then starts a new route from C.
            if (string.IsNullOrEmpty(_routeStartNodeId) || !string.IsNullOrEmpty(_routeEndNodeId))
            {
                _routeStartNodeId = node.Id;
                _routeEndNodeId = null;
                return;
            }

            // Choosing the start hub again as the end, with any letter case, is ignored, so a
            // route never starts and ends at the same hub.
            if (!string.Equals(_routeStartNodeId, node.Id, StringComparison.OrdinalIgnoreCase))
            {
                _routeEndNodeId = node.Id;
                // A completed route turns route mode off and restyles the toggle button to match.
                _isRouteMode = false;
                UpdateRouteModeButtonVisual();
            }
        }

        private void ClearRouteState()
        {
            _routeStartNodeId = null;
            _routeEndNodeId = null;
            _isRouteMode = false;
            // Besides clearing both endpoints and the mode, this also hides the route banner.
            RouteBanner.Visibility = Visibility.Collapsed;
            UpdateRouteModeButtonVisual();
        }

        private void UpdateRouteModeButtonVisual()
        {
            // Cyan border and text when route mode is active; otherwise a faint translucent border
            // and the plain label colour.
            RouteModeBtn.BorderBrush = _isRouteMode ? CyanBrush : Freeze(85, 63, 122, 90);
            RouteModeBtn.Foreground = _isRouteMode ? CyanBrush : LabelBrush;
        }

        private void ResetHoverTelemetry()
        {
            HoverTargetText.Text = "ASTROMETRIC SCAN";
            // The idle hint changes with route mode.
            HoverSubText.Text = _isRouteMode ? "ROUTE MODE: CLICK TWO HUBS" : "HOVER ANY NODE OR UNIT";
        }

        // Autocomplete list integration logic
        private void QuickFindBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_vm == null) return;
            // The query is trimmed, so a whitespace-only entry counts as empty.
            string query = QuickFindBox.Text.Trim();

            if (query.Length == 0)
            {
                // An empty query closes the popup and drops the old suggestions.
                QuickFindPopup.IsOpen = false;
                QuickFindList.ItemsSource = null;
                return;
            }

            var suggestions = _vm.GetSearchSuggestions(query);
            QuickFindList.ItemsSource = suggestions;
            // The popup is open only when there are suggestions, and the first one is preselected.
            QuickFindPopup.IsOpen = suggestions.Count > 0;
            if (suggestions.Count > 0) QuickFindList.SelectedIndex = 0;
        }
    }
}
