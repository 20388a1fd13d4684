/*
 * Defines a fixed catalog of overlay telemetry values, each with a key, a display label, its audio
 * rule ids and a list of tunable numeric settings, plus row view models that wrap those
 * definitions for binding. Lookups by value key, and by value key plus setting key, search the
 * catalog ignoring case, and a summary string lists the audio rules for each value. The two row
 * classes hold per-row UI state (selection, overlay visibility, audio toggle) and raise
 * PropertyChanged only when that state actually changes.
 */
namespace dorvonix;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

public static class OverlayValueCatalog
{
    /// <summary>
    /// Used only inside the catalog. Arguments are positional in the order key, label, default,
    /// min, max, step, unit, digits, so the AUD FRAMES entry takes step 1, no unit and 0 digits
    /// from the defaults.
    /// </summary>
    private static OverlaySettingDefinition S(
        string key, string label, double defaultValue, double min, double max,
        double step = 1.0, string unit = "", int digits = 0)
        => new(key, label, defaultValue, min, max, step, unit, digits);

    /// <summary>
    /// Returns the first catalog entry whose key matches ignoring case, so "TTG" finds "ttg".
    /// Returns null when no entry matches.
    /// </summary>
    public static OverlayValueDefinition? Find(string key)
        => All.FirstOrDefault(value =>
            value.Key.Equals(key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Setting keys repeat across values (ttd-critical exists under both shield and hull), so the
    /// value key scopes the search. An unknown value key yields null through the null-conditional,
    /// and an unknown setting key also yields null.
    /// </summary>
    public static OverlaySettingDefinition? FindSetting(string valueKey, string settingKey)
        => Find(valueKey)?.Settings.FirstOrDefault(setting =>
            setting.Key.Equals(settingKey, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Builds one line for each value that reports audio, in catalog order, joined by the platform
    /// newline. If the time-to-ground entry counts as having audio, its line reads TIME TO GROUND —
    /// SINK RATE, HIGH SINK RATE, LOW ALTITUDE.
    /// </summary>
    public static string CoverageText
        => string.Join(Environment.NewLine, All
            .Where(value => value.HasAudio)
            .Select(value => value.Label + " — " + string.Join(", ",
                value.AudioRuleIds.Select(FormatRuleId))));

    /// <summary>
    /// Known ids map to display labels with hyphens turned into spaces, and shield-down becomes the
    /// plural SHIELDS DOWN. Any other id falls through to invariant upper-casing that keeps its
    /// hyphens, so "foo-bar" becomes FOO-BAR.
    /// </summary>
    private static string FormatRuleId(string id) => id switch
    {
        "sink-rate"           => "SINK RATE",
        "sink-rate-high"      => "HIGH SINK RATE",
        "low-altitude"        => "LOW ALTITUDE",
        "sustained-g"         => "SUSTAINED G",
        "high-g"              => "HIGH G",
        "g-loc-risk"          => "G-LOC RISK",
        "shield-failure"      => "SHIELD FAILURE",
        "shield-down"         => "SHIELDS DOWN",
        "shield-critical"     => "SHIELDS CRITICAL",
        "hull-critical"       => "HULL CRITICAL",
        "hull-failure"        => "HULL FAILURE",
        "boost-low"           => "BOOST LOW",
        "boost-critical"      => "BOOST CRITICAL",
        "hydrogen-fuel-low"   => "HYDROGEN FUEL LOW",
        "incoming-damage"     => "INCOMING DAMAGE",
        _                     => id.ToUpperInvariant()
    };

    /// <summary>
    /// Catalog order sets the order of CoverageText lines and of any list built from All. Values
    /// without audio pass an empty rule list, and several values pass null for their settings. Each
    /// setting is bounded by its min and max; for example, the TTG red threshold defaults to 8
    /// seconds within 0 to 120 in steps of 1.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<OverlayValueDefinition> All { get; } =
    [
        new("ttg", "TIME TO GROUND", ["sink-rate", "sink-rate-high", "low-altitude"],
            [
                S("critical", "RED <", 8, 0, 120, 1, "S", 0),
                S("warning", "AMBER <", 15, 0, 180, 1, "S", 0),
                S("sink-seconds", "SINK ALERT", 6, 1, 120, 1, "S", 0),
                S("sink-vs", "SINK DOWN", 5, 1, 100, 1, "M/S", 0),
                S("high-sink-vs", "HIGH SINK", 12, 1, 200, 1, "M/S", 0),
                S("high-sink-alt", "HIGH ALT", 80, 1, 2000, 5, "M", 0),
                S("pullup-g", "PULL-UP G", 3, 0.5, 15, 0.5, "G", 1),
                S("pullup-react", "REACT", 2, 0.5, 6, 0.5, "S", 1)
            ]),
        new("flight", "FLIGHT PATH", [],
            [
                S("path-green", "PATH GRN >", 0.5, -10, 20, .1, "DEG", 1),
                S("path-cyan", "PATH CYN >", -6, -30, 20, .5, "DEG", 1),
                S("path-amber", "PATH AMB >", -10, -45, 20, .5, "DEG", 1),
                S("climb-green", "CLIMB GRN >", 0, -20, 20, .5, "%", 1),
                S("climb-cyan", "CLIMB CYN >", -6, -50, 20, .5, "%", 1),
                S("climb-amber", "CLIMB AMB >", -10, -60, 20, .5, "%", 1)
            ]),
        new("gloc", "G-LOC RISK", ["sustained-g", "high-g", "g-loc-risk"], null),
        new("shield", "SHIELD", ["shield-failure", "shield-down", "shield-critical"],
            [
                S("ttd-critical", "TTD RED <", 5, 0, 60, 1, "S", 0),
                S("ttd-warning", "TTD AMBER <", 10, 0, 120, 1, "S", 0),
                S("recharge-green", "RECH GRN <", 5, 0, 60, 1, "S", 0),
                S("recharge-amber", "RECH AMB <", 15, 0, 120, 1, "S", 0),
                S("adv-down", "ADV DOWN <=", 1, 0, 100, 1, "%", 0),
                S("adv-critical", "ADV CRIT <", 20, 0, 100, 1, "%", 0),
                S("adv-low", "ADV LOW <", 45, 0, 100, 1, "%", 0),
                S("adv-failure", "ADV FAIL <", 5, 0, 60, 1, "S", 0)
            ]),
        new("hull", "HULL", ["hull-critical", "hull-failure"],
            [
                S("ttd-critical", "TTD RED <", 8, 0, 90, 1, "S", 0),
                S("ttd-warning", "TTD AMBER <", 20, 0, 180, 1, "S", 0),
                S("adv-critical", "ADV CRIT <", 30, 0, 100, 1, "%", 0),
                S("adv-damage", "ADV DMG <", 60, 0, 100, 1, "%", 0),
                S("adv-failure", "ADV FAIL <", 15, 0, 120, 1, "S", 0)
            ]),
        new("incoming", "INCOMING", ["incoming-damage"],
            [
                S("rate-warning", "AMBER >", 1.0, 0, 50, 0.1, "%/S", 1),
                S("rate-critical", "RED >", 5.0, 0, 100, 0.5, "%/S", 1),
                S("audio-rate", "AUDIO >", 1.0, 0, 50, 0.1, "%/S", 1),
                S("audio-confirm", "AUD FRAMES", 2, 1, 10),
                S("audio-quiet", "AUD QUIET", 5, 0, 60, 1, "S", 0)
            ]),
        new("energy", "ENERGY TREND", [],
            [
                S("accel", "ACCEL ±", 0.2, 0, 10, 0.05, "M/S²", 2),
                S("ps", "PS ±", 100, 0, 5000, 10, "KW/KG", 0)
            ]),
        new("turn", "TURN", [], null),
        new("turn-time", "TURN TIME", [], null),
        new("stop", "STOP DIST", [], null),
        new("fuel", "FUEL", ["hydrogen-fuel-low"],
            [
                S("endurance-critical", "RED <", 120, 0, 3600, 10, "S", 0),
                S("endurance-warning", "AMBER <", 300, 0, 7200, 10, "S", 0),
                S("audio-trigger", "AUDIO <=", 25, 0, 100, 1, "%", 0),
                S("audio-rearm", "REARM >", 30, 0, 100, 1, "%", 0)
            ]),
        new("boost", "BOOST", ["boost-low", "boost-critical"],
            [
                S("time-critical", "RED <", 3, 0, 60, 1, "S", 0),
                S("time-warning", "AMBER <", 10, 0, 120, 1, "S", 0),
                S("recharge-green", "RECH GRN <", 5, 0, 60, 1, "S", 0),
                S("recharge-amber", "RECH AMB <", 15, 0, 120, 1, "S", 0)
            ])
    ];
}

/// <summary>
/// Pairs one catalog definition with a selection flag for a pick list. Every member except
/// IsSelected reads straight from the definition.
/// </summary>
public sealed class TelemetryPickRow : INotifyPropertyChanged
{
    private bool _isSelected;

    public TelemetryPickRow(OverlayValueDefinition definition, bool selected)
    {
        Definition = definition;
        _isSelected = selected;
    }

    public OverlayValueDefinition Definition { get; }

    public string Label => Definition.Label;
    public string Key => Definition.Key;
    /// <summary>
    /// Comes only from the definition's audio flag and does not change with IsSelected.
    /// </summary>
    public string Detail => Definition.HasAudio ? "AUDIO" : "VISUAL";
    public bool HasAudio => Definition.HasAudio;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Writing back the same value returns early, so bound views get no redundant
            // notification.
            if (_isSelected == value)
                return;

            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}


/// <summary>
/// Row for one catalog value. It exposes the definition's data read-only and holds the mutable
/// overlay, audio and setting-editor state.
/// </summary>
public sealed class OverlayValueRowVm : INotifyPropertyChanged
{
    private bool _audioEnabled;
    /// <summary>
    /// Rows start visible on the overlay until a caller clears ShowOnOverlay.
    /// </summary>
    private bool _showOnOverlay = true;

    /// <summary>
    /// Filled by whatever builds the row. HasSettings and HasNoSettings read its current count on
    /// each access.
    /// </summary>
    public ObservableCollection<IOverlaySettingVm> Settings { get; } = new();

    public OverlayValueRowVm(OverlayValueDefinition definition, bool audioEnabled)
    {
        Definition = definition;
        // A requested audio flag is dropped for values without audio, so such rows start with
        // audio off.
        _audioEnabled = definition.HasAudio && audioEnabled;
    }

    public OverlayValueDefinition Definition { get; }
    public string Key => Definition.Key;
    public string Label => Definition.Label;
    public System.Collections.Generic.IReadOnlyList<string> AudioRuleIds => Definition.AudioRuleIds;
    public bool HasAudio => Definition.HasAudio;

    public System.Collections.Generic.IReadOnlyList<OverlaySettingDefinition> SettingDefinitions => Definition.Settings;

    public bool HasSettings => Settings.Count > 0;
    public bool HasNoSettings => !HasSettings;
    /// <summary>
    /// Only the gloc row, matched ignoring case, reports G-force settings. In the catalog, that row
    /// passes null settings.
    /// </summary>
    public bool HasGForceSettings => Key.Equals("gloc", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Supplied by the row's owner. ResetSettings does nothing until this is assigned.
    /// </summary>
    internal Action? ResetAction { get; set; }

    public void ResetSettings() => ResetAction?.Invoke();

    public bool ShowOnOverlay
    {
        get => _showOnOverlay;
        set
        {
            if (_showOnOverlay == value)
                return;

            _showOnOverlay = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowOnOverlay)));
        }
    }

    public bool AudioEnabled
    {
        get => _audioEnabled;
        set
        {
            // Writes are ignored for rows without audio, which together with the constructor check
            // keeps audio off for them.
            if (!HasAudio || _audioEnabled == value)
                return;

            _audioEnabled = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AudioEnabled)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Base for observable types. Derived setters call Set, which stores the value and notifies only
/// when it differs.
/// </summary>
public abstract class VoipObservable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling member's name, so a property setter can call Raise()
    /// without naming itself.
    /// </summary>
    protected void Raise([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Compares using the default equality comparer for T. It returns false and raises nothing when
    /// the values are equal, and returns true after storing and notifying, so callers can run
    /// follow-up work only on a real change.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        Raise(name);
        return true;
    }
}
