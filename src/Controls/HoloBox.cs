/*
 * Plays a short boot (open) or shutdown (collapse) effect over templated content, driven frame by
 * frame rather than by storyboards. PlayBoot and PlayShutdown stop any running effect, check the
 * template parts, and store direction, delay, duration and a callback in fields. They then set the
 * accent brushes and a bitmap cache, and hook CompositionTarget.Rendering so that Tick runs once
 * per frame. Tick turns Stopwatch time into a progress value p from 0 to 1 and sets scale, offset
 * and opacity on the content and overlay parts from p. At p = 1, StopAnimation unhooks the handler
 * and either restores the resting pose or, for a held shutdown, leaves the content hidden;
 * shutdown then calls its callback.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace dorvonix.Controls
{
    public sealed class HoloBox : ContentControl
    {
        /// <summary>
        /// Frozen so that each static brush can be shared by every instance and cannot be changed
        /// through any of them.
        /// </summary>
        private static readonly SolidColorBrush CyanAccent = Freeze(new SolidColorBrush(Color.FromRgb(0x44, 0xE3, 0xFF)));
        private static readonly SolidColorBrush RedAccent = Freeze(new SolidColorBrush(Color.FromRgb(0xFF, 0x5B, 0x5B)));
        private static readonly SolidColorBrush CyanTint = Freeze(new SolidColorBrush(Color.FromArgb(0x2A, 0x44, 0xE3, 0xFF)));
        private static readonly SolidColorBrush RedTint = Freeze(new SolidColorBrush(Color.FromArgb(0x2E, 0xFF, 0x5B, 0x5B)));
        private static readonly LinearGradientBrush BootScanGrad = CreateBootScanGrad();
        private static readonly LinearGradientBrush ShutdownScanGrad = CreateShutdownScanGrad();

        /// <summary>
        /// Template parts filled by OnApplyTemplate. Any of them may be null if the template lacks
        /// it; only the four checked in EnsureTemplateParts are required, and the rest are
        /// null-checked wherever they are used.
        /// </summary>
        private Grid? _rootHost;
        private ContentPresenter? _contentHost;
        private ScaleTransform? _boxScale;
        private TranslateTransform? _boxTranslate;
        private Grid? _fxOverlay;
        private Border? _fxTint;
        private Border? _scanBeam;
        private TranslateTransform? _scanTransform;
        private Grid? _reticles;
        private ScaleTransform? _reticleScale;
        private Path? _cornerTL;
        private Path? _cornerTR;
        private Path? _cornerBL;
        private Path? _cornerBR;
        private Border? _collapseBar;

        /// <summary>
        /// Animation state shared between the Play methods and Tick: _watch is the time base,
        /// _opening selects the Tick branch, and delay and duration map elapsed time to progress.
        /// </summary>
        private Stopwatch? _watch;
        private bool _running;
        private bool _opening;
        private double _delaySec;
        private double _durationSec;
        private bool _holdHiddenAfterShutdown;
        /// <summary>
        /// Called only when a shutdown finishes. StopAnimation clears it, so a new Play call or a
        /// reset during a shutdown drops the callback without calling it.
        /// </summary>
        private Action? _onCompleted;

        public HoloBox()
        {
            // CompositionTarget.Rendering is a static event, so an unloaded control would keep
            // ticking and stay referenced if the handler were not removed here.
            Unloaded += (_, _) => StopAnimation(resetVisuals: true);
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _rootHost = GetTemplateChild("PART_RootHost") as Grid;
            _contentHost = GetTemplateChild("PART_ContentHost") as ContentPresenter;
            _boxScale = GetTemplateChild("PART_BoxScale") as ScaleTransform;
            _boxTranslate = GetTemplateChild("PART_BoxTranslate") as TranslateTransform;
            _fxOverlay = GetTemplateChild("PART_FxOverlay") as Grid;
            _fxTint = GetTemplateChild("PART_FxTint") as Border;
            _scanBeam = GetTemplateChild("PART_ScanBeam") as Border;
            _scanTransform = GetTemplateChild("PART_ScanTransform") as TranslateTransform;
            _reticles = GetTemplateChild("PART_Reticles") as Grid;
            _reticleScale = GetTemplateChild("PART_ReticleScale") as ScaleTransform;
            _cornerTL = GetTemplateChild("PART_CornerTL") as Path;
            _cornerTR = GetTemplateChild("PART_CornerTR") as Path;
            _cornerBL = GetTemplateChild("PART_CornerBL") as Path;
            _cornerBR = GetTemplateChild("PART_CornerBR") as Path;
            _collapseBar = GetTemplateChild("PART_CollapseBar") as Border;
        }

        /// <summary>
        /// Applies the template on demand when the parts are not yet resolved, for example if Play
        /// is called before the control has loaded. Returns false unless all four parts that Tick
        /// needs are present.
        /// </summary>
        private bool EnsureTemplateParts()
        {
            if (_contentHost == null)
                ApplyTemplate();
            return _contentHost != null && _boxScale != null && _boxTranslate != null && _fxOverlay != null;
        }

        public void PlayBoot(double delaySec = 0, double durationSec = 0.48)
        {
            // Visuals are not reset here, so the box does not flash to its resting pose before the
            // first Tick sets the starting pose.
            StopAnimation(resetVisuals: false);
            if (!EnsureTemplateParts())
                return;

            _opening = true;
            _delaySec = Math.Max(0, delaySec);
            // Delay is floored at 0 and duration at 0.15 s, so the progress divisor in Tick is
            // never zero; durationSec 0 becomes 0.15.
            _durationSec = Math.Max(0.15, durationSec);
            _holdHiddenAfterShutdown = false;
            _onCompleted = null;
            _watch = Stopwatch.StartNew();

            ApplyAccent(opening: true);

            // Caches the content as a bitmap so that per-frame scale and opacity changes do not
            // re-render its visual tree. StopAnimation removes the cache when it resets.
            _contentHost!.CacheMode = new System.Windows.Media.BitmapCache
            {
                EnableClearType = true,
                SnapsToDevicePixels = false
            };

            if (_delaySec > 0)
            {
                _contentHost.Opacity = 0;
                _boxScale!.ScaleX = 0.94;
                _boxScale.ScaleY = 0.02;
                _boxTranslate!.X = 0;
                _boxTranslate.Y = 6;
                _fxOverlay!.Visibility = Visibility.Collapsed;
            }
            else
            {
                _fxOverlay!.Visibility = Visibility.Visible;
            }

            _running = true;
            // Removing the handler before adding it keeps it subscribed exactly once, even if it
            // is already attached.
            CompositionTarget.Rendering -= OnRendering;
            CompositionTarget.Rendering += OnRendering;
            // Applies the first pose at once instead of waiting for the next rendered frame.
            Tick();
        }

        public void PlayShutdown(
            Action? onCompleted = null,
            double delaySec = 0,
            double durationSec = 0.34,
            bool holdHiddenAfterShutdown = false)
        {
            StopAnimation(resetVisuals: false);
            if (!EnsureTemplateParts())
            {
                // The callback still runs, synchronously, when the parts are missing, so a caller
                // waiting for shutdown is not left hanging.
                onCompleted?.Invoke();
                return;
            }

            _opening = false;
            _delaySec = Math.Max(0, delaySec);
            _durationSec = Math.Max(0.15, durationSec);
            _holdHiddenAfterShutdown = holdHiddenAfterShutdown;
            _onCompleted = onCompleted;
            _watch = Stopwatch.StartNew();

            ApplyAccent(opening: false);

            _contentHost!.CacheMode = new System.Windows.Media.BitmapCache
            {
                EnableClearType = true,
                SnapsToDevicePixels = false
            };

            _fxOverlay!.Visibility = _delaySec > 0 ? Visibility.Collapsed : Visibility.Visible;

            _running = true;
            CompositionTarget.Rendering -= OnRendering;
            CompositionTarget.Rendering += OnRendering;
            Tick();
        }

        public void ResetVisuals()
        {
            StopAnimation(resetVisuals: true);
        }

        /// <summary>
        /// Always unhooks the handler if it is running and always drops the pending callback.
        /// Visuals change only when resetVisuals is true. The resting pose is scale 1, offset 0,
        /// content opacity 1, every effect part at opacity 0, the overlay collapsed and no cache.
        /// </summary>
        private void StopAnimation(bool resetVisuals)
        {
            if (_running)
            {
                CompositionTarget.Rendering -= OnRendering;
                _running = false;
            }
            _onCompleted = null;
            if (!resetVisuals || _contentHost == null)
                return;

            _contentHost.CacheMode = null;
            if (_fxOverlay != null)
                _fxOverlay.Visibility = Visibility.Collapsed;
            if (_boxScale != null)
            {
                _boxScale.ScaleX = 1.0;
                _boxScale.ScaleY = 1.0;
            }
            if (_boxTranslate != null)
            {
                _boxTranslate.X = 0;
                _boxTranslate.Y = 0;
            }
            _contentHost.Opacity = 1.0;
            if (_scanBeam != null)
                _scanBeam.Opacity = 0;
            if (_reticles != null)
                _reticles.Opacity = 0;
            if (_collapseBar != null)
                _collapseBar.Opacity = 0;
            if (_fxTint != null)
                _fxTint.Opacity = 0;
        }

        /// <summary>
        /// Boot uses the cyan set and shutdown the red set, including the scan-beam gradient;
        /// missing parts are skipped.
        /// </summary>
        private void ApplyAccent(bool opening)
        {
            var accent = opening ? CyanAccent : RedAccent;
            if (_cornerTL != null) _cornerTL.Stroke = accent;
            if (_cornerTR != null) _cornerTR.Stroke = accent;
            if (_cornerBL != null) _cornerBL.Stroke = accent;
            if (_cornerBR != null) _cornerBR.Stroke = accent;
            if (_collapseBar != null) _collapseBar.Background = accent;
            if (_fxTint != null) _fxTint.Background = opening ? CyanTint : RedTint;
            if (_scanBeam != null)
                _scanBeam.Background = opening ? BootScanGrad : ShutdownScanGrad;
        }

        private void OnRendering(object? sender, EventArgs e) => Tick();

        private void Tick()
        {
            if (_contentHost == null || _boxScale == null || _boxTranslate == null || _fxOverlay == null)
                return;

            // With no stopwatch, elapsed is set to delay plus duration, which gives p = 1 and ends
            // the effect on this tick.
            double elapsed = _watch?.Elapsed.TotalSeconds ?? (_delaySec + _durationSec);
            // Before layout, or for very short hosts, a fixed 420 is used as the sweep height.
            double hostH = _rootHost != null && _rootHost.ActualHeight > 20 ? _rootHost.ActualHeight : 420;

            if (_opening)
            {
                if (elapsed < _delaySec)
                {
                    _contentHost.Opacity = 0;
                    _boxScale!.ScaleX = 0.94;
                    _boxScale.ScaleY = 0.02;
                    _boxTranslate!.X = 0;
                    _boxTranslate.Y = 6;
                    _fxOverlay.Visibility = Visibility.Collapsed;
                    return;
                }

                _fxOverlay.Visibility = Visibility.Visible;
                // Example: delay 0.1, duration 0.48 and elapsed 0.34 give p = 0.24 / 0.48 = 0.5.
                double p = Math.Clamp((elapsed - _delaySec) / _durationSec, 0, 1);
                // Boot ends by restoring the resting pose; it never has a callback.
                if (p >= 1.0)
                {
                    StopAnimation(resetVisuals: true);
                    return;
                }

                // The box opens during the first 36% of p with a cubic ease-out. At p = 0.18,
                // phase1 is 0.5 and openBoxPhase is 0.875, so ScaleY = 0.8775 and ScaleX = 0.9925.
                double phase1 = Math.Clamp(p / 0.36, 0, 1);
                double openBoxPhase = 1 - Math.Pow(1 - phase1, 3);
                _boxScale!.ScaleY = 0.02 + 0.98 * openBoxPhase;
                _boxScale.ScaleX = 0.94 + 0.06 * openBoxPhase;

                // Content opacity ramps from 0.45 to 0.9 over the first 14%, steps through fixed
                // flicker levels until 36%, then rises from 0.85 to 1.
                _contentHost.Opacity = p < 0.14 ? 0.45 + 0.45 * (p / 0.14)
                    : p < 0.22 ? 0.58
                    : p < 0.30 ? 0.96
                    : p < 0.36 ? 0.78
                    : 0.85 + 0.15 * Math.Clamp((p - 0.36) / 0.64, 0, 1);

                // The horizontal jitter is a fast sine with a 3 px amplitude that decays linearly
                // to zero at p = 0.35. The downward offset shrinks from 6 to 0 as the box opens.
                _boxTranslate!.X = p < 0.35 ? Math.Sin(p * 140) * 3.0 * (1 - p / 0.35) : 0;
                _boxTranslate.Y = (1 - openBoxPhase) * 6;

                double scanP = Math.Clamp(p / 0.92, 0, 1);
                // The beam moves down from 54 px above the top to hostH over the first 92% of p.
                // With hostH 420 and scanP 0.5, Y = -54 + 0.5 × 474 = 183. Its opacity holds at
                // 0.92, then fades linearly over the last 15% of scanP.
                if (_scanTransform != null) _scanTransform.Y = -54 + scanP * (hostH + 54);
                if (_scanBeam != null) _scanBeam.Opacity = scanP < 0.85 ? 0.92 : (1 - scanP) / 0.15 * 0.92;

                // Reticles shrink from 1.045 to 1.0 with an ease-out over the first 55%. They stay
                // at 0.95 opacity until p = 0.65, then fade linearly to 0 at p = 1.
                double retP = 1 - Math.Pow(1 - Math.Clamp(p / 0.55, 0, 1), 3);
                double retScale = 1.045 - 0.045 * retP;
                if (_reticleScale != null)
                {
                    _reticleScale.ScaleX = retScale;
                    _reticleScale.ScaleY = retScale;
                }
                if (_reticles != null)
                    _reticles.Opacity = p < 0.65 ? 0.95 : Math.Clamp((1 - p) / 0.35, 0, 1);

                // The collapse bar fades out over the first 20% of p and the tint fades from 0.75
                // over the first 40%.
                if (_collapseBar != null)
                    _collapseBar.Opacity = p < 0.20 ? (1 - p / 0.20) : 0;
                if (_fxTint != null)
                    _fxTint.Opacity = p < 0.40 ? (1 - p / 0.40) * 0.75 : 0;
            }
            else
            {
                if (elapsed < _delaySec)
                {
                    // Before the delay ends, shutdown holds the full-size, fully opaque pose.
                    _contentHost.Opacity = 1;
                    _boxScale!.ScaleX = 1;
                    _boxScale.ScaleY = 1;
                    _boxTranslate!.X = 0;
                    _boxTranslate.Y = 0;
                    _fxOverlay.Visibility = Visibility.Collapsed;
                    return;
                }

                _fxOverlay.Visibility = Visibility.Visible;
                double p = Math.Clamp((elapsed - _delaySec) / _durationSec, 0, 1);
                if (p >= 1.0)
                {
                    // The callback is captured first because StopAnimation clears _onCompleted. It
                    // is called only after the final visuals are set.
                    var completed = _onCompleted;
                    if (_holdHiddenAfterShutdown)
                    {
                        // For a held shutdown, the content stays at opacity 0 with its last
                        // collapsed scale until ResetVisuals or a later PlayBoot changes it.
                        StopAnimation(resetVisuals: false);
                        _contentHost.CacheMode = null;
                        _contentHost.Opacity = 0;
                        _fxOverlay.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        StopAnimation(resetVisuals: true);
                    }
                    completed?.Invoke();
                    return;
                }

                double scanP = Math.Clamp(p / 0.65, 0, 1);
                // The beam moves upward from hostH to 54 px above the top over the first 65% of p.
                // With hostH 420 and p 0.325, scanP is 0.5 and Y = 420 - 237 = 183.
                if (_scanTransform != null) _scanTransform.Y = hostH - scanP * (hostH + 54);
                if (_scanBeam != null) _scanBeam.Opacity = p < 0.65 ? 0.95 : 0;

                // In the first 60% the box keeps full size. Content opacity toggles between 0.88
                // and 0.52 every 1/36 of p (at p = 0.1, the value 3 is odd, giving 0.52), and the
                // jitter and tint grow linearly.
                if (p < 0.60)
                {
                    _boxScale!.ScaleX = 1.0;
                    _boxScale.ScaleY = 1.0;
                    _contentHost.Opacity = ((int)(p * 36) % 2 == 0) ? 0.88 : 0.52;
                    _boxTranslate!.X = Math.Sin(p * 170) * 4.0 * (p / 0.60);
                    _boxTranslate.Y = 0;
                    if (_reticles != null) _reticles.Opacity = 0.90;
                    if (_reticleScale != null)
                    {
                        _reticleScale.ScaleX = 1.0 + 0.025 * (p / 0.60);
                        _reticleScale.ScaleY = 1.0 + 0.025 * (p / 0.60);
                    }
                    if (_collapseBar != null) _collapseBar.Opacity = 0;
                    if (_fxTint != null) _fxTint.Opacity = 0.45 * (p / 0.60);
                }
                else
                {
                    // q maps p from 0.6–1 onto 0–1, and q² makes the collapse speed up. At p =
                    // 0.8, q = 0.5, so ScaleY = 0.753, ScaleX = 0.96 and opacity = 0.425. ScaleY
                    // never drops below 0.012.
                    double q = Math.Clamp((p - 0.60) / 0.40, 0, 1);
                    double vertical = q * q;
                    _boxScale!.ScaleY = Math.Max(0.012, 1.0 - 0.988 * vertical);
                    _boxScale.ScaleX = 1.0 - 0.16 * vertical;
                    _contentHost.Opacity = Math.Max(0, 0.85 * (1 - q));
                    _boxTranslate!.X = 0;
                    // Reticles fade 1.4 times faster than q and reach zero near q = 0.71. The
                    // collapse bar stays fully opaque until q = 0.55, then fades to 0 at q = 1.
                    if (_reticles != null) _reticles.Opacity = Math.Max(0, 0.90 * (1 - q * 1.4));
                    if (_collapseBar != null) _collapseBar.Opacity = q < 0.55 ? 1 : Math.Clamp((1 - q) / 0.45, 0, 1);
                    if (_fxTint != null) _fxTint.Opacity = Math.Max(0, 0.55 * (1 - q));
                }
            }
        }

        /// <summary>
        /// Returns the same instance it froze, so it can wrap a new brush inside a static field
        /// initializer.
        /// </summary>
        private static T Freeze<T>(T freezable) where T : Freezable
        {
            freezable.Freeze();
            return freezable;
        }

        /// <summary>
        /// A vertical gradient across the beam height. Its opaque white stop sits near the bottom
        /// edge, which leads while the boot beam moves down.
        /// </summary>
        private static LinearGradientBrush CreateBootScanGrad()
        {
            var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x44, 0xE3, 0xFF), 0.00));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0x30, 0x2E, 0xE5, 0x8B), 0.45));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0xCC, 0x44, 0xE3, 0xFF), 0.84));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF), 0.93));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x44, 0xE3, 0xFF), 1.00));
            g.Freeze();
            return g;
        }

        /// <summary>
        /// The opaque stop sits near the top edge, which leads while the shutdown beam moves up.
        /// </summary>
        private static LinearGradientBrush CreateShutdownScanGrad()
        {
            var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0xFF, 0x5B, 0x5B), 0.00));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0xFF, 0xFF, 0xE0, 0xC0), 0.08));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0xCC, 0xFF, 0x5B, 0x5B), 0.18));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0x38, 0xFF, 0xB4, 0x4C), 0.55));
            g.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0xFF, 0x5B, 0x5B), 1.00));
            g.Freeze();
            return g;
        }
    }
}
