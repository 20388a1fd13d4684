/*
 * Static helpers for drawing onto a DrawingContext: shared monospaced typefaces, a text call, and
 * frozen pens and faded brushes. It also holds degree math for headings, such as wrapping, signed
 * difference, compass labels and polar points.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace dorvonix.Controls
{
    internal static class HudDraw
    {
        /// <summary>
        /// WPF tries the comma-separated family names in order and uses the first one installed.
        /// </summary>
        private static readonly FontFamily MonoFamily = new("Cascadia Mono, Consolas, Courier New");
        public static readonly Typeface Mono = new(MonoFamily,
            FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        public static readonly Typeface MonoBold = new(MonoFamily,
            FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

        public static void Text(DrawingContext dc, string text, Point origin,
            double size, Brush brush, TextAlignment alignment = TextAlignment.Left,
            bool bold = false, double pixelsPerDip = 1)
        {
            // Null or empty text draws nothing.
            if (string.IsNullOrEmpty(text)) return;
            // With Center or Right alignment, origin.X marks the centre or right edge of the text
            // instead of its left edge.
            var ft = new FormattedText(text, CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, bold ? MonoBold : Mono,
                size, brush, pixelsPerDip)
            {
                TextAlignment = alignment
            };
            dc.DrawText(ft, origin);
        }

        public static Pen MakePen(Brush brush, double thickness = 1.0,
            PenLineCap cap = PenLineCap.Flat)
        {
            var pen = new Pen(brush, thickness) { StartLineCap = cap, EndLineCap = cap };
            pen.Freeze();
            return pen;
        }

        /// <summary>
        /// Only solid brushes are faded; any other brush is returned unchanged. Opacity is set on
        /// the brush, so it multiplies any alpha already in the color.
        /// </summary>
        public static Brush Fade(Brush brush, double opacity)
        {
            if (brush is not SolidColorBrush solid) return brush;
            var result = new SolidColorBrush(solid.Color)
            {
                Opacity = Math.Clamp(opacity, 0, 1)
            };
            result.Freeze();
            return result;
        }

        /// <summary>
        /// Wraps into the range 0 up to (not including) 360, with NaN and infinities becoming 0.
        /// For example, -90 becomes 270 and 725 becomes 5.
        /// </summary>
        public static double NormalizeHeading(double heading)
        {
            if (double.IsNaN(heading) || double.IsInfinity(heading)) return 0;
            double v = heading % 360;
            return v < 0 ? v + 360 : v;
        }

        /// <summary>
        /// Returns a signed difference between -180 and 180. Value 10 against reference 350 gives
        /// +20; value 350 against reference 10 gives -20.
        /// </summary>
        public static double ShortestDelta(double value, double reference)
        {
            double d = (value - reference) % 360;
            if (d > 180) d -= 360;
            else if (d < -180) d += 360;
            return d;
        }

        public static string Cardinal(double heading)
        {
            // Rounds to the nearest 45° sector, and % 8 folds 360 back to N. Math.Round sends
            // midpoints to the even number, so 22.5 gives N but 67.5 gives E.
            return ((int)Math.Round(NormalizeHeading(heading) / 45) % 8) switch
            {
                0 => "N",
                1 => "NE",
                2 => "E",
                3 => "SE",
                4 => "S",
                5 => "SW",
                6 => "W",
                _ => "NW"
            };
        }

        /// <summary>
        /// Angles are measured from the +X axis. Because screen Y grows downward, 90° points down:
        /// centre (100,100) with radius 50 at 90° gives (100,150).
        /// </summary>
        public static Point Polar(Point centre, double radius, double degrees)
        {
            double radians = degrees * Math.PI / 180.0;
            return new Point(
                centre.X + Math.Cos(radians) * radius,
                centre.Y + Math.Sin(radians) * radius);
        }
    }
}
