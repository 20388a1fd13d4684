/*
 * Draws a round dial for a value against a scale from zero to ScaleMax: a track arc, a fill arc up
 * to the value, a red band from 9 upward, numbered ticks, a needle and a central readout with a
 * peak line. Every property triggers a full redraw through OnRender, and sizes of strokes, ticks
 * and text scale with the dial radius. DrawArc turns a start angle and sweep into an arc geometry
 * and skips sweeps that are zero or negative, which several callers depend on.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace dorvonix.Controls;

public sealed class GForceDial : FrameworkElement
{
    /// <summary>
    /// The scale spans 240 degrees starting at 150; both angles go through HudDraw.Polar.
    /// </summary>
    private const double StartAngle = 150;
    private const double SweepAngle = 240;

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(GForceDial),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PeakProperty =
        DependencyProperty.Register(nameof(Peak), typeof(double), typeof(GForceDial),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ScaleMaxProperty =
        DependencyProperty.Register(nameof(ScaleMax), typeof(double), typeof(GForceDial),
            new FrameworkPropertyMetadata(12.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty IsLiveProperty =
        DependencyProperty.Register(nameof(IsLive), typeof(bool), typeof(GForceDial),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public GForceDial()
    {
        SnapsToDevicePixels = true;
        IsHitTestVisible = false;
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Peak
    {
        get => (double)GetValue(PeakProperty);
        set => SetValue(PeakProperty, value);
    }

    public double ScaleMax
    {
        get => (double)GetValue(ScaleMaxProperty);
        set => SetValue(ScaleMaxProperty, value);
    }

    public bool IsLive
    {
        get => (bool)GetValue(IsLiveProperty);
        set => SetValue(IsLiveProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        double width = ActualWidth;
        double height = ActualHeight;
        if (width <= 4 || height <= 4)
        {
            return;
        }

        // ScaleMax is held at 4 or more so the angle divisions below never use zero.
        double scaleMax = Math.Max(4, ScaleMax);
        double value = Value;
        // The clamped value drives every angle; the raw value drives colour and readout, so values
        // outside the scale still show their true number.
        double clamped = Math.Clamp(value, 0, scaleMax);
        // Colour follows the raw value: green below 7, amber from 7, red from 9, muted whenever
        // not live.
        Brush accent = !IsLive ? UiBrushes.Muted :
            value >= 9 ? UiBrushes.Red :
            value >= 7 ? UiBrushes.Amber :
            UiBrushes.Green;
        Brush text = UiBrushes.Muted;
        Brush dim = HudDraw.Fade(text, 0.40);
        var centre = new Point(width / 2, height * 0.56);
        // The radius fits whichever is tighter, width or 1.15 times height; a 200 by 200 element
        // gives radius 84 and detail about 0.99.
        double radius = Math.Min(width, height * 1.15) * 0.42;
        double detail = Math.Clamp(radius / 85, 0.48, 1.15);

        Brush track = HudDraw.Fade(text, 0.22);
        DrawArc(dc, centre, radius, StartAngle, SweepAngle,
            HudDraw.MakePen(track, 4 * detail));

        // Fill angle is proportional to the clamped value; 6 on a 12 scale fills 120 degrees, and
        // fills under 0.4 degrees are left out.
        double fill = SweepAngle * clamped / scaleMax;
        if (IsLive && fill > 0.4)
        {
            DrawArc(dc, centre, radius, StartAngle, fill,
                HudDraw.MakePen(HudDraw.Fade(accent, .85), 3.2 * detail));
        }

        if (IsLive)
        {
            // The red band covers 9 to ScaleMax; at 12 it starts at 330 degrees and sweeps 60,
            // while a ScaleMax of 9 or less gives a sweep DrawArc skips.
            double start = StartAngle + SweepAngle * 9 / scaleMax;
            double sweep = SweepAngle * (scaleMax - 9) / scaleMax;
            DrawArc(dc, centre, radius, start, sweep,
                HudDraw.MakePen(HudDraw.Fade(UiBrushes.Red, .45), 3.2 * detail));
        }

        double labelSize = Math.Max(6.5, 8 * detail);
        // One tick per whole unit; the 0.001 allowance still includes ScaleMax itself when it is a
        // whole number.
        for (double tickValue = 0; tickValue <= scaleMax + .001; tickValue++)
        {
            // Even values are major: longer, thicker, and labelled inside the arc.
            bool isMajor = Math.Abs(tickValue % 2) < 0.01;
            double angle = StartAngle + SweepAngle * tickValue / scaleMax;
            Point tickA = HudDraw.Polar(centre, radius - (isMajor ? 9 * detail : 5 * detail), angle);
            Point tickB = HudDraw.Polar(centre, radius + 1.5 * detail, angle);
            double tickThickness = isMajor ? Math.Max(.9, 1.2 * detail) : Math.Max(.6, .8 * detail);
            dc.DrawLine(HudDraw.MakePen(isMajor ? text : dim, tickThickness), tickA, tickB);
            if (isMajor)
            {
                Point label = HudDraw.Polar(centre, radius - 17 * detail, angle);
                HudDraw.Text(dc, tickValue.ToString("0"), new Point(label.X, label.Y - labelSize * .65),
                    labelSize, text, TextAlignment.Center);
            }
        }

        if (IsLive)
        {
            double angle = StartAngle + SweepAngle * clamped / scaleMax;
            // The needle starts between half and 0.62 of the radius, preferring 22 times detail;
            // at radius 84 that is 42, half the radius.
            Point innerPoint = HudDraw.Polar(centre,
                Math.Min(radius * .62, Math.Max(radius * .5, 22 * detail)), angle);
            Point outerPoint = HudDraw.Polar(centre, radius - 3.5 * detail, angle);
            dc.DrawLine(HudDraw.MakePen(accent, Math.Max(1.5, 2.2 * detail), PenLineCap.Round),
                innerPoint, outerPoint);
        }

        // The pivot dot is drawn even when not live, in the muted colour.
        double pivotRadius = Math.Max(1.8, 3 * detail);
        dc.DrawEllipse(accent, null, centre, pivotRadius, pivotRadius);

        double valueSize = Math.Max(14, 24 * detail);
        double unitSize = Math.Max(7, 9 * detail);
        double peakSize = Math.Max(6.5, 7.5 * detail);
        string readout = IsLive
            ? value.ToString(value < 10 ? "0.00" : "0.0", CultureInfo.InvariantCulture)
            : "--";
        HudDraw.Text(dc, readout, new Point(centre.X, centre.Y - valueSize * .72), valueSize,
            accent, TextAlignment.Center);
        HudDraw.Text(dc, "G", new Point(centre.X, centre.Y + valueSize * .38), unitSize,
            accent, TextAlignment.Center);
        HudDraw.Text(dc, IsLive ? "PEAK " + Peak.ToString("0.00", CultureInfo.InvariantCulture) + " G"
                : "PEAK --", new Point(centre.X, centre.Y + valueSize * .38 + unitSize + 3 * detail),
            peakSize, dim, TextAlignment.Center);
    }

    /// <summary>
    /// Strokes an arc of the given sweep from startAngle, without fill.
    /// </summary>
    private static void DrawArc(DrawingContext dc, Point centre, double radius,
        double startAngle, double sweepAngle, Pen pen)
    {
        // Zero, tiny or negative sweeps draw nothing.
        if (sweepAngle <= .01)
        {
            return;
        }
        Point start = HudDraw.Polar(centre, radius, startAngle);
        Point end = HudDraw.Polar(centre, radius, startAngle + sweepAngle);
        var geo = new StreamGeometry();
        using (StreamGeometryContext gc = geo.Open())
        {
            gc.BeginFigure(start, false, false);
            // The large-arc flag is needed for sweeps over 180 degrees, such as the full
            // 240-degree track.
            gc.ArcTo(end, new Size(radius, radius), 0, sweepAngle > 180,
                SweepDirection.Clockwise, true, false);
        }
        geo.Freeze();
        dc.DrawGeometry(null, pen, geo);
    }
}
