/*
 * Draws a horizontal compass tape: a baseline with ticks every 5 degrees around the current
 * heading, a downward pointer at the centre, and a badge below it with the heading text. All
 * drawing happens in OnRender from four dependency properties, each flagged AffectsRender so any
 * change triggers a redraw. IsLive switches the accent from green to muted, hides the tick labels
 * and replaces the badge text with "---°". The two opacity properties only affect the badge
 * background and frame.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace dorvonix.Controls;

public sealed class CompassTape : FrameworkElement
{
    public static readonly DependencyProperty HeadingProperty =
        DependencyProperty.Register(nameof(Heading), typeof(double), typeof(CompassTape),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty IsLiveProperty =
        DependencyProperty.Register(nameof(IsLive), typeof(bool), typeof(CompassTape),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Both opacity properties share CoerceOpacity, so a value set outside 0..1 is stored clamped.
    /// </summary>
    public static readonly DependencyProperty BackdropOpacityProperty =
        DependencyProperty.Register(nameof(BackdropOpacity), typeof(double), typeof(CompassTape),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender,
                null, CoerceOpacity));

    public static readonly DependencyProperty LineOpacityProperty =
        DependencyProperty.Register(nameof(LineOpacity), typeof(double), typeof(CompassTape),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender,
                null, CoerceOpacity));

    public CompassTape()
    {
        SnapsToDevicePixels = true;
        // Not hit-testable, so mouse input passes through to whatever lies beneath the tape.
        IsHitTestVisible = false;
    }

    public double Heading
    {
        get => (double)GetValue(HeadingProperty);
        set => SetValue(HeadingProperty, value);
    }

    public bool IsLive
    {
        get => (bool)GetValue(IsLiveProperty);
        set => SetValue(IsLiveProperty, value);
    }

    public double BackdropOpacity
    {
        get => (double)GetValue(BackdropOpacityProperty);
        set => SetValue(BackdropOpacityProperty, value);
    }

    public double LineOpacity
    {
        get => (double)GetValue(LineOpacityProperty);
        set => SetValue(LineOpacityProperty, value);
    }

    /// <summary>
    /// NaN and infinities fall back to the default 1.0 instead of being clamped; finite values are
    /// clamped, e.g. 1.7 becomes 1.0 and -0.2 becomes 0.0.
    /// </summary>
    private static object CoerceOpacity(DependencyObject d, object baseValue)
    {
        double value = (double)baseValue;
        if (double.IsNaN(value) || double.IsInfinity(value))
            return 1.0;

        return Math.Clamp(value, 0.0, 1.0);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        double w = ActualWidth, h = ActualHeight;
        // A collapsed or not yet measured control skips all drawing.
        if (w <= 1 || h <= 1) return;

        double current = HudDraw.NormalizeHeading(Heading);
        Brush accent = IsLive ? UiBrushes.Green : UiBrushes.Muted;
        Brush major = UiBrushes.Muted;
        Brush minor = HudDraw.Fade(major, 0.45);

        const double visibleDegrees = 112.0;
        const double sideMargin = 4.0;
        double tapeY = h * 0.38;
        double centreX = w / 2;
        double pixelsPerDegree = w / visibleDegrees;
        // halfVisible does not depend on width: (w/2)/(w/112) is always 56, plus the 4-degree
        // margin gives 60 degrees either side of centre; at w = 560 that is 5 pixels per degree.
        double halfVisible = (w / 2) / pixelsPerDegree + sideMargin;

        dc.DrawLine(HudDraw.MakePen(minor, 1), new Point(0, tapeY), new Point(w, tapeY));

        // The tick range is rounded outward to multiples of 5; for a heading of 350 it runs from
        // 290 to 410, so the loop visits values past 360 and relies on ShortestDelta and
        // NormalizeHeading for their position and label.
        int firstTick = (int)Math.Floor((current - halfVisible) / 5) * 5;
        int lastTick = (int)Math.Ceiling((current + halfVisible) / 5) * 5;
        for (int value = firstTick; value <= lastTick; value += 5)
        {
            double delta = HudDraw.ShortestDelta(value, current);
            if (Math.Abs(delta) > halfVisible) continue;
            double x = centreX + delta * pixelsPerDegree;
            // The extra 4-degree margin only lets ticks reach the edges; this check still drops
            // any tick more than 2 pixels outside the control.
            if (x < -2 || x > w + 2) continue;

            double normalized = HudDraw.NormalizeHeading(value);
            // Multiples of 90 get 12-pixel ticks, other multiples of 10 get 8, the rest 4; only
            // multiples of 10 use the stronger brush and get a label.
            bool tenth = Math.Abs(normalized % 10) < 0.01;
            bool cardinal = Math.Abs(normalized % 90) < 0.01;
            double tick = cardinal ? 12 : tenth ? 8 : 4;
            Brush tickBrush = tenth ? major : minor;
            dc.DrawLine(HudDraw.MakePen(tickBrush, 1), new Point(x, tapeY), new Point(x, tapeY - tick));

            if (tenth && IsLive)
            {
                // Labels are three-digit invariant-culture strings, e.g. 90 becomes "090"; the %
                // 360 turns a value that rounds to 360 into "000".
                string label = ((int)Math.Round(normalized) % 360).ToString("000", CultureInfo.InvariantCulture);
                HudDraw.Text(dc, label, new Point(x, tapeY - 22), 8.5, cardinal ? accent : major, TextAlignment.Center);
            }
        }

        // A filled triangle 12 pixels wide, hanging from 2 to 9 pixels below the tape line, marks
        // the current heading; it is frozen before drawing.
        var pointer = new StreamGeometry();
        using (StreamGeometryContext sgc = pointer.Open())
        {
            sgc.BeginFigure(new Point(centreX - 6, tapeY + 2), isFilled: true, isClosed: true);
            sgc.LineTo(new Point(centreX + 6, tapeY + 2), isStroked: true, isSmoothJoin: false);
            sgc.LineTo(new Point(centreX, tapeY + 9), isStroked: true, isSmoothJoin: false);
        }

        pointer.Freeze();
        dc.DrawGeometry(accent, null, pointer);

        double badgeW = 96;
        // The badge starts 11 pixels below the tape and is at most 24 tall; with h = 20, tapeY is
        // 7.6 and only 1.4 pixels remain, so the method returns here and the NAV and DEG captions
        // are not drawn either.
        double badgeH = Math.Min(24, h - tapeY - 11);
        if (badgeH <= 4) return;

        var badge = new Rect(centreX - badgeW / 2, tapeY + 11, badgeW, badgeH);
        double bgAlpha = Math.Clamp(BackdropOpacity, 0.0, 1.0);
        double lineAlpha = Math.Clamp(LineOpacity, 0.0, 1.0);
        // Backdrop alpha scales a maximum of 210, so BackdropOpacity 0.5 gives alpha 105.
        var bg = new SolidColorBrush(Color.FromArgb((byte)Math.Round(210.0 * bgAlpha), 6, 17, 11));
        bg.Freeze();
        // A LineOpacity at or near zero passes a null pen, so the badge is drawn with no frame at
        // all.
        Pen framePen = lineAlpha > 0.001 ? HudDraw.MakePen(HudDraw.Fade(accent, 0.55 * lineAlpha), 1.0) : null;
        dc.DrawRectangle(bg, framePen, badge);

        // Format "000" rounds the heading to a whole three-digit number, e.g. 7.4 shows as "007".
        string headingText = IsLive ? $"{current:000}°  {HudDraw.Cardinal(current)}" : "---°";
        HudDraw.Text(dc, headingText, new Point(centreX, badge.Top + (badge.Height - 14) / 2), 12, accent, TextAlignment.Center, bold: true);
        HudDraw.Text(dc, "NAV", new Point(4, 2), 7.5, minor, TextAlignment.Left);
        HudDraw.Text(dc, "DEG", new Point(w - 4, 2), 7.5, minor, TextAlignment.Right);
    }
}
