using System.Globalization;
using System.Windows.Data;

namespace dorvonix.Converters;

/// <summary>
/// Header label for the flight HUD preset: true is the Essentials layout, anything else Full.
/// </summary>
public sealed class HudModeLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is true ? "ESSENTIALS" : "FULL";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
