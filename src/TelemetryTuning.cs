using System.Collections.Generic;

namespace dorvonix;

/// <summary>
/// Shared store for the per-overlay-value tuning. Holds the live dictionary
/// instance handed in through <see cref="Attach"/>; reads fall back to the
/// catalog defaults; resets are scoped per value.
/// </summary>
public sealed class TelemetryTuning
{
    private Dictionary<string, Dictionary<string, double>> _store = new();
    private Action? _save;

    public void Attach(Dictionary<string, Dictionary<string, double>> store, Action save)
    {
        // A null store becomes an empty dictionary, so Get and Set never see null.
        _store = store ?? new Dictionary<string, Dictionary<string, double>>();
        _save = save;
    }

    /// <summary>Read a setting's current value, falling back to the catalog
    /// default when there is no override.</summary>
    public double Get(string valueKey, string settingKey)
    {
        if (_store.TryGetValue(valueKey, out var per)
            && per.TryGetValue(settingKey, out var raw)
            && double.IsFinite(raw))
        {
            return raw;
        }

        // If the key has no override and no catalog entry, the result is 0.
        return OverlayValueCatalog.FindSetting(valueKey, settingKey)?.Default ?? 0;
    }

    /// <summary>Set a single setting, clamping to its catalog range and
    /// saving the store.</summary>
    public void Set(string valueKey, string settingKey, double value)
    {
        var definition = OverlayValueCatalog.FindSetting(valueKey, settingKey);
        if (definition is not null)
        {
            value = Math.Clamp(value, definition.Min, definition.Max);
        }

        // Settings missing from the catalog are stored unclamped.
        if (!_store.TryGetValue(valueKey, out var per))
        {
            // Setting keys within one value are case-insensitive. Lookup of the outer value key
            // follows the attached dictionary's comparer.
            per = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            _store[valueKey] = per;
        }

        per[settingKey] = value;
        // Each edit saves at once. Before Attach, changes stay in memory only.
        _save?.Invoke();
    }

    /// <summary>Remove every stored setting for one overlay value.</summary>
    public void Reset(string valueKey)
    {
        // Saves only when something was actually removed.
        if (_store.Remove(valueKey))
        {
            _save?.Invoke();
        }
    }
}
