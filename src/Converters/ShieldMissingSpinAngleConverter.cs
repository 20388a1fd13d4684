using System.Globalization;
using System.Windows.Data;

namespace dorvonix.Converters;

/// <summary>
/// Angle of the "missing" hexagon ring from [IsShieldMissing, CmShdFrontPct]: 0 while shields are
/// present; when missing, turned 30° off its rest pose and a further 3.6° per front percent.
/// </summary>
public sealed class ShieldMissingSpinAngleConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (ShieldPathConverter.At(values, 0) is not true)
            return 0.0;
        return 30.0 + 3.6 * (ShieldPathConverter.Percent(ShieldPathConverter.At(values, 1)) ?? 0);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
