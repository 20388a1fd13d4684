/*
 * Init-only view-model shapes for the starmap's search suggestions, surface point-of-interest
 * rows, planetary drawer and hub detail panel. The drawer holds a list of row records, and the hub
 * panel holds pin and ship-breakdown lists. Computed Has* properties turn counts and blank text
 * into flags, so callers only supply the init values.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace dorvonix;

public sealed record StarmapSearchSuggestionVm(
	string Kind,
	string Title,
	string Subtitle,
	string SystemId,
	string TargetId,
	bool IsUnit,
	Brush AccentBrush);

public sealed record StarmapSurfacePoiItemVm(
	string NodeId,
	string Name,
	string Subtitle,
	string CategoryTag,
	Brush AccentBrush,
	bool IsSelected,
	bool IsStation,
	int PinCount,
	string PinBadgeText,
	Brush PinBadgeBrush,
	int UnitCount)
{
	/// <summary>
	/// Whitespace-only text counts as no subtitle, the same rule the drawer and hub classes apply
	/// to theirs.
	/// </summary>
	public bool HasSubtitle => !string.IsNullOrWhiteSpace(Subtitle);
	public bool HasPins => PinCount > 0;
	public bool HasUnits => UnitCount > 0;
	/// <summary>
	/// For example, a UnitCount of 3 gives "3 FLT"; the text is built even for zero, so HasUnits
	/// decides whether it is relevant.
	/// </summary>
	public string UnitBadgeText => $"{UnitCount} FLT";
}

public sealed class StarmapPlanetaryDrawerVm
{
	public required string ParentNodeId { get; init; }
	public required string ParentName { get; init; }
	public required string ParentSubtitle { get; init; }
	public required string SystemId { get; init; }
	public required string KindText { get; init; }
	public required string ColorHex { get; init; }
	public required bool IsParentSelected { get; init; }
	public required string SummaryText { get; init; }
	public required IReadOnlyList<StarmapSurfacePoiItemVm> Items { get; init; }
	public bool HasSubtitle => !string.IsNullOrWhiteSpace(ParentSubtitle);
}

public sealed class StarmapHubDetailVm
{
	public required string NodeId { get; init; }
	public required string SystemId { get; init; }
	public required string NodeName { get; init; }
	public required string Subtitle { get; init; }
	public required string KindText { get; init; }
	public required int ShipsCount { get; init; }
	public required int CrewCount { get; init; }
	public required string SummaryText { get; init; }
	public required IReadOnlyList<string> ShipBreakdown { get; init; }
	public required IReadOnlyList<StarmapPinVm> HubPins { get; init; }
	public bool HasSubtitle => !string.IsNullOrWhiteSpace(Subtitle);
	/// <summary>
	/// Reads HubPins.Count, so HubPins must not be null; any entry at all makes this true.
	/// </summary>
	public bool HasActivePin => HubPins.Count > 0;
	public bool HasShips => ShipBreakdown.Count > 0;
}
