using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using dorvonix.Models;

namespace dorvonix.Services;

/// <summary>
/// Feeds StarmapCatalog's location directory (game locations with their parent chain), so
/// Resolve can anchor places the catalogue does not name: the cached list is applied at once, then
/// a fresh list is fetched from the data feed beside the update feed and cached.
/// </summary>
public static class StarmapLocationDirectoryService
{
    /// <summary>Feed file under the base address; the cache file holds the same document.</summary>
    public const string FeedFile = "starmap-locations.json";

    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static int _started;

    /// <summary>
    /// Starts one background sync per run from the feed under baseAddress (the program passes its
    /// update feed); later calls do nothing.
    /// </summary>
    public static void EnsureStarted(string baseAddress)
    {
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        _ = Task.Run(() => SyncAsync(AppPaths.LocationDirectoryCacheFile, baseAddress, CancellationToken.None));
    }

    /// <summary>Applies the cache, then the feed (see <see cref="StarmapFeedSync"/>).</summary>
    internal static Task<bool> SyncAsync(string cacheFile, string baseAddress, CancellationToken ct) =>
        StarmapFeedSync.SyncAsync(Client, FeedFile, cacheFile, baseAddress, "STARMAP LOCATIONS", Apply, ct);

    /// <summary>The document is a JSON array of StarmapDirectoryEntry objects.</summary>
    private static bool Apply(string json)
    {
        var entries = JsonSerializer.Deserialize<List<StarmapDirectoryEntry>>(json, StarmapFeedSync.JsonOptions);
        if (entries is not { Count: > 0 }) return false;
        StarmapCatalog.ApplyLocationDirectory(entries);
        return true;
    }
}
