using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace dorvonix.Controls;

/// <summary>
/// Describes one step of a guided tour: where the spotlight points, and what the
/// speech bubble says about it. We keep a resolver here rather than a fixed element,
/// because the target may not exist or be visible until the tour actually starts.
/// </summary>
public sealed record WalkthroughStep(Func<FrameworkElement?> ResolveTarget, string Title, string Description);

/// <summary>
/// Interactive, screen-sized guided tour for the whole app. Two phases share one
/// reusable overlay:
///
///   1. PICK   — banner at the top invites the user to open any tab or pane.
///               The rest of the app keeps running while the banner is up.
///
///   2. TOUR   — a step-by-step walkthrough of a pane:
///                * a dark backdrop (Path geometry with a hole) dims the
///                  entire window, leaving a cutout over the target control;
///                * a glowing cyan frame pulses around that cutout;
///                * a speech bubble with an arrow pointing back at the
///                  target walks the user one control at a time (only controls
///                  that are currently visible are kept);
///                * Next / Prev / Stop controls live under the bubble.
///
/// The host passes the current pane to StartPaneTour; a pane with no visible
/// steps falls back to the pick banner and returns false.
/// </summary>
public partial class WalkthroughOverlay : UserControl
{
    private bool _isArmed;
    private bool _isTouring;
    private readonly List<(FrameworkElement target, string title, string body)> _resolvedSteps = new();
    private string _paneTitle = "";
    /// <summary>
    /// -1 means no current step, and every positioning path bails out on it.
    /// </summary>
    private int _stepIndex = -1;
    private Storyboard? _pulseStoryboard;

    /// <summary>Fires whenever the guide is armed, starts a tour or is stopped.</summary>
    public event Action? GuideStateChanged;

    /// <summary>Fires when the user clicks "▶ TOUR THIS PAGE" inside the pick banner.</summary>
    public event Action? TourCurrentPaneRequested;

    /// <summary>
    /// Fires when the user steps past the last step of a pane tour. Receives the
    /// uppercase pane title and returns true if the host continued the tour elsewhere.
    /// </summary>
    public event Func<string, bool>? PaneTourFinished;

    public bool IsGuideActive => _isArmed || _isTouring;
    public bool IsTouring => _isTouring;

    public WalkthroughOverlay()
    {
        InitializeComponent();
        BuildPulseAnimation();
    }

    /// <summary>
    /// Arm the overlay as a "banner only" pick mode (waiting for the user to open
    /// a tab / pane). Safe to call repeatedly — if the overlay is already in
    /// tour mode, the running tour is dropped so no stale step content remains.
    /// </summary>
    public void ArmGuide(string? hintText = null)
    {
        // The armed flag stays true during a tour, so IsGuideActive covers both phases.
        _isArmed = true;
        _isTouring = false;
        _resolvedSteps.Clear();
        _stepIndex = -1;

        if (!string.IsNullOrWhiteSpace(hintText))
            PickPaneSubtitle.Text = hintText;

        Visibility = Visibility.Visible;
        PickPaneBanner.Visibility = Visibility.Visible;
        TourLayer.Visibility = Visibility.Collapsed;

        StartPulse();
        GuideStateChanged?.Invoke();
    }

