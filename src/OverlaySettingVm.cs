using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using dorvonix.Models;

namespace dorvonix;

/// <summary>
/// One overlay-value tunable. Lives in the per-value panel and live-writes
/// its <see cref="OverlaySettingDefinition.Key"/> on edit.
/// </summary>
public sealed class OverlaySettingVm : IOverlaySettingVm, INotifyPropertyChanged
{
    private readonly TelemetryTuning _tuning;
    private readonly string _valueKey;
    private readonly OverlaySettingDefinition _definition;

    public OverlaySettingVm(TelemetryTuning tuning, string valueKey, OverlaySettingDefinition definition)
    {
        _tuning = tuning;
        _valueKey = valueKey;
        _definition = definition;
    }

    public string Label => _definition.Label;
    public string Unit => _definition.Unit;
    public string DefaultText => _definition.DefaultText;

    /// <summary>
    /// Unlike the definition's own Format, this leaves out the unit, so the range shows bare
    /// numbers.
    /// </summary>
    public string ToolTip =>
        $"{_definition.Label} // default {_definition.Format(_definition.Default)} // range {Format(_definition.Min)}–{Format(_definition.Max)}";

    /// <summary>The editable text. Two-way bound; writes on edit, clamped
    /// to the min/max range and then persisted.</summary>
    public string ValueText
    {
        get => Format(_tuning.Get(_valueKey, _definition.Key));
        set
        {
            if (!TryParse(value, out var parsed))
            {
                // A bad edit falls back to the current value rather than corrupting it.
                Refresh();
                return;
            }

            // Clamping happens inside TelemetryTuning.Set, and only when the catalog has a
            // matching entry. The catalog range is used, not this definition's.
            _tuning.Set(_valueKey, _definition.Key, parsed);
            // Re-reading after the write shows the clamped, formatted value. For example, typing
            // 250 with Max 100 redisplays "100".
            Refresh();
        }
    }

    public void Refresh() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ValueText)));

    private string Format(double value) =>
        value.ToString("F" + _definition.Digits, CultureInfo.InvariantCulture);

    private static bool TryParse(string? text, out double value)
    {
        var cleaned = text?.Trim();

        // NumberStyles.Float does not allow thousands separators, so "1,5" fails here and is
        // retried below as "1.5". Null or blank text fails both attempts.
        if (double.TryParse(cleaned, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            return true;
        }

        // Also accept a comma decimal separator.
        return double.TryParse(cleaned?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
