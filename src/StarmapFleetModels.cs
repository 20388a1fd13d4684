/*
 * View models for the starmap fleet display. They cover crew members, roster users, ship groups
 * with their crew rows, and the units placed on the map. Nearly every value is set once through
 * init-only or positional members. Computed properties then derive display text and visibility
 * flags from those values, such as badge presence from non-empty text or a star prefix for
 * leaders. The two classes based on VoipObservable also hold state that changes after
 * construction: a ship group's expand and select flags, and a map unit's position and label
 * layout. On map units, the CrimeStat badge is derived from threat flag bits rather than from
 * stored text.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace dorvonix;

/// <summary>
/// The CrimeStat parameters default to empty text and a null brush, so HasCrimeStat stays false and
/// the brush may be null unless a caller passes badge text.
/// </summary>
public sealed record StarmapCrewMemberVm(
    string Callsign,
    string RoleText,
    string VitalsText,
    Brush VitalsBrush,
    bool IsLeader,
    bool IsTalking,
    bool HasShardMismatch,
    bool CanWatchCam,
    string WatchNetId,
    System.Guid WatchRelayId,
    string CrimeStatBadgeText = "",
    Brush? CrimeStatBadgeBrush = null)
{
    /// <summary>True when a CrimeStat badge is shown for this crew member.</summary>
    public bool HasCrimeStat => !string.IsNullOrEmpty(CrimeStatBadgeText);
}

/// <summary>
/// Every property except the computed ones is required, so an object initializer must set all of
/// them or the code will not compile.
/// </summary>
public sealed class StarmapRosterUserVm
{
    public required string PlayerId { get; init; }
    public required string TargetUnitId { get; init; }
    public required string Callsign { get; init; }
    public required string NodeName { get; init; }
    public required string SubtitleText { get; init; }
    public required Brush NetAccent { get; init; }
    public required string LastReportedTag { get; init; }
    public required Brush LastReportedBrush { get; init; }
    public required string VitalsText { get; init; }
    public required Brush VitalsBrush { get; init; }
    public required bool IsSelf { get; init; }
    public required bool IsLeader { get; init; }
    public required bool IsTalking { get; init; }
    public required bool HasShardMismatch { get; init; }
    public required string CrimeStatBadgeText { get; init; }
    public required Brush CrimeStatBadgeBrush { get; init; }
    public required bool CanWatchCam { get; init; }
    public required string WatchNetId { get; init; }
    public required System.Guid WatchRelayId { get; init; }

    public bool HasCrimeStat => !string.IsNullOrEmpty(CrimeStatBadgeText);
    /// <summary>
    /// A leader gets a star prefix, so the callsign "Vega" shows as "★ Vega"; everyone else shows
    /// the bare callsign.
    /// </summary>
    public string DisplayName => IsLeader ? $"★ {Callsign}" : Callsign;
}

/// <summary>
/// A crew row shown inside a ship group. It carries the same identity, vitals and watch fields as a
/// roster user, plus a role tag with its own brush.
/// </summary>
public sealed class StarmapShipCrewRowVm
{
    public required string PlayerId { get; init; }
    public required string TargetUnitId { get; init; }
    public required string Callsign { get; init; }
    public required string RoleTag { get; init; }
    public required Brush RoleBrush { get; init; }
    public required Brush NetAccent { get; init; }
    public required string VitalsText { get; init; }
    public required Brush VitalsBrush { get; init; }
    public required bool IsLeader { get; init; }
    public required bool IsTalking { get; init; }
    public required bool HasShardMismatch { get; init; }
    public required string CrimeStatBadgeText { get; init; }
    public required Brush CrimeStatBadgeBrush { get; init; }
    public required bool CanWatchCam { get; init; }
    public required string WatchNetId { get; init; }
    public required System.Guid WatchRelayId { get; init; }

    public bool HasCrimeStat => !string.IsNullOrEmpty(CrimeStatBadgeText);
    /// <summary>
    /// An empty role tag hides the tag, while a whitespace-only tag still counts as present because
    /// the check uses IsNullOrEmpty.
    /// </summary>
    public bool HasRoleTag => !string.IsNullOrEmpty(RoleTag);
    public string DisplayName => IsLeader ? $"★ {Callsign}" : Callsign;
}

/// <summary>
/// Apart from IsExpanded and IsSelected, every value is fixed at construction. Only those two
/// properties raise change notifications through the base class.
/// </summary>
public sealed class StarmapShipGroupVm : VoipObservable
{
    /// <summary>
    /// Groups start expanded, so their crew rows show until the user collapses them.
    /// </summary>
    private bool _isExpanded = true;
    private bool _isSelected;

    public required string ShipKey { get; init; }
    public required string TargetUnitId { get; init; }
    public required string ShipName { get; init; }
    public required string PilotLine { get; init; }
    public required string AllNetsText { get; init; }
    public required string LocationLine { get; init; }
    public required string LastReportedDetail { get; init; }
    public required Brush NetAccent { get; init; }
    public required string LastReportedTag { get; init; }
    public required Brush LastReportedBrush { get; init; }
    public required bool IsInQt { get; init; }
    public required bool HasAlertStatus { get; init; }
    public required Brush AlertBrush { get; init; }
    public required bool HasShardMismatch { get; init; }
    public required string ShipStatusSummary { get; init; }
    public required Brush ShipStatusBrush { get; init; }
    public required string SpaceTagText { get; init; }
    public required Brush SpaceTagBrush { get; init; }
    public required string FlightStateLine { get; init; }
    public required string FuelSummary { get; init; }
    public required Brush FuelBrush { get; init; }
    public required string MapActionTag { get; init; }
    public required Brush MapActionBrush { get; init; }
    public required string CrimeStatBadgeText { get; init; }
    public required Brush CrimeStatBadgeBrush { get; init; }
    public required bool CanWatchCam { get; init; }
    public required string WatchNetId { get; init; }
    public required System.Guid WatchRelayId { get; init; }
    public required int CrewCount { get; init; }
    public required IReadOnlyList<StarmapShipCrewRowVm> Crew { get; init; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // ExpandGlyph is computed from _isExpanded and has no setter of its own. It is raised
            // here only when Set reports a change, and without this a bound glyph would keep its
            // old arrow.
            if (!Set(ref _isExpanded, value))
                return;
            Raise(nameof(ExpandGlyph));
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => Set(ref _isSelected, value);
    }

    public string ExpandGlyph => _isExpanded ? "▾" : "▸";
    /// <summary>
    /// The count is used as given, so 3 gives "3 CREW" and 0 gives "0 CREW".
    /// </summary>
    public string CrewBadgeText => CrewCount == 1 ? "1 CREW" : $"{CrewCount} CREW";
    /// <summary>
    /// Only counts above one count as multi-crew, so 0 and 1 both leave IsMultiCrew false and give
    /// the muted badge brush.
    /// </summary>
    public bool IsMultiCrew => CrewCount > 1;
    public bool HasMapActionTag => !string.IsNullOrEmpty(MapActionTag);
    /// <summary>
    /// Status, space tag, flight state and fuel treat whitespace-only text as absent. The map
    /// action tag and CrimeStat badge use IsNullOrEmpty instead, so whitespace there still shows.
    /// </summary>
    public bool HasShipStatus => !string.IsNullOrWhiteSpace(ShipStatusSummary);
    public bool HasSpaceTag => !string.IsNullOrWhiteSpace(SpaceTagText);
    public bool HasFlightStateLine => !string.IsNullOrWhiteSpace(FlightStateLine);
    public bool HasFuelSummary => !string.IsNullOrWhiteSpace(FuelSummary);
    public bool HasCrimeStat => !string.IsNullOrEmpty(CrimeStatBadgeText);
    public Brush CrewBadgeBrush => IsMultiCrew ? UiBrushes.Cyan : UiBrushes.Muted;
}

/// <summary>
/// A unit placed on the starmap. Its data fields are init-only. The position, offset, quantum
/// target, label side and route-owner fields further down are plain settable properties that raise
/// no change notification.
/// </summary>
public sealed class StarmapFleetUnitVm : VoipObservable
{
    public required string UnitId { get; init; }
    public required string Callsign { get; init; }
    public required string SystemId { get; init; }
    public required string NodeId { get; init; }
    public required string NodeName { get; init; }
    public required string RawLocation { get; init; }
    public required string PrimaryNetName { get; init; }
    public required string AllNetsText { get; init; }
    public required Brush NetAccent { get; init; }
    public required bool IsSelf { get; init; }
    public required bool IsLeader { get; init; }
    public required bool IsTalking { get; init; }
    public required bool IsMultiNet { get; init; }
    public required bool IsDeparted { get; init; }
    public required bool IsInQt { get; init; }
    public required string QtRouteText { get; init; }
    public required bool IsStale { get; init; }
    public required string LastReportedTag { get; init; }
    public required string LastReportedDetail { get; init; }
    public required string ShipText { get; init; }
    public required string VitalsSummary { get; init; }
    public required Brush VitalsBrush { get; init; }
    public required string ShipStatusSummary { get; init; }
    public required Brush ShipStatusBrush { get; init; }
    public required string SpaceTagText { get; init; }
    public required Brush SpaceTagBrush { get; init; }
    public required bool HasAlertStatus { get; init; }
    public required Brush AlertBrush { get; init; }
    public required bool HasShardMismatch { get; init; }
    public required bool IsInCombat { get; init; }
    public required bool IsQuantumSpooled { get; init; }
    public required bool IsLowQtFuel { get; init; }
    /// <summary>
    /// A byte holds progress from 0 to 255 and a ushort holds an ETA of at most 65535 seconds;
    /// nothing here clamps either value.
    /// </summary>
    public required byte QtProgressPct { get; init; }
    public required ushort QtEtaSeconds { get; init; }
    public required byte ThreatFlags { get; init; }
    public required string ThreatSummary { get; init; }
    public required string FlightStateLine { get; init; }
    public required string FuelSummary { get; init; }
    public required Brush FuelBrush { get; init; }
    public required string MapActionTag { get; init; }
    public required Brush MapActionBrush { get; init; }
    public required bool CanWatchCam { get; init; }
    public required string WatchNetId { get; init; }
    public required System.Guid WatchRelayId { get; init; }
    public required int CrewCount { get; init; }
    public required IReadOnlyList<StarmapCrewMemberVm> Crew { get; init; }

    /// <summary>
    /// Map coordinates, settable after construction, unlike the init-only data above.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }
    public double ScreenOffsetX { get; set; }
    public double ScreenOffsetY { get; set; }
    public string? QtTargetNodeId { get; set; }
    public bool LabelOnLeft { get; set; }
    /// <summary>
    /// Set on your own unit while you run a shared cargo route; the map draws its track from this
    /// unit to the active stop.
    /// </summary>
    public bool IsFleetRouteOwner { get; set; }

    /// <summary>
    /// The crew badge appears only for more than one crew. With 3 crew, CrewBadgeText is "×3" and
    /// MapLabel is "Vega ×3"; with 1 or 0 crew, MapLabel is just the callsign.
    /// </summary>
    public bool HasCrewBadge => CrewCount > 1;
    public string CrewBadgeText => $"×{CrewCount}";
    public string MapLabel => HasCrewBadge ? $"{Callsign} ×{CrewCount}" : Callsign;
    /// <summary>
    /// This check uses IsNullOrEmpty, whereas the ship group's HasSpaceTag treats whitespace-only
    /// text as absent.
    /// </summary>
    public bool HasSpaceTag => !string.IsNullOrEmpty(SpaceTagText);
    public bool HasShipText => !string.IsNullOrWhiteSpace(ShipText);
    public bool HasShipStatus => !string.IsNullOrWhiteSpace(ShipStatusSummary);
    public bool HasFlightStateLine => !string.IsNullOrWhiteSpace(FlightStateLine);
    public bool HasFuelSummary => !string.IsNullOrWhiteSpace(FuelSummary);
    public bool HasMapActionTag => !string.IsNullOrEmpty(MapActionTag);

    /// <summary>
    /// Hostile status is a single bit tested against the flag constants defined on VoipPlayerVm;
    /// any other bits in ThreatFlags do not affect it.
    /// </summary>
    public bool IsCrimeStatHostile => (ThreatFlags & VoipPlayerVm.CrimeStatHostileFlagBit) != 0;
    /// <summary>
    /// Either the hostile bit or the minor bit turns the badge on.
    /// </summary>
    public bool HasCrimeStat => (ThreatFlags & (VoipPlayerVm.CrimeStatHostileFlagBit | VoipPlayerVm.CrimeStatMinorFlagBit)) != 0;
    /// <summary>
    /// The hostile bit takes precedence: with both bits set the text is "CS3+", with only the minor
    /// bit it is "CS", and with neither it is empty.
    /// </summary>
    public string CrimeStatBadgeText => IsCrimeStatHostile ? "CS3+" : HasCrimeStat ? "CS" : "";
    /// <summary>
    /// Any unit whose hostile bit is not set gets amber, even when it has no badge at all;
    /// HasCrimeStat decides whether the badge shows.
    /// </summary>
    public Brush CrimeStatBadgeBrush => IsCrimeStatHostile ? UiBrushes.Red : UiBrushes.Amber;
}

/// <summary>Last-known location of a hostile/wanted entity, for the starmap breadcrumb trail.</summary>
public sealed record StarmapHostileTrailPoint(string NodeId, string SystemId, string NodeName, double X, double Y, System.DateTimeOffset SeenUtc);