    /// <summary>
    /// Start a step-by-step walkthrough of a pane. Returns true if at least one step
    /// survived the resolver + visibility filters. When zero steps are visible the
    /// overlay falls back to the pick banner with a hint instead of a blank tour.
    /// </summary>
    public bool StartPaneTour(string paneTitle, IEnumerable<WalkthroughStep> steps)
    {
        // Resolve every step up-front; steps whose control is missing, hidden or
        // too small are skipped. If all steps drop, we fall back to banner mode.
        _resolvedSteps.Clear();
        foreach (var step in steps)
        {
            var el = step.ResolveTarget();
            // Targets are resolved only once, here. A control smaller than 4 px in either
            // dimension, or not visible right now, is dropped for the whole tour.
            if (el is not null && el.IsVisible && el.ActualWidth >= 4 && el.ActualHeight >= 4)
                _resolvedSteps.Add((el, step.Title, step.Description));
        }

        if (_resolvedSteps.Count == 0)
        {
            // ArmGuide clears the list again and leaves _isTouring false, so navigation calls do
            // nothing.
            ArmGuide($"No visible controls to tour on {paneTitle} right now — click another tab or pane.");
            return false;
        }

        // The uppercase title is shown in the bubble tag and passed to PaneTourFinished.
        _paneTitle = paneTitle.ToUpperInvariant();
        _isArmed = true;
        _isTouring = true;
        _stepIndex = 0;

        Visibility = Visibility.Visible;
        PickPaneBanner.Visibility = Visibility.Collapsed;
        TourLayer.Visibility = Visibility.Visible;

        // Force layout before the first step so positioning works with real sizes.
        UpdateLayout();

        StartPulse();
        GuideStateChanged?.Invoke();
        ShowCurrentStep();
        // Focus is needed for OnOverlayPreviewKeyDown to see keys. The XAML marks the control
        // Focusable.
        Focus();
        return true;
    }

    /// <summary>Fully tear down — remove banner, hide tour layer, disarm.</summary>
    public void StopGuide()
    {
        // Stopping twice raises GuideStateChanged only once.
        if (!_isArmed && !_isTouring) return;
        _isArmed = false;
        _isTouring = false;
        _resolvedSteps.Clear();
        _stepIndex = -1;

        StopPulse();
        PickPaneBanner.Visibility = Visibility.Collapsed;
        TourLayer.Visibility = Visibility.Collapsed;
        Visibility = Visibility.Collapsed;

        GuideStateChanged?.Invoke();
    }

    // ── Navigation Controls ────────────────────────────────────────────────
    public void NextStep()
    {
        if (!_isTouring || _resolvedSteps.Count == 0) return;
        if (_stepIndex + 1 < _resolvedSteps.Count)
        {
            _stepIndex++;
            ShowCurrentStep();
        }
        else
        {
            // Let the host continue the tour elsewhere; otherwise fall back to the banner.
            bool continued = PaneTourFinished?.Invoke(_paneTitle) ?? false;
            if (continued) return;

            ArmGuide($"Finished {_paneTitle}! Click another tab/pane to continue learning, or press STOP GUIDE.");
        }
    }

    public void PreviousStep()
    {
        // The first step does not wrap around to the last.
        if (!_isTouring || _stepIndex <= 0) return;
        _stepIndex--;
        ShowCurrentStep();
    }

    private void ShowCurrentStep()
    {
        // This guard also covers re-entry from the skip-forward recursion.
        if (!_isTouring || _stepIndex < 0 || _stepIndex >= _resolvedSteps.Count) return;

        var (target, title, body) = _resolvedSteps[_stepIndex];

        // Verify the element is still actually rendered/visible. If not, skip forward.
        if (!target.IsVisible)
        {
            // This recursion moves past hidden steps. Its depth is bounded by the step count. If
            // the last step is hidden, the overlay returns to the banner.
            if (_stepIndex + 1 < _resolvedSteps.Count) { _stepIndex++; ShowCurrentStep(); return; }
            ArmGuide("Click any tab or pane to start a step-by-step tour.");
            return;
        }

        // Scroll the target into view first; when no scrolling is needed this is a no-op.
        target.BringIntoView();

        PaneTagText.Text = _paneTitle;
        StepCounterText.Text = $"STEP {_stepIndex + 1} OF {_resolvedSteps.Count}";
        StepTitleText.Text = title;
        StepBodyText.Text = body;

        PrevStepBtn.IsEnabled = _stepIndex > 0;
        // On the last step, Next raises PaneTourFinished instead of advancing.
        NextStepBtn.Content = _stepIndex + 1 < _resolvedSteps.Count ? "NEXT ▶" : "FINISH ✓";

        RebuildProgressDots();
        UpdateLayout();
        PositionSpotlightAndCallout();

        // Re-run once more after layout has settled, so coordinates after
        // BringIntoView are final.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(PositionSpotlightAndCallout));
    }

