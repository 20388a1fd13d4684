/*
 * Builds a WPF 3D overlay of stars, planets, moons, stations and jump points whose positions come
 * from starmap nodes, using meshes built once into static fields and frozen materials kept in a
 * static cache. A host calls AttachTo once to put the camera and root group into a Viewport3D. It
 * then calls EnsureScene, which rebuilds the models only when the system, pitch bucket or toggles
 * change and otherwise just rescales them. UpdateCamera is called whenever the view pans, zooms or
 * rotates, and TickAnimations advances spins. SyncScales keeps body and fixed-size props sized for
 * the current zoom, and InvalidateScene forces the next EnsureScene to rebuild.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using dorvonix.Models;

namespace dorvonix.Controls;

/// <summary>
/// Builds lightweight 3D props layered on top of the 2D starmap projection.
/// </summary>
internal sealed class Starmap3DSceneBuilder
{
    /// <summary>
    /// Distance the view matrix pushes the scene along view Z; the projection matrix in
    /// UpdateCamera is built from literals and does not read this constant.
    /// </summary>
    public const double CameraDistance = 1450;

    /// <summary>
    /// Single container for every light and model; it is cleared and refilled on each rebuild, and
    /// the viewport holds it through one ModelVisual3D, so the viewport needs no re-attach after a
    /// rebuild.
    /// </summary>
    private readonly Model3DGroup _rootGroup = new();
    /// <summary>
    /// Every spinning prop's rotation and the degrees added to it on each TickAnimations call, not
    /// per second.
    /// </summary>
    private readonly List<(AxisAngleRotation3D Axis, double DegreesPerTick)> _spinners = [];
    /// <summary>
    /// Scale transforms of stars, planets, moons and rings, which shrink with zoom above 1 but
    /// never grow; BaseScale is the diameter picked at build time.
    /// </summary>
    private readonly List<(ScaleTransform3D Transform, double BaseScale)> _bodyEntries = [];
    /// <summary>
    /// Scale transforms of stations and jump gates, which follow 1/zoom inside a clamp so they keep
    /// a roughly constant on-screen size.
    /// </summary>
    private readonly List<(ScaleTransform3D Transform, double BaseScale)> _fixedEntries = [];
    private readonly MatrixCamera _camera = new();
    /// <summary>
    /// The _built fields record the inputs of the last rebuild, so EnsureScene can tell whether the
    /// scene it holds still matches.
    /// </summary>
    private string? _builtSystemId;
    /// <summary>
    /// Starts at -1, which no computed bucket (always 0 to 2020) can equal, so the first
    /// EnsureScene always rebuilds.
    /// </summary>
    private double _builtPitchBucket = -1;
    private bool _builtShowMoons;
    private bool _builtShowStations;
    private bool _builtShowLagrange;

    // Pre-built shared meshes (generated once, frozen).
    private static readonly MeshGeometry3D PlanetSphereMesh = BuildUvSphere(32, 22);
    /// <summary>
    /// Meshes are unit-sized and shared by every model of a kind; each model sizes and places them
    /// through its own transform group.
    /// </summary>
    private static readonly MeshGeometry3D MoonSphereMesh = BuildUvSphere(20, 14);
    private static readonly MeshGeometry3D StarSphereMesh = BuildUvSphere(24, 16);
    private static readonly MeshGeometry3D RingAnnulusMesh = BuildAnnulusMesh(1.38, 2.25, 48);
    private static readonly MeshGeometry3D DegreeRingMesh = BuildAnnulusMesh(1.42, 1.56, 48);
    private static readonly MeshGeometry3D StationCoreMesh = BuildOctagonalStationMesh();
    private static readonly MeshGeometry3D JumpGateTorusMesh = BuildTorusMesh(1.35, 0.16, 36, 12);
    /// <summary>
    /// Shared by all builder instances and never emptied, so a material built for an id is reused
    /// for the life of the process; the comparer makes keys that differ only in case hit the same
    /// entry.
    /// </summary>
    private static readonly Dictionary<string, Material> MaterialCache = new(StringComparer.OrdinalIgnoreCase);

    public MatrixCamera Camera => _camera;
    public Model3DGroup RootGroup => _rootGroup;
    public bool HasSpinners => _spinners.Count > 0;

    /// <summary>
    /// Replaces anything already in the viewport with this builder's single visual, and makes the
    /// viewport render through _camera.
    /// </summary>
    public void AttachTo(Viewport3D viewport)
    {
        viewport.Camera = _camera;
        viewport.Children.Clear();
        viewport.Children.Add(new ModelVisual3D { Content = _rootGroup });
    }

    /// <summary>
    /// Rebuilds the whole model set only when needed, converting each visible node into a
    /// positioned, scaled and possibly spinning model, and always finishes by applying
    /// currentScale.
    /// </summary>
    public void EnsureScene(
        StarmapSystem sys,
        IReadOnlyList<(StarmapNode Node, double PlaneY)> visibleNodes,
        bool showMoons,
        bool showStations,
        bool showLagrange,
        double pitchDeg,
        HashSet<string> majorStationIds,
        double currentScale)
    {
        // The pitch is reduced to a coarse bucket so small pitch changes do not force a rebuild.
        // For example, pitch 11° gives tBand 0.5 and round(10)*100 = 1000, and tFlattenBand 0.611
        // gives round(12.2) = 12, so the bucket is 1012. Any pitch of 22° or more gives 2020.
        double tBand = Math.Clamp(pitchDeg / 22.0, 0, 1);
        double tFlattenBand = Math.Clamp(pitchDeg / 18.0, 0, 1);
        double bucket = Math.Round(tBand * 20.0) * 100.0 + Math.Round(tFlattenBand * 20.0);
        // All six conditions must hold to skip the rebuild; the child-count check makes an emptied
        // group rebuild even when the parameters match.
        if (string.Equals(_builtSystemId, sys.Id, StringComparison.OrdinalIgnoreCase) &&
            Math.Abs(_builtPitchBucket - bucket) < 0.01 &&
            _builtShowMoons == showMoons &&
            _builtShowStations == showStations &&
            _builtShowLagrange == showLagrange &&
            _rootGroup.Children.Count > 0)
        {
            // On a cache hit the existing transforms are only rescaled, so spin angles keep their
            // current values.
            SyncScales(currentScale);
            return;
        }

        _builtSystemId = sys.Id;
        _builtPitchBucket = bucket;
        _builtShowMoons = showMoons;
        _builtShowStations = showStations;
        _builtShowLagrange = showLagrange;
        // The lists must be cleared together with the group: SyncScales and TickAnimations walk
        // the lists, and stale entries would keep driving transforms of models that are no longer
        // shown.
        _rootGroup.Children.Clear();
        _spinners.Clear();
        _bodyEntries.Clear();
        _fixedEntries.Clear();

        // Lights are re-added on every rebuild because the Clear above removes them with the
        // models.
        _rootGroup.Children.Add(new AmbientLight(Color.FromRgb(48, 78, 90)));
        _rootGroup.Children.Add(new PointLight
        {
            Color = Color.FromRgb(216, 236, 245),
            Position = new Point3D(0, 18, 0),
            Range = 1800,
            ConstantAttenuation = 0.75,
            LinearAttenuation = 0.0008
        });
        _rootGroup.Children.Add(new DirectionalLight(Color.FromRgb(82, 168, 200), new Vector3D(-0.35, -0.78, -0.52)));
        _rootGroup.Children.Add(new DirectionalLight(Color.FromRgb(40, 98, 122), new Vector3D(0.55, 0.35, 0.72)));

        // The flatten factor stretches map Y (world Z) as the pitch rises: 1.0 at 0°, and
        // 1/(1-0.28) ≈ 1.389 at 18° or more.
        double tPitch = Math.Clamp(pitchDeg / 18.0, 0, 1);
        double flatten = 1.0 / (1.0 - 0.28 * tPitch);

        foreach (var (node, planeY) in visibleNodes)
        {
            // Surface points of interest get no 3D prop. Any kind the switch below does not list
            // is also skipped, because the switch has no default.
            if (node.Kind == StarmapBodyKind.SurfacePoi)
            {
                continue;
            }

            // The world origin is the catalog centre, which UpdateCamera projects onto the same
            // screen point as the 2D map; planeY is supplied by the caller and used as height
            // unchanged.
            double wx = node.X - StarmapCatalog.CenterX;
            double wy = planeY;
            double wz = (node.Y - StarmapCatalog.CenterY) * flatten;

            switch (node.Kind)
            {
                case StarmapBodyKind.Star:
                    AddStar3D(node, wx, wy, wz);
                    break;
                case StarmapBodyKind.Planet:
                    AddPlanet3D(node, wx, wy, wz);
                    break;
                case StarmapBodyKind.Moon:
                    AddMoon3D(node, wx, wy, wz);
                    break;
                case StarmapBodyKind.Station:
                    // The major flag only changes the station's size, spin speed and material.
                    AddStation3D(node, wx, wy, wz, majorStationIds.Contains(node.Id));
                    break;
                case StarmapBodyKind.JumpPoint:
                    AddJumpGate3D(node, wx, wy, wz);
                    break;
            }
        }

        SyncScales(currentScale);
    }

    /// <summary>
    /// Transform3DGroup children apply in order: spin about the model's own Y axis, then scale,
    /// then translate. Scaling or moving before the spin would make the model orbit instead of
    /// rotate in place.
    /// </summary>
    private void AddStar3D(StarmapNode node, double wx, double wy, double wz)
    {
        // The diameter has a floor so small stars stay visible; for example, VisualRadius 5 gives
        // 3.6, which is raised to 6.5.
        double dia = Math.Max(node.VisualRadius * 0.72, 6.5);
        var scale = new ScaleTransform3D(dia, dia, dia);
        _bodyEntries.Add((scale, dia));

        Material mat = GetOrCreateStarMaterial(node.Id);
        var spin = new AxisAngleRotation3D(new Vector3D(0, 1, 0), 0);
        // Stars all start at angle 0 and turn 0.28° per tick.
        _spinners.Add((spin, 0.28));

        var group = new Transform3DGroup();
        group.Children.Add(new RotateTransform3D(spin));
        group.Children.Add(scale);
        group.Children.Add(new TranslateTransform3D(wx, wy, wz));

        _rootGroup.Children.Add(new GeometryModel3D(StarSphereMesh, mat) { Transform = group });
    }

    /// <summary>
    /// Adds the sphere plus a thin ring around it. Both scale transforms go into _bodyEntries, so
    /// each planet adds two entries and the ring tracks the sphere's size at every zoom.
    /// </summary>
    private void AddPlanet3D(StarmapNode node, double wx, double wy, double wz)
    {
        // For example, VisualRadius 5 gives 5.6, which is below the floor, so the diameter is 9.5.
        double dia = Math.Max(node.VisualRadius * 1.12, 9.5);
        var scale = new ScaleTransform3D(dia, dia, dia);
        _bodyEntries.Add((scale, dia));

        // The starting angle is taken from the node's X so neighbouring planets are not spinning
        // in step. A negative X gives a negative remainder, which is still a valid angle.
        var spin = new AxisAngleRotation3D(new Vector3D(0, 1, 0), (node.X * 1.7) % 360);
        double dps = node.Id.Equals("crusader", StringComparison.OrdinalIgnoreCase) ? 0.34 : 0.22;
        _spinners.Add((spin, dps));

        // The tilt is applied after the spin, so the texture turns about the Y axis and the whole
        // spinning sphere is then leaned 11° about Z.
        var tilt = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), 11));
        var group = new Transform3DGroup();
        group.Children.Add(new RotateTransform3D(spin));
        group.Children.Add(tilt);
        group.Children.Add(scale);
        group.Children.Add(new TranslateTransform3D(wx, wy, wz));

        Material mat = GetOrCreateHoloPlanetMaterial(node.Id, false);
        _rootGroup.Children.Add(new GeometryModel3D(PlanetSphereMesh, mat) { Transform = group });

        // The ring gets its own scale transform instance with the same diameter rather than
        // sharing the sphere's.
        var ringScale = new ScaleTransform3D(dia, dia, dia);
        _bodyEntries.Add((ringScale, dia));
        var ringGroup = new Transform3DGroup();
        // The ring has a fixed 8° tilt and no spinner, so it stays still while the planet turns.
        ringGroup.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0.25), 8)));
        ringGroup.Children.Add(ringScale);
        ringGroup.Children.Add(new TranslateTransform3D(wx, wy, wz));

        Material ringMat = GetOrCreateHoloRingMaterial(false);
        _rootGroup.Children.Add(new GeometryModel3D(DegreeRingMesh, ringMat) { BackMaterial = ringMat, Transform = ringGroup });
    }

    /// <summary>
    /// Moons follow the planet pattern with a smaller mesh and a lower floor (4.4), and take their
    /// start angle from the node's Y.
    /// </summary>
    private void AddMoon3D(StarmapNode node, double wx, double wy, double wz)
    {
        double dia = Math.Max(node.VisualRadius * 1.05, 4.4);
        var scale = new ScaleTransform3D(dia, dia, dia);
        _bodyEntries.Add((scale, dia));

        var spin = new AxisAngleRotation3D(new Vector3D(0, 1, 0), (node.Y * 2.3) % 360);
        _spinners.Add((spin, 0.30));

        var group = new Transform3DGroup();
        group.Children.Add(new RotateTransform3D(spin));
        group.Children.Add(scale);
        group.Children.Add(new TranslateTransform3D(wx, wy, wz));

        Material mat = GetOrCreateHoloPlanetMaterial(node.Id, true);
        _rootGroup.Children.Add(new GeometryModel3D(MoonSphereMesh, mat) { Transform = group });

        // Only the node with this id gets the wider annulus in the belt material; both faces use
        // the same material, so it shows from above and below.
        if (node.Id.Equals("yela", StringComparison.OrdinalIgnoreCase))
        {
            var ringScaleYela = new ScaleTransform3D(dia, dia, dia);
            _bodyEntries.Add((ringScaleYela, dia));
            var ringGroup = new Transform3DGroup();
            ringGroup.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0.3, 0, 1), -18)));
            ringGroup.Children.Add(ringScaleYela);
            ringGroup.Children.Add(new TranslateTransform3D(wx, wy, wz));

            Material ringMat = GetOrCreateHoloRingMaterial(true);
            _rootGroup.Children.Add(new GeometryModel3D(RingAnnulusMesh, ringMat) { BackMaterial = ringMat, Transform = ringGroup });
        }
    }

    /// <summary>
    /// Stations ignore node.VisualRadius: they get a fixed diameter and sit in _fixedEntries, so
    /// their size follows zoom through fixedScale.
    /// </summary>
    private void AddStation3D(StarmapNode node, double wx, double wy, double wz, bool isMajor)
    {
        double dia = isMajor ? 5.6 : 3.4;
        var scale = new ScaleTransform3D(dia, dia, dia);
        _fixedEntries.Add((scale, dia));

        var spin = new AxisAngleRotation3D(new Vector3D(0, 1, 0), (node.X * 3.1) % 360);
        _spinners.Add((spin, isMajor ? 0.55 : 0.35));

        var group = new Transform3DGroup();
        group.Children.Add(new RotateTransform3D(spin));
        group.Children.Add(scale);
        group.Children.Add(new TranslateTransform3D(wx, wy, wz));

        Material mat = GetOrCreateStationMaterial(isMajor);
        _rootGroup.Children.Add(new GeometryModel3D(StationCoreMesh, mat) { Transform = group });
    }

    private void AddJumpGate3D(StarmapNode node, double wx, double wy, double wz)
    {
        double dia = 6.2;
        var scale = new ScaleTransform3D(dia, dia, dia);
        _fixedEntries.Add((scale, dia));

        // The start angle combines X and Y, so gates that share a column still differ in phase.
        var spin = new AxisAngleRotation3D(new Vector3D(0, 1, 0), (node.X + node.Y) % 360);
        _spinners.Add((spin, 0.72));

        var group = new Transform3DGroup();
        // The 68° lean about X comes first, so the spin that follows turns the already-leaned
        // torus about the vertical axis.
        group.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), 68)));
        group.Children.Add(new RotateTransform3D(spin));
        group.Children.Add(scale);
        group.Children.Add(new TranslateTransform3D(wx, wy, wz));

        Material mat = GetOrCreateJumpGateMaterial();
        _rootGroup.Children.Add(new GeometryModel3D(JumpGateTorusMesh, mat) { Transform = group });
    }

    /// <summary>
    /// Recomputes every scale transform in place from its stored base diameter, so it can be called
    /// on each zoom change without rebuilding.
    /// </summary>
    public void SyncScales(double mapScale)
    {
        // Non-finite or tiny scales (0.05 or less) fall back to 1.0, which also keeps 1/zoom below
        // away from division by zero.
        double zoom = double.IsFinite(mapScale) && mapScale > 0.05 ? mapScale : 1.0;
        // Bodies shrink only when zoomed in: zoom 4 gives 4^-0.6 ≈ 0.435, so a 9.5 planet becomes
        // about 4.1. The 0.24 floor is reached near zoom 10.8, and zoom ≤ 1 leaves bodies at full
        // size.
        double bodyScale = zoom > 1.0 ? Math.Clamp(Math.Pow(zoom, -0.6), 0.24, 1.0) : 1.0;
        // Fixed props counter the zoom: zoom 4 gives 0.25 and zoom 10 would give 0.1, which is
        // raised to 0.12. Zoom 0.5 would give 2, which is capped at 1.25.
        double fixedScale = Math.Clamp(1.0 / zoom, 0.12, 1.25);

        for (int i = 0; i < _bodyEntries.Count; i++)
        {
            var (t3, baseS) = _bodyEntries[i];
            double eff = baseS * bodyScale;
            t3.ScaleX = eff;
            t3.ScaleY = eff;
            t3.ScaleZ = eff;
        }

        for (int i = 0; i < _fixedEntries.Count; i++)
        {
            var (t3, baseS) = _fixedEntries[i];
            double eff = baseS * fixedScale;
            t3.ScaleX = eff;
            t3.ScaleY = eff;
            t3.ScaleZ = eff;
        }
    }

    /// <summary>
    /// Each call moves every spinner forward by its own step, so the rotation speed depends on how
    /// often the host calls this.
    /// </summary>
    public void TickAnimations()
    {
        for (int i = 0; i < _spinners.Count; i++)
        {
            var (axis, dps) = _spinners[i];
            // The modulo keeps the angle below 360 so it does not grow without limit over long
            // sessions.
            axis.Angle = (axis.Angle + dps) % 360;
        }
    }

    /// <summary>
    /// Builds view and projection matrices so that world XZ lines up with the 2D map's screen
    /// mapping (scale and pan) and is then turned by yaw and pitch.
    /// </summary>
    public void UpdateCamera(double viewportWidth, double viewportHeight, double mapScale, double offsetX, double offsetY, double yawDeg, double pitchDeg)
    {
        // Tiny or collapsed viewports leave the previous matrices in place rather than dividing by
        // a near-zero size.
        if (viewportWidth < 4 || viewportHeight < 4)
        {
            return;
        }

        double yawRad = yawDeg * Math.PI / 180.0;
        double cy = Math.Cos(yawRad);
        double sy = Math.Sin(yawRad);
        double pr = pitchDeg * Math.PI / 180.0;
        double cp = Math.Cos(pr);
        double sp = Math.Sin(pr);

        double d = CameraDistance;
        // Rows follow WPF's row-vector convention; the last row moves everything -d along view Z.
        // At pitch 0 (sp = 0, cp = 1) world Y maps onto view Z, so the camera looks straight down
        // on the XZ map plane, and yaw turns that plane about the view axis.
        _camera.ViewMatrix = new Matrix3D(
            cy, -sy * cp, sy * sp, 0,
            0, sp, cp, 0,
            -sy, -cy * cp, cy * sp, 0,
            0, 0, -d, 1);

        // This is the screen pixel of the catalog centre converted to normalized device
        // coordinates (-1 to 1, Y up). For example, with width 1000, a centre at pixel 500 gives
        // mx = 0.
        double mx = 2.0 * (StarmapCatalog.CenterX * mapScale + offsetX) / viewportWidth - 1.0;
        double my = 1.0 - 2.0 * (StarmapCatalog.CenterY * mapScale + offsetY) / viewportHeight;
        // These factors turn one world unit into mapScale pixels, expressed in NDC units, matching
        // the 2D map's zoom.
        double sx = 2.0 * mapScale / viewportWidth;
        double sy2 = 2.0 * mapScale / viewportHeight;

        // The depth terms are fixed literals and are not derived from the parameters.
        double projM33 = -0.0007073386383731211;
        double projOffsetZ = -0.10610079575596817;
        // The w term comes from view Z, and the -mx and -my terms share that same factor. After
        // the perspective divide, the view-space origin (the catalog centre) therefore lands
        // exactly at (mx, my), where the 2D map draws it.
        _camera.ProjectionMatrix = new Matrix3D(
            sx, 0, 0, 0,
            0, sy2, 0, 0,
            -mx * 0.000689655172413793, -my * 0.000689655172413793, projM33, -0.000689655172413793,
            0, 0, projOffsetZ, 0);
    }

    public void InvalidateScene()
    {
        // Clearing the id alone would already force a rebuild, and the child-count check in
        // EnsureScene does the same for the emptied group.
        _builtSystemId = null;
        _rootGroup.Children.Clear();
        _spinners.Clear();
        _bodyEntries.Clear();
        _fixedEntries.Clear();
    }

    // ---- Material cache ----

    private static Material GetOrCreateStarMaterial(string id)
    {
        // The comparer is case-insensitive, so ids differing only in case share one star material.
        string key = "star:" + id;
        if (MaterialCache.TryGetValue(key, out var existing))
        {
            return existing;
        }

        // Two ids get their own glow colour, and every other star uses the default warm tone.
        Color emissive;
        if (id.Equals("pyro-star", StringComparison.OrdinalIgnoreCase))
        {
            emissive = Color.FromRgb(255, 156, 66);
        }
        else if (id.Equals("nyx-star", StringComparison.OrdinalIgnoreCase))
        {
            emissive = Color.FromRgb(204, 238, 255);
        }
        else
        {
            emissive = Color.FromRgb(255, 206, 110);
        }

        // The same colour is used as diffuse and emissive so the star looks lit on every side,
        // whatever the light directions.
        var group = new MaterialGroup();
        group.Children.Add(new DiffuseMaterial(new SolidColorBrush(emissive)));
        group.Children.Add(new EmissiveMaterial(new SolidColorBrush(emissive)));
        group.Freeze();
        MaterialCache[key] = group;
        return group;
    }

    private static Material GetOrCreateHoloPlanetMaterial(string nodeId, bool isMoon)
    {
        // Moon and planet materials live under separate prefixes because the same id gets a
        // different texture size and emissive strength when used as a moon.
        string key = (isMoon ? "moon:" : "planet:") + nodeId.ToLowerInvariant();
        if (MaterialCache.TryGetValue(key, out var existing))
        {
            return existing;
        }

        // The texture is built once per key; both brushes share the same frozen bitmap.
        BitmapSource texture = BuildHoloPlanetTexture(nodeId.ToLowerInvariant(), isMoon);
        var diffuseBrush = new ImageBrush(texture)
        {
            ViewportUnits = BrushMappingMode.Absolute,
            TileMode = TileMode.None,
            Stretch = Stretch.Fill
        };
        diffuseBrush.Freeze();

        // A partly transparent emissive copy of the texture keeps the surface pattern visible on
        // the side facing away from the lights.
        var emissiveBrush = new ImageBrush(texture)
        {
            Opacity = isMoon ? 0.42 : 0.5,
            Stretch = Stretch.Fill
        };
        emissiveBrush.Freeze();

        var group = new MaterialGroup();
        group.Children.Add(new DiffuseMaterial(diffuseBrush));
        group.Children.Add(new EmissiveMaterial(emissiveBrush));
        // A translucent cyan specular with power 24 adds a small highlight on top of the textured
        // layers.
        group.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb(104, 122, 220, 245)), 24));
        group.Freeze();
        MaterialCache[key] = group;
        return group;
    }

    private static Material GetOrCreateHoloRingMaterial(bool isAsteroidBelt)
    {
        // Only two ring materials exist: the belt one used around the moon with that id, and the
        // one used for every planet ring.
        string key = isAsteroidBelt ? "ring:belt" : "ring:degree";
        if (MaterialCache.TryGetValue(key, out var existing))
        {
            return existing;
        }

        var solid = new SolidColorBrush(isAsteroidBelt
            ? Color.FromArgb(114, 130, 200, 220)
            : Color.FromArgb(70, 90, 210, 236));
        solid.Freeze();

        var group = new MaterialGroup();
        // Emissive only, so the rings ignore the scene lights and keep the same tint from any
        // angle.
        group.Children.Add(new EmissiveMaterial(solid));
        group.Freeze();
        MaterialCache[key] = group;
        return group;
    }

    private static Material GetOrCreateStationMaterial(bool isMajor)
    {
        // Frozen materials can be shared by every station model, so only one major and one minor
        // material are ever built.
        string key = isMajor ? "station:major" : "station:minor";
        if (MaterialCache.TryGetValue(key, out var existing))
        {
            return existing;
        }

        var diffuse = new SolidColorBrush(isMajor
            ? Color.FromArgb(220, 208, 238, 248)
            : Color.FromArgb(204, 168, 216, 232));
        var emissive = new SolidColorBrush(isMajor
            ? Color.FromArgb(144, 138, 220, 245)
            : Color.FromArgb(112, 98, 184, 214));
        diffuse.Freeze();
        emissive.Freeze();

        var group = new MaterialGroup();
        group.Children.Add(new DiffuseMaterial(diffuse));
        group.Children.Add(new EmissiveMaterial(emissive));
        group.Freeze();
        MaterialCache[key] = group;
        return group;
    }

    private static Material GetOrCreateJumpGateMaterial()
    {
        // One material serves every jump gate; the literal key is repeated at the store below and
        // must match it.
        if (MaterialCache.TryGetValue("gate:holo", out var existing))
        {
            return existing;
        }

        var diffuse = new SolidColorBrush(Color.FromArgb(232, 216, 246, 255));
        var emissive = new SolidColorBrush(Color.FromArgb(176, 100, 212, 240));
        diffuse.Freeze();
        emissive.Freeze();

        var group = new MaterialGroup();
        group.Children.Add(new DiffuseMaterial(diffuse));
        group.Children.Add(new EmissiveMaterial(emissive));
        group.Freeze();
        MaterialCache["gate:holo"] = group;
        return group;
    }

    /// <summary>
    /// Grid + field texture: banded ice, ocean with polar aurora, urban lattice or generic swirl.
    /// </summary>
    private static BitmapSource BuildHoloPlanetTexture(string id, bool isMoon)
    {
        // Moons get a quarter of the pixels (128×64 against 256×128), and the 2:1 ratio matches
        // the sphere's longitude and latitude span.
        int w = isMoon ? 128 : 256;
        int h = isMoon ? 64 : 128;
        var pixels = new byte[w * h * 4];

        // The seed only shifts the phase of the ocean and generic patterns; the icecap and urban
        // patterns do not read it.
        uint seed = (uint)Math.Abs(id.GetHashCode());

        // These id matches are exact and case-sensitive, which is why callers pass the id already
        // lowercased.
        bool icecap = id is "crusader" or "pyro-v";
        bool ocean = id is "microtech" or "yela" or "clio" or "lyria" or "walla" or "calliope" or "euterpe";
        bool urban = id is "arccorp";

        for (int y = 0; y < h; y++)
        {
            // Row 0 is v = 0, which BuildUvSphere places at the top pole (y = 1).
            double v = y / (double)(h - 1);
            double lat = (v - 0.5) * Math.PI; // -π/2 .. π/2
            double absLat = Math.Abs(v - 0.5) * 2;
            // This is the distance from the nearest sixth of v, so a line is drawn at v = 0, 1/6 …
            // 1, seven latitudes including both poles. At h = 128 each step moves v*6 by about
            // 0.047, so each line is about one row thick.
            double gridWave = Math.Abs(v * 6 - Math.Round(v * 6));
            bool gridLine = !isMoon && gridWave < 0.032;

            for (int x = 0; x < w; x++)
            {
                double u = x / (double)w;
                double lon = u * Math.PI * 2;
                // Twelve meridians are drawn the same way. The absLat limit stops them short of
                // the poles, where all meridians would crowd together.
                double meridian = Math.Abs(u * 12 - Math.Round(u * 12));
                bool meridianLine = !isMoon && meridian < 0.022 && absLat < 0.92;

                double fieldVal;

                if (icecap)
                {
                    double warp = Math.Sin(lon * 2 + Math.Sin(lat * 6) * 1.4) * 0.08;
                    fieldVal = 0.5
                               + 0.24 * Math.Sin((v + warp) * Math.PI * 9)
                               + 0.12 * Math.Cos((v - warp * 0.6) * Math.PI * 19)
                               + 0.06 * Math.Sin(lon * 5 + v * 22);
                    fieldVal = Math.Clamp(fieldVal, 0.2, 0.88);
                }
                else if (ocean)
                {
                    double subcrust = 0.48 + 0.18 * Math.Sin(lon * 3 + seed * 0.1) * Math.Cos(lat * 4)
                                      + 0.10 * Math.Sin(lon * 7 - lat * 8);
                    // Above |latitude| 0.66 the field brightens toward the poles by up to
                    // 0.34*0.95 ≈ 0.32 before the clamp.
                    double aurora = absLat > 0.66 ? (absLat - 0.66) * 0.95 : 0;
                    fieldVal = Math.Clamp(subcrust + aurora, 0.24, 0.9);
                }
                else if (urban)
                {
                    // Cells are 32 across and 16 down; XORing their indices and testing mod 5
                    // lights an irregular scatter of blocks.
                    double lattice = ((int)(u * 32) ^ (int)(v * 16)) % 5 == 0 ? 0.66 : 0.34;
                    double wave = 0.1 * Math.Sin(lon * 9 + lat * 11);
                    fieldVal = Math.Clamp(lattice + wave, 0.24, 0.78);
                }
                else
                {
                    double macro = Math.Sin(lon * 3 + (seed % 17u) * 0.4) * Math.Cos(lat * 3);
                    double belts = Math.Sin(lon * 6 - lat * 5 + (seed % 13u) * 0.7) * 0.5;
                    double fold = Math.Cos(lon * 11 + lat * 9) * 0.25;
                    fieldVal = Math.Clamp(0.46 + (macro + belts + fold) * 0.22, 0.2, 0.82);
                }

                bool lineish = gridLine || meridianLine;
                byte r, g, b, a;
                if (lineish)
                {
                    r = 94; g = 214; b = 236; a = 232;
                }
                else
                {
                    // The field value maps linearly to a blue-leaning tint; for example, fieldVal
                    // 0.5 gives r 87, g 120, b 140.
                    r = (byte)Math.Clamp(fieldVal * 138 + 18, 14, 196);
                    g = (byte)Math.Clamp(fieldVal * 168 + 36, 32, 224);
                    b = (byte)Math.Clamp(fieldVal * 184 + 48, 44, 240);
                    a = isMoon ? (byte)216 : (byte)222;
                }

                int idx = (y * w + x) * 4;
                // Bytes are written in B, G, R, A order to match PixelFormats.Bgra32 below.
                pixels[idx] = b;
                pixels[idx + 1] = g;
                pixels[idx + 2] = r;
                pixels[idx + 3] = a;
            }
        }

        // The stride is w*4 because each pixel takes four bytes; freezing lets the bitmap be
        // shared by the frozen brushes.
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, w * 4);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Unit sphere with (stacks+1)×(slices+1) vertices. The first and last columns repeat the same
    /// points so u can run from 0 to 1 without a seam. For example, 32×22 gives 759 vertices and
    /// 1408 triangles.
    /// </summary>
    private static MeshGeometry3D BuildUvSphere(int slices, int stacks)
    {
        var mesh = new MeshGeometry3D();
        // phi runs from the top pole (y = 1) to the bottom (y = -1); the pole rows collapse to a
        // point, so their triangles are degenerate.
        for (int i = 0; i <= stacks; i++)
        {
            double v = i / (double)stacks;
            double phi = v * Math.PI;
            double sp = Math.Sin(phi);
            double cp = Math.Cos(phi);
            for (int j = 0; j <= slices; j++)
            {
                double u = j / (double)slices;
                double theta = u * Math.PI * 2;
                double x = sp * Math.Cos(theta);
                double y = cp;
                double z = sp * Math.Sin(theta);
                mesh.Positions.Add(new Point3D(x, y, z));
                // On a unit sphere the position is already the unit outward normal.
                mesh.Normals.Add(new Vector3D(x, y, z));
                mesh.TextureCoordinates.Add(new Point(u, v));
            }
        }

        // Each quad is split into two triangles with the same winding, so all faces point outward.
        int ring = slices + 1;
        for (int i = 0; i < stacks; i++)
        {
            for (int j = 0; j < slices; j++)
            {
                int a0 = i * ring + j;
                int a1 = a0 + 1;
                int b0 = a0 + ring;
                int b1 = b0 + 1;
                mesh.TriangleIndices.Add(a0);
                mesh.TriangleIndices.Add(a1);
                mesh.TriangleIndices.Add(b0);
                mesh.TriangleIndices.Add(a1);
                mesh.TriangleIndices.Add(b1);
                mesh.TriangleIndices.Add(b0);
            }
        }

        mesh.Freeze();
        return mesh;
    }

    /// <summary>
    /// Flat ring in the XZ plane with normals pointing up. Vertices come in inner/outer pairs
    /// around the circle, and the last pair repeats the first to close the loop with a texture
    /// seam.
    /// </summary>
    private static MeshGeometry3D BuildAnnulusMesh(double innerR, double outerR, int segments)
    {
        var mesh = new MeshGeometry3D();
        var outN = new Vector3D(0, 1, 0);
        for (int s = 0; s <= segments; s++)
        {
            double t = s / (double)segments;
            double a = t * Math.PI * 2;
            double ca = Math.Cos(a);
            double sa = Math.Sin(a);
            mesh.Positions.Add(new Point3D(ca * innerR, 0, sa * innerR));
            mesh.Normals.Add(outN);
            mesh.TextureCoordinates.Add(new Point(t, 0));
            mesh.Positions.Add(new Point3D(ca * outerR, 0, sa * outerR));
            mesh.Normals.Add(outN);
            mesh.TextureCoordinates.Add(new Point(t, 1));
        }

        // Each segment joins the pair at 2s with the next pair at 2s+2 using two triangles.
        for (int s = 0; s < segments; s++)
        {
            int i0 = s * 2;
            mesh.TriangleIndices.Add(i0);
            mesh.TriangleIndices.Add(i0 + 2);
            mesh.TriangleIndices.Add(i0 + 1);
            mesh.TriangleIndices.Add(i0 + 1);
            mesh.TriangleIndices.Add(i0 + 2);
            mesh.TriangleIndices.Add(i0 + 3);
        }

        mesh.Freeze();
        return mesh;
    }

    /// <summary>
    /// Eight-sided spindle: apex points at ±0.62 and a rim band of radius 1 between y = ±0.2.
    /// </summary>
    private static MeshGeometry3D BuildOctagonalStationMesh()
    {
        var mesh = new MeshGeometry3D();
        var top = new Point3D(0, 0.62, 0);
        var bot = new Point3D(0, -0.62, 0);
        // Each sector adds four triangles (top cap, two side halves and bottom cap), so the mesh
        // has 32 triangles in all.
        for (int s = 0; s < 8; s++)
        {
            double a0 = s * Math.PI * 2 / 8.0;
            double a1 = (s + 1) * Math.PI * 2 / 8.0;
            var t0 = new Point3D(Math.Cos(a0) * 1.0, 0.2, Math.Sin(a0) * 1.0);
            var t1 = new Point3D(Math.Cos(a1) * 1.0, 0.2, Math.Sin(a1) * 1.0);
            var b0 = new Point3D(Math.Cos(a0) * 1.0, -0.2, Math.Sin(a0) * 1.0);
            var b1 = new Point3D(Math.Cos(a1) * 1.0, -0.2, Math.Sin(a1) * 1.0);
            // Each triangle has its own three vertices with one shared face normal, which gives
            // hard faceted shading instead of smooth shading.
            AddFlatTriangle(mesh, top, t1, t0);
            AddFlatTriangle(mesh, t0, t1, b0);
            AddFlatTriangle(mesh, t1, b1, b0);
            AddFlatTriangle(mesh, bot, b0, b1);
        }

        mesh.Freeze();
        return mesh;
    }

    /// <summary>
    /// Torus lying in the XZ plane: majorR is the ring radius and minorR the tube radius. The grid
    /// and indexing are the same as BuildUvSphere, with u around the ring and v around the tube.
    /// </summary>
    private static MeshGeometry3D BuildTorusMesh(double majorR, double minorR, int majorSegs, int minorSegs)
    {
        var mesh = new MeshGeometry3D();
        for (int i = 0; i <= majorSegs; i++)
        {
            double u = i / (double)majorSegs;
            double ux = u * Math.PI * 2;
            double cx = Math.Cos(ux);
            double sx = Math.Sin(ux);
            for (int j = 0; j <= minorSegs; j++)
            {
                double v = j / (double)minorSegs;
                double vx = v * Math.PI * 2;
                double cv = Math.Cos(vx);
                double sv = Math.Sin(vx);
                // Distance of this tube point from the Y axis.
                double r = majorR + minorR * cv;
                double px = r * cx;
                double py = minorR * sv;
                double pz = r * sx;
                // The normal points from the tube's centre line to the surface point; it is
                // already unit length because cv² + sv² = 1.
                double nx = cv * cx;
                double ny = sv;
                double nz = cv * sx;
                mesh.Positions.Add(new Point3D(px, py, pz));
                mesh.Normals.Add(new Vector3D(nx, ny, nz));
                mesh.TextureCoordinates.Add(new Point(u, v));
            }
        }

        int ring = minorSegs + 1;
        for (int i = 0; i < majorSegs; i++)
        {
            for (int j = 0; j < minorSegs; j++)
            {
                int a0 = i * ring + j;
                int a1 = a0 + 1;
                int b0 = a0 + ring;
                int b1 = b0 + 1;
                mesh.TriangleIndices.Add(a0);
                mesh.TriangleIndices.Add(a1);
                mesh.TriangleIndices.Add(b0);
                mesh.TriangleIndices.Add(a1);
                mesh.TriangleIndices.Add(b1);
                mesh.TriangleIndices.Add(b0);
            }
        }

        mesh.Freeze();
        return mesh;
    }

    /// <summary>
    /// Appends a triangle with its own vertices. The normal comes from (p1-p0)×(p2-p0), so the
    /// vertex order sets which way the face points.
    /// </summary>
    private static void AddFlatTriangle(MeshGeometry3D mesh, Point3D p0, Point3D p1, Point3D p2)
    {
        var n = Vector3D.CrossProduct(p1 - p0, p2 - p0);
        // A degenerate triangle keeps its zero normal, since normalizing it would divide by a zero
        // length.
        if (n.LengthSquared > 1e-12)
        {
            n.Normalize();
        }

        // The new indices start at the current vertex count, so they point at the three positions
        // added next.
        int baseIndex = mesh.Positions.Count;
        mesh.Positions.Add(p0);
        mesh.Positions.Add(p1);
        mesh.Positions.Add(p2);
        mesh.Normals.Add(n);
        mesh.Normals.Add(n);
        mesh.Normals.Add(n);
        mesh.TriangleIndices.Add(baseIndex);
        mesh.TriangleIndices.Add(baseIndex + 1);
        mesh.TriangleIndices.Add(baseIndex + 2);
    }
}
