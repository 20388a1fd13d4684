using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace dorvonix.Services.Ai;

/// <summary>
/// Optional community trade-route data from SC Trade Tools for trade questions: the most profitable
/// routes, for the player's ship when it is known. Buy and sell prices are added when UEX supplied
/// none. Answers are cached for five minutes per query.
/// </summary>
public sealed class ScTradeToolsService
{
    private const string DefaultBaseUrl = "https://sc-trade.tools/api";
    private static readonly string[] TradeIntent = ["trade", "route", "profit", "haul", "commodity", "commodities", "cargo run", "money"];

    private readonly string _baseUrl;
    private readonly object _sync = new();
    private readonly Dictionary<string, (DateTime Utc, string Text)> _cache = new(StringComparer.OrdinalIgnoreCase);

    public ScTradeToolsService(string? baseUrl = null) => _baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.Trim().TrimEnd('/');

    public async Task<ScTradeToolsResult> BuildContextAsync(string question, string? currentShip, bool allow, string token, bool includeCommodityPrices, CancellationToken cancellationToken)
    {
        if (!allow || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(question)) return ScTradeToolsResult.Empty;
        if (!TradeIntent.Any(term => question.Contains(term, StringComparison.OrdinalIgnoreCase))) return ScTradeToolsResult.Empty;
        try
        {
            return new ScTradeToolsResult(await FetchAsync(currentShip, token, includeCommodityPrices, cancellationToken).ConfigureAwait(false), true);
        }
        catch (OperationCanceledException) { return ScTradeToolsResult.Empty; }
        catch (Exception exception)
        {
            App.Log("SC TRADE TOOLS", exception);
            return new ScTradeToolsResult("SC Trade Tools lookup failed. " + FriendlyError(exception), false);
        }
    }

    public async Task<ScTradeToolsResult> TestAsync(string token, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(token)) return new ScTradeToolsResult("SC TRADE TOOLS TOKEN REQUIRED", false);
        try { return new ScTradeToolsResult(await FetchAsync(null, token, true, cancellationToken).ConfigureAwait(false), true); }
        catch (OperationCanceledException) { return new ScTradeToolsResult("CANCELLED", false); }
        catch (Exception exception) { return new ScTradeToolsResult("SC TRADE TOOLS ERROR // " + FriendlyError(exception), false); }
    }

    private async Task<string> FetchAsync(string? ship, string token, bool withPrices, CancellationToken cancellationToken)
    {
        var url = _baseUrl + "/trade-routes?limit=5" + (string.IsNullOrWhiteSpace(ship) ? "" : "&ship=" + Uri.EscapeDataString(ship.Trim()));
        var key = url + "|" + withPrices;
        lock (_sync)
            if (_cache.TryGetValue(key, out var cached) && DateTime.UtcNow - cached.Utc < TimeSpan.FromMinutes(5))
                return cached.Text;

        var json = await AiHttp.GetJsonAsync(url, headers =>
        {
            headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
            headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }, cancellationToken, 10).ConfigureAwait(false);
        // The routes come either as the whole answer or under "data".
        var rows = (json as JsonArray ?? json?["data"] as JsonArray)?.Where(row => row is not null).Take(5).ToList() ?? [];

        var text = new StringBuilder();
        text.AppendLine("SC TRADE TOOLS // TOP ROUTES" + (string.IsNullOrWhiteSpace(ship) ? "" : " FOR " + ship.Trim().ToUpperInvariant()));
        text.AppendLine("Community-reported estimates; the in-game market is authoritative.");
        if (rows.Count == 0) text.AppendLine("NO ROUTES REPORTED.");
        foreach (var row in rows)
        {
            var line = $"- {Text(row, "commodity")}: {Text(row, "origin")} -> {Text(row, "destination")}";
            if (Number(row, "profit_per_scu") > 0) line += " // profit " + Money(Number(row, "profit_per_scu")) + " per SCU";
            if (Number(row, "profit") > 0) line += " // run profit " + Money(Number(row, "profit"));
            if (withPrices && Number(row, "buy_price") > 0) line += " // buy " + Money(Number(row, "buy_price"));
            if (withPrices && Number(row, "sell_price") > 0) line += " // sell " + Money(Number(row, "sell_price"));
            text.AppendLine(line);
        }
        var result = text.ToString().Trim();
        lock (_sync) _cache[key] = (DateTime.UtcNow, result);
        return result;
    }

    private static string Text(JsonNode? node, string property)
    {
        var value = node?[property];
        if (value is null) return "";
        try { return value.GetValue<string>().Trim(); } catch { return ""; }
    }

    private static double Number(JsonNode? node, string property)
    {
        var value = node?[property];
        if (value is null) return 0;
        try { return value.GetValue<double>(); }
        catch { return double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0; }
    }

    private static string Money(double value) => value.ToString("N0", CultureInfo.InvariantCulture) + " aUEC";

    private static string FriendlyError(Exception exception)
    {
        var message = System.Text.RegularExpressions.Regex.Replace(exception.Message, "Bearer\\s+\\S+", "Bearer ***");
        return message.Length <= 240 ? message : message[..240] + "…";
    }
}
