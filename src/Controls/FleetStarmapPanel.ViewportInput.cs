/*
 * Handles mouse and keyboard input on the starmap viewport. List and group clicks select a unit or
 * ship, center on it and redraw. Wheel and keys zoom, and left-drag pans by offsetting the
 * transform matrix saved at press time. Alt+left-drag, or a right-drag past a small threshold,
 * switches into 3D and orbits by turning drag distance into yaw and pitch. The flags _isPanning,
 * _isOrbiting and _rightButtonDown are shared by the down, move and up handlers. Each drag takes
 * mouse capture when it starts, gives it back on button up, and all three flags are reset when
 * capture is lost.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace dorvonix.Controls;

public partial class FleetStarmapPanel
{
    /// <summary>
    /// The button's Tag carries the pin's Guid. The event is marked handled even when nothing was
    /// deleted, so the click does not bubble on.
    /// </summary>
    private void DeleteHubPin_Click(object sender, RoutedEventArgs e)
    {
        if (_vm != null && sender is FrameworkElement fe && fe.Tag is Guid id)
        {
            _vm.DeletePinById(id);
        }
        e.Handled = true;
    }

    private void ToggleGroupCrew_Click(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        _vm.GroupCrew = !_vm.GroupCrew;
    }

    private void FleetListUnit_Click(object sender, MouseButtonEventArgs e)
    {
        // A sender without a string unit key in its Tag is ignored and the event stays unhandled.
        if (_vm == null || sender is not FrameworkElement fe || fe.Tag is not string unitKey) return;

        _vm.SelectUnit(unitKey);
        var unit = _vm.SelectedUnit;
        if (unit != null)
        {
            // The view is focused only when the selection resolved to a unit, but the map is
            // redrawn either way so the new selection shows.
            FocusPoint(unit.X, unit.Y, 1.45, mapZ: 0);
        }

        RenderMap();
        e.Handled = true;
    }

    private void ShipGroup_Click(object sender, MouseButtonEventArgs e)
    {
        if (_vm == null || sender is not FrameworkElement fe || fe.Tag is not string sid) return;

        _vm.SelectShip(sid);
        // The view is focused on the unit returned for the selected ship, not on the ship itself.
        var unit = _vm.GetFocusUnitForShip(_vm.SelectedShip);
        if (unit != null)
        {
            FocusPoint(unit.X, unit.Y, 1.45, mapZ: 0);
        }

        RenderMap();
        e.Handled = true;
    }

    private void MapViewport_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        var pos = e.GetPosition(MapViewport);
        // One notch in multiplies zoom by 1.18 and one notch out divides by it, so the two cancel.
        // A delta of zero counts as zooming out.
        double factor = e.Delta > 0 ? 1.18 : 1.0 / 1.18;
        ZoomByFactor(factor, pos);
        e.Handled = true;
    }

    private void MapViewport_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        MapViewport.Focus();
        QuickFindPopup.IsOpen = false;

        // A double click refits the map and, in 3D, animates back to the default angles.
        if (e.ClickCount == 2)
        {
            FitToViewport(true);
            if (_is3DMode) AnimateOrbitTo(Default3DYawDeg, Default3DPitchDeg);
            e.Handled = true;
            return;
        }

        // Alt+left-drag orbits around the current view; plain left-drag is a flat pan.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            if (!_is3DMode)
            {
                _is3DMode = true;
                Update3DModeButtonVisual();
            }
            // Any pending orbit target is dropped so the drag starts from the current angles.
            _hasOrbitTarget = false;
            _isOrbiting = true;
            _orbitStart = e.GetPosition(MapViewport);
            _orbitStartYaw = _yawDeg;
            // A near-flat pitch is lifted so the orbit starts tilted; a pitch of 0 begins at 22
            // degrees.
            _orbitStartPitch = _pitchDeg < 5.0 ? 22.0 : _pitchDeg;
            _pitchDeg = _orbitStartPitch;
            MapViewport.CaptureMouse();
            RenderMap();
            e.Handled = true;
            return;
        }

        // The start point and matrix are kept so each move applies the total offset to the saved
        // copy, and small errors do not pile up between moves.
        _hasCameraTarget = false;
        _isPanning = true;
        _panStart = e.GetPosition(MapViewport);
        _panStartMatrix = MapTransform.Matrix;
        MapViewport.CaptureMouse();
    }

    private void MapViewport_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        MapViewport.Focus();
        QuickFindPopup.IsOpen = false;

        // A right press only records the start point; orbiting begins in MouseMove once the
        // pointer has moved far enough.
        _rightButtonDown = true;
        _rightOrbitMoved = false;
        _orbitStart = e.GetPosition(MapViewport);
        _orbitStartYaw = _yawDeg;
        _orbitStartPitch = _pitchDeg;
    }

    private void MapViewport_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        var wasOrbiting = _isOrbiting;
        _rightButtonDown = false;

        if (_isOrbiting)
        {
            _isOrbiting = false;
            MapViewport.ReleaseMouseCapture();
        }

        // The release is handled only when the drag really orbited, so a plain right click passes
        // on to other handlers.
        if (wasOrbiting && _rightOrbitMoved)
        {
            e.Handled = true;
        }
    }

    private void MapViewport_MouseMove(object sender, MouseEventArgs e)
    {
        var current = e.GetPosition(MapViewport);

        // Enter orbit only after actual movement, so a simple right click stays a click.
        if (_rightButtonDown && !_isOrbiting)
        {
            var delta = current - _orbitStart;
            // For example, a move of (3, 4) has length 5 and starts the orbit.
            if (delta.Length >= 5.0)
            {
                _rightOrbitMoved = true;
                if (!_is3DMode)
                {
                    _is3DMode = true;
                    Update3DModeButtonVisual();
                    // On this path the pitch is lifted only when the press switches the view into
                    // 3D.
                    if (_orbitStartPitch < 5.0) _orbitStartPitch = 22.0;
                }
                _hasOrbitTarget = false;
                _isOrbiting = true;
                MapViewport.CaptureMouse();
            }
        }

        if (_isOrbiting)
        {
            var delta = current - _orbitStart;
            // Yaw turns 0.42 degrees per pixel. The % keeps negative values negative: starting at
            // 350 and dragging 50 px gives 371, which becomes 11.
            _yawDeg = (_orbitStartYaw + delta.X * 0.42) % 360.0;
            // Pitch turns 0.34 degrees per pixel and is clamped to 4 to 78. Dragging down
            // increases it.
            _pitchDeg = Math.Clamp(_orbitStartPitch + delta.Y * 0.34, 4.0, 78.0);
            CursorCoordsText.Text = string.Create(CultureInfo.InvariantCulture, $"3D YAW {(int)Math.Round(_yawDeg):+000;-000;000}°  TILT {(int)Math.Round(_pitchDeg):00}°");
            UpdateZoomReadout(MapTransform.Matrix.M11);
            RenderMap();
            return;
        }

        var matrix = MapTransform.Matrix;
        if (matrix.HasInverse)
        {
            var inv = matrix;
            inv.Invert();
            // The inverse matrix maps the screen point back to map space. The world Y sign is
            // flipped because screen Y grows downward.
            var mapPoint = inv.Transform(current);
            var worldX = (int)System.Math.Round(mapPoint.X - dorvonix.Models.StarmapCatalog.CenterX);
            var worldY = (int)System.Math.Round(dorvonix.Models.StarmapCatalog.CenterY - mapPoint.Y);
            CursorCoordsText.Text = _is3DMode
                ? string.Create(CultureInfo.InvariantCulture, $"3D YAW {(int)Math.Round(_yawDeg):+000;-000;000}°  TILT {(int)Math.Round(_pitchDeg):00}°")
                : string.Create(CultureInfo.InvariantCulture, $"SEC X: {worldX:+000;-000;000}  Y: {worldY:+000;-000;000}");
        }

        if (_isPanning)
        {
            var delta = current - _panStart;
            var next = _panStartMatrix;
            // The offset is added on top of the saved matrix in screen space, so the content
            // follows the cursor one pixel per pixel.
            next.Translate(delta.X, delta.Y);
            MapTransform.Matrix = next;
            Update3DCamera();
        }
    }

    private void MapViewport_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Releasing an orbit returns early because the pan flag is not set while orbiting.
        if (_isOrbiting)
        {
            _isOrbiting = false;
            MapViewport.ReleaseMouseCapture();
            return;
        }

        if (!_isPanning) return;
        _isPanning = false;
        MapViewport.ReleaseMouseCapture();
    }

    private void MapViewport_MouseLeave(object sender, MouseEventArgs e)
    {
        CursorCoordsText.Text = _is3DMode
            ? string.Create(CultureInfo.InvariantCulture, $"3D YAW {(int)Math.Round(_yawDeg):+000;-000;000}°  TILT {(int)Math.Round(_pitchDeg):00}°")
            : "SEC X: ---  Y: ---";
    }

    private void MapViewport_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // Losing capture, for example to another window, clears every drag flag so no drag stays
        // stuck on.
        _isPanning = false;
        _isOrbiting = false;
        _rightButtonDown = false;
    }

    private void MapViewport_KeyDown(object sender, KeyEventArgs e)
    {
        // Keys typed into any text box are left to that box.
        if (_vm == null || e.OriginalSource is System.Windows.Controls.Primitives.TextBoxBase) return;

        switch (e.Key)
        {
            case Key.D1:
                // Switching systems clears the route state first, then refits the map to the new
                // system.
                ClearRouteState(); _vm.SelectedSystemId = "STANTON"; FitToViewport(true); e.Handled = true; break;
            case Key.D2:
                ClearRouteState(); _vm.SelectedSystemId = "PYRO"; FitToViewport(true); e.Handled = true; break;
            case Key.D3:
                ClearRouteState(); _vm.SelectedSystemId = "NYX"; FitToViewport(true); e.Handled = true; break;
            case Key.R:
                FitToViewport(true);
                if (_is3DMode) AnimateOrbitTo(Default3DYawDeg, Default3DPitchDeg);
                e.Handled = true;
                break;
            case Key.V:
                Set3DMode(!_is3DMode, true); e.Handled = true; break;
            case Key.Q:
                if (!_is3DMode) Set3DMode(true, false);
                // Q and E step yaw from the pending animation target when there is one, so
                // repeated presses add up instead of restarting from the current angle.
                AnimateOrbitTo((_hasOrbitTarget ? _targetYawDeg : _yawDeg) - 22.0, _hasOrbitTarget ? _targetPitchDeg : _pitchDeg); e.Handled = true; break;
            case Key.E:
                if (!_is3DMode) Set3DMode(true, false);
                AnimateOrbitTo((_hasOrbitTarget ? _targetYawDeg : _yawDeg) + 22.0, _hasOrbitTarget ? _targetPitchDeg : _pitchDeg); e.Handled = true; break;
            case Key.F:
                FitFleet_Click(sender, e); e.Handled = true; break;
            case Key.M:
                CenterSelf_Click(sender, e); e.Handled = true; break;
            case Key.Add:
            case Key.OemPlus:
                ZoomByFactor(1.25); e.Handled = true; break;
            case Key.Subtract:
            case Key.OemMinus:
                ZoomByFactor(0.80); e.Handled = true; break;
            case Key.Escape:
                // Escape first closes the drop-pin box. Only when the box is hidden does it clear
                // the route and the selection.
                if (FloatingDropPinBox.Visibility == Visibility.Visible) { CloseFloatingDropPinBox(); e.Handled = true; }
                else { ClearRouteState(); _vm.ClearSelection(); RenderMap(); e.Handled = true; }
                break;
        }
    }
}
