/*
 * Returns the logical negation in both binding directions; any non-bool value, including null,
 * counts as false and so yields true.
 */
using System.Globalization;
using System.Windows.Data;

namespace dorvonix;

public sealed class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        !(value is bool boolValue && boolValue);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        !(value is bool boolValue && boolValue);
}
