/*
 * Describes tunable settings by key, label, default and range. Format renders a value with fixed
 * decimals and an optional unit. OverlayValueDefinition groups settings and audio rule IDs under
 * one value key.
 */
using System.Globalization;

namespace dorvonix;

public sealed record OverlaySettingDefinition(
    string Key,
    string Label,
    double Default,
    double Min,
    double Max,
    double Step = 1,
    string Unit = "",
    int Digits = 0)
{
    public string Format(double value)
    {
        var text = value.ToString("F" + Digits, CultureInfo.InvariantCulture);
        // For example, with Digits 2 and Unit "g", 1.5 becomes "1.50 g"; with an empty unit, only
        // "1.50".
        return string.IsNullOrEmpty(Unit) ? text : text + " " + Unit;
    }

    public string DefaultText => "DEF " + Format(Default);
}

public sealed class OverlayValueDefinition
{
    public OverlayValueDefinition(string key, string label, string[] audioRuleIds, IReadOnlyList<OverlaySettingDefinition>? settings = null)
    {
        Key = key;
        Label = label;
        AudioRuleIds = audioRuleIds;
        // A null list becomes an empty array, so HasSettings returns false instead of throwing.
        Settings = settings ?? Array.Empty<OverlaySettingDefinition>();
    }

    public string Key { get; }
    public string Label { get; }
    public string[] AudioRuleIds { get; }
    public IReadOnlyList<OverlaySettingDefinition> Settings { get; }
    public bool HasAudio => AudioRuleIds.Length > 0;
    public bool HasSettings => Settings.Count > 0;
}
