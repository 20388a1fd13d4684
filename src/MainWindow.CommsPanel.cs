/*
 * Drives the comms side of the main window with frame-by-frame animations and panel state. Each
 * animation reads a Stopwatch on every CompositionTarget.Rendering frame, turns the elapsed time
 * into a progress value and writes transforms, opacity and brushes directly; it unsubscribes once
 * progress reaches 1 and sets final values. The two comms expanders act as an accordion: the
 * Expanded and Collapsed handlers call AnimateCommsAccordion, which tweens the grid rows through
 * TickCommsAccordionAnimation and then FinishCommsAccordionAnimation, sharing state in the
 * _commsAccordion fields. The relay terminal animation swaps the login fields and the view toggle,
 * tracked by _relayTermRunning and _relayTermIsLogin, and then hands admin-control visibility back
 * to UpdateAdminAccessVisibility.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TextBox = System.Windows.Controls.TextBox;
using Application = System.Windows.Application;

namespace dorvonix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Plays a holographic open or close animation on a card border.
    /// </summary>
    private void RunNetCardHoloAnimation(Border card, bool opening, Action? onCompleted = null)
    {
        // Reuses the card's TransformGroup when its first two children are an unfrozen scale and
        // translate, so repeated runs write to the same objects; frozen transforms cannot be
        // changed, hence every IsFrozen check.
        ScaleTransform scale;
        TranslateTransform trans;
        if (card.RenderTransform is TransformGroup existing
            && !existing.IsFrozen
            && existing.Children.Count >= 2
            && existing.Children[0] is ScaleTransform reuseScale
            && !reuseScale.IsFrozen
            && existing.Children[1] is TranslateTransform reuseTrans
            && !reuseTrans.IsFrozen)
        {
            scale = reuseScale;
            trans = reuseTrans;
        }
        else
        {
            // Otherwise builds a new scale-then-translate group with a centred origin, so the card
            // scales toward its middle.
            scale = new ScaleTransform(1, 1);
            trans = new TranslateTransform(0, 0);
            var group = new TransformGroup();
            group.Children.Add(scale);
            group.Children.Add(trans);
            card.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
            card.RenderTransform = group;
        }

        // Progress comes from wall-clock time, so the run lasts 0.32 s when opening and 0.24 s
        // when closing, whatever the frame rate.
        var watch = Stopwatch.StartNew();
        var durationSec = opening ? 0.32 : 0.24;
        var activeBorder = opening
            ? (Brush)FindResource("CyanBrush")
            : (Brush)FindResource("RedBrush");

        // The bitmap cache is only kept for the animation and is dropped in the final frame.
        card.CacheMode = new BitmapCache { EnableClearType = true, SnapsToDevicePixels = false };

        // A named local function lets the handler unsubscribe itself from Rendering.
        void onRender(object? sender, EventArgs args)
        {
            var t = watch.Elapsed.TotalSeconds;
            var p = Math.Clamp(t / durationSec, 0, 1);

            // The final frame unsubscribes first, then clears the local border brush so the styled
            // value returns, resets the transforms, leaves opacity at 1 or 0, and only then runs
            // the callback.
            if (p >= 1)
            {
                CompositionTarget.Rendering -= onRender;
                card.CacheMode = null;
                card.ClearValue(Border.BorderBrushProperty);
                scale.ScaleX = 1;
                scale.ScaleY = 1;
                trans.X = 0;
                trans.Y = 0;
                card.Opacity = opening ? 1 : 0;
                onCompleted?.Invoke();
                return;
            }

            if (opening)
            {
                // The vertical sweep finishes at 48% of the run with a cubic ease-out; at p =
                // 0.24, sweep = 0.5, ease = 0.875, ScaleY ≈ 0.879 and Y offset = 0.75.
                var sweep = Math.Clamp(p / 0.48, 0, 1);
                var ease = 1 - Math.Pow(1 - sweep, 3);
                scale.ScaleY = 0.03 + 0.97 * ease;
                scale.ScaleX = 0.93 + 0.07 * ease;
                trans.Y = (1 - ease) * 6;
                // The horizontal jitter shrinks linearly and stops at p = 0.42.
                trans.X = p < 0.42
                    ? Math.Sin(p * 155) * 3 * (1 - p / 0.42)
                    : 0;

                if (p < 0.65)
                {
                    card.BorderBrush = activeBorder;
                }
                else
                {
                    card.ClearValue(Border.BorderBrushProperty);
                }

                // Opacity rises from 0.45 to 0.9 by 16%, holds 0.58 until 26% and 0.96 until 38%,
                // then climbs from 0.86 to 1; at p = 0.69 it is 0.86 + 0.14 × 0.5 = 0.93.
                card.Opacity = p < 0.16
                    ? 0.45 + 0.45 * (p / 0.16)
                    : p < 0.26
                        ? 0.58
                        : p < 0.38
                            ? 0.96
                            : 0.86 + 0.14 * Math.Clamp((p - 0.38) / 0.62, 0, 1);
            }
            else
            {
                // Closing first flickers at full size, then collapses.
                card.BorderBrush = activeBorder;
                if (p < 0.44)
                {
                    scale.ScaleX = 1;
                    scale.ScaleY = 1;
                    // The flicker flips every 1/32 of progress: p = 0.05 gives index 1 and 0.5,
                    // while p = 0.07 gives index 2 and 0.9.
                    card.Opacity = (int)(p * 32) % 2 == 0 ? 0.9 : 0.5;
                    trans.X = Math.Sin(p * 175) * 3.5 * (p / 0.44);
                    trans.Y = 0;
                }
                else
                {
                    // The collapse phase remaps 0.44–1 onto 0–1 with a quadratic ease-in; at p =
                    // 0.72, closeP = 0.5, eased = 0.25, ScaleY = 0.754, ScaleX = 0.9625 and
                    // opacity = 0.44.
                    var closeP = Math.Clamp((p - 0.44) / 0.56, 0, 1);
                    var eased = closeP * closeP;
                    scale.ScaleY = Math.Max(0.015, 1 - 0.985 * eased);
                    scale.ScaleX = 1 - 0.15 * eased;
                    card.Opacity = Math.Max(0, 0.88 * (1 - closeP));
                    trans.X = 0;
                    trans.Y = 0;
                }
            }
        }

        // The direct call applies the first frame at once instead of waiting for the next render.
        CompositionTarget.Rendering += onRender;
        onRender(this, EventArgs.Empty);
    }

    private void AddPlayer_Click(object sender, RoutedEventArgs e)
    {
        AddVoipPlayerFromInput();
    }
    private void CommsAccordion_Expanded(object sender, RoutedEventArgs e)
    {
        // The flag stops the IsExpanded changes below, which raise Collapsed and Expanded, from
        // re-entering; the null checks cover the time before named elements exist.
        if (_syncingCommsAccordion
            || sender is not Expander expanded
            || ConnectedPlayersPanel is null
            || AudioDevicesPanel is null
            || CommsPlayersRow is null
            || CommsAudioRow is null)
            return;

        _syncingCommsAccordion = true;
        try
        {
            // Collapsing whichever panel was not just expanded keeps at most one open.
            if (!ReferenceEquals(expanded, ConnectedPlayersPanel))
                ConnectedPlayersPanel.IsExpanded = false;
            if (!ReferenceEquals(expanded, AudioDevicesPanel))
                AudioDevicesPanel.IsExpanded = false;
        }
        finally
        {
            // Resetting in finally means a throwing setter cannot leave the guard stuck.
            _syncingCommsAccordion = false;
        }

        AnimateCommsAccordion(expanded);
    }

    private void CommsAccordion_Collapsed(object sender, RoutedEventArgs e)
    {
        // Collapses caused by the Expanded handler are filtered out by the flag.
        if (_syncingCommsAccordion || ConnectedPlayersPanel is null || AudioDevicesPanel is null)
            return;

        // The rows animate to their collapsed sizes only when neither panel is open.
        if (ConnectedPlayersPanel.IsExpanded || AudioDevicesPanel.IsExpanded)
            return;

        AnimateCommsAccordion(expanded: null);
    }

    /// <summary>
    /// Applies the starting layout without animation: an open panel's row takes the remaining space
    /// (star) and a closed one sizes to its header (Auto).
    /// </summary>
    private void InitializeCommsAccordion()
    {
        if (ConnectedPlayersPanel is null
            || AudioDevicesPanel is null
            || CommsPlayersRow is null
            || CommsAudioRow is null)
            return;

        SetCommsPanelContentState(ConnectedPlayersPanel, ConnectedPlayersPanel.IsExpanded);
        SetCommsPanelContentState(AudioDevicesPanel, AudioDevicesPanel.IsExpanded);
        CommsPlayersRow.Height = ConnectedPlayersPanel.IsExpanded
            ? new GridLength(1, GridUnitType.Star)
            : GridLength.Auto;
        CommsAudioRow.Height = AudioDevicesPanel.IsExpanded
            ? new GridLength(1, GridUnitType.Star)
            : GridLength.Auto;
    }

    private static FrameworkElement? GetCommsPanelContent(Expander expander)
    {
        // ApplyTemplate ensures the template parts exist before FindName; the result is null if
        // the template has no ExpandSite.
        expander.ApplyTemplate();
        return expander.Template.FindName("ExpandSite", expander) as FrameworkElement;
    }

    private static void SetCommsPanelContentState(Expander expander, bool expanded)
    {
        var content = GetCommsPanelContent(expander);
        if (content is null)
            return;

        // A panel is hidden by a MaxHeight of 0 and zero opacity rather than by Visibility, so the
        // accordion can reveal it by height.
        content.MaxHeight = expanded ? CommsAccordionMaxHeight : 0;
        content.Opacity = expanded ? 1 : 0;
    }

    /// <summary>
    /// Computes a collapsed row's pixel height from header, border, content margins and expander
    /// margins, with fixed fallbacks for missing parts. With a 30 px header, 1+1 border, 4+4
    /// content margin and 2+2 expander margin, the result is 44.
    /// </summary>
    private static double GetCommsCollapsedRowHeight(Expander expander)
    {
        expander.ApplyTemplate();
        var headerButton = expander.Template.FindName("HeaderButton", expander) as FrameworkElement;
        var content = expander.Template.FindName("ExpandSite", expander) as FrameworkElement;
        var panelBorder = expander.Template.FindName("PanelBorder", expander) as Border;

        var headerHeight = headerButton?.ActualHeight ?? 0;
        // An ActualHeight below 1 means the header has not been laid out yet.
        if (headerHeight < 1)
            headerHeight = 27;

        var borderHeight = panelBorder is null
            ? 2
            : panelBorder.BorderThickness.Top + panelBorder.BorderThickness.Bottom;
        var contentPadding = content is null
            ? 12
            : content.Margin.Top + content.Margin.Bottom;

        return headerHeight
            + borderHeight
            + contentPadding
            + expander.Margin.Top
            + expander.Margin.Bottom;
    }

    /// <summary>
    /// Targets are the collapsed height for each row, and the remaining column height for the
    /// expanded row, never less than its own collapsed height. With 500 px available, collapsed
    /// heights 40 and 44, and the audio panel expanding, the targets are [40, 460].
    /// </summary>
    private void AnimateCommsAccordion(Expander? expanded)
    {
        if (CommsPlayersRow is null
            || CommsAudioRow is null
            || CommsLeftColumn is null
            || ConnectedPlayersPanel is null
            || AudioDevicesPanel is null)
            return;

        // Stopping any running tween and starting from the current ActualHeights lets an
        // interrupted animation continue from where the rows are.
        StopCommsAccordionAnimation();

        var panels = new[] { ConnectedPlayersPanel, AudioDevicesPanel };
        var rows = new[] { CommsPlayersRow, CommsAudioRow };
        var fromHeights = new[] { rows[0].ActualHeight, rows[1].ActualHeight };
        var collapsedHeights = new[]
        {
            GetCommsCollapsedRowHeight(panels[0]),
            GetCommsCollapsedRowHeight(panels[1])
        };

        var available = CommsLeftColumn.ActualHeight;
        // Before layout, the fallback height is just the two collapsed rows.
        if (available < 1)
            available = collapsedHeights[0] + collapsedHeights[1];

        var toHeights = (double[])collapsedHeights.Clone();
        // FindIndex gives -1 when expanded is null, so every row targets its collapsed height.
        var expandedIndex = Array.FindIndex(panels, panel => ReferenceEquals(panel, expanded));
        if (expandedIndex >= 0)
        {
            double collapsedSum = 0;
            for (var i = 0; i < toHeights.Length; i++)
            {
                if (i != expandedIndex)
                    collapsedSum += collapsedHeights[i];
            }

            toHeights[expandedIndex] = Math.Max(collapsedHeights[expandedIndex], available - collapsedSum);
        }

        // All content is shown fully during the tween so the growing row reveals it;
        // FinishCommsAccordionAnimation sets the real state.
        foreach (var panel in panels)
        {
            var content = GetCommsPanelContent(panel);
            if (content is null)
                continue;

            content.MaxHeight = CommsAccordionMaxHeight;
            content.Opacity = 1;
        }

        // Star and Auto rows cannot be interpolated, so both rows are pinned to pixel heights
        // first.
        for (var i = 0; i < rows.Length; i++)
        {
            rows[i].Height = new GridLength(Math.Max(0, fromHeights[i]), GridUnitType.Pixel);
        }

        _commsAccordionFrom = fromHeights;
        _commsAccordionTo = toHeights;
        // The tween takes 300 ms when a panel opens and 240 ms when all close. The handler is kept
        // in a field so StopCommsAccordionAnimation can remove it.
        _commsAccordionDurationMs = expanded is not null ? 300 : 240;
        _commsAccordionClock = Stopwatch.StartNew();
        _commsAccordionRendering = (_, _) => TickCommsAccordionAnimation();
        CompositionTarget.Rendering += _commsAccordionRendering;
    }

    private void TickCommsAccordionAnimation()
    {
        if (_commsAccordionClock is null || CommsPlayersRow is null || CommsAudioRow is null)
            return;

        // Uses a cubic ease-in-out: t = 0.25 gives 0.0625 and t = 0.75 gives 1 − 0.125 / 2 =
        // 0.9375.
        var t = Math.Clamp(_commsAccordionClock.Elapsed.TotalMilliseconds / _commsAccordionDurationMs, 0, 1);
        var eased = t < 0.5
            ? 4 * t * t * t
            : 1 - Math.Pow(-2 * t + 2, 3) / 2;

        var rows = new[] { CommsPlayersRow, CommsAudioRow };
        for (var i = 0; i < rows.Length; i++)
        {
            // Linear interpolation between the stored from and to heights, floored at zero.
            var height = _commsAccordionFrom[i] + (_commsAccordionTo[i] - _commsAccordionFrom[i]) * eased;
            rows[i].Height = new GridLength(Math.Max(0, height), GridUnitType.Pixel);
        }

        // The frame with t = 1 writes the exact targets before the finish step replaces them.
        if (t >= 1)
        {
            FinishCommsAccordionAnimation();
        }
    }

    /// <summary>
    /// The final layout comes from each IsExpanded and not the computed pixel targets, so rows
    /// follow window resizes again.
    /// </summary>
    private void FinishCommsAccordionAnimation()
    {
        StopCommsAccordionAnimation();

        if (ConnectedPlayersPanel is null
            || AudioDevicesPanel is null
            || CommsPlayersRow is null
            || CommsAudioRow is null)
            return;

        var panels = new[] { ConnectedPlayersPanel, AudioDevicesPanel };
        var rows = new[] { CommsPlayersRow, CommsAudioRow };
        for (var i = 0; i < panels.Length; i++)
        {
            var isExpanded = panels[i].IsExpanded;
            rows[i].Height = isExpanded
                ? new GridLength(1, GridUnitType.Star)
                : GridLength.Auto;
            SetCommsPanelContentState(panels[i], isExpanded);
        }
    }

    /// <summary>
    /// Does nothing harmful when nothing is running; clearing the clock makes any stray tick return
    /// early.
    /// </summary>
    private void StopCommsAccordionAnimation()
    {
        if (_commsAccordionRendering is not null)
        {
            CompositionTarget.Rendering -= _commsAccordionRendering;
            _commsAccordionRendering = null;
        }

        _commsAccordionClock = null;
    }


    private void NewVoipPlayerName_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        AddVoipPlayerFromInput();
        // Marking the key as handled stops further processing of Enter.
        e.Handled = true;
    }

    private void AddVoipPlayerFromInput()
    {
        var player = _viewModel.Comms.AddPlayer(NewVoipPlayerName.Text);
        // A null result means the add was rejected, so the typed text stays for editing.
        if (player is null)
            return;

        NewVoipPlayerName.Clear();
        NewVoipPlayerName.Focus();
    }

    private void AdminAccessToggle_Click(object sender, RoutedEventArgs e)
    {
        // While connected or admin, both admin controls stay hidden.
        if (_viewModel.Link.IsConnected || _viewModel.Link.IsAdmin)
        {
            AdminKeyField.Visibility = Visibility.Collapsed;
            AdminAccessButton.Visibility = Visibility.Collapsed;
            return;
        }

        // Otherwise toggles so exactly one of the key field and its button is visible.
        var show = AdminKeyField.Visibility != Visibility.Visible;
        AdminKeyField.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        AdminAccessButton.Visibility = show ? Visibility.Collapsed : Visibility.Visible;

        if (show && RelayAdminBox.IsEnabled)
            RelayAdminBox.Focus();
    }

    /// <summary>
    /// Re-derives admin-control visibility after link or animation changes; the relay animation
    /// calls this when it ends.
    /// </summary>
    private void UpdateAdminAccessVisibility()
    {
        if (_viewModel.Link.IsConnected || _viewModel.Link.IsAdmin)
        {
            AdminKeyField.Visibility = Visibility.Collapsed;
            AdminAccessButton.Visibility = Visibility.Collapsed;
            return;
        }

        // Both controls stay hidden while the relay animation owns the panel.
        if (_relayTermRunning)
        {
            AdminKeyField.Visibility = Visibility.Collapsed;
            AdminAccessButton.Visibility = Visibility.Collapsed;
            return;
        }

        AdminAccessButton.Visibility = AdminKeyField.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Relay panel as a HUD computer terminal: data fields and comms toggle boot in/out.
    /// </summary>
    private void StartRelayTerminalAnimation(bool isLogin)
    {
        // Restarting unsubscribes the previous run first, so two handlers never tick together.
        if (_relayTermRunning)
        {
            CompositionTarget.Rendering -= OnRelayTermRendering;
            _relayTermRunning = false;
        }

        _relayTermIsLogin = isLogin;
        _relayTermWatch = Stopwatch.StartNew();

        // Both groups are visible while animating; the final frame collapses one of them according
        // to IsConnected.
        RelayLoginFields.Visibility = Visibility.Visible;
        CommsViewTogglePanel.Visibility = Visibility.Visible;
        AdminKeyField.Visibility = Visibility.Collapsed;
        AdminAccessButton.Visibility = Visibility.Collapsed;

        // One cache instance is shared by all animated parts and cleared in the final frame.
        var bc = new BitmapCache { EnableClearType = true, SnapsToDevicePixels = false };
        RelayFieldCallsign.CacheMode = bc;
        RelayFieldHost.CacheMode = bc;
        RelayFieldPort.CacheMode = bc;
        RelayFieldRoom.CacheMode = bc;
        CommsViewTogglePanel.CacheMode = bc;

        // The flag is set before the first tick because the final frame checks it before
        // unsubscribing.
        _relayTermRunning = true;
        TickRelayTerminalAnimation();
        CompositionTarget.Rendering += OnRelayTermRendering;
    }

    private void OnRelayTermRendering(object? sender, EventArgs e) => TickRelayTerminalAnimation();

    private void TickRelayTerminalAnimation()
    {
        const double totalDur = 0.5;
        // Without a stopwatch, t defaults to the full duration, so the tick jumps straight to the
        // final state.
        var t = _relayTermWatch?.Elapsed.TotalSeconds ?? totalDur;
        var g = Math.Clamp(t / totalDur, 0.0, 1.0);

        var fields = new[]
        {
            (Box: RelayFieldCallsign, Scale: RelayFieldCallsignScale, Trans: RelayFieldCallsignTrans),
            (Box: RelayFieldHost, Scale: RelayFieldHostScale, Trans: RelayFieldHostTrans),
            (Box: RelayFieldPort, Scale: RelayFieldPortScale, Trans: RelayFieldPortTrans),
            (Box: RelayFieldRoom, Scale: RelayFieldRoomScale, Trans: RelayFieldRoomTrans)
        };

        var lineBrush = (Brush)FindResource("LineBrush");
        var lineBrightBrush = (Brush)FindResource("LineBrightBrush");
        var cyanBrush = (Brush)FindResource("CyanBrush");
        var redBrush = (Brush)FindResource("RedBrush");

        // The final frame resets every element to rest and shows the login fields or the toggle
        // depending on IsConnected.
        if (g >= 1.0)
        {
            if (_relayTermRunning)
            {
                CompositionTarget.Rendering -= OnRelayTermRendering;
                _relayTermRunning = false;
            }

            foreach (var (box, scale, trans) in fields)
            {
                box.CacheMode = null;
                box.Opacity = 1;
                box.BorderBrush = lineBrush;
                scale.ScaleX = 1;
                scale.ScaleY = 1;
                trans.X = 0;
                trans.Y = 0;
            }

            CommsViewTogglePanel.CacheMode = null;
            CommsViewTogglePanel.Opacity = 1;
            CommsViewTogglePanel.BorderBrush = lineBrightBrush;
            CommsViewToggleScale.ScaleX = 1;
            CommsViewToggleScale.ScaleY = 1;
            CommsViewToggleTrans.X = 0;
            CommsViewToggleTrans.Y = 0;

            RelayLoginFields.Visibility = _viewModel.Link.IsConnected ? Visibility.Collapsed : Visibility.Visible;
            CommsViewTogglePanel.Visibility = _viewModel.Link.IsConnected ? Visibility.Visible : Visibility.Collapsed;
            UpdateAdminAccessVisibility();
            return;
        }

        // Opens one element at its own local time: at or before 0 it waits hidden and flattened,
        // which creates the stagger delay; after 1 the clamps hold scale 1, offset 0, the rest
        // border and opacity 1.
        void ApplyHoloOpen(Border box, ScaleTransform scale, TranslateTransform trans, double localT, Brush activeBorder, Brush restBorder)
        {
            if (localT <= 0)
            {
                box.Opacity = 0;
                scale.ScaleY = 0.02;
                scale.ScaleX = 0.92;
                trans.X = 0;
                trans.Y = 3;
                return;
            }

            var sweep = Math.Clamp(localT / 0.55, 0, 1);
            var ease = 1 - Math.Pow(1 - sweep, 3);
            scale.ScaleY = 0.02 + 0.98 * ease;
            scale.ScaleX = 0.92 + 0.08 * ease;
            trans.Y = (1 - ease) * 3;
            trans.X = localT < 0.55 ? Math.Sin(localT * 130) * 2.5 * (1 - localT / 0.55) : 0;

            box.BorderBrush = localT < 0.72 ? activeBorder : restBorder;

            box.Opacity = localT < 0.18
                ? 0.45 + 0.45 * (localT / 0.18)
                : localT < 0.30
                    ? 0.62
                    : localT < 0.44
                        ? 0.96
                        : 0.85 + 0.15 * Math.Clamp((localT - 0.44) / 0.56, 0, 1);
        }

        // Closes one element: before its start it shows the rest state, and from localT = 1 it
        // stays hidden and flattened.
        void ApplyHoloClose(Border box, ScaleTransform scale, TranslateTransform trans, double localT, Brush activeBorder, Brush restBorder)
        {
            if (localT <= 0)
            {
                box.Opacity = 1;
                box.BorderBrush = restBorder;
                scale.ScaleX = 1;
                scale.ScaleY = 1;
                trans.X = 0;
                trans.Y = 0;
                return;
            }

            if (localT >= 1)
            {
                box.Opacity = 0;
                scale.ScaleY = 0.015;
                scale.ScaleX = 0.86;
                trans.X = 0;
                trans.Y = 0;
                return;
            }

            box.BorderBrush = activeBorder;
            if (localT < 0.45)
            {
                scale.ScaleX = 1;
                scale.ScaleY = 1;
                // The flicker flips every 1/30 of local time.
                box.Opacity = (int)(localT * 30) % 2 == 0 ? 0.9 : 0.48;
                trans.X = Math.Sin(localT * 160) * 3 * (localT / 0.45);
                trans.Y = 0;
            }
            else
            {
                // The collapse phase remaps 0.45–1 onto 0–1 with a quadratic ease-in.
                var closeT = Math.Clamp((localT - 0.45) / 0.55, 0, 1);
                var eased = closeT * closeT;
                scale.ScaleY = Math.Max(0.015, 1 - 0.985 * eased);
                scale.ScaleX = 1 - 0.14 * eased;
                box.Opacity = Math.Max(0, 0.88 * (1 - closeT));
                trans.X = 0;
                trans.Y = 0;
            }
        }

        // On login the fields close 0.07 apart, each spanning 0.52 of the run; field 3 starts at g
        // = 0.21 and ends at 0.73. The toggle opens from g = 0.36 to the end.
        if (_relayTermIsLogin)
        {
            for (var i = 0; i < fields.Length; i++)
            {
                var delay = i * 0.07;
                var localT = (g - delay) / 0.52;
                ApplyHoloClose(fields[i].Box, fields[i].Scale, fields[i].Trans, localT, cyanBrush, lineBrush);
            }

            var toggleT = (g - 0.36) / 0.64;
            ApplyHoloOpen(CommsViewTogglePanel, CommsViewToggleScale, CommsViewToggleTrans, toggleT, cyanBrush, lineBrightBrush);
        }
        else
        {
            // On logout the toggle closes in the first 44%, while the fields open from 0.24, 0.08
            // apart; the last starts at 0.48 and finishes exactly at g = 1.
            var toggleT = g / 0.44;
            ApplyHoloClose(CommsViewTogglePanel, CommsViewToggleScale, CommsViewToggleTrans, toggleT, redBrush, lineBrightBrush);

            for (var i = 0; i < fields.Length; i++)
            {
                var delay = 0.24 + i * 0.08;
                var localT = (g - delay) / 0.52;
                ApplyHoloOpen(fields[i].Box, fields[i].Scale, fields[i].Trans, localT, cyanBrush, lineBrush);
            }
        }
    }

}
