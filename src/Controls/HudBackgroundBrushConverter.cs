/*
 * One-way binding converter that turns a double opacity into a frozen SolidColorBrush. The brush
 * keeps the base color's RGB and multiplies the base color's alpha by the opacity; the base color
 * is read from the converter parameter string.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace dorvonix.Controls
{
    public sealed class HudBackgroundBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is not a finite double counts as opacity 1; otherwise it is clamped to
            // 0–1. Example: base alpha 200 at opacity 0.5 gives alpha 100.
            double opacity = value is double d && double.IsFinite(d) ? Math.Clamp(d, 0, 1) : 1;
            var baseColor = ParseColor(parameter as string);
            var brush = new SolidColorBrush(Color.FromArgb(
                (byte)Math.Round(baseColor.A * opacity),
                baseColor.R,
                baseColor.G,
                baseColor.B));
            brush.Freeze();
            return brush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }

        private static Color ParseColor(string? text)
        {
            try
            {
                // A null parameter uses the default string. Any parse exception returns the same
                // default color, built directly.
                return (Color)ColorConverter.ConvertFromString(text ?? "#060E0A");
            }
            catch
            {
                return Color.FromRgb(0x06, 0x0E, 0x0A);
            }
        }
    }
}
