/*
 * Handles dragging players onto net cards, onto net boss slots and back to the player pool. Each
 * drop is checked against permission flags and resolved through the player id in the drag data. At
 * startup it hooks the window's message loop and sets up the telemetry and nameplate hotkeys, and
 * on close it undoes that. It rescales the desktop UI whenever DPI, display settings, the monitor
 * or the scale preference changes, all through ApplyDesktopUiScale, which also records the work
 * area that LocationChanged compares against. It also switches the flight HUD and VoIP overlay
 * layers on the shared _overlayEnabled state, and moves the comms pages in and out of a separate
 * window.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using dorvonix.Models;
using dorvonix.Services;

namespace dorvonix;

public partial class MainWindow : Window
{
    // Collects the visible net cards together with their bounds and member-box hit areas.
    private void CollectVisibleNetCards(DependencyObject parent,
        List<(Border card, VoipNetVm net, Rect rect, Rect hitArea)> results)
    {
        // Walks the visual tree depth-first. A matching net card is recorded and its own subtree
        // is not searched, so a card nested inside another card is never collected.
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is Border { Name: "NetCardRoot" } card &&
                card.DataContext is VoipNetVm net &&
                card.IsVisible &&
                card.ActualWidth > 10 &&
                card.ActualHeight > 10)
            {
                // TransformToAncestor throws when the card is not under CommsMainContentGrid; the
                // empty catch skips such a card instead of aborting the walk.
                try
                {
                    Point loc = card.TransformToAncestor(CommsMainContentGrid).Transform(new Point(0, 0));
                    Rect fullRect = new(loc.X, loc.Y, card.ActualWidth, card.ActualHeight);

                    // The hit area starts as the whole card and narrows to the member box only
                    // when that box is visible and larger than 10 in both dimensions. Both
                    // rectangles are in CommsMainContentGrid coordinates.
                    Rect hitArea = fullRect;
                    if (FindNamedDescendant<Border>(card, "NetMemberBox") is Border box &&
                        box.IsVisible &&
                        box.ActualWidth > 10 &&
                        box.ActualHeight > 10)
                    {
                        Point boxLoc = box.TransformToAncestor(CommsMainContentGrid).Transform(new Point(0, 0));
                        hitArea = new Rect(boxLoc.X, boxLoc.Y, box.ActualWidth, box.ActualHeight);
                    }

                    results.Add((card, net, fullRect, hitArea));
                }
                catch
                {
                }
            }
            else
            {
                CollectVisibleNetCards(child, results);
            }
        }
    }

    /// <summary>
    /// Searches depth-first in pre-order, so a child is tested before its own descendants. Returns
    /// the first element of type T with the exact name, or null when none exists.
    /// </summary>
    private static T? FindNamedDescendant<T>(DependencyObject parent, string name)
        where T : FrameworkElement
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed && typed.Name == name)
            {
                return typed;
            }

            if (FindNamedDescendant<T>(child, name) is T found)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Enter and Over both recompute the state, so the effect keeps following permission changes
    /// for as long as the pointer stays over the card.
    /// </summary>
    private void Net_DragEnter(object sender, DragEventArgs e)
    {
        SetNetDragState(sender, e, true);
    }

    private void Net_DragOver(object sender, DragEventArgs e)
    {
        SetNetDragState(sender, e, true);
    }

    private void Net_DragLeave(object sender, DragEventArgs e)
    {
        SetNetDragState(sender, e, false);
    }

    /// <summary>
    /// A drop is allowed when both the net and the dragged player resolve, and either
    /// CanMovePlayers is set or the player is self, the link permits self moves and the net is
    /// unlocked. For example, without CanMovePlayers, dragging self onto a locked net gives None
    /// and no highlight. A leave call passes over as false, which always clears IsDropTarget.
    /// </summary>
    private void SetNetDragState(object sender, DragEventArgs e, bool over)
    {
        VoipPlayerVm? player = GetDraggedPlayer(e);
        VoipNetVm? net = (sender as FrameworkElement)?.DataContext as VoipNetVm;
        bool allowed = net != null && player != null && (CanMovePlayers || (player.IsSelf && _viewModel.Link.CanMoveSelf && !net.Locked));
        if (net != null)
        {
            net.IsDropTarget = over && allowed;
        }
        e.Effects = over && allowed ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void Net_Drop(object sender, DragEventArgs e)
    {
        VoipNetVm? net = (sender as FrameworkElement)?.DataContext as VoipNetVm;
        if (net == null)
        {
            return;
        }

        // The highlight is cleared before any check, so the card does not stay highlighted when
        // the drop is rejected.
        net.IsDropTarget = false;
        VoipPlayerVm? player = GetDraggedPlayer(e);
        if (player == null)
        {
            e.Handled = true;
            return;
        }

        // The permission rule from SetNetDragState is checked again here, because the drop acts on
        // the state at drop time.
        if (!CanMovePlayers && !(player.IsSelf && _viewModel.Link.CanMoveSelf && !net.Locked))
        {
            e.Handled = true;
            return;
        }
        // A manager can add any player that passes CanShareToNet, which may show a message box.
        // Without CanMovePlayers only self is added, and the link is told about the self
        // membership as well.
        if (CanMovePlayers ? CanShareToNet(player) : player.IsSelf)
        {
            _viewModel.Comms.AddMember(net, player);
            if (!CanMovePlayers && player.IsSelf)
            {
                _viewModel.Link.SetSelfMembership(net, true);
            }
        }
        e.Handled = true;
    }

    private void Boss_DragEnter(object sender, DragEventArgs e)
    {
        SetBossDragState(sender, e, true);
    }

    private void Boss_DragOver(object sender, DragEventArgs e)
    {
        SetBossDragState(sender, e, true);
    }

    private void Boss_DragLeave(object sender, DragEventArgs e)
    {
        SetBossDragState(sender, e, false);
    }

    /// <summary>
    /// Unlike the membership drag, this rule uses CanManageNets, and it still lets self onto a
    /// locked net when self is already a member. No drop-target highlight is set here.
    /// </summary>
    private void SetBossDragState(object sender, DragEventArgs e, bool over)
    {
        VoipPlayerVm? player = GetDraggedPlayer(e);
        VoipNetVm? net = (sender as FrameworkElement)?.DataContext as VoipNetVm;
        bool allowed = net != null && player != null && (CanManageNets || (player.IsSelf && _viewModel.Link.CanMoveSelf && (!net.Locked || net.IsSelfMember)));
        e.Effects = over && allowed ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void Boss_Drop(object sender, DragEventArgs e)
    {
        VoipNetVm? net = (sender as FrameworkElement)?.DataContext as VoipNetVm;
        if (net == null)
        {
            return;
        }

        VoipPlayerVm? player = GetDraggedPlayer(e);
        if (player == null)
        {
            e.Handled = true;
            return;
        }

        // The manager path changes only the comms model. The self path also calls SetSelfBoss on
        // the link so that the link state matches.
        if (CanManageNets)
        {
            if (CanShareToNet(player))
            {
                _viewModel.Comms.SetBoss(net, player);
            }
        }
        else if (player.IsSelf && _viewModel.Link.CanMoveSelf && (!net.Locked || net.IsSelfMember))
        {
            _viewModel.Comms.SetBoss(net, player);
            _viewModel.Link.SetSelfBoss(net, true);
        }
        e.Handled = true;
    }

    private void PlayerPool_DragOver(object sender, DragEventArgs e)
    {
        // Without CanMovePlayers the pool refuses every drag, whatever data it carries.
        if (!CanMovePlayers)
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        // The pool reports Copy, not Move, for any drag that carries a player id.
        e.Effects = e.Data.GetDataPresent("Dk9VoipPlayer") ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void PlayerPool_Drop(object sender, DragEventArgs e)
    {
        if (!CanMovePlayers)
        {
            e.Handled = true;
            return;
        }

        // Both the source net id and the player id must be present as strings. A drag without a
        // source net id removes nothing, and ids that no longer match any net or player are
        // ignored.
        if (e.Data.GetData("Dk9VoipSourceNet") is string netId &&
            e.Data.GetData("Dk9VoipPlayer") is string playerId)
        {
            VoipNetVm? net = _viewModel.Comms.Nets.FirstOrDefault(candidate => candidate.Id == netId);
            VoipPlayerVm? player = _viewModel.Comms.Players.FirstOrDefault(candidate => candidate.Id == playerId);
            if (net != null && player != null)
            {
                _viewModel.Comms.RemoveMember(net, player);
            }
        }

        e.Handled = true;
    }

    /// <summary>
    /// Returns true when no shared directory is in use or the player can be shared. Otherwise it
    /// shows a modal notice owned by this window and returns false. It is called only from the drop
    /// handlers, never during drag-over.
    /// </summary>
    private bool CanShareToNet(VoipPlayerVm player)
    {
        if (!_viewModel.Comms.HasSharedDirectory || _viewModel.Comms.CanSharePlayer(player))
        {
            return true;
        }

        MessageBox.Show(this,
            "That player is not connected to the relay yet. Only relay-linked players can be shared into a net.",
            "DORNETIA // TACTICAL LINK",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        return false;
    }

    private VoipPlayerVm? GetDraggedPlayer(DragEventArgs e)
    {
        // Returns null when the drag data has no string player id. Otherwise it returns the first
        // player whose Id matches, or null if none does.
        if (e.Data.GetData("Dk9VoipPlayer") is not string playerId)
        {
            return null;
        }

        return _viewModel.Comms.Players.FirstOrDefault(player => player.Id == playerId);
    }

    /// <summary>
    /// Starts at the source itself and climbs with GetSafeParent. It returns the DataContext of the
    /// first FrameworkElement whose context is a T, or null at the root.
    /// </summary>
    private static T? FindAncestorWithDataContext<T>(DependencyObject? source)
        where T : class
    {
        while (source != null)
        {
            if (source is FrameworkElement { DataContext: T value })
            {
                return value;
            }
            source = GetSafeParent(source);
        }

        return null;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        // The window handle only exists once the source is initialized, so the hook, the chrome
        // lookup and the hotkeys are set up here rather than in the constructor.
        _hwnd   = new WindowInteropHelper(this).Handle;
        _source = HwndSource.FromHwnd(_hwnd);
        _source?.AddHook(WndProc);
        _windowChrome = WindowChrome.GetWindowChrome(this);
        // Only the first call sizes the window to its target size; any later call only clamps the
        // size.
        ApplyDesktopUiScale(adjustWindowSize: !_desktopScaleInitialSized);
        _desktopScaleInitialSized = true;
        InstallKeyboardHook();
        // When the low-level keyboard hook is installed, it serves both keys. Both registered
        // flags are set and the RegisterHotKey path is skipped entirely.
        if (_keyboardHook != IntPtr.Zero)
        {
            _f9ViaHook             = true;
            _f9HotkeyRegistered    = true;
            _f10HotkeyRegistered = true;
            App.Log($"HOTKEY {_telemetryToggleKeyText}/{_nameplateToggleKeyText} via keyboard hook", null);
            return;
        }

        _f9HotkeyRegistered    = TryRegisterF9();
        _f10HotkeyRegistered = TryRegisterF10();

        if (_f9HotkeyRegistered)
        {
            App.Log($"HOTKEY {_telemetryToggleKeyText} registered globally", null);
        }
        else
        {
            // When F9 registration fails, the window-local PreviewKeyDown fallback is attached, so
            // the key then works only while this window has keyboard focus.
            App.Log("HOTKEY", new InvalidOperationException($"{_telemetryToggleKeyText} registration failed with Win32 error {_lastHotkeyError}"));
            PreviewKeyDown += LocalHotkeyFallback;
        }

        if (_f10HotkeyRegistered)
        {
            App.Log($"HOTKEY {_nameplateToggleKeyText} registered globally", null);
        }
        else
        {
            App.Log("HOTKEY", new InvalidOperationException($"{_nameplateToggleKeyText} registration failed with Win32 error {_lastHotkeyError}"));
            // The fallback is attached here only when F9 succeeded, because a failed F9 has
            // already attached it. It is therefore subscribed at most once.
            if (_f9HotkeyRegistered)
            {
                PreviewKeyDown += LocalHotkeyFallback;
            }
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Every external subscription is removed, and the pop-out window is closed, so none of
        // them can call back into a closed window.
        PreviewKeyDown -= DesktopUiScale_PreviewKeyDown;
        LocationChanged -= MainWindow_LocationChanged;
        UiScaleService.ScalePreferenceChanged -= OnUiScalePreferenceChanged;
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
        _commsPopOutWindow?.Close();
        _commsPopOutWindow = null;
        UninstallKeyboardHook();
        UnregisterHotkey();
        _source?.RemoveHook(WndProc);
        base.OnClosed(e);
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // BeginInvoke defers the rescale to the dispatcher queue instead of running it inside the
        // event.
        Dispatcher.BeginInvoke(() => ApplyDesktopUiScale(adjustWindowSize: false));
    }

    private void OnUiScalePreferenceChanged()
    {
        // The preference event may come from outside the window's own input handling, so the
        // rescale is queued onto the window's dispatcher.
        Dispatcher.BeginInvoke(() => ApplyDesktopUiScale(adjustWindowSize: false));
    }

    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        // SystemEvents notifications are queued onto this window's dispatcher with BeginInvoke
        // before any UI element is touched.
        Dispatcher.BeginInvoke(() => ApplyDesktopUiScale(adjustWindowSize: false));
    }

    /// <summary>
    /// Runs only when desktop mode is active and the window is loaded. It rescales only when the
    /// work area's width, height or left edge moves more than 2 DIPs from the last recorded one;
    /// the top edge is not compared.
    /// </summary>
    private void MainWindow_LocationChanged(object? sender, EventArgs e)
    {
        if (_overlayEnabled || !IsLoaded)
        {
            return;
        }

        Rect work  = UiScaleService.GetMonitorWorkAreaDips(this, out DpiScale _);
        if (Math.Abs(work.Width  - _lastMonitorWorkArea.Width) > 2d
         || Math.Abs(work.Height - _lastMonitorWorkArea.Height) > 2d
         || Math.Abs(work.Left   - _lastMonitorWorkArea.Left) > 2d)
        {
            ApplyDesktopUiScale(adjustWindowSize: false);
        }
    }

    private void ApplyDesktopUiScale(bool adjustWindowSize)
    {
        Rect work = UiScaleService.GetMonitorWorkAreaDips(this, out DpiScale _);
        // This stored work area is the baseline that MainWindow_LocationChanged measures against.
        _lastMonitorWorkArea = work;
        double scale = UiScaleService.GetEffectiveScale(this);
        _desktopUiScale = scale;

        if (DesktopUiScale != null)
        {
            DesktopUiScale.ScaleX = scale;
            DesktopUiScale.ScaleY = scale;
        }

        // Display text formatting is kept only when the scale is within 0.01 of 1; at any other
        // scale the text is laid out in Ideal mode.
        TextOptions.SetTextFormattingMode(NormalRoot,
            Math.Abs(scale - 1d) > 0.01 ? TextFormattingMode.Ideal : TextFormattingMode.Display);

        string badge  = UiScaleService.FormatScaleBadge(this);
        string tooltip = UiScaleService.FormatScaleTooltip(this);
        if (FooterUiScaleButton != null)
        {
            FooterUiScaleButton.Content   = badge;
            FooterUiScaleButton.ToolTip   = tooltip;
        }

        if (_overlayEnabled)
        {
            return; // overlay owns the window frame + chrome sizing
        }

        if (_windowChrome != null)
        {
            // The draggable caption strip grows with the scale, for example to 90 at 1.5.
            _windowChrome.CaptionHeight = Math.Round(60d * scale);
        }

        // Maximum sizes leave 16 DIPs of margin but never go below 640x460. Each minimum is capped
        // at its maximum, so the Math.Clamp calls below never get a minimum above the maximum. For
        // a 1920x1040 work area at scale 1.5: maxW 1904, maxH 1024, MinWidth 1440, MinHeight 960.
        double maxW = Math.Max(640, work.Width  - 16);
        double maxH = Math.Max(460, work.Height - 16);

        MinWidth  = Math.Min(Math.Round(960 * scale), maxW);
        MinHeight = Math.Min(Math.Round(640 * scale), maxH);

        if (WindowState == WindowState.Normal)
        {
            if (adjustWindowSize)
            {
                // The target is the design size times the scale, capped at 92% of the work area.
                // Continuing the 1.5 example: width is min(2220, 1766), giving 1766, and height is
                // min(1350, 957), giving 957, which the clamp then raises to MinHeight 960.
                double targetW = Math.Min(Math.Round(1480 * scale), Math.Round(work.Width * 0.92));
                double targetH = Math.Min(Math.Round(900  * scale), Math.Round(work.Height * 0.92));
                Width  = Math.Clamp(targetW, MinWidth, maxW);
                Height = Math.Clamp(targetH, MinHeight, maxH);
            }
            else
            {
                // On later rescales the window is only shrunk to fit, never grown.
                if (Width > maxW)
                {
                    Width = maxW;
                }
                if (Height > maxH)
                {
                    Height = maxH;
                }
            }

            // Repositioning waits until the window is loaded and Left and Top are finite. The
            // right and bottom edges are pulled in first and the left and top edges last, so a
            // window wider than the work area keeps its left and top edges on screen.
            if (IsLoaded && double.IsFinite(Left) && double.IsFinite(Top))
            {
                if (Left + Width > work.Right)
                {
                    Left = Math.Max(work.Left, work.Right - Width);
                }
                if (Top + Height > work.Bottom)
                {
                    Top = Math.Max(work.Top, work.Bottom - Height);
                }
                if (Left < work.Left)
                {
                    Left = work.Left;
                }
                if (Top < work.Top)
                {
                    Top = work.Top;
                }
            }
        }
    }

    private void DesktopUiScale_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (_overlayEnabled)
        {
            return;
        }

        // Only Ctrl on its own counts; Ctrl combined with Shift or Alt is ignored.
        if (Keyboard.Modifiers != ModifierKeys.Control)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.OemPlus:
            case Key.Add:
                // Each press steps the scale by 5 points, and Ctrl+0 returns to the automatic
                // scale.
                UiScaleService.StepScale(+0.05, this);
                e.Handled = true;
                break;
            case Key.OemMinus:
            case Key.Subtract:
                UiScaleService.StepScale(-0.05, this);
                e.Handled = true;
                break;
            case Key.D0:
            case Key.NumPad0:
                UiScaleService.SetAuto();
                e.Handled = true;
                break;
        }
    }

    private void UiScaleMinus_Click(object sender, RoutedEventArgs e)
    {
        UiScaleService.StepScale(-0.05, this);
    }

    private void UiScalePlus_Click(object sender, RoutedEventArgs e)
    {
        UiScaleService.StepScale(+0.05, this);
    }

    private void UiScaleButton_Click(object sender, RoutedEventArgs e)
    {
        // A new menu is built on every click, so its check marks always reflect the current scale
        // state.
        ContextMenu menu = new()
        {
            Background     = new SolidColorBrush(Color.FromRgb(0x0A, 0x10, 0x0D)),
            BorderBrush    = new SolidColorBrush(Color.FromRgb(0x27, 0x58, 0x42)),
            BorderThickness= new Thickness(1),
            Foreground     = new SolidColorBrush(Color.FromRgb(0xB9, 0xD8, 0xC6)),
            FontFamily     = (FontFamily)FindResource("MonoFont"),
            FontSize       = 11,
        };

        // The AUTO entry shows the percentage that automatic mode would compute for the current
        // monitor's work area.
        int autoPct = (int)Math.Round(UiScaleService.ComputeAutoDesktopScale(UiScaleService.GetMonitorWorkAreaDips(this, out DpiScale _)) * 100d);
        MenuItem autoItem = new()
        {
            Header     = $"{(UiScaleService.IsAuto ? "✓ " : "   ")}AUTO ({autoPct}% — SCREEN + DPI)",
            Foreground = new SolidColorBrush(Color.FromRgb(0x6A, 0xF7, 0xA0)),
            FontWeight = UiScaleService.IsAuto ? FontWeights.Bold : FontWeights.Normal,
        };
        autoItem.Click += (_, _) => UiScaleService.SetAuto();
        menu.Items.Add(autoItem);
        menu.Items.Add(new Separator());

        foreach (double preset in new[] { 0.85, 0.90, 0.95, 1.00, 1.10, 1.20, 1.30, 1.40, 1.50, 1.65 })
        {
            // A preset is checked only in manual mode and only when the manual scale is within
            // 0.01 of it. For example, a manual scale of 1.1 renders as "✓ 110%".
            bool selected = !UiScaleService.IsAuto && Math.Abs(UiScaleService.ManualScale - preset) < 0.01;
            int pct = (int)Math.Round(preset * 100d);
            MenuItem item = new()
            {
                Header     = $"{(selected ? "✓ " : "   ")}{pct}%",
                Foreground = new SolidColorBrush(selected ? Color.FromRgb(0xB6, 0xFF, 0xD2) : Color.FromRgb(0xB9, 0xD8, 0xC6)),
                FontWeight = selected ? FontWeights.Bold : FontWeights.Normal,
            };
            double captured = preset;
            item.Click += (_, _) => UiScaleService.SetManualScale(captured);
            menu.Items.Add(item);
        }

        menu.PlacementTarget = sender as UIElement ?? FooterUiScaleButton;
        menu.Placement       = System.Windows.Controls.Primitives.PlacementMode.Top;
        menu.IsOpen          = true;
    }

    private void ToggleFlightHudOverlay()
    {
        // The overlay stays enabled while at least one layer is on. Switching a layer while the
        // overlay is already active only re-applies the layers, and turning the last one off
        // disables the overlay.
        _flightHudOverlayOn = !_flightHudOverlayOn;
        if (_flightHudOverlayOn || _voipOverlayOn)
        {
            if (!_overlayEnabled)
            {
                EnableOverlay();
            }
            else
            {
                ApplyOverlayLayers();
            }
        }
        else
        {
            DisableOverlay();
        }

        App.Log($"OVERLAY FLIGHT HUD {(_flightHudOverlayOn ? "ON" : "OFF")}", null);
    }

    private void ToggleVoipOverlay()
    {
        // Follows the same enable, re-apply or disable rule as the flight HUD toggle, keyed on the
        // same two flags.
        _voipOverlayOn = !_voipOverlayOn;
        if (_flightHudOverlayOn || _voipOverlayOn)
        {
            if (!_overlayEnabled)
            {
                EnableOverlay();
            }
            else
            {
                ApplyOverlayLayers();
            }
        }
        else
        {
            DisableOverlay();
        }

        App.Log($"OVERLAY VOIP {(_voipOverlayOn ? "ON" : "OFF")}", null);
    }

    private void ApplyOverlayLayers()
    {
        Visibility flightHudOn = _flightHudOverlayOn ? Visibility.Visible : Visibility.Collapsed;
        Visibility voipOn  = _voipOverlayOn      ? Visibility.Visible : Visibility.Collapsed;

        // The classic cell panel is shown in overlay mode; its cells show as the telemetry
        // settings say (ApplyOverlayCellVisibility), so with none added it stays empty.
        OverlayContent.Visibility      = Visibility.Visible;

        FlightHudOverlayHost.Visibility  = flightHudOn;
        FlightHudOverlayBadge.Visibility = flightHudOn;
        // A panel refreshes its layout only when its layer is shown.
        if (_flightHudOverlayOn)
        {
            FlightHudOverlayPanel.RefreshLayoutAndVisibility();
        }

        CommsHudOverlayHost.Visibility = voipOn;
        if (_voipOverlayOn)
        {
            CommsHudOverlayPanel.RefreshLayoutAndVisibility();
        }

        // The nameplate and video feed depend on the layer flags, so they are recomputed after
        // every layer change.
        UpdateNameplateVisibility();
        UpdateVideoFeedOverlayVisibility();
    }

    private void UpdateVideoFeedOverlayVisibility()
    {
        // The video overlay shows only in overlay mode, only while no separate leader video window
        // exists, and only when feeds are active and overlay video is switched on.
        bool visible =
            _overlayEnabled
            && _leaderVideoWindow == null
            && _viewModel.Link.Video.HasActiveFeeds
            && _viewModel.Link.Video.IsOverlayVideoVisible;

        VideoFeedOverlay.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (!visible)
        {
            return;
        }

        // Positioning is deferred to Loaded priority, when the overlay has measured sizes. The
        // callback checks visibility again because the overlay may have been turned off in the
        // meantime.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (!_overlayEnabled || VideoFeedOverlay.Visibility != Visibility.Visible)
            {
                return;
            }

            ApplyVideoFeedOverlayPosition();
            ClampVideoFeedOverlayToScreen();
        }));
    }

    private void ApplyVideoFeedOverlayPosition()
    {
        // The saved position is in screen coordinates, and subtracting the window's Left and Top
        // converts it to canvas coordinates. For example, a saved left of 1300 with the window at
        // 100 gives 1200.
        if (_overlayLayout.VideoFeedLeft is { } left && _overlayLayout.VideoFeedTop is { } top
            && double.IsFinite(left) && double.IsFinite(top))
        {
            Canvas.SetLeft(VideoFeedOverlay, left - Left);
            Canvas.SetTop(VideoFeedOverlay, top - Top);
            Canvas.SetBottom(VideoFeedOverlay, double.NaN);
            ClampVideoFeedOverlayToScreen();
            return;
        }

        // With no saved position, the overlay is anchored 280 from the left and 20 from the
        // bottom. Top is NaN, which makes the clamp skip it.
        Canvas.SetLeft(VideoFeedOverlay, 280d);
        Canvas.SetBottom(VideoFeedOverlay, 20d);
        Canvas.SetTop(VideoFeedOverlay, double.NaN);
    }

    private void ClampVideoFeedOverlayToScreen()
    {
        // Only a top-anchored overlay is clamped; the bottom-anchored default is left unchanged.
        double top = Canvas.GetTop(VideoFeedOverlay);
        if (double.IsNaN(top))
        {
            return;
        }

        double width  = Math.Max(1, VideoFeedOverlay.ActualWidth);
        double height = Math.Max(1, VideoFeedOverlay.ActualHeight);

        // When the canvas is not measured yet, the window size stands in for it. With a 1920-wide
        // canvas and a 400-wide overlay, maxLeft is 1520, so a left of 1700 becomes 1520 and a
        // negative left becomes 0.
        double canvasW = OverlayCanvas.ActualWidth  > 1 ? OverlayCanvas.ActualWidth  : Math.Max(1, Width);
        double canvasH = OverlayCanvas.ActualHeight > 1 ? OverlayCanvas.ActualHeight : Math.Max(1, Height);
        double maxLeft = Math.Max(0, canvasW - width);
        double maxTop  = Math.Max(0, canvasH - height);

        double left = Math.Max(0, Math.Min(Canvas.GetLeft(VideoFeedOverlay), maxLeft));
        top = Math.Max(0, Math.Min(top, maxTop));

        Canvas.SetLeft(VideoFeedOverlay, left);
        Canvas.SetTop(VideoFeedOverlay, top);
    }

    private void UpdateNameplateVisibility()
    {
        // The nameplate shows on the Comms HUD layer while the nets give it rows. Hidden, its fit
        // scale is reset to 1.
        bool visible = _overlayEnabled && _voipOverlayOn && _viewModel.Comms.HasNameplateRows;
        CommsNameplate.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (visible) return;
        NameplateFitScale.ScaleX = 1;
        NameplateFitScale.ScaleY = 1;
    }

    private void CommsViewToggle_Click(object sender, RoutedEventArgs e)
    {
        // The mode comes from the clicked element's Tag, and falls back to "COMMS" when the Tag is
        // not a string.
        string mode = (sender as FrameworkElement)?.Tag as string ?? "COMMS";
        SetCommsViewMode(mode);
    }

    private void CommsPopOut_Click(object sender, RoutedEventArgs e)
    {
        // While popped out, the button closes the pop-out; its Closed handler then docks the
        // content back.
        if (_commsPopOutWindow != null)
        {
            _commsPopOutWindow.Close();
            return;
        }

        // Nothing happens when the pages grid is not in the dock host, since there is nothing here
        // to move.
        if (!CommsDockHost.Children.Contains(CommsPagesGrid))
        {
            return;
        }

        CommsDockHost.Children.Remove(CommsPagesGrid);
        CommsPoppedOutNotice.Visibility = Visibility.Visible;

        // With no owner, the pop-out is not tied to the main window's minimizing or stacking
        // order.
        CommsPopOutWindow pop = new(_viewModel, SetCommsViewMode)
        {
            Owner = null,
        };
        pop.AttachContent(CommsPagesGrid);
        pop.SyncActiveMode(_currentCommsViewMode);
        pop.Closed += (_, _) =>
        {
            // The content is detached from the pop-out before being re-added, because a WPF
            // element can have only one visual parent. The Contains check prevents adding it
            // twice.
            pop.DetachContent(CommsPagesGrid);
            if (!CommsDockHost.Children.Contains(CommsPagesGrid))
            {
                CommsDockHost.Children.Add(CommsPagesGrid);
            }
            CommsPoppedOutNotice.Visibility = Visibility.Collapsed;
            if (CommsPopOutBtnText != null)
            {
                CommsPopOutBtnText.Text = "UNDOCK";
            }
            _commsPopOutWindow = null;
        };

        // The field is set before Show, so a second click finds the pop-out and closes it instead
        // of opening another.
        _commsPopOutWindow = pop;
        if (CommsPopOutBtnText != null)
        {
            CommsPopOutBtnText.Text = "DOCK BACK";
        }
        pop.Show();
    }

}
