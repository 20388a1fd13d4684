/*
 * Adds live commodity price text from the UEX HTTP API to a question, when the question names a
 * known commodity and uses a price-related word. BuildContextAsync checks the gates, then serves a
 * five-minute cached text or calls FetchAsync. FetchAsync turns the JSON rows into UexRow values
 * through ParseRow and writes a short report of the best sell and cheapest buy terminals. The
 * cache is shared across calls and guarded by a lock, and errors become result texts with bearer
 * tokens masked.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace dorvonix.Services.Ai;

/// <summary>Optional UEX commodity price context.</summary>
public sealed class UexPriceService
{
    private const string DefaultBaseUrl = "https://api.uexcorp.uk/2.0";
    /// <summary>
    /// Matched as plain substrings of the question, ignoring case, so "sells" or "valuable" also
    /// count.
    /// </summary>
    private static readonly string[] PriceIntent =
    {
        "price", "prices", "sell", "selling", "buy", "buying", "worth", "value", "profit", "trade", "auec", "uec", "cost", "market", "route", "profit"
    };

    /// <summary>
    /// Checked in order and the first match wins, so an earlier entry takes priority. The first
    /// item is sent to the API and the second is shown to the user; several spellings map to one
    /// display name.
    /// </summary>
    private static readonly (string Query, string Display)[] Commodities =
    {
        ("quantainium", "Quantainium"), ("quantanium", "Quantainium"), ("stileron", "Stileron"),
        ("agricium", "Agricium"), ("laranite", "Laranite"), ("bexalite", "Bexalite"),
        ("taranite", "Taranite"), ("titanium", "Titanium"), ("tungsten", "Tungsten"),
        ("hephaestanite", "Hephaestanite"), ("corundum", "Corundum"), ("aluminium", "Aluminium"),
        ("aluminum", "Aluminum"), ("ouratite", "Ouratite"), ("aslarite", "Aslarite"),
        ("riccite", "Riccites"), ("lindinium", "Lindinium"), ("savrilium", "Savrilium"),
        ("borase", "Borase"), ("beryl", "Beryl"), ("torite", "Torite"), ("quartz", "Quartz"),
        ("copper", "Copper"), ("silicon", "Silicon"), ("iron", "Iron"), ("gold", "Gold"), ("au", "Gold"), ("tin", "Tin"), ("ice", "Ice")
    };

    private readonly string _baseUrl;
    private readonly object _sync = new();
    /// <summary>
    /// Maps the query spelling to the time its report was built and the report text. Only
    /// successful fetches are stored.
    /// </summary>
    private readonly Dictionary<string, (DateTime Utc, string Text)> _cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A trailing slash is removed so that later paths join with a single '/'.
    /// </summary>
    public UexPriceService(string? baseUrl = null) => _baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.TrimEnd('/');
    public async Task<UexPriceResult> BuildContextAsync(string question, bool allow, string token, CancellationToken cancellationToken)
    {
        // All three gates return Empty rather than an error, so callers can add the result without
        // checking why nothing was found.
        if (!allow || string.IsNullOrWhiteSpace(token)) return UexPriceResult.Empty;
        if (!TryDetectCommodity(question, out var query, out var display)) return UexPriceResult.Empty;
        if (!PriceIntent.Any(term => question.Contains(term, StringComparison.OrdinalIgnoreCase))) return UexPriceResult.Empty;

        // The lock covers only the lookup and is released before any await, because a lock cannot
        // be held across await.
        lock (_sync)
            if (_cache.TryGetValue(query, out var cached) && DateTime.UtcNow - cached.Utc < TimeSpan.FromMinutes(5))
                return new UexPriceResult(cached.Text, display, true);

        try
        {
            var text = await FetchAsync(query, display, token, cancellationToken);
            // Failed lookups are never stored, so the next question tries the API again.
            lock (_sync) _cache[query] = (DateTime.UtcNow, text);
            return new UexPriceResult(text, display, true);
        }
        catch (OperationCanceledException) { return UexPriceResult.Empty; }
        catch (Exception exception)
        {
            App.Log("UEX PRICE", exception);
            return new UexPriceResult("UEX price lookup failed. " + FriendlyError(exception), display, false);
        }
    }

    /// <summary>
    /// Checks a token by fetching gold prices, and always reports "Gold" as the commodity. It
    /// bypasses the cache and the question gates.
    /// </summary>
    public async Task<UexPriceResult> TestAsync(string token, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(token)) return new UexPriceResult("UEX TOKEN REQUIRED", "Gold", false);
        try
        {
            return new UexPriceResult(await FetchAsync("gold", "Gold", token, cancellationToken), "Gold", true);
        }
        catch (OperationCanceledException) { return new UexPriceResult("CANCELLED", "Gold", false); }
        catch (Exception exception) { return new UexPriceResult("UEX ERROR // " + FriendlyError(exception), "Gold", false); }
    }

    private async Task<string> FetchAsync(string commodity, string display, string token, CancellationToken cancellationToken)
    {
        var json = await AiHttp.GetJsonAsync(_baseUrl + "/commodities_prices?commodity_name=" + Uri.EscapeDataString(commodity),
            headers => headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim()), cancellationToken, 10);
        // Any status other than "ok", including a missing one, becomes an exception that carries
        // the API message; BuildContextAsync or TestAsync turns it into a result text.
        if (!string.Equals(json?["status"]?.GetValue<string>(), "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(json?["message"]?.GetValue<string>() ?? "UEX returned an error.");

        if (json?["data"] is not JsonArray data || data.Count == 0)
            return $"UEX has no current {display} price rows.";

        // ParseRow returns null for unusable rows, and OfType drops them.
        var rows = data.Select(ParseRow).OfType<UexRow>().ToList();
        if (rows.Count == 0) return $"UEX has no usable {display} price rows.";

        // The four highest sell prices, with ties going to the higher average. Rows with a price
        // of zero or less are treated as not reported.
        var sellers = rows.Where(row => row.Sell > 0).OrderByDescending(row => row.Sell).ThenByDescending(row => row.SellAvg).Take(4).ToList();
        // The three lowest buy prices above zero, with ties going to the lower average.
        var buyers = rows.Where(row => row.Buy > 0).OrderBy(row => row.Buy).ThenBy(row => row.BuyAvg).Take(3).ToList();
        var text = new StringBuilder();
        text.AppendLine($"UEX LIVE PRICES // {display} // per SCU");
        text.AppendLine("Community-reported prices, cached by UEX; the in-game terminal is authoritative.");
        if (sellers.Count > 0)
        {
            text.AppendLine("BEST SELL:");
            foreach (var row in sellers) text.AppendLine("- " + row.Description() + " // sell " + Money(row.Sell) + (row.SellAvg > 0 ? " // avg " + Money(row.SellAvg) : ""));
        }
        else text.AppendLine("NO REPORTED SELL PRICE.");

        if (buyers.Count > 0)
        {
            text.AppendLine("CHEAPEST BUY:");
            foreach (var row in buyers) text.AppendLine("- " + row.Description() + " // buy " + Money(row.Buy) + (row.BuyAvg > 0 ? " // avg " + Money(row.BuyAvg) : ""));
        }

        // rows is non-empty here, so Max cannot throw. If no row had a date, every value is
        // MinValue and the line is left out.
        var latest = rows.Max(row => row.Modified);
        if (latest > DateTimeOffset.MinValue)
            text.AppendLine("LATEST UEX REPORT: " + latest.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture));
        return text.ToString().Trim();
    }

    /// <summary>
    /// Rows without a commodity name are dropped. A missing terminal name stays empty.
    /// </summary>
    private static UexRow? ParseRow(JsonNode? node)
    {
        if (node is null) return null;
        var commodity = Text(node, "commodity_name");
        var terminal = Text(node, "terminal_name");
        if (commodity.Length == 0) return null;
        // Takes the most specific place that is present: station, then city, outpost, moon,
        // planet, and star system.
        var location = Text(node, "space_station_name");
        if (location.Length == 0) location = Text(node, "city_name");
        if (location.Length == 0) location = Text(node, "outpost_name");
        if (location.Length == 0) location = Text(node, "moon_name");
        if (location.Length == 0) location = Text(node, "planet_name");
        if (location.Length == 0) location = Text(node, "star_system_name");
        if (location.Length == 0) location = "UNKNOWN LOCATION";
        var starSystem = Text(node, "star_system_name");
        var modifiedRaw = Number(node, "date_modified");
        // date_modified is read as Unix seconds. Zero or a missing value gives MinValue, which
        // FetchAsync treats as no date.
        var modified = modifiedRaw > 0 ? DateTimeOffset.FromUnixTimeSeconds((long)modifiedRaw) : DateTimeOffset.MinValue;
        return new UexRow(commodity, terminal, location, starSystem,
            Number(node, "price_buy"), Number(node, "price_buy_avg"), Number(node, "price_sell"), Number(node, "price_sell_avg"), modified);
    }

    private static string Text(JsonNode node, string property)
    {
        var value = node[property];
        if (value is null) return "";
        // GetValue<string> throws for a number or other non-string value, and that case yields an
        // empty string.
        try { return value.GetValue<string>().Trim(); } catch { return ""; }
    }

    private static double Number(JsonNode node, string property)
    {
        var value = node[property];
        if (value is null) return 0;
        // A quoted number makes GetValue<double> throw, so the fallback parses its text with
        // invariant culture. For example, "1234.5" gives 1234.5, and text that cannot be parsed
        // gives 0.
        try { return value.GetValue<double>(); }
        catch { return double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0; }
    }

    /// <summary>
    /// For example, 12345.6 becomes "12,346 aUEC".
    /// </summary>
    private static string Money(double value) => value.ToString("N0", CultureInfo.InvariantCulture) + " aUEC";

    private static bool TryDetectCommodity(string question, out string query, out string display)
    {
        // Spaces are added at both ends so that a word at the start or end still has a space on
        // each side. For example, "gold?" becomes " gold? ", which matches " gold?".
        var normalized = " " + question.ToLowerInvariant() + " ";
        foreach (var (commodityQuery, commodityDisplay) in Commodities)
        {
            // The name must follow a space and come before a space, '?', ',' or '.', so "golden"
            // or "gold's" do not match.
            if (normalized.Contains(" " + commodityQuery + " ", StringComparison.Ordinal) || normalized.Contains(" " + commodityQuery + "?", StringComparison.Ordinal) || normalized.Contains(" " + commodityQuery + ",", StringComparison.Ordinal) || normalized.Contains(" " + commodityQuery + ".", StringComparison.Ordinal))
            { query = commodityQuery; display = commodityDisplay; return true; }
        }
        query = display = "";
        return false;
    }

    private static string FriendlyError(Exception exception)
    {
        var message = exception.Message;
        // Replaces any bearer token in the message with asterisks before the message is shown.
        message = System.Text.RegularExpressions.Regex.Replace(message, "Bearer\\s+\\S+", "Bearer ***");
        // Longer messages are cut to 240 characters, and an ellipsis is added.
        return message.Length <= 240 ? message : message[..240] + "…";
    }

    private sealed record UexRow(string Commodity, string Terminal, string Location, string System, double Buy, double BuyAvg, double Sell, double SellAvg, DateTimeOffset Modified)
    {
        public string Description()
        {
            // Shows the star system in brackets only when it is present. For example, "Area18
            // [Stanton] // TDD".
            var system = this.System.Length > 0 ? " [" + this.System + "]" : "";
            return Location + system + " // " + Terminal;
        }
    }
}

public sealed record UexPriceResult(string Text, string Commodity, bool Success)
{
    /// <summary>
    /// Has no text and Success false. BuildContextAsync returns it when no lookup was made.
    /// </summary>
    public static UexPriceResult Empty { get; } = new("", "", false);
}
/// <summary>
/// Has the same shape as UexPriceResult, with Item in place of Commodity.
/// </summary>
public sealed record UexItemResult(string Text, string Item, bool Success)
{
    public static UexItemResult Empty { get; } = new("", "", false);
}
