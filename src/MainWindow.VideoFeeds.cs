/*
 * Handles the leader video shortcuts, the video overlay and pop-out controls, nameplate corner
 * placement, the officer context menu, and dragging players between the roster pool and voice
 * nets. ApplyVideoHotkey checks a typed combination against every other overlay, video and net PTT
 * key, then updates the key fields and, optionally, the comms settings. CaptureVideoHotkey pauses
 * the global hooks and OS hotkeys around a modal capture dialog and restores them afterwards.
 * TryHandleVideoHotkey consumes matching key events using per-key held flags. The drag handlers
 * share the _voipDrag* fields, set on mouse-down and cleared when DoDragDrop returns, and draw
 * pulsing drop guides on CommsDragArrowsLayer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Grpc.Core;
using dorvonix.Models;
using dorvonix.Services;

namespace dorvonix;

public partial class MainWindow : Window
{
    /// <summary>Apply a typed video-watch key (toggle / next / prev).</summary>
    private bool ApplyVideoHotkey(VideoHotkeySlot slot, string? text, bool persist, bool silent = false)
    {
        // Blank or whitespace text falls back to the slot's default; any other text is trimmed and
        // upper-cased, so " ctrl+alt+v " is stored and compared as "CTRL+ALT+V".
        string def = DefaultVideoHotkeyText(slot);
        string normalized = string.IsNullOrWhiteSpace(text) ? def : text!.Trim().ToUpperInvariant();
        uint vk;
        ModifierKeys mod;
        // Rejects text that does not parse, and any key plus modifiers equal to the telemetry,
        // mouse-hold, AI push-to-talk or one of the three nameplate keys; a rejection changes no
        // field and no stored setting.
        if (!PttKeyBinding.TryParse(normalized, out vk, out mod)
            || ConflictsWithTelemetryKey(vk, mod)
            || ConflictsWithMouseHoldKey(vk, mod)
            || ConflictsWithAiPushToTalkKey(vk, mod)
            || (vk == _nameplateKeyVirtualKey && mod == _nameplateKeyModifiers)
            || (vk == _nameplateSizeUpVirtualKey && mod == _nameplateSizeUpModifiers)
            || (vk == _nameplateSizeDownVirtualKey && mod == _nameplateSizeDownModifiers))
        {
            // With silent set, the false return value is the only sign of the conflict.
            if (!silent)
            {
                MessageBox.Show(this, "That shortcut is already reserved by an overlay key.",
                    "DORNETIA // VIDEO HOTKEY", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return false;
        }
        // Each slot is compared only with the other two video slots, so re-applying the key a slot
        // already holds is accepted.
        if ((slot != VideoHotkeySlot.Toggle && vk == _videoToggleVirtualKey && mod == _videoToggleModifiers) ||
            (slot != VideoHotkeySlot.Next && vk == _videoNextVirtualKey && mod == _videoNextModifiers) ||
            (slot != VideoHotkeySlot.Prev && vk == _videoPrevVirtualKey && mod == _videoPrevModifiers))
        {
            if (!silent)
            {
                MessageBox.Show(this, "That key is already used by another leader video shortcut.",
                    "DORNETIA // VIDEO HOTKEY", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return false;
        }
        // A net blocks the key only if it has a PTT key that parses to the same virtual key and
        // modifiers; nets without a key or with unparseable key text are skipped.
        foreach (VoipNetVm vm in _viewModel.Comms.Nets)
        {
            if (!vm.HasPttKey || !PttKeyBinding.TryParse(vm.PttKey, out uint netVk, out ModifierKeys netMod)
                || netVk != vk || netMod != mod)
            {
                continue;
            }
            if (!silent)
            {
                MessageBox.Show(this, $"That key is already used by {vm.Name} PTT.",
                    "DORNETIA // VIDEO HOTKEY", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return false;
        }
        // The in-memory fields change even when persist is false, so the new key applies for this
        // session without being saved.
        SetVideoHotkeyFields(slot, normalized, vk, mod);
        // persist copies the normalized text into the matching comms setting; without it only the
        // fields above change.
        if (persist)
        {
            switch (slot)
            {
                case VideoHotkeySlot.Toggle:
                    _viewModel.Comms.VideoFeedToggleKey = normalized;
                    break;
                case VideoHotkeySlot.Next:
                    _viewModel.Comms.VideoFeedNextKey = normalized;
                    break;
                case VideoHotkeySlot.Prev:
                    _viewModel.Comms.VideoFeedPrevKey = normalized;
                    break;
            }
        }
        // While hotkeys are registered with the OS rather than caught by the hook, the overlay
        // adjust set is unregistered and registered again so the registrations match the new
        // fields.
        if (!_f9ViaHook && _adjustHotkeysRegistered)
        {
            UnregisterOverlayAdjustHotkeys();
            RegisterOverlayAdjustHotkeys();
        }
        return true;
    }

    /// <summary>
    /// Opens a modal key-capture dialog for one video slot. PTT and F9 handling are paused for its
    /// duration so the keys pressed there are not acted on as shortcuts, and the finally block
    /// restores the previous state whether the dialog is accepted, cancelled or throws.
    /// </summary>
    private void CaptureVideoHotkey(VideoHotkeySlot slot, string title, string heading, string subtitle)
    {
        // The prior registration and suspension flags are saved first so the finally block can
        // restore them rather than guess.
        bool wasF9 = _f9HotkeyRegistered;
        bool wasF10 = _f10HotkeyRegistered;
        bool prevSuspendF9 = _suspendF9Hook;
        bool prevSuspendPtt = _suspendPttHook;
        _suspendPttHook = true;
        // In hook mode F9 is paused with a flag; otherwise the OS hotkey is unregistered and
        // registered again in the finally block.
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
            string def = DefaultVideoHotkeyText(slot);
            var capture = new PttKeyCaptureWindow(title, heading, subtitle,
                $"ESC CANCELS  ·  DELETE RESETS TO {def}",
                showClear: false,
                allowModifierOnly: false,
                singleKeyOnly: false)
            {
                Owner = this,
            };
            // A cancelled dialog (false or null result) returns with no change, though the finally
            // block still runs.
            if (!(capture.ShowDialog() ?? false))
            {
                return;
            }
            // Cleared maps to the slot default, matching the dialog hint that DELETE resets the
            // key.
            string chosen = capture.Cleared ? def : capture.CapturedKey;
            // Conflicts are reported by a dialog because silent is false; the result is not
            // otherwise used.
            ApplyVideoHotkey(slot, chosen, persist: true, silent: false);
        }
        finally
        {
            // Suspension flags go back to their saved values instead of being cleared, so a
            // suspension that was already in effect before the capture stays in effect.
            _suspendF9Hook = prevSuspendF9;
            _suspendPttHook = prevSuspendPtt;
            // In hook mode both flags are set to true without any OS registration call.
            if (_f9ViaHook)
            {
                _f9HotkeyRegistered = true;
                _f10HotkeyRegistered = true;
            }
            else
            {
                // Only keys that were registered before the capture are registered again, and each
                // flag takes the result of the attempt, so a failed registration leaves it false.
                if (wasF9)
                {
                    _f9HotkeyRegistered = TryRegisterF9();
                }
                if (wasF10)
                {
                    _f10HotkeyRegistered = TryRegisterF10();
                }
                // Overlay adjust hotkeys are refreshed only while the overlay is enabled.
                if (_overlayEnabled)
                {
                    UnregisterOverlayAdjustHotkeys();
                    RegisterOverlayAdjustHotkeys();
                }
            }
        }
    }

    private void SetVideoToggleKey_Click(object sender, RoutedEventArgs e)
    {
        CaptureVideoHotkey(VideoHotkeySlot.Toggle,
            title: "DORNETIA // SET VIDEO TOGGLE KEY",
            heading: "SET VIDEO TOGGLE KEY",
            subtitle: "CHOOSE KEY TO SHOW/HIDE OR PAUSE LEADER VIDEO FEEDS");
    }

    /// <summary>
    /// Applies the literal default directly; if another key already uses it, a dialog is shown and
    /// the old toggle key stays.
    /// </summary>
    private void DefaultVideoToggleKey_Click(object sender, RoutedEventArgs e)
    {
        ApplyVideoHotkey(VideoHotkeySlot.Toggle, "CTRL+ALT+V", persist: true);
    }

    private void SetVideoNextKey_Click(object sender, RoutedEventArgs e)
    {
        CaptureVideoHotkey(VideoHotkeySlot.Next,
            title: "DORNETIA // SET VIDEO NEXT KEY",
            heading: "SET VIDEO NEXT PLAYER",
            subtitle: "CHOOSE KEY TO CYCLE FORWARD THROUGH ONLINE TEAMMATES");
    }

    private void SetVideoPrevKey_Click(object sender, RoutedEventArgs e)
    {
        CaptureVideoHotkey(VideoHotkeySlot.Prev,
            title: "DORNETIA // SET VIDEO PREV KEY",
            heading: "SET VIDEO PREV PLAYER",
            subtitle: "CHOOSE KEY TO CYCLE BACKWARD THROUGH ONLINE TEAMMATES");
    }

    /// <summary>
    /// Returns true when the key event is consumed as a video shortcut. Nothing is consumed while
    /// unlinked, or when there is no active feed, the user is not an admin and no net allows
    /// self-watching.
    /// </summary>
    private bool TryHandleVideoHotkey(uint virtualKey, bool isDown, bool isUp)
    {
        if (!_viewModel.Link.IsConnected)
        {
            return false;
        }
        bool videoAvailable = _viewModel.Link.Video.HasActiveFeeds ||
            _viewModel.Link.IsAdmin ||
            _viewModel.Comms.Nets.Any(n => n.CanSelfWatchVideo);
        if (!videoAvailable)
        {
            return false;
        }
        // Key-down needs both the virtual key and the current modifiers to match exactly; with
        // toggle set to CTRL+ALT+V, pressing V alone or CTRL+SHIFT+ALT+V is not consumed.
        if (isDown)
        {
            ModifierKeys mods = CurrentKeyModifiers();
            if (virtualKey == _videoToggleVirtualKey && mods == _videoToggleModifiers)
            {
                // The held flag makes auto-repeat key-downs consumed but ignored, so holding the
                // key runs the action once.
                if (!_videoToggleHeld)
                {
                    _videoToggleHeld = true;
                    _viewModel.Link.Video.ToggleOverlayVideo();
                }
                return true;
            }
            if (virtualKey == _videoNextVirtualKey && mods == _videoNextModifiers)
            {
                if (!_videoNextHeld)
                {
                    _videoNextHeld = true;
                    // +1 cycles forward and -1 backward through the watchable teammates.
                    _viewModel.Link.Video.CycleWatchedTeammate(1);
                }
                return true;
            }
            if (virtualKey == _videoPrevVirtualKey && mods == _videoPrevModifiers)
            {
                if (!_videoPrevHeld)
                {
                    _videoPrevHeld = true;
                    _viewModel.Link.Video.CycleWatchedTeammate(-1);
                }
                return true;
            }
            return false;
        }
        // Release matches on the virtual key alone and only while its held flag is set, so letting
        // go of a modifier first still clears the flag and consumes the release.
        if (isUp)
        {
            if (virtualKey == _videoToggleVirtualKey && _videoToggleHeld)
            {
                _videoToggleHeld = false;
                return true;
            }
            if (virtualKey == _videoNextVirtualKey && _videoNextHeld)
            {
                _videoNextHeld = false;
                return true;
            }
            if (virtualKey == _videoPrevVirtualKey && _videoPrevHeld)
            {
                _videoPrevHeld = false;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The player comes from the clicked element's data context and the net from the nearest
    /// ancestor bound to a VoipNetVm; if either is missing, nothing happens.
    /// </summary>
    private void NetMemberCam_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not VoipPlayerVm player)
        {
            return;
        }
        VoipNetVm? net = FindAncestorWithDataContext<VoipNetVm>(sender as DependencyObject);
        if (net == null)
        {
            return;
        }
        _viewModel.Link.Video.ToggleWatch(net, player, showInOverlay: true);
    }

    private void OverlayNameplateCam_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not NameplateRowVm row || row.Player == null)
        {
            return;
        }
        // The user's own row uses the comms client id; other rows use the relay id, and a null
        // relay id becomes empty, so the click is ignored.
        Guid relayId = row.Player.IsSelf
            ? _viewModel.Comms.ClientId
            : (row.Player.RelayId ?? Guid.Empty);
        if (relayId == Guid.Empty)
        {
            return;
        }
        _viewModel.Link.Video.ToggleWatchByIds(row.NetId, relayId, showInOverlay: true);
    }

    private void PopOutLeaderVideo_Click(object sender, RoutedEventArgs e)
    {
        // Only one pop-out window exists at a time; a second click restores it from minimized and
        // brings it forward instead of opening another.
        if (_leaderVideoWindow != null)
        {
            if (_leaderVideoWindow.WindowState == WindowState.Minimized)
            {
                _leaderVideoWindow.WindowState = WindowState.Normal;
            }
            _leaderVideoWindow.Activate();
            UpdateVideoFeedOverlayVisibility();
            e.Handled = true;
            return;
        }
        // With the overlay enabled the window has no owner; otherwise it is owned by this window.
        _leaderVideoWindow = new LeaderVideoWindow(_viewModel.Link.Video)
        {
            Owner = _overlayEnabled ? null : this,
        };
        // Clearing the reference on close lets the next click create a new window, and overlay
        // visibility is recomputed without the pop-out.
        _leaderVideoWindow.Closed += (_, _) =>
        {
            _leaderVideoWindow = null;
            UpdateVideoFeedOverlayVisibility();
        };
        _leaderVideoWindow.Show();
        UpdateVideoFeedOverlayVisibility();
        e.Handled = true;
    }

    private void OverlayVideoCloseTile_Click(object sender, RoutedEventArgs e)
    {
        // Each tile carries its feed id in Tag; any other Tag leaves the event unhandled.
        if (sender is FrameworkElement fe && fe.Tag is Guid id)
        {
            _viewModel.Link.Video.StopWatch(id);
            e.Handled = true;
        }
    }

    private void OverlayVideoStopAll_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.Link.Video.StopAllWatches();
        e.Handled = true;
    }

    private void OverlayVideoTileFocus_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not Guid id)
        {
            return;
        }
        // With the overlay enabled and at most one feed, the click neither toggles solo focus nor
        // marks the event handled.
        if (_overlayEnabled && _viewModel.Link.Video.ActiveFeedCount <= 1)
        {
            // Single-feed overlay.
            return;
        }
        _viewModel.Link.Video.ToggleSoloFocus(id);
        e.Handled = true;
    }

    /// <summary>
    /// Also turns off AllowLeaderVideoFeed, whereas NameplateStopMyFeed_Click only stops the
    /// current publish and leaves the setting alone.
    /// </summary>
    private void StopSelfVideoPublish_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.Comms.AllowLeaderVideoFeed = false;
        _viewModel.Link.Video.StopPublishingSelf();
    }

    private void NameplateStopMyFeed_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        _viewModel.Link.Video.StopPublishingSelf();
    }

    private void NameplateCorner_Click(object sender, RoutedEventArgs e)
    {
        // Tag holds the corner name; RESET, in any letter case, maps to BOTTOM_LEFT, while the
        // four corner names must match exactly, and any other tag is ignored.
        if (sender is not FrameworkElement fe || fe.Tag is not string key)
        {
            return;
        }
        if (string.Equals(key, "RESET", StringComparison.OrdinalIgnoreCase))
        {
            key = "BOTTOM_LEFT";
        }
        if (key != "TOP_LEFT" && key != "TOP_RIGHT" && key != "BOTTOM_LEFT" && key != "BOTTOM_RIGHT")
        {
            return;
        }
        _overlayLayout.NameplateCorner = key;
        // Clearing the custom left and top offsets makes the chosen corner decide the position.
        _overlayLayout.NameplateLeft = null;
        _overlayLayout.NameplateTop = null;
        SaveOverlayLayout();
        UpdateNameplateCornerButtons();
        // The layout is saved in every case, but the position is applied on screen only while the
        // overlay is enabled.
        if (_overlayEnabled)
        {
            ApplyNameplatePosition();
            FitNameplateToScreen();
        }
    }

    private void UpdateNameplateCornerButtons() { }

    /// <summary>
    /// Converts WPF modifier flags to the Win32 RegisterHotKey bits (MOD_ALT 1, MOD_CONTROL 2,
    /// MOD_SHIFT 4, MOD_WIN 8); Control plus Shift gives 0x0006.
    /// </summary>
    private static uint ToWin32Modifiers(ModifierKeys modifiers)
    {
        uint mods = 0;
        if (modifiers.HasFlag(ModifierKeys.Control)) { mods |= 0x0002; }
        if (modifiers.HasFlag(ModifierKeys.Alt)) { mods |= 0x0001; }
        if (modifiers.HasFlag(ModifierKeys.Shift)) { mods |= 0x0004; }
        if (modifiers.HasFlag(ModifierKeys.Windows)) { mods |= 0x0008; }
        return mods;
    }

    private void UnregisterHotkeyFor(int id)
    {
        // The OS call needs a window handle, but the bookkeeping below is cleared even without
        // one, and the F9 and F10 flags are reset for their ids.
        if (_hwnd != IntPtr.Zero)
        {
            UnregisterHotKey(_hwnd, id);
        }
        _registeredHotkeys.Remove(id);
        if (id == HotkeyIdF9) { _f9HotkeyRegistered = false; }
        else if (id == HotkeyIdF10) { _f10HotkeyRegistered = false; }
    }

    private void ClearBoss_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not VoipNetVm net)
        {
            return;
        }
        // Net managers can clear any boss; otherwise only a user who leads this net and may move
        // themselves can clear it, which also updates their own boss state on the link.
        if (CanManageNets)
        {
            _viewModel.Comms.ClearBoss(net);
        }
        else if (net.IsSelfLeader && _viewModel.Link.CanMoveSelf)
        {
            _viewModel.Comms.ClearBoss(net);
            _viewModel.Link.SetSelfBoss(net, false);
        }
    }

    private void PlayerSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        _viewModel.Comms.PlayerFilter = VoipPlayerSearch.Text;
    }

    /// <summary>
    /// Anyone who can move players can drag any player; otherwise only the user's own entry can be
    /// dragged, and only when the link allows self-moves. A null player cannot be dragged.
    /// </summary>
    private bool CanDragPlayer(VoipPlayerVm? player)
    {
        if (player == null)
        {
            return false;
        }
        if (CanMovePlayers)
        {
            return true;
        }
        return player.IsSelf && _viewModel.Link.CanMoveSelf;
    }

    /// <summary>
    /// Right-click a player in the ROSTER pool to promote/demote them to/from
    /// OFFICER. Admin-only.
    /// </summary>
    private void PlayerList_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_viewModel.Link.IsAdmin || !_viewModel.Link.IsConnected)
        {
            return;
        }
        // The player is found by walking up from the clicked element; the user's own entry gets no
        // menu.
        VoipPlayerVm? player = FindAncestorWithDataContext<VoipPlayerVm>(e.OriginalSource as DependencyObject);
        if (player == null || player.IsSelf)
        {
            return;
        }
        // Prefers the current relay id, then the last known one; without either no menu opens.
        Guid relayId = player.RelayId ?? player.LastRelayId ?? Guid.Empty;
        if (relayId == Guid.Empty)
        {
            return;
        }

        var menu = new ContextMenu();
        menu.Background = new SolidColorBrush(Color.FromRgb(7, 17, 12));
        menu.BorderBrush = (Brush)FindResource("CyanBrush");
        menu.BorderThickness = new Thickness(1);
        menu.Padding = new Thickness(2);
        menu.PlacementTarget = VoipPlayerList;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;

        // The menu offers the opposite of the current officer state; grant is fixed here, so the
        // click acts on the state seen when the menu opened.
        bool grant = !player.IsOfficer;
        var miOfficer = new MenuItem
        {
            Header = grant ? $"★  MAKE OFFICER  ({player.RosterDisplayName})"
                           : $"✕  REMOVE OFFICER  ({player.RosterDisplayName})",
            FontFamily = (FontFamily)FindResource("MonoFont"),
            FontSize = 10.5,
            FontWeight = FontWeights.Bold,
            Foreground = grant
                ? new SolidColorBrush(Color.FromRgb(77, 166, 255))
                : (Brush)FindResource("AmberBrush"),
            Background = Brushes.Transparent,
            Padding = new Thickness(8, 5, 8, 5),
        };
        // The handler closes over player, grant and relayId, logs the change and asks the link to
        // apply it.
        miOfficer.Click += (_, _) =>
        {
            App.Log($"OFFICER {(grant ? "GRANT" : "REVOKE")} -> {player.RosterDisplayName} ({relayId:N})");
            _viewModel.Link.SetPlayerOfficer(relayId, grant);
        };
        menu.Items.Add(miOfficer);
        menu.IsOpen = true;
        e.Handled = true;
    }

    private void PlayerList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Records the press point for the drag-distance check; pool presses have no source net.
        _voipDragStart = e.GetPosition(this);
        _voipDragSourceNet = null;
        DependencyObject? source = e.OriginalSource as DependencyObject;
        // A press on any button or slider cancels the drag so those controls keep working.
        if (FindAncestor<ButtonBase>(source) != null || FindAncestor<Slider>(source) != null)
        {
            _voipDragPlayer = null;
            return;
        }
        VoipPlayerVm? player = FindAncestorWithDataContext<VoipPlayerVm>(source);
        _voipDragPlayer = CanDragPlayer(player) ? player : null;
    }

    private void PlayerList_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        StartVoipDrag(e, VoipPlayerList);
    }

    private void MemberList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _voipDragStart = e.GetPosition(this);
        // The net around the pressed member becomes the drag source; here only a Button cancels
        // the drag, not other ButtonBase types or sliders.
        _voipDragSourceNet = FindAncestorWithDataContext<VoipNetVm>(e.OriginalSource as DependencyObject);
        if (FindAncestor<Button>(e.OriginalSource as DependencyObject) != null)
        {
            _voipDragPlayer = null;
            return;
        }
        VoipPlayerVm? player = FindAncestorWithDataContext<VoipPlayerVm>(e.OriginalSource as DependencyObject);
        _voipDragPlayer = CanDragPlayer(player) ? player : null;
    }

    private void MemberList_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        StartVoipDrag(e, sender as DependencyObject);
    }

    private void StartVoipDrag(MouseEventArgs e, DependencyObject? source)
    {
        // Checks CanDragPlayer again because the permission could change between press and move.
        if (!CanDragPlayer(_voipDragPlayer) || e.LeftButton != MouseButtonState.Pressed || _voipDragPlayer == null || source == null)
        {
            return;
        }
        Point pos = e.GetPosition(this);
        // The drag starts only after the pointer moves the system drag distance on at least one
        // axis from the press point.
        if (Math.Abs(pos.X - _voipDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(pos.Y - _voipDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }
        var data = new DataObject();
        // The player id is always set; the source net id is set only for member-list drags, so its
        // absence marks a drag from the pool.
        data.SetData("Dk9VoipPlayer", _voipDragPlayer.Id);
        if (_voipDragSourceNet != null)
        {
            data.SetData("Dk9VoipSourceNet", _voipDragSourceNet.Id);
        }
        // Cache the dragged player before the finally cleanup clears _voipDragPlayer.
        VoipPlayerVm draggedPlayer = _voipDragPlayer;
        bool fromPool = _voipDragSourceNet == null;
        // Set for every drag, this keeps the card enter and leave handlers from changing the
        // guides while the drag runs.
        _isDraggingPoolPlayer = true;
        // Pool drags keep any guides already drawn by hovering, or draw them if none exist; drags
        // between nets remove the guides.
        if (fromPool)
        {
            // Initial paint when no hover arrows are showing yet.
            if (CommsDragArrowsLayer.Children.Count == 0)
            {
                RenderDragGuideArrows(new Point(0, 0), draggedPlayer);
            }
            StartHoverArrowPulse();
        }
        else
        {
            StopHoverArrowPulse();
            CommsDragArrowsLayer.Children.Clear();
        }
        try
        {
            // DoDragDrop blocks until drop or cancel, and the finally block clears the guides and
            // drag state even if it throws.
            DragDrop.DoDragDrop(source, data, DragDropEffects.Copy | DragDropEffects.Move);
        }
        finally
        {
            _isDraggingPoolPlayer = false;
            StopHoverArrowPulse();
            CommsDragArrowsLayer.Children.Clear();
            _voipDragPlayer = null;
            _voipDragSourceNet = null;
        }
    }

    private void PlayerCard_MouseEnter(object sender, MouseEventArgs e)
    {
        // While dragging, the guides are left as they are; hovering a draggable card while the
        // comms grid and net panel are visible draws them.
        if (_isDraggingPoolPlayer) { return; }
        if (sender is not Border card || card.DataContext is not VoipPlayerVm player) { return; }
        if (!CanDragPlayer(player)) { return; }
        if (!CommsMainContentGrid.IsVisible || !VoiceNetsPanel.IsVisible) { return; }
        try
        {
            // TransformToAncestor throws if the card is not inside the grid, and the empty catch
            // then leaves no guides. A card at (10, 40) sized 200×30 gives the origin (208, 55),
            // the middle of its right edge.
            Point cardTopLeft = card.TransformToAncestor(CommsMainContentGrid).Transform(new Point(0, 0));
            Point cardOrigin = new Point(
                cardTopLeft.X + card.ActualWidth - 2,
                cardTopLeft.Y + card.ActualHeight * 0.5);
            RenderDragGuideArrows(cardOrigin, player);
            StartHoverArrowPulse();
        }
        catch { }
    }
    private void PlayerCard_MouseLeave(object sender, MouseEventArgs e)
    {
        if (_isDraggingPoolPlayer) { return; }
        // Leaving a card removes its guides unless a drag is in progress.
        StopHoverArrowPulse();
        CommsDragArrowsLayer.Children.Clear();
    }

    private void StartHoverArrowPulse()
    {
        // With nothing drawn there is nothing to animate, so any running pulse is stopped.
        if (CommsDragArrowsLayer.Children.Count == 0)
        {
            StopHoverArrowPulse();
            return;
        }
        // A new stopwatch restarts the wave each time, while the Rendering handler is attached
        // only once, guarded by the running flag.
        _hoverArrowWatch = Stopwatch.StartNew();
        if (!_hoverArrowAnimRunning)
        {
            _hoverArrowAnimRunning = true;
            CompositionTarget.Rendering += OnHoverArrowRender;
        }
    }

    private void StopHoverArrowPulse()
    {
        // Stopping can be repeated safely: the handler is detached only if attached, and the
        // stopwatch is dropped.
        if (_hoverArrowAnimRunning)
        {
            _hoverArrowAnimRunning = false;
            CompositionTarget.Rendering -= OnHoverArrowRender;
        }
        _hoverArrowWatch = null;
    }

    private void OnHoverArrowRender(object? sender, EventArgs e)
    {
        // Runs every frame and stops itself once the layer is empty, the stopwatch is gone or the
        // comms grid is hidden.
        if (_hoverArrowWatch == null || CommsDragArrowsLayer.Children.Count == 0
            || !CommsMainContentGrid.IsVisible)
        {
            StopHoverArrowPulse();
            return;
        }
        double t = _hoverArrowWatch.Elapsed.TotalSeconds;
        // The wave moves between 0 and 1 at 5 radians per second, about 1.26 s per cycle. Opacity
        // runs from 0.62 to 1.0 and the vertical offset from −2 to +2 px; at t = 0, the wave is
        // 0.5, opacity 0.81 and the offset 0.
        double wave = 0.5 + 0.5 * Math.Sin(t * 5.0);
        double opacity = 0.62 + (0.38 * wave);
        double twitchPx = Math.Sin(t * 5.0) * 2.0;
        foreach (UIElement child in CommsDragArrowsLayer.Children)
        {
            child.Opacity = opacity;
            // Only the callouts carry a TranslateTransform, so they bob while the outlines only
            // fade.
            if (child is Border b && b.RenderTransform is TranslateTransform tt)
            {
                tt.Y = twitchPx;
            }
        }
    }

    private void RenderDragGuideArrows(Point startPt, VoipPlayerVm player)
    {
        // The layer is rebuilt from scratch, and nothing is drawn while the net panel is hidden or
        // has no visible net cards.
        CommsDragArrowsLayer.Children.Clear();
        if (!VoiceNetsPanel.IsVisible)
        {
            return;
        }
        var netCards = new List<(Border Container, VoipNetVm Net, Rect ContainerRect, Rect CardRect)>();
        CollectVisibleNetCards(VoiceNetsPanel, netCards);
        if (netCards.Count == 0)
        {
            return;
        }
        var fontFamily = TryFindResource("MonoFont") as FontFamily ?? new FontFamily("Consolas");
        // One frozen brush is shared by every callout in this pass.
        var dropCalloutBg = new SolidColorBrush(Color.FromArgb(230, 6, 22, 16));
        dropCalloutBg.Freeze();
        foreach (var card in netCards)
        {
            var net = card.Net;
            var cardRect = card.CardRect;

            // Managers get a target on every net; other users only for their own player and only
            // on unlocked nets.
            bool canDrop = CanManageNets || (player.IsSelf && _viewModel.Link.CanMoveSelf && !net.Locked);
            if (!canDrop)
            {
                continue;
            }

            var accent = net.AccentBrush ?? UiBrushes.Cyan;

            // The outline covers the card rectangle, at least 20 px each way, and ignores hit
            // tests so drops reach the card below.
            var outlineRect = new Border
            {
                Width = Math.Max(20, cardRect.Width),
                Height = Math.Max(20, cardRect.Height),
                BorderBrush = accent,
                BorderThickness = new Thickness(1.2),
                Background = new SolidColorBrush(Color.FromArgb(30, 68, 227, 255)),
                IsHitTestVisible = false,
                Opacity = 0.75,
            };
            Canvas.SetLeft(outlineRect, cardRect.Left);
            Canvas.SetTop(outlineRect, cardRect.Top);
            CommsDragArrowsLayer.Children.Add(outlineRect);

            var callout = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            callout.Children.Add(new TextBlock
            {
                Text = "▼",
                FontFamily = fontFamily,
                FontSize = 8,
                FontWeight = FontWeights.Bold,
                Foreground = accent,
                Margin = new Thickness(0, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
            callout.Children.Add(new TextBlock
            {
                Text = "DRAG HERE",
                FontFamily = fontFamily,
                FontSize = 8.5,
                FontWeight = FontWeights.Bold,
                Foreground = accent,
                VerticalAlignment = VerticalAlignment.Center,
            });
            var calloutBorder = new Border
            {
                Background = dropCalloutBg,
                BorderBrush = accent,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(9, 4, 9, 4),
                Child = callout,
                IsHitTestVisible = false,
                RenderTransform = new TranslateTransform(0, 0),
            };
            // Measuring with unbounded size gives the callout's natural size before layout, so it
            // can be centered: a 300 px card and a 100 px callout place it 100 px in from the
            // card's left edge.
            calloutBorder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double cw = calloutBorder.DesiredSize.Width;
            double ch = calloutBorder.DesiredSize.Height;
            Canvas.SetLeft(calloutBorder, cardRect.Left + (cardRect.Width - cw) * 0.5);
            Canvas.SetTop(calloutBorder, cardRect.Top + (cardRect.Height - ch) * 0.5);
            CommsDragArrowsLayer.Children.Add(calloutBorder);
        }
    }
}
