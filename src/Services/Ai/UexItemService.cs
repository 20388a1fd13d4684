/*
 * Turns a free-text question about buying or selling an in-game item into a short plain-text price
 * summary fetched from a remote price API. BuildContextAsync checks a permission flag, a token,
 * buy or sell wording and the absence of commodity names. It then pulls an item phrase out with
 * regular expressions, ranks the cached full item index against it, and has FetchDetailsAsync turn
 * that item's per-location prices into cheapest-buy and best-sell lines. The index and each
 * summary are cached for 12 hours in fields guarded by one lock, and network calls run outside
 * that lock, so two concurrent callers may both fetch and the last write wins.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace dorvonix.Services.Ai;

public sealed class UexItemService
{
    const string DefaultBaseUrl = "https://api.uexcorp.uk/2.0";

    readonly string _baseUrl;
    /// <summary>
    /// Guards _detailCache, _allItems and _allItemsAt, and is held only around reads and writes of
    /// them, never across an await.
    /// </summary>
    readonly object _sync = new();
    /// <summary>
    /// Holds one formatted summary per item id with the UTC time it was built; stale entries are
    /// overwritten on the next lookup but never removed.
    /// </summary>
    readonly Dictionary<int, (DateTime At, string Body)> _detailCache = new();
    /// <summary>
    /// MinValue together with the empty list makes the first GetAllItemsAsync call always fetch.
    /// </summary>
    DateTime _allItemsAt = DateTime.MinValue;
    List<ItemRow> _allItems = new();

    /// <summary>
    /// Tested as substrings, not whole words, so "price" also matches inside longer words such as
    /// "priceless".
    /// </summary>
    static readonly string[] BuyIntent = new[]
    {
        "buy", "buying", "purchase", "purchasing", "shop", "vendor", "price", "cost", "worth", "value",
        "sell", "selling", "auec", "uec", "cheapest", "where"
    };

    /// <summary>
    /// Compared against whole space-separated words with only '?', '.' and ',' trimmed; any hit
    /// makes BuildContextAsync return Empty.
    /// </summary>
    static readonly HashSet<string> CommodityWords = new(new[]
    {
        "gold", "quantainium", "quantanium", "beryl", "agricium", "laranite", "bexalite", "borase",
        "stileron", "titanium", "taranite", "torite", "tungsten", "hephaestanite", "quartz", "copper",
        "iron", "silicon", "tin", "ice", "riccite", "lindinium", "savrilium", "ouratite", "aslarite",
        "janalite", "hadanite", "aphorite", "glacosite", "dolivine", "beradom"
    }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Removed from the extracted phrase before scoring, so only distinctive words become search
    /// terms; "military grade quantum drive" leaves no terms and that pattern is skipped.
    /// </summary>
    static readonly HashSet<string> GenericItemWords = new(new[]
    {
        "a", "an", "the", "star", "citizen", "sc", "in", "of", "for", "size", "s0", "s1", "s2", "s3",
        "s4", "grade", "military", "civilian", "industrial", "stealth", "competition", "quantum",
        "drive", "shield", "generator", "cooler", "power", "plant", "weapon", "gun", "pistol",
        "rifle", "armor", "suit", "helmet", "backpack", "component", "item", "equipment", "gear",
        "please", "cheapest", "place", "location", "store", "shop"
    }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Tried in order, and the first pattern that yields a usable phrase wins, so specific
    /// phrasings sit before the broad buy/get and sell patterns; every item group runs to the end
    /// of the question except the lazy one placed before "where to buy".
    /// </summary>
    static readonly Regex[] ItemPatterns = new[]
    {
        new Regex("where\\s+(?:can|do)\\s+i\\s+(?:buy|get|purchase|find)\\s+(?:a|an|the)?\\s*(?<item>.+)", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new Regex("where\\s+(?:to|can\\s+i)\\s+buy\\s+(?:a|an|the)?\\s*(?<item>.+)", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new Regex("(?:what(?:'s|s)?|what\\s+is)\\s+the\\s+(?:price|cost|value)\\s+(?:of|for)\\s+(?:a|an|the)?\\s*(?<item>.+)", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new Regex("(?:price|cost|value)\\s+(?:of|for)\\s+(?:a|an|the)?\\s*(?<item>.+)", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new Regex("how\\s+much\\s+(?:is|does|do)\\s+(?:a|an|the)?\\s*(?<item>.+)", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new Regex("(?:cheapest|best)\\s+(?:place|location|store|shop)\\s+to\\s+buy\\s+(?:a|an|the)?\\s*(?<item>.+)", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new Regex("(?<item>.+?)\\s+where\\s+(?:to|can\\s+i)\\s+buy", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new Regex("(?:buy|purchase|find|get)\\s+(?:a|an|the)?\\s*(?<item>.+)", RegexOptions.IgnoreCase | RegexOptions.Compiled),
        new Regex("(?:sell|selling)\\s+(?:a|an|the)?\\s*(?<item>.+)", RegexOptions.IgnoreCase | RegexOptions.Compiled)
    };

    public UexItemService(string? baseUrl = null)
    {
        // The trailing slash is removed because paths are appended with a leading slash.
        _baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.TrimEnd('/');
    }

    /// <summary>
    /// Returns Empty for every early exit and for cancellation; success passes the summary and
    /// matched name with true, while other failures pass an error message and the extracted phrase
    /// with false.
    /// </summary>
    public async Task<UexItemResult> BuildContextAsync(string question, bool allow, string token, CancellationToken cancellationToken)
    {
        if (!allow || string.IsNullOrWhiteSpace(token))
        {
            return UexItemResult.Empty;
        }

        if (!BuyIntent.Any(term => question.Contains(term, StringComparison.OrdinalIgnoreCase)))
        {
            return UexItemResult.Empty;
        }

        // Only the plain space is used as a separator here.
        if (question.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Any(word => CommodityWords.Contains(word.Trim('?', '.', ','))))
        {
            return UexItemResult.Empty;
        }

        if (!TryExtractItemQuery(question, out string query, out List<string> terms))
        {
            return UexItemResult.Empty;
        }

        try
        {
            // Throws when the index reply lacks an ok status; the general catch below turns that
            // into a failure result.
            List<ItemRow> all = await GetAllItemsAsync(token, cancellationToken);
            ItemRow? match = SelectItem(all, query, terms);
            if (match is null)
            {
                return UexItemResult.Empty;
            }

            // The detail cache is consulted only after the index lookup, so an expired index is
            // refetched even when the item's summary is still cached.
            lock (_sync)
            {
                if (_detailCache.TryGetValue(match.Id, out (DateTime At, string Body) cached) &&
                    DateTime.UtcNow - cached.At < TimeSpan.FromHours(12))
                {
                    return new UexItemResult(cached.Body, match.Name, true);
                }
            }

            string body = await FetchDetailsAsync(match, token, cancellationToken);
            lock (_sync)
            {
                _detailCache[match.Id] = (DateTime.UtcNow, body);
            }

            return new UexItemResult(body, match.Name, true);
        }
        catch (OperationCanceledException)
        {
            return UexItemResult.Empty;
        }
        catch (Exception ex)
        {
            App.Log("UEX ITEM", ex);
            // FriendlyError masks the bearer token before the message reaches the result.
            return new UexItemResult("UEX item lookup failed. " + FriendlyError(ex), query, false);
        }
    }

    public async Task<UexItemResult> TestAsync(string token, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return new UexItemResult("UEX TOKEN REQUIRED", "Coda Pistol", false);
        }

        // The fixed question matches the first pattern, and dropping the generic "pistol" leaves a
        // single search term, so this exercises the whole lookup path.
        return await BuildContextAsync("Where can I buy a Coda pistol?", true, token, cancellationToken);
    }

    /// <summary>
    /// Returns the shared cached list itself; an empty list always counts as stale and triggers a
    /// refetch.
    /// </summary>
    async Task<List<ItemRow>> GetAllItemsAsync(string token, CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            if (_allItems.Count > 0 && DateTime.UtcNow - _allItemsAt < TimeSpan.FromHours(12))
            {
                return _allItems;
            }
        }

        JsonNode? root = await AiHttp.GetJsonAsync(_baseUrl + "/items_prices_all",
            headers => headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim()),
            cancellationToken, 10);
        // A missing status is treated the same as a non-ok one and throws.
        if (!string.Equals(root?["status"]?.GetValue<string>(), "ok", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(root?["message"]?.GetValue<string>() ?? "UEX item index error.");
        }

        var rows = new List<ItemRow>();
        if (root?["data"] is JsonArray data)
        {
            foreach (JsonNode? node in data)
            {
                if (node is null)
                {
                    continue;
                }

                var name = Text(node, "item_name");
                // The cast truncates any fraction; rows without a name or with an id of zero or
                // below are skipped.
                int id = (int)Number(node, "id_item");
                if (name.Length == 0 || id <= 0)
                {
                    continue;
                }

                rows.Add(new ItemRow(id, name, Number(node, "price_buy"), Number(node, "price_sell")));
            }
        }

        lock (_sync)
        {
            _allItems = rows;
            _allItemsAt = DateTime.UtcNow;
        }

        return rows;
    }

    /// <summary>
    /// Scores each distinct item name against the full trimmed query and the filtered terms. With
    /// query "red blade" and terms [red, blade], the name "red blade" gets 100+45+8+8+20+6 = 187,
    /// "red blade mk2" gets 45+16+20+6 = 87, and "blade" alone gets 8.
    /// </summary>
    static ItemRow? SelectItem(List<ItemRow> rows, string query, List<string> terms)
    {
        if (rows.Count == 0 || terms.Count == 0)
        {
            return null;
        }

        var normalized = query.Trim().ToLowerInvariant();
        // Rows sharing an id collapse to the first one, so duplicates cannot outrank each other.
        List<(ItemRow Row, int Score)> ranked = rows
            .GroupBy(row => row.Id)
            .Select(group => group.First())
            .Select(row =>
            {
                var name = row.Name.ToLowerInvariant();
                int score = 0;
                if (name == normalized)
                {
                    score += 100;
                }

                if (name.Contains(normalized, StringComparison.Ordinal))
                {
                    score += 45;
                }

                foreach (string term in terms)
                {
                    if (name.Contains(term, StringComparison.Ordinal))
                    {
                        score += 8;
                    }
                }

                if (terms.All(term => name.Contains(term, StringComparison.Ordinal)))
                {
                    score += 20;
                }

                // terms[0] is safe because an empty term list already returned null above.
                if (name.StartsWith(terms[0], StringComparison.Ordinal))
                {
                    score += 6;
                }

                return (Row: row, Score: score);
            })
            .Where(hit => hit.Score > 0)
            .OrderByDescending(hit => hit.Score)
            .ThenBy(hit => hit.Row.Name.Length)
            .ThenBy(hit => hit.Row.Name)
            .ToList();

        // Ties go to the shorter name, then to the name ordered with the default string comparer.
        return ranked.Count > 0 ? ranked[0].Row : null;
    }

    async Task<string> FetchDetailsAsync(ItemRow match, string token, CancellationToken cancellationToken)
    {
        // Invariant culture keeps the id free of group separators in the query string.
        JsonNode? root = await AiHttp.GetJsonAsync(_baseUrl + "/items_prices?id_item=" + match.Id.ToString(CultureInfo.InvariantCulture),
            headers => headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim()),
            cancellationToken, 10);
        if (!string.Equals(root?["status"]?.GetValue<string>(), "ok", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(root?["message"]?.GetValue<string>() ?? "UEX item price error.");
        }

        var rows = new List<ItemPriceRow>();
        if (root?["data"] is JsonArray data)
        {
            foreach (JsonNode? node in data)
            {
                // Number returns 0 for a null node, so reading prices before the null check cannot
                // throw.
                double buy = Number(node, "price_buy");
                double sell = Number(node, "price_sell");
                if (node is null || (buy <= 0 && sell <= 0))
                {
                    continue;
                }

                rows.Add(new ItemPriceRow(
                    Text(node, "terminal_name"),
                    LocationText(node),
                    Text(node, "star_system_name"),
                    buy,
                    sell,
                    UnixDate(node, "date_modified")));
            }
        }

        if (rows.Count == 0)
        {
            return "UEX has no current prices for " + match.Name + ".";
        }

        // Buys are sorted ascending and the top five kept; sells are sorted descending and the top
        // three kept.
        List<ItemPriceRow> buyRows = rows
            .Where(row => row.Buy > 0)
            .OrderBy(row => row.Buy)
            .Take(5)
            .ToList();
        List<ItemPriceRow> sellRows = rows
            .Where(row => row.Sell > 0)
            .OrderByDescending(row => row.Sell)
            .Take(3)
            .ToList();

        var builder = new StringBuilder();
        builder.AppendLine($"UEX ITEM PRICES // {match.Name.ToUpperInvariant()} // per unit");
        builder.AppendLine("Best match from the UEX item index. Community-reported; the in-game shop is authoritative.");
        if (buyRows.Count > 0)
        {
            builder.AppendLine("CHEAPEST BUY:");
            foreach (ItemPriceRow row in buyRows)
            {
                builder.AppendLine("- " + row.Description() + " // buy " + Money(row.Buy));
            }
        }
        else
        {
            builder.AppendLine("NO REPORTED BUY PRICE.");
        }

        if (sellRows.Count > 0)
        {
            builder.AppendLine("BEST SELL:");
            foreach (ItemPriceRow row in sellRows)
            {
                builder.AppendLine("- " + row.Description() + " // sell " + Money(row.Sell));
            }
        }

        // rows is non-empty here, so Max is safe; MinValue means no row carried a usable date.
        DateTimeOffset latest = rows.Max(row => row.Modified);
        if (latest > DateTimeOffset.MinValue)
        {
            builder.AppendLine("LATEST UEX REPORT: " + latest.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture));
        }

        // Trim drops the final newline left by the last AppendLine.
        return builder.ToString().Trim();
    }

    sealed record ItemRow(int Id, string Name, double Buy, double Sell);

    /// <summary>
    /// Description renders as "Location [System] // Terminal", omitting the bracket part when the
    /// system is empty.
    /// </summary>
    sealed record ItemPriceRow(string Terminal, string Location, string System, double Buy, double Sell, DateTimeOffset Modified)
    {
        public string Description()
        {
            var systemText = System.Length > 0 ? " [" + System + "]" : "";
            return Location + systemText + " // " + Terminal;
        }
    }

    static string LocationText(JsonNode? node)
    {
        // The first non-empty name wins in this order: station, city, outpost, moon, planet.
        foreach (var key in new[] { "space_station_name", "city_name", "outpost_name", "moon_name", "planet_name" })
        {
            var value = Text(node, key);
            if (value.Length > 0)
            {
                return value;
            }
        }

        return "UNKNOWN LOCATION";
    }

    static bool TryExtractItemQuery(string question, out string query, out List<string> terms)
    {
        query = "";
        terms = new List<string>();
        // A substring test, so any question containing these letters, even inside a longer word,
        // yields no query.
        if (question.Contains("gold", StringComparison.OrdinalIgnoreCase) ||
            question.Contains("quantain", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        foreach (Regex pattern in ItemPatterns)
        {
            Match match = pattern.Match(question);
            if (!match.Success)
            {
                continue;
            }

            var candidate = match.Groups["item"].Value.Trim();
            // Strips a trailing "in/for/at" phrase naming the game so it does not pollute the
            // terms.
            candidate = Regex.Replace(candidate, "\\s+(?:in|for|at)\\s+(?:star\\s+)?citizen.*$", "", RegexOptions.IgnoreCase);
            candidate = candidate.Trim(' ', '?', '.', ',', '!', ';', ':');
            if (candidate.Length < 2)
            {
                continue;
            }

            // Splits on non-alphanumerics and drops one-character, generic and repeated words;
            // "red-blade rifle" becomes [red, blade].
            List<string> words = Regex.Split(candidate.ToLowerInvariant(), "[^a-z0-9]+")
                .Where(term => term.Length >= 2)
                .Where(term => !GenericItemWords.Contains(term))
                .Distinct()
                .ToList();
            if (words.Count == 0)
            {
                continue;
            }

            query = candidate;
            terms = words;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Yields an empty string for missing or non-string values instead of throwing.
    /// </summary>
    static string Text(JsonNode? node, string property)
    {
        JsonNode? value = node?[property];
        if (value is null)
        {
            return "";
        }

        try
        {
            return value.GetValue<string>().Trim();
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Accepts JSON numbers directly and falls back to parsing string values with invariant
    /// culture; anything else gives 0.
    /// </summary>
    static double Number(JsonNode? node, string property)
    {
        JsonNode? value = node?[property];
        if (value is null)
        {
            return 0;
        }

        try
        {
            return value.GetValue<double>();
        }
        catch
        {
            return double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : 0;
        }
    }

    static DateTimeOffset UnixDate(JsonNode? node, string property)
    {
        double seconds = Number(node, property);
        // The negated comparison also sends NaN to MinValue.
        if (!(seconds > 0))
        {
            return DateTimeOffset.MinValue;
        }

        // Any fractional seconds are truncated.
        return DateTimeOffset.FromUnixTimeSeconds((long)seconds);
    }

    static string Money(double value)
    {
        // "N0" with invariant culture rounds to whole units with comma grouping, so 12500.4
        // becomes "12,500".
        return value.ToString("N0", CultureInfo.InvariantCulture) + " aUEC";
    }

    static string FriendlyError(Exception exception)
    {
        var message = exception.Message;
        // Replaces any bearer credential echoed in the message, then caps the text at 240
        // characters plus an ellipsis.
        message = Regex.Replace(message, "Bearer\\s+\\S+", "Bearer ***");
        return message.Length > 240 ? message[..240] + "…" : message;
    }
}
