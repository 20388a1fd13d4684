/*
 * Handles the window's keyboard settings and the overlay's telemetry cell settings: it validates,
 * captures, stores and persists the HUD move keys, the nameplate toggle and size keys, and the
 * video feed hotkeys. It also keeps the layout's AddedCells and HiddenCells lists, the view-model
 * rows and the visible overlay cells in step. Each capture method follows the same pattern. It
 * saves the F9/F10 registration and hook-suspend state, then suspends the push-to-talk hook. It
 * also suspends the F9 hook or unregisters the hotkey. After that it shows a modal key-capture
 * dialog and passes the result to the matching Apply method. In a finally block it restores the
 * saved state, so a cancelled or failed capture leaves the global hotkeys as they were.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using dorvonix.Services;
using System.Windows.Media.Animation;
using dorvonix.Models;

namespace dorvonix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Validates the key text for one HUD move slot, stores its virtual key in the matching field
    /// and its label in the view model, and saves all five labels when persist is true. It returns
    /// false when the key is rejected. The silent flag suppresses every warning dialog.
    /// </summary>
    private bool ApplyHudMoveKey(HudMoveKeySlot slot, string text, bool persist, bool silent = false)
    {
        // Each slot has a default label and virtual key, used for blank input and as the parse
        // fallback; any slot not listed explicitly takes the Right defaults.
        var (defaultLabel, defaultVk) = slot switch
        {
            HudMoveKeySlot.Hold => ("ALTGR", VkRMenu),
            HudMoveKeySlot.Up => ("UP", VkUp),
            HudMoveKeySlot.Down => ("DOWN", VkDown),
            HudMoveKeySlot.Left => ("LEFT", VkLeft),
            _ => ("RIGHT", VkRight)
        };

        // Blank or null text means the slot's default, so an empty capture resets the slot rather
        // than failing.
        var clean = string.IsNullOrWhiteSpace(text) ? defaultLabel : text.Trim().ToUpperInvariant();
        if (!PttKeyBinding.TryParse(clean, out var vk, out var mod))
        {
            // The parse failure is reported and rejected only for a visible, persisting call. For
            // load-time or silent calls the slot quietly falls back to its default key with no
            // modifiers, so a corrupt stored value cannot leave the slot unbound.
            if (persist && !silent)
            {
                MessageBox.Show(this, "Choose a valid key for HUD movement.", "DORNETIA // HUD MOVE KEYS", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            clean = defaultLabel;
            vk = defaultVk;
            mod = ModifierKeys.None;
        }

        // Only the Hold slot may carry modifiers. The direction keys must be bare keys because the
        // Hold key already acts as their modifier.
        if (slot != HudMoveKeySlot.Hold && mod != ModifierKeys.None)
        {
            if (!silent)
                MessageBox.Show(this, "Choose a single direction key without modifiers (the Hold key acts as the modifier).", "DORNETIA // HUD MOVE KEYS", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // The duplicate check compares virtual keys only, ignoring modifiers. For example, setting
        // Up to "LEFT" is rejected while Left still holds VkLeft, but re-applying Up's own current
        // key passes because the slot being set is excluded.
        var duplicates = new[]
        {
            (HudMoveKeySlot.Hold, _hudMoveHoldVk),
            (HudMoveKeySlot.Up, _hudMoveUpVk),
            (HudMoveKeySlot.Down, _hudMoveDownVk),
            (HudMoveKeySlot.Left, _hudMoveLeftVk),
            (HudMoveKeySlot.Right, _hudMoveRightVk)
        };
        if (duplicates.Any(pair => pair.Item1 != slot && pair.Item2 == vk))
        {
            if (!silent)
                MessageBox.Show(this, clean + " is already assigned to another HUD move action.", "DORNETIA // HUD MOVE KEYS", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // The Hold slot is the only one whose modifiers are stored; the direction slots keep only
        // a virtual key.
        switch (slot)
        {
            case HudMoveKeySlot.Hold:
                _hudMoveHoldVk = vk;
                _hudMoveHoldModifiers = mod;
                _viewModel.HudMoveHoldKeyText = clean;
                break;
            case HudMoveKeySlot.Up:
                _hudMoveUpVk = vk;
                _viewModel.HudMoveUpKeyText = clean;
                break;
            case HudMoveKeySlot.Down:
                _hudMoveDownVk = vk;
                _viewModel.HudMoveDownKeyText = clean;
                break;
            case HudMoveKeySlot.Left:
                _hudMoveLeftVk = vk;
                _viewModel.HudMoveLeftKeyText = clean;
                break;
            case HudMoveKeySlot.Right:
                _hudMoveRightVk = vk;
                _viewModel.HudMoveRightKeyText = clean;
                break;
        }

        // The labels are saved from the view model, not from the local variables, so the other
        // four slots are written with their current values alongside the one just changed.
        if (persist)
        {
            SettingsStore.SaveHudMoveKeys(
                _viewModel.HudMoveHoldKeyText,
                _viewModel.HudMoveUpKeyText,
                _viewModel.HudMoveDownKeyText,
                _viewModel.HudMoveLeftKeyText,
                _viewModel.HudMoveRightKeyText);
        }

        return true;
    }

    /// <summary>
    /// Opens the capture dialog for one HUD move slot and applies the result with persist set, so
    /// an invalid or duplicate key shows a warning and leaves the old binding in place. The
    /// allowModifierOnly flag is passed through to the dialog; the Hold handler enables it.
    /// </summary>
    private void CaptureHudMoveKey(HudMoveKeySlot slot, string header, string subtitle, string defaultKey, bool allowModifierOnly)
    {
        // These values are snapshotted before anything is changed, because the finally block needs
        // the pre-capture state to decide what to restore.
        var wasF9Registered = _f9HotkeyRegistered;
        var wasF10Registered = _f10HotkeyRegistered;
        var suspendF9 = _suspendF9Hook;
        var suspendPtt = _suspendPttHook;
        // The hooks are suspended so that the key pressed inside the dialog is not also acted on
        // as a live shortcut while it is being captured.
        _suspendPttHook = true;
        if (_f9ViaHook) _suspendF9Hook = true;
        else UnregisterHotkey();
        try
        {
            var capture = new PttKeyCaptureWindow(
                "DORNETIA // " + header,
                header,
                subtitle,
                "ESC CANCELS  ·  DELETE RESETS TO " + defaultKey,
                false,
                allowModifierOnly,
                true)
            { Owner = this };

            // A cancelled dialog returns here, but the finally block still runs and restores the
            // hotkeys.
            if (capture.ShowDialog() != true)
                return;

            // Delete in the dialog sets Cleared, which maps to the slot's default label. Otherwise
            // the captured text is taken as non-null after a true dialog result.
            var next = capture.Cleared ? defaultKey : capture.CapturedKey!;
            ApplyHudMoveKey(slot, next, persist: true);
        }
        finally
        {
            _suspendF9Hook = suspendF9;
            _suspendPttHook = suspendPtt;

            // In hook mode no RegisterHotKey registration was dropped, so the flags are simply set
            // to true. In hotkey mode F9 and F10 are re-registered only if they were registered
            // before the capture. The overlay adjust hotkeys are then rebuilt, because a changed
            // binding may alter which keys they claim.
            if (_f9ViaHook)
            {
                _f9HotkeyRegistered = true;
                _f10HotkeyRegistered = true;
            }
            else
            {
                if (wasF9Registered)
                    _f9HotkeyRegistered = TryRegisterF9();

                if (wasF10Registered)
                    _f10HotkeyRegistered = TryRegisterF10();

                if (_overlayEnabled)
                {
                    UnregisterOverlayAdjustHotkeys();
                    RegisterOverlayAdjustHotkeys();
                }
            }
        }
    }

    private void SetHudMoveHoldKey_Click(object sender, RoutedEventArgs e)
    {
        CaptureHudMoveKey(HudMoveKeySlot.Hold, "SET HUD MOVE HOLD KEY",
            "CHOOSE THE KEY TO HOLD WHILE MOVING THE HUD", "ALTGR", allowModifierOnly: true);
    }

    private void SetHudMoveUpKey_Click(object sender, RoutedEventArgs e)
    {
        CaptureHudMoveKey(HudMoveKeySlot.Up, "SET HUD MOVE UP KEY",
            "CHOOSE THE KEY TO MOVE THE HUD UP", "UP", allowModifierOnly: false);
    }

    private void SetHudMoveDownKey_Click(object sender, RoutedEventArgs e)
    {
        CaptureHudMoveKey(HudMoveKeySlot.Down, "SET HUD MOVE DOWN KEY",
            "CHOOSE THE KEY TO MOVE THE HUD DOWN", "DOWN", allowModifierOnly: false);
    }

    private void SetHudMoveLeftKey_Click(object sender, RoutedEventArgs e)
    {
        CaptureHudMoveKey(HudMoveKeySlot.Left, "SET HUD MOVE LEFT KEY",
            "CHOOSE THE KEY TO MOVE THE HUD LEFT", "LEFT", allowModifierOnly: false);
    }

    private void SetHudMoveRightKey_Click(object sender, RoutedEventArgs e)
    {
        CaptureHudMoveKey(HudMoveKeySlot.Right, "SET HUD MOVE RIGHT KEY",
            "CHOOSE THE KEY TO MOVE THE HUD RIGHT", "RIGHT", allowModifierOnly: false);
    }

    /// <summary>
    /// Restores all five defaults directly and saves them. This skips ApplyHudMoveKey's validation,
    /// because the default set has no duplicates.
    /// </summary>
    private void ResetHudMoveKeys_Click(object sender, RoutedEventArgs e)
    {
        _hudMoveHoldVk = VkRMenu;
        _hudMoveHoldModifiers = ModifierKeys.None;
        _viewModel.HudMoveHoldKeyText = "ALTGR";
        _hudMoveUpVk = VkUp;
        _viewModel.HudMoveUpKeyText = "UP";
        _hudMoveDownVk = VkDown;
        _viewModel.HudMoveDownKeyText = "DOWN";
        _hudMoveLeftVk = VkLeft;
        _viewModel.HudMoveLeftKeyText = "LEFT";
        _hudMoveRightVk = VkRight;
        _viewModel.HudMoveRightKeyText = "RIGHT";
        SettingsStore.SaveHudMoveKeys("ALTGR", "UP", "DOWN", "LEFT", "RIGHT");
    }

    /// <summary>
    /// Sets up the overlay value rows from the saved layout: null cell lists become empty lists,
    /// and each row's visibility and audio state are read from the layout and the view model.
    /// </summary>
    private void InitializeOverlayValueSettings()
    {
        _overlayLayout.HiddenCells ??= [];
        _overlayLayout.AddedCells ??= [];

        foreach (var row in _viewModel.OverlayValues)
        {
            // ShowOnOverlay and AudioEnabled are assigned before the PropertyChanged handler is
            // attached. Because of this, initialising a row does not trigger a layout save or an
            // audio update.
            row.ShowOnOverlay = !_overlayLayout.HiddenCells.Contains(row.Key);
            row.AudioEnabled = _viewModel.IsOverlayAudioEnabled(row.Key);
            row.PropertyChanged += OverlayValueRow_PropertyChanged;
            // Rows whose key is in AddedCells are put back into the view model's added list, in
            // the order of OverlayValues.
            if (_overlayLayout.AddedCells.Contains(row.Key))
                _viewModel.AddOverlayValue(row);
        }

        // Each audio rule is watched so that enabling or disabling it can refresh the AudioEnabled
        // state of the rows that depend on it.
        foreach (var rule in _viewModel.AudioRules)
            rule.PropertyChanged += AudioRule_PropertyChanged;

        ApplyOverlayCellVisibility();
    }

    /// <summary>
    /// Reacts to a row's checkbox changes. A ShowOnOverlay change updates HiddenCells, refreshes
    /// the cells and saves the layout. An AudioEnabled change is forwarded to the view model unless
    /// AudioRule_PropertyChanged is the one setting it.
    /// </summary>
    private void OverlayValueRow_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not OverlayValueRowVm row)
            return;

        if (e.PropertyName == nameof(OverlayValueRowVm.ShowOnOverlay))
        {
            _overlayLayout.HiddenCells ??= [];
            if (row.ShowOnOverlay)
                _overlayLayout.HiddenCells.Remove(row.Key);
            else
                _overlayLayout.HiddenCells.Add(row.Key);

            ApplyOverlayCellVisibility();
            SaveTelemetryLayout();
        }
        else if (e.PropertyName == nameof(OverlayValueRowVm.AudioEnabled) && !_syncingOverlayAudio)
        {
            _viewModel.SetOverlayAudio(row);
        }
    }

    /// <summary>
    /// When a rule's Enabled flag changes, every row that lists the rule's id (compared
    /// case-insensitively) has its AudioEnabled value recomputed. The HUD audio view is then
    /// refreshed.
    /// </summary>
    private void AudioRule_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AudioRuleVm.Enabled) || sender is not AudioRuleVm rule)
            return;

        // The flag is cleared in finally, so an exception during the loop cannot leave per-row
        // audio toggles permanently ignored.
        _syncingOverlayAudio = true;
        try
        {
            foreach (var row in _viewModel.OverlayValues)
            {
                if (row.AudioRuleIds.Any(id => id.Equals(rule.Id, StringComparison.OrdinalIgnoreCase)))
                    row.AudioEnabled = _viewModel.IsOverlayAudioEnabled(row.Key);
            }
        }
        finally
        {
            _syncingOverlayAudio = false;
        }

        _viewModel.HudAudio.Refresh();
    }

    /// <summary>
    /// Shows a telemetry cell only when its key is both added and not hidden. Either list may be
    /// null, and a null list is treated as empty.
    /// </summary>
    private void ApplyOverlayCellVisibility()
    {
        var addedCells = _overlayLayout.AddedCells ?? [];
        var hiddenCells = _overlayLayout.HiddenCells ?? [];

        foreach (var element in EnumerateCellElements())
        {
            // Every element from EnumerateCellElements is expected to carry a string Tag starting
            // with "cell:". The key is the rest of the tag, so the tag "cell:abc" gives the key
            // "abc".
            var key = ((string)element.Tag).Substring("cell:".Length);
            element.Visibility = addedCells.Contains(key) && !hiddenCells.Contains(key)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Opens the telemetry picker with the currently added keys (or an empty list) and applies its
    /// selection only when the dialog is confirmed.
    /// </summary>
    private void AddTelemetry_Click(object sender, RoutedEventArgs e)
    {
        var picker = new TelemetryPickerWindow(_overlayLayout.AddedCells ?? [])
        {
            Owner = this
        };

        if (picker.ShowDialog() != true)
            return;

        ApplyTelemetrySelection(picker.SelectedKeys);
    }

    /// <summary>
    /// Rebuilds the added-telemetry state from the picker's selection. Keys are matched
    /// case-insensitively, and selected keys that match no row in OverlayValues are ignored.
    /// </summary>
    private void ApplyTelemetrySelection(IEnumerable<string> keys)
    {
        var selected = new HashSet<string>(keys, StringComparer.OrdinalIgnoreCase);
        _overlayLayout.AddedCells ??= [];
        _overlayLayout.HiddenCells ??= [];

        // The added list is cleared and refilled in OverlayValues order, so its order follows the
        // master list and not the order in which keys were picked.
        _viewModel.AddedOverlayValues.Clear();
        foreach (var row in _viewModel.OverlayValues)
        {
            // A row left out of the selection is dropped from AddedCells. Its HiddenCells entry is
            // kept.
            if (!selected.Contains(row.Key))
            {
                _overlayLayout.AddedCells.Remove(row.Key);
                continue;
            }

            var wasCustom = _overlayLayout.AddedCells.Contains(row.Key);
            _overlayLayout.AddedCells.Add(row.Key);
            // Only a newly added row is forced visible. A row that was already added keeps its
            // current ShowOnOverlay choice. Setting ShowOnOverlay here also raises the row's
            // PropertyChanged handler, which refreshes and saves on its own.
            if (!wasCustom)
            {
                _overlayLayout.HiddenCells.Remove(row.Key);
                row.ShowOnOverlay = true;
            }

            _viewModel.AddOverlayValue(row);
        }

        ApplyOverlayCellVisibility();
        SaveTelemetryLayout();
    }

    /// <summary>
    /// The row to remove comes from the DataContext of the element that raised the click. Clicks
    /// from elements without an OverlayValueRowVm context are ignored.
    /// </summary>
    private void RemoveTelemetry_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not OverlayValueRowVm row)
            return;

        _viewModel.RemoveOverlayValue(row);
        // HiddenCells is left unchanged. If the row is picked again later, ApplyTelemetrySelection
        // treats it as new and clears the hidden state.
        _overlayLayout.AddedCells.Remove(row.Key);
        ApplyOverlayCellVisibility();
        SaveTelemetryLayout();
    }

    private void ResetTelemetryTuning_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not OverlayValueRowVm row)
            return;

        _viewModel.ResetOverlaySettings(row);
    }

    /// <summary>
    /// Loads the stored nameplate toggle key at startup. If the key is unparsable or clashes with
    /// the telemetry or mouse-hold key, it falls back to F10 in memory only and is not written
    /// back.
    /// </summary>
    private void LoadNameplateKey()
    {
        var text = _viewModel.Comms.NameplateToggleKey;
        if (!PttKeyBinding.TryParse(text, out var vk, out var mod) || ConflictsWithTelemetryKey(vk, mod) || ConflictsWithMouseHoldKey(vk, mod))
        {
            _nameplateToggleKeyText = "F10";
            _nameplateKeyVirtualKey = VkF10;
            _nameplateKeyModifiers = ModifierKeys.None;
            return;
        }

        _nameplateToggleKeyText = text.Trim().ToUpperInvariant();
        _nameplateKeyVirtualKey = vk;
        _nameplateKeyModifiers = mod;
    }

    /// <summary>
    /// Validates and applies the nameplate toggle key. It returns false, and changes no state, if
    /// the key clashes with a reserved overlay key, a nameplate size key or any net's PTT binding.
    /// </summary>
    private bool ApplyNameplateToggleKey(string text, bool persist, bool reRegisterHotkeys = true, bool silent = false)
    {
        var clean = string.IsNullOrWhiteSpace(text) ? "F10" : text.Trim().ToUpperInvariant();

        if (!PttKeyBinding.TryParse(clean, out var vk, out var mod) || ConflictsWithTelemetryKey(vk, mod) || ConflictsWithMouseHoldKey(vk, mod) || ConflictsWithAiPushToTalkKey(vk, mod))
        {
            if (!silent)
                MessageBox.Show(this, $"{_telemetryToggleKeyText}, {_mouseHoldKeyText} and {_aiPushToTalkKeyText} are reserved by the overlay. " +
                    "Choose another key for the nameplate.", "DORNETIA // NAMEPLATE KEY", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // The size-key check compares virtual keys only. For example, PAGEUP is rejected here even
        // without the size key's CTRL+ALT modifiers.
        if (vk == _nameplateSizeUpVirtualKey || vk == _nameplateSizeDownVirtualKey)
        {
            if (!silent)
                MessageBox.Show(this, "That key is already used by a nameplate size shortcut. Choose another key.",
                    "DORNETIA // NAMEPLATE KEY", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Unlike the size-key check, a net PTT clash needs both the virtual key and the modifiers
        // to match. Nets without a PTT key, or with an unparsable one, are skipped.
        foreach (var net in _viewModel.Comms.Nets)
        {
            if (net.HasPttKey && PttKeyBinding.TryParse(net.PttKey, out var netVk, out var netMod) && netVk == vk && netMod == mod)
            {
                if (!silent)
                    MessageBox.Show(this, "That key is already used by " + net.Name + " PTT. Choose another key for the nameplate.",
                        "DORNETIA // NAMEPLATE KEY", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        _nameplateToggleKeyText = clean;
        _nameplateKeyVirtualKey = vk;
        _nameplateKeyModifiers = mod;

        if (persist)
            _viewModel.Comms.NameplateToggleKey = clean;

        // The F10 hotkey slot is re-registered immediately only in RegisterHotKey mode and only
        // once the window handle exists. Before that, or in hook mode, nothing is registered at
        // this point.
        if (reRegisterHotkeys && !_f9ViaHook && _hwnd != nint.Zero)
        {
            UnregisterHotkeyFor(HotkeyIdF10);
            _f10HotkeyRegistered = TryRegisterF10();
        }

        return true;
    }

    /// <summary>
    /// Captures a new nameplate toggle key with the same suspend and restore pattern as the HUD key
    /// capture. Unlike that capture, it does not rebuild the overlay adjust hotkeys afterwards.
    /// </summary>
    private void SetNameplateKey_Click(object sender, RoutedEventArgs e)
    {
        var wasF9Registered = _f9HotkeyRegistered;
        var wasF10Registered = _f10HotkeyRegistered;
        var suspendF9 = _suspendF9Hook;
        var suspendPtt = _suspendPttHook;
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
                "DORNETIA // SET NAMEPLATE KEY",
                "SET NAMEPLATE KEY",
                "CHOOSE THE GLOBAL KEY TO TOGGLE THE NAMEPLATE",
                "ESC CANCELS  ·  DELETE RESETS TO F10",
                false,
                false,
                false)
            { Owner = this };

            if (capture.ShowDialog() != true)
                return;

            var next = capture.Cleared ? "F10" : capture.CapturedKey!;
            // reRegisterHotkeys is false here because the finally block below already re-registers
            // F10 when it was registered before the capture.
            ApplyNameplateToggleKey(next, persist: true, reRegisterHotkeys: false);
        }
        finally
        {
            _suspendF9Hook = suspendF9;
            _suspendPttHook = suspendPtt;

            if (_f9ViaHook)
            {
                _f9HotkeyRegistered = true;
                _f10HotkeyRegistered = true;
            }
            else
            {
                if (wasF9Registered)
                    _f9HotkeyRegistered = TryRegisterF9();

                if (wasF10Registered)
                    _f10HotkeyRegistered = TryRegisterF10();
            }
        }
    }

    /// <summary>
    /// Resetting goes through full validation, so F10 is refused if a reserved key or a net PTT
    /// binding currently uses it.
    /// </summary>
    private void DefaultNameplateKey_Click(object sender, RoutedEventArgs e)
    {
        ApplyNameplateToggleKey("F10", persist: true, reRegisterHotkeys: true);
    }

    /// <summary>
    /// Loads both size keys, each with a CTRL+ALT+PAGEUP or CTRL+ALT+PAGEDOWN default. The results
    /// are written straight into the key text, virtual key and modifier fields through out
    /// parameters.
    /// </summary>
    private void LoadNameplateSizeKeys()
    {
        LoadSizeKey(_viewModel.Comms.NameplateSizeUpKey, "CTRL+ALT+PAGEUP", VkPageUp, ModifierKeys.Control | ModifierKeys.Alt,
            out _nameplateSizeUpKeyText, out _nameplateSizeUpVirtualKey, out _nameplateSizeUpModifiers);
        LoadSizeKey(_viewModel.Comms.NameplateSizeDownKey, "CTRL+ALT+PAGEDOWN", VkPageDown, ModifierKeys.Control | ModifierKeys.Alt,
            out _nameplateSizeDownKeyText, out _nameplateSizeDownVirtualKey, out _nameplateSizeDownModifiers);
    }

    /// <summary>
    /// Uses a three-level fallback: the stored text, then the parsed fallback text, then the
    /// hard-coded fallback key and modifiers if even the fallback text fails to parse. Fallbacks
    /// are not persisted.
    /// </summary>
    private void LoadSizeKey(string text, string fallbackText, uint fallbackVirtualKey, ModifierKeys fallbackModifiers,
        out string clean, out uint virtualKey, out ModifierKeys modifiers)
    {
        clean = string.IsNullOrWhiteSpace(text) ? fallbackText : text.Trim().ToUpperInvariant();
        if (!PttKeyBinding.TryParse(clean, out virtualKey, out modifiers)
            || ConflictsWithTelemetryKey(virtualKey, modifiers)
            || ConflictsWithMouseHoldKey(virtualKey, modifiers))
        {
            clean = fallbackText;
            if (!PttKeyBinding.TryParse(clean, out virtualKey, out modifiers))
            {
                virtualKey = fallbackVirtualKey;
                modifiers = fallbackModifiers;
            }
        }
    }

    private void SetNameplateSizeUpKey_Click(object sender, RoutedEventArgs e) => CaptureNameplateSizeKey(up: true);

    private void SetNameplateSizeDownKey_Click(object sender, RoutedEventArgs e) => CaptureNameplateSizeKey(up: false);

    /// <summary>
    /// Captures a new nameplate size key for the up or down direction. Afterwards it restores
    /// F9/F10 and, in hotkey mode with the overlay enabled, rebuilds the adjust hotkeys so the new
    /// size key takes effect.
    /// </summary>
    private void CaptureNameplateSizeKey(bool up)
    {
        var wasF9Registered = _f9HotkeyRegistered;
        var wasF10Registered = _f10HotkeyRegistered;
        var suspendF9 = _suspendF9Hook;
        var suspendPtt = _suspendPttHook;
        _suspendPttHook = true;
        if (_f9ViaHook)
            _suspendF9Hook = true;
        else
            UnregisterHotkey();

        var defaultText = up ? "CTRL+ALT+PAGEUP" : "CTRL+ALT+PAGEDOWN";
        try
        {
            var capture = new PttKeyCaptureWindow(
                up ? "DORNETIA // SET NAMEPLATE SIZE UP" : "DORNETIA // SET NAMEPLATE SIZE DOWN",
                up ? "SET NAMEPLATE SIZE UP" : "SET NAMEPLATE SIZE DOWN",
                up ? "CHOOSE THE GLOBAL KEY TO ENLARGE THE NAMEPLATE" : "CHOOSE THE GLOBAL KEY TO SHRINK THE NAMEPLATE",
                "ESC CANCELS  ·  DELETE RESETS TO " + defaultText,
                false,
                false,
                false)
            { Owner = this };

            if (capture.ShowDialog() != true)
                return;

            var next = capture.Cleared ? defaultText : capture.CapturedKey!;
            ApplyNameplateSizeKey(up, next, persist: true, reRegisterHotkeys: false, silent: false);
        }
        finally
        {
            _suspendF9Hook = suspendF9;
            _suspendPttHook = suspendPtt;
            if (_f9ViaHook)
            {
                _f9HotkeyRegistered = true;
                _f10HotkeyRegistered = true;
            }
            else
            {
                if (wasF9Registered) _f9HotkeyRegistered = TryRegisterF9();
                if (wasF10Registered) _f10HotkeyRegistered = TryRegisterF10();

                if (_overlayEnabled)
                {
                    UnregisterOverlayAdjustHotkeys();
                    RegisterOverlayAdjustHotkeys();
                }
            }
        }
    }

    /// <summary>
    /// Validates and stores one nameplate size key. It applies the same reserved-key and net PTT
    /// checks as the toggle key, and it also refuses the nameplate toggle key and the opposite size
    /// key.
    /// </summary>
    private bool ApplyNameplateSizeKey(bool up, string text, bool persist, bool reRegisterHotkeys = true, bool silent = false)
    {
        var defaultText = up ? "CTRL+ALT+PAGEUP" : "CTRL+ALT+PAGEDOWN";
        var clean = string.IsNullOrWhiteSpace(text) ? defaultText : text.Trim().ToUpperInvariant();
        if (!PttKeyBinding.TryParse(clean, out var vk, out var mod)
            || ConflictsWithTelemetryKey(vk, mod)
            || ConflictsWithMouseHoldKey(vk, mod)
            || ConflictsWithAiPushToTalkKey(vk, mod))
        {
            if (!silent)
                MessageBox.Show(this, $"{_telemetryToggleKeyText}, {_mouseHoldKeyText} and {_aiPushToTalkKeyText} are reserved by the overlay. " +
                    "Choose another size key.", "DORNETIA // NAMEPLATE SIZE", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // The comparison is by virtual key only. For example, if size-down is CTRL+ALT+PAGEDOWN,
        // then SHIFT+PAGEDOWN is still refused for size-up.
        var opposite = up ? _nameplateSizeDownVirtualKey : _nameplateSizeUpVirtualKey;
        if (vk == _nameplateKeyVirtualKey || vk == opposite)
        {
            if (!silent)
                MessageBox.Show(this, "That key is already used by another overlay shortcut.", "DORNETIA // NAMEPLATE SIZE", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        foreach (var net in _viewModel.Comms.Nets)
        {
            if (net.HasPttKey && PttKeyBinding.TryParse(net.PttKey, out var netVk, out var netMod) && netVk == vk && netMod == mod)
            {
                if (!silent)
                    MessageBox.Show(this, "That key is already used by " + net.Name + " PTT.", "DORNETIA // NAMEPLATE SIZE", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        if (up)
        {
            _nameplateSizeUpKeyText = clean;
            _nameplateSizeUpVirtualKey = vk;
            _nameplateSizeUpModifiers = mod;
        }
        else
        {
            _nameplateSizeDownKeyText = clean;
            _nameplateSizeDownVirtualKey = vk;
            _nameplateSizeDownModifiers = mod;
        }

        if (persist)
        {
            if (up)
                _viewModel.Comms.NameplateSizeUpKey = clean;
            else
                _viewModel.Comms.NameplateSizeDownKey = clean;
        }

        // The adjust hotkeys are rebuilt only if they are already registered, so no registration
        // is created before the overlay has set them up.
        if (reRegisterHotkeys && !_f9ViaHook && _adjustHotkeysRegistered)
        {
            UnregisterOverlayAdjustHotkeys();
            RegisterOverlayAdjustHotkeys();
        }

        return true;
    }

    /// <summary>
    /// Returns true when a key event belongs to a size shortcut. On key down, the current modifiers
    /// must exactly match the stored ones; if they do, the matching held flag is set and the
    /// nameplate is scaled by plus or minus NameplateScaleStep. Each key-down that reaches this
    /// method resizes once more.
    /// </summary>
    private bool TryHandleNameplateSizeKey(uint virtualKey, bool isDown, bool isUp)
    {
        if (isDown)
        {
            var modifiers = CurrentKeyModifiers();
            if (virtualKey == _nameplateSizeUpVirtualKey && modifiers == _nameplateSizeUpModifiers)
            {
                _nameplateSizeUpHeld = true;
                ResizeNameplate(NameplateScaleStep);
                return true;
            }

            if (virtualKey == _nameplateSizeDownVirtualKey && modifiers == _nameplateSizeDownModifiers)
            {
                _nameplateSizeDownHeld = true;
                ResizeNameplate(-NameplateScaleStep);
                return true;
            }

            return false;
        }

        // A key release is claimed only if the same key's press was claimed earlier. Modifiers are
        // not checked on release, so letting go of CTRL first still clears the held flag when the
        // key itself comes up.
        if (isUp && virtualKey == _nameplateSizeUpVirtualKey && _nameplateSizeUpHeld)
        {
            _nameplateSizeUpHeld = false;
            return true;
        }

        if (isUp && virtualKey == _nameplateSizeDownVirtualKey && _nameplateSizeDownHeld)
        {
            _nameplateSizeDownHeld = false;
            return true;
        }

        // An event that is neither down nor up, or that belongs to another key, is left for other
        // handlers.
        return false;
    }


    /// <summary>
    /// Loads the toggle, next and previous video feed hotkeys from the comms settings, each through
    /// the same validation and fallback.
    /// </summary>
    private void LoadVideoHotkeys()
    {
        LoadSingleVideoHotkey(VideoHotkeySlot.Toggle, _viewModel.Comms.VideoFeedToggleKey);
        LoadSingleVideoHotkey(VideoHotkeySlot.Next,   _viewModel.Comms.VideoFeedNextKey);
        LoadSingleVideoHotkey(VideoHotkeySlot.Prev,   _viewModel.Comms.VideoFeedPrevKey);
    }

    private void LoadSingleVideoHotkey(VideoHotkeySlot slot, string text)
    {
        var fallback = DefaultVideoHotkeyText(slot);
        // Blank stored text is replaced by the slot's default combination, for example CTRL+ALT+N
        // for Next.
        var clean = string.IsNullOrWhiteSpace(text) ? fallback : text.Trim().ToUpperInvariant();

        // If the stored value conflicts with a reserved overlay key, blow it
        // away and restore the default so the UI is in a known-good state.
        if (!PttKeyBinding.TryParse(clean, out var vk, out var mod) ||
            ConflictsWithTelemetryKey(vk, mod) ||
            ConflictsWithMouseHoldKey(vk, mod))
        {
            clean = fallback;
            // The parse result of the fallback is not checked, so vk and mod are whatever TryParse
            // yields for the default text.
            PttKeyBinding.TryParse(fallback, out vk, out mod);
        }

        SetVideoHotkeyFields(slot, clean, vk, mod);
    }

    /// <summary>
    /// Any slot value other than Next or Prev gets the Toggle default.
    /// </summary>
    private static string DefaultVideoHotkeyText(VideoHotkeySlot slot) => slot switch
    {
        VideoHotkeySlot.Toggle => "CTRL+ALT+V",
        VideoHotkeySlot.Next   => "CTRL+ALT+N",
        VideoHotkeySlot.Prev   => "CTRL+ALT+B",
        _ => "CTRL+ALT+V"
    };

    /// <summary>
    /// Writes the label, virtual key and modifiers for one video slot. A slot value outside the
    /// three handled cases changes nothing.
    /// </summary>
    private void SetVideoHotkeyFields(VideoHotkeySlot slot, string clean, uint vk, System.Windows.Input.ModifierKeys mod)
    {
        switch (slot)
        {
            case VideoHotkeySlot.Toggle:
                _videoToggleKeyText    = clean;
                _videoToggleVirtualKey = vk;
                _videoToggleModifiers  = mod;
                break;
            case VideoHotkeySlot.Next:
                _videoNextKeyText    = clean;
                _videoNextVirtualKey = vk;
                _videoNextModifiers  = mod;
                break;
            case VideoHotkeySlot.Prev:
                _videoPrevKeyText    = clean;
                _videoPrevVirtualKey = vk;
                _videoPrevModifiers  = mod;
                break;
        }
    }
}
