/*
 * Builds the starmap panel's fixed visual set: a generated starfield, a set of station ids, a
 * monospace font, colors, brushes and dash patterns, plus two small nested types. Every field is
 * static readonly, so these objects are created once and shared by all panel instances rather than
 * rebuilt per control. Within this file the static initializers run from top to bottom.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using dorvonix.Models;

namespace dorvonix.Controls;

public partial class FleetStarmapPanel : UserControl
{
    static readonly (double X, double Y, double Size, double Opacity, byte R, byte G, byte B)[] Starfield = BuildStarfield();
    /// <summary>
    /// Lookups ignore case, so an id of "Levski" or "GRIMHEX" still counts as a member of this set.
    /// </summary>
    static readonly HashSet<string> MajorStationIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "everus", "seraphim", "baijini", "tressler", "grimhex", "kareah",
        "checkmate", "orbituary", "ruin-station", "starlight",
        "patch-city", "gaslight", "endgame", "levski",
    };

    static readonly FontFamily MonoFont = new("Consolas");
    // Holographic starmap: cyan/white ice palette.
    static readonly Color HoloCyanColor = Color.FromRgb(98, 210, 238);
    static readonly Color HoloSlateColor = Color.FromRgb(82, 142, 166);
    static readonly Color HoloWhiteColor = Color.FromRgb(236, 247, 255);
    /// <summary>
    /// Each Freeze call takes four byte values. CyanSoftBrush below repeats CyanBrush's last three
    /// values and has 85 instead of 255 as its first, so the two differ only in that first value.
    /// </summary>
    static readonly SolidColorBrush HoloWhiteBrush = Freeze(242, 236, 247, 255);
    static readonly SolidColorBrush OrbitStroke = Freeze(104, 88, 200, 232);
    static readonly SolidColorBrush GridStroke = Freeze(28, 72, 168, 200);
    static readonly SolidColorBrush AxisCrosshairStroke = Freeze(70, 98, 200, 230);
    static readonly SolidColorBrush AzimuthTextBrush = Freeze(112, 122, 206, 228);
    static readonly SolidColorBrush TetherStroke = Freeze(68, 90, 184, 214);
    static readonly SolidColorBrush LabelBrush = Freeze(246, 238, 248, 255);
    static readonly SolidColorBrush SubLabelBrush = Freeze(204, 196, 226, 240);
    static readonly SolidColorBrush MutedLabelBrush = Freeze(150, 132, 180, 200);
    static readonly SolidColorBrush TagBg = Freeze(220, 4, 11, 15);
    static readonly SolidColorBrush PinBg = Freeze(236, 5, 13, 18);
    static readonly SolidColorBrush CyanBrush = Freeze(255, 90, 216, 230);
    static readonly SolidColorBrush CyanSoftBrush = Freeze(85, 90, 216, 230);
    static readonly SolidColorBrush AmberBrush = Freeze(255, 255, 180, 76);
    static readonly SolidColorBrush GreenBrightBrush = Freeze(255, 108, 245, 160);
    static readonly SolidColorBrush RedBrush = Freeze(255, 255, 94, 94);
    static readonly SolidColorBrush GlaciemBeltBrush = Freeze(32, 104, 196, 226);
    static readonly SolidColorBrush AaronHaloBrush = Freeze(28, 88, 176, 206);
    /// <summary>
    /// WPF measures dash and gap lengths in multiples of the stroke thickness, so [5, 3] draws five
    /// thicknesses of line and then three of gap, and the pattern scales with line width.
    /// </summary>
    static readonly DoubleCollection DashedArray = FreezeDash([5, 3]);
    static readonly DoubleCollection FineDashArray = FreezeDash([2, 2]);
    static readonly DoubleCollection BeltDashArray = FreezeDash([3, 5]);
    static readonly DoubleCollection RouteDashArray = FreezeDash([6, 3]);
    /// <summary>
    /// Initialized last in this file, so Starfield and every brush above are already assigned when
    /// CreateStarfieldImage runs.
    /// </summary>
    static readonly ImageSource StarfieldImage = CreateStarfieldImage();

    /// <summary>
    /// A readonly record struct gives value equality and no heap allocation per point. Scale and
    /// Depth travel with the screen X and Y.
    /// </summary>
    readonly record struct ProjectedPoint(double X, double Y, double Scale, double Depth);

    /// <summary>
    /// Holds per-box animation state. Every member except Finished is required and init-only, so an
    /// instance must be fully filled in its object initializer, and only Finished can change
    /// afterward.
    /// </summary>
    sealed class HoloCascadeBoxFx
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
}
