using System.Globalization;
using System.Windows.Data;

namespace dorvonix.Converters;

/// <summary>
/// True gives full opacity. Anything else gives the ConverterParameter as an invariant number,
/// or 0.3 when there is none.
/// </summary>
public sealed class BoolOpacityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is true)
            return 1.0;
        return parameter switch
        {
            double d => d,
            string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) => d,
            _ => 0.3
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
