using dorvonix.Models;

namespace dorvonix.Services.Ai;

/// <summary>
/// Ranks cargo haulers for a planned route by whether the route's peak load fits in one run, how
/// little hold is wasted, speed and quantum fuel, using a built-in table of common haulers.
/// </summary>
public static class CargoShipAdvisorService
{
    /// <summary>
    /// Approximate reference figures (cargo grid SCU, SCM and NAV speed in m/s, quantum fuel SCU);
    /// the in-game ship is authoritative.
    /// </summary>
    private static readonly CargoShipRecommendation[] Haulers =
    [
        Ship("Avenger Titan", "Aegis Dynamics", 8, 235, 1220, 1.0),
        Ship("Nomad", "Consolidated Outland", 24, 220, 1185, 1.5),
        Ship("Cutlass Black", "Drake Interplanetary", 46, 215, 1200, 2.5),
        Ship("Hull A", "MISC", 64, 200, 1100, 1.2),
        Ship("Freelancer", "MISC", 66, 195, 1140, 3.0),
        Ship("Corsair", "Drake Interplanetary", 72, 190, 1140, 4.0),
        Ship("Mercury Star Runner", "Crusader Industries", 114, 230, 1215, 4.5),
        Ship("Freelancer MAX", "MISC", 120, 190, 1140, 3.0),
        Ship("Zeus Mk II CL", "RSI", 128, 205, 1190, 3.5),
        Ship("Constellation Taurus", "RSI", 174, 180, 1135, 5.5),
        Ship("RAFT", "Argo Astronautics", 192, 170, 1100, 3.0),
        Ship("Starfarer", "MISC", 291, 140, 1000, 10.0),
        Ship("Carrack", "Anvil Aerospace", 456, 135, 1000, 22.0),
        Ship("M2 Hercules", "Crusader Industries", 522, 160, 1050, 9.0),
        Ship("Caterpillar", "Drake Interplanetary", 576, 140, 1000, 12.0),
        Ship("C2 Hercules", "Crusader Industries", 696, 160, 1050, 9.0)
    ];

    /// <summary>No ship table lives online, so this gives the same ranking as the offline call.</summary>
    public static Task<List<CargoShipRecommendation>> RecommendAsync(CargoRoutePlan plan, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(RecommendOffline(plan));
    }

    /// <summary>The three best scored haulers, best first; none for a route without cargo.</summary>
    public static List<CargoShipRecommendation> RecommendOffline(CargoRoutePlan plan)
    {
        var peak = plan.PeakConcurrentScu > 0 ? plan.PeakConcurrentScu : plan.TotalScu;
        if (peak <= 0) return [];
        var maxScm = Haulers.Max(ship => ship.ScmSpeed);
        var maxFuel = Haulers.Max(ship => ship.QuantumFuelScu);
        return Haulers.Select(ship =>
        {
            double score;
            string reason;
            if (ship.CargoScu >= peak)
            {
                // A hold that fits scores 60, plus up to 20 for little spare room and up to 10
                // each for speed and quantum fuel.
                var spare = ship.CargoScu - peak;
                score = 60 + 20 * (1 - Math.Min(1.0, spare / (peak * 3.0))) + 10.0 * ship.ScmSpeed / maxScm + 10 * ship.QuantumFuelScu / maxFuel;
                reason = $"FITS {peak} SCU PEAK IN ONE RUN ({spare} SCU SPARE)";
            }
            else
            {
                var trips = (int)Math.Ceiling((double)peak / ship.CargoScu);
                score = 40.0 * ship.CargoScu / peak;
                reason = $"TOO SMALL: {ship.CargoScu} OF {peak} SCU PEAK // {trips} TRIPS";
            }
            return new CargoShipRecommendation
            {
                ShipName = ship.ShipName, Manufacturer = ship.Manufacturer, CargoScu = ship.CargoScu, ScmSpeed = ship.ScmSpeed,
                NavSpeed = ship.NavSpeed, QuantumFuelScu = ship.QuantumFuelScu, FitReason = reason, Score = Math.Round(score)
            };
        }).OrderByDescending(ship => ship.Score).Take(3).ToList();
    }

    /// <summary>
    /// Whether the current ship's hold takes the route's peak load. No verdict when there is no
    /// route or the ship is not in the table.
    /// </summary>
    public static (bool HasVerdict, bool Fits, string Text) EvaluateCurrentShip(string? currentShip, CargoRoutePlan? plan)
    {
        if (plan is null || string.IsNullOrWhiteSpace(currentShip)) return (false, false, "");
        var name = currentShip.Trim();
        // The longest table name contained in the game's ship name wins ("Freelancer MAX" over "Freelancer").
        var ship = Haulers.Where(entry => name.Contains(entry.ShipName, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(entry => entry.ShipName.Length).FirstOrDefault();
        if (ship is null) return (false, false, "");
        var peak = plan.PeakConcurrentScu > 0 ? plan.PeakConcurrentScu : plan.TotalScu;
        var fits = ship.CargoScu >= peak;
        return (true, fits, fits
            ? $"CURRENT SHIP {ship.ShipName.ToUpperInvariant()} ({ship.CargoScu} SCU) FITS THE {peak} SCU PEAK"
            : $"CURRENT SHIP {ship.ShipName.ToUpperInvariant()} ({ship.CargoScu} SCU) IS TOO SMALL FOR THE {peak} SCU PEAK");
    }

    private static CargoShipRecommendation Ship(string name, string maker, int scu, int scm, int nav, double fuel)
        => new() { ShipName = name, Manufacturer = maker, CargoScu = scu, ScmSpeed = scm, NavSpeed = nav, QuantumFuelScu = fuel };
}
