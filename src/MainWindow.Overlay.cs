/*
 * Runs the local relay host pane, the comms view switcher with its starmap opening animation, and
 * the switch between the normal window and a full-screen overlay. Starting a local relay creates a
 * RelayServer, records it in _localRelayServer and _localRelayRunning, and points the client
 * connection fields at loopback; StopLocalRelayServer clears those fields and resets the pane.
 * EnableOverlay saves the window's bounds, state, topmost flag and size limits into the _saved
 * fields, and DisableOverlay restores them, with _overlayEnabled keeping the two paired. Overlay
 * content is placed in screen coordinates and turned into canvas offsets by subtracting the
 * window's Left and Top. The starmap effect runs once per rendered frame and is timed by a
 * stopwatch.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using dorvonix.Controls;
using dorvonix.Relay.Protocol;
using dorvonix.Relay.Services;
using dorvonix.Services;
namespace dorvonix;
public partial class MainWindow : Window
{
    // Comms view mode is stored in _currentCommsViewMode. Visibility/styling is applied via
    // SetCommsViewMode so pop-out starmap changes can mirror the tactical workspace reliably.
    private void HostLocalToggle_Changed(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so a null (indeterminate) state counts as collapsed.
        bool expanded = HostLocalToggleBtn.IsChecked == true;
        HostLocalControlsPanel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        // Pre-fill defaults only the first time the user opens the pane, never overwriting
        // their typed values afterwards (so toggling collapse/expand is non-destructive).
        if (expanded && !_localRelayRunning)
        {
            if (string.IsNullOrWhiteSpace(HostLocalPortBox.Text))
            {
                // Uses the configured relay port when it is positive and falls back to 47800
                // otherwise, so a RelayPort of 0 fills the box with "47800".
                int p = _viewModel.Comms.RelayPort > 0 ? _viewModel.Comms.RelayPort : 47800;
                HostLocalPortBox.Text = p.ToString();
            }
            if (string.IsNullOrWhiteSpace(HostLocalRoomBox.Text))
            {
                HostLocalRoomBox.Text = string.IsNullOrWhiteSpace(_viewModel.Comms.RelayRoom)
                    ? "DORNETIA-LOCAL" : _viewModel.Comms.RelayRoom;
            }
        }
    }

    /// <summary>
    /// Acts as a toggle: while a server is running it stops it; otherwise it validates the inputs,
    /// starts a server and switches the pane to its running look.
    /// </summary>
    private async void HostLocalStartStop_Click(object sender, RoutedEventArgs e)
    {
        if (_localRelayRunning)
        {
            // Any active link is toggled off and awaited before the server is torn down, whether
            // it points at this server or somewhere else.
            if (_viewModel.Link.IsConnected) await _viewModel.Link.ToggleAsync();
            StopLocalRelayServer();
            return;
        }

        // A non-numeric entry fails TryParse, and the range pattern rejects 0, negative numbers
        // and anything above 65535; all of these get the same warning.
        if (!int.TryParse(HostLocalPortBox.Text?.Trim(), out int port) || port is < 1 or > 65535)
        {
            MessageBox.Show(this, "Enter a valid port between 1 and 65535.", "DORNETIA // HOST LOCAL",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The room key is trimmed and upper-cased before hashing and display, so "dornetia-local"
        // and "DORNETIA-LOCAL" give the same key.
        string room = (HostLocalRoomBox.Text ?? "").Trim().ToUpperInvariant();
        // A whitespace-only entry has been trimmed to empty by this point and is rejected here.
        if (string.IsNullOrWhiteSpace(room))
        {
            MessageBox.Show(this, "Enter a Room Key before starting the local server.", "DORNETIA // HOST LOCAL",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The server id is "local-", then the port, then the first 12 hex digits of the room hash
        // in lower case, so the same port and room always give the same id. Video is enabled at
        // the medium preset, and the admin password is copied from the comms settings.
        var server = new RelayServer($"local-{port}-{Convert.ToHexString(RelayProtocol.HashRoom(room)).Substring(0, 12).ToLowerInvariant()}") { VideoEnabled = true, VideoQuality = VideoQualityPreset.Medium, AdminPassword = _viewModel.Comms.RelayAdminPassword };
        // On failure Start reports a message through startEx. The unstarted server is disposed,
        // and the state fields are left untouched, so the pane stays in its stopped state.
        if (!server.Start(port, room, out string startEx))
        {
            server.Dispose();
            MessageBox.Show(this, "Could not start local relay server: " + startEx, "DORNETIA // HOST LOCAL",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // These fields are set only after Start succeeds, so _localRelayRunning being true means
        // _localRelayServer holds a started server.
        _localRelayServer = server;
        _localRelayRunning = true;
        // The info line shows the LAN address for other peers, and it uses server.Port as reported
        // by the server rather than the typed value.
        string lan = GetLocalIpv4Address();
        HostLocalInfoText.Text = $"{lan}:{server.Port}  //  KEY: {room}";
        HostLocalInputsPanel.Visibility = Visibility.Collapsed;
        HostLocalRunningInfo.Visibility = Visibility.Visible;

        // Frozen brushes are immutable, so WPF can share them without tracking changes.
        var hostLocalRunningBg = new SolidColorBrush(Color.FromRgb(0x1F, 0x0B, 0x0D)); hostLocalRunningBg.Freeze();
        HostLocalStartStopBtn.Content = "STOP SERVER";
        HostLocalStartStopBtn.Background = hostLocalRunningBg;
        HostLocalStartStopBtn.Foreground = UiBrushes.Red;
        HostLocalStartStopBtn.BorderBrush = UiBrushes.Red;
        // The live dot is part of the toggle's control template, so it is found with
        // Template.FindName, passing the button as the templated parent. If the template has no
        // element of that name, nothing happens.
        if (HostLocalToggleBtn.Template.FindName("HostLocalLiveDot", HostLocalToggleBtn) is UIElement dotShow)
            dotShow.Visibility = Visibility.Visible;

        // Point the client connection settings at this local server so the user doesn't have to retype
        // host/port/room. If already connected to something else, leave it alone
        // and just expose the local server for other peers.
        if (!_viewModel.Link.IsConnected)
        {
            // Loopback is used because the server runs inside this process.
            _viewModel.Comms.RelayHost = "127.0.0.1";
            _viewModel.Comms.RelayPort = server.Port;
            _viewModel.Comms.RelayRoom = room;
            // The LINK button copies the form into the link, so the form carries the address.
            RelayHostBox.Text = "127.0.0.1";
            RelayPortBox.Text = server.Port.ToString();
            RelayRoomBox.Text = room;
        }
    }

    /// <summary>
    /// The fields are cleared before Stop and Dispose run, so the state reads as stopped even if
    /// either call throws. Exceptions are swallowed so that the UI reset below always runs.
    /// </summary>
    private void StopLocalRelayServer()
    {
        var server = _localRelayServer;
        _localRelayServer = null;
        _localRelayRunning = false;
        if (server != null)
        {
            try { server.Stop(); server.Dispose(); } catch { }
        }
        HostLocalRunningInfo.Visibility = Visibility.Collapsed;
        HostLocalInputsPanel.Visibility = Visibility.Visible;
        HostLocalInfoText.Text = "";
        HostLocalStartStopBtn.Content = "START SERVER";
        // ClearValue is used instead of assigning a brush, so the background falls back to its
        // style or template value.
        HostLocalStartStopBtn.ClearValue(Control.BackgroundProperty);
        // Theme resources are used when they are present; otherwise it falls back to
        // UiBrushes.Green.
        HostLocalStartStopBtn.Foreground = TryFindResource("GreenBrightBrush") as Brush ?? UiBrushes.Green;
        HostLocalStartStopBtn.BorderBrush = TryFindResource("GreenBrush") as Brush ?? UiBrushes.Green;
        if (HostLocalToggleBtn.Template.FindName("HostLocalLiveDot", HostLocalToggleBtn) is UIElement dotHide)
            dotHide.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Returns the IPv4 address of the interface the operating system would use for outbound
    /// traffic.
    /// </summary>
    private static string GetLocalIpv4Address()
    {
        try
        {
            using (var socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
                System.Net.Sockets.SocketType.Dgram, System.Net.Sockets.ProtocolType.IP))
            {
                // Connecting a UDP socket sends no packets. It only fixes a remote endpoint, which
                // makes the OS choose a route and bind a local address that LocalEndPoint then
                // reports.
                socket.Connect("8.8.8.8", 65530);
                if (socket.LocalEndPoint is IPEndPoint endPoint) return endPoint.Address.ToString();
            }
        }
        catch { }
        // Reached when there is no route, when a socket call throws, or when the local endpoint is
        // not an IPEndPoint; the pane then shows loopback.
        return "127.0.0.1";
    }

    /// <summary>
    /// The mode is matched without regard to case, and anything unrecognised, including null, falls
    /// back to COMMS. For example, "starmap" becomes STARMAP and "foo" becomes COMMS.
    /// </summary>
    private void SetCommsViewMode(string mode)
    {
        bool starmap = string.Equals(mode, "STARMAP", StringComparison.OrdinalIgnoreCase);
        bool compact = string.Equals(mode, "COMPACT", StringComparison.OrdinalIgnoreCase);
        bool stats = string.Equals(mode, "STATS", StringComparison.OrdinalIgnoreCase);
        bool comms = !starmap && !compact && !stats;
        _currentCommsViewMode = starmap ? "STARMAP" : compact ? "COMPACT" : stats ? "STATS" : "COMMS";
        // The pop-out window receives the canonical upper-case name, so both views agree on the
        // mode.
        _commsPopOutWindow?.SyncActiveMode(_currentCommsViewMode);
        // These flags are read before the visibilities change, so they are true only when
        // switching into that mode from another one. Reselecting comms or starmap therefore plays
        // no reveal.
        bool fromComms = comms && CommsMainContentGrid.Visibility != Visibility.Visible;
        bool fromStarmap = starmap && CommsStarmapHost.Visibility != Visibility.Visible;
        CommsMainContentGrid.Visibility = comms ? Visibility.Visible : Visibility.Collapsed;
        CommsStarmapHost.Visibility = starmap ? Visibility.Visible : Visibility.Collapsed;
        CommsCompactPane.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
        CommsStatisticsPane.Visibility = stats ? Visibility.Visible : Visibility.Collapsed;
        // Active and inactive brushes are built on every call. Resource brushes are used where the
        // theme defines them, with fixed colours as the fallback.
        var activeBg = new SolidColorBrush(Color.FromRgb(0x0B, 0x28, 0x33)); activeBg.Freeze();
        var activeFg = UiBrushes.Cyan;
        var inactiveBg = new SolidColorBrush(Color.FromRgb(0x0A, 0x14, 0x10)); inactiveBg.Freeze();
        var inactiveBorder = TryFindResource("LineBrightBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(0x27, 0x58, 0x42));
        var inactiveFg = TryFindResource("GreenBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(0x6A, 0xF7, 0xA0));
        CommsViewBtn.Background    = comms    ? activeBg : inactiveBg;
        CommsViewBtn.BorderBrush   = comms    ? activeFg : inactiveBorder;
        CommsViewBtn.Foreground    = comms    ? activeFg : inactiveFg;
        StarmapViewBtn.Background  = starmap ? activeBg : inactiveBg;
        StarmapViewBtn.BorderBrush = starmap  ? activeFg : inactiveBorder;
        StarmapViewBtn.Foreground  = starmap  ? activeFg : inactiveFg;
        CompactViewBtn.Background  = compact  ? activeBg : inactiveBg;
        CompactViewBtn.BorderBrush = compact  ? activeFg : inactiveBorder;
        CompactViewBtn.Foreground  = compact  ? activeFg : inactiveFg;
        StatsViewBtn.Background    = stats    ? activeBg : inactiveBg;
        StatsViewBtn.BorderBrush   = stats    ? activeFg : inactiveBorder;
        StatsViewBtn.Foreground    = stats    ? activeFg : inactiveFg;

        // At most one reveal plays per call, picked in this order: compact, stats, a newly entered
        // starmap, then newly entered comms while a link is connected. Stats also asks the link
        // for fresh statistics first.
        if (compact)
            CommsCompactPane.PlayHoloCascadeReveal();
        else if (stats)
        {
            _viewModel.Link.RequestStatistics();
            CommsStatisticsPane.PlayHoloReveal();
        }
        else if (fromStarmap)
            CommsStarmapPane.PlayHoloCascadeReveal();
        else if (fromComms && _viewModel.Link.IsConnected)
            StartVoiceNetsHoloAnimation(opening: true);
    }

    /// <summary>
    /// Starts a 0.36-second opening effect. If the effect is already running, the frame handler is
    /// detached first so that it is never subscribed twice, and the stopwatch restarts from zero.
    /// </summary>
    private void StartStarmapHoloAnimation()
    {
        if (_starmapAnimRunning)
        {
            CompositionTarget.Rendering -= OnStarmapHoloRendering;
            _starmapAnimRunning = false;
        }
        _starmapAnimWatch = Stopwatch.StartNew();
        StarmapFxOverlay.Visibility = Visibility.Visible;
        // BitmapCache renders the pane as a bitmap while it is scaled and faded each frame. The
        // final tick sets CacheMode back to null.
        CommsStarmapPane.CacheMode = new BitmapCache { EnableClearType = true, SnapsToDevicePixels = false };
        var beam = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1)
        };
        // This is a vertical gradient that is transparent at both ends, so the beam's top and
        // bottom edges fade out.
        beam.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x44, 0xE3, 0xFF), 0.0));
        beam.GradientStops.Add(new GradientStop(Color.FromArgb(0x30, 0x2E, 0xE5, 0x8B), 0.45));
        beam.GradientStops.Add(new GradientStop(Color.FromArgb(0xCC, 0x44, 0xE3, 0xFF), 0.84));
        beam.GradientStops.Add(new GradientStop(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF), 0.93));
        beam.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x44, 0xE3, 0xFF), 1.0));
        beam.Freeze();
        StarmapScanBeam.Background = beam;

        _starmapAnimRunning = true;
        // One tick is run right away so the first frame is applied before the first Rendering
        // event arrives.
        TickStarmapHoloAnimation();
        CompositionTarget.Rendering += OnStarmapHoloRendering;
    }

    private void OnStarmapHoloRendering(object? sender, EventArgs e) => TickStarmapHoloAnimation();

    /// <summary>
    /// Elapsed time is normalised to t in the range 0 to 1 over 0.36 seconds. With no stopwatch,
    /// elapsed defaults to 0.36, so t is 1 and the effect jumps straight to its final state.
    /// </summary>
    private void TickStarmapHoloAnimation()
    {
        double elapsed = _starmapAnimWatch?.Elapsed.TotalSeconds ?? 0.36;
        double t = Math.Clamp(elapsed / 0.36, 0, 1);
        // If the host has not been laid out yet (height 20 or less), a height of 560 sets how far
        // the scan beam travels.
        double height = CommsStarmapHost.ActualHeight > 20 ? CommsStarmapHost.ActualHeight : 560;

        // Final frame: the handler is detached, the cache is removed, and every transform and
        // opacity goes back to its resting value, so the pane looks exactly as it would without
        // the effect.
        if (t >= 1.0)
        {
            if (_starmapAnimRunning)
            {
                CompositionTarget.Rendering -= OnStarmapHoloRendering;
                _starmapAnimRunning = false;
            }
            CommsStarmapPane.CacheMode = null;
            StarmapFxOverlay.Visibility = Visibility.Collapsed;
            StarmapScale.ScaleX = 1.0;
            StarmapScale.ScaleY = 1.0;
            StarmapTrans.X = 0;
            StarmapTrans.Y = 0;
            CommsStarmapPane.Opacity = 1;
            StarmapScanBeam.Opacity = 0;
            StarmapReticles.Opacity = 0;
            StarmapCollapseBar.Opacity = 0;
            StarmapFxTint.Opacity = 0;
            return;
        }

        // The pane opens over the first 42% of t with a cubic ease-out. At t 0.21, openT is 0.5
        // and ease is 0.875, which gives ScaleY of about 0.879 and ScaleX of 0.9925.
        double openT = Math.Clamp(t / 0.42, 0, 1);
        double ease = 1 - Math.Pow(1 - openT, 3);
        StarmapScale.ScaleY = 0.03 + 0.97 * ease;
        StarmapScale.ScaleX = 0.94 + 0.06 * ease;

        // Opacity ramps from 0.45 to 0.9 until t reaches 0.16, holds at 0.6 until 0.26, holds at
        // 0.96 until 0.38, then rises from 0.86 to 1.0 at t 1. The steps produce a flicker.
        CommsStarmapPane.Opacity = t < 0.16
            ? 0.45 + 0.45 * (t / 0.16)
            : t < 0.26
                ? 0.6
                : t < 0.38
                    ? 0.96
                    : 0.86 + 0.14 * Math.Clamp((t - 0.38) / 0.62, 0, 1);

        // Horizontal jitter is a high-frequency sine with a 3-pixel amplitude that shrinks
        // linearly to zero at t 0.38. The vertical offset drops from 6 pixels to 0 as the ease
        // completes.
        StarmapTrans.X = t < 0.38 ? Math.Sin(t * 145) * 3 * (1 - t / 0.38) : 0;
        StarmapTrans.Y = (1 - ease) * 6;

        // The scan beam moves from 56 pixels above the top down to the full height, finishing at t
        // 0.92. For a height of 560 and scanT of 0.5, Y is -56 + 0.5 × 616 = 252. The beam stays
        // at 0.92 opacity until scanT 0.84, then fades linearly to 0.
        double scanT = Math.Clamp(t / 0.92, 0, 1);
        StarmapScanTrans.Y = -56 + scanT * (height + 56);
        StarmapScanBeam.Opacity = scanT < 0.84 ? 0.92 : (1 - scanT) / 0.16 * 0.92;

        // The reticles shrink from 1.035 to 1.0 with a cubic ease over the first 55% of t. They
        // stay at 0.95 opacity until t 0.65, then fade to 0.
        double reticleT = 1 - Math.Pow(1 - Math.Clamp(t / 0.55, 0, 1), 3);
        StarmapReticleScale.ScaleX = 1.035 - 0.035 * reticleT;
        StarmapReticleScale.ScaleY = 1.035 - 0.035 * reticleT;
        StarmapReticles.Opacity = t < 0.65 ? 0.95 : Math.Clamp((1 - t) / 0.35, 0, 1);

        // The collapse bar fades out over the first 22% of t, and the tint fades from 0.70 to 0
        // over the first 40%.
        StarmapCollapseBar.Opacity = t < 0.22 ? 1 - (t / 0.22) : 0;
        StarmapFxTint.Opacity = t < 0.4 ? (1 - t / 0.4) * 0.70 : 0;
    }

    private void EnableOverlay()
    {
        // Returning early while the overlay is on keeps the saved bounds from being overwritten by
        // the overlay's full-screen values.
        if (_overlayEnabled) return;
        // The foreground window is captured before any window change, so focus can be handed back
        // later.
        IntPtr previousForeground = GetForegroundWindow();
        bool wasMinimized = WindowState == WindowState.Minimized
                            || (_hwnd != IntPtr.Zero && IsIconic(_hwnd));
        // In the Normal state the current position and size are saved. When the window is
        // maximized or minimized, RestoreBounds is saved, unless it is empty or has no size, in
        // which case the current values are used. Math.Max keeps every size at least 1.
        _savedBounds = WindowState == WindowState.Normal && !wasMinimized
            ? new Rect(Left, Top, Math.Max(1, ActualWidth), Math.Max(1, ActualHeight))
            : RestoreBounds.IsEmpty || RestoreBounds.Width <= 0 || RestoreBounds.Height <= 0
                ? new Rect(Left, Top, Math.Max(1, ActualWidth), Math.Max(1, ActualHeight))
                : RestoreBounds;
        // A minimized window comes back as Normal when the overlay ends, not minimized again.
        _savedState = wasMinimized ? WindowState.Normal : WindowState;
        _savedTopmost = Topmost;
        _savedResizeMode = ResizeMode;
        _savedMinWidth = MinWidth;
        _savedMinHeight = MinHeight;
        NormalRoot.Visibility = Visibility.Collapsed;
        OverlayRoot.Visibility = Visibility.Visible;
        // No resizing, zero minimum sizes and a zero caption and resize border keep the window
        // chrome from grabbing input over the overlay or limiting its size.
        ResizeMode = ResizeMode.NoResize;
        MinWidth = 0;
        MinHeight = 0;
        if (_windowChrome != null)
        {
            _windowChrome.CaptionHeight = 0;
            _windowChrome.ResizeBorderThickness = new Thickness(0);
        }
        if (wasMinimized)
            ShowWindow(_hwnd, SwShow); // un-minimize without steering focus (no SW_RESTORE)
        // The window is forced to Normal so the explicit screen bounds set below apply to the
        // visible window.
        if (WindowState != WindowState.Normal) WindowState = WindowState.Normal;
        ApplyOverlayStyle(true);
        // Size the overlay to the primary screen as a normal window.
        Left = 0; Top = 0;
        Width = Math.Max(1, SystemParameters.PrimaryScreenWidth);
        Height = Math.Max(1, SystemParameters.PrimaryScreenHeight);
        // The auto scale is based on screen height. A stored scale is used only when auto is off
        // and the value is finite and positive. The overlay scale is clamped to OverlayMinScale
        // through GetMaxOverlayScale(), and the nameplate scale to 0.5 through 2, so a stored
        // nameplate scale of 3 becomes 2.
        double autoOverlayScale = UiScaleService.ComputeAutoOverlayScale(Height);
        _overlayScale = Math.Clamp(_overlayLayout.AutoScale
            ? autoOverlayScale
            : double.IsFinite(_overlayLayout.Scale) && _overlayLayout.Scale > 0
                ? _overlayLayout.Scale
                : autoOverlayScale, OverlayMinScale, GetMaxOverlayScale());
        _nameplateScale = Math.Clamp(_overlayLayout.AutoNameplateScale
            ? autoOverlayScale
            : double.IsFinite(_overlayLayout.NameplateScale) && _overlayLayout.NameplateScale > 0
                ? _overlayLayout.NameplateScale
                : autoOverlayScale, 0.5, 2);
        // The saved content position is used only when both coordinates exist and are finite.
        // Otherwise the content starts at the old window's top-left corner.
        if (_overlayLayout.ContentLeft.HasValue && _overlayLayout.ContentTop.HasValue
            && double.IsFinite(_overlayLayout.ContentLeft.Value) && double.IsFinite(_overlayLayout.ContentTop.Value))
        {
            _contentLeft = _overlayLayout.ContentLeft.Value;
            _contentTop = _overlayLayout.ContentTop.Value;
        }
        else
        {
            _contentLeft = _savedBounds.Left;
            _contentTop = _savedBounds.Top;
        }
        _layoutReady = true;
        ApplyOverlayScale();
        ApplyCellOffsets();
        ApplyOverlayCellVisibility();
        ApplyNameplatePosition();
        _overlayEnabled = true;
        App.Log($"OVERLAY ON (min={wasMinimized})");
        ApplyOverlayLayers();

        UpdateLayout();
        Topmost = true;
        ApplyOverlayStyle(true);
        PromoteOverlayTopmost();
        // Hand focus back to the previously focused window when coming out of a minimized state.
        if (wasMinimized && previousForeground != IntPtr.Zero && previousForeground != _hwnd)
            SetForegroundWindow(previousForeground);
        _topmostTimer.Start();
        // These deferred passes repeat the nameplate placement once layout has measured
        // ActualWidth and ActualHeight, which corner anchoring requires. Each pass checks
        // _overlayEnabled because the overlay may be turned off before the pass runs.
        Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
        {
            if (!_overlayEnabled) return;
            ApplyNameplatePosition();
            FitNameplateToScreen();
            PromoteOverlayTopmost();
        });
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            if (_overlayEnabled) FitNameplateToScreen();
        });
        InstallOverlayKeys();
    }

    private void DisableOverlay()
    {
        // Returning early when the overlay is off stops the saved fields from being applied when
        // nothing was saved for this session.
        if (!_overlayEnabled) return;
        // Reset floating-HUD overlay so the cyber HUD returns to the regular tactical
        // workspace when the overlay is turned off (F9 / ctrl+esc / OVERLAY button).
        _flightHudOverlayOn = false;
        _voipOverlayOn = false;
        OverlayContent.Visibility = Visibility.Collapsed;
        FlightHudOverlayHost.Visibility = Visibility.Collapsed;
        FlightHudOverlayBadge.Visibility = Visibility.Collapsed;
        CommsHudOverlayHost.Visibility = Visibility.Collapsed;
        CommsNameplate.Visibility = Visibility.Collapsed;
        VideoFeedOverlay.Visibility = Visibility.Collapsed;
        NameplateFitScale.ScaleX = 1;
        NameplateFitScale.ScaleY = 1;
        CancelMouseModeForExit();
        _mouseHoldKeyHeld = false;
        _topmostTimer.Stop();
        RemoveOverlayKeys();
        // The layout is saved while _overlayEnabled is still true, before the flag is cleared.
        SaveOverlayLayout();
        _overlayEnabled = false;
        App.Log("OVERLAY OFF");
        if (_windowChrome != null)
        {
            // The caption height follows the desktop UI scale, so a scale of 1.25 gives 75.
            _windowChrome.CaptionHeight = Math.Round(60 * _desktopUiScale);
            _windowChrome.ResizeBorderThickness = new Thickness(6);
        }

        // Drop the overlay style and TOPMOST before restoring the saved window bounds.
        ApplyOverlayStyle(false);
        Topmost = _savedTopmost;
        NormalRoot.Visibility = Visibility.Visible;
        OverlayRoot.Visibility = Visibility.Collapsed;
        ResizeMode = _savedResizeMode;
        MinWidth = _savedMinWidth;
        MinHeight = _savedMinHeight;
        // A hidden window is shown first so that the restored state and bounds apply to a visible
        // window.
        if (!IsVisible) Show();
        if (_savedState == WindowState.Maximized)
            WindowState = WindowState.Maximized;
        else
        {
            WindowState = WindowState.Normal;
            Left = _savedBounds.Left; Top = _savedBounds.Top;
            // Sizes are kept at or above the minimums restored just above. For example, a saved
            // width of 600 with MinWidth 800 restores to 800.
            Width = Math.Max(_savedMinWidth, _savedBounds.Width);
            Height = Math.Max(_savedMinHeight, _savedBounds.Height);
        }
    }

    /// <summary>
    /// When the flight HUD is visible, only its offset moves, clamped to ±max(400, 75% of width); a
    /// window 1920 wide allows ±1440. Otherwise the main content moves and is clamped to the
    /// screen. Both paths schedule a layout save.
    /// </summary>
    private void MoveOverlay(double dx, double dy)
    {
        if (!_overlayEnabled) return;
        if (FlightHudOverlayHost.Visibility == Visibility.Visible)
        {
            double maxX = Math.Max(400, ActualWidth * 0.75);
            double maxY = Math.Max(250, ActualHeight * 0.75);
            FlightHudOverlayOffset.X = Math.Clamp(FlightHudOverlayOffset.X + dx, -maxX, maxX);
            FlightHudOverlayOffset.Y = Math.Clamp(FlightHudOverlayOffset.Y + dy, -maxY, maxY);
            ScheduleLayoutSave();
            return;
        }
        _contentLeft += dx;
        _contentTop += dy;
        ClampContentToScreen();
        UpdateContentPosition();
        ScheduleLayoutSave();
    }

    private void ResizeNameplate(double delta)
    {
        // The scale is clamped to 0.5–2. A change under 0.001, such as a step past a limit,
        // returns without saving or logging.
        double next = Math.Clamp(_nameplateScale + delta, 0.5, 2);
        if (Math.Abs(next - _nameplateScale) < 0.001) return;
        _nameplateScale = next;
        // Turning auto off makes EnableOverlay restore this manual size instead of recalculating
        // it.
        _overlayLayout.AutoNameplateScale = false;
        NameplateScale.ScaleX = _nameplateScale;
        NameplateScale.ScaleY = _nameplateScale;
        // Display formatting is kept only at a scale within 0.01 of 1:1; any real scaling switches
        // text to Ideal.
        TextOptions.SetTextFormattingMode(CommsNameplate,
            Math.Abs(_nameplateScale - 1) > 0.01
                ? TextFormattingMode.Ideal
                : TextFormattingMode.Display);
        if (_overlayEnabled) { ApplyNameplatePosition(); FitNameplateToScreen(); }
        ScheduleLayoutSave();
        App.Log($"NAMEPLATE SCALE {_nameplateScale:F2}");
    }

    // anchorCenterX / anchorCenterY: keep that overlay-canvas (screen) X/Y at the centre of the content
    // across the rescale; without them the content keeps its current top-left corner.
    private void ApplyOverlayScale(double? anchorCenterX = null, double? anchorCenterY = null)
    {
        OverlayScale.ScaleX = _overlayScale;
        OverlayScale.ScaleY = _overlayScale;
        NameplateScale.ScaleX = _nameplateScale;
        NameplateScale.ScaleY = _nameplateScale;
        TextOptions.SetTextFormattingMode(OverlayContent,
            Math.Abs(_overlayScale - 1) > 0.01
                ? TextFormattingMode.Ideal
                : TextFormattingMode.Display);
        TextOptions.SetTextFormattingMode(CommsNameplate,
            Math.Abs(_nameplateScale - 1) > 0.01
                ? TextFormattingMode.Ideal
                : TextFormattingMode.Display);
        // The content's top-left is moved so the anchor sits at its centre. For example, a scaled
        // width of 1200 with an anchor X of 960 sets _contentLeft to 360.
        double scaledWidth = OverlayBaseWidth * _overlayScale;
        double scaledHeight = OverlayBaseHeight * _overlayScale;
        if (anchorCenterX.HasValue) _contentLeft = anchorCenterX.Value - scaledWidth / 2;
        if (anchorCenterY.HasValue) _contentTop = anchorCenterY.Value - scaledHeight / 2;
        ClampContentToScreen();
        UpdateContentPosition();
        FitNameplateToScreen();
    }

    private void UpdateContentPosition()
    {
        // Content coordinates are screen-based, so subtracting the window's Left and Top gives the
        // canvas offset, and the content stays in place on screen wherever the window is.
        Canvas.SetLeft(OverlayContent, _contentLeft - Left);
        Canvas.SetTop(OverlayContent, _contentTop - Top);
    }

    private void ApplyNameplatePosition()
    {
        // Prefer corner-based anchoring so scale changes don't push the pill off-canvas.
        string corner = _overlayLayout.NameplateCorner;
        // Corner anchoring needs measured sizes for both the nameplate and the canvas, so before
        // the first layout it falls back to the path below.
        if (!string.IsNullOrWhiteSpace(corner)
            && CommsNameplate.ActualWidth > 1 && CommsNameplate.ActualHeight > 1
            && OverlayCanvas.ActualWidth > 1 && OverlayCanvas.ActualHeight > 1)
        {
            PositionNameplateAtCorner(corner);
            return;
        }
        // Fallback: restore saved coords or default to bottom-left.
        if (_overlayLayout.NameplateLeft.HasValue && _overlayLayout.NameplateTop.HasValue)
        {
            Canvas.SetLeft(CommsNameplate, _overlayLayout.NameplateLeft.Value - Left);
            Canvas.SetTop(CommsNameplate, _overlayLayout.NameplateTop.Value - Top);
            // Clearing Bottom leaves Top as the only vertical position, undoing the bottom-based
            // default placement.
            Canvas.SetBottom(CommsNameplate, double.NaN);
            ClampNameplateToScreen();
        }
        else
        {
            // The default is a 20-pixel margin from the bottom-left, with Top cleared so Bottom
            // governs.
            Canvas.SetLeft(CommsNameplate, 20);
            Canvas.SetBottom(CommsNameplate, 20);
            Canvas.SetTop(CommsNameplate, double.NaN);
        }
    }

    private void PositionNameplateAtCorner(string corner)
    {
        // The footprint includes both the user scale and the fit scale. Right and bottom corners
        // keep a 20-pixel margin but never go below 20; on a canvas 1920 wide with a scaled width
        // of 300, left is 1600. Any corner string other than the three handled here ends up at the
        // top-left.
        double scaledW = Math.Max(1, CommsNameplate.ActualWidth * _nameplateScale * NameplateFitScale.ScaleX);
        double scaledH = Math.Max(1, CommsNameplate.ActualHeight * _nameplateScale * NameplateFitScale.ScaleY);
        double canvasW = OverlayCanvas.ActualWidth;
        double canvasH = OverlayCanvas.ActualHeight;
        bool useRight = corner is "TOP_RIGHT" or "BOTTOM_RIGHT";
        bool useBottom = corner is "BOTTOM_LEFT" or "BOTTOM_RIGHT";
        double left = useRight ? Math.Max(20, canvasW - scaledW - 20) : 20;
        double top  = useBottom ? Math.Max(20, canvasH - scaledH - 20) : 20;
        Canvas.SetLeft(CommsNameplate, left);
        Canvas.SetTop(CommsNameplate, top);
        Canvas.SetBottom(CommsNameplate, double.NaN);
        ClampNameplateToScreen();
    }
}
