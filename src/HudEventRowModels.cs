using System.Windows.Media;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace dorvonix;

/// <summary>
/// One row in the QT vicinity warning stack. Opacity is pushed from the host
/// on a fading timer, so it lives on the item.
/// </summary>
public sealed class QtVicinityWarningVm(
    string timeText,
    DateTimeOffset createdUtc,
    string shipName,
    string pilotLabel,
    bool isFriendly,
    Brush accentBrush,
    Brush bgBrush,
    bool isRemote = false) : VoipObservable
{
    /// <summary>
    /// Rows start fully opaque until the host begins fading them.
    /// </summary>
    private double _opacity = 1.0;

    public string TimeText { get; } = timeText;
    public DateTimeOffset CreatedUtc { get; } = createdUtc;
    /// <summary>
    /// Upper-cased once here. A null name or label throws at construction.
    /// </summary>
    public string ShipName { get; } = shipName.ToUpperInvariant();
    public string PilotLabel { get; } = pilotLabel.ToUpperInvariant();
    public bool IsFriendly { get; } = isFriendly;
    public bool IsRemote { get; } = isRemote;
    /// <summary>
    /// Friendly wins over remote, so a friendly remote ship shows "FRIENDLY".
    /// </summary>
    public string AffiliationText { get; } = isFriendly ? "FRIENDLY" : (isRemote ? "FLEET QT" : "NEUTRAL");

    public Brush AccentBrush { get; } = accentBrush;
    public Brush BgBrush { get; } = bgBrush;

    /// <summary>Fade factor, animated by the host on a timer.</summary>
    public double Opacity
    {
        get => _opacity;
        set
        {
            // Changes under 0.01 are ignored so the fading timer does not raise a notification for
            // each imperceptible step.
            if (Math.Abs(_opacity - value) < 0.01) return;
            _opacity = value;
            Raise(nameof(Opacity));
        }
    }
}

/// <summary>
/// One row in the CR combat-stream panel. Same fading model as
/// <see cref="QtVicinityWarningVm"/>.
/// </summary>
public sealed class CombatVicinityWarningVm(
    string timeText,
    DateTimeOffset createdUtc,
    string affiliationText,
    string category,
    string summary,
    string detail,
    Brush affiliationBrush,
    Brush accentBrush,
    Brush bgBrush,
    bool isRemote = false) : VoipObservable
{
    private double _opacity = 1.0;

    public string TimeText { get; } = timeText;
    public DateTimeOffset CreatedUtc { get; } = createdUtc;
    public string AffiliationText { get; } = affiliationText;
    public string Category { get; } = category;
    /// <summary>
    /// Only Summary and Detail are upper-cased. The affiliation and category text is shown as
    /// passed in.
    /// </summary>
    public string Summary { get; } = summary.ToUpperInvariant();
    public string Detail { get; } = detail.ToUpperInvariant();
    public Brush AffiliationBrush { get; } = affiliationBrush;
    public Brush AccentBrush { get; } = accentBrush;
    public Brush BgBrush { get; } = bgBrush;
    public bool IsRemote { get; } = isRemote;

    /// <summary>Fade factor, animated by the host on a timer.</summary>
    public double Opacity
    {
        get => _opacity;
        set
        {
            // This uses the same 0.01 threshold as the vicinity warning row.
            if (Math.Abs(_opacity - value) < 0.01) return;
            _opacity = value;
            Raise(nameof(Opacity));
        }
    }
}

public sealed record GameLogEventVm(
    string TimeText,
    string Category,
    string Summary,
    string Detail,
    Brush Brush,
    bool InvolvesSelf = false,
    bool IsOtherEntity = false,
    bool InvolvesFriendly = false,
    string ScopeText = "",
    Brush? ScopeBrush = null)
{
    /// <summary>
    /// True for any non-empty text, including whitespace.
    /// </summary>
    public bool HasScope => !string.IsNullOrEmpty(ScopeText);

    /// <summary>One line for the AI context: time, category, summary and detail.</summary>
    public string DisplayText => string.IsNullOrWhiteSpace(Detail)
        ? $"{TimeText} {Category}: {Summary}"
        : $"{TimeText} {Category}: {Summary} // {Detail}";
}
