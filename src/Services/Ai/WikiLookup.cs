using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace dorvonix.Services.Ai;

/// <summary>
/// Shared reading of the Star Citizen Wiki API (v2) for the ship, weapon and component lookups:
/// cached GETs of its "data" payloads, finding an indexed name in a question, and shop lines.
/// </summary>
internal static class WikiLookup
{
    public const string DefaultBaseUrl = "https://api.star-citizen.wiki/api/v2";
    private static readonly TimeSpan CacheTtl = TimeSpan.FromHours(12);
    /// <summary>
    /// Keyed by full URL. The JSON text is kept, not the node, so every caller parses its own copy.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime Utc, string Json)> Cache = new();
    /// <summary>Class words that alone do not name an item ("cannon" is not the "M5A Cannon").</summary>
    private static readonly HashSet<string> ClassWords = ["cannon", "repeater", "gatling", "laser", "scattergun", "mass", "driver", "distortion", "ballistic", "neutron", "shield", "cooler", "quantum", "drive", "power", "plant", "missile", "rack", "turret"];

    /// <summary>
    /// One row of an index list; Key is the uuid, or the name when there is none. Maker holds the
    /// manufacturer's code and first name word, lower case.
    /// </summary>
    public sealed record Entry(string Name, string Key, string Type, string Maker);

    public static string BaseUrl(string? baseUrl) => string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.Trim().TrimEnd('/');

    /// <summary>GETs <paramref name="url"/> and returns its "data" node. Only successful answers are cached.</summary>
    public static async Task<JsonNode> GetDataAsync(string url, CancellationToken cancellationToken)
    {
        if (Cache.TryGetValue(url, out var hit) && DateTime.UtcNow - hit.Utc < CacheTtl)
            return JsonNode.Parse(hit.Json)!;
        var root = await AiHttp.GetJsonAsync(url, headers =>
        {
            headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            headers.UserAgent.ParseAdd("SelreBex/1.0");
        }, cancellationToken, 10).ConfigureAwait(false);
        var data = root?["data"] ?? throw new InvalidOperationException("The wiki answer carried no data.");
        Cache[url] = (DateTime.UtcNow, data.ToJsonString());
        return data;
    }

    public static async Task<List<Entry>> IndexAsync(string url, CancellationToken cancellationToken)
    {
        var data = await GetDataAsync(url, cancellationToken).ConfigureAwait(false);
        return data is not JsonArray rows ? [] : rows
            .Select(row => new Entry(Text(row, "name"), Text(row, "uuid") is { Length: > 0 } uuid ? uuid : Text(row, "name"), Text(row, "type"),
                Normalize(Text(row?["manufacturer"], "code") + " " + Text(row?["manufacturer"], "name").Split(' ')[0])))
            .Where(entry => entry.Name.Length > 0)
            .ToList();
    }

    /// <summary>
    /// The longest entry whose whole name, or its name without a leading maker or model-code word
    /// ("Gladius" for "Aegis Gladius", "Panther Repeater" for "CF-337 Panther Repeater"), stands as
    /// words in the text.
    /// </summary>
    public static Entry? Find(IEnumerable<Entry> entries, string text)
    {
        var haystack = " " + Normalize(text) + " ";
        Entry? best = null;
        var bestLength = 0;
        foreach (var entry in entries)
        {
            var name = Normalize(entry.Name);
            var space = name.IndexOf(' ');
            var first = space > 0 ? name[..space] : "";
            var shortName = first.Any(char.IsDigit) || (first.Length > 0 && entry.Maker.Split(' ').Contains(first)) ? name[(space + 1)..] : "";
            if (shortName.Split(' ').All(ClassWords.Contains)) shortName = "";
            var length = haystack.Contains(" " + name + " ", StringComparison.Ordinal) ? name.Length
                : shortName.Length >= 4 && haystack.Contains(" " + shortName + " ", StringComparison.Ordinal) ? shortName.Length : 0;
            if (length > bestLength) { best = entry; bestLength = length; }
        }
        return best;
    }

    /// <summary>Up to <paramref name="max"/> shops with their price, or "" when none are listed.</summary>
    public static string Shops(JsonNode? item, int max = 4)
    {
        if (item?["shops"] is not JsonArray shops) return "";
        var lines = shops.Where(shop => shop is not null).Take(max).Select(shop =>
        {
            var price = shop!["items"] is JsonArray items && items.Count > 0
                ? Number(items[0], "price_calculated") is > 0 and var calculated ? calculated : Number(items[0], "base_price")
                : 0;
            var name = Text(shop, "name") is { Length: > 0 } shopName ? shopName : Text(shop, "name_raw");
            return price > 0 ? $"{name} ({price.ToString("N0", CultureInfo.InvariantCulture)} aUEC)" : name;
        }).Where(line => line.Length > 0).ToList();
        return lines.Count == 0 ? "" : string.Join("; ", lines);
    }

    public static string Text(JsonNode? node, string property)
    {
        var value = node?[property];
        if (value is null) return "";
        try { return value.GetValue<string>().Trim(); } catch { return value is JsonValue ? value.ToJsonString().Trim('"') : ""; }
    }

    public static double Number(JsonNode? node, string property)
    {
        var value = node?[property];
        if (value is null) return 0;
        try { return value.GetValue<double>(); }
        catch { return double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0; }
    }

    public static string Format(double value) => value.ToString("#,0.#", CultureInfo.InvariantCulture);

    public static string FriendlyError(Exception exception)
    {
        var message = exception.Message;
        return message.Length <= 240 ? message : message[..240] + "…";
    }

    private static string Normalize(string text) => Regex.Replace(text.ToLowerInvariant(), "[^a-z0-9\\-]+", " ").Trim();
}
