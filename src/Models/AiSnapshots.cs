using System.Windows.Media.Imaging;

namespace dorvonix.Models;

/// <summary>
/// One captured screenshot for the cargo mission scanner.
/// </summary>
public sealed class CargoMissionCapture
{
    /// <summary>
    /// Id is fixed once the object is created, while Index can be reassigned.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public int Index { get; set; }
    public string Label { get; set; } = "";
    public byte[] JpegBytes { get; init; } = [];
    public BitmapSource? Thumbnail { get; init; }
    public DateTime CapturedAtUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// New captures start as "QUEUED". Nothing here limits which texts this may hold.
    /// </summary>
    public string StatusText { get; set; } = "QUEUED";

    /// <summary>
    /// Integer division truncates and Math.Max sets a floor of 1. An empty array, 1500 bytes and
    /// 2047 bytes all show "1 KB".
    /// </summary>
    public string SizeText => $"{Math.Max(1, JpegBytes.Length / 1024)} KB";
    /// <summary>
    /// This converts to local time on every read, while the stored value stays UTC.
    /// </summary>
    public string TimeText => CapturedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
}

/// <summary>
/// One cargo contract leg: load a commodity at A, haul it to B.
/// </summary>
public sealed class CargoContractLeg
{
    public string MissionTitle { get; set; } = "";
    public string Commodity { get; set; } = "";
    public string BoxSize { get; set; } = "";
    public int Scu { get; set; }
    public long PayoutAuec { get; set; }
    public bool AlreadyPickedUp { get; set; }
    public bool AlreadyDelivered { get; set; }
    public string PickupRaw { get; set; } = "";
    public string PickupNodeId { get; set; } = "";
    public string PickupName { get; set; } = "";
    public string DropoffRaw { get; set; } = "";
    public string DropoffNodeId { get; set; } = "";
    public string DropoffName { get; set; } = "";

    public bool PickupScuUnknown { get; set; }

    public int GroupTotalScu { get; set; }

    public string ScuGroupKey { get; set; } = "";
}

/// <summary>
/// One item loaded or dropped at a route stop.
/// </summary>
public sealed class CargoStopItem
{
    public int Scu { get; set; }
    public string Commodity { get; set; } = "";
    public string BoxSize { get; set; } = "";
    public string MissionTitle { get; set; } = "";
    public bool IsUnknownScu { get; set; }
    public int GroupTotalScu { get; set; }

    /// <summary>
    /// "{SCU|?} SCU[ (of N SCU total)] {Commodity} ({Size})" — omits the parenthetical when size is
    /// unknown.
    /// </summary>
    public string CompactText
    {
        get
        {
            // An unknown amount shows the group total when one is above zero, e.g. "? SCU (of 40
            // SCU total) ". A known Scu of zero or less drops the amount part entirely.
            string scu = IsUnknownScu
                ? (GroupTotalScu > 0 ? $"? SCU (of {GroupTotalScu} SCU total) " : "? SCU (unknown amount) ")
                : (Scu > 0 ? $"{Scu} SCU " : "");
            string size = !string.IsNullOrWhiteSpace(BoxSize) ? $" ({BoxSize})" : "";
            // Trim removes the space the amount part leaves when Commodity is empty. For example,
            // Scu 12, "Gold" and size "2" give "12 SCU Gold (2)".
            return $"{scu}{Commodity}{size}".Trim();
        }
    }
}

/// <summary>
/// One stop of the route. <see cref="Pickups"/>/<see cref="Deliveries"/> hold every load/drop at
/// this stop.
/// </summary>
public sealed class CargoRouteStop
{
    public int StopNumber { get; set; }
    public string NodeId { get; set; } = "";
    public string LocationName { get; set; } = "";
    /// <summary>
    /// This has the same default as CargoRoutePlan.SystemId, but it is a separate value per stop.
    /// </summary>
    public string SystemId { get; set; } = "STANTON";
    public double LegDistanceGm { get; set; }
    public int LegQtSeconds { get; set; }
    public List<CargoStopItem> Pickups { get; set; } = [];
    public List<CargoStopItem> Deliveries { get; set; } = [];
    public bool IsCompleted { get; set; }

    /// <summary>
    /// Negative amounts count as zero. Items flagged unknown still add their own Scu, often zero,
    /// so this total can undercount them.
    /// </summary>
    public int TotalPickupScu => Pickups.Sum(p => Math.Max(0, p.Scu));
    public int TotalDeliveryScu => Deliveries.Sum(d => Math.Max(0, d.Scu));
    public string PickupSummary => Pickups.Count > 0
        ? string.Join(", ", Pickups.Select(p => p.CompactText))
        : "";
    public string DeliverySummary => Deliveries.Count > 0
        ? string.Join(", ", Deliveries.Select(d => d.CompactText))
        : "";
}

/// <summary>
/// Ship recommendation for a cargo route.
/// </summary>
public sealed class CargoShipRecommendation
{
    public string ShipName { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public int CargoScu { get; set; }
    public int ScmSpeed { get; set; }
    public int NavSpeed { get; set; }
    public double QuantumFuelScu { get; set; }
    public string FitReason { get; set; } = "";
    public double Score { get; set; }

    /// <summary>"{CargoScu} SCU · {ScmSpeed}/{NavSpeed} M/S · {QuantumFuelScu} SCU QT".</summary>
    public string SpecsLine => $"{CargoScu} SCU · {ScmSpeed}/{NavSpeed} M/S · {QuantumFuelScu:0.0} SCU QT";
}

/// <summary>
/// A planned cargo route: contract legs, ordered stops and recommended ships.
/// </summary>
public sealed class CargoRoutePlan
{
    public Guid RouteId { get; set; } = Guid.NewGuid();
    public string OwnerCallsign { get; set; } = "";
    public string SystemId { get; set; } = "STANTON";
    public DateTime UpdatedUtc { get; set; } = DateTime.UtcNow;
    public string DetectedStartLocation { get; set; } = "";
    public double TotalDistanceGm { get; set; }
    public int TotalQtSeconds { get; set; }
    public int TotalScu { get; set; }
    public int PeakConcurrentScu { get; set; }
    public bool CrossSystem { get; set; }
    public string AiNotes { get; set; } = "";
    public long TotalPayoutAuec { get; set; }
    public int MissionCount { get; set; }
    public int SkippedDeliveredCount { get; set; }

    public int CurrentStopIndex { get; set; }

    public List<CargoContractLeg> Legs { get; set; } = [];
    public List<CargoRouteStop> Stops { get; set; } = [];
    public List<CargoShipRecommendation> RecommendedShips { get; set; } = [];
    public List<string> UnresolvedLocations { get; set; } = [];
}

/// <summary>
/// Context snapshot sent to the AI panel.
/// </summary>
/// <param name="Flight">Current-flight telemetry summary.</param>
/// <param name="Advisories">Recent advisories.</param>
/// <param name="Events">Recent events from the current flight.</param>
/// <param name="PlayerHistory">All-time per-player statistics.</param>
/// <param name="Fleet">Inventory of the ships the player owns.</param>
/// <param name="FlightHistory">Ship/location time per session.</param>
public sealed record AiContextSnapshot(
    string Flight,
    string Advisories,
    string Events,
    string? PlayerHistory,
    string? Fleet,
    string? FlightHistory,
    string? CurrentShip = "",
    string? FlightPerformance = "",
    string? Engagements = "",
    string? CargoRoute = "",
    string? TrackedContract = "");
