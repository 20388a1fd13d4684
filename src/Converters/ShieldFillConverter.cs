using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace dorvonix.Converters;

/// <summary>
/// Tints the shield face from [CmShieldState, CmRadarQuad]: red when the state reads down, failed
/// or off, amber while it charges or runs low, green otherwise and transparent with no state. A
/// set radar quad (true or non-zero) makes the tint stronger.
/// </summary>
public sealed class ShieldFillConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        string? state = ShieldPathConverter.At(values, 0)?.ToString()?.ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(state))
            return Brushes.Transparent;

        object? quad = ShieldPathConverter.At(values, 1);
        byte alpha = quad is true || quad is int n && n != 0 ? (byte)0x55 : (byte)0x26;

        Color color = state.Contains("DOWN") || state.Contains("FAIL") || state.Contains("OFF")
            ? Color.FromArgb(alpha, 0xFF, 0x5B, 0x5B)
            : state.Contains("CHARG") || state.Contains("LOW")
                ? Color.FromArgb(alpha, 0xFF, 0xB4, 0x54)
                : Color.FromArgb(alpha, 0x6A, 0xF7, 0xA0);

        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
