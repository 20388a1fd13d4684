/*
 * Holds the data shapes for relay player statistics: a snapshot holds a list of per-player
 * records, and each record holds counters, durations, per-ship breakdowns, a PvP kill ledger and
 * recent events. The types hold only state and defaults, with no behaviour of their own.
 * Non-nullable strings and collections start out empty rather than null.
 */
using System.Text.Json;

namespace dorvonix.Relay.Services;

/// <summary>
/// A recent event stored as preformatted text, with its time already turned into a string, not a
/// timestamp.
/// </summary>
public sealed class RelayPlayerStatEventData
{
    public string TimeText { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Summary { get; set; } = "";
}

public sealed class RelayPvpKillRecord
{
    /// <summary>
    /// Defaults to the creation time, so a record built without an explicit timestamp is stamped
    /// with the moment it was made.
    /// </summary>
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    public string Victim { get; set; } = "";
    public string VictimShip { get; set; } = "";
    public string KillerShip { get; set; } = "";
}

/// <summary>
/// Per-ship totals that mirror the player-level kill, death and flight counters for a single ship.
/// </summary>
public sealed class RelayShipStatData
{
    public string Ship { get; set; } = "";
    public double FlightSeconds { get; set; }
    public int PvpKills { get; set; }
    public int ShipKills { get; set; }
    public int AiKills { get; set; }
    public int Deaths { get; set; }
}

public sealed class RelayPlayerStatData
{
    public Guid ClientId { get; set; }
    public string Name { get; set; } = "";
    public string InGameName { get; set; } = "";
    /// <summary>
    /// First-seen defaults to creation time, while LastSeenUtc starts at DateTime's default value
    /// until it is set.
    /// </summary>
    public DateTime FirstSeenUtc { get; set; } = DateTime.UtcNow;
    public DateTime LastSeenUtc { get; set; }
    public int SessionsCount { get; set; }
    public int PvpKills { get; set; }
    public int ShipKills { get; set; }
    public int AiKills { get; set; }
    public int Deaths { get; set; }
    public int CurrentKillStreak { get; set; }
    public int BestKillStreak { get; set; }
    public int CombatEngagements { get; set; }
    public int Alerts { get; set; }
    public int ContactQt { get; set; }
    public double CurrentLifeSeconds { get; set; }
    public double LongestLifeSeconds { get; set; }
    public double FlightSeconds { get; set; }
    public double QtSeconds { get; set; }
    public int QtJumps { get; set; }
    /// <summary>
    /// These minimum and peak readings are nullable, so null means no reading was recorded, unlike
    /// zero, which is a real reading.
    /// </summary>
    public double? MinHealthPct { get; set; }
    public double? PeakHeartRateBpm { get; set; }
    public int? MinShieldPct { get; set; }
    public int? MinHullPct { get; set; }
    /// <summary>
    /// Victim names are matched without regard to case, so "Pilot" and "pilot" share one count.
    /// </summary>
    public Dictionary<string, int> PvpVictims { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<RelayPvpKillRecord> PvpKillLedger { get; set; } = new();
    public double OnlineSeconds { get; set; }
    public double TalkSeconds { get; set; }
    public int Transmissions { get; set; }
    /// <summary>
    /// Ship names are matched without regard to case, both for the seconds per ship and for the
    /// per-ship stats.
    /// </summary>
    public Dictionary<string, double> ShipSeconds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, RelayShipStatData> ShipStats { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> LocationsVisited { get; set; } = new();
    public string LastShip { get; set; } = "";
    public string LastRole { get; set; } = "";
    public string LastLocation { get; set; } = "";
    public List<string> ShipsFlown { get; set; } = new();
    public List<RelayPlayerStatEventData> RecentEvents { get; set; } = new();
}

public sealed class RelayStatisticsSnapshot
{
    /// <summary>
    /// The format version starts at 1, and SavedUtc defaults to the time the snapshot object was
    /// created.
    /// </summary>
    public int Version { get; set; } = 1;
    public DateTime SavedUtc { get; set; } = DateTime.UtcNow;
    public List<RelayPlayerStatData> Players { get; set; } = new();
}
