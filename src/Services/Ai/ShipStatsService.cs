using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace dorvonix.Services.Ai;

/// <summary>
/// Optional ship stats from the Star Citizen Wiki for a ship named in the question, or for the
/// player's current ship when the question is about it. The result also carries the ship's uuid
/// (for UEX vehicle prices) and its component slots (for the loadout advisor).
/// </summary>
public sealed class ShipStatsService
{
    /// <summary>Hardpoint item types that count as slots; anything else is searched for children.</summary>
    private static readonly HashSet<string> SlotTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "WeaponGun", "MissileLauncher", "Shield", "Cooler", "PowerPlant", "QuantumDrive"
    };

    private static readonly string[] OwnShipPhrases = ["my ship", "this ship", "current ship", "my loadout", "my current"];

    private readonly string _baseUrl;

    public ShipStatsService(string? baseUrl = null) => _baseUrl = WikiLookup.BaseUrl(baseUrl);

    public async Task<ShipStatsResult> BuildContextAsync(string question, bool allow, CancellationToken cancellationToken, string? currentShip = null)
    {
        if (!allow || string.IsNullOrWhiteSpace(question)) return ShipStatsResult.Empty;
        try
        {
            var index = await WikiLookup.IndexAsync(_baseUrl + "/vehicles?limit=1000", cancellationToken).ConfigureAwait(false);
            var match = WikiLookup.Find(index, question);
            // The current ship stands in only when the question is about it, so other questions
            // keep their item lookups.
            if (match is null && !string.IsNullOrWhiteSpace(currentShip)
                && (LoadoutAdvisorService.IsLoadoutQuestion(question) || OwnShipPhrases.Any(phrase => question.Contains(phrase, StringComparison.OrdinalIgnoreCase))))
                match = WikiLookup.Find(index, currentShip);
            if (match is null) return ShipStatsResult.Empty;

            var ship = await WikiLookup.GetDataAsync(_baseUrl + "/vehicles/" + Uri.EscapeDataString(match.Key) + "?include=hardpoints,shops", cancellationToken).ConfigureAwait(false);
            var slots = new List<(string Category, int Size, string Stock)>();
            CollectSlots(ship["hardpoints"], slots);
            var grouped = slots.GroupBy(slot => slot)
                .Select(group => new ShipSlotSpec(group.Key.Category, group.Key.Size, group.Count(), group.Key.Stock))
                .OrderBy(slot => slot.Category).ThenByDescending(slot => slot.Size).ToList();
            var name = WikiLookup.Text(ship, "name") is { Length: > 0 } shipName ? shipName : match.Name;
            return new ShipStatsResult(Describe(ship, name, grouped), true, name, WikiLookup.Text(ship, "uuid"), grouped);
        }
        catch (OperationCanceledException) { return ShipStatsResult.Empty; }
        catch (Exception exception)
        {
            App.Log("SHIP STATS", exception);
            return new ShipStatsResult("SHIP STATS LOOKUP ERROR // " + WikiLookup.FriendlyError(exception), false);
        }
    }

    public Task<ShipStatsResult> TestAsync(CancellationToken cancellationToken)
        => BuildContextAsync("Gladius stats", true, cancellationToken);

    private static void CollectSlots(JsonNode? hardpoints, List<(string, int, string)> slots)
    {
        if (hardpoints is not JsonArray list) return;
        foreach (var hardpoint in list)
        {
            var type = WikiLookup.Text(hardpoint, "type");
            if (!SlotTypes.Contains(type)) { CollectSlots(hardpoint?["children"], slots); continue; }
            var size = (int)WikiLookup.Number(hardpoint, "max_size");
            if (size <= 0) size = (int)WikiLookup.Number(hardpoint?["item"], "size");
            slots.Add((type, size, WikiLookup.Text(hardpoint?["item"], "name")));
        }
    }

    private static string Describe(JsonNode ship, string name, IReadOnlyList<ShipSlotSpec> slots)
    {
        var text = new StringBuilder();
        text.Append(name.ToUpperInvariant());
        if (WikiLookup.Text(ship["manufacturer"], "name") is { Length: > 0 } maker) text.Append(" // ").Append(maker);
        if (WikiLookup.Text(ship["type"], "en_EN") is { Length: > 0 } role) text.Append(" // ").Append(role);
        text.AppendLine();
        var stats = new List<string>();
        void Add(string label, double value, string unit = "") { if (value > 0) stats.Add(label + " " + WikiLookup.Format(value) + unit); }
        Add("CARGO", WikiLookup.Number(ship, "cargo_capacity"), " SCU");
        Add("CREW", WikiLookup.Number(ship["crew"], "min"));
        Add("SCM", WikiLookup.Number(ship["speed"], "scm"), " m/s");
        Add("MAX", WikiLookup.Number(ship["speed"], "max"), " m/s");
        Add("HULL", WikiLookup.Number(ship, "health"), " HP");
        Add("SHIELDS", WikiLookup.Number(ship, "shield_hp"), " HP");
        Add("QT FUEL", WikiLookup.Number(ship["quantum"], "quantum_fuel_capacity"));
        if (stats.Count > 0) text.AppendLine(string.Join(" · ", stats));
        if (WikiLookup.Number(ship, "msrp") > 0)
            text.AppendLine("PLEDGE PRICE (REAL MONEY): $" + WikiLookup.Number(ship, "msrp").ToString("N0", CultureInfo.InvariantCulture));
        if (slots.Count > 0)
            text.AppendLine("SLOTS: " + string.Join("; ", slots.Select(slot => $"{slot.Count}x S{slot.Size} {slot.Category}" + (slot.StockName.Length > 0 ? $" (stock {slot.StockName})" : ""))));
        if (WikiLookup.Shops(ship) is { Length: > 0 } shops) text.AppendLine("IN-GAME SHOPS: " + shops);
        return text.ToString().Trim();
    }
}
