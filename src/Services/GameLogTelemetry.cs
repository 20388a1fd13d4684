/*
 * Defines two plain data types for game log telemetry: an immutable record for one log entry with
 * its text fields, severity and three involvement flags, and a mutable snapshot of current
 * session, location, combat, quantum-travel and loadout state. Neither type contains logic, so
 * every value comes from whatever code sets it.
 */
namespace dorvonix.Services;

/// <summary>
/// As a positional record it compares by value across all eight fields, and the three flags default
/// to false so callers may omit them.
/// </summary>
public sealed record GameLogEntry(
    string TimeText,
    string Category,
    string Summary,
    string Detail,
    GameLogSeverity Severity,
    bool InvolvesSelf = false,
    bool IsOtherEntity = false,
    bool InvolvesFriendly = false);

/// <summary>
/// Every string property starts as a non-null value, so readers can test for empty text without
/// null checks.
/// </summary>
public sealed class GameLogStateSnapshot
{
    public bool FileFound { get; set; }
    public long LinesParsed { get; set; }
    public string LogPath { get; set; } = "";
    public string PlayerName { get; set; } = "";
    public string PlayerGeid { get; set; } = "";
    public string Channel { get; set; } = "";
    public string ProductVersion { get; set; } = "";
    public string Branch { get; set; } = "";
    public string EnvironmentName { get; set; } = "";
    public string ShardId { get; set; } = "";
    public string GameMode { get; set; } = "";
    public string SessionState { get; set; } = "OFFLINE";
    /// <summary>
    /// Null means no event time has been set yet.
    /// </summary>
    public DateTimeOffset? LastEventUtc { get; set; }
    public string Location { get; set; } = "";
    public string Jurisdiction { get; set; } = "";
    public string SpaceStatus { get; set; } = "";
    public string CurrentZone { get; set; } = "";
    public string CurrentVehicle { get; set; } = "";
    public string ActiveVehicleEntityId { get; set; } = "";
    public byte LifeState { get; set; }
    public byte ShipHealthState { get; set; }
    /// <summary>
    /// These counters start at zero.
    /// </summary>
    public int Kills { get; set; }
    public int Deaths { get; set; }
    public int VehiclesDestroyed { get; set; }
    public string LastNotification { get; set; } = "";
    public string GameTelemetryStatus { get; set; } = "NOT DETECTED";
    public string LastQtStatus { get; set; } = "";
    public string LastQtRoute { get; set; } = "";
    public string LastQtDestination { get; set; } = "";
    public string LastQtFuel { get; set; } = "";
    public string LastQtDuration { get; set; } = "";
    /// <summary>
    /// Stays null when no transit start time is set.
    /// </summary>
    public DateTimeOffset? QtTransitStartedUtc { get; set; }
    public string EquippedLoadout { get; set; } = "";
    public string LoadoutHelmet { get; set; } = "";
    public string LoadoutSuit { get; set; } = "";
    public string LoadoutCore { get; set; } = "";
    public string LoadoutPack { get; set; } = "";
    public string LoadoutPrimary { get; set; } = "";
    public string LoadoutSidearm { get; set; } = "";
    public string LoadoutTool { get; set; } = "";
    public string LoadoutMedpen { get; set; } = "";
}
