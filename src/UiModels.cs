/*
 * Supplies a frozen palette and mappings that turn percentages and advisory severities into
 * brushes, plus immutable display records for views. AudioRuleVm is the one stateful piece: it
 * keeps no enabled flag of its own. It reads and writes that flag through AudioAlertService by
 * rule id, and it raises change notifications for the flag and for the text and brush derived from
 * it.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using dorvonix.Models;
using dorvonix.Services;

namespace dorvonix;

public static class UiBrushes
{
    public static Brush Green     { get; } = Make("#6AF7A0");
    public static Brush GreenBright { get; } = Make("#B6FFD2");
    public static Brush Amber     { get; } = Make("#FFB454");
    public static Brush Red       { get; } = Make("#FF5B5B");
    public static Brush Cyan      { get; } = Make("#5AD8E6");
    public static Brush Blue      { get; } = Make("#6A9CFF");
    public static Brush Violet    { get; } = Make("#C08CFF");
    public static Brush Lime      { get; } = Make("#C8F76A");
    public static Brush Orange    { get; } = Make("#FF8C54");
    public static Brush Teal      { get; } = Make("#54FFD2");
    public static Brush Pink      { get; } = Make("#FF8CC8");
    public static Brush Yellow    { get; } = Make("#F2E36A");
    public static Brush Ice       { get; } = Make("#9AD8FF");
    public static Brush Magenta   { get; } = Make("#FF6AD5");
    public static Brush Coral     { get; } = Make("#FF7A6A");
    public static Brush Lavender  { get; } = Make("#B8A6FF");
    public static Brush Mint      { get; } = Make("#8CFFF0");
    public static Brush Muted     { get; } = Make("#7EA18D");
    public static Brush Text      { get; } = Make("#B9D8C6");

    /// <summary>
    /// Both thresholds are strict less-than checks, so with the defaults 15 gives Red, 30 gives
    /// Amber and exactly 40 gives Green; null or negative means no reading and gives Muted.
    /// </summary>
    public static Brush ForPercent(double? percent, double caution = 40, double critical = 20) =>
        percent is null or < 0 ? Muted : percent < critical ? Red : percent < caution ? Amber : Green;

    /// <summary>
    /// Any severity not listed, including values outside the enum, falls to Muted.
    /// </summary>
    public static Brush ForSeverity(AdvisorySeverity severity) => severity switch
    {
        AdvisorySeverity.Critical => Red,
        AdvisorySeverity.Warning => Amber,
        AdvisorySeverity.Caution => Cyan,
        _ => Muted,
    };

    private static Brush Make(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Freezing makes these shared static brushes immutable, which lets WPF use them from any
        // thread.
        brush.Freeze();
        return brush;
    }
}

public sealed record AdvisoryVm(
    Advisory Value) {
    public string SeverityText => Value.SeverityText;
    public string CategoryText => Value.CategoryText;

    public string Text => Value.Title;

    public string Title => Value.Title;
    public string Detail => Value.Detail;
    public string Action => Value.Action;

    /// <summary>
    /// Computed on each read from the wrapped advisory's severity.
    /// </summary>
    public Brush Brush => UiBrushes.ForSeverity(Value.Severity);
}

public sealed record WeaponVm(
    string Name,
    string Powered,
    string Ready,
    string Active,
    Brush Brush);

public sealed record CountermeasureVm(
    string Name,
    string Count);

public sealed record ShieldFaceVm(
    string Name,
    string LevelText,
    double Level,
    Brush Brush);

public sealed record AnnunciatorVm(
    string Name,
    string State,
    Brush Brush);

public sealed record LogItem(
    string Time,
    string Source,
    string Text);

public sealed class AudioRuleVm : INotifyPropertyChanged
{
    private readonly AudioAlertService _audio;
    private readonly AudioRule _rule;

    public AudioRuleVm(AudioRule rule, AudioAlertService audio)
    {
        _rule = rule;
        _audio = audio;
    }

    /// <summary>
    /// These descriptive properties read straight from the wrapped rule.
    /// </summary>
    public string Id => _rule.Id;
    public string Label => _rule.Label;
    public string VoiceLine => _rule.VoiceLine;
    public string Category => _rule.Category;
    public string FileName => _rule.FileName;
    public bool Available => _rule.Available;

    public bool Enabled
    {
        get => _audio.IsEnabled(_rule.Id);
        set
        {
            // Writes to a rule that is not available, or writes matching the service's current
            // value, are dropped without any notification.
            if (!Available || Enabled == value)
                return;
            _audio.SetEnabled(_rule.Id, value);
            // StateText and Brush derive from Enabled, so Refresh announces all three together.
            Refresh();
        }
    }

    public void Refresh()
    {
        PropertyChanged?.Invoke(this, new(nameof(Enabled)));
        PropertyChanged?.Invoke(this, new(nameof(StateText)));
        PropertyChanged?.Invoke(this, new(nameof(Brush)));
    }

    /// <summary>
    /// Availability is checked first, so a missing rule reads MISSING and shows red whatever the
    /// service reports as enabled.
    /// </summary>
    public string StateText => !Available ? "MISSING" : Enabled ? "ON" : "OFF";
    public Brush Brush => !Available ? UiBrushes.Red : Enabled ? UiBrushes.Green : UiBrushes.Muted;

    public event PropertyChangedEventHandler? PropertyChanged;
}
