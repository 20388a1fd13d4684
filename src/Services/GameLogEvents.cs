using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace dorvonix.Services;

/// <summary>
/// ScVehicleId defaults to empty, so an identity can be built without a vehicle. Record equality
/// compares all four fields, so the same player with a different ScVehicleId counts as a different
/// identity.
/// </summary>
public sealed record FriendlyPlayerIdentity(
    string DisplayName,
    string ScHandle,
    string ScGeid,
    string ScVehicleId = "");

/// <summary>
/// IsFriendly marks whether the arriving pilot is on the friendly list; the ship and pilot are kept
/// as display text.
/// </summary>
public sealed record QtVicinityEvent(
    string TimeText,
    DateTimeOffset TimestampUtc,
    string ShipName,
    string PilotLabel,
    bool IsFriendly);

/// <summary>
/// Event for the hostile chat feed. TimestampUtc is the Game.log time in UTC (the server logs
/// in UTC). TimeText is the same moment as display text for the UI.
/// </summary>
public sealed record HostileSightingEvent(
    string TimeText,
    DateTimeOffset TimestampUtc,
    string Handle,
    string EventTag,
    string ShipOrDetail);

public sealed record AggressorAttackEvent(
    string TimeText,
    DateTimeOffset TimestampUtc,
    string AttackerHandle,
    string VictimLabel,
    string AttackTag,
    string WeaponOrDetail);

/// <summary>
/// Combat match for the combat panel: each line with category and severity for UI sorting
/// (the chronological order is kept; these are only different views of the same lines).
/// </summary>
public sealed record CombatVicinityEvent(
    string TimeText,
    DateTimeOffset TimestampUtc,
    string Category,
    string Summary,
    string Detail,
    GameLogSeverity Severity,
    bool InvolvesSelf,
    bool InvolvesFriendly);
