/*
 * A modal dialog that waits for one key press or key combination and reports it as uppercase text
 * such as "CTRL+SHIFT+F", "NUM 5" or "ALTGR". PreviewKeyDown feeds CaptureKey, which cancels,
 * clears, holds a lone modifier for later, or names the key and starts the closing animation. When
 * modifier-only capture is on, PreviewKeyUp completes a lone modifier press. Opening and closing
 * both run a per-frame animation driven by CompositionTarget.Rendering and a Stopwatch, and the
 * window closes only when the closing run reaches its end. Callers read CapturedKey and Cleared
 * once the window has closed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using System.Windows.Media;

namespace dorvonix;

public partial class PttKeyCaptureWindow : Window
{
    /// <summary>
    /// When true, a lone Ctrl, Alt, Shift or Win press can be captured by itself on key-up, and
    /// Right Alt is captured at once as "ALTGR".
    /// </summary>
    private readonly bool _allowModifierOnly;
    /// <summary>
    /// When true, held modifiers are ignored and only the key's own name is recorded.
    /// </summary>
    private readonly bool _singleKeyOnly;
    /// <summary>
    /// The modifier pressed in modifier-only mode, waiting for its matching key-up. It is cleared
    /// when a non-modifier key is captured, so that key wins.
    /// </summary>
    private Key? _pendingModifierKey;
    private Stopwatch? _animWatch;
    private bool _animRunning;
    /// <summary>
    /// Chooses between the opening timeline (0.28 s) and the closing timeline (0.20 s) in
    /// TickHoloAnimation. Only the closing one ends by closing the window.
    /// </summary>
    private bool _animOpening;
    /// <summary>
    /// Set as soon as any closing path starts. From then on, key handling, dragging and a second
    /// close animation are blocked.
    /// </summary>
    private bool _isClosingWithAnim;
    /// <summary>
    /// Held until the closing animation finishes and only then copied to DialogResult, because
    /// setting DialogResult earlier would close the window before the animation plays.
    /// </summary>
    private bool? _pendingDialogResult;

    /// <summary>
    /// The default talk-key dialog shows the Clear button and records combinations; a modifier
    /// alone is not captured.
    /// </summary>
    public PttKeyCaptureWindow()
        : this("DORNETIA // SET TALK KEY", "SET TALK KEY", "CHOOSE THE KEY OR COMBINATION FOR THIS NET", "ESC CANCELS  ·  DELETE OR CLEAR REMOVES THE KEY", showClear: true)
    {
    }

    public PttKeyCaptureWindow(string title, string header, string subtitle, string hint, bool showClear = false, bool allowModifierOnly = false, bool singleKeyOnly = false)
    {
        _allowModifierOnly = allowModifierOnly;
        // Modifier-only capture forces single-key mode, so in that mode a key pressed while
        // holding a modifier is recorded without the modifier prefix.
        _singleKeyOnly = singleKeyOnly || allowModifierOnly;
        InitializeComponent();
        dorvonix.Services.UiScaleService.AttachPopoutWindow(this);
        Title = title;
        HeaderText.Text = header;
        SubtitleText.Text = subtitle;
        HintText.Text = hint;
        ClearButton.Visibility = showClear ? Visibility.Visible : Visibility.Collapsed;
        PreviewKeyDown += CaptureKey;
        if (_allowModifierOnly)
        {
            PreviewKeyUp += CaptureModifierKeyUp;
        }
        // Activate brings the window forward so key presses reach it. The opening animation starts
        // only after load, once DialogHost has a layout height.
        Loaded += (_, _) => { Activate(); StartHoloAnimation(opening: true, isConfirm: true); };
        // Detaches the Rendering handler if the window closes by another route while an animation
        // is still running.
        Closed += (_, _) => StopHoloAnimation();
    }

    public string? CapturedKey { get; private set; }
    public bool Cleared { get; private set; }

    private void StopHoloAnimation()
    {
        // Repeat calls do nothing once the handler is detached, so the flag and the subscription
        // stay in step.
        if (!_animRunning)
        {
            return;
        }

        CompositionTarget.Rendering -= OnHoloRendering;
        _animRunning = false;
    }

    /// <summary>
    /// Colours are cyan when opening, green for a captured key and red for a cancel. A clear also
    /// uses red, because BeginCloseWithAnimation passes isConfirm as false when Cleared is set.
    /// </summary>
    private void StartHoloAnimation(bool opening, bool isConfirm)
    {
        StopHoloAnimation();
        _animOpening = opening;
        _animWatch = Stopwatch.StartNew();
        DialogFxOverlay.Visibility = Visibility.Visible;
        // The card is cached as a bitmap only while the animation runs; TickHoloAnimation removes
        // the cache when the timeline ends.
        DialogCard.CacheMode = new BitmapCache { SnapsToDevicePixels = false, EnableClearType = true };

        var cornerColor = opening
            ? (Brush)FindResource("CyanBrush")
            : isConfirm ? (Brush)FindResource("GreenBrightBrush") : (Brush)FindResource("RedBrush");

        DialogCornerTL.Stroke = cornerColor;
        DialogCornerTR.Stroke = cornerColor;
        DialogCornerBL.Stroke = cornerColor;
        DialogCornerBR.Stroke = cornerColor;
        DialogCollapseBar.Background = cornerColor;

        var tint = new SolidColorBrush(opening
            ? Color.FromArgb(0x28, 0x44, 0xE3, 0xFF)
            : isConfirm ? Color.FromArgb(0x28, 0x6A, 0xF7, 0xA0) : Color.FromArgb(0x2E, 0xFF, 0x5B, 0x5B));
        tint.Freeze();
        DialogFxTint.Background = tint;

        var beam = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        if (opening)
        {
            beam.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x44, 0xE3, 0xFF), 0.0));
            beam.GradientStops.Add(new GradientStop(Color.FromArgb(0x30, 0x2E, 0xE5, 0x8B), 0.45));
            beam.GradientStops.Add(new GradientStop(Color.FromArgb(0xCC, 0x44, 0xE3, 0xFF), 0.84));
            beam.GradientStops.Add(new GradientStop(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF), 0.93));
            beam.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x44, 0xE3, 0xFF), 1.0));
        }
        else if (isConfirm)
        {
            beam.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x6A, 0xF7, 0xA0), 0.0));
            beam.GradientStops.Add(new GradientStop(Color.FromArgb(0xFF, 0xE8, 0xFF, 0xF2), 0.10));
            beam.GradientStops.Add(new GradientStop(Color.FromArgb(0xCC, 0x44, 0xE3, 0xFF), 0.25));
            beam.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x44, 0xE3, 0xFF), 1.0));
        }
        else
        {
            beam.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0xFF, 0x5B, 0x5B), 0.0));
            beam.GradientStops.Add(new GradientStop(Color.FromArgb(0xFF, 0xFF, 0xE0, 0xC0), 0.10));
            beam.GradientStops.Add(new GradientStop(Color.FromArgb(0xCC, 0xFF, 0x5B, 0x5B), 0.22));
            beam.GradientStops.Add(new GradientStop(Color.FromArgb(0x36, 0xFF, 0xB4, 0x4C), 0.58));
            beam.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0xFF, 0x5B, 0x5B), 1.0));
        }
        beam.Freeze();
        DialogScanBeam.Background = beam;

        // The flag must be set before the first tick, because a tick that already sits at t = 1
        // calls StopHoloAnimation, which detaches only when the flag is true.
        _animRunning = true;
        // The immediate tick draws the start pose before the first rendered frame.
        TickHoloAnimation();
        CompositionTarget.Rendering += OnHoloRendering;
    }

    private void OnHoloRendering(object? sender, EventArgs e)
    {
        TickHoloAnimation();
    }

    /// <summary>
    /// Maps elapsed time to t between 0 and 1 and poses every animated element for that t. For
    /// example, opening at 0.14 s gives t = 0.14 / 0.28 = 0.5.
    /// </summary>
    private void TickHoloAnimation()
    {
        var duration = _animOpening ? 0.28 : 0.20;
        // With no stopwatch, elapsed time defaults to the full duration, so t becomes 1 and the
        // animation ends at once.
        var t = Math.Clamp((_animWatch?.Elapsed.TotalSeconds ?? duration) / duration, 0.0, 1.0);
        // Until DialogHost has a real height above 20, the beam travel falls back to 230.
        var height = DialogHost.ActualHeight > 20 ? DialogHost.ActualHeight : 230.0;

        // At the end state every transform is reset and the overlay is hidden. The card is left
        // fully visible after opening and transparent after closing.
        if (t >= 1.0)
        {
            StopHoloAnimation();
            DialogCard.CacheMode = null;
            DialogFxOverlay.Visibility = Visibility.Collapsed;
            DialogScale.ScaleX = 1;
            DialogScale.ScaleY = 1;
            DialogTranslate.X = 0;
            DialogTranslate.Y = 0;
            DialogCard.Opacity = _animOpening ? 1 : 0;
            if (!_animOpening)
            {
                DialogResult = _pendingDialogResult;
                Close();
            }
            return;
        }

        if (_animOpening)
        {
            // The vertical unfold finishes at 45% of the timeline with a cubic ease-out. For
            // example, t = 0.225 gives line = 0.5 and eased = 0.875, so ScaleY ≈ 0.879.
            var line = Math.Clamp(t / 0.45, 0.0, 1.0);
            var eased = 1 - Math.Pow(1 - line, 3);
            DialogScale.ScaleY = 0.03 + 0.97 * eased;
            DialogScale.ScaleX = 0.93 + 0.07 * eased;
            // Opacity flickers in steps: it ramps from 0.45 to 0.9 until t = 0.18, drops to 0.62,
            // jumps to 0.96, then settles from 0.88 up to 1.
            DialogCard.Opacity = t < 0.18 ? 0.45 + 0.45 * (t / 0.18)
                : t < 0.28 ? 0.62
                : t < 0.40 ? 0.96
                : 0.88 + 0.12 * Math.Clamp((t - 0.40) / 0.60, 0.0, 1.0);
            // A horizontal jitter whose amplitude shrinks linearly to zero at t = 0.40.
            DialogTranslate.X = t < 0.40 ? Math.Sin(t * 160) * 2.5 * (1 - t / 0.40) : 0;
            DialogTranslate.Y = (1 - eased) * 5;

            var beamP = Math.Clamp(t / 0.9, 0.0, 1.0);
            // The beam moves from 42 above the top down to the bottom edge over the first 90% of
            // the timeline and fades over the last 18% of its own travel.
            DialogScanTrans.Y = -42 + beamP * (height + 42);
            DialogScanBeam.Opacity = beamP < 0.82 ? 0.92 : (1 - beamP) / 0.18 * 0.92;

            var reticleEase = 1 - Math.Pow(1 - Math.Clamp(t / 0.58, 0.0, 1.0), 3);
            var reticleScale = 1.04 - 0.04 * reticleEase;
            DialogReticleScale.ScaleX = reticleScale;
            DialogReticleScale.ScaleY = reticleScale;
            DialogReticles.Opacity = t < 0.65 ? 0.95 : Math.Clamp((1 - t) / 0.35, 0.0, 1.0);

            DialogCollapseBar.Opacity = t < 0.24 ? 1 - t / 0.24 : 0;
            DialogFxTint.Opacity = t < 0.42 ? (1 - t / 0.42) * 0.7 : 0;
        }
        else
        {
            // When closing, the beam sweeps back up from the bottom to 42 above the top during the
            // first 60% of the timeline, then disappears.
            var collapse = Math.Clamp(t / 0.60, 0.0, 1.0);
            DialogScanTrans.Y = height - collapse * (height + 42);
            DialogScanBeam.Opacity = t < 0.60 ? 0.95 : 0;

            if (t < 0.45)
            {
                const double burstEnd = 0.45;
                DialogScale.ScaleX = 1;
                DialogScale.ScaleY = 1;
                // Opacity toggles at every 1/32 of the timeline, which on the 0.20 s close is a
                // step of about 6 ms.
                DialogCard.Opacity = (int)(t * 32) % 2 == 0 ? 0.92 : 0.55;
                DialogTranslate.X = Math.Sin(t * 180) * 3 * (t / burstEnd);
                DialogTranslate.Y = 0;
                DialogReticles.Opacity = 0.92;
                DialogReticleScale.ScaleX = 1 + 0.025 * (t / burstEnd);
                DialogReticleScale.ScaleY = 1 + 0.025 * (t / burstEnd);
                DialogCollapseBar.Opacity = 0;
                DialogFxTint.Opacity = 0.45 * (t / burstEnd);
            }
            else
            {
                // The second phase remaps t from 0.45–1.0 onto p from 0 to 1 with a quadratic
                // ease-in and squashes the card toward a 1.5% line. For example, p = 0.5 gives
                // ScaleY ≈ 0.754.
                var p = Math.Clamp((t - 0.45) / 0.55, 0.0, 1.0);
                var eased = p * p;
                DialogScale.ScaleY = Math.Max(0.015, 1 - 0.985 * eased);
                DialogScale.ScaleX = 1 - 0.14 * eased;
                DialogCard.Opacity = Math.Max(0, 0.9 * (1 - p));
                DialogTranslate.X = 0;
                DialogReticles.Opacity = Math.Max(0, 0.9 * (1 - p * 1.4));
                DialogCollapseBar.Opacity = p < 0.55 ? 1 : Math.Clamp((1 - p) / 0.45, 0.0, 1.0);
                DialogFxTint.Opacity = Math.Max(0, 0.55 * (1 - p));
            }
        }
    }

    /// <summary>
    /// Every closing path goes through here and only the first call counts. It stores the result,
    /// optionally shows feedback text, and plays the closing animation, which closes the window
    /// when it finishes.
    /// </summary>
    private void BeginCloseWithAnimation(bool? result, string? feedbackText = null, Brush? feedbackBrush = null)
    {
        if (_isClosingWithAnim)
        {
            return;
        }

        _isClosingWithAnim = true;
        _pendingDialogResult = result;
        if (!string.IsNullOrWhiteSpace(feedbackText))
        {
            PromptText.Text = feedbackText;
            if (feedbackBrush != null)
            {
                PromptText.Foreground = feedbackBrush;
            }
        }

        // A clear returns true but is not a confirm, so it gets the red scheme rather than green.
        var isConfirm = result == true && !Cleared;
        StartHoloAnimation(opening: false, isConfirm: isConfirm);
    }

    private void CaptureKey(object sender, KeyEventArgs e)
    {
        if (_isClosingWithAnim)
        {
            e.Handled = true;
            return;
        }

        // Alt combinations arrive as Key.System, with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape)
        {
            BeginCloseWithAnimation(false, "CANCELLED", (Brush)FindResource("RedBrush"));
            e.Handled = true;
            return;
        }

        // Delete and Backspace always clear, even when the Clear button is hidden, so neither can
        // be captured as a key.
        if (key == Key.Delete || key == Key.Back)
        {
            ClearAndClose();
            e.Handled = true;
            return;
        }

        // In combination mode a modifier press alone never completes capture. It is swallowed
        // while the user picks the main key.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
        {
            if (_allowModifierOnly)
            {
                // Right Alt completes immediately instead of waiting for key-up.
                if (key == Key.RightAlt)
                {
                    CapturedKey = "ALTGR";
                    BeginCloseWithAnimation(true, CapturedKey, (Brush)FindResource("CyanBrush"));
                }
                else
                {
                    _pendingModifierKey = key;
                }
            }
            e.Handled = true;
            return;
        }

        if (key == Key.None)
        {
            e.Handled = true;
            return;
        }

        _pendingModifierKey = null;
        // Modifier state is read from Keyboard.Modifiers at this moment. With Ctrl+Shift held and
        // F pressed, combination mode gives "CTRL+SHIFT+F" and single-key mode gives "F".
        CapturedKey = _singleKeyOnly ? KeyName(key) : Format(Keyboard.Modifiers, key);
        BeginCloseWithAnimation(true, CapturedKey, (Brush)FindResource("CyanBrush"));
        e.Handled = true;
    }

    /// <summary>
    /// Completes a lone modifier only when the same key that was pressed is released. For example,
    /// pressing and releasing LeftShift gives "LEFTSHIFT".
    /// </summary>
    private void CaptureModifierKeyUp(object sender, KeyEventArgs e)
    {
        if (_isClosingWithAnim)
        {
            return;
        }
        if (!_allowModifierOnly || _pendingModifierKey == null)
        {
            return;
        }
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key != _pendingModifierKey.Value)
        {
            return;
        }
        CapturedKey = KeyName(key);
        BeginCloseWithAnimation(true, CapturedKey, (Brush)FindResource("CyanBrush"));
        e.Handled = true;
    }

    /// <summary>
    /// The prefix order is always CTRL, ALT, SHIFT, WIN regardless of press order, followed by the
    /// key name and joined with "+".
    /// </summary>
    private static string Format(ModifierKeys modifiers, Key key)
    {
        var parts = new List<string>();
        if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("CTRL");
        if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("ALT");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("SHIFT");
        if (modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("WIN");
        parts.Add(KeyName(key));
        return string.Join("+", parts);
    }

    /// <summary>
    /// Top-row digits become "0"–"9" (D7 gives "7"), numpad digits become "NUM 0"–"NUM 9", and any
    /// other key uses its uppercased enum name (F1 gives "F1").
    /// </summary>
    private static string KeyName(Key key)
    {
        if (key >= Key.D0 && key <= Key.D9)
        {
            return ((int)key - (int)Key.D0).ToString();
        }
        if (key >= Key.NumPad0 && key <= Key.NumPad9)
        {
            return "NUM " + ((int)key - (int)Key.NumPad0);
        }

        return key.ToString().ToUpperInvariant();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left && !_isClosingWithAnim)
        {
            DragMove();
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        ClearAndClose();
    }

    /// <summary>
    /// A clear reports true with CapturedKey null and Cleared set, so callers can tell a removed
    /// key apart from a cancel, which reports false.
    /// </summary>
    private void ClearAndClose()
    {
        CapturedKey = null;
        Cleared = true;
        BeginCloseWithAnimation(true, "KEY CLEARED", (Brush)FindResource("AmberBrush"));
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        BeginCloseWithAnimation(false, "CANCELLED", (Brush)FindResource("RedBrush"));
    }
}
