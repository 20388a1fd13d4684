/*
 * Event handlers for the starmap panel: they turn keys, clicks and wheel input into calls on the
 * view model `_vm`, then move the camera and redraw. Most handlers follow one path: return early
 * when `_vm` is null, ask `_vm` for a nullable target position, call `FocusPoint` with a zoom
 * picked for that kind of target, then call `RenderMap`. Several fields are shared with other
 * handlers: the route fields `_isRouteMode`, `_routeStartNodeId` and `_routeEndNodeId`, the layer
 * flags read by rendering, and `_pendingPinNodeId`. `_pendingPinNodeId` is set by
 * `OpenFloatingDropPinBox` and read by `DropPin_Click`. Setting `e.Handled` stops a routed event
 * from bubbling on to parent elements.
 */
using System;
using System.Windows;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace dorvonix.Controls {
    public partial class FleetStarmapPanel: System.Windows.Controls.UserControl {
        /// <summary>
        /// Down and Up move through the suggestions and wrap around, but only while the popup is
        /// open and has items. Enter commits a highlighted suggestion or falls back to a free-text
        /// search. Escape clears everything.
        /// </summary>
        private void QuickFindBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            if (_vm == null) return;
            if (e.Key == System.Windows.Input.Key.Down && QuickFindPopup.IsOpen && QuickFindList.Items.Count > 0) {
                // Wraps past the end: with 4 items, index 3 becomes (3+1)%4 = 0. With nothing
                // selected (-1), the first item is selected.
                QuickFindList.SelectedIndex = (QuickFindList.SelectedIndex + 1) % QuickFindList.Items.Count;
                QuickFindList.ScrollIntoView(QuickFindList.SelectedItem);
                e.Handled = true;
                return;
            }
            if (e.Key == System.Windows.Input.Key.Up && QuickFindPopup.IsOpen && QuickFindList.Items.Count > 0) {
                // Adding Count before the modulo keeps the index non-negative: with 4 items, index
                // 0 becomes (0-1+4)%4 = 3.
                QuickFindList.SelectedIndex = (QuickFindList.SelectedIndex - 1 + QuickFindList.Items.Count) % QuickFindList.Items.Count;
                QuickFindList.ScrollIntoView(QuickFindList.SelectedItem);
                e.Handled = true;
                return;
            }
            if(e.Key == System.Windows.Input.Key.Enter) {
                StarmapSearchSuggestionVm selected = null;
                // A highlighted suggestion wins over the typed text, but only while the popup is
                // visible, so a selection left in a hidden list is not committed.
                if (QuickFindPopup.IsOpen && QuickFindList.SelectedItem is StarmapSearchSuggestionVm) {
                    selected = QuickFindList.SelectedItem as StarmapSearchSuggestionVm;
                    if (selected != null) {
                        CommitSearchSuggestion(selected);
                        e.Handled = true;
                        return;
                    }
                }
                (double systemX, double systemY)? target = _vm.SearchAndFocus(QuickFindBox.Text);
                if (target.HasValue) {
                    FocusPoint(target.Value.systemX, target.Value.systemY, 1.45);
                }
                QuickFindPopup.IsOpen = false;
                RenderMap();
                e.Handled = true;
                return;
            }
            if (e.Key == System.Windows.Input.Key.Escape) {
                QuickFindPopup.IsOpen = false;
                QuickFindBox.Text = "";
                // Sends the empty query to the view model as well, keeping its search in step with
                // the cleared box.
                _vm.SearchAndFocus("");
                // Drops keyboard focus from the box so later keystrokes no longer go to the
                // search.
                System.Windows.Input.Keyboard.ClearFocus();
                e.Handled = true;
            }
        }
        /// <summary>
        /// Closes the popup when the box loses focus, unless focus moved into the suggestion list,
        /// so the user can still pick from the list.
        /// </summary>
        private void QuickFindBox_LostFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e) {
            if (!QuickFindList.IsKeyboardFocusWithin) {
                QuickFindPopup.IsOpen = false;
            }
        }
        private void QuickFindList_Click(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            if (QuickFindList.SelectedItem is StarmapSearchSuggestionVm selected) {
                CommitSearchSuggestion(selected);
            }
        }
        /// <summary>
        /// Shared commit path for Enter and for a mouse click on a suggestion. The suggestion's
        /// title replaces the typed text, and the caret moves to the end so further typing appends.
        /// </summary>
        private void CommitSearchSuggestion(StarmapSearchSuggestionVm suggestion) {
            if (_vm == null) {
                return;
            }

            (double systemX, double systemY)? target = _vm.FocusSearchSuggestion(suggestion);
            QuickFindPopup.IsOpen = false;
            QuickFindBox.Text = suggestion.Title;
            QuickFindBox.CaretIndex = QuickFindBox.Text.Length;
            if (target.HasValue) {
                // POI suggestions zoom in much closer (3.4) than other kinds (1.85).
                FocusPoint(target.Value.systemX, target.Value.systemY, suggestion.Kind == "POI" ? 3.4 : 1.85);
            }

            RenderMap();
        }
        /// <summary>
        /// Same reset as Escape in the box, but keyboard focus is kept and a null `_vm` is
        /// tolerated.
        /// </summary>
        private void ClearQuickFind_Click(object sender, RoutedEventArgs e) {
            QuickFindPopup.IsOpen = false;
            QuickFindBox.Text = "";
            _vm?.SearchAndFocus("");
        }
        private void SelectSystem_Click(object sender, RoutedEventArgs e) {
            // The button's `Tag` carries the system id. Any route in progress is cleared before
            // the system changes, and the view is then refit.
            if (_vm == null || !((sender as FrameworkElement)?.Tag is string systemId)) return;
            ClearRouteState();
            _vm.SelectedSystemId = systemId;
            FitToViewport(true);
        }
        private void LayerToggle_Click(object sender, RoutedEventArgs e) {
            // Every layer button shares this handler, so all five toggles are re-read on each
            // click. `IsChecked == true` treats an indeterminate (null) state as hidden.
            _showOrbits = LayerOrbitsBtn.IsChecked == true;
            _showMoons = LayerMoonsBtn.IsChecked == true;
            _showStations = LayerStationsBtn.IsChecked == true;
            _showLagrange = LayerLagrangeBtn.IsChecked == true;
            _showQtLines = LayerQtBtn.IsChecked == true;
            RenderMap();
        }
        private void PlanetaryDrawerSelectParent_Click(object sender, RoutedEventArgs e) {
            StarmapPlanetaryDrawerVm d = _vm?.PlanetaryDrawer;
            if (d == null) return;
            // Moves the drawer's selection up to the node it belongs to.
            _vm.SelectHub(d.ParentNodeId);
            RenderMap();
        }
        private void PlanetaryDrawerPoi_Click(object sender, MouseButtonEventArgs e) {
            // The element's `Tag` holds the POI node id.
            if (_vm == null || !((sender as FrameworkElement)?.Tag is string nodeId)) return;
            _vm.SelectHub(nodeId);
            RenderMap();
            // Marks the click handled so parent elements do not also react to it.
            e.Handled = true;
        }
        private void PlanetaryDrawerPoi_RightClick(object sender, MouseButtonEventArgs e) {
            if (_vm == null || !((sender as FrameworkElement)?.Tag is string nodeId)) return;
            // Ids that are not in the catalog open no menu, but the right-click is still marked
            // handled.
            var node = dorvonix.Models.StarmapCatalog.GetNodeById(nodeId);
            if (node != null) {
                OpenHubContextMenu(node);
            }
            e.Handled = true;
        }
        /// <summary>
        /// Each click scales by 1.30. Zoom out uses the reciprocal, so one in and one out return to
        /// the same scale.
        /// </summary>
        private void ZoomIn_Click(object sender, RoutedEventArgs e) { ZoomByFactor(1.30); }
        private void ZoomOut_Click(object sender, RoutedEventArgs e) { ZoomByFactor(1.0 / 1.30); }
        private void ToggleViewMode3D_Click(object sender, RoutedEventArgs e) {
            Set3DMode(!_is3DMode, true);
            ResetHoverTelemetry();
        }
        private void ResetView_Click(object sender, RoutedEventArgs e) {
            FitToViewport(true);
            // In 3D mode the orbit angles also animate back to their defaults, along with the 2D
            // fit.
            if (_is3DMode) AnimateOrbitTo(Default3DYawDeg, Default3DPitchDeg);
        }
        /// <summary>
        /// Frames the active fleet. The fleet's world bounds are padded and clamped into a scale
        /// and offset, then animated to.
        /// </summary>
        private void FitFleet_Click(object sender, RoutedEventArgs e) {
            if (_vm == null) return;
            (double minX, double minY, double maxX, double maxY)? bounds = _vm.GetActiveFleetBounds();
            if (!bounds.HasValue) {
                // With no fleet bounds, the whole system view is fitted instead.
                FitToViewport(true);
                return;
            }

            double viewportWidth = MapViewport.ActualWidth;
            double viewportHeight = MapViewport.ActualHeight;
            // Skips framing while the viewport is 20 px or less in either direction, as when it
            // has not been laid out yet.
            if (viewportWidth <= 20 || viewportHeight <= 20) return;

            // Adds 140 world units of padding (70 per side) and enforces minimum extents of 220 by
            // 160, so a single ship or a tight cluster is not zoomed to an extreme.
            double worldWidth = Math.Max(bounds.Value.maxX - bounds.Value.minX + 140.0, 220.0);
            double worldHeight = Math.Max(bounds.Value.maxY - bounds.Value.minY + 140.0, 160.0);
            // Example: a 1100x800 viewport with bounds 0..300 by 0..100 gives a world of 440x240.
            // The scale is min(2.5, 3.33) × 0.88 = 2.2, which already sits at the 2.20 upper
            // clamp.
            double targetScale = Math.Clamp(Math.Min(viewportWidth / worldWidth, viewportHeight / worldHeight) * 0.88, 0.60, 2.20);
            double centroidX = (bounds.Value.minX + bounds.Value.maxX) / 2.0;
            double centroidY = (bounds.Value.minY + bounds.Value.maxY) / 2.0;
            // Offsets place the bounds' centre at the viewport centre, because screen = world ×
            // scale + offset. Continuing the example: 550 − 150×2.2 = 220 and 400 − 50×2.2 = 290.
            double targetX = viewportWidth / 2.0 - centroidX * targetScale;
            double targetY = viewportHeight / 2.0 - centroidY * targetScale;
            AnimateCameraTo(targetScale, targetX, targetY);
        }
        private void CenterSelf_Click(object sender, RoutedEventArgs e) {
            if (_vm == null) return;
            (double x, double y)? self = _vm.FocusSelf();
            // Centres on the user's own position at zoom 1.7. The map still redraws when no
            // position is known.
            if (self.HasValue) FocusPoint(self.Value.x, self.Value.y, 1.7);
            RenderMap();
        }
        private void ToggleRouteMode_Click(object sender, RoutedEventArgs e) {
            _isRouteMode = !_isRouteMode;
            // Leaving route mode with only a start picked throws that start away. A route that has
            // an end node keeps both ends.
            if (!_isRouteMode && string.IsNullOrEmpty(_routeEndNodeId)) {
                _routeStartNodeId = null;
            }
            UpdateRouteModeButtonVisual();
            ResetHoverTelemetry();
            RenderMap();
        }
        private void ClearRoute_Click(object sender, RoutedEventArgs e) {
            ClearRouteState();
            RenderMap();
        }
        private void RouteDriveCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            // Changing the drive only matters once a route has a start. The `IsLoaded` check skips
            // renders while the control is not yet loaded.
            if (IsLoaded && !string.IsNullOrEmpty(_routeStartNodeId)) {
                RenderMap();
            }
        }
        private void HubMeasureRoute_Click(object sender, RoutedEventArgs e) {
            StarmapHubDetailVm hub = _vm?.SelectedHub;
            if (hub == null) return;
            var node = dorvonix.Models.StarmapCatalog.GetNodeById(hub.NodeId);
            if (node == null) return;
            // Feeds the selected hub into the same route-pick path that map picks use.
            HandleRouteNodePick(node);
            // If that pick leaves the route without an end, route mode is switched on so the next
            // map pick can complete it.
            if (string.IsNullOrEmpty(_routeEndNodeId)) {
                _isRouteMode = true;
                UpdateRouteModeButtonVisual();
            }
            RenderMap();
        }
        private void HubFocusZoom_Click(object sender, RoutedEventArgs e) {
            StarmapHubDetailVm hub = _vm?.SelectedHub;
            if (hub == null) return;
            var node = dorvonix.Models.StarmapCatalog.GetNodeById(hub.NodeId);
            if (node != null) {
                // Planets, moons and surface POIs get a deeper zoom (3.2) than other body kinds
                // (2.1).
                double deepZoom = node.Kind == dorvonix.Models.StarmapBodyKind.Planet || node.Kind == dorvonix.Models.StarmapBodyKind.Moon || node.Kind == dorvonix.Models.StarmapBodyKind.SurfacePoi ? 3.2 : 2.1;
                FocusPoint(node.X, node.Y, deepZoom);
            }
        }
        private void ClearSelection_Click(object sender, RoutedEventArgs e) {
            _vm?.ClearSelection();
            RenderMap();
        }
        private void SidebarPin_Click(object sender, MouseButtonEventArgs e) {
            // The clicked row's `DataContext` is the pin itself.
            if (_vm == null || !((sender as FrameworkElement)?.DataContext is StarmapPinVm pin)) return;
            (double x, double y)? target = _vm.FocusPin(pin);
            if (target.HasValue) {
                var node = dorvonix.Models.StarmapCatalog.GetNodeById(pin.NodeId);
                // Surface POI pins zoom to 3.4. All others, including pins whose node is not in
                // the catalog, zoom to 1.85.
                double deepZoom = node != null && node.Kind == dorvonix.Models.StarmapBodyKind.SurfacePoi ? 3.4 : 1.85;
                FocusPoint(target.Value.x, target.Value.y, deepZoom);
            }
            RenderMap();
        }
        private void SidebarCargoStop_Click(object sender, MouseButtonEventArgs e) {
            if (_vm == null || !((sender as FrameworkElement)?.DataContext is StarmapCargoStopVm stop)) return;
            // Marked handled before focusing so the click does not bubble to parent elements.
            e.Handled = true;
            (double x, double y)? target = _vm.FocusCargoStop(stop);
            if (target.HasValue) FocusPoint(target.Value.x, target.Value.y, 1.85);
            RenderMap();
        }
        private void CycleAlert_Click(object sender, RoutedEventArgs e) {
            if (_vm == null) return;
            (double x, double y)? target = _vm.CycleNextAlert();
            if (target.HasValue) FocusPoint(target.Value.x, target.Value.y, 1.45);
            RenderMap();
        }
        private void CycleLowQt_Click(object sender, RoutedEventArgs e) {
            if (_vm == null) return;
            (double x, double y)? target = _vm.CycleNextLowQt();
            if (target.HasValue) FocusPoint(target.Value.x, target.Value.y, 1.45);
            RenderMap();
        }
        private void CycleThreat_Click(object sender, RoutedEventArgs e) {
            if (_vm == null) return;
            (double x, double y)? target = _vm.CycleNextThreat();
            if (target.HasValue) FocusPoint(target.Value.x, target.Value.y, 1.75);
            RenderMap();
        }
        private void BattleLogItem_Click(object sender, MouseButtonEventArgs e) {
            if (_vm == null || !((sender as FrameworkElement)?.DataContext is StarmapBattleLogVm item)) return;
            (double x, double y)? target = _vm.FocusBattleLogItem(item);
            if (target.HasValue) FocusPoint(target.Value.x, target.Value.y, 1.75);
            RenderMap();
        }
        private void BattleLogDismiss_Click(object sender, RoutedEventArgs e) {
            e.Handled = true;
            // Handled is set before the guard, so the click stops here even when nothing can be
            // dismissed.
            if (_vm == null || !((sender as FrameworkElement)?.DataContext is StarmapBattleLogVm item)) return;
            _vm.DismissBattleLogItem(item);
        }
        private void ClearBattleLog_Click(object sender, RoutedEventArgs e) {
            e.Handled = true;
            _vm?.ClearBattleLog();
        }
        private void ExternalContactItem_Click(object sender, MouseButtonEventArgs e) {
            // Clicks that start on a button inside the row are left to that button, so the row
            // does not also refocus the camera.
            if (IsInsideButton(e.OriginalSource as System.Windows.DependencyObject)) {
                return;
            }
            if (_vm == null || !((sender as FrameworkElement)?.DataContext is StarmapExternalContactVm contact)) return;
            (double x, double y, string nodeId)? target = _vm.FocusExternalContact(contact);
            // The contact's node id is turned into an elevation and passed to `FocusPoint` along
            // with the position.
            if (target.HasValue) FocusPoint(target.Value.x, target.Value.y, 1.85, GetNodeIdElevation(target.Value.nodeId));
            RenderMap();
            e.Handled = true;
        }
        /// <summary>
        /// Walks up from the clicked element and returns true at the first `ButtonBase`, which may
        /// be the element itself. It uses the visual tree for `Visual` and `Visual3D` and the
        /// logical tree otherwise, because `VisualTreeHelper.GetParent` rejects content elements
        /// such as text runs. It returns false for null input or once the root is passed.
        /// </summary>
        private static bool IsInsideButton(System.Windows.DependencyObject d) {
            while (d != null) {
                if (d is System.Windows.Controls.Primitives.ButtonBase) return true;
                d = d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                    : System.Windows.LogicalTreeHelper.GetParent(d);
            }
            return false;
        }
        private void ExternalContactItem_RightClick(object sender, MouseButtonEventArgs e) {
            // Unlike the left-click handler, opening the context menu does not require `_vm`.
            if (!((sender as FrameworkElement)?.DataContext is StarmapExternalContactVm contact)) return;
            OpenExternalContactContextMenu(contact);
            e.Handled = true;
        }
        private void ExternalContactDismiss_Click(object sender, RoutedEventArgs e) {
            e.Handled = true;
            if (_vm == null || !((sender as FrameworkElement)?.DataContext is StarmapExternalContactVm contact)) return;
            _vm.DismissExternalContact(contact, true);
            RenderMap();
        }
        private void ClearContacts_Click(object sender, RoutedEventArgs e) {
            e.Handled = true;
            _vm?.ClearExternalContacts(false);
            RenderMap();
        }
        private void ClearContactsSearch_Click(object sender, RoutedEventArgs e) {
            e.Handled = true;
            if (_vm != null) _vm.ContactsSearchText = "";
            // Clears the contacts filter and returns keyboard focus to its box for new input.
            ContactsSearchBox?.Focus();
        }
        private void ContactsSearchBox_KeyDown(object sender, KeyEventArgs e) {
            // Escape clears the filter but, unlike the hostile box, leaves keyboard focus where it
            // is.
            if (e.Key == Key.Escape && _vm != null) {
                _vm.ContactsSearchText = "";
                e.Handled = true;
            }
        }
        private void ToggleContactsPanel_Click(object sender, RoutedEventArgs e) {
            e.Handled = true;
            _vm?.ToggleContactsPanel();
        }
        private void AddHostile_Click(object sender, RoutedEventArgs e) {
            e.Handled = true;
            SubmitManualHostile();
        }
        private void AddHostileBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) {
            // Any edit hides a shown validation error, so stale messages do not linger while the
            // user corrects the text.
            if (AddHostileErrorText != null && AddHostileErrorText.Visibility == System.Windows.Visibility.Visible) {
                AddHostileErrorText.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
        private void AddHostileBox_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Enter) {
                SubmitManualHostile();
                e.Handled = true;
            } else if (e.Key == Key.Escape) {
                AddHostileBox.Text = "";
                if (AddHostileErrorText != null) AddHostileErrorText.Visibility = System.Windows.Visibility.Collapsed;
                // Escape also drops focus from the hostile box, after clearing its text and error.
                System.Windows.Input.Keyboard.ClearFocus();
                e.Handled = true;
            }
        }
        /// <summary>
        /// The view model validates the typed text. On success, the box and the error line are
        /// cleared and the map redraws. On failure, the message is shown with a warning prefix, but
        /// only when it is non-blank; a blank message leaves the error line as it was.
        /// </summary>
        private void SubmitManualHostile() {
            if (_vm == null || AddHostileBox == null) return;

            string errorMessage;
            if (_vm.AddManualHostile(AddHostileBox.Text, out errorMessage)) {
                AddHostileBox.Text = "";
                if (AddHostileErrorText != null) AddHostileErrorText.Visibility = System.Windows.Visibility.Collapsed;
                RenderMap();
                return;
            }

            if (AddHostileErrorText != null && !string.IsNullOrWhiteSpace(errorMessage)) {
                AddHostileErrorText.Text = "⚠ " + errorMessage;
                AddHostileErrorText.Visibility = System.Windows.Visibility.Visible;
            }
        }
        private void CyclePin_Click(object sender, RoutedEventArgs e) {
            if (_vm == null) return;
            (double x, double y)? target = _vm.CycleNextPin();
            // Steps to the next pin and focuses it at zoom 1.45.
            if (target.HasValue) FocusPoint(target.Value.x, target.Value.y, 1.45);
            RenderMap();
        }
        private void ClearAllPins_Click(object sender, RoutedEventArgs e) {
            _vm?.ClearAllPins();
            RenderMap();
        }
        /// <summary>
        /// Every watch-cam handler below follows one pattern: take an item, check `CanWatchCam`,
        /// and pass that item's net and relay ids to `_vm.ToggleWatchCam`.
        /// </summary>
        private void UnitWatchCam_Click(object sender, RoutedEventArgs e) {
            StarmapFleetUnitVm u = _vm?.SelectedUnit;
            if (u != null && u.CanWatchCam) _vm.ToggleWatchCam(u.WatchNetId, u.WatchRelayId);
        }
        private void ShipWatchCam_Click(object sender, RoutedEventArgs e) {
            StarmapShipGroupVm ship = _vm?.SelectedShip;
            if (ship != null && ship.CanWatchCam) _vm.ToggleWatchCam(ship.WatchNetId, ship.WatchRelayId);
        }
        private void RosterWatchCam_Click(object sender, RoutedEventArgs e) {
            if (_vm != null && (sender as FrameworkElement)?.DataContext is StarmapFleetUnitVm u && u.CanWatchCam) {
                _vm.ToggleWatchCam(u.WatchNetId, u.WatchRelayId);
            }
            // Roster watch buttons mark the click handled so it does not bubble to the roster row.
            e.Handled = true;
        }
        private void RosterUserWatchCam_Click(object sender, RoutedEventArgs e) {
            if (_vm != null && (sender as FrameworkElement)?.DataContext is StarmapRosterUserVm u && u.CanWatchCam) {
                _vm.ToggleWatchCam(u.WatchNetId, u.WatchRelayId);
            }
            e.Handled = true;
        }
        private void ShipCrewWatchCam_Click(object sender, RoutedEventArgs e) {
            if (_vm != null && (sender as FrameworkElement)?.DataContext is StarmapShipCrewRowVm u && u.CanWatchCam) {
                _vm.ToggleWatchCam(u.WatchNetId, u.WatchRelayId);
            }
            e.Handled = true;
        }
        private void FleetViewUsers_Click(object sender, RoutedEventArgs e) {
            if (_vm == null) return;
            // Switches the fleet list to the per-user view. The ships handler below sets the same
            // flag the other way.
            _vm.IsFleetShipView = false;
            RenderMap();
        }
        private void FleetViewShips_Click(object sender, RoutedEventArgs e) {
            if (_vm == null) return;
            _vm.IsFleetShipView = true;
            RenderMap();
        }
        private void ShipGroupExpand_Click(object sender, RoutedEventArgs e) {
            if (_vm == null) return;
            // The expander's `Tag` carries the ship id.
            if ((sender as FrameworkElement)?.Tag is string shipId) {
                _vm.ToggleShipExpanded(shipId);
            }
            e.Handled = true;
        }
        private void CrewWatchCam_Click(object sender, RoutedEventArgs e) {
            if (_vm != null && (sender as FrameworkElement)?.DataContext is StarmapCrewMemberVm crew && crew.CanWatchCam) {
                _vm.ToggleWatchCam(crew.WatchNetId, crew.WatchRelayId);
            }
        }
        private void InlineVideoPanel_SwallowInput(object sender, MouseButtonEventArgs e) {
            // Swallows mouse buttons and wheel over the inline video panel so they stop there
            // instead of bubbling to its parents.
            e.Handled = true;
        }
        private void InlineVideoPanel_SwallowWheel(object sender, System.Windows.Input.MouseWheelEventArgs e) {
            e.Handled = true;
        }
        private void OverlayListScroll_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e) {
            if (sender is System.Windows.Controls.ScrollViewer scroll && scroll.ScrollableHeight > 0) {
                // Uses its own scroll speed: a wheel delta of 120 moves 54 px. For example, offset
                // 100 with delta +120 becomes 46, clamped to 0..`ScrollableHeight`.
                double nextOffset = Math.Clamp(scroll.VerticalOffset - (e.Delta * 0.45), 0.0, scroll.ScrollableHeight);
                scroll.ScrollToVerticalOffset(nextOffset);
            }
            // Handled is set even when the list cannot scroll, so the wheel event never continues
            // to other handlers.
            e.Handled = true;
        }
        private void StarmapVideoStopAll_Click(object sender, RoutedEventArgs e) {
            _vm?.Video.StopAllWatches();
        }
        private void StarmapVideoCloseTile_Click(object sender, RoutedEventArgs e) {
            // Each video tile's `Tag` is the Guid of its watch.
            if (_vm != null && (sender as FrameworkElement)?.Tag is Guid id) {
                _vm.Video.StopWatch(id);
            }
            e.Handled = true;
        }
        private void StarmapVideoTileFocus_Click(object sender, MouseButtonEventArgs e) {
            if (_vm != null && (sender as FrameworkElement)?.Tag is Guid id) {
                _vm.Video.ToggleSoloFocus(id);
            }
            e.Handled = true;
        }
        /// <summary>
        /// Opens the pin editor for a node, but only when the view model allows managing pins. The
        /// node id is kept in `_pendingPinNodeId`, which `DropPin_Click` prefers over the selected
        /// hub.
        /// </summary>
        private void OpenFloatingDropPinBox(dorvonix.Models.StarmapNode node, byte pinKind) {
            if (_vm == null || !_vm.CanManagePins) return;
            
            _pendingPinNodeId = node.Id;
            FloatingPinHubText.Text = "▲ DROP PIN // " + node.Name.ToUpperInvariant();
            
            // Preselects the combo item whose `Tag` parses to `pinKind`. If none matches, the
            // previous selection stays.
            foreach(var item in PinKindCombo.Items) {
                if(item is System.Windows.Controls.ComboBoxItem cbi) {
                    string tag = cbi.Tag as string;
                    if(tag != null && byte.TryParse(tag, out byte tagValue) && tagValue == pinKind) {
                        PinKindCombo.SelectedItem = cbi;
                        break;
                    }
                }
            }
            
            PinNoteBox.Text = "";
            FloatingDropPinBox.Visibility = System.Windows.Visibility.Visible;
            // Focus is deferred to Input priority because the box was only just made visible, and
            // a collapsed element cannot take focus.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() => {
                PinNoteBox.Focus();
                System.Windows.Input.Keyboard.Focus(PinNoteBox);
            }));
        }
        private void CloseFloatingDropPinBox() {
            // Clearing the pending id stops the next drop from reusing this node. The null checks
            // let this run even when the named elements are absent.
            _pendingPinNodeId = null;
            if (PinNoteBox != null) PinNoteBox.Text = "";
            if (FloatingDropPinBox != null) FloatingDropPinBox.Visibility = System.Windows.Visibility.Collapsed;
        }
        private void OpenDropPinFromHub_Click(object sender, RoutedEventArgs e) {
            StarmapHubDetailVm hub = _vm?.SelectedHub;
            if (hub == null) return;
            var node = dorvonix.Models.StarmapCatalog.GetNodeById(hub.NodeId);
            if (node != null) {
                // Pins dropped from the hub detail open with kind 1 preselected.
                OpenFloatingDropPinBox(node, 1);
            }
        }
        private void CancelFloatingDropPin_Click(object sender, RoutedEventArgs e) {
            CloseFloatingDropPinBox();
        }
        private void PinNoteBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            if (e.Key == System.Windows.Input.Key.Enter) {
                // Enter reuses the drop handler, passing the key event as its routed-event
                // argument.
                DropPin_Click(sender, e);
                e.Handled = true;
            } else if (e.Key == System.Windows.Input.Key.Escape) {
                CloseFloatingDropPinBox();
                e.Handled = true;
            }
        }
        private void DropPin_Click(object sender, RoutedEventArgs e) {
            // Targets the node the editor was opened for, or else the selected hub.
            string nodeId = !string.IsNullOrWhiteSpace(_pendingPinNodeId) ? _pendingPinNodeId : _vm?.SelectedHub?.NodeId;
            if (_vm == null || string.IsNullOrWhiteSpace(nodeId)) return;
            byte kind = 1;
            // Kind defaults to 1 when no item is selected or its `Tag` does not parse as a byte.
            if (PinKindCombo.SelectedItem is System.Windows.Controls.ComboBoxItem cbi && cbi.Tag is string s && byte.TryParse(s, out byte k)) kind = k;
            _vm.SetPin(nodeId, kind, PinNoteBox.Text);
            CloseFloatingDropPinBox();
            RenderMap();
        }
        private void ClearPin_Click(object sender, RoutedEventArgs e) {
            StarmapHubDetailVm hub = _vm?.SelectedHub;
            // Removes the pin on the selected hub. Unlike dropping a pin, this handler does not
            // call `RenderMap`.
            if (hub != null) _vm.ClearPin(hub.NodeId);
        }
    }
}
