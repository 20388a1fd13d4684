/*
 * Drives the starmap's view: the camera transform, zoom-dependent sizing, the 2D/3D projection,
 * the responsive overlay cards and a shared animation timer. Zoom and pan go through
 * ApplyCameraMatrix, which sets MapTransform, calls UpdateZoomReadout to rescale registered
 * strokes and counter-scaled markers, syncs the 3D camera, and re-renders the map only when a
 * level-of-detail threshold is crossed. OnAnimationTick eases the camera and the orbit angles
 * toward targets set elsewhere, and steps every registered animation list from one shared phase;
 * EnsureAnimTimerState starts or stops the timer to match. Project and GetNodeElevation turn map
 * coordinates plus a synthetic or stored elevation into screen points using the current yaw and
 * pitch.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using dorvonix.Models;

namespace dorvonix.Controls;

public partial class FleetStarmapPanel : UserControl
{
    /// <summary>
    /// Runs the timer only while the control is visible and something animates. OnAnimationTick
    /// repeats this condition, without the visibility test, to stop itself, so any new animation
    /// list has to be added to both checks.
    /// </summary>
    private void EnsureAnimTimerState()
    {
        // The timer may not exist yet; until it does, this method does nothing.
        if (_animTimer == null) return;
        var should = IsVisible &&
            (_hasCameraTarget || _hasOrbitTarget ||
             _animatedQtLines.Count > 0 || _pulsingRings.Count > 0 ||
             _rotatingTransforms.Count > 0 || _blinkingElements.Count > 0 ||
             _driftingClouds.Count > 0 || _breathingTransforms.Count > 0 ||
             _driftingBelts.Count > 0 ||
             (Is3DProjectionActive && _scene3D.HasSpinners) ||
             _radarSweepLine != null);
        // Compares with IsEnabled so that a call which changes nothing leaves the timer as it is.
        if (should && !_animTimer.IsEnabled)
            _animTimer.Start();
        else if (!should && _animTimer.IsEnabled)
            _animTimer.Stop();
    }

    private void MapViewport_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Fits the map once, on the first size change where the viewport is over 20 px each way,
        // and only while the view is not yet marked initialized.
        if (!_viewInitialized && MapViewport.ActualWidth > 20 && MapViewport.ActualHeight > 20)
            FitToViewport(animate: false);

        // Every resize refreshes the 3D camera's viewport size and recomputes the overlay card
        // layout.
        Update3DCamera();
        UpdateResponsiveOverlayLayout();
    }

    private void UpdateResponsiveOverlayLayout()
    {
        double w = MapViewport.ActualWidth;
        double h = MapViewport.ActualHeight;
        // Below 50 px in either direction the current overlay sizes are kept.
        if (w < 50 || h < 50)
            return;

        // Under 720 px wide the bottom-right cards stack vertically instead of sitting in a row.
        bool tight = w < 720;

        if (BottomRightCardsPanel != null)
            BottomRightCardsPanel.Orientation = tight ? Orientation.Vertical : Orientation.Horizontal;

        bool cargoVisible = CargoCardBorder?.Visibility == Visibility.Visible;
        bool contactsVisible = ContactsCardBorder?.Visibility == Visibility.Visible;
        bool battleLogVisible = BattleLogCardBorder?.Visibility == Visibility.Visible;
        int visibleCards = (cargoVisible ? 1 : 0) + (contactsVisible ? 1 : 0) + (battleLogVisible ? 1 : 0);
        bool cargoBodyVisible = cargoVisible && CargoBodyPanel?.Visibility == Visibility.Visible;
        bool contactsBodyVisible = contactsVisible && ContactsBodyPanel?.Visibility == Visibility.Visible;
        bool battleLogBodyVisible = battleLogVisible && BattleLogScrollViewer?.Visibility == Visibility.Visible;

        // Example for w = 1000: the default width is round(380) = 360, the two-card width is
        // (1000-240)/2 = 380, clamped to 336, and the three-card width is round(952/3) = 317,
        // clamped to 316. Tight layouts always use the default width because the cards are
        // stacked.
        double defaultCardWidth = Math.Clamp(Math.Round(w * 0.38), 272, 360);
        double twoCardWidth = Math.Clamp(Math.Round((w - 240) / 2), 252, 336);
        double threeCardWidth = Math.Clamp(Math.Round((w - 48) / 3), 228, 316);
        double cardWidth = tight || visibleCards <= 1
            ? defaultCardWidth
            : visibleCards == 2
                ? twoCardWidth
                : threeCardWidth;

        if (CargoCardBorder != null)
        {
            CargoCardBorder.Width = cardWidth;
            // Cargo is the first card. In a row it gets a 6 px right gap if a later card is
            // visible; in a stack the gap goes below it instead.
            CargoCardBorder.Margin = !tight && (contactsVisible || battleLogVisible)
                ? new Thickness(0, 0, 6, 0)
                : new Thickness(0, 0, 0, (contactsVisible || battleLogVisible) ? 6 : 0);
        }
        if (ContactsCardBorder != null)
        {
            ContactsCardBorder.Width = cardWidth;
            ContactsCardBorder.Margin = !tight && battleLogVisible
                ? new Thickness(0, 0, 6, 0)
                : new Thickness(0, 0, 0, battleLogVisible ? 6 : 0);
        }
        // The battle log is the last card, so it needs no trailing margin.
        if (BattleLogCardBorder != null)
            BattleLogCardBorder.Width = cardWidth;

        if (MapLegendBorder != null)
        {
            double sidebarReserve = 230;
            // The legend is shown only if the viewport can hold the cards plus 230 px for the
            // sidebar. Example at w = 1000: two cards need 672 + 230 = 902 and the legend shows;
            // three cards need 948 + 230 = 1178 and it collapses.
            double bottomCardsReserve = !tight ? cardWidth * Math.Max(1, visibleCards) + sidebarReserve : cardWidth + sidebarReserve;
            MapLegendBorder.Visibility = w >= bottomCardsReserve ? Visibility.Visible : Visibility.Collapsed;
        }

        // Height that the card stack may use, never below 140. Example: h = 600 gives 468.
        double cardStackMax = Math.Max(140, h - 132);
        int expandedCardCount = (cargoBodyVisible ? 1 : 0) + (contactsBodyVisible ? 1 : 0) + (battleLogBodyVisible ? 1 : 0);
        // In a tight stack with two or more expanded cards, the height is split evenly. Example: h
        // = 600 with two expanded gives eachMax = (468-12)/2 = 228; the cargo card gets 228 and
        // its scroll area 228-76 = 152, clamped to 140. Any collapsed card is capped at 34.
        if (tight && expandedCardCount >= 2)
        {
            double eachMax = Math.Max(100, (cardStackMax - 12) / expandedCardCount);
            if (CargoCardBorder != null)
                CargoCardBorder.MaxHeight = cargoBodyVisible ? Math.Clamp(eachMax, 110, 230) : 34;
            if (CargoScrollViewer != null)
                CargoScrollViewer.MaxHeight = Math.Clamp(eachMax - 76, 56, 140);

            if (ContactsCardBorder != null)
                ContactsCardBorder.MaxHeight = contactsBodyVisible ? Math.Clamp(eachMax + 10, 110, 240) : 34;
            if (ContactsScrollViewer != null)
                ContactsScrollViewer.MaxHeight = Math.Clamp(eachMax - 84, 56, 140);

            if (BattleLogCardBorder != null)
                BattleLogCardBorder.MaxHeight = battleLogBodyVisible ? Math.Clamp(eachMax - 6, 96, 200) : 34;
            if (BattleLogScrollViewer != null)
                BattleLogScrollViewer.MaxHeight = Math.Clamp(eachMax - 48, 56, 140);
        }
        else
        {
            // Otherwise each expanded card is capped on its own. Example: h = 600 gives 468-24 =
            // 444, clamped to 290, for the cargo card, and 343, clamped to 175, for its scroll
            // area.
            if (CargoCardBorder != null)
                CargoCardBorder.MaxHeight = cargoBodyVisible ? Math.Clamp(cardStackMax - 24, 140, 290) : 34;
            if (CargoScrollViewer != null)
                CargoScrollViewer.MaxHeight = Math.Clamp(cardStackMax - 125, 80, 175);

            if (ContactsCardBorder != null)
                ContactsCardBorder.MaxHeight = contactsBodyVisible ? Math.Clamp(cardStackMax - 24, 140, 290) : 34;
            if (ContactsScrollViewer != null)
                ContactsScrollViewer.MaxHeight = Math.Clamp(cardStackMax - 130, 80, 185);

            if (BattleLogCardBorder != null)
                BattleLogCardBorder.MaxHeight = battleLogBodyVisible ? Math.Clamp(cardStackMax - 24, 120, 260) : 34;
            if (BattleLogScrollViewer != null)
                BattleLogScrollViewer.MaxHeight = Math.Clamp(cardStackMax - 72, 80, 210);
        }

        if (PlanetaryDrawerPanel != null)
        {
            // The drawer's height is h-142, kept within 150–430; its width is 28% of w, kept
            // within 210–260.
            PlanetaryDrawerPanel.MaxHeight = Math.Clamp(h - 142, 150, 430);
            PlanetaryDrawerPanel.Width = Math.Clamp(Math.Round(w * 0.28), 210, 260);
        }

        // The sidebar width is refreshed only while the toggle is checked. It is based on the
        // whole control's width, not the viewport's: 248 below 1080 px, otherwise 288, including
        // when ActualWidth is still 0.
        if (MapSidebarBox != null && SidebarToggleBtn?.IsChecked == true)
            MapSidebarBox.Width = ActualWidth > 0 && ActualWidth < 1080 ? 248 : 288;
    }

    private void ToggleSidebar_Click(object sender, RoutedEventArgs e)
    {
        // The toggle is ignored unless a view model is present and reports admin interaction.
        if (MapSidebarBox == null || _vm == null || !_vm.IsAdminInteractive) return;
        bool show = SidebarToggleBtn.IsChecked == true;
        MapSidebarBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show)
        {
            MapSidebarBox.Width = ActualWidth > 0 && ActualWidth < 1080 ? 248 : 288;
        }
        // The relayout is queued on the dispatcher rather than run inline, so it runs after this
        // handler returns.
        Dispatcher.BeginInvoke(new Action(UpdateResponsiveOverlayLayout));
    }

    /// <summary>
    /// Shared by the collapse button and the header. The glyph shows ▴ while collapsed and ▾ while
    /// expanded. The relayout follows because the height caps depend on which bodies are visible.
    /// </summary>
    private void ToggleCargoCollapse()
    {
        if (CargoBodyPanel == null || CargoCollapseBtn == null) return;

        bool currentlyVisible = CargoBodyPanel.Visibility == Visibility.Visible;
        CargoBodyPanel.Visibility = currentlyVisible ? Visibility.Collapsed : Visibility.Visible;
        CargoCollapseBtn.Content = currentlyVisible ? "▴" : "▾";
        UpdateResponsiveOverlayLayout();
    }

    private void ToggleCargoCollapse_Click(object sender, RoutedEventArgs e)
    {
        // Marked handled so the click stops routing to ancestor elements.
        e.Handled = true;
        ToggleCargoCollapse();
    }

    private void CargoHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicking the header toggles the card just as the button does; the press is marked
        // handled so it goes no further up the tree.
        e.Handled = true;
        ToggleCargoCollapse();
    }

    private void ToggleContactsCollapse()
    {
        if (ContactsBodyPanel == null || ContactsCollapseBtn == null) return;

        bool currentlyVisible = ContactsBodyPanel.Visibility == Visibility.Visible;
        ContactsBodyPanel.Visibility = currentlyVisible ? Visibility.Collapsed : Visibility.Visible;
        ContactsCollapseBtn.Content = currentlyVisible ? "▴" : "▾";
        UpdateResponsiveOverlayLayout();
    }

    private void ToggleContactsCollapse_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        ToggleContactsCollapse();
    }

    private void ContactsHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        ToggleContactsCollapse();
    }

    private void ToggleBattleLogCollapse()
    {
        // The battle log collapses its scroll viewer instead of a body panel, and that element is
        // what UpdateResponsiveOverlayLayout reads for its expanded state.
        if (BattleLogScrollViewer == null || BattleLogCollapseBtn == null) return;

        bool currentlyVisible = BattleLogScrollViewer.Visibility == Visibility.Visible;
        BattleLogScrollViewer.Visibility = currentlyVisible ? Visibility.Collapsed : Visibility.Visible;
        BattleLogCollapseBtn.Content = currentlyVisible ? "▴" : "▾";
        UpdateResponsiveOverlayLayout();
    }

    private void ToggleBattleLogCollapse_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        ToggleBattleLogCollapse();
    }

    private void BattleLogHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        ToggleBattleLogCollapse();
    }

    /// <summary>
    /// Each tick adds 0.14 to a single phase that all effects share; each effect scales it by its
    /// own speed and offset.
    /// </summary>
    private void OnAnimationTick(object? sender, EventArgs e)
    {
        _animPhase += 0.14;

        if (_hasCameraTarget)
        {
            var m = MapTransform.Matrix;
            double currentScale = m.M11;
            // Exponential easing: every tick covers 24% of the remaining distance. Example: scale
            // 1 → 2 goes 1.24, then about 1.42, then 1.56.
            double nextScale = currentScale + (_targetScale - currentScale) * 0.24;
            double nextOx = m.OffsetX + (_targetOffsetX - m.OffsetX) * 0.24;
            double nextOy = m.OffsetY + (_targetOffsetY - m.OffsetY) * 0.24;

            // Snaps to the target once it is within 0.002 scale and 0.4 px, since easing alone
            // only approaches it. Clearing the flag lets the timer stop.
            if (Math.Abs(nextScale - _targetScale) < 0.002 &&
                Math.Abs(nextOx - _targetOffsetX) < 0.4 &&
                Math.Abs(nextOy - _targetOffsetY) < 0.4)
            {
                nextScale = _targetScale;
                nextOx = _targetOffsetX;
                nextOy = _targetOffsetY;
                _hasCameraTarget = false;
            }

            // Besides setting the transform, this refreshes the readout and the 3D camera, and
            // re-renders on a level-of-detail change.
            ApplyCameraMatrix(nextScale, nextOx, nextOy);
        }

        if (_hasOrbitTarget)
        {
            // The same 24% easing for yaw and pitch, snapping within 0.15°. Every orbit step
            // re-renders the whole map, because projected positions depend on both angles.
            _yawDeg += (_targetYawDeg - _yawDeg) * 0.24;
            _pitchDeg += (_targetPitchDeg - _pitchDeg) * 0.24;

            if (Math.Abs(_yawDeg - _targetYawDeg) < 0.15 && Math.Abs(_pitchDeg - _targetPitchDeg) < 0.15)
            {
                _yawDeg = _targetYawDeg;
                _pitchDeg = _targetPitchDeg;
                _hasOrbitTarget = false;
            }

            RenderMap();
        }

        for (int i = 0; i < _animatedQtLines.Count; i++)
        {
            // A negative offset moves the dashes along the line by 2.2 × 0.14 ≈ 0.31 units per
            // tick.
            _animatedQtLines[i].StrokeDashOffset = -_animPhase * 2.2;
        }

        if (_pulsingRings.Count > 0)
        {
            // One opacity, swinging between 0.10 and 1.00, is shared by all pulsing rings.
            double op = 0.55 + 0.45 * Math.Sin(_animPhase * 1.4);
            for (int i = 0; i < _pulsingRings.Count; i++)
                _pulsingRings[i].Opacity = op;
        }

        for (int i = 0; i < _rotatingTransforms.Count; i++)
        {
            var (rt, step) = _rotatingTransforms[i];
            // Advances each transform by its own step in degrees per tick, wrapped to stay below
            // 360.
            rt.Angle = (rt.Angle + step) % 360.0;
        }

        for (int i = 0; i < _blinkingElements.Count; i++)
        {
            var (elem, phase, speed, floor) = _blinkingElements[i];
            // The sine is mapped to 0..1 and squared, so elements stay near their floor longer.
            // Example: floor 0.3 and pulse 0.5 give 0.3 + 0.7 × 0.25 = 0.475.
            double pulse = 0.5 + 0.5 * Math.Sin(_animPhase * speed + phase);
            double shaped = pulse * pulse;
            elem.Opacity = floor + (1.0 - floor) * shaped;
        }

        for (int i = 0; i < _driftingClouds.Count; i++)
        {
            var (tt, amp, speed, phase) = _driftingClouds[i];
            // Sways each cloud horizontally within ±amp.
            tt.X = Math.Sin(_animPhase * speed + phase) * amp;
        }

        for (int i = 0; i < _breathingTransforms.Count; i++)
        {
            var (st, baseScale, amp, speed, phase) = _breathingTransforms[i];
            // Scales both axes by baseScale ± amp, so the shape breathes without distorting.
            double s = baseScale + Math.Sin(_animPhase * speed + phase) * amp;
            st.ScaleX = s;
            st.ScaleY = s;
        }

        for (int i = 0; i < _driftingBelts.Count; i++)
        {
            var (p, speed) = _driftingBelts[i];
            // The offset grows positively, so belt dashes move in the opposite direction to the
            // animated lines above.
            p.StrokeDashOffset = _animPhase * speed;
        }

        if (_radarSweepLine != null)
        {
            // 0.55° per tick, so one full sweep takes about 655 ticks.
            _radarSweepDeg = (_radarSweepDeg + 0.55) % 360.0;
            UpdateRadarSweepGeometry();
        }

        if (Is3DProjectionActive && _scene3D.HasSpinners)
            _scene3D.TickAnimations();

        // Once every animation source is gone, the timer stops itself; EnsureAnimTimerState
        // restarts it when new work appears.
        if (!_hasCameraTarget && !_hasOrbitTarget &&
            _animatedQtLines.Count == 0 && _pulsingRings.Count == 0 &&
            _rotatingTransforms.Count == 0 && _blinkingElements.Count == 0 &&
            _driftingClouds.Count == 0 && _breathingTransforms.Count == 0 &&
            _driftingBelts.Count == 0 && (!Is3DProjectionActive || !_scene3D.HasSpinners) &&
            _radarSweepLine == null)
        {
            _animTimer.Stop();
        }
    }

    /// <summary>
    /// In 2D, returns the map point unchanged with scale 1 and depth 0. In 3D, centers on the
    /// catalog center, stretches Y, rotates by yaw, tilts by pitch, then applies perspective.
    /// </summary>
    private ProjectedPoint Project(double mapX, double mapY, double mapZ = 0.0)
    {
        if (!Is3DProjectionActive)
            return new ProjectedPoint(mapX, mapY, 1.0, 0.0);

        double pitchFactor = Math.Clamp(_pitchDeg / 18.0, 0.0, 1.0);
        // Reaches 1/0.72 ≈ 1.39 at 18° pitch and above. This undoes the 0.72 vertical squash used
        // by DrawProjectedEllipse, so orbits become circles before they are rotated.
        double planeCompression = 1.0 / (1.0 - 0.28 * pitchFactor);

        double centeredX = mapX - StarmapCatalog.CenterX;
        double centeredY = (mapY - StarmapCatalog.CenterY) * planeCompression;
        double z0 = mapZ;

        double yaw = _yawDeg * Math.PI / 180.0;
        double cosY = Math.Cos(yaw);
        double sinY = Math.Sin(yaw);
        // Yaw turns the plane about the map center; the rotated Y becomes depth for the pitch
        // step.
        double rotatedX = centeredX * cosY - centeredY * sinY;
        double depth = centeredX * sinY + centeredY * cosY;

        double pitch = _pitchDeg * Math.PI / 180.0;
        double cosP = Math.Cos(pitch);
        double sinP = Math.Sin(pitch);
        // Pitch tilts depth against elevation: rotatedY gives the screen's vertical offset and
        // rotatedZ the distance toward the camera.
        double rotatedY = depth * cosP - z0 * sinP;
        double rotatedZ = depth * sinP + z0 * cosP;

        // Perspective is D/(D − z); the denominator is floored at 320 so that points near or past
        // the camera cannot blow up or flip sign. Points with positive z are drawn larger than 1.
        double perspective = Starmap3DSceneBuilder.CameraDistance / Math.Max(320, Starmap3DSceneBuilder.CameraDistance - rotatedZ);
        return new ProjectedPoint(StarmapCatalog.CenterX + rotatedX * perspective, StarmapCatalog.CenterY + rotatedY * perspective, perspective, rotatedZ);
    }

    /// <summary>
    /// Returns elevation in map units. It is zero in 2D or when pitch is near 0, and fades in
    /// linearly up to 22° pitch.
    /// </summary>
    private double GetNodeElevation(StarmapNode? node, Dictionary<string, StarmapNode>? nodeLookup = null)
    {
        if (node == null || !Is3DProjectionActive) return 0.0;

        double pitchFactor = Math.Clamp(_pitchDeg / 22.0, 0.0, 1.0);
        if (pitchFactor <= 0.001) return 0.0;

        // A stored WorldZ takes precedence: it is multiplied by 6, clamped to ±70, then scaled by
        // pitch. Example: WorldZ 5 at 11° pitch gives 30 × 0.5 = 15.
        if (Math.Abs(node.WorldZ) > 0.01)
            return Math.Clamp(node.WorldZ * 6.0, -70.0, 70.0) * pitchFactor;

        // Without WorldZ, the node's id is hashed: the lowest bit chooses above or below the
        // plane, and the next bits choose a jitter from 0.00 to 0.99, so layouts stay the same
        // from run to run.
        uint hash = DeterministicHash(node.Id);
        double sign = (hash & 1) == 0 ? 1.0 : -1.0;
        double jitter = ((hash >> 1) % 100) / 100.0;

        // Before pitch scaling, jump points sit at 38–52, planets at 12–26 and moons at their
        // parent plus 12–24. Stations with a parent sit at the parent plus 14 for major ids, or
        // plus 10–20 on either side. The parent's value is divided by pitchFactor, which the
        // earlier check keeps above 0.001, so that the final multiply is not applied twice.
        double z = node.Kind switch
        {
            StarmapBodyKind.Star => 0.0,
            StarmapBodyKind.JumpPoint => sign * (38.0 + jitter * 14.0),
            StarmapBodyKind.Planet => sign * (12.0 + jitter * 14.0),
            StarmapBodyKind.Moon => GetNodeIdElevation(node.ParentId, nodeLookup) / pitchFactor + sign * (12.0 + jitter * 12.0),
            StarmapBodyKind.Station => !string.IsNullOrEmpty(node.ParentId)
                ? GetNodeIdElevation(node.ParentId, nodeLookup) / pitchFactor + (MajorStationIds.Contains(node.Id) ? 14.0 : sign * (10.0 + jitter * 10.0))
                : sign * (10.0 + jitter * 12.0),
            _ => 0.0
        };

        return z * pitchFactor;
    }

    /// <summary>
    /// Uses the supplied dictionary first and falls back to the catalog; a missing node gives 0
    /// through GetNodeElevation's null check.
    /// </summary>
    private double GetNodeIdElevation(string? nodeId, Dictionary<string, StarmapNode>? nodeLookup = null)
    {
        if (string.IsNullOrEmpty(nodeId) || !Is3DProjectionActive)
            return 0.0;

        StarmapNode? node = null;
        if (nodeLookup != null)
            nodeLookup.TryGetValue(nodeId, out node);
        if (node == null)
            node = StarmapCatalog.GetNodeById(nodeId);

        return GetNodeElevation(node, nodeLookup);
    }

    /// <summary>
    /// A case-insensitive xor-then-multiply hash over the characters. Unlike string.GetHashCode in
    /// .NET Core, it is not randomized per process, so elevations repeat across runs.
    /// </summary>
    private static uint DeterministicHash(string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            for (int i = 0; i < text.Length; i++)
            {
                hash ^= char.ToUpperInvariant(text[i]);
                hash *= 16777619;
            }
            return hash;
        }
    }

    /// <summary>
    /// Pitch is clamped to 0–78°. Yaw is not wrapped, so the ease follows the plain numeric
    /// difference between the current and target values.
    /// </summary>
    private void AnimateOrbitTo(double yawDeg, double pitchDeg)
    {
        _targetYawDeg = yawDeg;
        _targetPitchDeg = Math.Clamp(pitchDeg, 0.0, 78.0);
        _hasOrbitTarget = true;
        EnsureAnimTimerState();
        UpdateZoomReadout(MapTransform.Matrix.M11);
    }

    /// <summary>
    /// Entering 3D keeps the current yaw if it is more than 1° off zero, and the current pitch if
    /// it is above 8°; otherwise it uses the defaults. Leaving 3D flattens both to 0, either eased
    /// or applied at once with an immediate render.
    /// </summary>
    private void Set3DMode(bool enable3D, bool animate = true)
    {
        _is3DMode = enable3D;
        Update3DModeButtonVisual();
        double targetYaw = enable3D
            ? (Math.Abs(_yawDeg) > 1.0 ? _yawDeg : Default3DYawDeg)
            : 0.0;
        double targetPitch = enable3D
            ? (_pitchDeg > 8.0 ? _pitchDeg : Default3DPitchDeg)
            : 0.0;

        if (animate)
        {
            AnimateOrbitTo(targetYaw, targetPitch);
        }
        else
        {
            _hasOrbitTarget = false;
            _yawDeg = targetYaw;
            _pitchDeg = targetPitch;
            RenderMap();
        }

        // Refreshes the readout so that the 2D/3D label follows the new mode on either path.
        UpdateZoomReadout(MapTransform.Matrix.M11);
    }

    private void Update3DModeButtonVisual()
    {
        if (ViewMode3DBtn == null) return;
        ViewMode3DBtn.IsChecked = _is3DMode;
    }

    /// <summary>
    /// Sets the thickness for the current zoom and records the base width so that UpdateZoomReadout
    /// can rescale it later. Example: at scale 4 a base of 2 becomes 0.5. Non-finite scales or
    /// scales of 0.05 or less count as 1.
    /// </summary>
    private void RegisterScaledStroke(Shape shape, double baseThickness)
    {
        double scale = MapTransform.Matrix.M11;
        double safeScale = double.IsFinite(scale) && scale > 0.05 ? scale : 1.0;
        shape.StrokeThickness = baseThickness * Math.Clamp(1.0 / safeScale, 0.12, 1.35);
        _scaledStrokes.Add((shape, baseThickness));
    }

    /// <summary>
    /// Recomputes every zoom-dependent size from one scale. The shared inverse transform keeps
    /// markers near a constant screen size, capped at 1.25× when zoomed out; example: scale 0.5
    /// gives 2, clamped to 1.25.
    /// </summary>
    private void UpdateZoomReadout(double scale)
    {
        double safeScale = double.IsFinite(scale) && scale > 0.05 ? scale : 1.0;
        double invScale = Math.Clamp(1.0 / safeScale, 0.12, 1.25);
        _invZoomScale.ScaleX = invScale;
        _invZoomScale.ScaleY = invScale;

        // Body scale: gentle counter-scale on zoom-in.
        double bodyScale = safeScale > 1.0 ? Math.Clamp(Math.Pow(safeScale, -0.6), 0.24, 1.0) : 1.0;
        // Example: at scale 4 bodies shrink to 4^-0.6 ≈ 0.44; the 0.24 floor is reached at about
        // 10.8×.
        _bodyZoomScale.ScaleX = bodyScale;
        _bodyZoomScale.ScaleY = bodyScale;

        // The same range as RegisterScaledStroke, so registered lines keep a consistent width
        // however they were added.
        double n = Math.Clamp(1.0 / safeScale, 0.12, 1.35);
        for (int i = 0; i < _scaledStrokes.Count; i++)
            _scaledStrokes[i].Shape.StrokeThickness = _scaledStrokes[i].BaseWidth * n;

        _scene3D.SyncScales(safeScale);

        // Example: scale 1.234 shows "123% · 3D". The label follows the mode flag, not whether
        // projection is active.
        ZoomReadoutText.Text = _is3DMode
            ? $"{(int)Math.Round(safeScale * 100)}% · 3D"
            : $"{(int)Math.Round(safeScale * 100)}% · 2D";
    }

    /// <summary>
    /// Hides the 3D layer when projection is inactive. Otherwise it passes the 2D transform and the
    /// orbit angles so that the 3D scene lines up with the canvas.
    /// </summary>
    private void Update3DCamera()
    {
        if (Map3DViewport == null || MapViewport == null)
            return;

        bool enable3D = Is3DProjectionActive;
        Map3DViewport.Visibility = enable3D ? Visibility.Visible : Visibility.Collapsed;
        if (!enable3D)
            return;

        var m = MapTransform.Matrix;
        _scene3D.UpdateCamera(
            MapViewport.ActualWidth,
            MapViewport.ActualHeight,
            m.M11,
            m.OffsetX,
            m.OffsetY,
            _yawDeg,
            _pitchDeg);
    }

    /// <summary>
    /// Draws an orbit ring around the map center, with a vertical radius of 0.72 × radius. In 2D it
    /// is a plain ellipse; in 3D it is a projected polyline.
    /// </summary>
    private Shape DrawProjectedEllipse(double radius, Brush stroke, double thickness, DoubleCollection? dash = null, int zIndex = 2)
    {
        if (!Is3DProjectionActive)
        {
            double width = radius;
            double height = radius * 0.72;
            var ellipse = new Ellipse { Width = width * 2, Height = height * 2, Stroke = stroke, StrokeThickness = thickness, StrokeDashArray = dash, IsHitTestVisible = false };
            Canvas.SetLeft(ellipse, StarmapCatalog.CenterX - width);
            Canvas.SetTop(ellipse, StarmapCatalog.CenterY - height);
            Panel.SetZIndex(ellipse, zIndex);
            RegisterScaledStroke(ellipse, thickness);
            MapCanvas.Children.Add(ellipse);
            return ellipse;
        }

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            const int segments = 72;
            // Because i runs up to segments inclusive, the last point repeats the first; the
            // figure is also closed and unfilled, so the ring has no gap.
            for (int i = 0; i <= segments; i++)
            {
                double theta = i * 2.0 * Math.PI / segments;
                double x = StarmapCatalog.CenterX + Math.Cos(theta) * radius;
                double y = StarmapCatalog.CenterY + Math.Sin(theta) * radius * 0.72;
                var projected = Project(x, y, 0.0);
                var point = new Point(projected.X, projected.Y);
                if (i == 0)
                    context.BeginFigure(point, false, true);
                else
                    context.LineTo(point, true, false);
            }
        }
        // The geometry never changes after it is built, so freezing it makes it unmodifiable and
        // cheaper to render.
        geometry.Freeze();

        var path = new Path { Data = geometry, Stroke = stroke, StrokeThickness = thickness, StrokeDashArray = dash, IsHitTestVisible = false };
        Panel.SetZIndex(path, zIndex);
        RegisterScaledStroke(path, thickness);
        MapCanvas.Children.Add(path);
        return path;
    }

    /// <summary>
    /// Draws a dashed stem from a body's ground point to its raised point, with a ground marker.
    /// Elevations under 3.5 units in size are skipped.
    /// </summary>
    private void DrawElevationStem(double mapX, double mapY, double mapZ, Color baseColor, int zIndex)
    {
        if (!Is3DProjectionActive || Math.Abs(mapZ) < 3.5)
            return;

        var ground = Project(mapX, mapY, 0.0);
        var raised = Project(mapX, mapY, mapZ);
        var stemBrush = Freeze(120, baseColor.R, baseColor.G, baseColor.B);

        var stem = DrawLine(ground.X, ground.Y, raised.X, raised.Y, stemBrush, 0.95, FineDashArray);
        Panel.SetZIndex(stem, Math.Max(4, zIndex - 1));

        // ground.Scale is the perspective factor from Project, clamped so that the marker size
        // varies only within ±30%.
        double baseDiameter = 11.0 * Math.Clamp(ground.Scale, 0.7, 1.3);
        // The marker flattens as pitch rises: at 60°, cos gives 0.5, so an 11-unit marker is 5.5
        // high.
        double baseHeight = baseDiameter * Math.Clamp(Math.Cos(_pitchDeg * Math.PI / 180.0), 0.35, 0.85);
        var shadowFill = new Ellipse
        {
            Width = baseDiameter,
            Height = baseHeight,
            Fill = Freeze(28, baseColor.R, baseColor.G, baseColor.B),
            Stroke = Freeze(112, baseColor.R, baseColor.G, baseColor.B),
            StrokeThickness = 0.85,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = _invZoomScale,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(shadowFill, ground.X - baseDiameter * 0.5);
        Canvas.SetTop(shadowFill, ground.Y - baseHeight * 0.5);
        // The shadow sits one layer below the stem and core, and none go under layer 4.
        Panel.SetZIndex(shadowFill, Math.Max(4, zIndex - 2));
        MapCanvas.Children.Add(shadowFill);

        var shadowCore = new Ellipse
        {
            Width = 3.4,
            Height = 3.4,
            Fill = Freeze(204, baseColor.R, baseColor.G, baseColor.B),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = _invZoomScale,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(shadowCore, ground.X - 1.7);
        Canvas.SetTop(shadowCore, ground.Y - 1.7);
        Panel.SetZIndex(shadowCore, Math.Max(4, zIndex - 1));
        MapCanvas.Children.Add(shadowCore);
    }

    /// <summary>
    /// Scales, then translates, so screen = map × scale + offset. Called on every easing tick, it
    /// re-renders only when crossing 1.15 (detail) or 2.0 (surface). Example: 1.1 → 1.2 re-renders,
    /// while 1.2 → 1.5 does not.
    /// </summary>
    private void ApplyCameraMatrix(double scale, double ox, double oy)
    {
        var newMatrix = System.Windows.Media.Matrix.Identity;
        newMatrix.Scale(scale, scale);
        newMatrix.Translate(ox, oy);
        MapTransform.Matrix = newMatrix;

        UpdateZoomReadout(scale);
        Update3DCamera();

        bool detailed = scale >= 1.15;
        bool surface = scale >= 2.0;
        if (detailed != _lastDetailedLod || surface != _lastSurfaceLod)
        {
            _lastDetailedLod = detailed;
            _lastSurfaceLod = surface;
            RenderMap();
        }
    }
}
