/*
 * Answers a weapon question by matching it against the wiki's weapon index, fetching that weapon's
 * detail with its fire modes and shops, and turning the detail into a short text block.
 * BuildContextAsync and CandidatesAsync both go through IndexAsync and DetailAsync, and their URLs
 * are the cache keys in WikiLookup, so repeated calls reuse stored answers. Describe and Dps only
 * read the detail JSON and hold no state.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace dorvonix.Services.Ai;

/// <summary>
/// Optional ship weapon context from the Star Citizen Wiki: size, damage per second and where to
/// buy a weapon named in the question. Index and details are cached for 12 hours.
/// </summary>
public sealed class ShipWeaponService
{
    private readonly string _baseUrl;

    public ShipWeaponService(string? baseUrl = null) => _baseUrl = WikiLookup.BaseUrl(baseUrl);

    public async Task<ShipWeaponResult> BuildContextAsync(string question, bool allow, CancellationToken cancellationToken)
    {
        // Nothing is fetched when lookups are not allowed or the question is blank.
        if (!allow || string.IsNullOrWhiteSpace(question)) return ShipWeaponResult.Empty;
        // Cancellation gives Empty rather than an error text. Any other failure is logged and
        // returned as an error line with the flag false, so no exception leaves this method.
        try
        {
            var match = WikiLookup.Find(await IndexAsync(cancellationToken).ConfigureAwait(false), question);
            // A question that names no indexed weapon returns before any detail request is made.
            if (match is null) return ShipWeaponResult.Empty;
            return new ShipWeaponResult(Describe(await DetailAsync(match, cancellationToken).ConfigureAwait(false)), true);
        }
        catch (OperationCanceledException) { return ShipWeaponResult.Empty; }
        catch (Exception exception)
        {
            App.Log("SHIP WEAPON", exception);
            return new ShipWeaponResult("SHIP WEAPON LOOKUP ERROR // " + WikiLookup.FriendlyError(exception), false);
        }
    }

    /// <summary>
    /// Runs the full path with a fixed question and allow set to true, so the network, the index
    /// and the name match are all exercised.
    /// </summary>
    public Task<ShipWeaponResult> TestAsync(CancellationToken cancellationToken)
        => BuildContextAsync("What is the DPS of the Panther Repeater?", true, cancellationToken);

    /// <summary>
    /// Loadout candidates for one slot size: details of the first 24 indexed weapons are read (each
    /// cached), those of the size are kept and the four with the highest DPS are described.
    /// </summary>
    public async Task<IReadOnlyList<string>> CandidatesAsync(int size, CancellationToken cancellationToken)
    {
        var index = await IndexAsync(cancellationToken).ConfigureAwait(false);
        // The 24 requests run at once. One failing request faults WhenAll, and the exception
        // reaches the caller, since this method catches nothing.
        var details = await Task.WhenAll(index.Take(24).Select(entry => DetailAsync(entry, cancellationToken))).ConfigureAwait(false);
        // A missing size reads as 0, so such weapons match only size 0. Newlines are replaced so
        // each candidate comes back as one line.
        return details.Where(item => (int)WikiLookup.Number(item, "size") == size)
            .OrderByDescending(Dps).Take(4).Select(item => Describe(item).Replace('\n', ' ')).ToList();
    }

    private Task<List<WikiLookup.Entry>> IndexAsync(CancellationToken cancellationToken)
        => WikiLookup.IndexAsync(_baseUrl + "/vehicle-weapons?limit=1000", cancellationToken);

    private Task<JsonNode> DetailAsync(WikiLookup.Entry entry, CancellationToken cancellationToken)
        => WikiLookup.GetDataAsync(_baseUrl + "/vehicle-weapons/" + Uri.EscapeDataString(entry.Key) + "?include=modes,shops", cancellationToken);

    /// <summary>The highest damage per second over the weapon's fire modes.</summary>
    private static double Dps(JsonNode item)
        => item["vehicle_weapon"]?["modes"] is JsonArray modes && modes.Count > 0 ? modes.Max(mode => WikiLookup.Number(mode, "damage_per_second")) : 0;

    private static string Describe(JsonNode item)
    {
        var weapon = item["vehicle_weapon"];
        var text = new StringBuilder();
        // Format writes a size of 3 as "S3", giving a header such as "Name // S3 Cannon // Maker".
        text.Append(WikiLookup.Text(item, "name")).Append(" // S").Append(WikiLookup.Format(WikiLookup.Number(item, "size")));
        if (WikiLookup.Text(weapon, "class") is { Length: > 0 } weaponClass) text.Append(' ').Append(weaponClass);
        if (WikiLookup.Text(item["manufacturer"], "name") is { Length: > 0 } maker) text.Append(" // ").Append(maker);
        text.AppendLine();
        var stats = new List<string>();
        // A missing stat reads as 0, so it is left out rather than shown as zero.
        if (Dps(item) > 0) stats.Add("DPS " + WikiLookup.Format(Dps(item)));
        if (WikiLookup.Number(weapon, "damage_per_shot") > 0) stats.Add("DAMAGE PER SHOT " + WikiLookup.Format(WikiLookup.Number(weapon, "damage_per_shot")));
        if (WikiLookup.Number(weapon, "range") > 0) stats.Add("RANGE " + WikiLookup.Format(WikiLookup.Number(weapon, "range")) + " m");
        if (WikiLookup.Number(weapon, "capacity") > 0) stats.Add("AMMO " + WikiLookup.Format(WikiLookup.Number(weapon, "capacity")));
        if (stats.Count > 0) text.AppendLine(string.Join(" · ", stats));
        // The BUY line always comes last, even when no shop is listed.
        text.Append("BUY: ").Append(WikiLookup.Shops(item) is { Length: > 0 } shops ? shops : "NO SHOP LISTED");
        return text.ToString();
    }
}
