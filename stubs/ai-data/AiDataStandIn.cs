// Stands in for the web data services the AI copilot's lookups read: the UEX API 2.0 (commodity and
// vehicle prices; UexPriceService, UexVehiclePriceService) and the Star Citizen Wiki API v2 (ships
// and vehicle weapons; ShipStatsService, ShipWeaponService, LoadoutAdvisorService). It serves JSON
// files from a data folder: GET /{path}?{query} answers with {data folder}/{path}.json, and when
// that answer's "data" (or the whole answer) is a list, a query parameter that names a field of
// its rows keeps only the rows whose field has that value (commodity_name=gold, uuid=...); other
// parameters (limit, include) are ignored. Each service takes its part of the address as its base
// URL: {BaseUrl}/uex, {BaseUrl}/wiki. Other GET lookups of this kind (UEX items, wiki components,
// SC Trade Tools routes) are served the same way once their files are added under data/.
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AiStandIns;

/// <summary>Serves <paramref name="dataDirectory"/> on 127.0.0.1 at <paramref name="port"/>, or at a free port when it is 0.</summary>
public sealed class AiDataStandIn(string dataDirectory, int port = 0) : HttpStandIn(port)
{
    private readonly string _dataDirectory = dataDirectory;

    public string BaseUrl => Origin;

    protected override async Task HandleAsync(HttpListenerContext context)
    {
        var (status, body) = (404, """{"status":"error","message":"not found"}""");
        try
        {
            var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).Trim('/');
            var file = Path.Combine(_dataDirectory, path + ".json");
            // Only plain path segments, none starting with a dot, so nothing outside the folder is served.
            if (Regex.IsMatch(path, @"^[A-Za-z0-9_\-][A-Za-z0-9_.\-]*(/[A-Za-z0-9_\-][A-Za-z0-9_.\-]*)*$") && File.Exists(file))
            {
                var answer = JsonNode.Parse(await File.ReadAllTextAsync(file))!;
                if ((answer as JsonArray ?? answer["data"] as JsonArray) is { } rows)
                    foreach (var key in context.Request.QueryString.AllKeys.OfType<string>())
                        foreach (var row in rows.Where(row => row?[key] is not null && !string.Equals(row[key]!.ToString(), context.Request.QueryString[key], StringComparison.OrdinalIgnoreCase)).ToList())
                            rows.Remove(row);
                (status, body) = (200, answer.ToJsonString());
            }
        }
        catch (Exception exception) { (status, body) = (500, new JsonObject { ["status"] = "error", ["message"] = exception.Message }.ToJsonString()); }
        try { await WriteAsync(context.Response, status, "application/json", body); }
        catch { }
        finally { context.Response.Close(); }
    }
}
