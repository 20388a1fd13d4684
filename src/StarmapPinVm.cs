/*
 * Two immutable records carry starmap display data: a pin placed on a map node, and a numbered
 * stop on a cargo route. Each derives its labels, flags and opacity from its stored fields as
 * computed properties. A blank or whitespace-only string counts as absent.
 */
using System;
using System.Windows.Media;

namespace dorvonix;

public sealed record StarmapPinVm(
    Guid PinId,
    byte Kind,
    string SystemId,
    string NodeId,
    string NodeName,
    double X,
    double Y,
    string Label,
    string Author,
    string KindText,
    Brush AccentBrush,
    string TargetNetIds = "",
    string TargetSummary = "ALL NETS")
{
    public bool HasTargetNetScope => !string.IsNullOrWhiteSpace(TargetNetIds);

    public bool HasLabel => !string.IsNullOrWhiteSpace(Label);

    public bool HasAuthor => !string.IsNullOrWhiteSpace(Author);

    public string DisplayText => HasLabel ? $"{KindText}: {Label}" : KindText;

    /// <summary>
    /// Without a net scope this reads "ALL NETS" whatever TargetSummary holds; with one, the
    /// summary is bracketed.
    /// </summary>
    public string TargetBadgeText => HasTargetNetScope ? $"[{TargetSummary}]" : "ALL NETS";

    /// <summary>
    /// TargetSummary appears even without a scope, where it defaults to "ALL NETS".
    /// </summary>
    public string MetaText => HasAuthor ? $"{NodeName} · {TargetSummary} // BY {Author}" : $"{NodeName} · {TargetSummary}";

    public string HudKindBadgeText => $"▲ {KindText}";

    public string HudScopeText => $"{SystemId} · {TargetSummary}";

    /// <summary>
    /// NodeName must not be null, because ToUpperInvariant is called on it.
    /// </summary>
    public string HudPointText => $"⊕ {NodeName.ToUpperInvariant()}";

    public string HudAuthorText => HasAuthor ? $"BY {Author}" : string.Empty;

    public string HudHeaderText => HasTargetNetScope ? $"▲ {DisplayText} [{TargetSummary}]" : $"▲ {DisplayText}";

    public string HudLocationLine => $"{SystemId} · {MetaText}";
}

public sealed record StarmapCargoStopVm(
    int StopNumber,
    string NodeId,
    string AnchorNodeId,
    string LocationName,
    string SystemId,
    double X,
    double Y,
    bool IsCompleted,
    bool IsCurrent,
    string PickupSummary,
    string DeliverySummary,
    string OwnerName,
    Brush AccentBrush)
{
    public bool HasPickups => !string.IsNullOrWhiteSpace(PickupSummary);

    public bool HasDeliveries => !string.IsNullOrWhiteSpace(DeliverySummary);

    /// <summary>
    /// Completed wins over current, and a stop that is neither shows its number, e.g. "3".
    /// </summary>
    public string StatusGlyph => IsCompleted ? "✓" : IsCurrent ? "▶" : $"{StopNumber}";

    public double RowOpacity => IsCompleted ? 0.5 : 1.0;
}
