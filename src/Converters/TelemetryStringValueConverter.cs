using System.Globalization;
using System.Windows.Data;

namespace dorvonix.Converters;

/// <summary>
/// Shows a telemetry value as text. A missing value (null, blank text, NaN or infinity) shows the
/// ConverterParameter, or a dash when there is none; numbers are formatted invariantly.
/// </summary>
public sealed class TelemetryStringValueConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        string missing = parameter as string ?? "—";
        return value switch
        {
            null => missing,
            string s => string.IsNullOrWhiteSpace(s) ? missing : s,
            double d => double.IsFinite(d) ? d.ToString("0.##", CultureInfo.InvariantCulture) : missing,
            float f => float.IsFinite(f) ? f.ToString("0.##", CultureInfo.InvariantCulture) : missing,
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? missing
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