    private void RebuildProgressDots()
    {
        StepDotsPanel.Children.Clear();
        for (int i = 0; i < _resolvedSteps.Count; i++)
        {
            // The current dot is drawn 16 px wide and the others 6 px, so progress reads at a
            // glance.
            bool isCurrent = i == _stepIndex;
            bool isDone = i < _stepIndex;

            var dot = new Border
            {
                Width = isCurrent ? 16 : 6,
                Height = 5,
                CornerRadius = new CornerRadius(2.5),
                Margin = new Thickness(0, 0, 4, 0),
                Background = isCurrent
                    ? (Brush)FindResource("CyanBrush")
                    : isDone
                        ? (Brush)FindResource("GreenBrush")
                        : new SolidColorBrush(Color.FromArgb(0x55, 0x7e, 0xa1, 0x8d))
            };
            StepDotsPanel.Children.Add(dot);
        }
    }

    /// <summary>
    /// Core positioning math. Computes the target's rect in the overlay's own coordinate
    /// space, then:
    ///   1. sets the backdrop Path's geometry to a full-window rectangle with a hole;
    ///   2. snaps the glowing cyan SpotlightFrame around the target;
    ///   3. measures the callout and places it on the first side (right, left,
    ///      bottom, top) that has enough room for it; and
    ///   4. updates the pointer arrow so it aims back at the target.
    /// Returns early if the overlay or the target is not laid out yet.
    /// </summary>
    private void PositionSpotlightAndCallout()
    {
        if (!_isTouring || _stepIndex < 0 || _stepIndex >= _resolvedSteps.Count) return;

        double W = ActualWidth, H = ActualHeight;
        if (W < 40 || H < 40) return; // not laid out yet — subsequent UpdateLayout will retry.

        var (target, _, _) = _resolvedSteps[_stepIndex];
        if (!target.IsVisible) return;
        if (PresentationSource.FromVisual(target) is null || PresentationSource.FromVisual(this) is null) return;

        // Transform the target's bounding rect into our overlay's coordinate space.
        Rect rect;
        try
        {
            var toSelf = target.TransformToVisual(this);
            var topLeft = toSelf.Transform(new Point(0, 0));
            var bottomRight = toSelf.Transform(new Point(target.ActualWidth, target.ActualHeight));
            // Taking the min and max of the two transformed corners keeps the rect positive even
            // when a transform flips an axis. Each side gets a floor of 12 so a thin control still
            // gets a usable hole.
            rect = new Rect(
                Math.Min(topLeft.X, bottomRight.X),
                Math.Min(topLeft.Y, bottomRight.Y),
                Math.Max(12, Math.Abs(bottomRight.X - topLeft.X)),
                Math.Max(12, Math.Abs(bottomRight.Y - topLeft.Y)));
        }
        catch
        {
            return;
        }

        // Pad the glow a touch beyond the raw rect so the control has a breathing halo.
        double gx = Math.Clamp(rect.X - 5, 4, Math.Max(4, W - 20));
        double gy = Math.Clamp(rect.Y - 5, 4, Math.Max(4, H - 20));
        double gw = Math.Clamp(rect.Width + 10, 16, W - gx - 4);
        double gh = Math.Clamp(rect.Height + 10, 16, H - gy - 4);
        var spotRect = new Rect(gx, gy, gw, gh);

        // Backdrop: full-window rectangle minus a rounded hole around the target.
        var fullWindow = new RectangleGeometry(new Rect(0, 0, W, H));
        var spotHole = new RectangleGeometry(spotRect, radiusX: 4, radiusY: 4);
        SpotlightBackdrop.Data = new CombinedGeometry(GeometryCombineMode.Exclude, fullWindow, spotHole);

        SpotlightFrame.Width = gw;
        SpotlightFrame.Height = gh;
        Canvas.SetLeft(SpotlightFrame, gx);
        Canvas.SetTop(SpotlightFrame, gy);

        // Callout: measure first so we know its real height (it grows with the
        // description length), then pick a side and clamp to window bounds.
        const double margin = 14;
        const double gap = 18;

        // Width is fixed at 340 and height is unbounded, so DesiredSize reports the height of the
        // wrapped description.
        CalloutHost.Measure(new Size(CalloutHost.Width, double.PositiveInfinity));
        double panelW = CalloutHost.Width;
        // These floors keep placement stable when Measure reports a small or zero size.
        double panelH = Math.Max(155, CalloutHost.DesiredSize.Height);
        double bubbleH = Math.Max(110, SpeechBubbleBorder.DesiredSize.Height);

        double spaceRight  = W - (spotRect.Right  + margin);
        double spaceLeft   = spotRect.Left - margin;
        double spaceBottom = H - (spotRect.Bottom + margin);
        double spaceTop    = spotRect.Top - margin;

        double lp, tp;
        string side;

        if (spaceRight >= panelW + gap)
        {
            lp = spotRect.Right + gap;
            // The bubble, not the whole panel, is centred on the target. The clamp uses the full
            // panel height so the nav row stays on screen. Math.Max keeps the clamp valid when the
            // panel is taller than the window, and then tp is margin.
            tp = Math.Clamp((spotRect.Top + spotRect.Height * 0.5) - bubbleH * 0.5,
                            margin, Math.Max(margin, H - panelH - margin));
            // Side names the bubble edge that faces the target, not where the callout sits. A
            // callout right of the target carries its arrow on its left edge.
            side = "Left";
        }
        else if (spaceLeft >= panelW + gap)
        {
            lp = (spotRect.Left - gap) - panelW;
            tp = Math.Clamp((spotRect.Top + spotRect.Height * 0.5) - bubbleH * 0.5,
                            margin, Math.Max(margin, H - panelH - margin));
            side = "Right";
        }
        else if (spaceBottom >= panelH + gap)
        {
            lp = Math.Clamp((spotRect.Left + spotRect.Width * 0.5) - panelW * 0.5,
                            margin, Math.Max(margin, W - panelW - margin));
            tp = spotRect.Bottom + gap;
            side = "Top";
        }
        else if (spaceTop >= panelH + gap)
        {
            lp = Math.Clamp((spotRect.Left + spotRect.Width * 0.5) - panelW * 0.5,
                            margin, Math.Max(margin, W - panelW - margin));
            tp = (spotRect.Top - gap) - panelH;
            side = "Bottom";
        }
        else
        {
            // No room anywhere — center it over the target, a little below its top edge.
            lp = Math.Clamp((spotRect.Left + spotRect.Width * 0.5) - panelW * 0.5,
                            margin, Math.Max(margin, W - panelW - margin));
            // Here the callout covers the target. Its top sits 35% down the spotlight, capped at
            // 160 px, so the target's upper part stays visible.
            tp = Math.Clamp(spotRect.Top + Math.Min(spotRect.Height * 0.35, 160),
                            margin, Math.Max(margin, H - panelH - margin));
            side = "None";
        }

        Canvas.SetLeft(CalloutHost, lp);
        Canvas.SetTop(CalloutHost, tp);

        // Pointer arrow: on the bubble's edge facing the target, kept clear of the
        // rounded corners.
        double targetCx = spotRect.Left + spotRect.Width * 0.5;
        double targetCy = spotRect.Top + spotRect.Height * 0.5;

        if (side == "Left")
        {
            // Keeping the arrow 22 px from the bubble's top and bottom keeps it clear of the 8 px
            // corner radius. The bubbleH floor of 110 keeps this range valid.
            double ay = Math.Clamp(targetCy, tp + 22, tp + bubbleH - 22);
            PointerArrow.Visibility = Visibility.Visible;
            PointerArrow.Points = new PointCollection
            {
                new Point(lp + 1, ay - 9),
                new Point(lp - 12, ay),
                new Point(lp + 1, ay + 9),
            };
        }
        else if (side == "Right")
        {
            double ay = Math.Clamp(targetCy, tp + 22, tp + bubbleH - 22);
            double edgeX = lp + panelW;
            PointerArrow.Visibility = Visibility.Visible;
            PointerArrow.Points = new PointCollection
            {
                new Point(edgeX - 1, ay - 9),
                new Point(edgeX + 12, ay),
                new Point(edgeX - 1, ay + 9),
            };
        }
        else if (side == "Top")
        {
            double ax = Math.Clamp(targetCx, lp + 26, lp + panelW - 26);
            PointerArrow.Visibility = Visibility.Visible;
            PointerArrow.Points = new PointCollection
            {
                new Point(ax - 9, tp + 1),
                new Point(ax, tp - 12),
                new Point(ax + 9, tp + 1),
            };
        }
        else if (side == "Bottom")
        {
            double ax = Math.Clamp(targetCx, lp + 26, lp + panelW - 26);
            double edgeY = tp + bubbleH;
            PointerArrow.Visibility = Visibility.Visible;
            PointerArrow.Points = new PointCollection
            {
                new Point(ax - 9, edgeY - 1),
                new Point(ax, edgeY + 12),
                new Point(ax + 9, edgeY - 1),
            };
        }
        else
        {
            PointerArrow.Visibility = Visibility.Collapsed;
        }
    }

