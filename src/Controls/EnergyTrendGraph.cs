/*
 * Draws a signed history as a strip chart across the control width. Quarter guides and a centre
 * axis are always drawn. When IsLive is true and there are at least two samples, each sample is
 * clamped to −1..1 and spaced evenly from the left edge to the right. For every consecutive pair,
 * the code first fills the area between that segment and the axis with a tint chosen by sign, then
 * strokes the segment in the band colour of its right-hand sample. A dot marks the last sample.
 * Because History is a dependency property, assigning a new list triggers a redraw, but changing
 * the same list in place does not.
 */
using System.Windows;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;

namespace dorvonix.Controls
{
    /// <summary>
    /// Strip chart of a signed history in -1..1 around a centre line: the area above the
    /// line fills with a green tint, below with a red tint, and the line is coloured by band.
    /// </summary>
    public sealed class EnergyTrendGraph : FrameworkElement
    {
        /// <summary>
        /// Low-alpha frozen tints, shared across every instance and render.
        /// </summary>
        private static readonly Brush PositiveFill = MakeFill(51, 106, 247, 160);
        private static readonly Brush NegativeFill = MakeFill(56, 255, 91, 91);

        public static readonly DependencyProperty HistoryProperty =
            DependencyProperty.Register(nameof(History), typeof(IReadOnlyList<double>), typeof(EnergyTrendGraph),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty IsLiveProperty =
            DependencyProperty.Register(nameof(IsLive), typeof(bool), typeof(EnergyTrendGraph),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty BackdropOpacityProperty =
            DependencyProperty.Register(
                nameof(BackdropOpacity),
                typeof(double),
                typeof(EnergyTrendGraph),
                new FrameworkPropertyMetadata(
                    1.0,
                    FrameworkPropertyMetadataOptions.AffectsRender,
                    propertyChangedCallback: null,
                    coerceValueCallback: CoerceBackdropOpacity));

        public EnergyTrendGraph()
        {
            SnapsToDevicePixels = true;
            IsHitTestVisible = false;
        }

        public IReadOnlyList<double>? History
        {
            get => (IReadOnlyList<double>?)GetValue(HistoryProperty);
            set => SetValue(HistoryProperty, value);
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

        private static object CoerceBackdropOpacity(DependencyObject d, object baseValue)
        {
            double value = (double)baseValue;
            if (double.IsNaN(value) || double.IsInfinity(value)) return 1.0;
            return Math.Clamp(value, 0.0, 1.0);
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            double w = ActualWidth;
            double h = ActualHeight;
            if (w <= 2 || h <= 2)
            {
                return;
            }

            double mid = h * 0.5;
            // A sample of +1 maps to 6% of the height and −1 to 94%; for example, with h = 100 a
            // value of 0.5 lands at y = 50 − 22 = 28.
            double half = h * 0.44;

            var subtle = HudDraw.MakePen(
                HudDraw.Fade(UiBrushes.Muted, 0.18), 0.7, PenLineCap.Flat);
            var axis = HudDraw.MakePen(
                HudDraw.Fade(UiBrushes.Muted, 0.42), 1.0, PenLineCap.Flat);

            // Quarter-height guides and the centre axis.
            dc.DrawLine(subtle, new Point(0, h * 0.25), new Point(w, h * 0.25));
            dc.DrawLine(axis, new Point(0, mid), new Point(w, mid));
            dc.DrawLine(subtle, new Point(0, h * 0.75), new Point(w, h * 0.75));

            // A single sample cannot form a segment, so nothing is plotted until there are two.
            if (!IsLive || History == null || History.Count < 2)
            {
                return;
            }

            int n = History.Count;
            double prevV = ClampSample(History[0]);
            var p0 = new Point(0, mid - prevV * half);
            Brush prevBrush = BrushForValue(prevV);

            for (int i = 1; i < n; i++)
            {
                double v = ClampSample(History[i]);
                // Spreads samples so the first sits at x = 0 and the last at x = w; with n = 5 and
                // w = 200 they fall 50 apart.
                double x = i * w / (n - 1);
                var p1 = new Point(x, mid - v * half);

                // The area and line share one signed vertex path. A sign crossing is
                // split at the centre line so the opposite tone cannot leak across.
                DrawSegmentFill(dc, p0, p1, prevV, v, mid);

                // Each segment takes the band of its right-hand sample; prevBrush carries the last
                // one forward for the end dot.
                Brush lineBrush = BrushForValue(v);
                dc.DrawLine(HudDraw.MakePen(lineBrush, 1.5, PenLineCap.Round), p0, p1);

                prevV = v;
                prevBrush = lineBrush;
                p0 = p1;
            }

            // sweep head — the live edge of the strip
            dc.DrawEllipse(prevBrush, null, p0, 2.6, 2.6);
        }

        private static double ClampSample(double sample) =>
            double.IsFinite(sample) ? Math.Clamp(sample, -1, 1) : 0;

        private static Brush BrushForValue(double v) =>
            v > 0.12 ? UiBrushes.Green :
            v >= -0.12 ? UiBrushes.Cyan :
            v >= -0.45 ? UiBrushes.Amber : UiBrushes.Red;

        private static void DrawSegmentFill(
            DrawingContext dc, Point p0, Point p1, double v0, double v1, double midY)
        {
            // Only a strict sign change is split; a segment that merely touches zero falls through
            // to the single polygon below.
            if ((v0 > 0 && v1 < 0) || (v0 < 0 && v1 > 0))
            {
                // Linear interpolation to the zero crossing: v0 = 0.3 and v1 = −0.1 give t = 0.75,
                // so the crossing is three quarters of the way to p1.
                double t = Math.Abs(v0) / (Math.Abs(v0) + Math.Abs(v1));
                var cross = new Point(p0.X + (p1.X - p0.X) * t, midY);
                // Two triangles: from the axis up to p0 and down to the crossing, then from the
                // crossing to p1 and back to the axis, each tinted by its own endpoint's sign.
                DrawPolygon(dc, v0 >= 0 ? PositiveFill : NegativeFill,
                    new Point(p0.X, midY), p0, cross);
                DrawPolygon(dc, v1 >= 0 ? PositiveFill : NegativeFill,
                    cross, p1, new Point(p1.X, midY));
                return;
            }

            // Without a crossing, the sign of the sum chooses the tint; 0 followed by −0.2 fills
            // red, and 0 followed by 0 fills green.
            Brush fill = v0 + v1 >= 0 ? PositiveFill : NegativeFill;
            DrawPolygon(dc, fill, new Point(p0.X, midY), p0, p1, new Point(p1.X, midY));
        }

        private static void DrawPolygon(DrawingContext dc, Brush brush, params Point[] points)
        {
            // Builds a closed, filled figure with unstroked edges, so only the tint shows; it
            // needs at least one point.
            var geometry = new StreamGeometry();
            using (StreamGeometryContext ctx = geometry.Open())
            {
                ctx.BeginFigure(points[0], isFilled: true, isClosed: true);
                for (int i = 1; i < points.Length; i++)
                {
                    ctx.LineTo(points[i], isStroked: false, isSmoothJoin: false);
                }
            }
            geometry.Freeze();
            dc.DrawGeometry(brush, null, geometry);
        }

        private static Brush MakeFill(byte a, byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}
