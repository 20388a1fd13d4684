/*
 * Draws an animated heartbeat trace whose colour follows the heart-rate band, and shows a flat
 * line instead whenever the trace is not live. Changes to either vitals property go through
 * OnVitalsChanged, which decides whether the timer should run and then asks for a repaint. Each
 * timer tick calls Advance. Advance measures real elapsed time on a shared Stopwatch and moves a
 * phase value forward by that many beats. OnRender samples the beat-shaped Waveform across the
 * width, offset by that phase. The timer runs only while the control is loaded and visible,
 * telemetry is on and the rate is positive.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;

namespace dorvonix.Controls
{
    /// <summary>
    /// EKG-style heart monitor: a sweeping waveform line coloured by the
    /// <see cref="HeartRate"/> band; flatlines while telemetry is off.
    /// </summary>
    public sealed class EkgStrip : FrameworkElement
    {
        /// <summary>
        /// A null or non-positive rate counts as not live: the timer stops and OnRender draws the
        /// flat line.
        /// </summary>
        public static readonly DependencyProperty HeartRateProperty =
            DependencyProperty.Register(nameof(HeartRate), typeof(double?), typeof(EkgStrip),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender,
                    OnVitalsChanged));

        public static readonly DependencyProperty TelemetryOnProperty =
            DependencyProperty.Register(nameof(TelemetryOn), typeof(bool), typeof(EkgStrip),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender,
                    OnVitalsChanged));

        /// <summary>
        /// Only sets the repaint cadence; how far the trace moves comes from _clock, so late or
        /// uneven ticks do not change the scroll speed.
        /// </summary>
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Monotonic time since construction; only differences between readings are used.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Clock reading at the previous Advance, or at the moment the timer was last started.
        /// </summary>
        private TimeSpan _lastTick;
        /// <summary>
        /// Fraction of one beat the waveform has scrolled, kept in [0, 1).
        /// </summary>
        private double _phase;

        public EkgStrip()
        {
            SnapsToDevicePixels = true;
            IsHitTestVisible = false;
            // 33 ms is roughly 30 repaints per second.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            _timer.Tick += (_, _) => Advance();
            Loaded += (_, _) => UpdateTimerState();
            // Unloading stops the timer outright; Loaded re-runs the full check so it can restart.
            Unloaded += (_, _) => _timer.Stop();
            // Hiding the strip stops the animation and showing it again resumes it, through the
            // same check.
            IsVisibleChanged += (_, _) => UpdateTimerState();
        }

        public double? HeartRate
        {
            get => (double?)GetValue(HeartRateProperty);
            set => SetValue(HeartRateProperty, value);
        }

        public bool TelemetryOn
        {
            get => (bool)GetValue(TelemetryOnProperty);
            set => SetValue(TelemetryOnProperty, value);
        }

        private static void OnVitalsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is EkgStrip strip)
            {
                strip.UpdateTimerState();
                strip.InvalidateVisual();
            }
        }

        private void UpdateTimerState()
        {
            // The pattern `is > 0` is false for null, so a missing rate keeps the timer off.
            bool shouldRun = IsLoaded && IsVisible && TelemetryOn && HeartRate is > 0;
            if (shouldRun && !_timer.IsEnabled)
            {
                // Resume from zero elapsed so a long pause (e.g. telemetry turned off
                // mid-session) cannot produce one giant catch-up tick.
                _lastTick = _clock.Elapsed;
                _timer.Start();
            }
            else if (!shouldRun && _timer.IsEnabled)
            {
                _timer.Stop();
            }
        }

        private void Advance()
        {
            TimeSpan now = _clock.Elapsed;
            double dt = (now - _lastTick).TotalSeconds;
            _lastTick = now;
            // Guards against a zero or backwards delta, which would otherwise stall or reverse the
            // phase.
            if (dt <= 0)
            {
                return;
            }
            double hr = HeartRate ?? 0;
            if (hr <= 0)
            {
                return;
            }
            // dt × hr / 60 is beats elapsed: at 72 bpm and dt 0.033 s the phase grows by 0.0396,
            // so a full cycle takes 60/72 ≈ 0.83 s; the modulo wraps it back into [0, 1).
            _phase = (_phase + dt * hr / 60.0) % 1.0;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            double w = ActualWidth;
            double h = ActualHeight;
            if (w <= 1 || h <= 1)
            {
                return;
            }

            bool live = TelemetryOn && HeartRate is > 0;
            double bpm = HeartRate ?? 0;
            // Live bands: 140 and above is red, 110 up to 140 is amber, anything lower is green;
            // offline is always muted.
            Brush accent = !live
                ? UiBrushes.Muted
                : bpm >= 140
                    ? UiBrushes.Red
                    : bpm >= 110
                        ? UiBrushes.Amber
                        : UiBrushes.Green;

            var pen = new Pen(accent, 1.25)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
            // A frozen pen is read-only and can be shared with the render thread without change
            // tracking.
            pen.Freeze();

            if (!live)
            {
                // Flatline while offline: same strip, quiet, no sweep.
                double flatY = h * 0.6;
                drawingContext.DrawLine(pen, new Point(0, flatY), new Point(w, flatY));
                return;
            }

            const double step = 2.0;
            // Capacity matches the loop: at w = 300 it visits x = 0, 2, …, 300, which is 151
            // points, and the capacity is 152.
            var points = new List<Point>((int)(w / step) + 2);
            for (double x = 0; x <= w; x += step)
            {
                // About 2.4 beats fit the strip at any width; the phase offset scrolls
                // the waveform leftwards at the current heart rate.
                double t = ((x / w) * 2.4 + _phase) % 1.0;
                double y = Waveform(t);
                // Maps the 0.5 baseline to 58% of the height and scales deviations by 86% of the
                // height: y = 1 lands at 0.15h and y = 0 at about 1.01h.
                double screenY = h * 0.58 - (y - 0.5) * h * 0.86;
                points.Add(new Point(x, screenY));
            }

            // Build the figure explicitly so every point stays a real waypoint.
            var geometry = new StreamGeometry();
            using (StreamGeometryContext sgc = geometry.Open())
            {
                sgc.BeginFigure(points[0], isFilled: false, isClosed: false);
                // When w is under 2 only the x = 0 point exists, so GetRange returns an empty list
                // and just the start point is issued.
                sgc.PolyLineTo(points.GetRange(1, points.Count - 1), isStroked: true, isSmoothJoin: false);
            }
            geometry.Freeze();
            // A null brush strokes the open polyline without filling it.
            drawingContext.DrawGeometry(null, pen, geometry);
        }

        /// <summary>
        /// One heartbeat cycle on a 0.5 baseline, clamped to 0..1.
        /// </summary>
        private static double Waveform(double phase)
        {
            // Five Gaussian bumps on the baseline: a small rise, a narrow dip, the tall spike, a
            // deeper dip and a broad rise. The rest of the cycle stays near 0.5. The spike alone
            // peaks at about 1.01, so the clamp flattens its tip.
            double y = 0.5
                       + Gaussian(phase, 0.12, 0.020, 0.055)
                       - Gaussian(phase, 0.225, 0.009, 0.075)
                       + Gaussian(phase, 0.255, 0.010, 0.52)
                       - Gaussian(phase, 0.285, 0.011, 0.18)
                       + Gaussian(phase, 0.43, 0.035, 0.16);
            return Math.Clamp(y, 0.0, 1.0);
        }

        private static double Gaussian(double x, double centre, double sigma, double amplitude)
        {
            double d = x - centre;
            // Equals the amplitude at the centre and drops to about 61% of it one sigma away.
            return amplitude * Math.Exp(-(d * d) / (2 * sigma * sigma));
        }
    }
}
