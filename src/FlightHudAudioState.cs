/*
 * Groups alert rule ids under HUD row keys and exposes each group's combined enabled state through
 * an indexer backed by the audio service. A row reads as enabled when any of its rules is enabled,
 * and setting a row writes the value to every rule in it. Each change calls the optional callback
 * and then Refresh, so bound views re-read the rows and both aggregate properties. Snapshots store
 * and restore row states by key.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using dorvonix.Services;

namespace dorvonix;

/// <summary>
/// Observable adapter for the fixed Fleet Flight HUD audio controls. The XAML
/// binds to this one indexer so the entire on-screen set shares one enabled view
/// per rule id while every other surface keeps its existing policy.
/// </summary>
public sealed class FlightHudAudioState : INotifyPropertyChanged
{
    /// <summary>
    /// Keys compare case-insensitively, so "GEAR" and "gear" are the same row.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> RulesByKey =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["altitude"] = ["low-altitude"],
            ["ttg"] = ["sink-rate", "sink-rate-high"],
            ["gear"] = ["gear-up", "gear-overspeed"],
            ["coupling"] = ["decoupled-low"],
            ["gload"] = ["high-g", "sustained-g", "g-loc-risk"],
            ["boost"] = ["boost-low", "boost-critical"],
            ["hydrogen"] = ["hydrogen-fuel-low"],
            ["shield"] = ["shield-failure", "shield-down", "shield-critical", "incoming-damage"],
            ["hull"] = ["hull-critical", "hull-failure"],
            ["cm"] = ["countermeasures-empty", "countermeasures-low"],
            ["annunciators"] = ["annunciator-missiles"],
        };

    /// <summary>
    /// ResetPreset(true) uses only these keys, and any entry not found in RulesByKey is skipped.
    /// </summary>
    private static readonly string[] EssentialsKeys = ["gload", "boost", "shield", "hull", "hydrogen"];
    private readonly AudioAlertService _audio;
    private readonly Action? _onChanged;

    public FlightHudAudioState(AudioAlertService audio, Action? onChanged = null)
    {
        _audio = audio;
        _onChanged = onChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// True when at least one rule across all rows is enabled.
    /// </summary>
    public bool AnyEnabled => RulesByKey.Values.SelectMany(ids => ids).Any(_audio.IsEnabled);
    public string AllToggleText => AnyEnabled ? "AUDIO ON" : "AUDIO OFF";

    /// <summary>Gets or sets one HUD row's combined enabled state.</summary>
    public bool this[string key]
    {
        get => !string.IsNullOrWhiteSpace(key)
               && RulesByKey.TryGetValue(key, out var ids)
               && ids.Any(_audio.IsEnabled);
        set
        {
            // A mixed row, such as gear with only "gear-up" enabled, already reads true, so
            // setting it to true is skipped and "gear-overspeed" stays off.
            if (string.IsNullOrWhiteSpace(key) || !RulesByKey.TryGetValue(key, out var ids) || this[key] == value)
                return;
            foreach (var id in ids) _audio.SetEnabled(id, value);
            _onChanged?.Invoke();
            Refresh();
        }
    }

    public void ToggleAll()
    {
        // If anything is on, everything turns off; everything turns on only when all rules are
        // off.
        var enabled = !AnyEnabled;
        foreach (var id in RulesByKey.Values.SelectMany(ids => ids).Distinct(StringComparer.OrdinalIgnoreCase))
            _audio.SetEnabled(id, enabled);
        _onChanged?.Invoke();
        Refresh();
    }

    public void ResetPreset(bool essentials)
    {
        // The reset only enables rules: rows outside the chosen keys keep their current state, so
        // the essentials preset leaves altitude or gear as they were.
        IEnumerable<string> keys = essentials ? EssentialsKeys : RulesByKey.Keys;
        foreach (var key in keys)
            if (RulesByKey.TryGetValue(key, out var ids))
                foreach (var id in ids) _audio.SetEnabled(id, true);
        _onChanged?.Invoke();
        Refresh();
    }

    /// <summary>Exports the HUD row states only.</summary>
    public Dictionary<string, bool> ExportSnapshot()
    {
        // A partially enabled row exports as true, so applying the snapshot later enables all of
        // that row's rules.
        var snapshot = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        foreach (var key in RulesByKey.Keys)
            snapshot[key] = this[key];
        return snapshot;
    }

    /// <summary>Applies known keys only; unknown persisted keys are ignored.</summary>
    public void ApplySnapshot(IDictionary<string, bool>? states)
    {
        if (states is null) return;
        // The callback and refresh run even when no key matched.
        foreach (var (key, enabled) in states)
            if (!string.IsNullOrWhiteSpace(key) && RulesByKey.TryGetValue(key, out var ids))
                foreach (var id in ids) _audio.SetEnabled(id, enabled);
        _onChanged?.Invoke();
        Refresh();
    }

    public void Refresh()
    {
        // "Item[]" is the property name that bindings use for indexer changes, so every bound row
        // re-reads its value.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AnyEnabled)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AllToggleText)));
    }
}
