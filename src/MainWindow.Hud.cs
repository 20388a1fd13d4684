/*
 * Positions and scales the overlay HUD and the comms nameplate, switches the overlay window
 * between click-through and interactive, and routes global keyboard and mouse input to overlay
 * actions. A low-level keyboard hook is the main input path: it toggles the flight HUD and
 * nameplate, drives push-to-talk, cargo and video keys, and moves the HUD while a hold key is
 * down, swallowing keys it consumes. Registered hotkeys act as a fallback when the hook cannot be
 * installed. Holding the mouse-hold key enters a mouse mode in which the window takes clicks, the
 * system cursor is hidden, and a small topmost window fed by a low-level mouse hook draws a
 * replacement arrow. Hook callbacks record state in fields and queue UI work on the Dispatcher
 * instead of doing it inline.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;

namespace dorvonix;

public partial class MainWindow
{
    /// <summary>
    /// Keeps the nameplate's rendered rectangle inside the overlay canvas, using its layout size
    /// times both the user scale and the fit scale. Example: canvas 1920 wide, panel 400 × 1.5 ×
    /// 0.8 = 480, so maxLeft = 1440 and a left of 1600 becomes 1440.
    /// </summary>
    private void ClampNameplateToScreen()
    {
        double top = Canvas.GetTop(CommsNameplate);
        // A NaN top means the nameplate is placed by Canvas.Bottom instead, so there is nothing
        // here to clamp.
        if (double.IsNaN(top))
        {
            return;
        }

        // Math.Max(1, ...) keeps the size positive before layout has run, when ActualWidth and
        // ActualHeight are still zero.
        double panelWidth = Math.Max(1, CommsNameplate.ActualWidth * _nameplateScale * NameplateFitScale.ScaleX);
        double panelHeight = Math.Max(1, CommsNameplate.ActualHeight * _nameplateScale * NameplateFitScale.ScaleY);
        // Before the canvas has been laid out its ActualWidth is 0, so the window's own Width is
        // used instead.
        double screenWidth = OverlayCanvas.ActualWidth > 1
            ? OverlayCanvas.ActualWidth
            : Math.Max(1, Width);
        double screenHeight = OverlayCanvas.ActualHeight > 1
            ? OverlayCanvas.ActualHeight
            : Math.Max(1, Height);
        // Math.Max(0, ...) keeps the limit from going negative when the panel is larger than the
        // screen; the panel is then pinned at 0.
        double maxLeft = Math.Max(0, screenWidth - panelWidth);
        double maxTop = Math.Max(0, screenHeight - panelHeight);
        double left = Math.Max(0, Math.Min(Canvas.GetLeft(CommsNameplate), maxLeft));
        top = Math.Max(0, Math.Min(top, maxTop));
        Canvas.SetLeft(CommsNameplate, left);
        Canvas.SetTop(CommsNameplate, top);
    }

    /// <summary>
    /// Computes one uniform shrink factor so the nameplate fits between its anchor and the screen
    /// edge minus an 8 px margin, then clamps its position. The scale is recomputed from 1 on each
    /// call, not adjusted from its last value.
    /// </summary>
    private void FitNameplateToScreen()
    {
        // A disabled overlay or a hidden nameplate gets no shrink at all, so it shows at full
        // scale when it reappears.
        if (!_overlayEnabled || CommsNameplate.Visibility != Visibility.Visible)
        {
            NameplateFitScale.ScaleX = 1;
            NameplateFitScale.ScaleY = 1;
            return;
        }

        NameplateFitScale.ScaleX = 1;
        NameplateFitScale.ScaleY = 1;
        // When the plate is anchored by Canvas.Bottom (top is NaN) the origin is its bottom-left
        // corner, so shrinking keeps the bottom edge in place; otherwise the top-left corner stays
        // fixed.
        CommsNameplate.RenderTransformOrigin = double.IsNaN(Canvas.GetTop(CommsNameplate))
            ? new Point(0, 1)
            : new Point(0, 0);

        var overlayCanvas = OverlayCanvas;
        double screenWidth = overlayCanvas.ActualWidth > 1
            ? overlayCanvas.ActualWidth
            : Math.Max(1, Width);
        double screenHeight = overlayCanvas.ActualHeight > 1
            ? overlayCanvas.ActualHeight
            : Math.Max(1, Height);
        // With no height yet, or no usable screen size, the division below would be meaningless,
        // so the scale is left at 1.
        if (CommsNameplate.ActualHeight <= 0 || screenWidth <= 1 || screenHeight <= 1)
        {
            return;
        }

        // The bounds include every transform between the nameplate and the canvas, so actual
        // reflects the on-screen size, not the layout size.
        Rect actual = CommsNameplate.TransformToAncestor(overlayCanvas)
            .TransformBounds(new Rect(CommsNameplate.RenderSize));
        const double screenMargin = 8;
        double left = Canvas.GetLeft(CommsNameplate);
        if (double.IsNaN(left))
        {
            left = 0;
        }

        double top = Canvas.GetTop(CommsNameplate);
        double bottom = Canvas.GetBottom(CommsNameplate);
        double availableWidth = Math.Max(1, screenWidth - left - screenMargin);
        // The vertical space runs from the anchored edge to the opposite screen edge. Example:
        // screenHeight 1080, top 700, margin 8 gives 372; bottom 40 gives 1032.
        double availableHeight = Math.Max(
            1,
            !double.IsNaN(bottom)
                ? screenHeight - bottom - screenMargin
                : screenHeight - (double.IsNaN(top) ? 0 : top) - screenMargin);

        // Takes the tighter of the height and width ratios and never enlarges. Example: actual
        // height 500 against 372 available gives 0.744, unless the width ratio is smaller.
        double fitScale = 1.0;
        if (actual.Height > availableHeight)
        {
            fitScale = Math.Min(fitScale, availableHeight / actual.Height);
        }

        if (actual.Width > availableWidth)
        {
            fitScale = Math.Min(fitScale, availableWidth / actual.Width);
        }

        // MinNameplateFitScale sets a floor, so a very cramped space can leave the plate partly
        // off-limits rather than shrinking it further.
        fitScale = Math.Clamp(fitScale, MinNameplateFitScale, 1.0);
        NameplateFitScale.ScaleX = fitScale;
        NameplateFitScale.ScaleY = fitScale;
        // Clamping runs after the new scale is set, because the clamp reads NameplateFitScale to
        // size the panel.
        ClampNameplateToScreen();
    }

    /// <summary>
    /// Clamps the stored HUD content position, in screen coordinates offset by the window's Left
    /// and Top, so that the content, scaled by _overlayScale, stays on the overlay area.
    /// </summary>
    private void ClampContentToScreen()
    {
        double contentWidth = OverlayBaseWidth * _overlayScale;
        double contentHeight = OverlayBaseHeight * _overlayScale;
        double screenWidth = OverlayCanvas.ActualWidth > 1
            ? OverlayCanvas.ActualWidth
            : Math.Max(1, Width);
        double screenHeight = OverlayCanvas.ActualHeight > 1
            ? OverlayCanvas.ActualHeight
            : Math.Max(1, Height);
        double maxLeft = Math.Max(0, screenWidth - contentWidth);
        double maxTop = Math.Max(0, screenHeight - contentHeight);
        // The lower bound is the window origin and the upper bound adds the free space. Example:
        // Left 0, screen 1920, content 1200 wide clamps _contentLeft to 0..720.
        _contentLeft = Math.Clamp(_contentLeft, Left, Left + maxLeft);
        _contentTop = Math.Clamp(_contentTop, Top, Top + maxTop);
    }

    /// <summary>
    /// Largest overlay scale at which the base HUD size fits the primary screen less 20 px on each
    /// axis. It is capped at 2 and never goes below OverlayMinScale; the 320 × 200 floor keeps the
    /// ratio sane on tiny reported sizes.
    /// </summary>
    private static double GetMaxOverlayScale()
    {
        double screenWidth = Math.Max(320, SystemParameters.PrimaryScreenWidth - 20);
        double screenHeight = Math.Max(200, SystemParameters.PrimaryScreenHeight - 20);
        double fit = Math.Min(screenWidth / OverlayBaseWidth, screenHeight / OverlayBaseHeight);
        return Math.Max(OverlayMinScale, Math.Min(2, fit));
    }

    /// <summary>
    /// With enable true the window becomes click-through (WS_EX_TRANSPARENT) and is never activated
    /// by clicks (WS_EX_NOACTIVATE); with false both bits are cleared.
    /// </summary>
    private void ApplyOverlayStyle(bool enable)
    {
        // Before the window handle exists there is no native window to restyle, so the call does
        // nothing.
        if (_hwnd == IntPtr.Zero)
        {
            return;
        }

        int style = GetWindowLong(_hwnd, GwlExStyle);
        style = enable
            ? style | WsExNoActivate | WsExTransparent
            : style & ~(WsExNoActivate | WsExTransparent);
        SetWindowLong(_hwnd, GwlExStyle, style);
        // Extended-style changes made with SetWindowLong only take effect after SetWindowPos with
        // SWP_FRAMECHANGED; the other flags keep size, position, z-order and focus as they are.
        SetWindowPos(
            _hwnd,
            IntPtr.Zero,
            0,
            0,
            0,
            0,
            SwpNoSize | SwpNoMove | SwpNoZOrder | SwpNoActivate | SwpFrameChanged);
    }

    /// <summary>
    /// Alpha 1 out of 255 is visually invisible but not zero-alpha, giving the interactive overlay
    /// a background that can take mouse input. The brush is frozen so it can be shared.
    /// </summary>
    private static Brush CreateInteractiveCanvasBrush()
    {
        var brush = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Moving the window to HWND_NOTOPMOST (-2) and then back to HWND_TOPMOST (-1) puts it above
    /// other topmost windows, which a plain TOPMOST call does not reorder.
    /// </summary>
    private void PromoteOverlayTopmost()
    {
        if (!_overlayEnabled || _hwnd == IntPtr.Zero)
        {
            return;
        }

        ShowWindow(_hwnd, SwShowNoActivate);
        SetWindowPos(_hwnd, new IntPtr(-2), 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
        SetWindowPos(_hwnd, new IntPtr(-1), 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpShowWindow | SwpNoActivate);
    }

    /// <summary>
    /// The cheaper single step that reasserts HWND_TOPMOST without the demote-and-promote.
    /// </summary>
    private void KeepOverlayTopmost()
    {
        if (!_overlayEnabled || _hwnd == IntPtr.Zero)
        {
            return;
        }

        SetWindowPos(_hwnd, new IntPtr(-1), 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpShowWindow | SwpNoActivate);
    }

    /// <summary>
    /// Toggles only WS_EX_TRANSPARENT; WS_EX_NOACTIVATE is forced on either way, so even the
    /// interactive overlay never steals focus from the foreground app.
    /// </summary>
    private void SetOverlayInteractive(bool interactive)
    {
        if (_hwnd == IntPtr.Zero || !_overlayEnabled)
        {
            return;
        }

        // The near-transparent brush gives the interactive window a surface that takes clicks;
        // Transparent restores pass-through.
        OverlayRoot.Background = interactive ? InteractiveCanvasBrush : Brushes.Transparent;
        OverlayCanvas.Background = null;
        FlightHudOverlayPanel.IsInteractive = interactive;
        CommsHudOverlayPanel.IsInteractive = interactive;
        int style = GetWindowLong(_hwnd, GwlExStyle);
        style |= WsExNoActivate;
        style = interactive
            ? style & ~WsExTransparent
            : style | WsExTransparent;
        SetWindowLong(_hwnd, GwlExStyle, style);
        SetWindowPos(
            _hwnd,
            IntPtr.Zero,
            0,
            0,
            0,
            0,
            SwpNoSize | SwpNoMove | SwpNoZOrder | SwpNoActivate | SwpFrameChanged);
    }

    /// <summary>
    /// Tries the telemetry toggle first with MOD_NOREPEAT, so holding the key does not resend
    /// WM_HOTKEY. If that registration fails for any reason it retries once without the flag.
    /// </summary>
    private bool TryRegisterF9()
    {
        uint modifiers = ToWin32Modifiers(_telemetryKeyModifiers) | ModNoRepeat;
        if (RegisterHotkey(HotkeyIdF9, modifiers, _telemetryKeyVirtualKey))
        {
            return true;
        }

        return RegisterHotkey(HotkeyIdF9, ToWin32Modifiers(_telemetryKeyModifiers), _telemetryKeyVirtualKey);
    }

    /// <summary>
    /// Same two-step registration as TryRegisterF9, for the nameplate toggle key and its own hotkey
    /// id.
    /// </summary>
    private bool TryRegisterF10()
    {
        uint modifiers = ToWin32Modifiers(_nameplateKeyModifiers) | ModNoRepeat;
        if (RegisterHotkey(HotkeyIdF10, modifiers, _nameplateKeyVirtualKey))
        {
            return true;
        }

        return RegisterHotkey(HotkeyIdF10, ToWin32Modifiers(_nameplateKeyModifiers), _nameplateKeyVirtualKey);
    }

    /// <summary>
    /// When the hook is installed it handles the move, size and video keys itself, so the flag is
    /// set without registering anything. Otherwise the nine adjust keys are registered as global
    /// hotkeys.
    /// </summary>
    private void InstallOverlayKeys()
    {
        InstallKeyboardHook();
        if (_keyboardHook != IntPtr.Zero)
        {
            _adjustHotkeysRegistered = true;
        }
        else
        {
            RegisterOverlayAdjustHotkeys();
        }
    }

    /// <summary>
    /// Clears the right-Alt and swallowed-key state so a key held during teardown is not treated as
    /// swallowed later. The hook stays installed when _f9ViaHook is set, because the toggle keys
    /// still depend on it.
    /// </summary>
    private void RemoveOverlayKeys()
    {
        _rightAltDown = false;
        _swallowedKeys.Clear();
        if (!_f9ViaHook)
        {
            UninstallKeyboardHook();
        }

        UnregisterOverlayAdjustHotkeys();
    }

    /// <summary>
    /// Low-level keyboard hook: the only reliable way to see AltGr (it arrives as LCtrl down then
    /// RMENU + Extended). Also swallows the keys we bind so other apps never see them.
    /// </summary>
    private void InstallKeyboardHook()
    {
        if (_keyboardHook != IntPtr.Zero)
        {
            return;
        }

        // The delegate is kept in a field so the garbage collector cannot reclaim it while native
        // code still holds the callback.
        _keyboardProc = KeyboardHookProc;
        // A low-level hook (thread id 0) sees keyboard input for the whole desktop, not just this
        // window.
        _keyboardHook = SetWindowsHookEx(WhKeyboardLl, _keyboardProc, GetModuleHandle(null), 0);
        if (_keyboardHook == IntPtr.Zero)
        {
            App.Log("HOTKEY", new InvalidOperationException("AltGr keyboard hook failed with Win32 error " + Marshal.GetLastWin32Error()));
        }
    }

    private void UninstallKeyboardHook()
    {
        if (_keyboardHook == IntPtr.Zero)
        {
            return;
        }

        // Clearing _keyboardProc after unhooking, never before, lets the delegate be collected
        // only once Windows no longer calls it.
        UnhookWindowsHookEx(_keyboardHook);
        _keyboardHook = IntPtr.Zero;
        _keyboardProc = null;
        _rightAltDown = false;
        _swallowedKeys.Clear();
    }

    /// <summary>
    /// Returns 1 to swallow a key or passes it on with CallNextHookEx. The checks run in a fixed
    /// order: the two toggles, nameplate size keys, video keys, AI push-to-talk, cargo keys, radio
    /// push-to-talk, then keys that only matter while the overlay is on. Each _xxxHeld flag turns
    /// key auto-repeat into a single action, and a key-up is swallowed only if its key-down was.
    /// </summary>
    private IntPtr KeyboardHookProc(int nCode, IntPtr wParam, IntPtr lParam)
    {
        // A negative code means the hook must not process the message and has to pass it on
        // unchanged.
        if (nCode < 0)
        {
            return CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
        }

        try
        {
            var keyInfo = Marshal.PtrToStructure<KbdLlHookStruct>(lParam);
            int message = wParam.ToInt32();
            bool isDown = message == WmKeyDown || message == WmSysKeyDown;
            bool isUp = message == WmKeyUp || message == WmSysKeyUp;

            // Toggle keys are checked before the _overlayEnabled test so they still work while the
            // overlay is off.
            if (keyInfo.VkCode == _telemetryKeyVirtualKey && _f9ViaHook && !_suspendF9Hook)
            {
                if (isDown)
                {
                    // The match is exact. Example: a Ctrl binding pressed with Ctrl+Shift gives
                    // Control|Shift, which does not match, so the key goes through.
                    if (CurrentKeyModifiers() == _telemetryKeyModifiers)
                    {
                        if (!_f9Held)
                        {
                            _f9Held = true;
                            string keyText = _telemetryToggleKeyText;
                            // The toggle is queued to the UI thread rather than run inside the
                            // hook, so the callback returns quickly; Windows drops low-level hooks
                            // that take too long.
                            _ = Dispatcher.BeginInvoke((Action)(() =>
                            {
                                App.Log("HOTKEY hook " + keyText);
                                ToggleFlightHudOverlay();
                            }));
                        }

                        // Repeat key-downs while held are swallowed as well, so the other app
                        // never sees part of the press.
                        return new IntPtr(1);
                    }

                    return CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
                }

                // The release is swallowed only when the press was, so a key pressed with other
                // modifiers is released normally.
                if (isUp && _f9Held)
                {
                    _f9Held = false;
                    return new IntPtr(1);
                }
            }

            if (keyInfo.VkCode == _nameplateKeyVirtualKey && _f9ViaHook && !_suspendF9Hook)
            {
                if (isDown)
                {
                    if (CurrentKeyModifiers() == _nameplateKeyModifiers)
                    {
                        if (!_f10Held)
                        {
                            _f10Held = true;
                            string keyText = _nameplateToggleKeyText;
                            _ = Dispatcher.BeginInvoke((Action)(() =>
                            {
                                App.Log("HOTKEY hook NAMEPLATE " + keyText);
                                ToggleVoipOverlay();
                            }));
                        }

                        return new IntPtr(1);
                    }

                    return CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
                }

                if (isUp && _f10Held)
                {
                    _f10Held = false;
                    return new IntPtr(1);
                }
            }

            // Nameplate size keys are handed off first; a true result means that method consumed
            // the key.
            if (_overlayEnabled && TryHandleNameplateSizeKey(keyInfo.VkCode, isDown, isUp))
            {
                return new IntPtr(1);
            }

            if (_f9ViaHook && !_suspendF9Hook && TryHandleVideoHotkey(keyInfo.VkCode, isDown, isUp))
            {
                return new IntPtr(1);
            }

            // _suspendPttHook and _suspendF9Hook let the rest of the window pause these bindings.
            if (!_suspendPttHook && !_suspendF9Hook && keyInfo.VkCode == _aiPushToTalkVirtualKey)
            {
                if (isDown)
                {
                    if (CurrentKeyModifiers() == _aiPushToTalkModifiers)
                    {
                        if (!_aiPushToTalkHeld)
                        {
                            _aiPushToTalkHeld = true;
                            App.Log("HOTKEY hook AI PTT " + _aiPushToTalkKeyText);
                            // Unlike the toggles, push-to-talk starts directly in the hook
                            // callback, without going through the Dispatcher.
                            _viewModel.Ai.StartPushToTalk();
                        }

                        return new IntPtr(1);
                    }

                    return CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
                }

                if (isUp && _aiPushToTalkHeld)
                {
                    _aiPushToTalkHeld = false;
                    _viewModel.Ai.StopPushToTalk();
                    return new IntPtr(1);
                }
            }

            // Cargo route capture.
            if (!_suspendPttHook && !_suspendF9Hook && keyInfo.VkCode == _cargoCaptureVirtualKey)
            {
                if (isDown && CurrentKeyModifiers() == _cargoCaptureModifiers)
                {
                    if (!_cargoCaptureHeld)
                    {
                        _cargoCaptureHeld = true;
                        App.Log("HOTKEY hook CARGO CAPTURE " + _cargoCaptureKeyText);
                        // Only one capture is queued per physical press, however long the key is
                        // held.
                        _ = Dispatcher.BeginInvoke((Action)(() => _viewModel.CargoRoute.CaptureMission()));
                    }

                    return new IntPtr(1);
                }

                if (isUp && _cargoCaptureHeld)
                {
                    _cargoCaptureHeld = false;
                    return new IntPtr(1);
                }
            }

            // Cargo route optimize.
            if (!_suspendPttHook && !_suspendF9Hook && keyInfo.VkCode == _cargoOptimizeVirtualKey)
            {
                if (isDown && CurrentKeyModifiers() == _cargoOptimizeModifiers)
                {
                    if (!_cargoOptimizeHeld)
                    {
                        _cargoOptimizeHeld = true;
                        App.Log("HOTKEY hook CARGO OPTIMIZE " + _cargoOptimizeKeyText);
                        // The Func<Task> overload starts the async optimisation on the UI thread;
                        // the returned task is not awaited here.
                        _ = Dispatcher.BeginInvoke((Func<Task>)(() => _viewModel.CargoRoute.OptimizeRouteAsync()));
                    }

                    return new IntPtr(1);
                }

                if (isUp && _cargoOptimizeHeld)
                {
                    _cargoOptimizeHeld = false;
                    return new IntPtr(1);
                }
            }

            // Push-to-talk must reach the radio.
            if (!_suspendPttHook && (isDown || isUp) && !IsModifierVirtualKey(keyInfo.VkCode) && _viewModel.Comms.HandlePttKey(keyInfo.VkCode, CurrentKeyModifiers(), isDown))
            {
                return CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
            }

            // Everything below only applies while the overlay is shown.
            if (!_overlayEnabled)
            {
                return CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
            }

            // Right-Alt state is tracked from the hook events but never swallowed;
            // IsHudMoveHoldDown reads it.
            if (IsRightAlt(keyInfo))
            {
                _rightAltDown = isDown;
                return CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
            }

            if (keyInfo.VkCode == _mouseHoldKeyVirtualKey)
            {
                if (isDown)
                {
                    if (CurrentKeyModifiers() == _mouseHoldKeyModifiers)
                    {
                        if (!_mouseHoldKeyHeld)
                        {
                            _mouseHoldKeyHeld = true;
                            // Mouse mode lasts exactly as long as the key is held: entered on the
                            // first down, left on the matching up.
                            EnterOverlayMouseMode();
                        }

                        return new IntPtr(1);
                    }

                    return CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
                }

                if (isUp && _mouseHoldKeyHeld)
                {
                    _mouseHoldKeyHeld = false;
                    LeaveOverlayMouseMode();
                    return new IntPtr(1);
                }
            }

            // Only the four move keys reach this point as candidates; other messages such as
            // injected non-key codes are passed on.
            if (!IsOverlayKey(keyInfo.VkCode) || (!isDown && !isUp))
            {
                return CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
            }

            // A release is swallowed only if its press was swallowed, which is why pressed keys
            // are recorded in _swallowedKeys.
            if (isUp)
            {
                return _swallowedKeys.Remove(keyInfo.VkCode)
                    ? new IntPtr(1)
                    : CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
            }

            // Without the hold key down, the move keys behave as normal keys for the other app.
            if (!IsHudMoveHoldDown())
            {
                return CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
            }

            // Auto-repeat downs each move the HUD again by OverlayMoveStep, so holding an arrow
            // slides it continuously.
            _swallowedKeys.Add(keyInfo.VkCode);
            if (keyInfo.VkCode == _hudMoveLeftVk)
            {
                MoveOverlay(-OverlayMoveStep, 0);
            }
            else if (keyInfo.VkCode == _hudMoveRightVk)
            {
                MoveOverlay(OverlayMoveStep, 0);
            }
            else if (keyInfo.VkCode == _hudMoveUpVk)
            {
                MoveOverlay(0, -OverlayMoveStep);
            }
            else if (keyInfo.VkCode == _hudMoveDownVk)
            {
                MoveOverlay(0, OverlayMoveStep);
            }

            return new IntPtr(1);
        }
        catch (Exception ex)
        {
            App.Log("HOTKEY", ex);
        }

        return CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
    }

    private bool IsOverlayKey(uint vk)
    {
        return vk == _hudMoveLeftVk || vk == _hudMoveRightVk || vk == _hudMoveUpVk || vk == _hudMoveDownVk;
    }

    /// <summary>
    /// With right Alt as the hold key, either the hook's own tracking or the live async state
    /// counts as down. Any other hold key must be physically down (bit 0x8000 of GetAsyncKeyState).
    /// </summary>
    private bool IsHudMoveHoldDown()
    {
        if (_hudMoveHoldVk == VkRMenu)
        {
            return _rightAltDown || (GetAsyncKeyState((int)VkRMenu) & 0x8000) != 0;
        }

        if ((GetAsyncKeyState((int)_hudMoveHoldVk) & 0x8000) == 0)
        {
            return false;
        }

        // A modifier hold key alters the modifier set by being held, so the exact modifier check
        // is skipped for it.
        return IsModifierVirtualKey(_hudMoveHoldVk) || CurrentKeyModifiers() == _hudMoveHoldModifiers;
    }

    private static bool IsModifierVirtualKey(uint vk)
    {
        return vk is VkShift or VkControl or VkMenu or VkLShift or VkRShift or VkLControl or VkRControl or VkLMenu or VkRMenu or VkLwin or VkRwin;
    }

    /// <summary>
    /// Reads live key state, which is the current physical state rather than this thread's message
    /// queue, so it works inside the hook. The generic VK codes cover both left and right keys.
    /// </summary>
    private static ModifierKeys CurrentKeyModifiers()
    {
        ModifierKeys modifiers = ModifierKeys.None;
        if ((GetAsyncKeyState((int)VkControl) & 0x8000) != 0)
        {
            modifiers |= ModifierKeys.Control;
        }

        if ((GetAsyncKeyState((int)VkMenu) & 0x8000) != 0)
        {
            modifiers |= ModifierKeys.Alt;
        }

        if ((GetAsyncKeyState((int)VkShift) & 0x8000) != 0)
        {
            modifiers |= ModifierKeys.Shift;
        }

        // Either Windows key counts, since the two results are OR-ed before the pressed bit is
        // tested.
        if (((GetAsyncKeyState((int)VkLwin) | GetAsyncKeyState((int)VkRwin)) & 0x8000) != 0)
        {
            modifiers |= ModifierKeys.Windows;
        }

        return modifiers;
    }

    /// <summary>
    /// AltGr is delivered inconsistently across keyboards/drivers: either as RMENU, or as an
    /// extended-flagged Alt key (by virtual key or by the Alt scan code 0x38).
    /// </summary>
    private static bool IsRightAlt(in KbdLlHookStruct info)
    {
        if (info.VkCode == VkRMenu)
        {
            return true;
        }

        return (info.Flags & 1u) != 0 && (info.VkCode == VkMenu || info.ScanCode == 0x38);
    }

    /// <summary>
    /// Makes the overlay take mouse input while the key is held. It releases any cursor
    /// confinement, hides the WPF cursor, and replaces it with the arrow window moved by the mouse
    /// hook.
    /// </summary>
    private void EnterOverlayMouseMode()
    {
        if (_mouseModeActive)
        {
            return;
        }

        _mouseModeActive = true;
        _viewModel.Link.Video.IsOverlayMouseMode = true;
        SetOverlayInteractive(true);
        // Passing a null rectangle to ClipCursor frees the cursor from any area another app has
        // confined it to.
        ClipCursor(IntPtr.Zero);
        Mouse.OverrideCursor = Cursors.None;
        InstallMouseHook();
        ShowCursorWindow();
        App.Log("OVERLAY MOUSE ON");
    }

    /// <summary>
    /// Normal exit from mouse mode; it also restores the click-through window style through
    /// SetOverlayInteractive(false).
    /// </summary>
    private void LeaveOverlayMouseMode()
    {
        if (!_mouseModeActive)
        {
            return;
        }

        StopMouseMode();
        SetOverlayInteractive(false);
    }

    /// <summary>
    /// Stops mouse mode but leaves the window's extended styles unchanged.
    /// </summary>
    private void CancelMouseModeForExit()
    {
        if (!_mouseModeActive)
        {
            return;
        }

        StopMouseMode();
    }

    /// <summary>
    /// Undoes the UI side of EnterOverlayMouseMode and removes the mouse hook; the window style is
    /// left to the caller.
    /// </summary>
    private void StopMouseMode()
    {
        _mouseModeActive = false;
        _viewModel.Link.Video.IsOverlayMouseMode = false;
        Mouse.OverrideCursor = null;
        OverlayRoot.Background = Brushes.Transparent;
        OverlayCanvas.Background = null;
        FlightHudOverlayPanel.IsInteractive = false;
        CommsHudOverlayPanel.IsInteractive = false;
        HideCursorWindow();
        UninstallMouseHook();
        App.Log("OVERLAY MOUSE OFF");
    }

    /// <summary>
    /// The handle can still be zero before the first Show, so it is read again after showing. The
    /// window is placed at the current cursor point, and that point is stored so the next flush
    /// starts from it.
    /// </summary>
    private void ShowCursorWindow()
    {
        if (_cursorWindow == null)
        {
            return;
        }

        if (!_cursorWindow.IsVisible)
        {
            _cursorWindow.Show();
        }

        if (_cursorWindowHwnd == IntPtr.Zero)
        {
            _cursorWindowHwnd = new WindowInteropHelper(_cursorWindow).Handle;
        }

        if (_cursorWindowHwnd == IntPtr.Zero)
        {
            return;
        }

        ApplyCursorWindowStyle(_cursorWindowHwnd);

        if (GetCursorPos(out var p))
        {
            Volatile.Write(ref _lastMouseX, p.X);
            Volatile.Write(ref _lastMouseY, p.Y);
            // HWND_TOPMOST (-1) keeps the arrow above the overlay and the game; no size or
            // activation change.
            SetWindowPos(
                _cursorWindowHwnd,
                new IntPtr(-1),
                p.X,
                p.Y,
                0,
                0,
                SwpNoSize | SwpNoActivate | SwpShowWindow);
        }
    }

    /// <summary>
    /// Creates the arrow window once; later calls return at once.
    /// </summary>
    private void EnsureCursorWindow()
    {
        if (_cursorWindow != null)
        {
            return;
        }

        // An arrow outline about 14 × 22 units, which fits inside the 18 × 26 window.
        var cursor = new System.Windows.Shapes.Path
        {
            Fill = new SolidColorBrush(Color.FromRgb(242, 255, 247)),
            Stroke = Brushes.Black,
            StrokeThickness = 1.2,
            Data = Geometry.Parse("M 0,0 L 0,18 L 4,14 L 7,22 L 11,20 L 8,12 L 14,12 Z"),
            IsHitTestVisible = false
        };

        _cursorWindow = new Window
        {
            Owner = this,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Topmost = true,
            ShowInTaskbar = false,
            ShowActivated = false,
            Focusable = false,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Width = 18,
            Height = 26,
            Left = -100,
            Top = -100,
            Cursor = Cursors.None,
            Content = cursor
        };

        // SourceInitialized fires when the native window is created, the first point where the
        // styles and message hook can be attached.
        _cursorWindow.SourceInitialized += (_, _) =>
        {
            IntPtr handle = new WindowInteropHelper(_cursorWindow).Handle;
            _cursorWindowHwnd = handle;
            ApplyCursorWindowStyle(handle);
            HwndSource.FromHwnd(handle)?.AddHook(CursorWindowProc);
        };

        // Show then Hide forces creation of the native window and its handle without leaving it
        // visible; the -100 position keeps that brief show off screen.
        _cursorWindow.Show();
        _cursorWindow.Hide();
    }

    /// <summary>
    /// Tool-window keeps it out of Alt+Tab, no-activate keeps focus away, and transparent lets
    /// mouse input pass through the arrow.
    /// </summary>
    private static void ApplyCursorWindowStyle(IntPtr handle)
    {
        int exStyle = GetWindowLong(handle, GwlExStyle);
        exStyle |= WsExToolWindow | WsExNoActivate | WsExTransparent;
        SetWindowLong(handle, GwlExStyle, exStyle);
    }

    /// <summary>
    /// Answering every WM_NCHITTEST with HTTRANSPARENT makes the arrow invisible to hit testing, so
    /// clicks land on the window beneath. All other messages are left unhandled.
    /// </summary>
    private static IntPtr CursorWindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WmNcHitTest)
        {
            return IntPtr.Zero;
        }

        handled = true;
        return new IntPtr(HtTransparent);
    }

    /// <summary>
    /// Runs on the UI thread and moves the arrow to the newest recorded point. The pending flag is
    /// cleared first, so a move that arrives during the flush schedules another one.
    /// </summary>
    private void FlushCursorWindowMove()
    {
        Interlocked.Exchange(ref _cursorMovePending, 0);
        if (!_mouseModeActive || _cursorWindowHwnd == IntPtr.Zero)
        {
            return;
        }

        int x = Volatile.Read(ref _lastMouseX);
        int y = Volatile.Read(ref _lastMouseY);
        // 0x0400: no WM_WINDOWPOSCHANGING, 0x4000: asynchronous position change.
        SetWindowPos(
            _cursorWindowHwnd,
            IntPtr.Zero,
            x,
            y,
            0,
            0,
            SwpNoSize | SwpNoZOrder | SwpNoActivate | SwpNoOwnerZOrder | 0x0400u | 0x4000u);

        // Re-releases the cursor clip at most every 250 ms. Example: a clip at tick 1000 skips a
        // flush at 1100 and clips again at 1250 or later.
        long now = Environment.TickCount64;
        if (now - _lastCursorClipMs >= 250)
        {
            _lastCursorClipMs = now;
            ClipCursor(IntPtr.Zero);
        }
    }

    /// <summary>
    /// Clearing the pending flag lets the next mouse mode schedule a flush immediately.
    /// </summary>
    private void HideCursorWindow()
    {
        Interlocked.Exchange(ref _cursorMovePending, 0);
        _cursorWindow?.Hide();
    }

    private void InstallMouseHook()
    {
        if (_mouseHook != IntPtr.Zero)
        {
            return;
        }

        // The delegate is created once and reused, so each mouse event does not allocate a new
        // one.
        _flushCursorMoveAction ??= FlushCursorWindowMove;
        _mouseProc = MouseHookProc;
        _mouseHook = SetWindowsHookEx(WhMouseLl, _mouseProc, GetModuleHandle(null), 0);
        if (_mouseHook == IntPtr.Zero)
        {
            App.Log("OVERLAY", new InvalidOperationException("Mouse hook failed with Win32 error " + Marshal.GetLastWin32Error()));
        }
    }

    private void UninstallMouseHook()
    {
        if (_mouseHook == IntPtr.Zero)
        {
            return;
        }

        UnhookWindowsHookEx(_mouseHook);
        _mouseHook = IntPtr.Zero;
        _mouseProc = null;
    }

    /// <summary>
    /// Records each move and posts at most one flush until that flush runs. Example: 50 moves
    /// before the Dispatcher gets to it produce one flush, at the last point. Mouse input is never
    /// swallowed.
    /// </summary>
    private IntPtr MouseHookProc(int nCode, IntPtr wParam, IntPtr lParam)
    {
        if (nCode >= 0 && _mouseModeActive && wParam.ToInt32() == WmMouseMove)
        {
            // lParam points to an MSLLHOOKSTRUCT whose first two ints are the screen x and y.
            Volatile.Write(ref _lastMouseX, Marshal.ReadInt32(lParam, 0));
            Volatile.Write(ref _lastMouseY, Marshal.ReadInt32(lParam, 4));

            // Exchange returns the old value, so only the call that changes 0 to 1 posts to the
            // Dispatcher.
            if (Interlocked.Exchange(ref _cursorMovePending, 1) == 0 && _flushCursorMoveAction != null)
            {
                _ = Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Input,
                    _flushCursorMoveAction);
            }
        }

        return CallNextHookEx(_mouseHook, nCode, wParam, lParam);
    }

    /// <summary>
    /// Registers the HUD move, nameplate size and video keys as global hotkeys when no keyboard
    /// hook is available. The flag is set only if all nine succeed.
    /// </summary>
    private void RegisterOverlayAdjustHotkeys()
    {
        if (_adjustHotkeysRegistered)
        {
            return;
        }

        // Move keys are registered with Ctrl+Alt (MOD_ALT | MOD_CONTROL).
        var hotkeys = new (int Id, uint Vk, uint Modifiers, string Text)[]
        {
            (HotkeyIdLeft, _hudMoveLeftVk, 3u, _viewModel.HudMoveLeftKeyText),
            (HotkeyIdRight, _hudMoveRightVk, 3u, _viewModel.HudMoveRightKeyText),
            (HotkeyIdUp, _hudMoveUpVk, 3u, _viewModel.HudMoveUpKeyText),
            (HotkeyIdDown, _hudMoveDownVk, 3u, _viewModel.HudMoveDownKeyText),
            (HotkeyIdPageUp, _nameplateSizeUpVirtualKey, ToWin32Modifiers(_nameplateSizeUpModifiers), _nameplateSizeUpKeyText),
            (HotkeyIdPageDown, _nameplateSizeDownVirtualKey, ToWin32Modifiers(_nameplateSizeDownModifiers), _nameplateSizeDownKeyText),
            (HotkeyIdVideoToggle, _videoToggleVirtualKey, ToWin32Modifiers(_videoToggleModifiers), _videoToggleKeyText),
            (HotkeyIdVideoNext, _videoNextVirtualKey, ToWin32Modifiers(_videoNextModifiers), _videoNextKeyText),
            (HotkeyIdVideoPrev, _videoPrevVirtualKey, ToWin32Modifiers(_videoPrevModifiers), _videoPrevKeyText)
        };

        int registeredCount = 0;
        foreach (var hotkey in hotkeys)
        {
            if (RegisterHotkey(hotkey.Id, hotkey.Modifiers, hotkey.Vk))
            {
                registeredCount++;
            }
            else
            {
                // A failure is logged with the key's display text and the saved Win32 error, and
                // the remaining keys are still attempted.
                App.Log("HOTKEY", new InvalidOperationException($"{hotkey.Text} registration failed with Win32 error {_lastHotkeyError}"));
            }
        }

        _adjustHotkeysRegistered = registeredCount == hotkeys.Length;
    }

    /// <summary>
    /// Releases only the nine adjust ids; the toggle hotkeys stay registered. Each id is also
    /// removed from the bookkeeping set, so UnregisterHotkey does not release it again.
    /// </summary>
    private void UnregisterOverlayAdjustHotkeys()
    {
        if (_hwnd != IntPtr.Zero)
        {
            foreach (int id in new[] { HotkeyIdLeft, HotkeyIdRight, HotkeyIdUp, HotkeyIdDown, HotkeyIdPageUp, HotkeyIdPageDown, HotkeyIdVideoToggle, HotkeyIdVideoNext, HotkeyIdVideoPrev })
            {
                UnregisterHotKey(_hwnd, id);
                _registeredHotkeys.Remove(id);
            }
        }

        _adjustHotkeysRegistered = false;
    }

    /// <summary>
    /// Wraps the native call: on success the id is recorded for later release, and on failure the
    /// Win32 error is kept for the caller's log. A zero handle reports error 0.
    /// </summary>
    private bool RegisterHotkey(int id, uint modifiers, uint vk)
    {
        if (_hwnd == IntPtr.Zero)
        {
            _lastHotkeyError = 0;
            return false;
        }

        if (RegisterHotKey(_hwnd, id, modifiers, vk))
        {
            _registeredHotkeys.Add(id);
            return true;
        }

        _lastHotkeyError = Marshal.GetLastWin32Error();
        return false;
    }

    /// <summary>
    /// Handles the two toggle keys through normal WPF key events when this window has focus, with
    /// the same exact modifier match as the hook.
    /// </summary>
    private void LocalHotkeyFallback(object sender, KeyEventArgs e)
    {
        Key telemetryKey = KeyInterop.KeyFromVirtualKey((int)_telemetryKeyVirtualKey);
        if (e.Key == telemetryKey && CurrentKeyModifiers() == _telemetryKeyModifiers)
        {
            ToggleFlightHudOverlay();
            e.Handled = true;
            return;
        }

        if (e.Key == KeyInterop.KeyFromVirtualKey((int)_nameplateKeyVirtualKey)
            && CurrentKeyModifiers() == _nameplateKeyModifiers)
        {
            ToggleVoipOverlay();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Releases every hotkey recorded by RegisterHotkey and resets all three registration flags so
    /// that any of them can be registered again.
    /// </summary>
    private void UnregisterHotkey()
    {
        if (_hwnd != IntPtr.Zero)
        {
            foreach (int id in _registeredHotkeys)
            {
                UnregisterHotKey(_hwnd, id);
            }
        }

        _registeredHotkeys.Clear();
        _f9HotkeyRegistered = false;
        _f10HotkeyRegistered = false;
        _adjustHotkeysRegistered = false;
    }
}
