/*
 * Edits one numeric field inside a GForceSettings object that is reached only through the supplied
 * delegates. Reading calls _read, then _get. Writing parses the text, clamps it to the
 * definition's range, passes the current settings and the new value to _with, and hands the result
 * to _write. Every edit raises PropertyChanged for ValueText, whether it was stored or not, so the
 * bound text re-reads the stored value.
 */
using System.ComponentModel;
using System.Globalization;
using dorvonix.Models;

namespace dorvonix;

/// <summary>
/// One tunable of the G-Force profile. Reads and persists through the
/// supplied <see cref="GForceSettings"/> delegates.
/// </summary>
public sealed class GForceSettingVm : IOverlaySettingVm, INotifyPropertyChanged
{
    private readonly OverlaySettingDefinition _definition;
    private readonly Func<GForceSettings> _read;
    private readonly Action<GForceSettings> _write;
    private readonly Func<GForceSettings, double> _get;
    /// <summary>
    /// Takes the current settings and the new value and returns the settings object that gets
    /// persisted.
    /// </summary>
    private readonly Func<GForceSettings, double, GForceSettings> _with;

    public GForceSettingVm(
        OverlaySettingDefinition definition,
        Func<GForceSettings> read,
        Action<GForceSettings> write,
        Func<GForceSettings, double> get,
        Func<GForceSettings, double, GForceSettings> with)
    {
        _definition = definition;
        _read = read;
        _write = write;
        _get = get;
        _with = with;
    }

    public string Label => _definition.Label;
    public string Unit => _definition.Unit;
    public string DefaultText => _definition.DefaultText;

    public string ToolTip =>
        $"{_definition.Label} // default {_definition.Format(_definition.Default)} // range {Format(_definition.Min)}–{Format(_definition.Max)} // current G profile";

    public string ValueText
    {
        get => Format(_get(_read()));
        set
        {
            if (!TryParse(value, out var parsed))
            {
                // Nothing is written for unparsable text; raising the change event makes the
                // binding show the stored value again.
                Refresh();
                return;
            }

            // For example, with Min 0 and Max 5, the input "7,5" parses to 7.5 and is stored as 5.
            parsed = Math.Clamp(parsed, _definition.Min, _definition.Max);
            _write(_with(_read(), parsed));
            Refresh();
        }
    }

    public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ValueText)));

    /// <summary>
    /// Digits sets the decimal places, so Digits 2 shows 1.5 as "1.50"; unlike the definition's
    /// Format, no unit is appended.
    /// </summary>
    private string Format(double value) =>
        value.ToString("F" + _definition.Digits, CultureInfo.InvariantCulture);

    private static bool TryParse(string? text, out double value)
    {
        var cleaned = text?.Trim();

        if (double.TryParse(cleaned, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            return true;
        }

        // The invariant culture rejects "1,5", so commas are swapped for dots and it reads as 1.5;
        // null or blank text still fails.
        return double.TryParse(cleaned?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
