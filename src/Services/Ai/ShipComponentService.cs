using System.Text;
using System.Text.Json.Nodes;

namespace dorvonix.Services.Ai;

/// <summary>
/// Optional ship component context (shields, coolers, power plants, quantum drives) from the Star
/// Citizen Wiki for a component named in the question. Index and details are cached for 12 hours.
/// </summary>
public sealed class ShipComponentService
{
    /// <summary>Component type → the property holding its type-specific stats.</summary>
    private static readonly Dictionary<string, string> SpecProperty = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Shield"] = "shield", ["Cooler"] = "cooler", ["PowerPlant"] = "power_plant", ["QuantumDrive"] = "quantum_drive"
    };

    private readonly string _baseUrl;

    public ShipComponentService(string? baseUrl = null) => _baseUrl = WikiLookup.BaseUrl(baseUrl);

    public async Task<ShipComponentResult> BuildContextAsync(string question, bool allow, CancellationToken cancellationToken)
    {
        if (!allow || string.IsNullOrWhiteSpace(question)) return ShipComponentResult.Empty;
        try
        {
            var match = WikiLookup.Find(await IndexAsync(cancellationToken).ConfigureAwait(false), question);
            if (match is null) return ShipComponentResult.Empty;
            return new ShipComponentResult(Describe(await DetailAsync(match, cancellationToken).ConfigureAwait(false)), true);
        }
        catch (OperationCanceledException) { return ShipComponentResult.Empty; }
        catch (Exception exception)
        {
            App.Log("SHIP COMPONENT", exception);
            return new ShipComponentResult("COMPONENT LOOKUP ERROR // " + WikiLookup.FriendlyError(exception), false);
        }
    }

    public Task<ShipComponentResult> TestAsync(CancellationToken cancellationToken)
        => BuildContextAsync("What are the stats of the FR-66 shield?", true, cancellationToken);

    /// <summary>
    /// Loadout candidates for one slot: details of the first 24 indexed components of that type are
    /// read (each cached), those of the size are kept and the four best graded are described.
    /// </summary>
    public async Task<IReadOnlyList<string>> CandidatesAsync(string category, int size, CancellationToken cancellationToken)
    {
        var index = await IndexAsync(cancellationToken).ConfigureAwait(false);
        var ofType = index.Where(entry => string.Equals(entry.Type, category, StringComparison.OrdinalIgnoreCase)).Take(24);
        var details = await Task.WhenAll(ofType.Select(entry => DetailAsync(entry, cancellationToken))).ConfigureAwait(false);
        // Grade A is the best; a missing grade sorts last.
        return details.Where(item => (int)WikiLookup.Number(item, "size") == size)
            .OrderBy(item => WikiLookup.Text(item, "grade") is { Length: > 0 } grade ? grade : "~")
            .Take(4).Select(item => Describe(item).Replace('\n', ' ')).ToList();
    }

    private Task<List<WikiLookup.Entry>> IndexAsync(CancellationToken cancellationToken)
        => WikiLookup.IndexAsync(_baseUrl + "/vehicle-items?limit=1000", cancellationToken);

    private Task<JsonNode> DetailAsync(WikiLookup.Entry entry, CancellationToken cancellationToken)
        => WikiLookup.GetDataAsync(_baseUrl + "/vehicle-items/" + Uri.EscapeDataString(entry.Key) + "?include=shops", cancellationToken);

    private static string Describe(JsonNode item)
    {
        var type = WikiLookup.Text(item, "type");
        var text = new StringBuilder();
        text.Append(WikiLookup.Text(item, "name")).Append(" // S").Append(WikiLookup.Format(WikiLookup.Number(item, "size"))).Append(' ').Append(type);
        if (WikiLookup.Text(item, "grade") is { Length: > 0 } grade) text.Append(" // GRADE ").Append(grade);
        if (WikiLookup.Text(item, "class") is { Length: > 0 } componentClass) text.Append(' ').Append(componentClass);
        if (WikiLookup.Text(item["manufacturer"], "name") is { Length: > 0 } maker) text.Append(" // ").Append(maker);
        text.AppendLine();
        // The type-specific block differs per component, so its plain numeric fields are listed as they come.
        if (SpecProperty.TryGetValue(type, out var property) && item[property] is JsonObject spec)
        {
            var stats = spec.Where(pair => pair.Value is JsonValue && WikiLookup.Number(spec, pair.Key) != 0).Take(6)
                .Select(pair => pair.Key.Replace('_', ' ').ToUpperInvariant() + " " + WikiLookup.Format(WikiLookup.Number(spec, pair.Key))).ToList();
            if (stats.Count > 0) text.AppendLine(string.Join(" · ", stats));
        }
        text.Append("BUY: ").Append(WikiLookup.Shops(item) is { Length: > 0 } shops ? shops : "NO SHOP LISTED");
        return text.ToString();
    }
}
