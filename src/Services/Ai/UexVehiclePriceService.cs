/*
 * Fetches purchase and rental prices for one vehicle from the UEX API and renders them as a short
 * text block. BuildContextAsync returns early when the call is not allowed or the token or id is
 * blank, then serves a cached text if it is under ten minutes old. Otherwise it runs both
 * FetchAsync calls concurrently and caches the formatted result. FetchAsync checks the response
 * status, keeps positive prices, removes duplicates and sorts the rows cheapest first. Format
 * prints the first four rows per section. Cancellation and errors are turned into the Empty result
 * instead of propagating.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace dorvonix.Services.Ai;

public sealed class UexVehiclePriceService
{
    private const string DefaultBaseUrl = "https://api.uexcorp.uk/2.0";
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(10.0);
    /// <summary>
    /// Keys are trimmed, lower-cased uuids, and the comparer also ignores case.
    /// </summary>
    private readonly Dictionary<string, (DateTime Utc, string Text)> _cache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards the dictionary, but only around lookup and store and never across an await, so two
    /// overlapping calls for one uuid can both fetch.
    /// </summary>
    private readonly object _sync = new();
    private readonly string _baseUrl;

    /// <summary>
    /// Trailing slashes are trimmed so that FetchAsync's "/" join yields a single slash; null or
    /// whitespace falls back to the default.
    /// </summary>
    public UexVehiclePriceService(string? baseUrl = null)
        => _baseUrl = string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl.TrimEnd('/');

    public async Task<UexVehiclePriceResult> BuildContextAsync(
        string uuid, string? vehicleName, bool allow, string token, CancellationToken cancellationToken)
    {
        if (!allow || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(uuid))
            return UexVehiclePriceResult.Empty;
        var key = uuid.Trim().ToLowerInvariant();
        // A stale entry is skipped but stays in the dictionary until a later success overwrites
        // it.
        lock (_sync)
            if (_cache.TryGetValue(key, out var cached)
                && DateTime.UtcNow - cached.Utc < CacheTtl)
                return new UexVehiclePriceResult(cached.Text, true);
        try
        {
            // Both requests start before either is awaited, so they run in parallel; WhenAll
            // rethrows a failure, which the catches below handle.
            var purchasesTask = FetchAsync("vehicles_purchases_prices", uuid, token, cancellationToken);
            var rentalsTask = FetchAsync("vehicles_rentals_prices", uuid, token, cancellationToken);
            await Task.WhenAll(purchasesTask, rentalsTask);
            // Both tasks have completed here, so Result does not block.
            var purchases = purchasesTask.Result;
            var rentals = rentalsTask.Result;
            // An empty answer is not cached, so the next call asks UEX again.
            if (purchases.Count == 0 && rentals.Count == 0)
                return UexVehiclePriceResult.Empty;
            var text = Format(vehicleName, purchases, rentals);
            lock (_sync)
                _cache[key] = (DateTime.UtcNow, text);
            return new UexVehiclePriceResult(text, true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns Empty without logging.
            return UexVehiclePriceResult.Empty;
        }
        catch (Exception exception)
        {
            // This includes the InvalidOperationException that FetchAsync throws for a non-ok
            // status.
            App.Log("UEX VEHICLE", exception);
            return UexVehiclePriceResult.Empty;
        }
    }

    /// <summary>
    /// Exercises the full path with a fixed vehicle id, so within ten minutes of a success it may
    /// answer from the cache.
    /// </summary>
    public async Task<UexVehiclePriceResult> TestAsync(string? token, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(token))
            return new UexVehiclePriceResult("UEX TOKEN REQUIRED", false);
        var result = await BuildContextAsync(
            "b6b59889-7226-458e-a6b0-1c9392128a3c", "Gladius", true, token, cancellationToken);
        return result.Success
            ? result
            : new UexVehiclePriceResult("NO UEX VEHICLE PRICE DATA", false);
    }

    private async Task<List<PriceRow>> FetchAsync(
        string endpoint, string uuid, string token, CancellationToken cancellationToken)
    {
        var json = await AiHttp.GetJsonAsync(
            _baseUrl + "/" + endpoint + "?uuid=" + Uri.EscapeDataString(uuid.Trim()),
            headers =>
            {
                headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
                headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                headers.UserAgent.ParseAdd("SelreBex/1.0");
            }, cancellationToken, 10);
        // A missing status counts as an error too; the API's message is used when present.
        if (!string.Equals(json?["status"]?.GetValue<string>(), "ok", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(json?["message"]?.GetValue<string>() ?? "UEX returned an error.");
        var rows = new List<PriceRow>();
        if (json?["data"] is JsonArray data)
            foreach (var node in data)
            {
                if (node is null) continue;
                // The endpoint name picks the price field: any endpoint containing "rentals" reads
                // price_rent, and all others read price_buy.
                var price = endpoint.Contains("rentals", StringComparison.Ordinal)
                    ? Number(node, "price_rent") : Number(node, "price_buy");
                // Missing, unparseable and zero prices all come back as 0 and are dropped.
                if (price <= 0) continue;
                rows.Add(new PriceRow(
                    price, Text(node, "terminal_name"), LocationText(node),
                    Text(node, "star_system_name"), UnixDate(node, "date_modified")));
            }
        // Rows are grouped by terminal and whole-number price, so 125000.4 and 124999.6 at one
        // terminal both key as 125000 and only the first in response order survives.
        return rows
            .GroupBy(row => $"{row.Terminal}|{row.Price:0}")
            .Select(group => group.First())
            .OrderBy(row => row.Price)
            .ToList();
    }

    private static string Format(
        string? vehicleName, List<PriceRow> purchases, List<PriceRow> rentals)
    {
        var text = new StringBuilder();
        text.AppendLine("UEX LIVE VEHICLE PRICES // "
            + (string.IsNullOrWhiteSpace(vehicleName) ? "VEHICLE" : vehicleName.ToUpperInvariant())
            + " // HOURLY");
        text.AppendLine("Community-reported, current UEX data; the in-game shop is authoritative.");
        if (purchases.Count > 0)
        {
            text.AppendLine("BUY:");
            // Rows are already sorted ascending, so this shows the four cheapest.
            foreach (var row in purchases.Take(4))
                text.AppendLine("- " + row.Description() + Inv($" // buy {row.Price:N0} aUEC"));
        }
        else
            text.AppendLine("BUY: NONE REPORTED.");
        if (rentals.Count > 0)
        {
            text.AppendLine("RENT:");
            foreach (var row in rentals.Take(4))
                text.AppendLine("- " + row.Description() + Inv($" // rent {row.Price:N0} aUEC"));
        }
        else
            text.AppendLine("RENT: NONE REPORTED.");
        // DefaultIfEmpty keeps Max from throwing when no row has a report date.
        var latest = purchases.Concat(rentals).Select(row => row.Reported)
            .Where(value => value > DateTimeOffset.MinValue)
            .DefaultIfEmpty(DateTimeOffset.MinValue).Max();
        if (latest > DateTimeOffset.MinValue)
            text.AppendLine("LATEST UEX REPORT: "
                + latest.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture));
        // Trim removes the newline left by the last AppendLine.
        return text.ToString().Trim();
    }

    /// <summary>
    /// Returns the first non-empty name, from station down to star system, so Description always
    /// has a location.
    /// </summary>
    private static string LocationText(JsonNode node)
    {
        foreach (var property in new[]
                     {
                         "space_station_name", "city_name", "outpost_name",
                         "moon_name", "planet_name", "star_system_name"
                     })
        {
            var value = Text(node, property);
            if (value.Length > 0) return value;
        }
        return "UNKNOWN LOCATION";
    }

    private static string Text(JsonNode node, string property)
    {
        var value = node[property];
        if (value is null) return "";
        // A non-string node makes GetValue<string> throw, and this returns "" instead.
        try { return (value.GetValue<string>() ?? "").Trim(); }
        catch { return ""; }
    }

    private static double Number(JsonNode node, string property)
    {
        var value = node[property];
        if (value is null) return 0;
        // A price sent as a string such as "12.5" fails here and is parsed in invariant culture
        // below.
        try { return value.GetValue<double>(); }
        catch
        {
            return double.TryParse(value.ToString(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
        }
    }

    private static DateTimeOffset UnixDate(JsonNode node, string property)
    {
        var seconds = Number(node, property);
        // Fractional seconds are truncated; a value outside the supported range throws, and
        // BuildContextAsync catches it.
        return seconds > 0 ? DateTimeOffset.FromUnixTimeSeconds((long)seconds) : DateTimeOffset.MinValue;
    }

    private static string Inv(FormattableString text)
        => text.ToString(CultureInfo.InvariantCulture);

    private sealed record PriceRow(
        double Price, string Terminal, string Location,
        string System, DateTimeOffset Reported)
    {
        /// <summary>
        /// With terminal "Dock" and location "Port", this yields "Dock, Port [System]"; the
        /// location is not repeated when the terminal name already contains it.
        /// </summary>
        public string Description()
        {
            var place = Terminal.Length > 0 ? Terminal : Location;
            if (Location.Length > 0 && !place.Contains(Location, StringComparison.OrdinalIgnoreCase))
                place += ", " + Location;
            if (System.Length > 0) place += " [" + System + "]";
            return place;
        }
    }
}

public sealed record UexVehiclePriceResult(string Text, bool Success)
{
    public static UexVehiclePriceResult Empty { get; } = new("", false);
}
