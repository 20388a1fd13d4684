/*
 * Runs hologram-style transitions for the voice-nets panel and for the HUD tab pages of the main
 * window. The voice-nets transition is driven frame by frame. StartVoiceNetsHoloAnimation sets up
 * brushes and caches, then subscribes to CompositionTarget.Rendering. Each frame,
 * TickVoiceNetsHoloAnimation derives every transform and opacity from the elapsed seconds of the
 * shared stopwatch, and unsubscribes itself when the timeline ends. On the HUD, comms and flight
 * tab controls, header clicks are intercepted on mouse-down: the outgoing HoloBox group plays a
 * staggered shutdown, and only its completion callback changes the selection, after which the HUD
 * and comms selection handlers boot the incoming group. The shared counter _hudTabTransitionGen
 * makes callbacks from older transitions do nothing once a newer click has started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using dorvonix.Controls;

namespace dorvonix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Starts an open transition (cyan accents) or a close transition (red accents). The
        /// stopwatch restarts, so a reversal mid-animation begins again from t = 0 instead of
        /// continuing from the current pose. When opening, the connected-players panel is animated
        /// as well and shares the same frozen beam and tint brushes.
        /// </summary>
        private void StartVoiceNetsHoloAnimation(bool opening)
        {
            // A running transition is unhooked first; without this, the += at the end would add a
            // second subscription and the tick would run twice per frame.
            if (_voiceNetsAnimRunning)
            {
                CompositionTarget.Rendering -= OnVoiceNetsHoloRendering;
                _voiceNetsAnimRunning = false;
            }

            _voiceNetsAnimOpening = opening;
            _voiceNetsAnimWatch = Stopwatch.StartNew();
            VoiceNetsHost.Visibility = Visibility.Visible;
            VoiceNetsFxOverlay.Visibility = Visibility.Visible;
            // The panel is bitmap-cached only while it is being scaled every frame; both finishing
            // branches of the tick set CacheMode back to null.
            VoiceNetsPanel.CacheMode = new BitmapCache { EnableClearType = true, SnapsToDevicePixels = false };
            if (opening)
            {
                ConnectedPlayersPanel.CacheMode = new BitmapCache { EnableClearType = true, SnapsToDevicePixels = false };
                ConnectedPlayersFxOverlay.Visibility = Visibility.Visible;
            }
            else
            {
                // Only the opening path animates the connected-players panel, so on close it is
                // put straight back to its resting pose.
                ResetConnectedPlayersHoloVisuals();
            }

            Brush holoAccent = opening
                ? (Brush)FindResource("CyanBrush")
                : (Brush)FindResource("RedBrush");
            VoiceNetsCornerTL.Stroke = holoAccent;
            VoiceNetsCornerTR.Stroke = holoAccent;
            VoiceNetsCornerBL.Stroke = holoAccent;
            VoiceNetsCornerBR.Stroke = holoAccent;
            VoiceNetsCollapseBar.Background = holoAccent;

            // Frozen brushes cannot be modified, which lets the opening path assign the same
            // instance to both panels' tints and beams.
            SolidColorBrush fxTintBrush = opening
                ? new SolidColorBrush(Color.FromArgb(0x2A, 0x44, 0xE3, 0xFF))
                : new SolidColorBrush(Color.FromArgb(0x2E, 0xFF, 0x5B, 0x5B));
            fxTintBrush.Freeze();
            VoiceNetsFxTint.Background = fxTintBrush;

            // The gradient runs top to bottom. The opening beam moves downward and has its white
            // band near the bottom (0.84–0.93). The closing beam moves upward and has its hottest
            // stop near the top (0.08).
            LinearGradientBrush beamBrush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1)
            };
            if (opening)
            {
                beamBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x44, 0xE3, 0xFF), 0.0));
                beamBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0x30, 0x2E, 0xE5, 0x8B), 0.45));
                beamBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0xCC, 0x44, 0xE3, 0xFF), 0.84));
                beamBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF), 0.93));
                beamBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x44, 0xE3, 0xFF), 1.0));
            }
            else
            {
                beamBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0xFF, 0x5B, 0x5B), 0.0));
                beamBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0xFF, 0xFF, 0xE0, 0xC0), 0.08));
                beamBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0xCC, 0xFF, 0x5B, 0x5B), 0.18));
                beamBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0x38, 0xFF, 0xB4, 0x4C), 0.55));
                beamBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0xFF, 0x5B, 0x5B), 1.0));
            }
            beamBrush.Freeze();
            VoiceNetsScanBeam.Background = beamBrush;
            if (opening)
            {
                ConnectedPlayersScanBeam.Background = beamBrush;
                ConnectedPlayersFxTint.Background = fxTintBrush;
            }

            // One tick runs synchronously before subscribing, so the first rendered frame already
            // shows the t ≈ 0 pose rather than the panel's previous state.
            _voiceNetsAnimRunning = true;
            TickVoiceNetsHoloAnimation();
            CompositionTarget.Rendering += OnVoiceNetsHoloRendering;
        }

        /// <summary>
        /// Restores the connected-players panel to rest: cache cleared, overlay collapsed, identity
        /// scale and offset, full opacity, and transparent effect layers. It is called when a close
        /// starts, on every frame after its 0.42 s opening phase, and on the final opening frame,
        /// so it must stay idempotent.
        /// </summary>
        private void ResetConnectedPlayersHoloVisuals()
        {
            ConnectedPlayersPanel.CacheMode = null;
            ConnectedPlayersFxOverlay.Visibility = Visibility.Collapsed;
            ConnectedPlayersScale.ScaleX = 1.0;
            ConnectedPlayersScale.ScaleY = 1.0;
            ConnectedPlayersTranslate.X = 0;
            ConnectedPlayersTranslate.Y = 0;
            ConnectedPlayersPanel.Opacity = 1.0;
            ConnectedPlayersScanBeam.Opacity = 0;
            ConnectedPlayersReticles.Opacity = 0;
            ConnectedPlayersCollapseBar.Opacity = 0;
            ConnectedPlayersFxTint.Opacity = 0;
        }

        private void OnVoiceNetsHoloRendering(object? sender, EventArgs e) => TickVoiceNetsHoloAnimation();

        /// <summary>
        /// The pose is a pure function of elapsed time, so dropped frames skip ahead rather than
        /// slowing the animation. A null stopwatch reads as 0.8 s, which is the end of the opening
        /// (0.3 + 0.5) and past the 0.5 s close. A host shorter than 20 px, such as one not yet
        /// laid out, is treated as 540 px tall.
        /// </summary>
        private void TickVoiceNetsHoloAnimation()
        {
            double t = _voiceNetsAnimWatch?.Elapsed.TotalSeconds ?? 0.8;
            double hostH = VoiceNetsHost.ActualHeight > 20 ? VoiceNetsHost.ActualHeight : 540;

            if (_voiceNetsAnimOpening)
            {
                // Opening timeline: the connected-players panel animates from 0 to 0.42 s. The
                // voice-nets panel stays hidden until 0.3 s, then animates for 0.5 s, finishing at
                // 0.8 s.
                const double panelOpenTotal = 0.42;
                double p2 = Math.Clamp(t / panelOpenTotal, 0.0, 1.0);

                if (p2 >= 1.0)
                {
                    ResetConnectedPlayersHoloVisuals();
                }
                else
                {
                    double connectedHostH = ConnectedPlayersHost.ActualHeight > 20 ? ConnectedPlayersHost.ActualHeight : 420;
                    const double expandPhase = 0.36;
                    // Expansion uses only the first 36% of progress, with an ease-out cubic. At p2
                    // = 0.18, pe = 0.5 and ease = 1 − 0.125 = 0.875, so ScaleY = 0.02 + 0.98 ×
                    // 0.875 ≈ 0.878.
                    double pe = Math.Clamp(p2 / expandPhase, 0.0, 1.0);
                    double ease = 1 - Math.Pow(1 - pe, 3);
                    ConnectedPlayersScale.ScaleY = 0.02 + 0.98 * ease;
                    ConnectedPlayersScale.ScaleX = 0.94 + 0.06 * ease;
                    // Opacity flickers in steps. It ramps from 0.45 to 0.9 until 0.14, then holds
                    // 0.58, 0.96 and 0.78 in fixed bands, then climbs linearly from 0.85 at 0.36
                    // to 1.0 at p2 = 1.
                    ConnectedPlayersPanel.Opacity = p2 < 0.14 ? 0.45 + 0.45 * (p2 / 0.14)
                        : p2 < 0.22 ? 0.58
                        : p2 < 0.30 ? 0.96
                        : p2 < 0.36 ? 0.78
                        : 0.85 + 0.15 * Math.Clamp((p2 - 0.36) / 0.64, 0.0, 1.0);
                    // The jitter amplitude decays linearly to zero when p2 reaches 0.35.
                    ConnectedPlayersTranslate.X = p2 < 0.35
                        ? Math.Sin(p2 * 140.0) * 3.0 * (1.0 - p2 / 0.35)
                        : 0;
                    // The panel drops in from 6 px below, reaching 0 as the ease reaches 1.
                    ConnectedPlayersTranslate.Y = (1 - ease) * 6.0;

                    // The beam travels from 54 px above the host to its bottom edge over the first
                    // 92% of progress, and fades across the last 15% of that travel; at scanP =
                    // 0.925, opacity = 0.075 / 0.15 × 0.92 = 0.46.
                    double scanP = Math.Clamp(p2 / 0.92, 0.0, 1.0);
                    ConnectedPlayersScanTransform.Y = -54 + scanP * (connectedHostH + 54);
                    ConnectedPlayersScanBeam.Opacity = scanP < 0.85 ? 0.92 : (1.0 - scanP) / 0.15 * 0.92;

                    // Reticles start 4.5% oversized and settle to scale 1 by p2 = 0.55 with the
                    // same ease-out cubic. They hold 0.95 opacity until 0.65, then fade to 0.
                    double reticleP = 1 - Math.Pow(1 - Math.Clamp(p2 / 0.55, 0.0, 1.0), 3.0);
                    double reticleOpen = 1.045 - 0.045 * reticleP;
                    ConnectedPlayersReticleScale.ScaleX = reticleOpen;
                    ConnectedPlayersReticleScale.ScaleY = reticleOpen;
                    ConnectedPlayersReticles.Opacity = p2 < 0.65 ? 0.95 : Math.Clamp((1.0 - p2) / 0.35, 0.0, 1.0);
                    // The collapse bar fades out over the first 20% of progress, and the tint
                    // fades from 0.75 to 0 over the first 40%.
                    ConnectedPlayersCollapseBar.Opacity = p2 < 0.20 ? 1.0 - p2 / 0.20 : 0;
                    ConnectedPlayersFxTint.Opacity = p2 < 0.4 ? (1.0 - p2 / 0.4) * 0.75 : 0;
                }

                const double connectedPhase = 0.3;
                // Before 0.3 s the voice-nets panel is held invisible, flattened to 2% height,
                // with its overlay collapsed, so only the connected-players panel shows.
                if (t < connectedPhase)
                {
                    VoiceNetsPanel.Opacity = 0;
                    VoiceNetsScale.ScaleX = 0.94;
                    VoiceNetsScale.ScaleY = 0.02;
                    VoiceNetsTranslate.X = 0;
                    VoiceNetsTranslate.Y = 6;
                    VoiceNetsFxOverlay.Visibility = Visibility.Collapsed;
                    return;
                }

                VoiceNetsFxOverlay.Visibility = Visibility.Visible;
                // p maps 0.3–0.8 s onto 0–1; for example, t = 0.55 s gives p = 0.5.
                double p = Math.Clamp((t - connectedPhase) / 0.5, 0.0, 1.0);

                // Final opening frame: unhook the handler, clear the running flag and both caches,
                // and leave both panels at rest with the host visible.
                if (p >= 1.0)
                {
                    CompositionTarget.Rendering -= OnVoiceNetsHoloRendering;
                    _voiceNetsAnimRunning = false;
                    ResetConnectedPlayersHoloVisuals();
                    VoiceNetsPanel.CacheMode = null;
                    VoiceNetsFxOverlay.Visibility = Visibility.Collapsed;
                    VoiceNetsScale.ScaleX = 1.0;
                    VoiceNetsScale.ScaleY = 1.0;
                    VoiceNetsTranslate.X = 0;
                    VoiceNetsTranslate.Y = 0;
                    VoiceNetsPanel.Opacity = 1.0;
                    VoiceNetsScanBeam.Opacity = 0;
                    VoiceNetsReticles.Opacity = 0;
                    VoiceNetsCollapseBar.Opacity = 0;
                    VoiceNetsFxTint.Opacity = 0;
                    VoiceNetsHost.Visibility = Visibility.Visible;
                    return;
                }

                // The voice-nets panel uses the same curves and constants as the connected-players
                // block above, driven by p instead of p2.
                const double voiceNetsExpandPhase = 0.36;
                double pv = Math.Clamp(p / voiceNetsExpandPhase, 0.0, 1.0);
                double easeV = 1 - Math.Pow(1 - pv, 3);
                VoiceNetsScale.ScaleY = 0.02 + 0.98 * easeV;
                VoiceNetsScale.ScaleX = 0.94 + 0.06 * easeV;
                VoiceNetsPanel.Opacity = p < 0.14 ? 0.45 + 0.45 * (p / 0.14)
                    : p < 0.22 ? 0.58
                    : p < 0.30 ? 0.96
                    : p < 0.36 ? 0.78
                    : 0.85 + 0.15 * Math.Clamp((p - 0.36) / 0.64, 0.0, 1.0);
                VoiceNetsTranslate.X = p < 0.35
                    ? Math.Sin(p * 140.0) * 3.0 * (1.0 - p / 0.35)
                    : 0;
                VoiceNetsTranslate.Y = (1 - easeV) * 6.0;

                double scanOpen = Math.Clamp(p / 0.92, 0.0, 1.0);
                VoiceNetsScanTransform.Y = -54 + scanOpen * (hostH + 54);
                VoiceNetsScanBeam.Opacity = scanOpen < 0.85 ? 0.92 : (1.0 - scanOpen) / 0.15 * 0.92;

                double reticleOpenP = 1 - Math.Pow(1 - Math.Clamp(p / 0.55, 0.0, 1.0), 3.0);
                double reticleOpenScale = 1.045 - 0.045 * reticleOpenP;
                VoiceNetsReticleScale.ScaleX = reticleOpenScale;
                VoiceNetsReticleScale.ScaleY = reticleOpenScale;
                VoiceNetsReticles.Opacity = p < 0.65 ? 0.95 : Math.Clamp((1.0 - p) / 0.35, 0.0, 1.0);
                VoiceNetsCollapseBar.Opacity = p < 0.20 ? 1.0 - p / 0.20 : 0;
                VoiceNetsFxTint.Opacity = p < 0.4 ? (1.0 - p / 0.4) * 0.75 : 0;
                return;
            }

            // The close lasts 0.5 s. Its final frame mirrors the opening's, except that the host
            // ends collapsed rather than visible.
            double closeP = Math.Clamp(t / 0.50, 0.0, 1.0);
            if (closeP >= 1.0)
            {
                CompositionTarget.Rendering -= OnVoiceNetsHoloRendering;
                _voiceNetsAnimRunning = false;
                VoiceNetsPanel.CacheMode = null;
                VoiceNetsFxOverlay.Visibility = Visibility.Collapsed;
                VoiceNetsScale.ScaleX = 1.0;
                VoiceNetsScale.ScaleY = 1.0;
                VoiceNetsTranslate.X = 0;
                VoiceNetsTranslate.Y = 0;
                VoiceNetsPanel.Opacity = 1.0;
                VoiceNetsScanBeam.Opacity = 0;
                VoiceNetsReticles.Opacity = 0;
                VoiceNetsCollapseBar.Opacity = 0;
                VoiceNetsFxTint.Opacity = 0;
                VoiceNetsHost.Visibility = Visibility.Collapsed;
                return;
            }

            // The red beam sweeps upward from the host's bottom edge to 54 px above it during the
            // first 65% of the close, then disappears.
            double phase1End = Math.Clamp(closeP / 0.65, 0.0, 1.0);
            VoiceNetsScanTransform.Y = hostH - phase1End * (hostH + 54);
            VoiceNetsScanBeam.Opacity = closeP < 0.65 ? 0.95 : 0;

            // First 60% of the close: the panel keeps full size but its opacity alternates between
            // 0.88 and 0.52 with the parity of (int)(closeP × 36). For example, closeP = 0.1 gives
            // 3, so 0.52. Jitter amplitude, reticle growth (up to 2.5%) and tint (up to 0.45) all
            // rise linearly with closeP / 0.6.
            if (closeP < 0.6)
            {
                VoiceNetsScale.ScaleX = 1.0;
                VoiceNetsScale.ScaleY = 1.0;
                VoiceNetsPanel.Opacity = (int)(closeP * 36) % 2 == 0 ? 0.88 : 0.52;
                VoiceNetsTranslate.X = Math.Sin(closeP * 170.0) * 4.0 * (closeP / 0.6);
                VoiceNetsTranslate.Y = 0;
                VoiceNetsReticles.Opacity = 0.9;
                VoiceNetsReticleScale.ScaleX = 1.0 + 0.025 * (closeP / 0.6);
                VoiceNetsReticleScale.ScaleY = 1.0 + 0.025 * (closeP / 0.6);
                VoiceNetsCollapseBar.Opacity = 0;
                VoiceNetsFxTint.Opacity = 0.45 * (closeP / 0.6);
                return;
            }

            // Second phase: a quadratic ease-in collapse spread over 0.4 of the close after 0.6.
            double phase2Raw = Math.Clamp((closeP - 0.6) / 0.4, 0.0, 1.0);
            // Quadratic ease-in: at phase2Raw = 0.5, collapseEase = 0.25, giving ScaleY = 1 −
            // 0.247 = 0.753 and ScaleX = 0.96. At the end, ScaleY reaches 0.012, a thin sliver.
            double collapseEase = phase2Raw * phase2Raw;
            VoiceNetsScale.ScaleY = Math.Max(0.012, 1.0 - 0.988 * collapseEase);
            VoiceNetsScale.ScaleX = 1.0 - 0.16 * collapseEase;
            VoiceNetsPanel.Opacity = Math.Max(0, 0.85 * (1 - phase2Raw));
            VoiceNetsTranslate.X = 0;
            // Reticles fade 1.4 times faster than the panel, reaching 0 at phase2Raw ≈ 0.71. The
            // collapse bar stays fully opaque until 0.55, then fades linearly to 0.
            VoiceNetsReticles.Opacity = Math.Max(0, 0.9 * (1 - phase2Raw * 1.4));
            VoiceNetsCollapseBar.Opacity = phase2Raw < 0.55 ? 1.0 : Math.Clamp((1 - phase2Raw) / 0.45, 0, 1);
            VoiceNetsFxTint.Opacity = Math.Max(0, 0.55 * (1 - phase2Raw));
        }

        /// <summary>
        /// Maps a comms sub-tab index to the HoloBoxes on that page. Any other index, including −1
        /// when nothing is selected, yields an empty list, which callers treat as nothing to
        /// animate.
        /// </summary>
        private IReadOnlyList<HoloBox> GetCommsHudTabHoloBoxes(int commsTabIndex) => commsTabIndex switch
        {
            0 => new[] { CommsHudHoloBox },
            1 => new[] { CommsHudSetOverlayHoloBox, CommsHudSetTuningHoloBox, CommsHudSetVideoHoloBox, CommsHudSetDisplayHoloBox },
            _ => Array.Empty<HoloBox>()
        };

        private IReadOnlyList<HoloBox> GetFlightHudTabHoloBoxes(int flightTabIndex) => flightTabIndex switch
        {
            0 => new[] { FlightHudHoloBox },
            1 => new[] { HudSetOverlayHoloBox, HudSetTuningHoloBox, HudSetCalcHoloBox, HudSetAudioHoloBox },
            _ => Array.Empty<HoloBox>()
        };

        /// <summary>
        /// HUD tabs 0 and 1 delegate to their currently selected sub-tab, so only the visible
        /// sub-page is animated.
        /// </summary>
        private IReadOnlyList<HoloBox> GetHudTabHoloBoxes(int hudTabIndex) => hudTabIndex switch
        {
            0 => GetCommsHudTabHoloBoxes(CommsHudTabs.SelectedIndex),
            1 => GetFlightHudTabHoloBoxes(FlightHudTabs.SelectedIndex),
            2 => new[] { TelemetryHoloBox },
            _ => Array.Empty<HoloBox>()
        };

        /// <summary>
        /// The boot is queued at Loaded dispatcher priority, which WPF runs after layout, so the
        /// newly selected page exists when it starts. The captured generation drops the boot if
        /// another transition begins first. Boxes are staggered 0.05 apart in the first argument.
        /// </summary>
        private void PlayHudTabBoot(int hudTabIndex)
        {
            var boxes = GetHudTabHoloBoxes(hudTabIndex);
            if (boxes.Count == 0)
                return;

            int gen = ++_hudTabTransitionGen;
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                if (gen != _hudTabTransitionGen)
                    return;
                for (int i = 0; i < boxes.Count; i++)
                    boxes[i].PlayBoot(i * 0.05, 0.48);
            }));
        }

        /// <summary>
        /// With no boxes, onCompleted runs synchronously. Otherwise only the last box, which has
        /// the largest stagger, carries the callback; that callback resets every box, since they
        /// are held hidden after shutdown, and then calls onCompleted.
        /// </summary>
        private void PlayHudTabShutdown(int hudTabIndex, Action onCompleted)
        {
            var boxes = GetHudTabHoloBoxes(hudTabIndex);
            if (boxes.Count == 0)
            {
                onCompleted();
                return;
            }

            for (int i = 0; i < boxes.Count; i++)
            {
                bool last = i == boxes.Count - 1;
                boxes[i].PlayShutdown(
                    last ? () =>
                    {
                        foreach (var box in boxes)
                            box.ResetVisuals();
                        onCompleted();
                    } : null,
                    i * 0.05,
                    0.34,
                    holdHiddenAfterShutdown: true);
            }
        }

        /// <summary>
        /// VisualTreeHelper.GetParent accepts only Visual or Visual3D. Content elements such as
        /// text runs are therefore walked through their logical parent or ContentOperations
        /// instead. The loop below never passes null here.
        /// </summary>
        private static DependencyObject? GetSafeParent(DependencyObject? current)
        {
            if (current is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D)
                return System.Windows.Media.VisualTreeHelper.GetParent(current);
            if (current is FrameworkContentElement fe)
                return fe.Parent ?? System.Windows.ContentOperations.GetParent(fe);
            if (current is System.Windows.ContentElement ce)
                return System.Windows.ContentOperations.GetParent(ce);
            return System.Windows.LogicalTreeHelper.GetParent(current!);
        }

        /// <summary>
        /// Returns the nearest TabItem whose owning ItemsControl is exactly owner. The walk stops
        /// at owner itself, so clicks in page content, or on headers of nested tab controls, return
        /// null.
        /// </summary>
        private static TabItem? FindDirectTabItemHeader(DependencyObject? source, TabControl owner)
        {
            for (DependencyObject? cur = source; cur is not null; cur = GetSafeParent(cur))
            {
                if (cur is TabItem ti && ItemsControl.ItemsControlFromItemContainer(ti) == owner)
                    return ti;
                if (ReferenceEquals(cur, owner))
                    return null;
            }

            return null;
        }

        /// <summary>
        /// A click on an unselected header is marked handled, so the TabControl does not switch
        /// immediately; the selection changes only after the outgoing page shuts down. Incrementing
        /// the generation voids pending boots and earlier shutdowns. On completion, the generation
        /// and the index bounds are rechecked, because state can change during the animation.
        /// </summary>
        private void HudTabs_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var item = FindDirectTabItemHeader(e.OriginalSource as DependencyObject, HudTabs);
            if (item is null || item.IsSelected)
                return;

            int targetIndex = HudTabs.ItemContainerGenerator.IndexFromContainer(item);
            if (targetIndex < 0 || targetIndex == HudTabs.SelectedIndex)
                return;

            e.Handled = true;
            int gen = ++_hudTabTransitionGen;
            int outgoing = HudTabs.SelectedIndex;

            PlayHudTabShutdown(outgoing, () =>
            {
                if (gen != _hudTabTransitionGen)
                    return;
                if (targetIndex >= 0 && targetIndex < HudTabs.Items.Count)
                    HudTabs.SelectedIndex = targetIndex;
            });
        }

        /// <summary>
        /// SelectionChanged also arrives from nested selectors, so only events raised by HudTabs
        /// itself count. The boot plays only once the window is loaded and main tab 1 is showing.
        /// </summary>
        private void HudTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!ReferenceEquals(e.Source, HudTabs) || !IsLoaded)
                return;
            if (MainTabs.SelectedIndex != 1)
                return;
            PlayHudTabBoot(HudTabs.SelectedIndex);
        }

        private void CommsHudTabs_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var item = FindDirectTabItemHeader(e.OriginalSource as DependencyObject, CommsHudTabs);
            if (item is null || item.IsSelected)
                return;

            int targetIndex = CommsHudTabs.ItemContainerGenerator.IndexFromContainer(item);
            if (targetIndex < 0 || targetIndex == CommsHudTabs.SelectedIndex)
                return;

            e.Handled = true;
            int gen = ++_hudTabTransitionGen;
            int outgoing = CommsHudTabs.SelectedIndex;
            // Here the shutdown is built inline. If the outgoing page has no boxes, the selection
            // changes immediately. Box visuals are reset before the generation check, so a
            // superseded shutdown still leaves its boxes restored.
            var boxes = GetCommsHudTabHoloBoxes(outgoing);
            if (boxes.Count == 0)
            {
                CommsHudTabs.SelectedIndex = targetIndex;
                return;
            }

            for (int i = 0; i < boxes.Count; i++)
            {
                bool last = i == boxes.Count - 1;
                boxes[i].PlayShutdown(
                    last ? () =>
                    {
                        foreach (var box in boxes)
                            box.ResetVisuals();
                        if (gen != _hudTabTransitionGen)
                            return;
                        if (targetIndex >= 0 && targetIndex < CommsHudTabs.Items.Count)
                            CommsHudTabs.SelectedIndex = targetIndex;
                    } : null,
                    i * 0.05,
                    0.34,
                    holdHiddenAfterShutdown: true);
            }
        }

        /// <summary>
        /// Booting HUD tab 0 resolves to the newly selected comms page's boxes, through
        /// GetHudTabHoloBoxes.
        /// </summary>
        private void CommsHudTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!ReferenceEquals(e.Source, CommsHudTabs) || !IsLoaded)
                return;
            if (MainTabs.SelectedIndex != 1 || HudTabs.SelectedIndex != 0)
                return;
            PlayHudTabBoot(0);
        }

        private void ResetCommsHudTiming_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.GameLog.ResetCommsHudTimingDefaults();
        }

        private void ToggleCommsOverlayFromUi_Click(object sender, RoutedEventArgs e)
        {
            ToggleVoipOverlay();
        }

        private void ToggleFlightOverlayFromUi_Click(object sender, RoutedEventArgs e)
        {
            ToggleFlightHudOverlay();
        }

        private void RestoreCommsHudElements_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.HudVisibility.RestoreHiddenForPreset(false, true);
            // After hidden elements are restored, both the preview and overlay comms panels are
            // refreshed.
            CommsHudPreviewPanel.RefreshLayoutAndVisibility();
            CommsHudOverlayPanel.RefreshLayoutAndVisibility();
        }

        private void FlightHudTabs_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var item = FindDirectTabItemHeader(e.OriginalSource as DependencyObject, FlightHudTabs);
            if (item is null || item.IsSelected)
                return;

            int targetIndex = FlightHudTabs.ItemContainerGenerator.IndexFromContainer(item);
            if (targetIndex < 0 || targetIndex == FlightHudTabs.SelectedIndex)
                return;

            e.Handled = true;
            int gen = ++_hudTabTransitionGen;
            int outgoing = FlightHudTabs.SelectedIndex;
            // Same flow as the comms handler, using the flight sub-tab pages and FlightHudTabs.
            var boxes = GetFlightHudTabHoloBoxes(outgoing);
            if (boxes.Count == 0)
            {
                FlightHudTabs.SelectedIndex = targetIndex;
                return;
            }

            for (int i = 0; i < boxes.Count; i++)
            {
                bool last = i == boxes.Count - 1;
                boxes[i].PlayShutdown(
                    last ? () =>
                    {
                        foreach (var box in boxes)
                            box.ResetVisuals();
                        if (gen != _hudTabTransitionGen)
                            return;
                        if (targetIndex >= 0 && targetIndex < FlightHudTabs.Items.Count)
                            FlightHudTabs.SelectedIndex = targetIndex;
                    } : null,
                    i * 0.05,
                    0.34,
                    holdHiddenAfterShutdown: true);
            }
        }
    }
}
