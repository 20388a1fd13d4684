using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace dorvonix.Services;

/// <summary>
/// The sync both starmap feeds share: the cached document is applied at once, then a fresh one is
/// fetched from the feed file under the base address and cached once it applies.
/// </summary>
internal static class StarmapFeedSync
{
    public static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The feed replaces the cache once it applies. Returns false when neither gave entries to apply;
    /// failures are logged under logTag + " CACHE" / " FETCH", never thrown.
    /// </summary>
    public static async Task<bool> SyncAsync(HttpClient client, string feedFile, string cacheFile, string baseAddress,
        string logTag, Func<string, bool> apply, CancellationToken ct)
    {
        bool applied = false;
        try
        {
            if (File.Exists(cacheFile))
                applied = apply(await File.ReadAllTextAsync(cacheFile, ct));
        }
        catch (Exception ex)
        {
            App.Log(logTag + " CACHE", ex);
        }

        try
        {
            string json = await client.GetStringAsync(baseAddress.TrimEnd('/') + "/" + feedFile, ct);
            if (apply(json))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cacheFile)!);
                await File.WriteAllTextAsync(cacheFile, json, ct);
                applied = true;
            }
        }
        catch (Exception ex)
        {
            App.Log(logTag + " FETCH", ex);
        }

        return applied;
    }
}
