/*
 * Plays a frame-driven reveal for two HUD boxes, an operators list and a dossier, by hooking
 * CompositionTarget.Rendering and timing it with a Stopwatch. Each frame computes every box's
 * progress and writes its transforms and effect opacities directly, and it stops once the boxes
 * finish or the panel is hidden. It also deletes a player's statistics after the user confirms.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace dorvonix.Controls;

public partial class CommsStatisticsPanel : UserControl
{
    Stopwatch? _animWatch;
    bool _animRunning;
    /// <summary>
    /// When false the dossier plays alone, starts immediately and runs shorter.
    /// </summary>
    bool _animateOperators;

    public CommsStatisticsPanel()
    {
        InitializeComponent();
    }

    /// <summary>Shared intro: both HUD boxes sweep in together.</summary>
    public void PlayHoloReveal() => StartReveal(includeOperators: true);

    /// <summary>Dossier-only intro when another operator is selected.</summary>
    void PlayDossierReveal() => StartReveal(includeOperators: false);

    void StartReveal(bool includeOperators)
    {
        // Stops any running reveal but skips the reset, because the immediate first tick
        // repositions the animated boxes.
        StopAnim(resetVisuals: false);
        _animateOperators = includeOperators;
        _animWatch = Stopwatch.StartNew();

        var beamBrush = new LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0),
            EndPoint = new System.Windows.Point(0, 1),
        };
        beamBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 68, 227, 255), 0.0));
        beamBrush.GradientStops.Add(new GradientStop(Color.FromArgb(40, 46, 229, 139), 0.45));
        beamBrush.GradientStops.Add(new GradientStop(Color.FromArgb(204, 68, 227, 255), 0.82));
        beamBrush.GradientStops.Add(new GradientStop(Color.FromArgb(255, 255, 255, 255), 0.92));
        beamBrush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 68, 227, 255), 1.0));
        beamBrush.Freeze();

        if (includeOperators)
        {
            OpsScanBeam.Background = beamBrush;
            StatsOperatorsPanel.CacheMode = new BitmapCache { EnableClearType = true, SnapsToDevicePixels = false };
        }
        else
        {
            // In a dossier-only reveal the operators box is put back at rest, in case an
            // interrupted reveal left it mid-frame.
            ResetBox(StatsOperatorsPanel, OpsScale, OpsTrans, OpsFxOverlay,
                OpsScanBeam, OpsReticles, OpsCollapseBar, OpsFxTint);
        }

        StatsScanBeam.Background = beamBrush;
        // Bitmap caching renders the panel once while it is rescaled each frame; ResetBox clears
        // it afterwards.
        StatsDossierPanel.CacheMode = new BitmapCache { EnableClearType = true, SnapsToDevicePixels = false };

        _animRunning = true;
        // Removing first keeps the handler attached only once; ticking right away applies the
        // first frame immediately.
        CompositionTarget.Rendering -= OnAnimRendering;
        CompositionTarget.Rendering += OnAnimRendering;
        TickAnim();
    }

    void StopAnim(bool resetVisuals = true)
    {
        CompositionTarget.Rendering -= OnAnimRendering;
        _animRunning = false;
        _animWatch = null;

        if (!resetVisuals)
            return;

        ResetBox(StatsOperatorsPanel, OpsScale, OpsTrans, OpsFxOverlay,
            OpsScanBeam, OpsReticles, OpsCollapseBar, OpsFxTint);
        ResetBox(StatsDossierPanel, StatsScale, StatsTrans, StatsFxOverlay,
            StatsScanBeam, StatsReticles, StatsCollapseBar, StatsFxTint);
    }

    static void ResetBox(
        FrameworkElement panel,
        ScaleTransform scale,
        System.Windows.Media.TranslateTransform trans,
        Grid fxOverlay,
        Border scanBeam,
        Grid reticles,
        Border collapseBar,
        Border fxTint)
    {
        panel.CacheMode = null;
        panel.Opacity = 1.0;
        scale.ScaleX = 1.0;
        scale.ScaleY = 1.0;
        trans.X = 0;
        trans.Y = 0;
        fxOverlay.Visibility = Visibility.Collapsed;
        scanBeam.Opacity = 0;
        reticles.Opacity = 0;
        collapseBar.Opacity = 0;
        fxTint.Opacity = 0;
    }

    void OnAnimRendering(object? sender, EventArgs e) => TickAnim();

    void TickAnim()
    {
        // A hidden panel or a stopped animation ends the reveal and returns both boxes to rest.
        if (!_animRunning || _animWatch is null || !IsVisible)
        {
            StopAnim();
            return;
        }

        var t = _animWatch.Elapsed.TotalSeconds;
        var opsDone = !_animateOperators || ApplyBoxHoloFrame(
            StatsOperatorsHost, StatsOperatorsPanel, OpsScale, OpsTrans, OpsFxOverlay,
            OpsFxTint, OpsScanBeam, OpsScanTrans, OpsReticles, OpsReticleScale,
            OpsCollapseBar, t, startSec: 0, durationSec: 0.42);
        // With operators, that box runs 0–0.42 s and the dossier 0.30–0.74 s, overlapping; alone,
        // the dossier runs 0–0.30 s.
        var dossierStart = _animateOperators ? 0.30 : 0.0;
        var dossierDur = _animateOperators ? 0.44 : 0.30;
        var dossierDone = ApplyBoxHoloFrame(
            StatsDossierHost, StatsDossierPanel, StatsScale, StatsTrans, StatsFxOverlay,
            StatsFxTint, StatsScanBeam, StatsScanTrans, StatsReticles, StatsReticleScale,
            StatsCollapseBar, t, startSec: dossierStart, durationSec: dossierDur);

        if (opsDone && dossierDone)
            StopAnim();
    }

    /// <summary>
    /// Writes one frame of a box's reveal and returns true once the box has finished and been reset
    /// to rest.
    /// </summary>
    static bool ApplyBoxHoloFrame(
        FrameworkElement host,
        FrameworkElement panel,
        ScaleTransform scale,
        System.Windows.Media.TranslateTransform trans,
        Grid fxOverlay,
        Border fxTint,
        Border scanBeam,
        System.Windows.Media.TranslateTransform scanTrans,
        Grid reticles,
        ScaleTransform reticleScale,
        Border collapseBar,
        double elapsed,
        double startSec,
        double durationSec)
    {
        // Before its start time the box is held invisible, flattened to 3% height and 8 px low.
        if (elapsed < startSec)
        {
            panel.Opacity = 0;
            scale.ScaleX = 0.94;
            scale.ScaleY = 0.03;
            trans.X = 0;
            trans.Y = 8;
            fxOverlay.Visibility = Visibility.Collapsed;
            return false;
        }

        var p = Math.Clamp((elapsed - startSec) / durationSec, 0.0, 1.0);
        if (p >= 1.0)
        {
            ResetBox(panel, scale, trans, fxOverlay, scanBeam, reticles, collapseBar, fxTint);
            return true;
        }

        fxOverlay.Visibility = Visibility.Visible;
        // The host height drives the scan sweep; at 20 px or less, as before layout, 500 is
        // assumed.
        var h = host.ActualHeight > 20 ? host.ActualHeight : 500.0;

        // Height grows over the first 48% with a cubic ease-out: at p = 0.24, vertT = 0.5, ease =
        // 0.875, ScaleY ≈ 0.88.
        var vertT = Math.Clamp(p / 0.48, 0.0, 1.0);
        var vertEase = 1.0 - Math.Pow(1.0 - vertT, 3.0);
        scale.ScaleY = 0.03 + 0.97 * vertEase;
        scale.ScaleX = 0.94 + 0.06 * vertEase;

        // Stepped opacity gives a flicker: ramp to 0.90, drop to 0.56, jump to 0.96, then settle
        // from 0.86 to 1.
        panel.Opacity = p < 0.16 ? 0.42 + 0.48 * (p / 0.16) :
            p < 0.26 ? 0.56 :
            p < 0.38 ? 0.96 :
            0.86 + 0.14 * Math.Clamp((p - 0.38) / 0.62, 0.0, 1.0);

        // Sideways jitter up to 3 px dies out at p = 0.42; the vertical offset shrinks with the
        // height ease.
        trans.X = p < 0.42 ? Math.Sin(p * 165.0) * 3.0 * (1.0 - p / 0.42) : 0;
        trans.Y = (1.0 - vertEase) * 8.0;

        // The beam is 45% of the host height clamped to 22–54 px (an 80 px host gives 36 px) and
        // sweeps from above the box to 10 px past its bottom by p = 0.78.
        var beamH = Math.Min(54.0, Math.Max(22.0, h * 0.45));
        scanBeam.Height = beamH;
        var scanT = Math.Clamp(p / 0.78, 0.0, 1.0);
        var scanEase = 1.0 - Math.Pow(1.0 - scanT, 2.0);
        scanTrans.Y = -beamH + (h + beamH + 10.0) * scanEase;
        scanBeam.Opacity = scanT < 0.12 ? scanT / 0.12 :
            scanT > 0.72 ? Math.Max(0, 1.0 - (scanT - 0.72) / 0.28) : 0.95;

        // Tint rises to 0.75 at p = 0.20 and fades to zero by p = 0.85.
        fxTint.Opacity = p < 0.20 ? (p / 0.20) * 0.75 : Math.Max(0, 0.75 * (1.0 - (p - 0.20) / 0.65));

        // Reticles shrink from 104% to 100% over the first 55%, then fade after p = 0.65.
        var reticleT = Math.Clamp(p / 0.55, 0.0, 1.0);
        var reticleEase = 1.0 - Math.Pow(1.0 - reticleT, 2.0);
        var rs = 1.04 - 0.04 * reticleEase;
        reticleScale.ScaleX = rs;
        reticleScale.ScaleY = rs;
        reticles.Opacity = p < 0.15 ? p / 0.15 : p > 0.65 ? Math.Max(0, 1.0 - (p - 0.65) / 0.35) : 1.0;

        // The collapse bar starts fully visible and is gone by p = 0.18.
        collapseBar.Opacity = p < 0.18 ? 1.0 - (p / 0.18) : 0;
        return false;
    }

    void StatsPlayerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skipped while any reveal runs, so picking an operator during the shared intro does not
        // restart it.
        if (IsVisible && StatsPlayerList.SelectedItem is not null && !_animRunning)
            PlayDossierReveal();
    }

    void ResetStats_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PlayerStatisticsViewModel vm || vm.SelectedPlayer is not { } player
            || !vm.CanResetSelectedPlayer)
        {
            return;
        }

        // Deletion happens only after the user confirms in a dialog owned by this panel's window.
        if (MessageBox.Show(Window.GetWindow(this),
                $"Delete recorded statistics for {player.DisplayName}?",
                "DORNETIA // DELETE STATISTICS",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            vm.ResetSelectedPlayerStats();
        }
    }

    /// <summary>
    /// Unloading stops the reveal and detaches from the static Rendering event.
    /// </summary>
    void StatsPanel_Unloaded(object sender, RoutedEventArgs e) => StopAnim();
}
