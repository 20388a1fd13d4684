/*
 * Renders a signed value as a mirrored segmented bar: segments grow outward to the right of a
 * centre line for positive values and to the left for negative ones. Every property is registered
 * with AffectsRender, so any change leads to a full redraw in OnRender. OnRender first derives the
 * segment width and gap from the control width and HalfSegments. It then converts Value/ScaleMax
 * into a count of lit segments, draws the centre line, and draws one rectangle per slot on each
 * side. Unlit slots use a dark backdrop brush whose alpha comes from the coerced BackdropOpacity.
 * When IsLive is false nothing is lit and everything uses the muted brush.
 */
using System.Windows;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace dorvonix.Controls
{
    /// <summary>
    /// Current-value mirrored ladder: N outward segments each side of a centre zero line.
    /// Fill on each side tracks |Value| up to <see cref="ScaleMax"/> (bright edge segment =
    /// current magnitude); positive fill sits right of centre, negative fills left, so
    /// direction reads directly off which side is lit. Empty slots stay as faint segments
    /// so the ruler's scale is always visible even when everything's zero.
    /// </summary>
    public sealed class EnergyTrendGauge : FrameworkElement
    {
        /// <summary>
        /// Non-finite values render as 0.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double), typeof(EnergyTrendGauge),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Magnitude that lights every segment on one side; values below 1 are raised to 1 and
        /// non-finite values fall back to 60.
        /// </summary>
        public static readonly DependencyProperty ScaleMaxProperty =
            DependencyProperty.Register(nameof(ScaleMax), typeof(double), typeof(EnergyTrendGauge),
                new FrameworkPropertyMetadata(60.0, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Segments per side; values below 1 are treated as 1.
        /// </summary>
        public static readonly DependencyProperty HalfSegmentsProperty =
            DependencyProperty.Register(nameof(HalfSegments), typeof(int), typeof(EnergyTrendGauge),
                new FrameworkPropertyMetadata(20, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Used only while live. If it is not a SolidColorBrush, the segment fill falls back to a
        /// fixed colour.
        /// </summary>
        public static readonly DependencyProperty AccentProperty =
            DependencyProperty.Register(nameof(Accent), typeof(Brush), typeof(EnergyTrendGauge),
                new FrameworkPropertyMetadata(UiBrushes.Green, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty IsLiveProperty =
            DependencyProperty.Register(nameof(IsLive), typeof(bool), typeof(EnergyTrendGauge),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Alpha of the unlit backdrop segments; the coercion keeps it in 0..1.
        /// </summary>
        public static readonly DependencyProperty BackdropOpacityProperty =
            DependencyProperty.Register(
                nameof(BackdropOpacity),
                typeof(double),
                typeof(EnergyTrendGauge),
                new FrameworkPropertyMetadata(
                    1.0,
                    FrameworkPropertyMetadataOptions.AffectsRender,
                    propertyChangedCallback: null,
                    coerceValueCallback: CoerceBackdropOpacity));

        public EnergyTrendGauge()
        {
            SnapsToDevicePixels = true;
            IsHitTestVisible = false;
        }

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double ScaleMax
        {
            get => (double)GetValue(ScaleMaxProperty);
            set => SetValue(ScaleMaxProperty, value);
        }

        public int HalfSegments
        {
            get => (int)GetValue(HalfSegmentsProperty);
            set => SetValue(HalfSegmentsProperty, value);
        }

        public Brush Accent
        {
            get => (Brush)GetValue(AccentProperty);
            set => SetValue(AccentProperty, value);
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
            // Non-finite input resets to fully opaque; anything else is clamped, so 1.5 becomes 1
            // and -0.2 becomes 0.
            if (double.IsNaN(value) || double.IsInfinity(value)) return 1.0;
            return Math.Clamp(value, 0, 1);
        }

        /// <summary>
        /// Shared brush for full opacity, so the common case allocates nothing per render.
        /// </summary>
        private static readonly Brush EmptyBrush = MakeEmptyBrush(1.0);

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            double w = ActualWidth;
            double h = ActualHeight;
            if (w <= 1 || h <= 1)
            {
                return;
            }

            double mid = w / 2;
            // Example: w = 206 gives mid = 103 and sideW = 100 for each side.
            double sideW = (w - 6) / 2; // 3px gap each side of the centre line
            if (sideW <= 0)
            {
                return;
            }
            int n = Math.Max(1, HalfSegments);
            // Small segment gap, shrunk if an extreme segment count / tiny width would
            // otherwise collapse segments to zero or negative width.
            double gap = Math.Min(2, sideW / n * 0.35);
            double segW = (sideW - gap * (n - 1)) / n;
            if (segW <= 0)
            {
                return;
            }

            double value = double.IsFinite(Value) ? Value : 0;
            double scaleMax = double.IsFinite(ScaleMax) ? Math.Max(1, ScaleMax) : 60;
            double ratio = Math.Clamp(value / scaleMax, -1, 1);
            // Example: Value 27 with ScaleMax 60 and 20 segments gives ratio 0.45, so 9 segments
            // are lit; Value 1 gives 0.33, which rounds to 0 and is then raised to 1 by the next
            // check.
            int lit = IsLive ? (int)Math.Round(Math.Abs(ratio) * n) : 0;
            // Small but non-trivial values should still show at least one segment on that
            // side rather than rounding to nothing — keeps "some" vs "none" visually
            // distinct at the low end of the ruler.
            if (IsLive && Math.Abs(value) > 0.1 && lit == 0) lit = 1;

            Brush accent = IsLive ? Accent ?? UiBrushes.Muted : UiBrushes.Muted;
            // While live with nothing lit, the centre line takes the accent colour; once any
            // segment lights, it goes back to muted.
            Brush zero = IsLive && lit == 0 ? accent : UiBrushes.Muted;
            dc.DrawLine(
                HudDraw.MakePen(zero, 1.5, PenLineCap.Flat),
                new Point(mid, 0),
                new Point(mid, h));

            double appliedOpacity = Math.Clamp(BackdropOpacity, 0.0, 1.0);
            // Any opacity short of full builds a fresh frozen brush on each render.
            Brush empty = appliedOpacity >= 0.999 ? EmptyBrush : MakeEmptyBrush(appliedOpacity);
            var accentColor = accent is SolidColorBrush solid ? solid.Color : Color.FromRgb(106, 247, 160);
            var fill = new SolidColorBrush(accentColor);
            fill.Freeze();
            // bright marks the outermost lit segment, which is the current magnitude; dim fills
            // the lit segments inside it.
            Brush bright = HudDraw.Fade(fill, 1.0);
            Brush dim = HudDraw.Fade(fill, 0.75);

            double rightStart = mid + 3;
            // This is the left edge of the innermost left segment, so its right edge sits at mid −
            // 3, mirroring rightStart.
            double leftStart = (mid - 3) - segW; // segments extend leftward from the inner edge
            double pitch = segW + gap;
            for (int i = 0; i < n; i++)
            {
                // The same offset moves right-side rectangles away from the centre to the right
                // and left-side rectangles to the left.
                double segX = i * pitch;
                // The sign of ratio chooses which side may light, so at most one side shows fill;
                // a zero ratio falls on the positive side but lights nothing.
                bool positiveLit = IsLive && ratio >= 0 && i < lit;
                bool negativeLit = IsLive && ratio < 0 && i < lit;
                dc.DrawRectangle(
                    positiveLit ? (i == lit - 1 ? bright : dim) : empty,
                    null,
                    new Rect(rightStart + segX, 0, segW, h));
                dc.DrawRectangle(
                    negativeLit ? (i == lit - 1 ? bright : dim) : empty,
                    null,
                    new Rect(leftStart - segX, 0, segW, h));
            }
        }

        private static Brush MakeEmptyBrush(double opacity)
        {
            // Alpha is the rounded 255 × opacity, so 0.5 gives 128 under the default
            // midpoint-to-even rounding of 127.5.
            var brush = new SolidColorBrush(Color.FromArgb(
                (byte)Math.Round(255 * Math.Clamp(opacity, 0, 1)), 18, 37, 26));
            brush.Freeze();
            return brush;
        }
    }
}
