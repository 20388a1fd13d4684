using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using dorvonix.Models;

namespace dorvonix.Services;

/// <summary>
/// Keeps StarmapCatalog's quantum drive figures current: the cached list is applied at once, then
/// a fresh list is fetched from the data feed beside the update feed and cached. With neither, the
/// built-in defaults stay.
/// </summary>
public static class StarmapQtDriveSyncService
{
    /// <summary>Feed file under the base address; the cache file holds the same document.</summary>
    public const string FeedFile = "qt-drives.json";

    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static int _started;

    /// <summary>
    /// Starts one background sync per run from the feed under baseAddress (the program passes its
    /// update feed); later calls do nothing.
    /// </summary>
    public static void EnsureStarted(string baseAddress)
    {
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        _ = Task.Run(() => SyncAsync(AppPaths.QtDrivesCacheFile, baseAddress, CancellationToken.None));
    }

    /// <summary>Applies the cache, then the feed (see <see cref="StarmapFeedSync"/>).</summary>
    internal static Task<bool> SyncAsync(string cacheFile, string baseAddress, CancellationToken ct) =>
        StarmapFeedSync.SyncAsync(Client, FeedFile, cacheFile, baseAddress, "QT DRIVES", Apply, ct);

    private static bool Apply(string json)
    {
        var document = JsonSerializer.Deserialize<QtDrivesDocument>(json, StarmapFeedSync.JsonOptions);
        if (document?.Drives is not { Count: > 0 } drives) return false;
        StarmapCatalog.ApplyLiveQtDrives(drives, document.GameVersion);
        return true;
    }

    /// <summary>{ "gameVersion": "…", "drives": [ StarmapQtDriveProfile, … ] }</summary>
    private sealed record QtDrivesDocument(string? GameVersion, List<StarmapQtDriveProfile>? Drives);
}
