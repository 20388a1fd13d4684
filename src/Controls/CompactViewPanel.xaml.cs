/*
 * A WPF panel arranges up to five overview tiles in a star-sized grid and can play a staggered
 * reveal animation over its top bar and those tiles. The column count depends on the panel's size
 * and on which HUD keys the view model marks visible. RelayoutTiles runs on load, resize, becoming
 * visible, data-context change and each HUD visibility change, and PlayHoloCascadeReveal calls it
 * first so that only visible tiles join the cascade. The reveal adds one overlay per box to
 * CompactCascadeFxCanvas, and a per-frame Rendering handler drives every box from one shared
 * stopwatch until all finish. StopHoloCascadeReveal then clears the overlays and restores the
 * boxes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using dorvonix.Services;

namespace dorvonix.Controls;

public partial class CompactViewPanel : UserControl
{
    /// <summary>
    /// Each entry ties a tile to its HUD visibility key, to its star weight (used only when all
    /// visible tiles fit in one row) and to the transforms the cascade animates. Array order is
    /// grid order.
    /// </summary>
    private readonly (Border tile, string key, double baseWeight, ScaleTransform scale, TranslateTransform trans)[] _tiles;
    private MainViewModel? _vm;
    /// <summary>
    /// This stopwatch and _cascadeRunning together mark an active reveal, and a tick stops with a
    /// reset if either is cleared.
    /// </summary>
    private Stopwatch? _cascadeWatch;
    private bool _cascadeRunning;
    /// <summary>
    /// Holds one record per animated box; it is rebuilt by each reveal and emptied by each stop.
    /// </summary>
    private readonly List<HoloCascadeBoxFx> _cascadeBoxes = new();

    public CompactViewPanel()
    {
        InitializeComponent();
        _tiles =
        [
            (TileCommsNets, "comms_nameplate", 1.30, TileNetsScale, TileNetsTrans),
            (TileCommanderPins, "comms_commander_pins", 1.05, TilePinsScale, TilePinsTrans),
            (TileCargoRoute, "comms_cargo_route", 1.15, TileCargoScale, TileCargoTrans),
            (TileQtVicinity, "comms_qt_vicinity", 0.95, TileQtScale, TileQtTrans),
            (TileCombatVicinity, "comms_combat_vicinity", 0.95, TileCombatScale, TileCombatTrans),
        ];
        DataContextChanged += OnDataContextChanged;
        Loaded += (_, _) => RelayoutTiles();
        // Unloading mid-reveal resets the boxes so they are not left squashed, faded or
        // bitmap-cached.
        Unloaded += (_, _) => StopHoloCascadeReveal(resetVisuals: true);
        SizeChanged += (_, _) => RelayoutTiles();
        // Hiding ends any reveal with a reset, and showing again relayouts in case HUD keys
        // changed while the panel was hidden.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
                RelayoutTiles();
            else
                StopHoloCascadeReveal(resetVisuals: true);
        };
    }

    /// <summary>
    /// A frozen brush is immutable, so one static instance can serve every reticle bracket.
    /// </summary>
    private static readonly SolidColorBrush CyanBrush = FreezeBrush(255, 90, 216, 230);

    private static SolidColorBrush FreezeBrush(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    #region Holo cascade reveal (pre-scaled box wipe)

    /// <summary>
    /// Reveals the top bar and overview boxes in a staggered wipe rendered at final size.
    /// Boxes are CacheMode'd while scaling transforms animate (avoids full vector re-layout each frame).
    /// </summary>
    public void PlayHoloCascadeReveal()
    {
        // Relayout comes first so tile Visibility matches the current HUD keys before the loop
        // below skips hidden tiles.
        RelayoutTiles();
        // No reset here, since the first tick sets every box's state anyway; this only drops an
        // earlier handler and its overlays.
        StopHoloCascadeReveal(resetVisuals: false);
        CompactCascadeFxCanvas.Children.Clear();
        _cascadeBoxes.Clear();

        var scanGrad = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1),
        };
        // The gradient runs top to bottom, so the white band sits near the beam's lower, leading
        // edge as it moves down.
        scanGrad.GradientStops.Add(new GradientStop(Color.FromArgb(0, 68, 227, 255), 0));
        scanGrad.GradientStops.Add(new GradientStop(Color.FromArgb(40, 46, 229, 139), 0.45));
        scanGrad.GradientStops.Add(new GradientStop(Color.FromArgb(204, 68, 227, 255), 0.82));
        scanGrad.GradientStops.Add(new GradientStop(Color.FromArgb(255, 255, 255, 255), 0.92));
        scanGrad.GradientStops.Add(new GradientStop(Color.FromArgb(0, 68, 227, 255), 1));
        scanGrad.Freeze();
        var tintBrush = FreezeBrush(34, 68, 227, 255);

        // The top bar starts at 0 s and lasts 0.36 s, and visible tiles follow 0.09 s apart for
        // 0.42 s each; with three visible tiles they start at 0.09, 0.18 and 0.27 s, so the last
        // ends at 0.69 s.
        AddCascadeBox(CompactTopBar, TopBarScale, TopBarTrans, 0, 0.36, scanGrad, tintBrush);

        double nextStartSec = 0.09;
        foreach (var (tile, _, _, scale, trans) in _tiles)
        {
            if (tile.Visibility != Visibility.Visible)
                continue;
            AddCascadeBox(tile, scale, trans, nextStartSec, 0.42, scanGrad, tintBrush);
            nextStartSec += 0.09;
        }

        _cascadeWatch = Stopwatch.StartNew();
        _cascadeRunning = true;
        // Removing before adding keeps repeated calls from attaching the handler twice.
        CompositionTarget.Rendering -= OnHoloCascadeRendering;
        CompositionTarget.Rendering += OnHoloCascadeRendering;
        // Ticking at once puts every box into its starting state before the next frame is drawn.
        TickHoloCascadeReveal();
    }

    private void AddCascadeBox(
        FrameworkElement box,
        ScaleTransform scale,
        TranslateTransform trans,
        double startSec,
        double durationSec,
        Brush scanGrad,
        Brush tintBrush)
    {
        // The bitmap cache lets transform changes reuse a rendered bitmap; ResetHoloBox removes it
        // again.
        box.CacheMode = new BitmapCache
        {
            EnableClearType = true,
            SnapsToDevicePixels = false,
        };

        var tint = new Border
        {
            Background = tintBrush,
            Opacity = 0,
            IsHitTestVisible = false,
        };

        // The beam starts one beam height above the overlay, out of sight because the host grid
        // clips to its bounds.
        var scanTrans = new TranslateTransform(0, -54);
        var scanBeam = new Border
        {
            Height = 54,
            VerticalAlignment = VerticalAlignment.Top,
            Background = scanGrad,
            Opacity = 0,
            RenderTransform = scanTrans,
            IsHitTestVisible = false,
        };

        var reticleScale = new ScaleTransform(1.04, 1.04);
        var reticles = new Grid
        {
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = reticleScale,
            Opacity = 0,
            IsHitTestVisible = false,
        };
        // Each bracket is a 16×16 L-shape, and the four calls below put one in each corner by
        // alignment, inset by 2 pixels.
        static Path Bracket(string geom, HorizontalAlignment ha, VerticalAlignment va) => new()
        {
            Data = Geometry.Parse(geom),
            Stroke = CyanBrush,
            StrokeThickness = 1.8,
            HorizontalAlignment = ha,
            VerticalAlignment = va,
            Margin = new Thickness(2),
        };
        reticles.Children.Add(Bracket("M 0,16 L 0,0 L 16,0", HorizontalAlignment.Left, VerticalAlignment.Top));
        reticles.Children.Add(Bracket("M 0,0 L 16,0 L 16,16", HorizontalAlignment.Right, VerticalAlignment.Top));
        reticles.Children.Add(Bracket("M 0,0 L 0,16 L 16,16", HorizontalAlignment.Left, VerticalAlignment.Bottom));
        reticles.Children.Add(Bracket("M 16,0 L 16,16 L 0,16", HorizontalAlignment.Right, VerticalAlignment.Bottom));

        // The overlay stays collapsed until a tick finds the box larger than 4 pixels each way and
        // sizes it.
        var fx = new Grid
        {
            ClipToBounds = true,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        fx.Children.Add(tint);
        fx.Children.Add(scanBeam);
        fx.Children.Add(reticles);
        CompactCascadeFxCanvas.Children.Add(fx);

        _cascadeBoxes.Add(new HoloCascadeBoxFx
        {
            Box = box,
            Scale = scale,
            Trans = trans,
            StartSec = startSec,
            DurationSec = durationSec,
            FxHost = fx,
            Tint = tint,
            ScanBeam = scanBeam,
            ScanTrans = scanTrans,
            Reticles = reticles,
            ReticleScale = reticleScale,
        });
    }

    /// <summary>
    /// Per-box animation state; once Finished is set, ticks leave that box alone.
    /// </summary>
    private sealed class HoloCascadeBoxFx
    {
        public required FrameworkElement Box { get; init; }
        public required ScaleTransform Scale { get; init; }
        public required TranslateTransform Trans { get; init; }
        public required double StartSec { get; init; }
        public required double DurationSec { get; init; }
        public required Grid FxHost { get; init; }
        public required Border Tint { get; init; }
        public required Border ScanBeam { get; init; }
        public required TranslateTransform ScanTrans { get; init; }
        public required Grid Reticles { get; init; }
        public required ScaleTransform ReticleScale { get; init; }
        public bool Finished { get; set; }
    }

    private void OnHoloCascadeRendering(object? sender, EventArgs e) => TickHoloCascadeReveal();

    /// <summary>
    /// With resetVisuals true, the top bar and all tiles are restored, hidden ones included, not
    /// only the boxes in the current cascade.
    /// </summary>
    private void StopHoloCascadeReveal(bool resetVisuals)
    {
        _cascadeRunning = false;
        CompositionTarget.Rendering -= OnHoloCascadeRendering;
        _cascadeWatch = null;
        CompactCascadeFxCanvas.Children.Clear();
        _cascadeBoxes.Clear();

        if (!resetVisuals)
            return;

        ResetHoloBox(CompactTopBar, TopBarScale, TopBarTrans);
        foreach (var (tile, _, _, scale, trans) in _tiles)
            ResetHoloBox(tile, scale, trans);
    }

    private static void ResetHoloBox(FrameworkElement box, ScaleTransform scale, TranslateTransform trans)
    {
        box.CacheMode = null;
        box.Opacity = 1;
        scale.ScaleX = 1;
        scale.ScaleY = 1;
        trans.X = 0;
        trans.Y = 0;
    }

    private void TickHoloCascadeReveal()
    {
        // The IsVisible check ends the reveal if the panel became hidden between frames.
        if (!_cascadeRunning || _cascadeWatch == null || !IsVisible)
        {
            StopHoloCascadeReveal(resetVisuals: true);
            return;
        }

        // Progress comes from elapsed time, not frame count, so the animation lasts as long at any
        // frame rate.
        var t = _cascadeWatch.Elapsed.TotalSeconds;
        bool allDone = true;

        foreach (var item in _cascadeBoxes)
        {
            if (item.Finished)
                continue;

            // Before its start a box is invisible, squashed to 3% height and 94% width, and
            // shifted 8 pixels down.
            if (t < item.StartSec)
            {
                item.Box.Opacity = 0;
                item.Scale.ScaleX = 0.94;
                item.Scale.ScaleY = 0.03;
                item.Trans.X = 0;
                item.Trans.Y = 8;
                item.FxHost.Visibility = Visibility.Collapsed;
                allDone = false;
                continue;
            }

            // local is progress within this box's own window: a tile starting at 0.18 s with 0.42
            // s duration has local 0.5 at t = 0.39 s.
            var local = Math.Clamp((t - item.StartSec) / item.DurationSec, 0, 1);
            if (local >= 1)
            {
                // A finished box gets identity transforms, full opacity and no cache.
                ResetHoloBox(item.Box, item.Scale, item.Trans);
                item.FxHost.Visibility = Visibility.Collapsed;
                item.Finished = true;
                continue;
            }

            allDone = false;

            // Position and size are taken every frame so the overlay follows the box if layout
            // moves it mid-reveal.
            var w = item.Box.ActualWidth;
            var h = item.Box.ActualHeight;
            if (w > 4 && h > 4)
            {
                var pos = item.Box.TranslatePoint(new Point(0, 0), CompactCascadeFxCanvas);
                Canvas.SetLeft(item.FxHost, pos.X);
                Canvas.SetTop(item.FxHost, pos.Y);
                item.FxHost.Width = w;
                item.FxHost.Height = h;
                item.FxHost.Visibility = Visibility.Visible;
            }

            // Wipe: 0–0.48
            var wipe = Math.Clamp(local / 0.48, 0, 1);
            // Cubic ease-out over the first 48% of the window: at wipe 0.5, wipeEase is 0.875 and
            // ScaleY about 0.879.
            var wipeEase = 1 - Math.Pow(1 - wipe, 3);
            item.Scale.ScaleY = 0.03 + 0.97 * wipeEase;
            item.Scale.ScaleX = 0.94 + 0.06 * wipeEase;
            item.Trans.Y = (1 - wipeEase) * 8;
            // A sine jitter of at most 3 pixels whose amplitude shrinks linearly to zero at local
            // 0.42.
            item.Trans.X = local < 0.42
                ? Math.Sin(local * 165) * 3 * (1 - local / 0.42)
                : 0;
            // Opacity flickers in steps: 0.42 rising to 0.90 by local 0.16, then 0.56 until 0.26,
            // 0.96 until 0.38, then 0.86 rising to 1 at the end.
            item.Box.Opacity = local < 0.16
                ? 0.42 + 0.48 * (local / 0.16)
                : local < 0.26
                    ? 0.56
                    : local < 0.38
                        ? 0.96
                        : 0.86 + 0.14 * Math.Clamp((local - 0.38) / 0.62, 0, 1);

            // The beam is 45% of the box height, clamped to 22–54 pixels; an 80-pixel box gets a
            // 36-pixel beam.
            var beamH = Math.Min(54, Math.Max(22, h * 0.45));
            item.ScanBeam.Height = beamH;

            const double scanEnd = 0.78;
            var scanProgress = Math.Clamp(local / scanEnd, 0, 1);
            var scanEase = 1 - Math.Pow(1 - scanProgress, 2);
            // Quadratic ease from fully above the box to 10 pixels past its bottom by local 0.78;
            // with h 80 and beam 36 it goes from −36 to 90.
            item.ScanTrans.Y = -beamH + (h + beamH + 10) * scanEase;
            // The beam fades in over the first 12% of the scan, holds at 0.95 and fades out over
            // the last 28%.
            item.ScanBeam.Opacity = scanProgress < 0.12
                ? scanProgress / 0.12
                : scanProgress > 0.72
                    ? Math.Max(0, 1 - (scanProgress - 0.72) / 0.28)
                    : 0.95;

            // The tint rises to 0.75 by local 0.2, then falls linearly to 0 at local 0.85.
            item.Tint.Opacity = local < 0.2
                ? (local / 0.2) * 0.75
                : Math.Max(0, 0.75 * (1 - (local - 0.2) / 0.65));

            const double reticleEnd = 0.55;
            var reticleProgress = Math.Clamp(local / reticleEnd, 0, 1);
            // Reticles ease in from 4% oversize to exact size by local 0.55.
            var reticleScale = 1.04 - 0.04 * (1 - Math.Pow(1 - reticleProgress, 2));
            item.ReticleScale.ScaleX = reticleScale;
            item.ReticleScale.ScaleY = reticleScale;
            item.Reticles.Opacity = local < 0.15
                ? local / 0.15
                : local > 0.65
                    ? Math.Max(0, 1 - (local - 0.65) / 0.35)
                    : 1.0;
        }

        // allDone stays true only when every box finished on this tick or an earlier one.
        if (allDone)
            StopHoloCascadeReveal(resetVisuals: true);
    }

    #endregion

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooking the old view model's HUD visibility stops its changes from relaying out this
        // panel.
        if (_vm?.HudVisibility is INotifyPropertyChanged oldVisibility)
            oldVisibility.PropertyChanged -= OnHudVisibilityChanged;

        _vm = e.NewValue as MainViewModel;

        if (_vm?.HudVisibility is INotifyPropertyChanged newVisibility)
            newVisibility.PropertyChanged += OnHudVisibilityChanged;

        RelayoutTiles();
    }

    private void OnHudVisibilityChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The relayout is queued on the dispatcher instead of running inside the change
        // notification.
        _ = Dispatcher.BeginInvoke(new Action(RelayoutTiles));
    }

    /// <summary>
    /// With no view model every key counts as visible.
    /// </summary>
    private bool IsHudKeyVisible(string key) =>
        _vm == null || _vm.HudVisibility[key];

    /// <summary>
    /// Recompute grid columns from visible tiles so the last row fills the full overview width.
    /// </summary>
    public void RelayoutTiles()
    {
        if (DynamicTilesGrid == null)
            return;

        PerfStatusStrip.Visibility = IsHudKeyVisible("comms_perf_status")
            ? Visibility.Visible
            : Visibility.Collapsed;

        var visible = new List<(Border tile, double baseWeight)>(_tiles.Length);
        foreach (var (tile, key, baseWeight, _, _) in _tiles)
        {
            var show = IsHudKeyVisible(key);
            tile.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (show)
                visible.Add((tile, baseWeight));
        }

        // If every key is hidden, the first tile is forced visible with weight 1.0 so the grid
        // never ends up empty.
        if (visible.Count == 0)
        {
            TileCommsNets.Visibility = Visibility.Visible;
            visible.Add((TileCommsNets, 1.0));
        }

        // Before the first layout the actual size is 0, so a 1280×360 viewport is assumed.
        var viewportW = ActualWidth > 10 ? ActualWidth : 1280;
        var viewportH = ActualHeight > 10 ? ActualHeight : 360;
        var aspect = viewportW / Math.Max(1, viewportH);

        int columns;
        // Wide or short-and-broad panels put every tile in one row (1280×360 has aspect 3.56, so
        // five tiles make five columns); medium width uses 2 columns for 3–4 tiles and 3 for five;
        // narrow uses 2 only when aspect is at least 1.15.
        if (aspect >= 1.85 || (viewportW >= 900 && viewportH <= 540))
        {
            columns = visible.Count;
        }
        else if (viewportW >= 760)
        {
            columns = Math.Min(visible.Count, visible.Count <= 2 ? visible.Count : visible.Count <= 4 ? 2 : 3);
        }
        else
        {
            columns = Math.Min(visible.Count, visible.Count >= 2 && aspect >= 1.15 ? 2 : 1);
        }

        columns = Math.Max(1, columns);
        var rows = (int)Math.Ceiling(visible.Count / (double)columns);

        DynamicTilesGrid.ColumnDefinitions.Clear();
        DynamicTilesGrid.RowDefinitions.Clear();

        for (var c = 0; c < columns; c++)
        {
            // Base weights apply only in a single row, and multi-row grids use equal columns so
            // the rows line up.
            var width = rows == 1 && c < visible.Count
                ? visible[c].baseWeight
                : 1.0;
            DynamicTilesGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(width, GridUnitType.Star),
            });
        }

        for (var r = 0; r < rows; r++)
        {
            DynamicTilesGrid.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star),
            });
        }

        for (var i = 0; i < visible.Count; i++)
        {
            var row = i / columns;
            var col = i % columns;
            var tile = visible[i].tile;
            Grid.SetRow(tile, row);
            Grid.SetColumn(tile, col);

            var colSpan = 1;
            // The last tile spans the remaining columns: five tiles in three columns put it at row
            // 1, column 1, spanning 2.
            var isLastItem = i == visible.Count - 1;
            if (isLastItem)
                colSpan = columns - col;

            Grid.SetColumnSpan(tile, Math.Max(1, colSpan));
        }
    }

    /// <summary>
    /// The cargo buttons do nothing while no view model is attached.
    /// </summary>
    private void CargoPrev_Click(object sender, RoutedEventArgs e) => _vm?.CargoRoute.PrevStop();

    private void CargoComplete_Click(object sender, RoutedEventArgs e) => _vm?.CargoRoute.ToggleSelectedStopDone();

    private void CargoNext_Click(object sender, RoutedEventArgs e) => _vm?.CargoRoute.NextStop();
}
