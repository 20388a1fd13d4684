/*
 * Draws a vertical scrolling scale for one numeric value: the value sits at the vertical centre,
 * ticks and labels slide past it, and a filled marker on the rail points at the centre line. Every
 * property is registered with AffectsRender, so setting any of them only causes OnRender to redraw
 * the whole tape, and nothing is kept between frames. While IsLive is false, only a placeholder is
 * drawn. Flip moves the rail from the right edge to the left and mirrors ticks, labels and marker.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace dorvonix.Controls;

public sealed class FlightTape : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(FlightTape),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SpanProperty =
        DependencyProperty.Register(nameof(Span), typeof(double), typeof(FlightTape),
            new FrameworkPropertyMetadata(120.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TickStepProperty =
        DependencyProperty.Register(nameof(TickStep), typeof(double), typeof(FlightTape),
            new FrameworkPropertyMetadata(10.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty LabelStepProperty =
        DependencyProperty.Register(nameof(LabelStep), typeof(double), typeof(FlightTape),
            new FrameworkPropertyMetadata(50.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CompactLabelsProperty =
        DependencyProperty.Register(nameof(CompactLabels), typeof(bool), typeof(FlightTape),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FlipProperty =
        DependencyProperty.Register(nameof(Flip), typeof(bool), typeof(FlightTape),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty IsLiveProperty =
        DependencyProperty.Register(nameof(IsLive), typeof(bool), typeof(FlightTape),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public FlightTape()
    {
        SnapsToDevicePixels = true;
        // With hit testing off, mouse input passes through the tape to whatever lies beneath it.
        IsHitTestVisible = false;
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Span
    {
        get => (double)GetValue(SpanProperty);
        set => SetValue(SpanProperty, value);
    }

    public double TickStep
    {
        get => (double)GetValue(TickStepProperty);
        set => SetValue(TickStepProperty, value);
    }

    public double LabelStep
    {
        get => (double)GetValue(LabelStepProperty);
        set => SetValue(LabelStepProperty, value);
    }

    public bool CompactLabels
    {
        get => (bool)GetValue(CompactLabelsProperty);
        set => SetValue(CompactLabelsProperty, value);
    }

    public bool Flip
    {
        get => (bool)GetValue(FlipProperty);
        set => SetValue(FlipProperty, value);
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
        // Skips drawing until layout has given the element a real size in both directions.
        if (width <= 1 || height <= 1)
        {
            return;
        }

        // Keeps settings usable: Span of at least 1 keeps pixelsPerUnit finite, TickStep of at
        // least 0.001 keeps the tick loop advancing, and LabelStep is raised to at least TickStep.
        double span = Math.Max(1, Span);
        double tickStep = Math.Max(0.001, TickStep);
        double labelStep = Math.Max(tickStep, LabelStep);
        double value = Value;
        Brush accent = IsLive ? UiBrushes.Green : UiBrushes.Muted;
        Brush text = UiBrushes.Muted;
        Brush dim = HudDraw.Fade(text, 0.45);
        // The visible range maps onto the height less a 7-pixel margin at top and bottom; for
        // example, height 134 and Span 120 give 120 usable pixels, one pixel per unit.
        double centreY = height / 2;
        double margin = 7;
        double usable = height - margin * 2;
        double pixelsPerUnit = usable / span;
        // Flip puts the rail 6 pixels from the left edge with ticks growing rightwards; otherwise
        // it sits 6 pixels from the right edge with ticks growing leftwards.
        double railX = Flip ? 6 : width - 6;

        dc.DrawLine(HudDraw.MakePen(dim), new Point(railX, 0), new Point(railX, height));
        if (IsLive)
        {
            dc.DrawLine(HudDraw.MakePen(HudDraw.Fade(accent, .28)),
                new Point(0, centreY), new Point(width, centreY));
        }
        else
        {
            HudDraw.Text(dc, "---", new Point(width / 2, centreY - 6), 8, text,
                TextAlignment.Center);
            return;
        }
        // An infinite value would make low infinite, and adding tickStep to infinity leaves it
        // unchanged, so the loop would never end; the magnitude cap keeps v small enough that each
        // addition still moves it.
        if (!double.IsFinite(value) || Math.Abs(value) > 1000000000)
        {
            return;
        }

        // Both ends snap outward to whole multiples of tickStep; for example, value 1234, span 120
        // and step 10 give low 1170 and high 1300.
        double low = Math.Floor((value - span / 2) / tickStep) * tickStep;
        double high = Math.Ceiling((value + span / 2) / tickStep) * tickStep;
        for (double v = low; v <= high; v += tickStep)
        {
            // Negative positions get no tick or label, so the scale stops at zero.
            if (v < 0)
            {
                continue;
            }
            // Higher values sit above the centre; with value 1234, centreY 67 and one pixel per
            // unit, v = 1250 lands at y = 51.
            double y = centreY - (v - value) * pixelsPerUnit;
            // Ticks within 2 pixels of the top or bottom edge are dropped, not clipped.
            if (y < 2 || y > height - 2)
            {
                continue;
            }

            // A tick is major when it lies within 0.01 of a multiple of labelStep; with labelStep
            // 50, 1250 is major, while 1240 rounds to 1250, is 10 away, and stays minor.
            bool major = Math.Abs(v - Math.Round(v / labelStep) * labelStep) < .01;
            double length = major ? 9 : 4.5;
            Point from = Flip ? new Point(railX, y) : new Point(railX - length, y);
            Point to = Flip ? new Point(railX + length, y) : new Point(railX, y);
            dc.DrawLine(HudDraw.MakePen(major ? text : dim), from, to);

            if (major)
            {
                // Labels are rounded to whole numbers before formatting.
                string label = Format((int)Math.Round(v));
                // Labels sit 3 pixels beyond the tick end, on the side away from the rail edge.
                double x = Flip ? railX + length + 3 : railX - length - 3;
                HudDraw.Text(dc, label, new Point(x, y - 5.5), 8, major ? text : dim,
                    Flip ? TextAlignment.Left : TextAlignment.Right);
            }
        }

        if (!IsLive)
        {
            return;
        }

        // A closed, filled triangle with its tip on the rail at the centre line and its 10-pixel
        // base 8 pixels away on the tick side.
        var posGeo = new StreamGeometry();
        using (StreamGeometryContext gc = posGeo.Open())
        {
            gc.BeginFigure(
                Flip ? new Point(railX, centreY) : new Point(railX, centreY),
                true, true);
            if (Flip)
            {
                gc.LineTo(new Point(railX + 8, centreY - 5), true, false);
                gc.LineTo(new Point(railX + 8, centreY + 5), true, false);
            }
            else
            {
                gc.LineTo(new Point(railX - 8, centreY - 5), true, false);
                gc.LineTo(new Point(railX - 8, centreY + 5), true, false);
            }
        }
        posGeo.Freeze();
        dc.DrawGeometry(accent, null, posGeo);
    }

    private string Format(int value)
    {
        // With CompactLabels, magnitudes of 10000 and above become thousands with one decimal, so
        // 12500 gives "12.5K" while 9990 stays "9990".
        if (!CompactLabels || Math.Abs(value) < 10000)
        {
            return value.ToString("0", CultureInfo.InvariantCulture);
        }
        return (value / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + "K";
    }
}
