/*
 * Holds the per-element flight HUD settings (which elements are hidden, their opacities, and
 * atmosphere-only overrides), loading them from SettingsStore in the constructor. Each change that
 * has an effect saves the affected settings and raises PropertyChanged for "Item[]" so that
 * bindings to the indexer re-read their values. Keys fall into scopes by prefix: "comms_", "ess_"
 * (essentials) or neither. Presets reset or restore only the keys in one scope.
 */
using System.ComponentModel;
using dorvonix.Services;

namespace dorvonix;

public sealed class FlightHudVisibilityState : INotifyPropertyChanged
{
    private readonly HashSet<string> _hidden;
    private readonly Dictionary<string, double> _opacities;
    private readonly Dictionary<string, bool> _atmoOnlyOverrides;

    /// <summary>Elements shown by default only in atmosphere (Atmo HUD column).</summary>
    private static readonly HashSet<string> DefaultAtmoOnlyKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "center_alt_hdr", "center_alttape", "center_altitude", "center_ralt", "center_vsi", "center_ttg",
        "alt_atmo_aero", "right_flightpath", "right_bank",
    };

    public FlightHudVisibilityState(IEnumerable<string> hiddenKeys)
    {
        // The hidden set compares keys case-insensitively, but keys passed here are not trimmed,
        // unlike those added by HideKeys or ApplySnapshot.
        _hidden = new HashSet<string>(hiddenKeys, StringComparer.OrdinalIgnoreCase);
        _opacities = SettingsStore.LoadFlightHudElementOpacities();
        _atmoOnlyOverrides = SettingsStore.LoadFlightHudElementAtmoOnly();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool this[string key]
    {
        // A null or blank key always reads as visible, and so does any key not in the hidden set.
        get => string.IsNullOrWhiteSpace(key) || !_hidden.Contains(key);
        set
        {
            if (string.IsNullOrWhiteSpace(key)) return;
            // Add or Remove returns false when the key is already in the requested state, so a
            // no-op write neither saves nor notifies.
            var changed = value ? _hidden.Remove(key) : _hidden.Add(key);
            if (!changed) return;

            SettingsStore.SaveFlightHudHiddenElements(_hidden);
            // "Item[]" is the property name WPF watches for indexer changes, so every indexer
            // binding refreshes.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }

    public double GetOpacity(string key)
    {
        // A missing entry means full opacity, and stored values are clamped into the range 0.15 to
        // 1.0 when read.
        if (string.IsNullOrWhiteSpace(key) || !_opacities.TryGetValue(key, out var value))
            return 1.0;
        return Math.Clamp(value, 0.15, 1.0);
    }

    public void AdjustOpacity(string key, double delta)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        var current = GetOpacity(key);
        // For example, a current value of 0.2 with a delta of -0.1 gives 0.1, which is clamped to
        // 0.15; the result is rounded to two decimals.
        var next = Math.Round(Math.Clamp(current + delta, 0.15, 1.0), 2);
        // At the floor, 0.15 plus -0.05 still gives 0.15, so the method returns without saving.
        if (Math.Abs(next - current) < 0.005) return;
        // A value back at 1.0 drops the entry, so only non-default opacities are stored.
        if (Math.Abs(next - 1.0) < 0.01)
            _opacities.Remove(key);
        else
            _opacities[key] = next;

        SettingsStore.SaveFlightHudElementOpacities(_opacities);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }

    public bool IsAtmoOnly(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return false;
        // An explicit override takes precedence over the default atmosphere list.
        return _atmoOnlyOverrides.TryGetValue(key, out var value) ? value : DefaultAtmoOnlyKeys.Contains(key);
    }

    public void SetAtmoOnly(string key, bool atmoOnly)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        if (IsAtmoOnly(key) == atmoOnly) return;

        var defaultAtmoOnly = DefaultAtmoOnlyKeys.Contains(key);
        // Overrides store only differences from the default. Setting "center_vsi" to false stores
        // false, and setting it back to true removes the entry.
        if (atmoOnly == defaultAtmoOnly)
            _atmoOnlyOverrides.Remove(key);
        else
            _atmoOnlyOverrides[key.Trim()] = atmoOnly;

        SettingsStore.SaveFlightHudElementAtmoOnly(_atmoOnlyOverrides);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }

    public void ToggleAtmoOnly(string key) => SetAtmoOnly(key, !IsAtmoOnly(key));

    public void ResetAll()
    {
        // Skips saving and notifying when there is nothing to clear.
        if (_hidden.Count == 0 && _opacities.Count == 0 && _atmoOnlyOverrides.Count == 0) return;

        _hidden.Clear();
        _opacities.Clear();
        _atmoOnlyOverrides.Clear();
        SaveAndNotify();
    }

    public void ResetPreset(bool essentials, bool comms = false)
    {
        // Clears all three kinds of setting, but only for keys in the chosen scope.
        var hiddenRemoved = _hidden.RemoveWhere(key => MatchesScope(key, essentials, comms));
        var opacityKeys = _opacities.Keys.Where(key => MatchesScope(key, essentials, comms)).ToList();
        foreach (var key in opacityKeys)
            _opacities.Remove(key);
        var atmoKeys = _atmoOnlyOverrides.Keys.Where(key => MatchesScope(key, essentials, comms)).ToList();
        foreach (var key in atmoKeys)
            _atmoOnlyOverrides.Remove(key);
        if (hiddenRemoved > 0 || opacityKeys.Count > 0 || atmoKeys.Count > 0)
            SaveAndNotify();
    }

    public IReadOnlyList<string> GetHiddenKeys(bool essentials, bool comms = false)
        => _hidden.Where(k => MatchesScope(k, essentials, comms))
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Clears only hidden keys in the scope; opacity and atmosphere overrides stay as they are.
    /// </summary>
    public void RestoreHiddenForPreset(bool essentials, bool comms = false)
    {
        var removed = _hidden.RemoveWhere(k => MatchesScope(k, essentials, comms));
        if (removed > 0) SaveAndNotify();
    }

    public void HideKeys(IEnumerable<string> keys)
    {
        var changed = false;
        foreach (var key in keys)
        {
            if (!string.IsNullOrWhiteSpace(key) && _hidden.Add(key.Trim()))
                changed = true;
        }
        if (changed) SaveAndNotify();
    }

    /// <summary>
    /// The snapshot leaves out atmosphere-only overrides and returns copies, not the live
    /// collections.
    /// </summary>
    public (List<string> HiddenKeys, Dictionary<string, double> Opacities) ExportSnapshot()
        => (_hidden.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList(),
            new Dictionary<string, double>(_opacities, StringComparer.OrdinalIgnoreCase));

    public void ApplySnapshot(IEnumerable<string> hiddenKeys, IDictionary<string, double>? opacities)
    {
        _hidden.Clear();
        if (hiddenKeys != null)
        {
            foreach (var key in hiddenKeys)
            {
                if (!string.IsNullOrWhiteSpace(key))
                    _hidden.Add(key.Trim());
            }
        }

        _opacities.Clear();
        if (opacities != null)
        {
            foreach (var (key, value) in opacities)
            {
                // Skips blank keys and non-finite values such as NaN.
                if (string.IsNullOrWhiteSpace(key) || !double.IsFinite(value)) continue;
                var clamped = Math.Round(Math.Clamp(value, 0.15, 1.0), 2);
                // Values that round to 1.0 are not stored, matching AdjustOpacity.
                if (Math.Abs(clamped - 1.0) >= 0.01)
                    _opacities[key.Trim()] = clamped;
            }
        }

        // Always saves and notifies, even when the applied data equals the current state.
        SaveAndNotify();
    }

    private void SaveAndNotify()
    {
        SettingsStore.SaveFlightHudHiddenElements(_hidden);
        SettingsStore.SaveFlightHudElementOpacities(_opacities);
        SettingsStore.SaveFlightHudElementAtmoOnly(_atmoOnlyOverrides);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }

    private static bool IsEssentialsKey(string key) =>
        key.StartsWith("ess_", StringComparison.OrdinalIgnoreCase);

    private static bool IsCommsKey(string key) =>
        key.StartsWith("comms_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// When comms is true, only "comms_" keys match. Otherwise comms keys never match, and
    /// essentials picks "ess_" keys versus the rest. For example, "right_bank" matches when
    /// essentials is false.
    /// </summary>
    private static bool MatchesScope(string key, bool essentials, bool comms) =>
        comms ? IsCommsKey(key) : !IsCommsKey(key) && IsEssentialsKey(key) == essentials;
}