    // ── Animation ──────────────────────────────────────────────────────────

    private void BuildPulseAnimation()
    {
        // The storyboard runs for its longest child, 950 ms, before reversing. So the dot reaches
        // 0.30 at 750 ms, holds it for 200 ms, then reverses with the glow.
        var sb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever, AutoReverse = true };
        var outerPulse = new DoubleAnimation(1.0, 0.58, TimeSpan.FromMilliseconds(950))
            { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
        Storyboard.SetTarget(outerPulse, SpotlightOuterGlow);
        Storyboard.SetTargetProperty(outerPulse,
            new PropertyPath(OpacityProperty));
        sb.Children.Add(outerPulse);

        // Secondary pulse on the banner's tiny cyan dot for the PICK phase.
        var dotPulse = new DoubleAnimation(1.0, 0.30, TimeSpan.FromMilliseconds(750))
            { EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
        Storyboard.SetTarget(dotPulse, BannerPulseDot);
        Storyboard.SetTargetProperty(dotPulse,
            new PropertyPath(OpacityProperty));
        sb.Children.Add(dotPulse);

        _pulseStoryboard = sb;
    }

    // Host the Storyboard on the overlay itself; each animation carries its own
    // target through SetTarget.
    private void StartPulse()
    {
        // Begin must be controllable for Stop(this) to work. Calling it again restarts both
        // pulses. Exceptions are swallowed so the guide still shows without animation.
        try { _pulseStoryboard?.Begin(this, isControllable: true); } catch { }
    }

    private void StopPulse()
    {
        try { _pulseStoryboard?.Stop(this); } catch { }
    }

    // ── Event Handlers ──────────────────────────────────────────────────────

    private void OnOverlaySizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The cutout and callout are recomputed against the new window size, but only while
        // touring.
        if (_isTouring) PositionSpotlightAndCallout();
    }

    private void OnOverlayPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!IsGuideActive) return;

        // Escape stops the guide in either phase. Arrow keys, Enter and Space act only during a
        // tour.
        if (e.Key == Key.Escape) { StopGuide(); e.Handled = true; return; }

        if (_isTouring)
        {
            if (e.Key == Key.Right || e.Key == Key.Enter || e.Key == Key.Space)
            {
                NextStep();
                e.Handled = true;
            }
            else if (e.Key == Key.Left)
            {
                PreviousStep();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Only the Path's filled area is hit-tested, so clicks inside the cutout still reach the
    /// highlighted control. SpotlightFrame is not hit-test visible either.
    /// </summary>
    private void Backdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Swallow clicks on the backdrop so users don't accidentally activate
        // anything underneath while the spotlight is up.
        e.Handled = true;
    }

    private void PrevStep_Click(object sender, RoutedEventArgs e) => PreviousStep();
    private void NextStep_Click(object sender, RoutedEventArgs e) => NextStep();
    private void StopGuide_Click(object sender, RoutedEventArgs e) => StopGuide();
    private void TourCurrentPane_Click(object sender, RoutedEventArgs e)
        => TourCurrentPaneRequested?.Invoke();
}
