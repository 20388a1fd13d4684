/*
 * Code-behind for a WPF star-map panel. It runs a timed holographic reveal over the top toolbar,
 * the sidebar and the map viewport, holds the panel's camera, orbit, layer and route state, wires
 * its lifetime to the view model and the drive catalog, fills the drive-profile dropdown, and
 * generates a seeded starfield. For the reveal, PlayHoloCascadeReveal calls AddCascadeBox once per
 * box, which fills both MapCascadeFxCanvas and _cascadeBoxes. It then hooks
 * CompositionTarget.Rendering so that TickHoloCascadeReveal runs every frame against a Stopwatch.
 * StopHoloCascadeReveal unhooks the handler and empties both collections, so they always change
 * together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
using dorvonix.Models;
using dorvonix.Services;

namespace dorvonix.Controls;

public partial class FleetStarmapPanel : System.Windows.Controls.UserControl
{
    /// <summary>
    /// True in 3D mode, and also in flat mode while pitch is above 0.15° or yaw magnitude is above
    /// 0.15°; for example, flat mode with yaw -0.2 still counts as projected.
    /// </summary>
    private bool Is3DProjectionActive =>
        _is3DMode ||
        _pitchDeg > 0.15 ||
        Math.Abs(_yawDeg) > 0.15;

    /// <summary>
    /// Builds the transient overlay for one box (tint, scan beam and four
    /// corner reticles) and registers it with the cascade timeline.
    /// </summary>
    private void AddCascadeBox(
        FrameworkElement box, ScaleTransform scale, TranslateTransform trans,
        double startSec, double durationSec, Brush scanGrad, Brush tintBrush)
    {
        // The box is cached as a bitmap while it is scaled and faded every frame; ResetHoloBox
        // clears CacheMode again once the box's run ends.
        box.CacheMode = new System.Windows.Media.BitmapCache
        {
            EnableClearType = true,
            SnapsToDevicePixels = false
        };

        var tint = new System.Windows.Controls.Border
        {
            Background = tintBrush,
            Opacity = 0,
            IsHitTestVisible = false
        };

        // The beam starts shifted up by its own default height, so it sits just above the box;
        // each tick then overwrites both Height and ScanTrans.Y.
        var scanTrans = new TranslateTransform(0, -54);
        var scanBeam = new System.Windows.Controls.Border
        {
            Height = 54,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Background = scanGrad,
            Opacity = 0,
            RenderTransform = scanTrans,
            IsHitTestVisible = false
        };

        // The reticles start 4% oversized, and the tick shrinks them to 1.0.
        var reticleScale = new ScaleTransform(1.04, 1.04);
        var reticles = new System.Windows.Controls.Grid
        {
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = reticleScale,
            Opacity = 0,
            IsHitTestVisible = false,
            Children =
            {
                new System.Windows.Shapes.Path
                {
                    // Each path is an L-shaped bracket with 18-unit legs, aligned to one corner
                    // with a 2 px inset.
                    Data = Geometry.Parse("M 0,18 L 0,0 L 18,0"),
                    Stroke = CyanBrush, StrokeThickness = 2,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment   = System.Windows.VerticalAlignment.Top,
                    Margin = new Thickness(2)
                },
                new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse("M 0,0 L 18,0 L 18,18"),
                    Stroke = CyanBrush, StrokeThickness = 2,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment   = System.Windows.VerticalAlignment.Top,
                    Margin = new Thickness(2)
                },
                new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse("M 0,0 L 0,18 L 18,18"),
                    Stroke = CyanBrush, StrokeThickness = 2,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment   = System.Windows.VerticalAlignment.Bottom,
                    Margin = new Thickness(2)
                },
                new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse("M 18,0 L 18,18 L 0,18"),
                    Stroke = CyanBrush, StrokeThickness = 2,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment   = System.Windows.VerticalAlignment.Bottom,
                    Margin = new Thickness(2)
                }
            }
        };

        // The host starts collapsed and clips its children, so the beam is only seen inside the
        // box's rect; it is not hit-testable, so it never takes mouse input from the box beneath.
        var fx = new System.Windows.Controls.Grid
        {
            ClipToBounds = true,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
            Children = { tint, scanBeam, reticles }
        };
        MapCascadeFxCanvas.Children.Add(fx);

        // Timing is held per entry in StartSec and DurationSec, so the order of entries in the
        // list does not matter.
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
            ReticleScale = reticleScale
        });
    }

    /// <summary>
    /// Plays the holographic cascade intro over the top toolbar, the sidebar
    /// (when it is visible) and the map viewport, one after another.
    /// </summary>
    public void PlayHoloCascadeReveal()
    {
        // Any earlier run is stopped without resetting, because the tick at the end of this method
        // puts each box into its starting or animated state at once.
        StopHoloCascadeReveal(resetVisuals: false);
        MapCascadeFxCanvas.Children.Clear();
        _cascadeBoxes.Clear();

        bool sidebarVisible = MapSidebarBox.Visibility == Visibility.Visible;

        var scan = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1)
        };
        // The alpha is 0 at both ends and peaks at the white stop at 0.92, so the brightest edge
        // sits at the bottom of the beam as it moves down.
        scan.GradientStops.Add(new GradientStop(Color.FromArgb(0, 68, 227, 255), 0.00));
        scan.GradientStops.Add(new GradientStop(Color.FromArgb(40, 46, 229, 139), 0.45));
        scan.GradientStops.Add(new GradientStop(Color.FromArgb(204, 68, 227, 255), 0.82));
        scan.GradientStops.Add(new GradientStop(Color.FromArgb(255, 255, 255, 255), 0.92));
        scan.GradientStops.Add(new GradientStop(Color.FromArgb(0, 68, 227, 255), 1.00));
        // Both brushes are frozen because each one is shared by every box's overlay.
        scan.Freeze();

        var tintBrush = new SolidColorBrush(Color.FromArgb(34, 68, 227, 255));
        tintBrush.Freeze();

        // Timeline with the sidebar: toolbar 0.00–0.42 s, sidebar 0.30–0.74 s, viewport 0.60–1.08
        // s. Without the sidebar, the viewport runs 0.30–0.78 s.
        AddCascadeBox(MapTopToolbarBox, MapTopToolbarScale, MapTopToolbarTrans,
            0.00, 0.42, scan, tintBrush);
        if (sidebarVisible)
        {
            AddCascadeBox(MapSidebarBox, MapSidebarScale, MapSidebarTrans,
                0.30, 0.44, scan, tintBrush);
        }
        AddCascadeBox(MapViewport, MapViewportScale, MapViewportTrans,
            sidebarVisible ? 0.60 : 0.30, 0.48, scan, tintBrush);

        _cascadeWatch = System.Diagnostics.Stopwatch.StartNew();
        _cascadeRunning = true;
        // Removing the handler before adding it keeps a replay from hooking the same handler
        // twice.
        CompositionTarget.Rendering -= OnHoloCascadeRendering;
        CompositionTarget.Rendering += OnHoloCascadeRendering;
        // The first tick runs at once, so boxes that have not started are already hidden and
        // squashed before the next frame renders.
        TickHoloCascadeReveal();
    }

    private void OnHoloCascadeRendering(object? sender, EventArgs e) => TickHoloCascadeReveal();

    private void StopHoloCascadeReveal(bool resetVisuals)
    {
        // Both collections are cleared here, so a later tick or replay never sees stale overlays.
        _cascadeRunning = false;
        CompositionTarget.Rendering -= OnHoloCascadeRendering;
        _cascadeWatch = null;
        MapCascadeFxCanvas.Children.Clear();
        _cascadeBoxes.Clear();
        if (resetVisuals)
        {
            ResetHoloBox(MapTopToolbarBox, MapTopToolbarScale, MapTopToolbarTrans);
            ResetHoloBox(MapSidebarBox, MapSidebarScale, MapSidebarTrans);
            ResetHoloBox(MapViewport, MapViewportScale, MapViewportTrans);
        }
    }

    /// <summary>
    /// This is the resting state of a box: full size, opaque, not offset and not bitmap-cached.
    /// </summary>
    private static void ResetHoloBox(FrameworkElement box, ScaleTransform scale, TranslateTransform trans)
    {
        box.CacheMode = null;
        box.Opacity = 1.0;
        scale.ScaleX = 1.0;
        scale.ScaleY = 1.0;
        trans.X = 0.0;
        trans.Y = 0.0;
    }

    /// <summary>Advances the cascade one frame. Each box waits until its
    /// start time, then expands vertically, settles horizontally, fades in
    /// and is swept by a scan beam with corner reticles; when every box has
    /// finished, the overlay is removed and the boxes are reset.</summary>
    private void TickHoloCascadeReveal()
    {
        // If the panel is hidden or the run was stopped, the cascade ends here and every box snaps
        // to its resting state.
        if (!_cascadeRunning || _cascadeWatch == null || !IsVisible)
        {
            StopHoloCascadeReveal(resetVisuals: true);
            return;
        }

        // Example: with the sidebar shown, the viewport at now = 0.84 s has e = (0.84 − 0.60) /
        // 0.48 = 0.5.
        double now = _cascadeWatch.Elapsed.TotalSeconds;
        bool allDone = true;

        foreach (var fx in _cascadeBoxes)
        {
            if (fx.Finished)
                continue;

            // Before its start time, a box is invisible, 94% wide, 3% tall and 8 px lower, and its
            // overlay is hidden.
            if (now < fx.StartSec)
            {
                fx.Box.Opacity = 0;
                fx.Scale.ScaleX = 0.94;
                fx.Scale.ScaleY = 0.03;
                fx.Trans.X = 0;
                fx.Trans.Y = 8;
                fx.FxHost.Visibility = Visibility.Collapsed;
                allDone = false;
                continue;
            }

            double e = Math.Clamp((now - fx.StartSec) / fx.DurationSec, 0.0, 1.0);

            // A box that has ended is reset once and flagged, so later frames skip it and it no
            // longer keeps allDone false.
            if (e >= 1.0)
            {
                ResetHoloBox(fx.Box, fx.Scale, fx.Trans);
                fx.FxHost.Visibility = Visibility.Collapsed;
                fx.Finished = true;
                continue;
            }

            allDone = false;

            const double phaseAEnd = 0.48;

            // Anchor the overlay to the box's own laid-out rect.
            double boxW = fx.Box.ActualWidth;
            double boxH = fx.Box.ActualHeight;
            // The overlay is only placed once the box has a laid-out size above 4 px. Until then
            // the host keeps its earlier visibility, which starts as collapsed.
            if (boxW > 4 && boxH > 4)
            {
                var slot = System.Windows.Controls.Primitives.LayoutInformation
                    .GetLayoutSlot(fx.Box);
                System.Windows.Controls.Canvas.SetLeft(fx.FxHost, slot.Left + fx.Box.Margin.Left);
                System.Windows.Controls.Canvas.SetTop(fx.FxHost, slot.Top + fx.Box.Margin.Top);
                fx.FxHost.Width = boxW;
                fx.FxHost.Height = boxH;
                fx.FxHost.Visibility = Visibility.Visible;
            }

            // Phase A — vertical expand with a damped horizontal settle.
            double aExpand = Math.Clamp(e / phaseAEnd, 0.0, 1.0);
            // Example: e = 0.24 gives aExpand 0.5 and an eased value of 0.875, so ScaleY ≈ 0.879,
            // ScaleX ≈ 0.9925 and Trans.Y = 1.0.
            double easedExpand = 1.0 - Math.Pow(1.0 - aExpand, 3); // cubic ease-out
            fx.Scale.ScaleY = 0.03 + 0.97 * easedExpand;
            fx.Scale.ScaleX = 0.94 + 0.06 * easedExpand;
            fx.Trans.Y = (1.0 - easedExpand) * 8.0;
            // ±3px horizontal settle, damped oscillation, dead by e≈0.42.
            fx.Trans.X = e < 0.42
                ? Math.Sin(e * 165.0) * 3.0 * (1.0 - e / 0.42)
                : 0.0;
            // The jumps at e = 0.16 (0.90 → 0.56), 0.26 (→ 0.96) and 0.38 (→ 0.86) are the
            // flicker. Example: e = 0.08 gives 0.42 + 0.24 = 0.66.
            fx.Box.Opacity = e < 0.16
                ? 0.42 + 0.48 * (e / 0.16)            //  42% → 90%
                : e < 0.26 ? 0.56                       // flicker dip
                : e < 0.38 ? 0.96                       // back to bright
                : 0.86 + 0.14 * Math.Clamp((e - 0.38) / 0.62, 0.0, 1.0);  // 86% → 100%

            // Line-scan — beam travels from above the box top to past its bottom.
            double beamH = Math.Min(54.0, Math.Max(22.0, boxH * 0.45));
            // The beam height is 45% of the box height, held between 22 and 54. A 40 px box gets
            // 22; a 300 px box gets 54.
            fx.ScanBeam.Height = beamH;
            double aScan = Math.Clamp(e / 0.78, 0.0, 1.0);
            double easedScan = 1.0 - Math.Pow(1.0 - aScan, 2);
            // The beam finishes its sweep at e = 0.78. Example: boxH 100, beamH 45 and aScan 0.5
            // give an eased value of 0.75, so Y = −45 + 155 × 0.75 = 71.25.
            fx.ScanTrans.Y = -beamH + (boxH + beamH + 10) * easedScan;
            // The beam fades in over the first 12% of the sweep, holds at 0.95, and fades to 0
            // over the last 28%, so it is invisible from e = 0.78 on.
            fx.ScanBeam.Opacity = aScan < 0.12
                ? aScan / 0.12
                : aScan > 0.72 ? Math.Max(0, 1 - (aScan - 0.72) / 0.28) : 0.95;
            // The tint rises to 0.75 at e = 0.20, then falls in a straight line to 0 at e = 0.85.
            fx.Tint.Opacity = e < 0.20
                ? e / 0.20 * 0.75
                : Math.Max(0, 0.75 * (1.0 - (e - 0.20) / 0.65));

            // Corner reticles — shrink slightly into place, fade in and out.
            double reticleScale = 1.04 -
                0.04 * (1.0 - Math.Pow(1.0 - Math.Clamp(e / 0.55, 0.0, 1.0), 2));
            // The scale eases from 1.04 down to 1.0 by e = 0.55.
            fx.ReticleScale.ScaleX = reticleScale;
            fx.ReticleScale.ScaleY = reticleScale;
            // The reticles fade in by e = 0.15, stay fully shown, then fade out between e = 0.65
            // and 1.0.
            fx.Reticles.Opacity = e < 0.15
                ? e / 0.15
                : e > 0.65 ? Math.Max(0, 1.0 - (e - 0.65) / 0.35) : 1.0;
        }

        // allDone stays true only when every box has finished, in this frame or an earlier one;
        // stopping then also clears the overlay.
        if (allDone)
            StopHoloCascadeReveal(resetVisuals: true);
    }

    private FleetStarmapViewModel? _vm;
    private double _targetScale = 1.0;
    private bool _isPanning;
    private Point _panStart;
    private Matrix _panStartMatrix;
    private bool _viewInitialized;
    /// <summary>
    /// With these defaults and _is3DMode set to true, the panel starts in a tilted 3D view.
    /// </summary>
    private const double Default3DYawDeg = -22.0;
    private const double Default3DPitchDeg = 52.0;

    private Point _nodeDownPoint;
    private bool _is3DMode = true;
    private double _yawDeg = Default3DYawDeg;
    private double _pitchDeg = Default3DPitchDeg;
    /// <summary>
    /// The timer is created at the end of the constructor, after the Loaded handler is registered.
    /// Loaded fires later, so the field is set by the time that handler uses it.
    /// </summary>
    private readonly DispatcherTimer _animTimer;
    private readonly Starmap3DSceneBuilder _scene3D = new();
    private readonly List<Line> _animatedQtLines = new();
    private readonly List<Ellipse> _pulsingRings = new();
    /// <summary>
    /// Each of these lists records an animated element together with its own speed, phase or
    /// amplitude values.
    /// </summary>
    private readonly List<(RotateTransform Transform, double DegreesPerTick)> _rotatingTransforms = new();
    private readonly List<(UIElement Element, double Phase, double Speed, double MinOpacity)> _blinkingElements = new();
    private readonly List<(TranslateTransform Transform, double Amplitude, double Speed, double Phase)> _driftingClouds = new();
    private readonly List<(ScaleTransform Transform, double BaseScale, double Amplitude, double Speed, double Phase)> _breathingTransforms = new();
    private readonly List<(Shape Belt, double DashSpeed)> _driftingBelts = new();
    private bool _hasCameraTarget;
    private double _targetOffsetX;
    private double _targetOffsetY;
    private bool _lastDetailedLod;
    private bool _lastSurfaceLod;
    private double _animPhase;
    private bool _hasOrbitTarget;
    private double _targetYawDeg;
    private double _targetPitchDeg;

    // ---- Drag-to-orbit state ----
    private bool _isOrbiting;
    private Point _orbitStart;
    private double _orbitStartYaw;
    private double _orbitStartPitch;
    private bool _rightButtonDown;
    private bool _rightOrbitMoved;

    // ---- Layer visibility toggles ----
    private bool _showOrbits = true;
    /// <summary>
    /// Every map layer starts visible.
    /// </summary>
    private bool _showMoons = true;
    private bool _showStations = true;
    private bool _showLagrange = true;
    private bool _showQtLines = true;

    // ---- Radar-style scan sweep overlay ----
    private System.Windows.Shapes.Line? _radarSweepLine;
    private System.Windows.Shapes.Polygon? _radarSweepWedge;
    private double _radarSweepDeg;

    // ---- Zoom-compensation layer ----
    private readonly ScaleTransform _invZoomScale = new(1, 1);
    private readonly ScaleTransform _bodyZoomScale = new(1, 1);
    /// <summary>
    /// Each shape is stored with its base stroke width, so that width can be rescaled later.
    /// </summary>
    private readonly List<(Shape Shape, double BaseWidth)> _scaledStrokes = new();

    // ---- Cursor reticle ----
    private Canvas? _reticleLayer;
    private string? _hoveredNodeId;

    // ---- Route mode ----
    private bool _isRouteMode;
    private string? _routeStartNodeId;
    private string? _routeEndNodeId;

    // ---- Holographic cascade intro controller ----
    private System.Diagnostics.Stopwatch? _cascadeWatch;
    private readonly List<HoloCascadeBoxFx> _cascadeBoxes = new();
    private bool _cascadeRunning;
    /// <summary>
    /// The handler is kept in a field because a static event can only be unsubscribed with the same
    /// delegate instance that was subscribed.
    /// </summary>
    private readonly Action _qtDrivesUpdatedHandler;

    // ---- Drop-a-pin state ----
    private string? _pendingPinNodeId;

    public FleetStarmapPanel()
    {
        InitializeComponent();
        // The 3D scene is attached before the mode button is styled.
        _scene3D.AttachTo(Map3DViewport);
        Update3DModeButtonVisual();

        DataContextChanged += OnDataContextChanged;

        // The refresh is queued on the panel's dispatcher, so it runs on the UI thread whichever
        // thread raises the catalog event.
        _qtDrivesUpdatedHandler = () =>
        {
            // Drive data may have been refreshed — rebuild the profile picker.
            Dispatcher.BeginInvoke(new Action(RefreshDriveProfilesUi));
        };
        // Populate dropdown now.
        RefreshDriveProfilesUi();
        // Loaded can fire more than once, so the handler is removed before it is added again;
        // Unloaded drops the static subscription so the catalog stops calling this panel.
        Loaded += (_, _) =>
        {
            StarmapCatalog.QtDrivesUpdated -= _qtDrivesUpdatedHandler;
            StarmapCatalog.QtDrivesUpdated += _qtDrivesUpdatedHandler;
            Update3DModeButtonVisual();
            EnsureAnimTimerState();
            UpdateZoomReadout(MapTransform.Matrix.M11);
            Update3DCamera();
        };
        // On unload, the drive-catalog subscription, the animation timer and any running cascade
        // are all stopped.
        Unloaded += (_, _) =>
        {
            StarmapCatalog.QtDrivesUpdated -= _qtDrivesUpdatedHandler;
            _animTimer?.Stop();
            StopHoloCascadeReveal(resetVisuals: true);
        };

        // Keep star location coordinates fresh from inside the app while the map is open.
        StarmapQtDriveSyncService.EnsureStarted(SettingsStore.LoadUpdateFeedUrl());
        // Both services are started with the same feed URL read from the settings store.
        StarmapLocationDirectoryService.EnsureStarted(SettingsStore.LoadUpdateFeedUrl());

        // A 33 ms interval at Render priority gives about 30 ticks per second.
        _animTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(33)
        };
        _animTimer.Tick += OnAnimationTick;
    }

    // ===== Drive-profile dropdown =====
    private void RefreshDriveProfilesUi()
    {
        // The current selection is kept by Id. With no selection, "s2-mil" is looked for, compared
        // case-insensitively; if it is not found, the first profile is used, so the list must hold
        // at least one entry.
        var selectedId = (RouteDriveCombo.SelectedItem as StarmapQtDriveProfile)?.Id ?? "s2-mil";
        var profiles = StarmapCatalog.QtDriveProfiles;
        RouteDriveCombo.ItemsSource = profiles;
        RouteDriveCombo.DisplayMemberPath = "DisplayName";
        var pick = profiles.FirstOrDefault(p => string.Equals(p.Id, selectedId, System.StringComparison.OrdinalIgnoreCase))
                   ?? profiles[0];
        RouteDriveCombo.SelectedItem = pick;
        RouteDriveCombo.ToolTip = "Select Quantum Drive class (or Fleet Range) for two-stage QT ETA calculation\n"
                                + "Data: " + StarmapCatalog.QtDrivesSourceLabel;
        // The map is re-rendered only once the panel is loaded and a route start exists, because
        // the route ETA depends on the chosen drive.
        if (IsLoaded && !string.IsNullOrEmpty(_routeStartNodeId))
            RenderMap();
    }

    private static (double X, double Y, double Size, double Opacity, byte R, byte G, byte B)[] BuildStarfield()
    {
        // A fixed seed makes every call return the same 190 stars.
        var random = new Random(42_091);
        var stars = new (double X, double Y, double Size, double Opacity, byte R, byte G, byte B)[190];

        for (var i = 0; i < stars.Length; i++)
        {
            double x = random.NextDouble() * StarmapCatalog.CanvasWidth;
            double y = random.NextDouble() * StarmapCatalog.CanvasHeight;
            // Size distribution: 1.1 for about 82% of stars, 1.8 for about 17.3%, and 2.4 for
            // about 0.7%.
            double size = random.NextDouble() < 0.82 ? 1.1 : random.NextDouble() < 0.96 ? 1.8 : 2.4;
            // Opacity falls in the range 0.14 to 0.56.
            double opacity = 0.14 + (random.NextDouble() * 0.42);
            // Each of the four tints is equally likely.
            var (r, g, b) = random.Next(4) switch
            {
                0 => ((byte)210, (byte)238, (byte)255),
                1 => ((byte)255, (byte)242, (byte)214),
                2 => ((byte)185, (byte)245, (byte)220),
                _ => ((byte)230, (byte)236, (byte)245)
            };

            stars[i] = (
                X: x,
                Y: y,
                Size: size,
                Opacity: opacity,
                R: r,
                G: g,
                B: b);
        }

        return stars;
    }

    /// <summary>
    /// Frozen brushes are immutable, so one instance can be shared by many shapes.
    /// </summary>
    private static SolidColorBrush Freeze(byte a, byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        brush.Freeze();
        return brush;
    }

    private static DoubleCollection FreezeDash(params double[] values)
    {
        var dash = new DoubleCollection(values);
        dash.Freeze();
        return dash;
    }

    /// <summary>
    /// ColorConverter throws on a string it cannot parse, and so do both hex helpers.
    /// </summary>
    private static Color ColorFromHex(string hex) =>
        (Color)ColorConverter.ConvertFromString(hex);

    private static SolidColorBrush BrushFromHex(string hex)
    {
        var b = new SolidColorBrush(ColorFromHex(hex));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Each channel is clamped before the cast. Example: (100, 200, 250) × 1.5 gives (150, 255,
    /// 255). Alpha is kept unless one is passed in.
    /// </summary>
    private static Color ScaleColor(Color c, double factor, byte? alpha = null)
    {
        return Color.FromArgb(
            alpha ?? c.A,
            (byte)Math.Clamp(c.R * factor, 0, 255),
            (byte)Math.Clamp(c.G * factor, 0, 255),
            (byte)Math.Clamp(c.B * factor, 0, 255));
    }

    /// <summary>
    /// A node counts only if it is a station whose Id is not in MajorStationIds.
    /// </summary>
    private static bool IsLagrangeOrSecondaryStation(StarmapNode node) =>
        node.Kind == StarmapBodyKind.Station && !MajorStationIds.Contains(node.Id);

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The old view model is unsubscribed first, so it can no longer trigger RenderMap. If the
        // new DataContext is not a FleetStarmapViewModel, _vm becomes null and nothing is
        // rendered.
        if (_vm != null)
            _vm.MapDataChanged -= RenderMap;

        _vm = e.NewValue as FleetStarmapViewModel;
        if (_vm != null)
        {
            _vm.MapDataChanged += RenderMap;
            _vm.IsActive = IsVisible;
            UpdateSystemBackdrop();
            RenderMap();
        }
    }

    private void OnPanelIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_vm != null)
            _vm.IsActive = IsVisible;

        if (IsVisible)
        {
            // The first time the panel becomes visible, the view is fitted to the viewport.
            if (!_viewInitialized)
                FitToViewport(false);
            EnsureAnimTimerState();
            UpdateZoomReadout(MapTransform.Matrix.M11);
            return;
        }

        // When the panel is hidden, the timer stops and the quick-find popup closes; a running
        // cascade ends itself on its next tick through the IsVisible check.
        _animTimer.Stop();
        QuickFindPopup.IsOpen = false;
    }
}
