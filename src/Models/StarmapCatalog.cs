/*
 * Holds a built-in catalog of three star systems and maps location names from the game log onto
 * its nodes. The static constructor builds preset gigametre coordinates first, then each system
 * (FromWorld projects presets to pixels; OffsetFrom and AddSurfaceRing place children around a
 * parent), then indexes nodes by id and registers names and Bind aliases into an exact table and a
 * priority-sorted whole-word list. Resolve tries those tables through ResolveCore, then walks a
 * separately loaded location directory's parent chain back into ResolveCore. Distance,
 * quantum-travel ETA and label helpers sit alongside, and drive profiles and the directory can be
 * replaced at runtime, each announced by an event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace dorvonix.Models;

/// <summary>Static starmap data and renderer-bound XY bundles for each known system.</summary>
public static partial class StarmapCatalog {
    /// <summary>
    /// Canvas size in virtual pixels; CenterX and CenterY (500, 340) are where each system's star
    /// is drawn and the origin that FromWorld projects gigametre coordinates from.
    /// </summary>
    public const double CanvasWidth = 1000;
    public const double CanvasHeight = 680;
    public const double CenterX = CanvasWidth / 2;
    public const double CenterY = CanvasHeight / 2;
    /// <summary>
    /// Per-system pixels per gigametre used by FromWorld and the radius properties below. For
    /// example Hurston's preset X of 12.85 Gm times 8.15 puts it about 104.7 px right of centre.
    /// </summary>
    public const double StantonPxPerGm = 8.15;
    public const double PyroPxPerGm = 6.1;
    public const double NyxPxPerGm = 9.0;

    /// <summary>
    /// Node lookup by id, case-insensitive; filled in the static constructor before any Bind call,
    /// since Bind skips ids it cannot find here.
    /// </summary>
    private static readonly Dictionary<string, StarmapNode> NodesById;
    /// <summary>
    /// Normalized alias key to node. The first registration of a key wins, so node names,
    /// registered before the Bind aliases, shadow any later alias with the same key.
    /// </summary>
    private static readonly Dictionary<string, StarmapNode> ExactAliases;
    /// <summary>
    /// Every alias key paired with its node, duplicates included and stars excluded; sorted once
    /// after registration by body-kind priority, then longest key first, and scanned in that order
    /// by ResolveCore.
    /// </summary>
    private static readonly List<(string Key, StarmapNode Node)> WholeWordAliases;
    /// <summary>
    /// Preset positions in gigametres relative to the system star, keyed by node id; built first in
    /// the static constructor because FromWorld reads it while the systems are built.
    /// </summary>
    private static readonly Dictionary<string, (double X, double Y, double Z)> RealWorldCoordsGm;
    /// <summary>
    /// Game-data location directory keyed by normalized name. It starts empty and is replaced as a
    /// whole by ApplyLocationDirectory; volatile so a reader on another thread sees the newly
    /// published dictionary reference.
    /// </summary>
    private static volatile Dictionary<string, StarmapDirectoryEntry> _directory;

    /// <summary>
    /// Ring radii in pixels: 23.8 Gm at Stanton's scale gives about 194 px; 15 and 43.6 Gm at Nyx's
    /// scale give 135 and 392.4 px, the same radii the Nyx presets use through PolarGm for the
    /// Glaciem and Keeger stations.
    /// </summary>
    public static double AaronHaloRadiusPx => 23.8 * StantonPxPerGm;
    public static double GlaciemRingRadiusPx => 15.0 * NyxPxPerGm;
    public static double KeegerBeltRadiusPx => 43.6 * NyxPxPerGm;

    /// <summary>Pixels per gigametre for a system's canvas layout.</summary>
    public static double GetSystemPxPerGm(string systemId) {
        // Matching is case-insensitive through the upper-cased switch; any id other than PYRO or
        // NYX, including STANTON and unknown ids, gets the Stanton scale.
        return systemId.ToUpperInvariant() switch {
            "PYRO" => PyroPxPerGm,
            "NYX" => NyxPxPerGm,
            _ => StantonPxPerGm,
        };
    }

    /// <summary>
    /// Systems registered for map rendering and travel resolution.
    /// Coordinates are virtual canvas units, not gigametres of real space — only relative positions matter.
    /// </summary>
    public static IReadOnlyList<StarmapSystem> Systems { get; }

    /// <summary>
    /// Known Quantumdrive SKUs and their published linear-motion envelopes.
    /// These are nominal drive maxima — Star Citizen's QT ETA UI reports a shorter, distance-
    /// dependent time that doesn't map cleanly to these physical limits alone.
    /// </summary>
    public static IReadOnlyList<StarmapQtDriveProfile> QtDriveProfiles {
        // Returns the current list reference under the lock. ApplyLiveQtDrives never mutates a
        // published list but swaps in a new one, so a caller can keep iterating the returned list
        // while an update happens.
        get {
            lock (QtDriveSync) {
                return _qtDriveProfiles;
            }
        }
    }

    /// <summary>Raised when live drive data from the game log replaces the built-in defaults.</summary>
    public static event Action? QtDrivesUpdated;

    /// <summary>
    /// Replaces matching entries in QtDriveProfiles' built-in defaults (same Id) with
    /// values observed live in the game log. Profiles with no matching live data keep their
    /// compiled-in defaults; a live profile with no matching built-in entry is ignored
    /// (there's no established sort order for unknown drive types).
    /// </summary>
    public static void ApplyLiveQtDrives(IReadOnlyList<StarmapQtDriveProfile> liveDrives, string? gameVersion) {
        // An empty live list is a no-op: the defaults, the source label and subscribers are left
        // untouched.
        if (liveDrives.Count == 0) {
            return;
        }

        lock (QtDriveSync) {
            // Case-insensitive id index of the live data. ToDictionary throws on duplicate keys,
            // so two live entries whose ids differ only by case cannot both be passed in.
            var liveById = liveDrives.ToDictionary(d => d.Id, StringComparer.OrdinalIgnoreCase);
            // Builds a fresh list in the built-in order, one slot per existing profile, taking the
            // live profile wherever its id matches. The FLEET RANGE entry keeps its place unless a
            // live entry also carries the id range.
            var updated = new List<StarmapQtDriveProfile>(_qtDriveProfiles.Count);
            foreach (StarmapQtDriveProfile builtIn in _qtDriveProfiles) {
                updated.Add(liveById.TryGetValue(builtIn.Id, out StarmapQtDriveProfile? live) ? live : builtIn);
            }

            // The swap happens inside the lock, so QtDriveProfiles readers get either the whole
            // old list or the whole new one.
            _qtDriveProfiles = updated;
            // A non-blank gameVersion is appended in parentheses after LIVE SYNCED; null or
            // whitespace leaves the label bare.
            QtDrivesSourceLabel = string.IsNullOrWhiteSpace(gameVersion)
                ? "LIVE SYNCED"
                : $"LIVE SYNCED ({gameVersion})";
        }

        // Raised after the lock is released and the new list is in place, so handlers reading
        // QtDriveProfiles see the updated entries.
        QtDrivesUpdated?.Invoke();
    }

    /// <summary>
    /// True 3D centre-to-centre distance in gigametres, measured between the world
    /// coordinates returned by <see cref="GetWorldCoordsGm"/>.
    /// </summary>
    public static double DistanceGm(StarmapNode a, StarmapNode b) {
        (double ax, double ay, double az) = GetWorldCoordsGm(a);
        (double bx, double by, double bz) = GetWorldCoordsGm(b);

        // Straight-line distance over all three axes. Example: Hurston (12.85, 0, 0) to Crusader
        // (-18.962, -2.665, 0) gives deltas of -31.812 and -2.665 and a distance of about 31.92
        // Gm.
        double deltaX = bx - ax;
        double deltaY = by - ay;
        double deltaZ = bz - az;
        return Math.Sqrt(deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ);
    }

    /// <summary>
    /// Position of a body in gigametres relative to its system's star: preset coordinates when
    /// known, otherwise a small offset from its parent body, otherwise derived from its canvas placement.
    /// </summary>
    public static (double XGm, double YGm, double ZGm) GetWorldCoordsGm(StarmapNode node) {
        // Ids with a preset return it unchanged, whatever their parent or canvas position.
        if (RealWorldCoordsGm.TryGetValue(node.Id, out (double X, double Y, double Z) preset)) {
            return preset;
        }

        // Nodes placed by OffsetFrom or AddSurfaceRing have no preset, so their position is built
        // from the parent's world position, recursing up the chain; SP KAREAH, for example,
        // resolves through CELLIN to CRUSADER's preset.
        if (!string.IsNullOrEmpty(node.ParentId) && NodesById.TryGetValue(node.ParentId, out StarmapNode? parent)) {
            (double pxGm, double pyGm, double pzGm) = GetWorldCoordsGm(parent);
            // The direction comes from the canvas offset to the parent; if the node sits within
            // 0.01 px of its parent, the direction falls back to +X so the division is never by a
            // near-zero length.
            double offsetX = node.X - parent.X;
            double offsetY = node.Y - parent.Y;
            double offsetLen = Math.Sqrt(offsetX * offsetX + offsetY * offsetY);
            double dirX = offsetLen > 0.01 ? offsetX / offsetLen : 1.0;
            double dirY = offsetLen > 0.01 ? offsetY / offsetLen : 0.0;
            // Distance from the parent depends only on body kind, not on the canvas offset.
            // Example: CELLIN is drawn 30 px right and 18 px down from CRUSADER, about 35 px away,
            // so the unit direction is about (0.857, -0.514) and the moon lands about 0.047 Gm
            // along X and -0.028 Gm along Y from the planet.
            double offGm = node.Kind switch {
                StarmapBodyKind.Moon => 0.055,
                StarmapBodyKind.Station => 0.0018,
                StarmapBodyKind.SurfacePoi => 0.0007,
                _ => 0.01,
            };
            // Z is inherited from the parent unchanged, so offset bodies stay in their parent's
            // plane.
            return (pxGm + dirX * offGm, pyGm + dirY * offGm, pzGm);
        }

        // Last resort for nodes with neither a preset nor a known parent: the canvas position is
        // scaled back into gigametres using a per-system radius.
        double systemRadiusGm = node.SystemId.ToUpperInvariant() switch {
            "PYRO" => 68.5,
            "NYX" => 48.0,
            _ => 44.0,
        };
        // Canvas Y grows downward, so Y is flipped. Example in Stanton: a node at X 935 gives (935
        // - 500) / 435 × 44 = 44 Gm, and one at Y 26.8 gives (340 - 26.8) / 313.2 × 44 = 44 Gm. Z
        // is 0 on this path.
        double xGm = (node.X - CenterX) / 435.0 * systemRadiusGm;
        double yGm = (CenterY - node.Y) / 313.2 * systemRadiusGm;
        return (xGm, yGm, 0);
    }

    /// <summary>
    /// Estimated in-game Quantum Travel time in seconds for a drive profile: spool time plus a
    /// symmetric accelerate/cruise/decelerate flight.
    /// </summary>
    public static int EstimateQtSeconds(double distanceGm, StarmapQtDriveProfile drive) {
        // Multiplying by CanvasWidth (1000) converts gigametres to megametres; the 0.05 Mm floor
        // keeps a zero distance from producing a zero flight time.
        double distMm = Math.Max(distanceGm * CanvasWidth, 0.05);
        double v = drive.MaxSpeedMmPerSec;
        // The two acceleration stages are averaged into one constant acceleration. The model needs
        // a positive speed and acceleration; FormatQtEta never passes the fleet-range entry, whose
        // figures are all zero.
        double a = (drive.Stage1AccelMmPerSec2 + drive.Stage2AccelMmPerSec2) * 0.5;

        // tAccel is the time to reach top speed; sAccel = v × tAccel = v² / a is the combined
        // distance of a full acceleration plus a full deceleration.
        double tAccel = v / a;
        double sAccel = v * tAccel;

        double tFlight;
        // Short hops never reach top speed: half the distance is spent accelerating and half
        // decelerating, giving 2 × sqrt(d / a). At d = sAccel both branches give 2 × tAccel, so
        // the time is continuous across the switch.
        if (distMm <= sAccel) {
            tFlight = 2.0 * Math.Sqrt(distMm / a);
        } else {
            // Worked example with speed 200 Mm/s, accelerations 4 and 6 (a = 5) and a 5 s spool:
            // tAccel 40 s, sAccel 8000 Mm. At 10 Gm (10000 Mm) the cruise is 2000 Mm, flight 80 +
            // 10 = 90 s, result 95 s; at 2 Gm the short branch gives 2 × sqrt(400) = 40 s, result
            // 45 s.
            double cruiseMm = distMm - sAccel;
            tFlight = 2.0 * tAccel + cruiseMm / v;
        }

        // Spool time is added once and the sum rounded with Math.Round's default banker's
        // rounding, so 92.5 becomes 92.
        return (int)Math.Round(drive.SpoolSeconds + tFlight);
    }

    /// <summary>
    /// A fleet-range profile expands into the span of ETAs over every physical drive in the current
    /// list, such as "1m 10s–4m 05s", or a single duration when all drives agree; any other profile
    /// gets its own single estimate.
    /// </summary>
    public static string FormatQtEta(double distanceGm, StarmapQtDriveProfile drive) {
        if (drive.IsFleetRange) {
            // Reads the list once, under QtDriveSync, so a concurrent ApplyLiveQtDrives cannot
            // change the set of drives mid-loop.
            IReadOnlyList<StarmapQtDriveProfile> physicalDrives = QtDriveProfiles;
            int min = int.MaxValue;
            int max = 0;
            foreach (StarmapQtDriveProfile physical in physicalDrives) {
                if (physical.IsFleetRange) continue;
                int eta = EstimateQtSeconds(distanceGm, physical);
                if (eta < min) min = eta;
                if (eta > max) max = eta;
            }

            // With no physical drives in the list, min keeps its sentinel and the label is an em
            // dash.
            if (min == int.MaxValue) return "—";
            return min == max ? FormatDuration(min) : $"{FormatDuration(min)}–{FormatDuration(max)}";
        }

        int sec = EstimateQtSeconds(distanceGm, drive);
        return FormatDuration(sec);
    }

    /// <summary>Short distance label in gigametres, megametres or kilometres.</summary>
    public static string FormatDistance(double distanceGm) {
        // Unit choice by size: 23.4 Gm stays "23.4 Gm", 0.25 Gm becomes "250.0 Mm", and 0.0007 Gm
        // (0.7 Mm) falls through to "700 km". The invariant culture keeps the decimal separator a
        // period whatever the user's locale.
        if (distanceGm >= 1.0) {
            return string.Create(CultureInfo.InvariantCulture, $"{distanceGm:0.0} Gm");
        }

        double mm = distanceGm * CanvasWidth;
        if (mm >= 1.0) {
            return string.Create(CultureInfo.InvariantCulture, $"{mm:0.0} Mm");
        }

        double km = distanceGm * 1_000_000.0;
        return string.Create(CultureInfo.InvariantCulture, $"{km:0} km");
    }

    /// <summary>
    /// Under a minute prints bare seconds (45 gives "45s"); otherwise minutes and zero-padded
    /// seconds (95 gives "1m 35s", 605 gives "10m 05s"). There is no hour unit, so long trips stay
    /// in minutes.
    /// </summary>
    private static string FormatDuration(int totalSeconds) {
        if (totalSeconds < 60) {
            return $"{totalSeconds}s";
        }

        int m = totalSeconds / 60;
        int s = totalSeconds % 60;
        return $"{m}m {s:00}s";
    }

    /// <summary>
    /// Builds the preset table. Planet coordinates are named locals so that Lagrange points and
    /// nearby stations can be derived from them with ScaleBy and RotateDeg, and Nyx positions come
    /// from PolarGm, all in the XY plane with Z at 0.
    /// </summary>
    private static Dictionary<string, (double X, double Y, double Z)> BuildRealWorldCoords() {
        (double X, double Y, double Z) hurston = (12.85, 0, 0);
        (double X, double Y, double Z) crusader = (-18.962, -2.665, 0);
        (double X, double Y, double Z) arccorp = (18.588, -22.152, 0);
        (double X, double Y, double Z) microtech = (22.462, 37.186, 0);
        (double X, double Y, double Z) pyroI = (-5.2, -5, 0);
        (double X, double Y, double Z) monox = (6.06, -8.73, 0);
        (double X, double Y, double Z) bloom = (-16.1, 6.56, 0);
        (double X, double Y, double Z) pyroIV = (18.2, 16.4, 0);
        (double X, double Y, double Z) pyroV = (-34.8, -26.8, 0);
        (double X, double Y, double Z) terminus = (-34, 55, 0);
        (double X, double Y, double Z) nyxI = (-5.8, -5.2, 0);
        (double X, double Y, double Z) nyxII = (-10.1, 5.4, 0);
        (double X, double Y, double Z) delamar = (13.7, -6.1, 0);
        (double X, double Y, double Z) nyxIII = (26.5, 17.9, 0);

        // Case-insensitive keys, matching NodesById, so lookups by node id work whatever the
        // caller's casing.
        return new Dictionary<string, (double X, double Y, double Z)>(StringComparer.OrdinalIgnoreCase) {
            // Each star sits at the origin of its own system. Derived entries: hur-l1 is Hurston's
            // vector scaled by 0.9, (11.565, 0); hur-l3, scaled by -1, sits opposite the star at
            // (-12.85, 0); hur-l4 is Hurston rotated +60° to about (6.425, 11.128).
            ["stanton-star"] = (0, 0, 0),
            ["hurston"] = hurston,
            ["crusader"] = crusader,
            ["arccorp"] = arccorp,
            ["microtech"] = microtech,
            ["hur-l1"] = ScaleBy(hurston, 0.9),
            ["hur-l2"] = ScaleBy(hurston, 1.1),
            ["hur-l3"] = ScaleBy(hurston, -1),
            ["hur-l4"] = RotateDeg(hurston, 60),
            ["hur-l5"] = RotateDeg(hurston, -60),
            ["cru-l1"] = ScaleBy(crusader, 0.9),
            ["cru-l4"] = RotateDeg(crusader, 60),
            ["cru-l5"] = RotateDeg(crusader, -60),
            ["arc-l1"] = ScaleBy(arccorp, 0.9),
            ["arc-l2"] = ScaleBy(arccorp, 1.1),
            ["arc-l3"] = ScaleBy(arccorp, -1),
            ["arc-l4"] = RotateDeg(arccorp, 60),
            ["arc-l5"] = RotateDeg(arccorp, -60),
            ["mic-l1"] = ScaleBy(microtech, 0.9),
            ["mic-l2"] = ScaleBy(microtech, 1.1),
            ["mic-l3"] = ScaleBy(microtech, -1),
            ["mic-l4"] = RotateDeg(microtech, 60),
            ["mic-l5"] = RotateDeg(microtech, -60),
            ["wikelo-dasi"] = (-8.4, 15.2, 0),
            ["wikelo-kinga"] = (-16.8, -22.5, 0),
            ["wikelo-selo"] = (-27.4, 14.8, 0),
            ["stanton-pyro-jp"] = (-0.4, -44.2, 0),
            ["stanton-terra-jp"] = (53.2, -2.6, 0),
            ["stanton-nyx-jp"] = (-46.4, 16.2, 0),

            ["pyro-star"] = (0, 0, 0),
            ["pyro-i"] = pyroI,
            ["monox"] = monox,
            ["bloom"] = bloom,
            ["pyro-iv"] = pyroIV,
            ["pyro-v"] = pyroV,
            ["terminus"] = terminus,
            ["starlight"] = ScaleBy(bloom, 0.88),
            ["patch-city"] = ScaleBy(bloom, -1),
            ["pyro-p1-l4"] = RotateDeg(pyroI, 60),
            ["pyro-p3-l2"] = ScaleBy(bloom, 1.12),
            ["pyro-p6-l1"] = ScaleBy(terminus, 0.9),
            ["gaslight"] = ScaleBy(pyroV, 1.1),
            ["rods-fuel"] = RotateDeg(pyroV, 60),
            ["rats-nest"] = RotateDeg(pyroV, -60),
            ["endgame"] = ScaleBy(terminus, -1),
            ["dudley-daughters"] = RotateDeg(terminus, 60),
            ["megumi-refueling"] = RotateDeg(terminus, -60),
            ["pyam-1-2"] = ScaleBy(pyroI, 1.14),
            ["pyam-1-3"] = ScaleBy(pyroI, -1),
            ["pyam-1-5"] = RotateDeg(pyroI, -60),
            ["pyam-2-3"] = ScaleBy(monox, -1),
            ["pyam-3-5"] = RotateDeg(bloom, -60),
            ["pyam-5-1"] = ScaleBy(pyroV, 0.9),
            ["pyam-5-3"] = ScaleBy(pyroV, -1),
            ["pyam-6-2"] = ScaleBy(terminus, 1.1),
            ["pyam-exhang-0-1"] = (11.8, -14.2, 0),
            ["pyam-supvisr-3-4"] = RotateDeg(bloom, 18),
            ["pyam-supvisr-3-5"] = RotateDeg(bloom, -18),
            ["akiro-cluster"] = (-6.8, 22.4, 0),
            ["pyro-stanton-jp"] = (42, 23, 0),
            ["pyro-nyx-jp"] = (-56.2, 26.1, 0),

            ["nyx-star"] = (0, 0, 0),
            ["nyx-i"] = nyxI,
            ["nyx-ii"] = nyxII,
            ["delamar"] = delamar,
            ["nyx-iii"] = nyxIII,
            ["nyx-pss-alpha"] = PolarGm(19.5, 62),
            ["nyx-pss-delta"] = PolarGm(24, -76),
            ["nyx-pss-lambda"] = PolarGm(25.5, 142),
            ["nyx-pss-theta"] = PolarGm(36, -132),
            ["glaciem-alpha"] = PolarGm(15, 38),
            ["glaciem-bravo"] = PolarGm(15, -52),
            ["glaciem-charlie"] = PolarGm(15, 118),
            ["glaciem-001"] = PolarGm(15, -148),
            ["qv-brk-127"] = PolarGm(15, -96),
            ["qv-brk-204"] = PolarGm(15, 168),
            ["qv-brk-320"] = PolarGm(15, 76),
            ["keeger-belt"] = PolarGm(43.6, -98),
            ["qv-brk-425"] = PolarGm(43.6, -34),
            ["qv-brk-546"] = PolarGm(43.6, 134),
            ["nyx-stanton-jp"] = PolarGm(48, 160),
            ["nyx-pyro-jp"] = PolarGm(48, -148),
            ["nyx-castra-jp"] = PolarGm(48, -20),
            ["nyx-bremen-jp"] = PolarGm(48, -75),
            ["nyx-odin-jp"] = PolarGm(48, 32),
            ["nyx-tohil-jp"] = PolarGm(48, 88),
            ["nyx-virgil-jp"] = PolarGm(48, 125)
        };
    }

    /// <summary>
    /// Guards reads and replacement of _qtDriveProfiles. As a field initializer it exists before
    /// the static constructor body runs.
    /// </summary>
    private static readonly object QtDriveSync = new();

    /// <summary>
    /// Built-in drive defaults in display order; ApplyLiveQtDrives keeps this order and only swaps
    /// entries by id. The last entry is the fleet-range placeholder with all-zero figures, which
    /// FormatQtEta expands instead of estimating.
    /// </summary>
    private static IReadOnlyList<StarmapQtDriveProfile> _qtDriveProfiles = [
        new("s2-mil", "S2 MIL (XL-1)", 264.2, 8.6, 11.7, 5.4),
        new("s1-mil", "S1 MIL (VK-00)", 283.0, 2.5, 10.5, 4.0),
        new("s1-civ", "S1 CIV (ATLAS)", 152.0, 2.2, 8.2, 4.5),
        new("s2-civ", "S2 CIV (HEMERA)", 155.0, 2.4, 8.5, 5.5),
        new("s3-mil", "S3 MIL (TS-2)", 395.0, 5.2, 13.0, 6.5),
        new("s3-ind", "S3 IND (AGNI)", 585.7, 4.7, 6.0, 8.5),
        new("range", "FLEET RANGE", 0.0, 0.0, 0.0, 0.0, IsFleetRange: true)
    ];

    /// <summary>
    /// Tells the UI whether the drive figures are the compiled defaults or were replaced from live
    /// data; set only by ApplyLiveQtDrives.
    /// </summary>
    public static string QtDrivesSourceLabel { get; private set; } = "BUILT-IN DEFAULTS";

    /// <summary>
    /// Order matters throughout: coordinates before systems, systems before node indexing, node
    /// indexing before aliases, and all aliases before the sort.
    /// </summary>
    static StarmapCatalog() {
        // FromWorld reads RealWorldCoordsGm, so it must exist before any Build call; an id missing
        // from it would place its node on the star.
        RealWorldCoordsGm = BuildRealWorldCoords();

        var stanton = BuildStanton();
        var pyro = BuildPyro();
        var nyx = BuildNyx();
        // Stanton first makes it the GetSystem fallback and gives its node names first claim on
        // any shared key; "PYRO GATEWAY" resolves exactly to Stanton's jump point rather than
        // Nyx's.
        Systems = [stanton, pyro, nyx];

        // Starts empty, so DirectoryCount is 0 and ResolveViaDirectory returns null until
        // ApplyLocationDirectory runs.
        _directory = new Dictionary<string, StarmapDirectoryEntry>(StringComparer.Ordinal);

        NodesById = new Dictionary<string, StarmapNode>(StringComparer.OrdinalIgnoreCase);
        ExactAliases = new Dictionary<string, StarmapNode>(StringComparer.OrdinalIgnoreCase);
        WholeWordAliases = [];

        // Node names are registered before any Bind alias. Because ExactAliases keeps the first
        // key, "AREA18", "LORVILLE" and "JUMPTOWN" resolve exactly to their surface points, not to
        // the planet or moon that Bind also lists them under.
        foreach (StarmapSystem system in Systems) {
            foreach (StarmapNode node in system.Nodes) {
                // Indexer assignment: a repeated id would keep the last node, unlike alias keys,
                // which keep the first.
                NodesById[node.Id] = node;
                RegisterAlias(node.Name, node);
            }
        }

        // Bind looks nodes up in NodesById, so these calls have to follow the loop above.
        RegisterStantonAliases();
        RegisterPyroAliases();
        RegisterNyxAliases();

        // Priority sort: Station first, then JumpPoint, SurfacePoi, Moon, Planet; within a kind,
        // longer keys first so a fuller phrase beats a shorter one it contains. Keys of equal kind
        // and length have no defined order, since List.Sort is not stable.
        WholeWordAliases.Sort((a, b) => {
            int orderCompare = WholeWordMatchOrder(a.Node.Kind).CompareTo(WholeWordMatchOrder(b.Node.Kind));
            return orderCompare != 0 ? orderCompare : b.Key.Length.CompareTo(a.Key.Length);
        });
    }

    /// <summary>
    /// Case-insensitive id match; an unknown id returns Systems[0], Stanton, rather than null.
    /// </summary>
    public static StarmapSystem GetSystem(string systemId) {
        return Systems.FirstOrDefault(s => s.Id.Equals(systemId, StringComparison.OrdinalIgnoreCase)) ?? Systems[0];
    }

    /// <summary>
    /// Blank ids return null before any lookup.
    /// </summary>
    public static StarmapNode? GetNodeById(string nodeId) {
        if (string.IsNullOrWhiteSpace(nodeId)) {
            return null;
        }

        // Ids may carry an "@..." scope suffix; fall back to the part before it.
        string key = nodeId.Trim();
        if (NodesById.TryGetValue(key, out StarmapNode? scopedNode)) {
            return scopedNode;
        }

        // An '@' at position 0 leaves no prefix to look up, so such ids return null. Example:
        // "tressler@abc" misses as a whole and then finds "tressler".
        int atIndex = key.IndexOf('@');
        return atIndex > 0 && NodesById.TryGetValue(key[..atIndex], out StarmapNode? globalNode)
            ? globalNode
            : null;
    }

    /// <summary>
    /// Picks the first node in the current system's list that is a jump point and whose display
    /// name contains the target system id, case-insensitively; null when none does.
    /// </summary>
    public static StarmapNode? GetJumpPointForTargetSystem(string currentSystemId, string targetSystemId) {
        StarmapSystem currentSystem = GetSystem(currentSystemId);
        // Example: from Nyx toward "pyro", the key "PYRO" matches the node named "PYRO GATEWAY".
        // An unknown current system id searches Stanton through GetSystem's fallback.
        string nameKey = targetSystemId.ToUpperInvariant();
        return currentSystem.Nodes.FirstOrDefault(n =>
            n.Kind == StarmapBodyKind.JumpPoint &&
            n.Name.Contains(nameKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Resolves a free-form location name from the game log (e.g. <c>[Notice] Quantum Target Selected - Destination: Port Tressler</c>)
    /// to a starmap node. Returns <c>null</c> when the location is unknown or too ambiguous to match.
    /// </summary>
    public static StarmapResolution? Resolve(string rawLocation) {
        // The built-in alias tables are tried first, so directory data never overrides a direct
        // match.
        StarmapResolution? direct = ResolveCore(rawLocation);
        // Any direct hit, or blank input, ends here; the DEPARTED handling below repeats
        // ResolveCore's so the directory sees the same bare name.
        if (direct is not null || string.IsNullOrWhiteSpace(rawLocation)) {
            return direct;
        }

        string name = rawLocation.Trim();
        // "DEPARTED " is 9 characters including the space; the flag is carried into the result.
        bool isDeparted = name.StartsWith("DEPARTED ", StringComparison.OrdinalIgnoreCase);
        if (isDeparted) {
            name = name[9..].Trim();
        }

        // The directory path needs at least 3 characters, one more than ResolveCore, matching the
        // 3-character minimum for directory keys.
        if (name.Length < 3) {
            return null;
        }

        return ResolveViaDirectory(name, isDeparted, rawLocation.Trim());
    }

    /// <summary>
    /// Matching runs in three stages of decreasing strictness: exact alias, exact alias after
    /// stripping a trailing qualifier, then whole-word containment in priority order. The fourth
    /// result argument is null on every return from here.
    /// </summary>
    private static StarmapResolution? ResolveCore(string rawLocation) {
        if (string.IsNullOrWhiteSpace(rawLocation)) {
            return null;
        }

        string name = rawLocation.Trim();
        bool isDeparted = false;

        if (name.StartsWith("DEPARTED ", StringComparison.OrdinalIgnoreCase)) {
            isDeparted = true;
            name = name[9..].Trim();
        }

        // One-character names are rejected before and after normalization, since punctuation-only
        // input such as "--" normalizes to an empty key.
        if (name.Length < 2) {
            return null;
        }

        string normalized = NormalizeKey(name);
        if (normalized.Length < 2) {
            return null;
        }

        if (ExactAliases.TryGetValue(normalized, out StarmapNode? exact)) {
            return new StarmapResolution(exact, isDeparted, rawLocation.Trim(), null);
        }

        // Example: "Port Tressler Station" normalizes to "PORT TRESSLER STATION", misses, and
        // strips to "PORT TRESSLER", the registered name of the station.
        string stripped = StripTrailingQualifiers(normalized);
        if (stripped.Length >= 2 && ExactAliases.TryGetValue(stripped, out StarmapNode? strippedMatch)) {
            return new StarmapResolution(strippedMatch, isDeparted, rawLocation.Trim(), null);
        }

        // Padding the text and each key with spaces turns substring search into whole-word search:
        // " YELA " will not match inside "YELAND". Because the list is sorted, the first hit is
        // the highest-priority kind: "DAYMAR COVALEX" yields the covalex-gundo station over the
        // DAYMAR moon.
        string padded = $" {normalized} ";
        foreach ((string key, StarmapNode node) in WholeWordAliases) {
            // Keys under 3 characters, such as "GH", only ever match exactly.
            if (key.Length < 3) {
                continue;
            }

            if (padded.Contains($" {key} ", StringComparison.Ordinal)) {
                return new StarmapResolution(node, isDeparted, rawLocation.Trim(), null);
            }
        }

        return null;
    }

    /// <summary>
    /// Builds a node from its preset gigametre coordinates, or (0, 0, 0) when the id has none,
    /// which draws it on the star. X is scaled outward from CenterX; Y is flipped for the downward
    /// canvas axis and compressed by 0.72. Example: Terminus at (-34, 55) in Pyro (6.1 px/Gm) lands
    /// at about (292.6, 98.4).
    /// </summary>
    private static StarmapNode FromWorld(
        string id,
        string systemId,
        string name,
        StarmapBodyKind kind,
        double visualRadius,
        string colorHex,
        string? parentId = null,
        string? subtitle = null) {

        (double realX, double realY, double realZ) = RealWorldCoordsGm.TryGetValue(id, out var c) ? c : (0, 0, 0);
        double scale = GetSystemPxPerGm(systemId);
        double pxX = CenterX + realX * scale;
        double pxY = CenterY - realY * scale * 0.72;
        // The orbit radius is the planar distance times the scale without the 0.72 factor; for
        // Hurston that is 12.85 × 8.15 ≈ 104.7 px. The Build methods pass the planets' values on
        // to their system.
        double orbitR = Math.Sqrt(realX * realX + realY * realY) * scale;

        return new StarmapNode(
            id,
            systemId,
            name,
            kind,
            pxX, pxY,
            orbitR,
            visualRadius,
            colorHex,
            parentId,
            subtitle,
            realX,
            realY,
            realZ);
    }

    /// <summary>
    /// Places a child at a fixed pixel offset from its parent, inheriting the parent's system and
    /// recording the parent id. Orbit radius and stored real coordinates are zero; GetWorldCoordsGm
    /// works out its position from the parent chain instead.
    /// </summary>
    private static StarmapNode OffsetFrom(
        StarmapNode parent,
        string id,
        string name,
        StarmapBodyKind kind,
        double dx,
        double dy,
        double visualRadius,
        string colorHex,
        string? subtitle = null) {
        return new StarmapNode(
            id,
            parent.SystemId,
            name,
            kind,
            parent.X + dx,
            parent.Y + dy,
            0,
            visualRadius,
            colorHex,
            parent.Id,
            subtitle,
            0,
            0,
            0);
    }

    /// <summary>
    /// Spreads surface points evenly around a parent on a pixel circle; an empty list adds nothing.
    /// Each point gets kind SurfacePoi, visual radius 2.0 and zero orbit radius and real
    /// coordinates.
    /// </summary>
    private static void AddSurfaceRing(List<StarmapNode> nodes, StarmapNode parent, double ringRadius, double startAngleDeg, params (string Id, string Name, string Color, string? Sub)[] pois) {
        if (pois.Length == 0) {
            return;
        }

        // Angles start at startAngleDeg and step by 360 / count. Hurston's 20 points step 18° from
        // -105°; the first lands at dx ≈ -4.27 and dy ≈ -15.94, just above and left of the planet,
        // because canvas Y grows downward and angles therefore advance clockwise on screen.
        double step = 360.0 / pois.Length;
        for (int i = 0; i < pois.Length; i++) {
            (string id, string name, string color, string? sub) = pois[i];
            double angle = (startAngleDeg + i * step) * Math.PI / 180.0;
            double dx = Math.Cos(angle) * ringRadius;
            double dy = Math.Sin(angle) * ringRadius;
            nodes.Add(new StarmapNode(
                id,
                parent.SystemId,
                name,
                StarmapBodyKind.SurfacePoi,
                parent.X + dx,
                parent.Y + dy,
                0,
                2.0,
                color,
                parent.Id,
                sub,
                0,
                0,
                0));
        }
    }

    /// <summary>
    /// Stanton: the star at canvas centre, four planets from presets, moons and orbital stations at
    /// pixel offsets, Lagrange stations, outlying stations and jump points from presets, then
    /// surface rings.
    /// </summary>
    private static StarmapSystem BuildStanton() {
        // The star is built directly at the canvas centre with zero real coordinates, matching its
        // (0, 0, 0) preset.
        var star = new StarmapNode("stanton-star", "STANTON", "STANTON", StarmapBodyKind.Star, CenterX, CenterY, 0, 14, "#FFD27D", null, "G-TYPE STAR", 0, 0, 0);
        StarmapNode hurston = FromWorld("hurston", "STANTON", "HURSTON", StarmapBodyKind.Planet, 10, "#C98A54", null, "LORVILLE");
        StarmapNode crusader = FromWorld("crusader", "STANTON", "CRUSADER", StarmapBodyKind.Planet, 12, "#D89A7C", null, "ORISON");
        StarmapNode arccorp = FromWorld("arccorp", "STANTON", "ARCCORP", StarmapBodyKind.Planet, 10, "#C8685A", null, "AREA18");
        StarmapNode microtech = FromWorld("microtech", "STANTON", "MICROTECH", StarmapBodyKind.Planet, 11, "#7CC8E8", null, "NEW BABBAGE");

        // Moons are kept in locals because stations and surface rings below are offset from them.
        StarmapNode cellin = OffsetFrom(crusader, "cellin", "CELLIN", StarmapBodyKind.Moon, 30, -18, 4.0, "#A7B2BA");
        StarmapNode daymar = OffsetFrom(crusader, "daymar", "DAYMAR", StarmapBodyKind.Moon, 34, 12, 4.5, "#D9B27C");
        StarmapNode yela = OffsetFrom(crusader, "yela", "YELA", StarmapBodyKind.Moon, -26, 22, 4.5, "#B7D5E5");
        StarmapNode arial = OffsetFrom(hurston, "arial", "ARIAL", StarmapBodyKind.Moon, -24, -20, 4.0, "#D0A06B");
        StarmapNode aberdeen = OffsetFrom(hurston, "aberdeen", "ABERDEEN", StarmapBodyKind.Moon, -28, 16, 4.0, "#C5B05A");
        StarmapNode magda = OffsetFrom(hurston, "magda", "MAGDA", StarmapBodyKind.Moon, 24, 18, 4.0, "#B88C7E");
        StarmapNode ita = OffsetFrom(hurston, "ita", "ITA", StarmapBodyKind.Moon, -4, 28, 4.0, "#9EA8A0");
        StarmapNode lyria = OffsetFrom(arccorp, "lyria", "LYRIA", StarmapBodyKind.Moon, -28, -14, 4.0, "#9CC8E0");
        StarmapNode wala = OffsetFrom(arccorp, "wala", "WALA", StarmapBodyKind.Moon, -24, 22, 4.0, "#9EB4A5");
        StarmapNode calliope = OffsetFrom(microtech, "calliope", "CALLIOPE", StarmapBodyKind.Moon, 28, -22, 4.0, "#98B8CC");
        StarmapNode clio = OffsetFrom(microtech, "clio", "CLIO", StarmapBodyKind.Moon, 32, 12, 4.0, "#88B0A8");
        StarmapNode euterpe = OffsetFrom(microtech, "euterpe", "EUTERPE", StarmapBodyKind.Moon, 10, 28, 4.0, "#A6C2D6");

        // Held in a local so INS JERICHO can be offset from it.
        var mic_l1 = FromWorld("mic-l1", "STANTON", "MIC-L1", StarmapBodyKind.Station, 3.4, "#5AD8E6", null, "SHALLOW FRONTIER");

        // List order is the order names are registered. Ring points are appended afterwards in
        // call order, so ABERDEEN's "OUTPOST 54" takes that exact key ahead of the MICROTECH
        // ring's point of the same name.
        var nodes = new List<StarmapNode> {
            star,
            hurston,
            OffsetFrom(hurston, "everus", "EVERUS HARBOR", StarmapBodyKind.Station, 24, -18, 4.5, "#6CF5A0"),
            arial,
            aberdeen,
            OffsetFrom(aberdeen, "ruptura-olp", "RUPTURA OLP", StarmapBodyKind.Station, -22, -12, 3.0, "#C688FF", "HATHOR LASER"),
            OffsetFrom(aberdeen, "vivere-olp", "VIVERE OLP", StarmapBodyKind.Station, -22, 14, 3.0, "#C688FF", "HATHOR LASER"),
            magda,
            ita,

            crusader,
            OffsetFrom(crusader, "seraphim", "SERAPHIM", StarmapBodyKind.Station, -26, -22, 4.5, "#6CF5A0"),
            OffsetFrom(crusader, "cry-astro-042", "CRY-ASTRO 042", StarmapBodyKind.Station, -30, 4, 3.0, "#5AD8E6", "SERVICE STATION"),
            OffsetFrom(crusader, "icc-probe-126", "ICC PROBE 126", StarmapBodyKind.Station, 4, -28, 2.8, "#9CC8E0", "RELAY PROBE"),
            cellin,
            OffsetFrom(cellin, "kareah", "SP KAREAH", StarmapBodyKind.Station, 22, -14, 3.4, "#FFB44C", "SECURITY POST"),
            daymar,
            OffsetFrom(daymar, "covalex-gundo", "COVALEX GUNDO", StarmapBodyKind.Station, 24, 14, 3.2, "#9CC8E0"),
            OffsetFrom(daymar, "attritus-olp", "ATTRITUS OLP", StarmapBodyKind.Station, 24, -10, 3.0, "#C688FF", "HATHOR LASER"),
            OffsetFrom(daymar, "lamina-olp", "LAMINA OLP", StarmapBodyKind.Station, -18, 16, 3.0, "#C688FF", "HATHOR LASER"),
            yela,
            OffsetFrom(yela, "grimhex", "GRIM HEX", StarmapBodyKind.Station, -26, 12, 4.5, "#FFB44C"),

            arccorp,
            OffsetFrom(arccorp, "baijini", "BAIJINI POINT", StarmapBodyKind.Station, 26, -18, 4.5, "#6CF5A0"),
            OffsetFrom(arccorp, "orbital-relay-ac421", "RELAY AC-421", StarmapBodyKind.Station, 28, 16, 2.8, "#9CC8E0", "ORBITAL RELAY"),
            lyria,
            wala,

            microtech,
            OffsetFrom(microtech, "tressler", "PORT TRESSLER", StarmapBodyKind.Station, -28, -22, 4.5, "#6CF5A0"),
            calliope,
            clio,
            euterpe,

            FromWorld("hur-l1", "STANTON", "HUR-L1", StarmapBodyKind.Station, 3.4, "#5AD8E6", null, "GREEN GLADE"),
            FromWorld("hur-l2", "STANTON", "HUR-L2", StarmapBodyKind.Station, 3.4, "#5AD8E6", null, "FAITHFUL DREAM"),
            FromWorld("hur-l3", "STANTON", "HUR-L3", StarmapBodyKind.Station, 3.4, "#5AD8E6", null, "THUNDERING EXPRESS"),
            FromWorld("hur-l4", "STANTON", "HUR-L4", StarmapBodyKind.Station, 3.4, "#5AD8E6", null, "MELODIC FIELDS"),
            FromWorld("hur-l5", "STANTON", "HUR-L5", StarmapBodyKind.Station, 3.4, "#5AD8E6", null, "HIGH COURSE"),

            FromWorld("cru-l1", "STANTON", "CRU-L1", StarmapBodyKind.Station, 3.4, "#5AD8E6", null, "AMBITIOUS DREAM"),
            FromWorld("cru-l4", "STANTON", "CRU-L4", StarmapBodyKind.Station, 3.4, "#5AD8E6", null, "SHALLOW FIELDS"),
            FromWorld("cru-l5", "STANTON", "CRU-L5", StarmapBodyKind.Station, 3.4, "#5AD8E6", null, "BEAUTIFUL GLEN"),

            FromWorld("arc-l1", "STANTON", "ARC-L1", StarmapBodyKind.Station, 3.4, "#5AD8E6", null, "WIDE FOREST"),
            FromWorld("arc-l2", "STANTON", "ARC-L2", StarmapBodyKind.Station, 3.4, "#5AD8E6", null, "LIVELY PATHWAY"),
            FromWorld("arc-l3", "STANTON", "ARC-L3", StarmapBodyKind.Station, 3.4, "#5AD8E6", null, "MODERN EXPRESS"),
            FromWorld("arc-l4", "STANTON", "ARC-L4", StarmapBodyKind.Station, 3.4, "#5AD8E6", null, "FAINT GLEN"),
            FromWorld("arc-l5", "STANTON", "ARC-L5", StarmapBodyKind.Station, 3.4, "#5AD8E6", null, "YELLOW CORE"),

            mic_l1,
            OffsetFrom(mic_l1, "ins-jericho", "INS JERICHO", StarmapBodyKind.Station, -22, -16, 3.2, "#6CF5A0"),
            FromWorld("mic-l2", "STANTON", "MIC-L2", StarmapBodyKind.Station, 3.4, "#5AD8E6", null, "LONG FOREST"),
            FromWorld("mic-l3", "STANTON", "MIC-L3", StarmapBodyKind.Station, 3.4, "#5AD8E6", null, "ENDLESS ODYSSEY"),
            FromWorld("mic-l4", "STANTON", "MIC-L4", StarmapBodyKind.Station, 3.4, "#5AD8E6", null, "RED CROSSROADS"),
            FromWorld("mic-l5", "STANTON", "MIC-L5", StarmapBodyKind.Station, 3.4, "#5AD8E6", null, "MODERN ICARUS"),

            FromWorld("wikelo-dasi", "STANTON", "WIKELO DASI", StarmapBodyKind.Station, 3.2, "#C688FF"),
            FromWorld("wikelo-kinga", "STANTON", "WIKELO KINGA", StarmapBodyKind.Station, 3.2, "#C688FF"),
            FromWorld("wikelo-selo", "STANTON", "WIKELO SELO", StarmapBodyKind.Station, 3.2, "#C688FF"),

            FromWorld("stanton-pyro-jp", "STANTON", "PYRO GATEWAY", StarmapBodyKind.JumpPoint, 6.5, "#FF7E4D", null, "TO PYRO"),
            FromWorld("stanton-nyx-jp", "STANTON", "NYX GATEWAY", StarmapBodyKind.JumpPoint, 6.5, "#5AD8E6", null, "TO NYX"),
            FromWorld("stanton-terra-jp", "STANTON", "TERRA GATEWAY", StarmapBodyKind.JumpPoint, 6.5, "#6CF5A0", null, "TO TERRA")
        };

        // Each ring call appends after the fixed list; its parent is already in the list, so the
        // recorded parent id resolves in GetWorldCoordsGm.
        AddSurfaceRing(nodes, hurston, 16.5, -105,
            ("poi-lorville", "LORVILLE", "#6CF5A0", "LANDING ZONE"),
            ("poi-hdms-edmond", "HDMS-EDMOND", "#5AD8E6", "OUTPOST"),
            ("poi-hdms-hadley", "HDMS-HADLEY", "#5AD8E6", "OUTPOST"),
            ("poi-hdms-oparei", "HDMS-OPAREI", "#5AD8E6", "OUTPOST"),
            ("poi-hdms-pinewood", "HDMS-PINEWOOD", "#5AD8E6", "OUTPOST"),
            ("poi-hdms-stanhope", "HDMS-STANHOPE", "#5AD8E6", "OUTPOST"),
            ("poi-hdms-thedus", "HDMS-THEDUS", "#5AD8E6", "OUTPOST"),
            ("poi-orinth", "RECLAMATION ORINTH", "#FFB44C", "SCRAPYARD"),
            ("poi-dupree", "DUPREE INDUSTRIAL", "#9CC8E0", "DIST CENTER"),
            ("poi-covalex-s1dc06", "COVALEX S1DC06", "#9CC8E0", "DIST CENTER"),
            ("poi-greycat-b", "GREYCAT COMPLEX-B", "#9CC8E0", "DIST CENTER"),
            ("poi-sakurasun-mag", "SAKURA SUN MAGNOLIA", "#9CC8E0", "DIST CENTER"),
            ("poi-hdpc-cassillo", "HDPC-CASSILLO", "#9CC8E0", "DIST CENTER"),
            ("poi-hdpc-farnesway", "HDPC-FARNESWAY", "#9CC8E0", "DIST CENTER"),
            ("poi-cuttersrig", "CUTTER'S RIG", "#FFB44C", "SETTLEMENT"),
            ("poi-makerspoint", "MAKER'S POINT", "#FFB44C", "SETTLEMENT"),
            ("poi-pickersfield", "PICKER'S FIELD", "#FFB44C", "SETTLEMENT"),
            ("poi-rappel", "RAPPEL", "#FFB44C", "SETTLEMENT"),
            ("poi-weepingcove", "WEEPING COVE", "#FFB44C", "SETTLEMENT"),
            ("poi-zephyr", "ZEPHYR", "#FFB44C", "SETTLEMENT")
        );

        AddSurfaceRing(nodes, arial, 9.5, -120,
            ("poi-bezdek", "HDMS-BEZDEK", "#5AD8E6", "MINING OUTPOST"),
            ("poi-lathan", "HDMS-LATHAN", "#5AD8E6", "MINING OUTPOST"),
            ("poi-coven", "COVEN", "#FFB44C", "OUTPOST"),
            ("poi-thedregs", "THE DREGS", "#FFB44C", "OUTPOST")
        );

        AddSurfaceRing(nodes, aberdeen, 10.5, -90,
            ("poi-klescher", "KLESCHER REHAB", "#FF5E5E", "PRISON FACILITY"),
            ("poi-anderson", "HDMS-ANDERSON", "#5AD8E6", "MINING OUTPOST"),
            ("poi-norgaard", "HDMS-NORGAARD", "#5AD8E6", "MINING OUTPOST"),
            ("poi-barton", "BARTON FLATS", "#9CC8E0", "AID SHELTER"),
            ("poi-ruptura-paf", "RUPTURA PAF I–III", "#C688FF", "HATHOR SITE"),
            ("poi-vivere-paf", "VIVERE PAF I–III", "#C688FF", "HATHOR SITE"),
            ("poi-aberdeen-o54", "OUTPOST 54", "#FFB44C", "OUTPOST")
        );

        AddSurfaceRing(nodes, magda, 9.5, -60,
            ("poi-hahn", "HDMS-HAHN", "#5AD8E6", "MINING OUTPOST"),
            ("poi-perlman", "HDMS-PERLMAN", "#5AD8E6", "MINING OUTPOST")
        );

        AddSurfaceRing(nodes, ita, 9.5, 20,
            ("poi-ryder", "HDMS-RYDER", "#5AD8E6", "MINING OUTPOST"),
            ("poi-woodruff", "HDMS-WOODRUFF", "#5AD8E6", "MINING OUTPOST"),
            ("poi-theshades", "THE SHADES", "#FFB44C", "OUTPOST")
        );

        AddSurfaceRing(nodes, crusader, 18, -90,
            ("poi-orison", "ORISON", "#6CF5A0", "LANDING ZONE"),
            ("poi-cloudview", "CLOUDVIEW CENTER", "#5AD8E6", "PLATFORM"),
            ("poi-cloudrest", "CLOUDREST RETREAT", "#5AD8E6", "PLATFORM"),
            ("poi-empyrean", "EMPYREAN PARK", "#5AD8E6", "PLATFORM"),
            ("poi-solanki", "SOLANKI PLATFORM", "#FFB44C", "CONTESTED PLATFORM"),
            ("poi-prospect", "PROSPECT POINT", "#9CC8E0", "PLATFORM")
        );

        AddSurfaceRing(nodes, cellin, 10.0, -135,
            ("poi-gallete", "GALLETE FARMS", "#5AD8E6", "OUTPOST"),
            ("poi-hickes", "HICKES RESEARCH", "#5AD8E6", "RESEARCH"),
            ("poi-terramills", "TERRA MILLS", "#5AD8E6", "HYDROFARM"),
            ("poi-trammyers", "TRAM & MYERS", "#5AD8E6", "MINING"),
            ("poi-ashburn", "ASHBURN CHANNEL", "#9CC8E0", "AID SHELTER"),
            ("poi-flanagans", "FLANAGAN'S RAVINE", "#9CC8E0", "AID SHELTER"),
            ("poi-thehollows", "THE HOLLOWS", "#FFB44C", "OUTPOST")
        );

        // Ten points, so they sit 36° apart starting from -100°.
        AddSurfaceRing(nodes, daymar, 11.5, -100,
            ("poi-scd1", "SHUBIN SCD-1", "#5AD8E6", "MINING"),
            ("poi-brios", "BRIO'S BREAKER YARD", "#FFB44C", "SCRAPYARD"),
            ("poi-arc141", "ARCCORP 141", "#5AD8E6", "MINING"),
            ("poi-kudre", "KUDRE ORE", "#5AD8E6", "MINING"),
            ("poi-bountiful", "BOUNTIFUL HARVEST", "#5AD8E6", "HYDROPONICS"),
            ("poi-nuen", "NUEN WASTE MGMT", "#FFB44C", "OUTPOST"),
            ("poi-dunlow", "DUNLOW RIDGE", "#9CC8E0", "AID SHELTER"),
            ("poi-wolfpoint", "WOLF POINT", "#9CC8E0", "AID SHELTER"),
            ("poi-attritus-paf", "ATTRITUS PAF I–III", "#C688FF", "HATHOR SITE"),
            ("poi-lamina-paf", "LAMINA PAF I–III", "#C688FF", "HATHOR SITE")
        );

        AddSurfaceRing(nodes, yela, 11.5, -140,
            ("poi-jumptown", "JUMPTOWN", "#FF5E5E", "DRUG LAB / HOTSPOT"),
            ("poi-deakins", "DEAKINS RESEARCH", "#5AD8E6", "RESEARCH"),
            ("poi-benson", "BENSON MINING", "#5AD8E6", "MINING"),
            ("poi-arc157", "ARCCORP 157", "#5AD8E6", "MINING"),
            ("poi-nt999", "NT-999-XX", "#FFB44C", "OUTPOST"),
            ("poi-nt999xxii", "NT-999-XXII", "#FFB44C", "OUTPOST"),
            ("poi-astonridge", "ASTON RIDGE", "#9CC8E0", "AID SHELTER"),
            ("poi-kossobasin", "KOSSO BASIN", "#9CC8E0", "AID SHELTER"),
            ("poi-minerslament", "MINER'S LAMENT", "#C688FF", "ASTEROID BELT")
        );

        AddSurfaceRing(nodes, arccorp, 16, -90,
            ("poi-area18", "AREA18", "#6CF5A0", "LANDING ZONE"),
            ("poi-area04", "AREA04", "#5AD8E6", "DISTRICT"),
            ("poi-area06", "AREA06", "#5AD8E6", "DISTRICT"),
            ("poi-area11", "AREA11", "#5AD8E6", "DISTRICT"),
            ("poi-area17", "AREA17", "#5AD8E6", "DISTRICT"),
            ("poi-area20", "AREA20", "#5AD8E6", "DISTRICT"),
            ("poi-skyscraper", "THE SKY SCRAPER", "#C688FF", "RACE TRACK")
        );

        AddSurfaceRing(nodes, lyria, 10.5, -135,
            ("poi-sal2", "SHUBIN SAL-2", "#5AD8E6", "MINING"),
            ("poi-sal5", "SHUBIN SAL-5", "#5AD8E6", "MINING"),
            ("poi-loveridge", "LOVERIDGE MINERAL", "#5AD8E6", "MINING"),
            ("poi-humboldt", "HUMBOLDT MINES", "#5AD8E6", "MINING"),
            ("poi-orphanage", "THE ORPHANAGE", "#FF5E5E", "DRUG LAB"),
            ("poi-lyria-ops1", "OPS DEPOT LYRIA-1", "#9CC8E0", "FACILITY"),
            ("poi-wheelers", "WHEELER'S", "#FFB44C", "OUTPOST"),
            ("poi-thepit", "THE PIT", "#FFB44C", "OUTPOST")
        );

        AddSurfaceRing(nodes, wala, 10.5, -90,
            ("poi-arc045", "ARCCORP 045", "#5AD8E6", "MINING"),
            ("poi-arc048", "ARCCORP 048", "#5AD8E6", "MINING"),
            ("poi-arc056", "ARCCORP 056", "#5AD8E6", "MINING"),
            ("poi-arc061", "ARCCORP 061", "#5AD8E6", "MINING"),
            ("poi-samson", "SAMSON & SON'S", "#FFB44C", "SALVAGE"),
            ("poi-paradise", "PARADISE COVE", "#FF5E5E", "DRUG LAB / HOTSPOT"),
            ("poi-shadyglen", "SHADY GLEN FARMS", "#5AD8E6", "OUTPOST"),
            ("poi-arcproc115", "ARCCORP PROC 115", "#9CC8E0", "PROCESSING")
        );

        AddSurfaceRing(nodes, microtech, 17, -90,
            ("poi-newbabbage", "NEW BABBAGE", "#6CF5A0", "LANDING ZONE"),
            ("poi-ghosthollow", "GHOST HOLLOW", "#FF5E5E", "PVP / DERELICT"),
            ("poi-smo10", "SHUBIN SMO-10", "#5AD8E6", "MINING"),
            ("poi-smo13", "SHUBIN SMO-13", "#5AD8E6", "MINING"),
            ("poi-smo18", "SHUBIN SMO-18", "#5AD8E6", "MINING"),
            ("poi-smo22", "SHUBIN SMO-22", "#5AD8E6", "MINING"),
            ("poi-deltana", "RAYARI DELTANA", "#5AD8E6", "RESEARCH"),
            ("poi-sakurasun", "SAKURA SUN GOLDENROD", "#9CC8E0", "DIST CENTER"),
            ("poi-covalex-s4dc05", "COVALEX S4DC05", "#9CC8E0", "DIST CENTER"),
            ("poi-cryastro-1902", "CRY-ASTRO 19-02", "#9CC8E0", "DIST CENTER"),
            ("poi-cryastro-3412", "CRY-ASTRO 34-12", "#9CC8E0", "DIST CENTER"),
            ("poi-greycat-a", "GREYCAT COMPLEX-A", "#9CC8E0", "DIST CENTER"),
            ("poi-mt-s4ld01", "MT LOGISTICS S4LD01", "#9CC8E0", "DIST CENTER"),
            ("poi-mt-s4ld13", "MT LOGISTICS S4LD13", "#9CC8E0", "DIST CENTER"),
            ("poi-astors", "ASTOR'S CLEARING", "#FFB44C", "SETTLEMENT"),
            ("poi-dunboro", "DUNBORO", "#FFB44C", "SETTLEMENT"),
            ("poi-harpers", "HARPER'S POINT", "#FFB44C", "SETTLEMENT"),
            ("poi-ravensroost", "RAVEN'S ROOST", "#FF5E5E", "DRUG LAB / HOTSPOT"),
            ("poi-mt-o54", "OUTPOST 54", "#FFB44C", "OUTPOST")
        );

        AddSurfaceRing(nodes, calliope, 10, -110,
            ("poi-anvik", "RAYARI ANVIK", "#5AD8E6", "RESEARCH"),
            ("poi-kaltag", "RAYARI KALTAG", "#5AD8E6", "RESEARCH"),
            ("poi-smca6", "SHUBIN SMCA-6", "#5AD8E6", "MINING"),
            ("poi-smca8", "SHUBIN SMCA-8", "#5AD8E6", "MINING"),
            ("poi-spmc1", "SHUBIN SPMC-1", "#9CC8E0", "PROCESSING"),
            ("poi-blighters", "BLIGHTER'S RUN", "#FFB44C", "OUTPOST")
        );

        AddSurfaceRing(nodes, clio, 9.5, -40,
            ("poi-cantwell", "RAYARI CANTWELL", "#5AD8E6", "RESEARCH"),
            ("poi-mcgrath", "RAYARI MCGRATH", "#5AD8E6", "RESEARCH"),
            ("poi-kantspeak", "KANT'S PEAK", "#FFB44C", "OUTPOST"),
            ("poi-tremonte", "TREMONTE", "#FFB44C", "OUTPOST")
        );

        AddSurfaceRing(nodes, euterpe, 9.5, 20,
            ("poi-buds", "BUD'S GROWERY", "#5AD8E6", "OUTPOST"),
            ("poi-devlin", "DEVLIN SCRAP", "#FFB44C", "SCRAPYARD"),
            ("poi-icebreaker", "THE ICEBREAKER", "#C688FF", "RACE TRACK"),
            ("poi-adairs", "ADAIR'S RETREAT", "#FFB44C", "OUTPOST")
        );

        // Only the four planets' pixel orbit radii are handed over with the node list; moons and
        // stations add none.
        return new StarmapSystem(
            "STANTON",
            "STANTON",
            "UEE CORPORATE SYSTEM // 4 PLANETS · 18 LAGRANGE · 4 HATHOR OLPS",
            [hurston.OrbitRadius, crusader.OrbitRadius, arccorp.OrbitRadius, microtech.OrbitRadius],
            nodes);
    }

    /// <summary>
    /// Pyro follows Stanton's pattern at 6.1 px/Gm: six planets, PYRO V's moons at pixel offsets,
    /// stations mostly from presets derived from their planets, then surface rings.
    /// </summary>
    private static StarmapSystem BuildPyro() {
        var star = new StarmapNode("pyro-star", "PYRO", "PYRO", StarmapBodyKind.Star, CenterX, CenterY, 0, 15, "#FF6E3A", null, "FLARE STAR", 0, 0, 0);
        StarmapNode pyroI = FromWorld("pyro-i", "PYRO", "PYRO I", StarmapBodyKind.Planet, 8, "#B86E50");
        StarmapNode monox = FromWorld("monox", "PYRO", "MONOX", StarmapBodyKind.Planet, 9, "#C98D58", null, "PYRO II");
        StarmapNode bloom = FromWorld("bloom", "PYRO", "BLOOM", StarmapBodyKind.Planet, 10, "#7AA878", null, "PYRO III");
        StarmapNode pyroIV = FromWorld("pyro-iv", "PYRO", "PYRO IV", StarmapBodyKind.Planet, 8.5, "#B28466");
        StarmapNode pyroV = FromWorld("pyro-v", "PYRO", "PYRO V", StarmapBodyKind.Planet, 12, "#D2A06B", null, "GAS GIANT");
        StarmapNode terminus = FromWorld("terminus", "PYRO", "TERMINUS", StarmapBodyKind.Planet, 10, "#8DA8B8", null, "PYRO VI");

        // All six moons hang off PYRO V, so GetWorldCoordsGm places each 0.055 Gm from Pyro V's
        // preset in its canvas direction.
        StarmapNode ignis = OffsetFrom(pyroV, "ignis", "IGNIS", StarmapBodyKind.Moon, -32, -18, 3.8, "#C97E58");
        StarmapNode vatra = OffsetFrom(pyroV, "vatra", "VATRA", StarmapBodyKind.Moon, 28, -24, 3.8, "#B89A68");
        StarmapNode adir = OffsetFrom(pyroV, "adir", "ADIR", StarmapBodyKind.Moon, 34, 12, 3.8, "#B87E62");
        StarmapNode fairo = OffsetFrom(pyroV, "fairo", "FAIRO", StarmapBodyKind.Moon, -24, 26, 3.8, "#9DA898");
        StarmapNode fuego = OffsetFrom(pyroV, "fuego", "FUEGO", StarmapBodyKind.Moon, 10, 30, 3.8, "#C86848");
        StarmapNode vuur = OffsetFrom(pyroV, "vuur", "VUUR", StarmapBodyKind.Moon, -42, 6, 3.8, "#A88878");

        var nodes = new List<StarmapNode> {
            star,
            pyroI,
            monox,
            OffsetFrom(monox, "checkmate", "CHECKMATE", StarmapBodyKind.Station, 26, -20, 4.8, "#FFB44C"),
            OffsetFrom(monox, "pyam-2-0", "PYAM-2-0", StarmapBodyKind.Station, -26, -18, 3.2, "#9CC8E0"),
            bloom,
            OffsetFrom(bloom, "orbituary", "ORBITUARY", StarmapBodyKind.Station, -28, -20, 4.8, "#FFB44C"),
            pyroIV,
            pyroV,
            ignis,
            vatra,
            adir,
            fairo,
            fuego,
            vuur,
            terminus,
            OffsetFrom(terminus, "ruin-station", "RUIN STATION", StarmapBodyKind.Station, -30, -22, 5.0, "#FF5E5E"),

            FromWorld("starlight", "PYRO", "STARLIGHT SERVICE", StarmapBodyKind.Station, 4.0, "#FFB44C"),
            FromWorld("patch-city", "PYRO", "PATCH CITY", StarmapBodyKind.Station, 4.0, "#FFB44C"),
            FromWorld("gaslight", "PYRO", "GASLIGHT", StarmapBodyKind.Station, 4.0, "#FFB44C"),
            FromWorld("endgame", "PYRO", "ENDGAME", StarmapBodyKind.Station, 4.0, "#FFB44C"),
            FromWorld("dudley-daughters", "PYRO", "DUDLEY & DAUGHTERS", StarmapBodyKind.Station, 4.0, "#FFB44C"),
            FromWorld("megumi-refueling", "PYRO", "MEGUMI REFUELING", StarmapBodyKind.Station, 4.0, "#FFB44C"),
            FromWorld("rats-nest", "PYRO", "RAT'S NEST", StarmapBodyKind.Station, 4.0, "#FFB44C"),
            FromWorld("rods-fuel", "PYRO", "ROD'S FUEL", StarmapBodyKind.Station, 4.0, "#FFB44C"),

            FromWorld("pyam-exhang-0-1", "PYRO", "PYAM-EXHANG-0-1", StarmapBodyKind.Station, 3.8, "#FF5E5E", null, "EXEC HANGAR"),
            FromWorld("pyam-supvisr-3-4", "PYRO", "PYAM-SUPVISR-3-4", StarmapBodyKind.Station, 3.2, "#FF5E5E", null, "SUPERVISOR"),
            FromWorld("pyam-supvisr-3-5", "PYRO", "PYAM-SUPVISR-3-5", StarmapBodyKind.Station, 3.2, "#FF5E5E", null, "SUPERVISOR"),
            FromWorld("akiro-cluster", "PYRO", "AKIRO CLUSTER", StarmapBodyKind.Station, 3.4, "#C688FF", null, "ASTEROID HUB"),

            FromWorld("pyro-p1-l4", "PYRO", "R&R P1-L4", StarmapBodyKind.Station, 3.2, "#5AD8E6"),
            FromWorld("pyro-p3-l2", "PYRO", "R&R P3-L2", StarmapBodyKind.Station, 3.2, "#5AD8E6"),
            FromWorld("pyro-p6-l1", "PYRO", "R&R P6-L1", StarmapBodyKind.Station, 3.2, "#5AD8E6"),

            FromWorld("pyam-1-2", "PYRO", "PYAM-1-2", StarmapBodyKind.Station, 3.0, "#9CC8E0"),
            FromWorld("pyam-1-3", "PYRO", "PYAM-1-3", StarmapBodyKind.Station, 3.0, "#9CC8E0"),
            FromWorld("pyam-1-5", "PYRO", "PYAM-1-5", StarmapBodyKind.Station, 3.0, "#9CC8E0"),
            FromWorld("pyam-2-3", "PYRO", "PYAM-2-3", StarmapBodyKind.Station, 3.0, "#9CC8E0"),
            FromWorld("pyam-3-5", "PYRO", "PYAM-3-5", StarmapBodyKind.Station, 3.0, "#9CC8E0"),
            FromWorld("pyam-5-1", "PYRO", "PYAM-5-1", StarmapBodyKind.Station, 3.0, "#9CC8E0"),
            FromWorld("pyam-5-3", "PYRO", "PYAM-5-3", StarmapBodyKind.Station, 3.0, "#9CC8E0"),
            FromWorld("pyam-6-2", "PYRO", "PYAM-6-2", StarmapBodyKind.Station, 3.0, "#9CC8E0"),

            FromWorld("pyro-stanton-jp", "PYRO", "STANTON GATEWAY", StarmapBodyKind.JumpPoint, 6.5, "#6CF5A0", null, "TO STANTON"),
            FromWorld("pyro-nyx-jp", "PYRO", "NYX GATEWAY", StarmapBodyKind.JumpPoint, 6.5, "#5AD8E6", null, "TO NYX")
        };

        AddSurfaceRing(nodes, pyroI, 14.0, -90,
            ("poi-graygardens", "GRAY GARDENS", "#FFB44C", "OUTPOST"),
            ("poi-rustville", "RUSTVILLE", "#FFB44C", "OUTPOST"),
            ("poi-stagsrut", "STAG'S RUT", "#FFB44C", "OUTPOST"),
            ("poi-lazarus-p1", "LAZARUS PHOENIX-I", "#FF5E5E", "ASD COMPLEX"),
            ("poi-lazarus-p2", "LAZARUS PHOENIX-II", "#FF5E5E", "ASD COMPLEX"),
            ("poi-lazarus-p3", "LAZARUS PHOENIX-III", "#FF5E5E", "ASD COMPLEX"),
            ("poi-lazarus-t1", "LAZARUS TITHONUS-I", "#FF5E5E", "ASD COMPLEX"),
            ("poi-lazarus-t2", "LAZARUS TITHONUS-II", "#FF5E5E", "ASD COMPLEX"),
            ("poi-lazarus-t3", "LAZARUS TITHONUS-III", "#FF5E5E", "ASD COMPLEX"));

        AddSurfaceRing(nodes, monox, 15.0, -110,
            ("poi-sunsetmesa", "SUNSET MESA", "#FFB44C", "OUTPOST"),
            ("poi-jacksonsswap", "JACKSON'S SWAP", "#FFB44C", "OUTPOST"),
            ("poi-yangsplace", "YANG'S PLACE", "#FFB44C", "OUTPOST"),
            ("poi-aridreach", "ARID REACH", "#FFB44C", "OUTPOST"),
            ("poi-lastditch", "LAST DITCH", "#FFB44C", "OUTPOST"),
            ("poi-ostlersclaim", "OSTLER'S CLAIM", "#FFB44C", "OUTPOST"),
            ("poi-slowburndepot", "SLOWBURN DEPOT", "#FFB44C", "OUTPOST"));

        AddSurfaceRing(nodes, bloom, 16.5, -90,
            ("poi-shepherdsrest", "SHEPHERD'S REST", "#FF5E5E", "PVP / OUTPOST"),
            ("poi-buenoravine", "BUENO RAVINE", "#FFB44C", "OUTPOST"),
            ("poi-carversridge", "CARVER'S RIDGE", "#FFB44C", "OUTPOST"),
            ("poi-frigidknot", "FRIGID KNOT", "#FFB44C", "OUTPOST"),
            ("poi-windward", "WINDFALL", "#FFB44C", "OUTPOST"),
            ("poi-goldenriviera", "GOLDEN RIVIERA", "#FFB44C", "OUTPOST"),
            ("poi-narenasrest", "NARENA'S REST", "#FFB44C", "OUTPOST"),
            ("poi-prospectdepot", "PROSPECT DEPOT", "#FFB44C", "OUTPOST"),
            ("poi-shadowfall", "SHADOWFALL", "#FFB44C", "OUTPOST"),
            ("poi-theyard", "THE YARD", "#FFB44C", "OUTPOST"));

        AddSurfaceRing(nodes, pyroIV, 14.5, -90,
            ("poi-chawlas", "CHAWLA'S BEACH", "#FF5E5E", "OUTPOST"),
            ("poi-sacrens", "SACREN'S PLOT", "#FFB44C", "OUTPOST"),
            ("poi-farro", "FARRO DATA CENTER", "#9CC8E0", "FACILITY I–X"),
            ("poi-dingersdepot", "DINGER'S DEPOT", "#FFB44C", "OUTPOST"),
            ("poi-fallowfield", "FALLOW FIELD", "#FFB44C", "OUTPOST"),
            ("poi-gonersdeal", "GONER'S DEAL", "#FFB44C", "OUTPOST"));

        // With one point the step is 360° and it sits straight above the moon at -90°; with two
        // they sit opposite each other, above and below.
        AddSurfaceRing(nodes, ignis, 9.5, -90, ("poi-ashland", "ASHLAND", "#FFB44C", "OUTPOST"), ("poi-kabirspost", "KABIR'S POST", "#FFB44C", "OUTPOST"));
        AddSurfaceRing(nodes, vatra, 9.5, -90, ("poi-seerscanyon", "SEER'S CANYON", "#FFB44C", "OUTPOST"));
        AddSurfaceRing(nodes, adir, 9.5, -90, ("poi-prophetspeak", "PROPHET'S PEAK", "#FFB44C", "OUTPOST"));
        AddSurfaceRing(nodes, fairo, 9.5, -90, ("poi-feocanyon", "FEO CANYON DEPOT", "#FFB44C", "OUTPOST"));
        // FUEGO and VUUR both have a point named "DERELICT OUTPOST"; FUEGO's is registered first,
        // so the exact key resolves to it.
        AddSurfaceRing(nodes, fuego, 9.5, -90, ("poi-fuego-derelict", "DERELICT OUTPOST", "#9CC8E0", "DERELICT"));
        AddSurfaceRing(nodes, vuur, 9.5, -90, ("poi-vuur-derelict", "DERELICT OUTPOST", "#9CC8E0", "DERELICT"));

        AddSurfaceRing(nodes, terminus, 16.0, -90,
            ("poi-bloodshot", "BLOODSHOT RIDGE", "#FF5E5E", "OUTPOST"),
            ("poi-canardview", "CANARD VIEW", "#FFB44C", "OUTPOST"),
            ("poi-blackrock", "BLACKROCK EXCHANGE", "#FFB44C", "OUTPOST"),
            ("poi-bullocks", "BULLOCK'S REACH", "#FFB44C", "OUTPOST"),
            ("poi-lastlandings", "LAST LANDINGS", "#FFB44C", "OUTPOST"),
            ("poi-scarab", "SCARAB", "#FFB44C", "OUTPOST"),
            ("poi-kinderplots", "KINDER PLOTS", "#FFB44C", "OUTPOST"),
            ("poi-roughlanding", "ROUGH LANDING", "#FFB44C", "OUTPOST"),
            ("poi-scarpersturn", "SCARPER'S TURN", "#FFB44C", "OUTPOST"),
            ("poi-stonetree", "STONETREE", "#FFB44C", "OUTPOST"),
            ("poi-supplygap", "SUPPLY GAP", "#FFB44C", "OUTPOST"),
            ("poi-watchersdepot", "WATCHER'S DEPOT", "#FFB44C", "OUTPOST"));

        return new StarmapSystem(
            "PYRO",
            "PYRO",
            "LAWLESS FRONTIER // 6 PLANETS · 26 STATIONS & HUBS",
            [pyroI.OrbitRadius, monox.OrbitRadius, bloom.OrbitRadius, pyroIV.OrbitRadius, pyroV.OrbitRadius, terminus.OrbitRadius],
            nodes);
    }

    /// <summary>
    /// Nyx places nearly everything by PolarGm presets at 9.0 px/Gm: transit points and breaker
    /// stations on the 15 Gm and 43.6 Gm rings, and jump points on a 48 Gm circle.
    /// </summary>
    private static StarmapSystem BuildNyx() {
        var star = new StarmapNode("nyx-star", "NYX", "NYX", StarmapBodyKind.Star, CenterX, CenterY, 0, 14, "#B8D4FF", null, "F-TYPE STAR", 0, 0, 0);
        StarmapNode nyxI = FromWorld("nyx-i", "NYX", "NYX I", StarmapBodyKind.Planet, 9, "#A8988A");
        StarmapNode nyxII = FromWorld("nyx-ii", "NYX", "NYX II", StarmapBodyKind.Planet, 9.5, "#B8A678");
        // LEVSKI is offset from DELAMAR, and the four Delamar surface points ring the planet.
        StarmapNode delamar = FromWorld("delamar", "NYX", "DELAMAR", StarmapBodyKind.Planet, 10.5, "#8FA4B2", null, "GLACIEM RING");
        StarmapNode nyxIII = FromWorld("nyx-iii", "NYX", "NYX III", StarmapBodyKind.Planet, 11, "#7298B8");

        // Example: NYX CASTRA at PolarGm(48, -20), about (45.1, -16.4) Gm, draws at about (905.9,
        // 446), right of and below the star.
        var nodes = new List<StarmapNode> {
            star,
            nyxI,
            nyxII,
            delamar,
            OffsetFrom(delamar, "levski", "LEVSKI", StarmapBodyKind.Station, 24, -18, 5.0, "#5AD8E6", "LANDING ZONE"),
            nyxIII,

            FromWorld("nyx-pss-alpha", "NYX", "PSS ALPHA", StarmapBodyKind.Station, 3.8, "#6CF5A0", null, "PEOPLE'S SERVICE"),
            FromWorld("nyx-pss-delta", "NYX", "PSS DELTA", StarmapBodyKind.Station, 3.8, "#6CF5A0", null, "PEOPLE'S SERVICE"),
            FromWorld("nyx-pss-lambda", "NYX", "PSS LAMBDA", StarmapBodyKind.Station, 3.8, "#6CF5A0", null, "PEOPLE'S SERVICE"),
            FromWorld("nyx-pss-theta", "NYX", "PSS THETA", StarmapBodyKind.Station, 3.8, "#6CF5A0", null, "PEOPLE'S SERVICE"),

            FromWorld("glaciem-alpha", "NYX", "GLACIEM ALPHA", StarmapBodyKind.Station, 3.2, "#9CC8E0", null, "TRANSIT POINT"),
            FromWorld("glaciem-bravo", "NYX", "GLACIEM BRAVO", StarmapBodyKind.Station, 3.2, "#9CC8E0", null, "TRANSIT POINT"),
            FromWorld("glaciem-charlie", "NYX", "GLACIEM CHARLIE", StarmapBodyKind.Station, 3.2, "#9CC8E0", null, "TRANSIT POINT"),
            FromWorld("glaciem-001", "NYX", "GLACIEM 001", StarmapBodyKind.Station, 3.2, "#C688FF", null, "GLACIEM RING HUB"),
            FromWorld("keeger-belt", "NYX", "KEEGER 001", StarmapBodyKind.Station, 3.6, "#C688FF", null, "KEEGER BELT HUB"),

            FromWorld("qv-brk-127", "NYX", "QV BRK-127", StarmapBodyKind.Station, 3.4, "#FFB44C", null, "BREAKER STATION"),
            FromWorld("qv-brk-204", "NYX", "QV BRK-204", StarmapBodyKind.Station, 3.4, "#FFB44C", null, "BREAKER STATION"),
            FromWorld("qv-brk-320", "NYX", "QV BRK-320", StarmapBodyKind.Station, 3.4, "#FFB44C", null, "BREAKER STATION"),
            FromWorld("qv-brk-425", "NYX", "QV BRK-425", StarmapBodyKind.Station, 3.4, "#FFB44C", null, "BREAKER STATION"),
            FromWorld("qv-brk-546", "NYX", "QV BRK-546", StarmapBodyKind.Station, 3.4, "#FFB44C", null, "BREAKER STATION"),

            FromWorld("nyx-stanton-jp", "NYX", "STANTON GATEWAY", StarmapBodyKind.JumpPoint, 6.5, "#6CF5A0", null, "TO STANTON"),
            FromWorld("nyx-pyro-jp", "NYX", "PYRO GATEWAY", StarmapBodyKind.JumpPoint, 6.5, "#FF7E4D", null, "TO PYRO"),
            FromWorld("nyx-castra-jp", "NYX", "CASTRA GATEWAY", StarmapBodyKind.JumpPoint, 6.5, "#FFB44C", null, "TO CASTRA"),
            FromWorld("nyx-bremen-jp", "NYX", "BREMEN JUMP", StarmapBodyKind.JumpPoint, 5.2, "#9CC8E0", null, "TO BREMEN"),
            FromWorld("nyx-odin-jp", "NYX", "ODIN JUMP", StarmapBodyKind.JumpPoint, 5.2, "#9CC8E0", null, "TO ODIN"),
            FromWorld("nyx-tohil-jp", "NYX", "TOHIL JUMP", StarmapBodyKind.JumpPoint, 5.2, "#9CC8E0", null, "TO TOHIL"),
            FromWorld("nyx-virgil-jp", "NYX", "VIRGIL JUMP", StarmapBodyKind.JumpPoint, 5.2, "#9CC8E0", null, "TO VIRGIL")
        };

        AddSurfaceRing(nodes, delamar, 15.5, -110,
            ("poi-grandbarter", "GRAND BARTER", "#5AD8E6", "LEVSKI MARKET"),
            ("poi-borealis", "BOREALIS STATION", "#6CF5A0", "SURFACE OUTPOST"),
            ("poi-mercyhospital", "MERCY HOSPITAL", "#6CF5A0", "LEVSKI MEDICAL"),
            ("poi-morainebase", "MORAINE BASE", "#FFB44C", "OUTPOST"));

        return new StarmapSystem(
            "NYX",
            "NYX",
            "UNCLAIMED SYSTEM // GLACIEM & KEEGER BELTS · 13 STATIONS",
            [nyxI.OrbitRadius, nyxII.OrbitRadius, delamar.OrbitRadius, nyxIII.OrbitRadius],
            nodes);
    }

    /// <summary>
    /// Keys are normalized, so apostrophes and hyphens become spaces ("BRIO S BREAKER YARD"), and
    /// spaced and unspaced forms such as "STANTON 1" and "STANTON1" are separate keys, which is why
    /// both are listed.
    /// </summary>
    private static void RegisterStantonAliases() {
        // Aliases that repeat a node name already registered, such as LORVILLE, leave the exact
        // key with that first node and only add a lower-priority whole-word entry.
        Bind("hurston", "STANTON 1", "STANTON1", "LORVILLE", "HURSTON DYNAMICS", "HDMS", "NEW DEAL",
            "COVALEX DISTRIBUTION CENTRE S1DC06", "DUPREE INDUSTRIAL MANUFACTURING FACILITY",
            "GREYCAT STANTON I PRODUCTION COMPLEX B", "SAKURA SUN MAGNOLIA WORKCENTER");
        // "RR HUR LEO" and "R R HUR LEO" differ after normalization only by a space, so both are
        // needed to catch either spelling.
        Bind("everus", "EVERUS", "EVERUS HARBOR", "EVERUS HARBOUR", "RR HUR LEO", "R R HUR LEO", "HUR LEO", "STANTON1 LEO", "STANTON 1 LEO", "S1 LEO");
        Bind("arial", "STANTON 1A", "STANTON1A", "BEZDEK", "LATHAN", "ONYX FACILITY S1A");
        Bind("aberdeen", "STANTON 1B", "STANTON1B", "KLESCHER", "KLESCHER REHABILITATION", "NORGAARD", "ANDERSON",
            "RUPTURA PAF", "VIVERE PAF", "ONYX FACILITY S1B");
        Bind("ruptura-olp", "RUPTURA OLP", "HATHOR RUPTURA");
        Bind("vivere-olp", "VIVERE OLP", "HATHOR VIVERE");
        Bind("magda", "STANTON 1C", "STANTON1C", "HAHN", "PERLMAN", "ONYX FACILITY S1C");
        Bind("ita", "STANTON 1D", "STANTON1D", "RYDER", "WOODRUFF", "ONYX FACILITY S1D");

        Bind("crusader", "STANTON 2", "STANTON2", "ORISON", "CRUSADER INDUSTRIES", "CLOUDVIEW", "AUGUST DUNLOW",
            "CLOUDREST RETREAT", "EMPYREAN PARK");
        Bind("seraphim", "SERAPHIM", "SERAPHIM STATION", "RR CRU LEO", "R R CRU LEO", "CRU LEO", "STANTON2 LEO", "STANTON 2 LEO", "S2 LEO");
        Bind("cry-astro-042", "CRY ASTRO SERVICE 042", "CRY ASTRO 042");
        Bind("icc-probe-126", "ICC PROBE 126");
        Bind("cellin", "STANTON 2A", "STANTON2A", "GALLETE", "HICKES", "TERRA MILLS", "TRAM MYERS", "ONYX FACILITY S2A");
        Bind("kareah", "SECURITY POST KAREAH", "KAREAH", "SPK");
        Bind("daymar", "STANTON 2B", "STANTON2B", "SHUBIN SCD 1", "SCD 1", "BRIOS", "BRIO S BREAKER YARD", "KUDRE ORE",
            "ARCCORP 141", "WOLF POINT", "DUNLOW", "ATTRITUS PAF", "LAMINA PAF", "ONYX FACILITY S2B");
        Bind("covalex-gundo", "COVALEX SHIPPING HUB GUNDO", "COVALEX", "GUNDO");
        Bind("attritus-olp", "ATTRITUS OLP", "HATHOR ATTRITUS");
        Bind("lamina-olp", "LAMINA OLP", "HATHOR LAMINA");
        Bind("yela", "STANTON 2C", "STANTON2C", "DEAKINS", "BENSON", "NT 999", "JUMPTWON", "JUMPTOWN",
            "ASTON RIDGE", "MINER S LAMENT", "ONYX FACILITY S2C");
        Bind("grimhex", "GRIMHEX", "GRIM HEX", "GH");

        Bind("arccorp", "STANTON 3", "STANTON3", "AREA18", "AREA 18", "RIKER MEMORIAL", "ARCCORP PLAZA", "THE SKY SCRAPER");
        Bind("baijini", "BAIJINI", "BAIJINI POINT", "RR ARC LEO", "R R ARC LEO", "ARC LEO", "STANTON3 LEO", "STANTON 3 LEO", "S3 LEO");
        Bind("orbital-relay-ac421", "ORBITAL RELAY AC 421", "RELAY AC 421");
        Bind("lyria", "STANTON 3A", "STANTON3A", "LOVERIDGE", "SHUBIN SAL 2", "SAL 2", "SHUBIN SAL 5", "SAL 5", "HUMBOLDT",
            "THE ORPHANAGE", "OPERATIONS DEPOT LYRIA 1", "ONYX FACILITY S3A");
        Bind("wala", "STANTON 3B", "STANTON3B", "SAMSON", "ARCCORP 045", "ARCCORP 048", "ARCCORP 056", "ARCCORP 061",
            "PARADISE COVE", "SHADY GLEN FARMS", "ONYX FACILITY S3B");

        Bind("microtech", "STANTON 4", "STANTON4", "NEW BABBAGE", "NBIS", "COMMONS", "ASPIRE GRAND", "GHOST HOLLOW",
            "COVALEX DISTRIBUTION CENTRE S4DC05", "CRY ASTRO PROCESSING PLANT 19 02", "CRY ASTRO PROCESSING PLANT 34 12",
            "GREYCAT STANTON IV PRODUCTION COMPLEX A", "MICROTECH LOGISTICS DEPOT S4LD01", "MICROTECH LOGISTICS DEPOT S4LD13",
            "SAKURA SUN GOLDENROD WORKCENTER", "RAVEN S ROOST");
        Bind("tressler", "PORT TRESSLER", "TRESSLER", "RR MIC LEO", "R R MIC LEO", "MIC LEO", "STANTON4 LEO", "STANTON 4 LEO", "S4 LEO");
        Bind("calliope", "STANTON 4A", "STANTON4A", "RAYARI ANVIK", "RAYARI KALTAG", "SHUBIN SMCA 6", "SHUBIN SMCA 8", "ONYX FACILITY S4A");
        Bind("clio", "STANTON 4B", "STANTON4B", "RAYARI CANTWELL", "RAYARI MCGRATH", "ONYX FACILITY S4B");
        Bind("euterpe", "STANTON 4C", "STANTON4C", "BUDS GROWERY", "DEVLIN", "THE ICEBREAKER", "ONYX FACILITY S4C");

        // Each Lagrange station gets the same set: system shorthand, numbered-planet forms, its
        // long name and its full station phrase.
        Bind("hur-l1", "HUR L1", "RR HUR L1", "R R HUR L1", "STANTON1 L1", "STANTON 1 L1", "S1 L1", "GREEN GLADE", "HUR L1 GREEN GLADE STATION");
        Bind("hur-l2", "HUR L2", "RR HUR L2", "R R HUR L2", "STANTON1 L2", "STANTON 1 L2", "S1 L2", "FAITHFUL DREAM", "HUR L2 FAITHFUL DREAM STATION");
        Bind("hur-l3", "HUR L3", "RR HUR L3", "R R HUR L3", "STANTON1 L3", "STANTON 1 L3", "S1 L3", "THUNDERING EXPRESS", "HUR L3 THUNDERING EXPRESS STATION");
        Bind("hur-l4", "HUR L4", "RR HUR L4", "R R HUR L4", "STANTON1 L4", "STANTON 1 L4", "S1 L4", "MELODIC FIELDS", "HUR L4 MELODIC FIELDS STATION");
        Bind("hur-l5", "HUR L5", "RR HUR L5", "R R HUR L5", "STANTON1 L5", "STANTON 1 L5", "S1 L5", "HIGH COURSE", "HUR L5 HIGH COURSE STATION");

        Bind("cru-l1", "CRU L1", "RR CRU L1", "R R CRU L1", "STANTON2 L1", "STANTON 2 L1", "S2 L1", "AMBITIOUS DREAM", "CRU L1 AMBITIOUS DREAM STATION");
        Bind("cru-l4", "CRU L4", "RR CRU L4", "R R CRU L4", "STANTON2 L4", "STANTON 2 L4", "S2 L4", "SHALLOW FIELDS", "CRU L4 SHALLOW FIELDS STATION");
        Bind("cru-l5", "CRU L5", "RR CRU L5", "R R CRU L5", "STANTON2 L5", "STANTON 2 L5", "S2 L5", "BEAUTIFUL GLEN", "CRU L5 BEAUTIFUL GLEN STATION");

        Bind("arc-l1", "ARC L1", "RR ARC L1", "R R ARC L1", "STANTON3 L1", "STANTON 3 L1", "S3 L1", "WIDE FOREST", "ARC L1 WIDE FOREST STATION");
        Bind("arc-l2", "ARC L2", "RR ARC L2", "R R ARC L2", "STANTON3 L2", "STANTON 3 L2", "S3 L2", "LIVELY PATHWAY", "ARC L2 LIVELY PATHWAY STATION");
        Bind("arc-l3", "ARC L3", "RR ARC L3", "R R ARC L3", "STANTON3 L3", "STANTON 3 L3", "S3 L3", "MODERN EXPRESS", "ARC L3 MODERN EXPRESS STATION");
        Bind("arc-l4", "ARC L4", "RR ARC L4", "R R ARC L4", "STANTON3 L4", "STANTON 3 L4", "S3 L4", "FAINT GLEN", "ARC L4 FAINT GLEN STATION");
        Bind("arc-l5", "ARC L5", "RR ARC L5", "R R ARC L5", "STANTON3 L5", "STANTON 3 L5", "S3 L5", "YELLOW CORE", "ARC L5 YELLOW CORE STATION");

        Bind("mic-l1", "MIC L1", "RR MIC L1", "R R MIC L1", "STANTON4 L1", "STANTON 4 L1", "S4 L1", "SHALLOW FRONTIER", "MIC L1 SHALLOW FRONTIER STATION");
        Bind("mic-l2", "MIC L2", "RR MIC L2", "R R MIC L2", "STANTON4 L2", "STANTON 4 L2", "S4 L2", "LONG FOREST", "MIC L2 LONG FOREST STATION");
        Bind("mic-l3", "MIC L3", "RR MIC L3", "R R MIC L3", "STANTON4 L3", "STANTON 4 L3", "S4 L3", "ENDLESS ODYSSEY", "MIC L3 ENDLESS ODYSSEY STATION");
        Bind("mic-l4", "MIC L4", "RR MIC L4", "R R MIC L4", "STANTON4 L4", "STANTON 4 L4", "S4 L4", "RED CROSSROADS", "MIC L4 RED CROSSROADS STATION");
        Bind("mic-l5", "MIC L5", "RR MIC L5", "R R MIC L5", "STANTON4 L5", "STANTON 4 L5", "S4 L5", "MODERN ICARUS", "MIC L5 MODERN ICARUS STATION");

        Bind("ins-jericho", "INS JERICHO", "JERICHO");
        Bind("wikelo-dasi", "WIKELO EMPORIUM DASI STATION", "WIKELO DASI", "DASI STATION");
        Bind("wikelo-kinga", "WIKELO EMPORIUM KINGA STATION", "WIKELO KINGA", "KINGA STATION");
        Bind("wikelo-selo", "WIKELO EMPORIUM SELO STATION", "WIKELO SELO", "SELO STATION");

        // "PYRO GATEWAY" was already claimed by this node's own name; the other forms add
        // jump-point key variants.
        Bind("stanton-pyro-jp", "PYRO JUMP POINT", "STANTON PYRO GATEWAY", "PYRO GATEWAY", "STANTON PYRO JUMP", "RR JP STANTONPYRO", "JP STANTONPYRO", "JP STANTON PYRO");
        Bind("stanton-nyx-jp", "NYX JUMP POINT", "STANTON NYX GATEWAY", "NYX GATEWAY", "STANTON NYX JUMP", "RR JP STANTONNYX", "JP STANTONNYX", "JP STANTON NYX");
        Bind("stanton-terra-jp", "TERRA JUMP POINT", "STANTON TERRA GATEWAY", "TERRA GATEWAY", "RR JP STANTONTERRA", "JP STANTONTERRA", "JP STANTON TERRA");
    }

    private static void RegisterPyroAliases() {
        // Keys already taken by a surface point's own name, such as GRAY GARDENS, stay with that
        // point; the rest, such as GRAY GARDENS DEPOT, resolve to the planet.
        Bind("pyro-i", "PYRO 1", "PYRO1", "GRAY GARDENS", "GRAY GARDENS DEPOT", "RUSTVILLE", "STAG S RUT", "LAZARUS TRANSPORT HUB", "LAZARUS COMPLEX");
        Bind("monox", "PYRO 2", "PYRO2", "PYRO II", "SUNSET MESA", "JACKSONS SWAP", "LAST DITCH", "ARID REACH", "OSTLER S CLAIM", "SLOWBURN DEPOT");
        // Both the L4 and LEO shorthand forms resolve to the same station.
        Bind("checkmate", "CHECKMATE STATION", "CHECKMATE", "RR P2 L4", "R R P2 L4", "P2 L4", "PYR2 L4", "PYRO2 L4", "PYRO 2 L4",
            "RR P2 LEO", "R R P2 LEO", "P2 LEO", "PYRO2 LEO", "PYRO 2 LEO");
        Bind("bloom", "PYRO 3", "PYRO3", "PYRO III", "SHEPHERDS REST", "BUENO RAVINE", "WINDWARD", "WINDFALL", "NARENA S REST", "PROSPECT DEPOT", "SHADOWFALL", "THE YARD");
        Bind("orbituary", "ORBITUARY STATION", "ORBITUARY", "RR P3 LEO", "R R P3 LEO", "P3 LEO", "PYR3 LEO", "PYRO3 LEO", "PYRO 3 LEO");
        Bind("pyro-iv", "PYRO 4", "PYRO4", "CHAWLAS BEACH", "SACRENS PLOT", "FARRO DATA CENTER", "DINGER S DEPOT", "FALLOW FIELD", "GONER S DEAL");
        Bind("pyro-v", "PYRO 5", "PYRO5");
        Bind("ignis", "PYRO 5A", "PYRO5A", "ASHLAND", "KABIR S POST");
        Bind("vatra", "PYRO 5B", "PYRO5B", "SEER S CANYON");
        Bind("adir", "PYRO 5C", "PYRO5C", "PROPHET S PEAK");
        Bind("fairo", "PYRO 5D", "PYRO5D", "FEO CANYON DEPOT");
        Bind("fuego", "PYRO 5E", "PYRO5E");
        Bind("vuur", "PYRO 5F", "PYRO5F");
        Bind("terminus", "PYRO 6", "PYRO6", "PYRO VI", "BLOODSHOT RIDGE", "CANARD VIEW", "SCARAB", "LAST LANDINGS", "KINDER PLOTS", "ROUGH LANDING", "SCARPER S TURN", "STONETREE", "SUPPLY GAP", "WATCHER S DEPOT");
        Bind("ruin-station", "RUIN", "RUIN STATION", "GHOST ARENA", "RR P6 LEO", "R R P6 LEO", "P6 LEO", "PYR6 LEO", "PYRO6 LEO", "PYRO 6 LEO");
        Bind("starlight", "STARLIGHT", "STARLIGHT SERVICE STATION", "RR P3 L1", "R R P3 L1", "P3 L1", "PYR3 L1", "PYRO3 L1", "PYRO 3 L1");
        Bind("patch-city", "PATCH CITY", "RR P3 L3", "R R P3 L3", "P3 L3", "PYR3 L3", "PYRO3 L3", "PYRO 3 L3");
        Bind("gaslight", "GASLIGHT", "RR P5 L2", "R R P5 L2", "P5 L2", "PYR5 L2", "PYRO5 L2", "PYRO 5 L2");
        Bind("endgame", "ENDGAME", "RR P6 L3", "R R P6 L3", "P6 L3", "PYR6 L3", "PYRO6 L3", "PYRO 6 L3");
        Bind("dudley-daughters", "DUDLEY AND DAUGHTERS", "DUDLEY DAUGHTERS", "DUDLEY", "RR P6 L4", "R R P6 L4", "P6 L4", "PYR6 L4", "PYRO6 L4", "PYRO 6 L4");
        Bind("megumi-refueling", "MEGUMI REFUELING", "MEGUMI", "RR P6 L5", "R R P6 L5", "P6 L5", "PYR6 L5", "PYRO6 L5", "PYRO 6 L5");
        Bind("rats-nest", "RATS NEST", "RAT S NEST", "RR P5 L5", "R R P5 L5", "P5 L5", "PYR5 L5", "PYRO5 L5", "PYRO 5 L5");
        Bind("rods-fuel", "RODS FUEL N SUPPLIES", "ROD S FUEL N SUPPLIES", "RODS FUEL", "RR P5 L4", "R R P5 L4", "P5 L4", "PYR5 L4", "PYRO5 L4", "PYRO 5 L4");
        Bind("pyam-exhang-0-1", "PYAM EXHANG 0 1", "EXECUTIVE HANGAR", "PYAM EXECUTIVE HANGAR");
        Bind("pyam-supvisr-3-4", "PYAM SUPVISR 3 4", "SUPERVISOR 3 4");
        Bind("pyam-supvisr-3-5", "PYAM SUPVISR 3 5", "SUPERVISOR 3 5");
        Bind("akiro-cluster", "AKIRO CLUSTER", "AKIRO");
        Bind("pyro-p1-l4", "R R P1 L4", "RR P1 L4", "P1 L4", "PYR1 L4", "PYRO1 L4", "PYRO 1 L4");
        Bind("pyro-p3-l2", "R R P3 L2", "RR P3 L2", "P3 L2", "PYR3 L2", "PYRO3 L2", "PYRO 3 L2");
        Bind("pyro-p6-l1", "R R P6 L1", "RR P6 L1", "P6 L1", "PYR6 L1", "PYRO6 L1", "PYRO 6 L1");
        // Each PYAM FARSTAT form maps to the station whose id ends in the same pair of numbers.
        Bind("pyam-2-0", "PYAM FARSTAT 2 0");
        Bind("pyam-1-2", "PYAM FARSTAT 1 2");
        Bind("pyam-1-3", "PYAM FARSTAT 1 3");
        Bind("pyam-1-5", "PYAM FARSTAT 1 5");
        Bind("pyam-2-3", "PYAM FARSTAT 2 3");
        Bind("pyam-3-5", "PYAM FARSTAT 3 5");
        Bind("pyam-5-1", "PYAM FARSTAT 5 1");
        Bind("pyam-5-3", "PYAM FARSTAT 5 3");
        Bind("pyam-6-2", "PYAM FARSTAT 6 2");
        Bind("pyro-stanton-jp", "STANTON JUMP POINT", "PYRO STANTON GATEWAY", "STANTON GATEWAY", "RR JP PYROSTANTON", "JP PYROSTANTON", "JP PYRO STANTON");
        // "PYRO NYX GATEWAY" is listed because the node's own name, "NYX GATEWAY", was claimed
        // earlier by Stanton's jump point.
        Bind("pyro-nyx-jp", "PYRO NYX GATEWAY", "RR JP PYRONYX", "JP PYRONYX", "JP PYRO NYX");
    }

    private static void RegisterNyxAliases() {
        Bind("nyx-i", "NYX 1", "NYX1", "MANFRED1", "MANFRED I");
        Bind("nyx-ii", "NYX 2", "NYX2", "MANFRED2", "MANFRED II");
        Bind("nyx-iii", "NYX 3", "NYX3", "MANFRED3", "MANFRED III");
        Bind("delamar", "GLACIEM RING", "DELAMAR", "MORAINE BASE");
        Bind("levski", "LEVSKI", "LEVSKI GRAND BARTER", "BOREALIS", "MERCY HOSPITAL");
        Bind("nyx-pss-alpha", "PEOPLE S SERVICE STATION ALPHA", "PEOPLES SERVICE STATION ALPHA", "PSS ALPHA");
        Bind("nyx-pss-delta", "PEOPLE S SERVICE STATION DELTA", "PEOPLES SERVICE STATION DELTA", "PSS DELTA");
        Bind("nyx-pss-lambda", "PEOPLE S SERVICE STATION LAMBDA", "PEOPLES SERVICE STATION LAMBDA", "PSS LAMBDA");
        Bind("nyx-pss-theta", "PEOPLE S SERVICE STATION THETA", "PEOPLES SERVICE STATION THETA", "PSS THETA");
        Bind("glaciem-alpha", "TRANSIT POINT GLACIEM ALPHA", "GLACIEM ALPHA");
        Bind("glaciem-bravo", "TRANSIT POINT GLACIEM BRAVO", "GLACIEM BRAVO");
        Bind("glaciem-charlie", "TRANSIT POINT GLACIEM CHARLIE", "GLACIEM CHARLIE");
        Bind("glaciem-001", "GLACIEM 001");
        Bind("keeger-belt", "KEEGER BELT", "KEEGER 001");
        Bind("qv-brk-127", "QV BREAKER STATION BRK 127", "BRK 127");
        Bind("qv-brk-204", "QV BREAKER STATION BRK 204", "BRK 204");
        Bind("qv-brk-320", "QV BREAKER STATION BRK 320", "BRK 320");
        Bind("qv-brk-425", "QV BREAKER STATION BRK 425", "BRK 425");
        Bind("qv-brk-546", "QV BREAKER STATION BRK 546", "BRK 546");
        // The bare "STANTON GATEWAY" key already belongs to Pyro's jump point, so only the
        // prefixed forms reach this node exactly.
        Bind("nyx-stanton-jp", "NYX STANTON GATEWAY", "RR JP NYXSTANTON", "JP NYXSTANTON", "JP NYX STANTON");
        Bind("nyx-pyro-jp", "NYX PYRO GATEWAY", "RR JP NYXPYRO", "JP NYXPYRO", "JP NYX PYRO");
        Bind("nyx-castra-jp", "CASTRA GATEWAY", "CASTRA JUMP POINT", "NYX CASTRA JUMP POINT", "RR JP NYXCASTRA", "JP NYXCASTRA", "JP NYX CASTRA", "NYXCASTRA");
        Bind("nyx-bremen-jp", "NYX BREMEN JUMP POINT", "BREMEN JUMP POINT", "BREMEN GATEWAY");
        Bind("nyx-odin-jp", "NYX ODIN JUMP POINT", "ODIN JUMP POINT", "ODIN GATEWAY");
        Bind("nyx-tohil-jp", "NYX TOHIL JUMP POINT", "TOHIL JUMP POINT", "TOHIL GATEWAY");
        Bind("nyx-virgil-jp", "NYX VIRGIL JUMP POINT", "VIRGIL JUMP POINT", "VIRGIL GATEWAY");
    }

    /// <summary>
    /// Unknown node ids are skipped silently, leaving their aliases unregistered without any error.
    /// </summary>
    private static void Bind(string nodeId, params string[] aliases) {
        if (!NodesById.TryGetValue(nodeId, out StarmapNode? node)) {
            return;
        }

        foreach (string alias in aliases) {
            RegisterAlias(alias, node);
        }
    }

    /// <summary>
    /// Adds one normalized name to both tables; keys shorter than 2 characters after normalization
    /// are dropped.
    /// </summary>
    private static void RegisterAlias(string raw, StarmapNode node) {
        string key = NormalizeKey(raw);
        if (key.Length < 2) {
            return;
        }

        // First registration wins; a later node with the same key is not recorded in the exact
        // table.
        if (!ExactAliases.ContainsKey(key)) {
            ExactAliases[key] = node;
        }

        // Stars stay out of the whole-word list, so a star name inside longer text never matches;
        // only an exact key such as "PYRO" resolves to the star.
        if (node.Kind == StarmapBodyKind.Star) {
            return;
        }

        WholeWordAliases.Add((key, node));
    }

    /// <summary>
    /// Upper-cases with the invariant culture, turns each run of characters outside A–Z and 0–9
    /// into one space, then trims. Example: "R&amp;R P1-L4" becomes "R R P1 L4" and "Cutter's Rig"
    /// becomes "CUTTER S RIG"; letters outside ASCII also become spaces.
    /// </summary>
    private static string NormalizeKey(string raw) {
        string key = raw.Trim().ToUpperInvariant();
        key = PunctuationRegex().Replace(key, " ");
        key = MultiSpaceRegex().Replace(key, " ").Trim();
        return key;
    }

    /// <summary>
    /// Each suffix is tested once, in list order, against the progressively stripped text. "FOO
    /// ORBITAL STATION" loses STATION and then ORBITAL, giving "FOO"; "FOO STATION ORBITAL" only
    /// loses ORBITAL, because STATION was checked before it became trailing.
    /// </summary>
    private static string StripTrailingQualifiers(string normalized) {
        string stripped = normalized;
        string[] suffixes = [
            " STATION", " ORBITAL", " SYSTEM", " JURISDICTION", " DYNAMICS", " INDUSTRIES", " LANDING ZONE", " SPACEPORT"
        ];

        foreach (string suffix in suffixes) {
            if (stripped.EndsWith(suffix, StringComparison.Ordinal)) {
                stripped = stripped[..^suffix.Length].Trim();
            }
        }

        return stripped;
    }

    /// <summary>
    /// Together with ToUpperInvariant these two patterns define the form of every alias and
    /// directory key.
    /// </summary>
    [GeneratedRegex("[^A-Z0-9]+", RegexOptions.Compiled)]
    private static partial Regex PunctuationRegex();

    [GeneratedRegex(@"\s+", RegexOptions.Compiled)]
    private static partial Regex MultiSpaceRegex();

    /// <summary>
    /// Number of entries in the game-data location directory — 0 until it has been loaded.
    /// </summary>
    public static int DirectoryCount => _directory.Count;

    /// <summary>
    /// Raised when the game-data location directory finishes loading — lets an open starmap
    /// panel pick up newly available entries (aliases, parent chains) without waiting for the
    /// next location-change event.
    /// </summary>
    public static event Action? DirectoryUpdated;

    /// <summary>
    /// Seeds the game-data location directory — normalized name → parsed entry (see
    /// <see cref="StarmapDirectoryEntry"/>).
    /// </summary>
    public static void ApplyLocationDirectory(IEnumerable<StarmapDirectoryEntry> entries) {
        // Builds a complete new dictionary before publishing, so ResolveViaDirectory never sees a
        // half-filled one. Entries with blank names or keys under 3 characters are skipped.
        var dict = new Dictionary<string, StarmapDirectoryEntry>(StringComparer.Ordinal);
        foreach (StarmapDirectoryEntry entry in entries) {
            if (string.IsNullOrWhiteSpace(entry.Name)) continue;
            string key = NormalizeKey(entry.Name);
            if (key.Length < 3) continue;
            // First entry wins on a name collision.
            if (!dict.ContainsKey(key)) dict[key] = entry;
        }

        // One reference swap replaces any earlier directory; an empty input leaves an empty
        // directory, which turns directory lookups off.
        _directory = dict;
        // Raised on every call, even when nothing usable was loaded.
        DirectoryUpdated?.Invoke();
    }

    /// <summary>
    /// Fallback for names the alias tables miss: find the name's directory entry, directly or with
    /// qualifiers stripped, then walk up its parent names until one of them resolves through
    /// ResolveCore.
    /// </summary>
    private static StarmapResolution? ResolveViaDirectory(string name, bool isDeparted, string rawLocation) {
        // Reads the volatile field once so the whole walk uses one dictionary even if
        // ApplyLocationDirectory swaps it meanwhile.
        Dictionary<string, StarmapDirectoryEntry> directory = _directory;
        if (directory.Count == 0) {
            return null;
        }

        string normalized = NormalizeKey(name);
        StarmapDirectoryEntry? self;
        if (!directory.TryGetValue(normalized, out self)) {
            string stripped = StripTrailingQualifiers(normalized);
            if (stripped.Length < 3 || !directory.TryGetValue(stripped, out self)) {
                return null;
            }
        }

        StarmapDirectoryEntry? current = self;
        // At most six parent hops, which also ends any cycle in the parent links. A blank parent,
        // one containing UNINITIALIZED, or a parent name with no directory entry ends the walk
        // with null.
        for (int hops = 0; hops < 6 && current != null; hops++) {
            string? parentName = current.ParentName;
            if (string.IsNullOrWhiteSpace(parentName) || parentName.Contains("UNINITIALIZED", StringComparison.OrdinalIgnoreCase)) {
                break;
            }

            // Parent reference is a name-based link — accept it only once it maps
            // onto a known starmap node, otherwise keep walking up the chain.
            StarmapResolution? resolved = ResolveCore(parentName);
            // Example: an entry whose parent name is "Area18" resolves through ResolveCore to the
            // AREA18 surface point. The result records the starting entry's upper-cased name, not
            // the parent's, alongside the matched node.
            if (resolved is not null) {
                return new StarmapResolution(resolved.Node, isDeparted, rawLocation, self.Name.ToUpperInvariant());
            }

            if (!directory.TryGetValue(NormalizeKey(parentName), out current)) {
                break;
            }
        }

        return null;
    }

    /// <summary>
    /// Rotates a point counter-clockwise about the Z axis by deg degrees, keeping Z. With 60,
    /// Hurston (12.85, 0, 0) becomes about (6.425, 11.128, 0), which is how the L4 presets are
    /// made; -60 gives L5.
    /// </summary>
    internal static (double X, double Y, double Z) RotateDeg(
        (double X, double Y, double Z) p, double deg) {
        double t = deg * Math.PI / 180;
        return (p.X * Math.Cos(t) - p.Y * Math.Sin(t),
            p.X * Math.Sin(t) + p.Y * Math.Cos(t), p.Z);
    }

    /// <summary>
    /// Scales every axis; 0.9 and 1.1 move a point toward or beyond the star along the same line,
    /// and -1 mirrors it through the star.
    /// </summary>
    internal static (double X, double Y, double Z) ScaleBy(
        (double X, double Y, double Z) p, double s) {
        return (p.X * s, p.Y * s, p.Z * s);
    }

    /// <summary>
    /// Point on a circle of the given radius at an angle in degrees measured from +X toward +Y;
    /// PolarGm(15, 38) is about (11.82, 9.23, 0).
    /// </summary>
    internal static (double X, double Y, double Z) PolarGm(double radiusGm, double angleDeg) {
        double t = angleDeg * Math.PI / 180;
        return (Math.Cos(t) * radiusGm, Math.Sin(t) * radiusGm, 0);
    }

    /// <summary>Match priority of whole-word aliases by body kind; lower values are tried first.</summary>
    internal static int WholeWordMatchOrder(StarmapBodyKind k) => k switch {
        StarmapBodyKind.Station => 0,
        StarmapBodyKind.JumpPoint => 1,
        StarmapBodyKind.SurfacePoi => 2,
        StarmapBodyKind.Moon => 3,
        StarmapBodyKind.Planet => 4,
        _ => 5
    };
}
