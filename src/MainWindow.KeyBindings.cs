/*
 * Handles main-window tab transitions and the rebinding of global shortcut keys: net push-to-talk,
 * the overlay mouse hold key, AI push-to-talk, cargo capture and optimize, the flight HUD toggle
 * and the HUD move keys. Each Apply method defaults blank text, trims and upper-cases it, and
 * parses it with PttKeyBinding.TryParse. It then rejects a chord equal to another binding's stored
 * key and modifiers or to any net's PTT, and only then writes the text, virtual key and modifiers
 * into shared fields. Because conflict checks read those fields, the Load methods depend on call
 * order. The Set and Edit handlers suspend the PTT hook and the F9 hook or hotkey, show a modal
 * PttKeyCaptureWindow, apply the result, and restore the previous hook and hotkey state in a
 * finally block.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Input;
using dorvonix.Controls;
using dorvonix.Services;

using dorvonix.Models;
using Velopack;
using Velopack.Sources;

using MouseButton = System.Windows.Input.MouseButton;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace dorvonix;

public partial class MainWindow
{
    /// <summary>
    /// Plays the boot animation for HUD sub-tab 1 when it is picked while main tab 1 is showing.
    /// </summary>
    private void FlightHudTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a bubbling routed event, so selectors nested inside the tabs also
        // reach this handler; ReferenceEquals keeps only FlightHudTabs' own changes, and IsLoaded
        // skips selections made before the window has loaded.
        if (!ReferenceEquals(e.Source, FlightHudTabs) || !IsLoaded)
        {
            return;
        }
        // Both HudTabs and the main tab must be on index 1; selecting elsewhere plays nothing.
        if (MainTabs.SelectedIndex != 1 || HudTabs.SelectedIndex != 1)
        {
            return;
        }
        PlayHudTabBoot(1);
    }

    /// <summary>
    /// Delays leaving main tab 1 or 2 until an exit animation finishes; the tab switch itself
    /// happens in onDone. Two counters guard the delay. Incrementing _hudTabTransitionGen stales
    /// any pending HUD sub-tab transition. The captured gen drops stale callbacks: click tab 0 (gen
    /// becomes 5), then tab 3 before the animation ends (gen 6), and the gen-5 callback returns
    /// early, so only tab 3 is selected.
    /// </summary>
    private void MainTabs_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A null result means the click did not land on a header of one of MainTabs' items, so the
        // click is left to normal handling.
        var clicked = FindDirectTabItemHeader(e.OriginalSource as DependencyObject, MainTabs);
        if (clicked is null || clicked.IsSelected)
        {
            return;
        }
        // IndexFromContainer returns -1 for a container MainTabs did not generate; that case and a
        // click on the current tab fall through untouched.
        var targetIndex = MainTabs.ItemContainerGenerator.IndexFromContainer(clicked);
        if (targetIndex < 0 || targetIndex == MainTabs.SelectedIndex)
        {
            return;
        }
        if (MainTabs.SelectedIndex is not (1 or 2))
        {
            return;   // NET/COMMS: the classic instant switch, no shutdown
        }
        // Marking the event handled stops the TabControl from selecting the clicked tab on
        // mouse-down, so the selection only changes inside onDone.
        e.Handled = true;
        _hudTabTransitionGen++;
        var gen = ++_mainTabTransitionGen;
        Action onDone = () =>
        {
            if (gen != _mainTabTransitionGen)
            {
                return;
            }
            // Items can change while the animation runs, so the index is range-checked again
            // before it is applied.
            if (targetIndex >= 0 && targetIndex < MainTabs.Items.Count)
            {
                MainTabs.SelectedIndex = targetIndex;
            }
        };
        // Tab 1 shuts down whichever HUD sub-tab is showing; tab 2 (the only other case that
        // reaches here) runs the AI panel's holo-out.
        if (MainTabs.SelectedIndex == 1)
        {
            PlayHudTabShutdown(HudTabs.SelectedIndex, onDone);
        }
        else
        {
            AiTabPanel.PlayHoloOut(onDone);
        }
    }

    /// <summary>
    /// Plays the entry half of the transition once a main tab is selected: the HUD boot for the
    /// current sub-tab on tab 1, the holo-in on tab 2. Other tabs get no animation.
    /// </summary>
    private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.Source, MainTabs) || !IsLoaded)
        {
            return;
        }
        if (MainTabs.SelectedIndex == 1)
        {
            PlayHudTabBoot(HudTabs.SelectedIndex);
        }
        else if (MainTabs.SelectedIndex == 2)
        {
            AiTabPanel.PlayHoloIn();
        }
    }

    /// <summary>
    /// Switches the comms view mode back to "COMMS" when either the starmap host or the statistics
    /// pane is visible; otherwise it does nothing.
    /// </summary>
    private void ReturnToNetViewIfNeeded()
    {
        if (CommsStarmapHost.Visibility == System.Windows.Visibility.Visible
            || CommsStatisticsPane.Visibility == System.Windows.Visibility.Visible)
        {
            SetCommsViewMode("COMMS");
        }
    }

    /// <summary>
    /// Copies all five relay fields into the link view model before toggling, so the toggle uses
    /// what is typed now. Only host and port are written back afterwards, so those two boxes show
    /// the values the link holds after the toggle.
    /// </summary>
    private async void LinkToggle_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.Link.Host = RelayHostBox.Text;
        _viewModel.Link.PortText = RelayPortBox.Text;
        _viewModel.Link.Room = RelayRoomBox.Text;
        _viewModel.Link.UserName = RelayUserBox.Text;
        _viewModel.Link.AdminPassword = RelayAdminBox.Password;
        await _viewModel.Link.ToggleAsync();
        RelayHostBox.Text = _viewModel.Link.Host;
        RelayPortBox.Text = _viewModel.Link.PortText;
    }
    /// <summary>
    /// Removes the player bound to the clicked element's DataContext; without net-management
    /// rights, or when the DataContext is not a player, nothing happens.
    /// </summary>
    private void RemovePlayer_Click(object sender, RoutedEventArgs e)
    {
        if (!CanManageNets)
        {
            return;
        }

        if (sender is FrameworkElement element && element.DataContext is VoipPlayerVm player)
        {
            _viewModel.Comms.RemovePlayer(player);
        }
    }

    /// <summary>
    /// Removes a player from the net found among the element's ancestors. Without CanMovePlayers,
    /// users may only remove themselves, and in that case the link is also told that
    /// self-membership in that net ended. With CanMovePlayers, any player can be removed and the
    /// link is not called.
    /// </summary>
    private void RemoveMember_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not VoipPlayerVm player)
        {
            return;
        }
        if (!CanMovePlayers && !player.IsSelf)
        {
            return;
        }

        // The net comes from the nearest ancestor whose DataContext is a VoipNetVm; if none is
        // found, the click is ignored.
        var net = FindAncestorWithDataContext<VoipNetVm>(element);
        if (net is not null)
        {
            _viewModel.Comms.RemoveMember(net, player);
            if (!CanMovePlayers && player.IsSelf)
            {
                _viewModel.Link.SetSelfMembership(net, false);
            }
        }
    }

    /// <summary>
    /// Commits a net rename when the name box loses focus.
    /// </summary>
    private void NetName_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox box || box.DataContext is not VoipNetVm net)
        {
            return;
        }
        // Without rights, or with a blank name, the box is reset to the current net name, so the
        // UI never keeps text that was not applied.
        if (!CanManageNets)
        {
            box.Text = net.Name;
            return;
        }

        if (string.IsNullOrWhiteSpace(box.Text))
        {
            box.Text = net.Name;
            return;
        }

        _viewModel.Comms.RenameNet(net, box.Text);
    }

    /// <summary>
    /// Flips the net's voice-activation flag via the comms view model, using the net bound to the
    /// clicked element.
    /// </summary>
    private void ToggleVoiceActivation_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not VoipNetVm net)
        {
            return;
        }

        _viewModel.Comms.SetVoiceActivation(net, !net.IsVoiceActivated);
    }

    /// <summary>
    /// Captures a new push-to-talk chord for the net bound to the clicked element. The captured
    /// text is stored only if it does not clash with AI push-to-talk.
    /// </summary>
    private void SetPttKey_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.DataContext is not VoipNetVm net)
        {
            return;
        }

        // Stop each low-level hook from swallowing the key combination being
        // captured.
        var wasRegistered = _f9HotkeyRegistered;
        var wasF10Registered = _f10HotkeyRegistered;
        var f9Suspended = _suspendF9Hook;
        var pttSuspended = _suspendPttHook;
        // The PTT hook is always suspended. F9 is suspended through its hook flag when it is
        // hook-based; otherwise the registered hotkeys are released.
        _suspendPttHook = true;
        if (_f9ViaHook)
        {
            _suspendF9Hook = true;
        }
        else
        {
            UnregisterHotkey();
        }
        // The finally block restores hook state on every exit path, including cancel, the conflict
        // message and exceptions.
        try
        {
            var capture = new PttKeyCaptureWindow
            {
                Owner = this
            };
            // ShowDialog returns a nullable bool; false or null (cancel or close) leaves the
            // binding as it was.
            if (capture.ShowDialog() != true)
            {
                return;
            }
            if (capture.Cleared)
            {
                _viewModel.Comms.ClearPttKey(net);
            }
            else if (!string.IsNullOrWhiteSpace(capture.CapturedKey))
            {
                // Only a parseable chord is checked against AI push-to-talk; if TryParse fails,
                // the && short-circuits and the captured text goes to SetPttKey unchanged.
                if (PttKeyBinding.TryParse(capture.CapturedKey, out var newVk, out var newModifiers)
                    && ConflictsWithAiPushToTalkKey(newVk, newModifiers))
                {
                    System.Windows.MessageBox.Show(
                        this,
                        $"That key is used by AI push to talk " +
                        $"({_aiPushToTalkKeyText}). Choose another key for {net.Name}.",
                        "DORNETIA // TALK KEY",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                    return;
                }
                _viewModel.Comms.SetPttKey(net, capture.CapturedKey);
            }
        }
        finally
        {
            // The flags go back to their saved values, not to false, so a suspension that was
            // already active stays active.
            _suspendF9Hook = f9Suspended;
            _suspendPttHook = pttSuspended;

            // With the hook-based F9 there is nothing to re-register, so the flag is simply set.
            // Otherwise F9 is re-registered only if it was registered before, and a failure is
            // logged with the last Win32 error.
            if (_f9ViaHook)
            {
                _f9HotkeyRegistered = true;
            }
            else if (wasRegistered)
            {
                _f9HotkeyRegistered = TryRegisterF9();
                if (!_f9HotkeyRegistered)
                {
                    App.Log("HOTKEY", new InvalidOperationException(_telemetryToggleKeyText + " re-registration failed with Win32 error " + _lastHotkeyError));
                }
            }
            // Restore F10 to its pre-capture state.
            if (!_f9ViaHook && wasF10Registered)
            {
                // F10 is re-registered only on the hotkey path and only if it was registered
                // before capture.
                _f10HotkeyRegistered = TryRegisterF10();
            }
        }
    }

    // ---- OVERLAY MOUSE HOLD KEY -------------------------------------------

    private void LoadMouseHoldKey()
    {
        // Reads the saved mouse hold key. A blank value becomes "END", and an unparseable one
        // falls back to END with no modifiers. No conflict check is made and nothing is saved.
        var stored = string.IsNullOrWhiteSpace(_overlayLayout.MouseHoldKey)
            ? "END"
            : _overlayLayout.MouseHoldKey.Trim().ToUpperInvariant();
        if (!PttKeyBinding.TryParse(stored, out var vk, out var modifiers))
        {
            stored = "END";
            vk = VkEnd;
            modifiers = ModifierKeys.None;
        }
        _mouseHoldKeyText = stored;
        _mouseHoldKeyVirtualKey = vk;
        _mouseHoldKeyModifiers = modifiers;
        _viewModel.MouseHoldKeyText = stored;
    }

    /// <summary>
    /// A conflict needs both parts equal: "CTRL+END" does not clash with "END".
    /// </summary>
    private bool ConflictsWithMouseHoldKey(uint virtualKey, ModifierKeys modifiers)
        => virtualKey == _mouseHoldKeyVirtualKey && modifiers == _mouseHoldKeyModifiers;

    /// <summary>
    /// Validates and applies the overlay mouse hold key and returns whether it was accepted. silent
    /// suppresses the message boxes. It checks, in order: parse, the telemetry key, AI
    /// push-to-talk, the three nameplate keys, then every net PTT. On success the fields and view
    /// model text are always updated, and persist additionally saves the overlay layout.
    /// </summary>
    private bool ApplyMouseHoldKey(string? text, bool persist, bool silent = false)
    {
        var normalized = string.IsNullOrWhiteSpace(text)
            ? "END"
            : text.Trim().ToUpperInvariant();
        if (!PttKeyBinding.TryParse(normalized, out var vk, out var modifiers))
        {
            if (!silent)
            {
                System.Windows.MessageBox.Show(
                    this,
                    "Choose a valid key or key combination for the overlay mouse.",
                    "DORNETIA // MOUSE HOLD KEY",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            return false;
        }

        if (ConflictsWithTelemetryKey(vk, modifiers)
            || ConflictsWithAiPushToTalkKey(vk, modifiers)
            || (vk == _nameplateKeyVirtualKey && modifiers == _nameplateKeyModifiers)
            || (vk == _nameplateSizeUpVirtualKey && modifiers == _nameplateSizeUpModifiers)
            || (vk == _nameplateSizeDownVirtualKey && modifiers == _nameplateSizeDownModifiers))
        {
            if (!silent)
            {
                System.Windows.MessageBox.Show(
                    this,
                    "That key is already used by the overlay or a nameplate shortcut. Choose another key for the mouse.",
                    "DORNETIA // MOUSE HOLD KEY",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            return false;
        }

        // Each net's PTT string is re-parsed here; nets without a key, or with an unparseable one,
        // are skipped.
        foreach (var net in _viewModel.Comms.Nets)
        {
            if (net.HasPttKey
                && PttKeyBinding.TryParse(net.PttKey, out var netVk, out var netModifiers)
                && netVk == vk
                && netModifiers == modifiers)
            {
                if (!silent)
                {
                    System.Windows.MessageBox.Show(
                        this,
                        "That key is already used by " + net.Name + " PTT. Choose another key for the mouse.",
                        "DORNETIA // MOUSE HOLD KEY",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }
                return false;
            }
        }

        // Fields are written only after every check passes, so a rejected chord leaves the
        // previous binding fully in place.
        _mouseHoldKeyText = normalized;
        _mouseHoldKeyVirtualKey = vk;
        _mouseHoldKeyModifiers = modifiers;
        _viewModel.MouseHoldKeyText = normalized;
        if (persist)
        {
            _overlayLayout.MouseHoldKey = normalized;
            OverlayLayoutStore.Save(_overlayLayout);
        }
        return true;
    }

    /// <summary>
    /// Unlike the other capture flows, this one toggles only the hook flags and does not unregister
    /// or re-register any hotkeys.
    /// </summary>
    private void SetMouseHoldKey_Click(object sender, RoutedEventArgs e)
    {
        // Suspend the low-level PTT hook so it cannot swallow the combination
        // being captured; restore all hooks afterwards.
        var f9Suspended = _suspendF9Hook;
        var pttSuspended = _suspendPttHook;
        _suspendPttHook = true;
        if (_f9ViaHook)
        {
            _suspendF9Hook = true;
        }
        try
        {
            var capture = new PttKeyCaptureWindow(
                "DORNETIA // SET MOUSE HOLD KEY",
                "SET MOUSE HOLD KEY",
                "CHOOSE THE KEY TO HOLD FOR THE OVERLAY MOUSE",
                "ESC CANCELS  ·  DELETE RESETS TO END",
                showClear: false,
                allowModifierOnly: false,
                singleKeyOnly: false)
            {
                Owner = this
            };
            if (capture.ShowDialog() != true)
            {
                return;
            }
            // Cleared maps to "END". The return value of ApplyMouseHoldKey is ignored, because any
            // rejection has already been shown in a message box.
            var normalized = capture.Cleared ? "END" : capture.CapturedKey;
            ApplyMouseHoldKey(normalized, persist: true);
        }
        finally
        {
            _suspendF9Hook = f9Suspended;
            _suspendPttHook = pttSuspended;
        }
    }

    private void DefaultMouseHoldKey_Click(object sender, RoutedEventArgs e)
    {
        // Resetting to END still runs every conflict check, so if END clashes with another
        // binding, the message appears and the old key stays.
        ApplyMouseHoldKey("END", persist: true);
    }

    // ---- AI PUSH TO TALK KEY ------------------------------------------------------

    private void LoadAiPushToTalkKey()
    {
        // Loads the saved AI chord silently and falls back to CTRL+ALT+A when it is invalid or
        // clashes. For example, a saved "F9" while the telemetry key is F9 falls back to the
        // default. If the default clashes as well, the second call fails and the fields keep their
        // previous values.
        if (!ApplyAiPushToTalkKey(_viewModel.Ai.PushToTalkKeyText, persist: true, silent: true))
        {
            ApplyAiPushToTalkKey("CTRL+ALT+A", persist: true, silent: true);
        }
    }

    /// <summary>
    /// A conflict needs both the virtual key and the modifiers to match the AI binding.
    /// </summary>
    private bool ConflictsWithAiPushToTalkKey(uint virtualKey, ModifierKeys modifiers)
        => virtualKey == _aiPushToTalkVirtualKey && modifiers == _aiPushToTalkModifiers;

    /// <summary>
    /// Validates and applies the AI push-to-talk chord; blank text means CTRL+ALT+A. It is checked
    /// against the telemetry, mouse hold, both cargo, three nameplate and three video keys, then
    /// against every net PTT. Here persist only writes the text back to the AI view model; no
    /// overlay layout is saved.
    /// </summary>
    private bool ApplyAiPushToTalkKey(string? text, bool persist, bool silent = false)
    {
        var normalized = string.IsNullOrWhiteSpace(text)
            ? "CTRL+ALT+A"
            : text.Trim().ToUpperInvariant();
        if (!PttKeyBinding.TryParse(normalized, out var vk, out var modifiers))
        {
            if (!silent)
            {
                System.Windows.MessageBox.Show(this,
                    "Choose a valid key or key combination for AI push to talk.",
                    "DORNETIA // AI PUSH TO TALK", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return false;
        }

        if (ConflictsWithTelemetryKey(vk, modifiers)
            || ConflictsWithMouseHoldKey(vk, modifiers)
            || (vk == _cargoCaptureVirtualKey && modifiers == _cargoCaptureModifiers)
            || (vk == _cargoOptimizeVirtualKey && modifiers == _cargoOptimizeModifiers)
            || (vk == _nameplateKeyVirtualKey && modifiers == _nameplateKeyModifiers)
            || (vk == _nameplateSizeUpVirtualKey && modifiers == _nameplateSizeUpModifiers)
            || (vk == _nameplateSizeDownVirtualKey && modifiers == _nameplateSizeDownModifiers)
            || (vk == _videoToggleVirtualKey && modifiers == _videoToggleModifiers)
            || (vk == _videoNextVirtualKey && modifiers == _videoNextModifiers)
            || (vk == _videoPrevVirtualKey && modifiers == _videoPrevModifiers))
        {
            if (!silent)
            {
                System.Windows.MessageBox.Show(this,
                    "That key is already used by another overlay shortcut. Choose another key for AI push to talk.",
                    "DORNETIA // AI PUSH TO TALK", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return false;
        }

        // Match each net's configured PTT exactly, including modifiers.
        foreach (var net in _viewModel.Comms.Nets)
        {
            if (net.HasPttKey
                && PttKeyBinding.TryParse(net.PttKey, out var netVk, out var netModifiers)
                && netVk == vk
                && netModifiers == modifiers)
            {
                if (!silent)
                {
                    System.Windows.MessageBox.Show(this,
                        "That key is already used by " + net.Name + " PTT. Choose another key for AI push to talk.",
                        "DORNETIA // AI PUSH TO TALK", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return false;
            }
        }

        // Runtime fields are set on every success, so persist: false changes the active chord
        // without updating the stored setting.
        _aiPushToTalkKeyText = normalized;
        _aiPushToTalkVirtualKey = vk;
        _aiPushToTalkModifiers = modifiers;
        if (persist)
        {
            _viewModel.Ai.PushToTalkKeyText = normalized;
        }
        return true;
    }

    /// <summary>
    /// Captures a new AI push-to-talk chord with the same suspension as the PTT flow. The restore
    /// differs: on the hook path both the F9 and F10 flags are set true, and on the hotkey path the
    /// overlay adjust hotkeys are also re-registered when the overlay is enabled.
    /// </summary>
    private void EditAiPushToTalkKey()
    {
        var wasRegistered = _f9HotkeyRegistered;
        var wasF10Registered = _f10HotkeyRegistered;
        var f9Suspended = _suspendF9Hook;
        var pttSuspended = _suspendPttHook;
        _suspendPttHook = true;
        if (_f9ViaHook)
        {
            _suspendF9Hook = true;
        }
        else
        {
            UnregisterHotkey();
        }

        try
        {
            var capture = new PttKeyCaptureWindow(
                "DORNETIA // SET AI PUSH TO TALK",
                "SET AI PUSH TO TALK",
                "CHOOSE THE KEY TO HOLD FOR AI VOICE INPUT",
                "ESC CANCELS  ·  DELETE RESETS TO CTRL+ALT+A",
                showClear: false,
                allowModifierOnly: false,
                singleKeyOnly: false)
            {
                Owner = this
            };
            if (capture.ShowDialog() != true)
            {
                return;
            }

            // Cleared maps to the default CTRL+ALT+A, which is then validated like any captured
            // chord.
            var key = capture.Cleared ? "CTRL+ALT+A" : capture.CapturedKey;
            ApplyAiPushToTalkKey(key, persist: true);
        }
        finally
        {
            _suspendF9Hook = f9Suspended;
            _suspendPttHook = pttSuspended;
            if (_f9ViaHook)
            {
                _f9HotkeyRegistered = true;
                _f10HotkeyRegistered = true;
            }
            else
            {
                // Each hotkey comes back only if it was registered before capture, so a hotkey
                // that was off stays off.
                if (wasRegistered)
                {
                    _f9HotkeyRegistered = TryRegisterF9();
                }
                if (wasF10Registered)
                {
                    _f10HotkeyRegistered = TryRegisterF10();
                }
                // Keep the configured optional chords aligned with the ordinary
                // hotkeys after a temporary hook suspension.
                if (_overlayEnabled)
                {
                    UnregisterOverlayAdjustHotkeys();
                    RegisterOverlayAdjustHotkeys();
                }
            }
        }
    }

    // Cargo capture / optimize hotkeys, defaulting to CTRL+ALT+C / CTRL+ALT+R.

    private void LoadCargoHotkeys()
    {
        // Fall back to the default whenever the saved string is missing or
        // unparseable.
        if (!ApplyCargoHotkey(_viewModel.Ai.CargoCaptureKeyText, isOptimize: false, persist: true, silent: true))
        {
            // Capture loads before optimize, so the optimize check sees the loaded capture chord.
            // If both were saved as CTRL+ALT+C, capture keeps it and optimize clashes with its
            // sibling and falls back to CTRL+ALT+R.
            ApplyCargoHotkey("CTRL+ALT+C", isOptimize: false, persist: true, silent: true);
        }
        if (!ApplyCargoHotkey(_viewModel.Ai.CargoOptimizeKeyText, isOptimize: true, persist: true, silent: true))
        {
            ApplyCargoHotkey("CTRL+ALT+R", isOptimize: true, persist: true, silent: true);
        }
    }

    /// <summary>
    /// isOptimize chooses the default chord, the dialog title and the action text, and decides
    /// which pair of fields is written. The conflict list also includes the telemetry, mouse hold
    /// and AI chords.
    /// </summary>
    private bool ApplyCargoHotkey(string? text, bool isOptimize, bool persist, bool silent = false)
    {
        var defaultKey = isOptimize ? "CTRL+ALT+R" : "CTRL+ALT+C";
        var title = isOptimize ? "DORNETIA // CARGO OPTIMIZE KEY" : "DORNETIA // CARGO CAPTURE KEY";
        var action = isOptimize ? "cargo route optimization" : "cargo mission capture";
        var normalized = string.IsNullOrWhiteSpace(text) ? defaultKey : text.Trim().ToUpperInvariant();
        if (!PttKeyBinding.TryParse(normalized, out var vk, out var modifiers))
        {
            if (!silent)
            {
                System.Windows.MessageBox.Show(this,
                    "Choose a valid key or key combination for " + action + ".",
                    title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return false;
        }

        // The sibling cargo chord counts too.
        var otherCargoClash = isOptimize
            ? (vk == _cargoCaptureVirtualKey && modifiers == _cargoCaptureModifiers)
            : (vk == _cargoOptimizeVirtualKey && modifiers == _cargoOptimizeModifiers);
        if (ConflictsWithTelemetryKey(vk, modifiers)
            || ConflictsWithMouseHoldKey(vk, modifiers)
            || ConflictsWithAiPushToTalkKey(vk, modifiers)
            || otherCargoClash
            || (vk == _nameplateKeyVirtualKey && modifiers == _nameplateKeyModifiers)
            || (vk == _nameplateSizeUpVirtualKey && modifiers == _nameplateSizeUpModifiers)
            || (vk == _nameplateSizeDownVirtualKey && modifiers == _nameplateSizeDownModifiers)
            || (vk == _videoToggleVirtualKey && modifiers == _videoToggleModifiers)
            || (vk == _videoNextVirtualKey && modifiers == _videoNextModifiers)
            || (vk == _videoPrevVirtualKey && modifiers == _videoPrevModifiers))
        {
            if (!silent)
            {
                System.Windows.MessageBox.Show(this,
                    "That key is already used by another shortcut. Choose another key for " + action + ".",
                    title, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return false;
        }

        // Only the chosen slot's fields change; persist copies the normalized text into the
        // matching AI view-model property.
        if (isOptimize)
        {
            _cargoOptimizeKeyText = normalized;
            _cargoOptimizeVirtualKey = vk;
            _cargoOptimizeModifiers = modifiers;
            if (persist)
            {
                _viewModel.Ai.CargoOptimizeKeyText = normalized;
            }
        }
        else
        {
            _cargoCaptureKeyText = normalized;
            _cargoCaptureVirtualKey = vk;
            _cargoCaptureModifiers = modifiers;
            if (persist)
            {
                _viewModel.Ai.CargoCaptureKeyText = normalized;
            }
        }
        return true;
    }

    /// <summary>
    /// Opens the capture dialog for the cargo capture slot.
    /// </summary>
    private void EditCargoCaptureKey()
    {
        EditCargoHotkey(false);
    }

    /// <summary>
    /// Opens the capture dialog for the cargo optimize slot.
    /// </summary>
    private void EditCargoOptimizeKey()
    {
        EditCargoHotkey(true);
    }

    private void EditCargoHotkey(bool isOptimize)
    {
        // Suspend the hooks while capturing, like the PTT/AI key flows.
        var wasRegistered = _f9HotkeyRegistered;
        var wasF10Registered = _f10HotkeyRegistered;
        var f9Suspended = _suspendF9Hook;
        var pttSuspended = _suspendPttHook;
        _suspendPttHook = true;
        if (_f9ViaHook)
        {
            _suspendF9Hook = true;
        }
        else
        {
            UnregisterHotkey();
        }

        try
        {
            // The default feeds both the dialog hint text and the value used when the capture is
            // cleared, so the two always agree.
            var defaultKey = isOptimize ? "CTRL+ALT+R" : "CTRL+ALT+C";
            var capture = new PttKeyCaptureWindow(
                isOptimize ? "DORNETIA // SET CARGO OPTIMIZE KEY" : "DORNETIA // SET CARGO CAPTURE KEY",
                isOptimize ? "SET CARGO ROUTE OPTIMIZE KEY" : "SET CARGO MISSION CAPTURE KEY",
                isOptimize ? "CHOOSE THE KEY TO OPTIMIZE QUEUED CARGO MISSIONS" : "CHOOSE THE KEY TO CAPTURE A CARGO MISSION SCREENSHOT",
                "ESC CANCELS  ·  DELETE RESETS TO " + defaultKey,
                showClear: false,
                allowModifierOnly: false,
                singleKeyOnly: false)
            {
                Owner = this
            };
            if (capture.ShowDialog() != true)
            {
                return;
            }

            // Cleared becomes that slot's default, which still has to pass ApplyCargoHotkey's
            // conflict checks.
            var key = capture.Cleared ? defaultKey : capture.CapturedKey;
            ApplyCargoHotkey(key, isOptimize, persist: true);
        }
        finally
        {
            // Same restore as the AI flow: saved flags come back, and hotkeys are re-registered
            // only if they were held before.
            _suspendF9Hook = f9Suspended;
            _suspendPttHook = pttSuspended;
            if (_f9ViaHook)
            {
                _f9HotkeyRegistered = true;
                _f10HotkeyRegistered = true;
            }
            else
            {
                if (wasRegistered)
                {
                    _f9HotkeyRegistered = TryRegisterF9();
                }
                if (wasF10Registered)
                {
                    _f10HotkeyRegistered = TryRegisterF10();
                }
                // Keep the cargo chords aligned with the ordinary hotkeys after
                // a temporary hook suspension.
                if (_overlayEnabled)
                {
                    UnregisterOverlayAdjustHotkeys();
                    RegisterOverlayAdjustHotkeys();
                }
            }
        }
    }

    /// <summary>
    /// Loads the flight HUD toggle key. A blank value becomes F9, and an unparseable key, or one
    /// equal to the mouse hold key, falls back to F9 with no modifiers. The mouse hold fields are
    /// read here, so LoadMouseHoldKey must run first for this check to use the loaded value.
    /// </summary>
    private void LoadTelemetryKey()
    {
        var stored = string.IsNullOrWhiteSpace(_overlayLayout.TelemetryToggleKey)
            ? "F9"
            : _overlayLayout.TelemetryToggleKey.Trim().ToUpperInvariant();
        if (!PttKeyBinding.TryParse(stored, out var vk, out var modifiers)
            || ConflictsWithMouseHoldKey(vk, modifiers))
        {
            stored = "F9";
            vk = VkF9;
            modifiers = ModifierKeys.None;
        }
        _telemetryToggleKeyText = stored;
        _telemetryKeyVirtualKey = vk;
        _telemetryKeyModifiers = modifiers;
        _viewModel.TelemetryOverlayKeyText = stored;
    }

    /// <summary>
    /// A conflict with the telemetry key needs both the key and the modifiers to match.
    /// </summary>
    private bool ConflictsWithTelemetryKey(uint virtualKey, ModifierKeys modifiers)
        => virtualKey == _telemetryKeyVirtualKey && modifiers == _telemetryKeyModifiers;

    /// <summary>
    /// Validates and applies the flight HUD toggle key. A parse failure and a clash with the mouse
    /// hold or AI chord share one message naming both reserved keys. Nameplate keys and net PTT
    /// keys are checked next. On success the view model is updated, persist saves the overlay
    /// layout, and with reRegisterHotkeys the F9 hotkey id is re-registered so the new chord takes
    /// effect.
    /// </summary>
    private bool ApplyTelemetryToggleKey(string? text, bool persist, bool reRegisterHotkeys = true, bool silent = false)
    {
        var normalized = string.IsNullOrWhiteSpace(text) ? "F9" : text.Trim().ToUpperInvariant();
        if (!PttKeyBinding.TryParse(normalized, out var vk, out var modifiers)
            || ConflictsWithMouseHoldKey(vk, modifiers)
            || ConflictsWithAiPushToTalkKey(vk, modifiers))
        {
            if (!silent)
            {
                System.Windows.MessageBox.Show(this,
                    _mouseHoldKeyText + " and " + _aiPushToTalkKeyText + " are reserved by the overlay. Choose another key for the flight HUD overlay.",
                    "DORNETIA // FLIGHT HUD OVERLAY KEY", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return false;
        }
        if ((vk == _nameplateKeyVirtualKey && modifiers == _nameplateKeyModifiers) ||
            (vk == _nameplateSizeUpVirtualKey && modifiers == _nameplateSizeUpModifiers) ||
            (vk == _nameplateSizeDownVirtualKey && modifiers == _nameplateSizeDownModifiers))
        {
            if (!silent)
            {
                System.Windows.MessageBox.Show(this,
                    "That key is already used by a nameplate shortcut. Choose another key for the flight HUD overlay.",
                    "DORNETIA // FLIGHT HUD OVERLAY KEY", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return false;
        }
        foreach (var net in _viewModel.Comms.Nets)
        {
            if (net.HasPttKey
                && PttKeyBinding.TryParse(net.PttKey, out var netVk, out var netModifiers)
                && netVk == vk
                && netModifiers == modifiers)
            {
                if (!silent)
                {
                    System.Windows.MessageBox.Show(this,
                        "That key is already used by " + net.Name + " PTT. Choose another key for the flight HUD overlay.",
                        "DORNETIA // FLIGHT HUD OVERLAY KEY", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                return false;
            }
        }
        _telemetryToggleKeyText = normalized;
        _telemetryKeyVirtualKey = vk;
        _telemetryKeyModifiers = modifiers;
        _viewModel.TelemetryOverlayKeyText = normalized;
        if (persist)
        {
            _overlayLayout.TelemetryToggleKey = normalized;
            OverlayLayoutStore.Save(_overlayLayout);
        }
        // Re-registration applies only when F9 is a registered hotkey rather than a hook, and only
        // once the window has a handle (_hwnd is non-zero).
        if (reRegisterHotkeys && !_f9ViaHook && _hwnd != IntPtr.Zero)
        {
            UnregisterHotkeyFor(HotkeyIdF9);
            _f9HotkeyRegistered = TryRegisterF9();
        }
        return true;
    }

    /// <summary>
    /// Captures a new flight HUD key.
    /// </summary>
    private void SetTelemetryKey_Click(object sender, RoutedEventArgs e)
    {
        var wasRegistered = _f9HotkeyRegistered;
        var wasF10Registered = _f10HotkeyRegistered;
        var f9Suspended = _suspendF9Hook;
        var pttSuspended = _suspendPttHook;
        _suspendPttHook = true;
        if (_f9ViaHook)
        {
            _suspendF9Hook = true;
        }
        else
        {
            UnregisterHotkey();
        }

        try
        {
            var capture = new PttKeyCaptureWindow(
                "DORNETIA // SET FLIGHT HUD KEY",
                "SET FLIGHT HUD KEY",
                "CHOOSE THE GLOBAL KEY TO TOGGLE THE FLIGHT HUD OVERLAY",
                "ESC CANCELS  ·  DELETE RESETS TO F9",
                showClear: false,
                allowModifierOnly: false,
                singleKeyOnly: false)
            {
                Owner = this
            };
            if (capture.ShowDialog() != true)
            {
                return;
            }

            var key = capture.Cleared ? "F9" : capture.CapturedKey;
            // reRegisterHotkeys is false because the finally block below re-registers F9 itself.
            // If F9 was not registered before capture, the new chord stays unregistered too.
            ApplyTelemetryToggleKey(key, persist: true, reRegisterHotkeys: false);
        }
        finally
        {
            _suspendF9Hook = f9Suspended;
            _suspendPttHook = pttSuspended;
            if (_f9ViaHook)
            {
                _f9HotkeyRegistered = true;
                _f10HotkeyRegistered = true;
            }
            else
            {
                if (wasRegistered)
                {
                    _f9HotkeyRegistered = TryRegisterF9();
                }
                if (wasF10Registered)
                {
                    _f10HotkeyRegistered = TryRegisterF10();
                }
                // Keep the optional nudge/resize chords aligned with the ordinary
                // hotkeys after a temporary hook suspension.
                if (_overlayEnabled)
                {
                    UnregisterOverlayAdjustHotkeys();
                    RegisterOverlayAdjustHotkeys();
                }
            }
        }
    }

    private void DefaultTelemetryKey_Click(object sender, RoutedEventArgs e)
    {
        // Here no hooks are suspended, so the default reRegisterHotkeys: true re-registers F9
        // immediately.
        ApplyTelemetryToggleKey("F9", persist: true);
    }

    /// <summary>
    /// Sets both flight HUD opacities to 0.0 through the view model.
    /// </summary>
    private void ResetFlightHudOpacity_Click(object? sender, RoutedEventArgs e)
    {
        _viewModel.FlightHudBackgroundOpacity = 0.0;
        _viewModel.FlightHudLineOpacity = 0.0;
    }

    /// <summary>
    /// Resets the current preset's layout and moves the HUD body back to offset 0,0. The zero
    /// offset is saved so the next load also starts there.
    /// </summary>
    private void ResetFlightHudLayout_Click(object? sender, RoutedEventArgs e)
    {
        FlightHudOverlayPanel.ResetCurrentPreset();
        FlightHudOverlayOffset.X = 0.0;
        FlightHudOverlayOffset.Y = 0.0;
        SettingsStore.SaveFlightHudOverlayOffset(0.0, 0.0);
    }

    private void ShowEssentialsFlightHudPreset_Click(object? sender, RoutedEventArgs e)
    {
        // Selects the essentials flight HUD preset through the view model.
        _viewModel.FlightHudEssentialsPreset = true;
    }

    private void ShowFullFlightHudPreset_Click(object? sender, RoutedEventArgs e)
    {
        // Selects the full flight HUD preset by clearing the essentials flag.
        _viewModel.FlightHudEssentialsPreset = false;
    }

    private void LoadHudMoveKeysAndOffset()
    {
        // Re-apply the persisted offset onto FlightHudOverlayOffset so the
        // HUD body restarts where it was last moved.
        var (storedX, storedY) = SettingsStore.LoadFlightHudOverlayOffset();
        FlightHudOverlayOffset.X = storedX;
        FlightHudOverlayOffset.Y = storedY;

        // The five move keys come straight from the settings store, so they are applied silently
        // and without persisting, which would only write back what was just read.
        var (hold, up, down, left, right) = SettingsStore.LoadHudMoveKeys();
        ApplyHudMoveKey(HudMoveKeySlot.Hold, hold, persist: false, silent: true);
        ApplyHudMoveKey(HudMoveKeySlot.Up, up, persist: false, silent: true);
        ApplyHudMoveKey(HudMoveKeySlot.Down, down, persist: false, silent: true);
        ApplyHudMoveKey(HudMoveKeySlot.Left, left, persist: false, silent: true);
        ApplyHudMoveKey(HudMoveKeySlot.Right, right, persist: false, silent: true);
    }
}
