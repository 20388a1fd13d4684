/*
 * Tests the static StarmapCatalog in four areas: turning raw location text into map nodes,
 * formatting distance and travel time, and two sync services. One sync service loads drive
 * profiles and the other loads a location directory, each from a local HTTP feed or, when that
 * fails, from a cache file. Every test instance gets its own temporary folder for cache files; the
 * constructor creates it and Dispose deletes it. Sync tests either point at a port that was just
 * released, so no feed answers, or use ServeOnceAsync, which answers one request. The catalog is
 * static, so its state stays as the last successful sync left it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using dorvonix.Models;
using dorvonix.Services;
using Xunit;

namespace dorvonix.Tests;

/// <summary>
/// StarmapCatalog is static, so every test that feeds it lives in this one class, where xunit runs
/// them one after another.
/// </summary>
public sealed class StarmapTests : IDisposable
{
    /// <summary>
    /// The GUID in "N" format gives each instance a folder name of its own, so two instances do not
    /// share cache files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "starmap-tests-" + Guid.NewGuid().ToString("N"));

    public StarmapTests() => Directory.CreateDirectory(_dir);

    /// <summary>
    /// The recursive delete also removes the "sub" folder that the feed-replaces-cache test causes
    /// to be created.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Each case pins one resolution rule: surrounding spaces trimmed, a DEPARTED prefix turned
    /// into IsDeparted, a trailing qualifier dropped, a two-letter key matched only as the whole
    /// input, and a key found as a whole word inside longer text.
    /// </summary>
    [Theory]
    [InlineData("Port Tressler", "tressler", false)]                  // exact alias
    [InlineData("  DEPARTED Everus Harbor ", "everus", true)]         // departed prefix
    [InlineData("GRIM HEX STATION", "grimhex", false)]                // trailing qualifier dropped
    [InlineData("GH", "grimhex", false)]                              // two-letter key, exact only
    [InlineData("Quantum target: Daymar surface", "daymar", false)]   // whole word inside text
    public void Resolve_MapsGameLocationToNode(string raw, string nodeId, bool departed)
    {
        StarmapResolution? r = StarmapCatalog.Resolve(raw);

        Assert.NotNull(r);
        Assert.Equal(nodeId, r.Node.Id);
        Assert.Equal(departed, r.IsDeparted);
        // RawLocation keeps the trimmed input with any DEPARTED prefix still on it.
        // ApproximateName stays null because each input hits a catalog key directly rather than
        // through the location directory.
        Assert.Equal(raw.Trim(), r.RawLocation);
        Assert.Null(r.ApproximateName);
    }

    /// <summary>
    /// Empty text, a two-letter key inside longer text and a word that matches no key must all give
    /// null rather than some fallback node.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("NEAR GH")]        // two-letter keys never match inside text
    [InlineData("VITALITY")]       // no key as a whole word
    public void Resolve_UnknownPlace_IsNull(string raw) => Assert.Null(StarmapCatalog.Resolve(raw));

    [Fact]
    public void RouteRuler_DistanceAndEta()
    {
        StarmapNode hurston = StarmapCatalog.Resolve("Hurston")!.Node;
        StarmapNode crusader = StarmapCatalog.Resolve("Crusader")!.Node;
        // DistanceGm measures between the two resolved nodes. The expected strings pin the
        // one-decimal "Gm" form of FormatDistance and the minutes-and-seconds form of FormatQtEta
        // for the "s2-mil" profile.
        double gm = StarmapCatalog.DistanceGm(hurston, crusader);
        // First throws if no profile has this id, so the test also fails if the built-in list
        // loses "s2-mil".
        StarmapQtDriveProfile s2 = StarmapCatalog.QtDriveProfiles.First(p => p.Id == "s2-mil");

        Assert.Equal("31.9 Gm", StarmapCatalog.FormatDistance(gm));
        Assert.Equal("2m 32s", StarmapCatalog.FormatQtEta(gm, s2));
    }

    [Fact]
    public async Task QtDriveSync_AppliesCache_WhenFeedIsDown()
    {
        string cache = Path.Combine(_dir, "qt-drives-cache.json");
        File.WriteAllText(cache, """
            { "gameVersion": "4.2-test", "drives": [ { "id": "S3-IND", "displayName": "S3 IND (CACHED)",
              "maxSpeedMmPerSec": 585.7, "stage1AccelMmPerSec2": 4.7, "stage2AccelMmPerSec2": 6.0, "spoolSeconds": 8.5 } ] }
            """);

        // FreePort returns a port that was just released, so the feed request cannot connect and
        // SyncAsync falls back to the cache. It still returns true, and the label carries the
        // cache's gameVersion.
        bool applied = await StarmapQtDriveSyncService.SyncAsync(cache, $"http://127.0.0.1:{FreePort()}/", Timeout());

        Assert.True(applied);
        Assert.Equal("LIVE SYNCED (4.2-test)", StarmapCatalog.QtDrivesSourceLabel);
        Assert.Equal("S3 IND (CACHED)", StarmapCatalog.QtDriveProfiles.Single(p => p.Id == "S3-IND").DisplayName);
        // A count of 7 after a one-drive cache shows the cached drive does not reduce the profile
        // list to that single entry.
        Assert.Equal(7, StarmapCatalog.QtDriveProfiles.Count);
    }

    [Fact]
    public async Task QtDriveSync_UnreadableCacheAndNoFeed_ChangesNothing()
    {
        string cache = Path.Combine(_dir, "qt-drives-cache.json");
        // The cache cannot be parsed and the feed cannot be reached, so SyncAsync has nothing to
        // apply.
        File.WriteAllText(cache, "{ not json");
        var before = StarmapCatalog.QtDriveProfiles;

        bool applied = await StarmapQtDriveSyncService.SyncAsync(cache, $"http://127.0.0.1:{FreePort()}/", Timeout());

        Assert.False(applied);
        // Assert.Same compares references, so the catalog must not swap in even an equal new list
        // when a sync fails.
        Assert.Same(before, StarmapCatalog.QtDriveProfiles);
    }

    [Fact]
    public async Task QtDriveSync_FeedReplacesCache()
    {
        // The "sub" folder does not exist yet, so the test only passes if SyncAsync creates the
        // directory before it writes the cache.
        string cache = Path.Combine(_dir, "sub", "qt-drives-cache.json");
        const string feed = """{ "gameVersion": "4.3-feed", "drives": [ { "id": "s3-ind", "displayName": "S3 IND (FEED)", "maxSpeedMmPerSec": 585.7, "stage1AccelMmPerSec2": 4.7, "stage2AccelMmPerSec2": 6.0, "spoolSeconds": 8.5 } ] }""";

        bool applied = await ServeOnceAsync(StarmapQtDriveSyncService.FeedFile, feed,
            baseAddress => StarmapQtDriveSyncService.SyncAsync(cache, baseAddress, Timeout()));

        Assert.True(applied);
        Assert.Equal("LIVE SYNCED (4.3-feed)", StarmapCatalog.QtDrivesSourceLabel);
        // The cache must hold the feed body exactly as served, not a re-serialised copy.
        Assert.Equal(feed, File.ReadAllText(cache));
    }

    [Fact]
    public async Task LocationDirectorySync_CacheAnchorsUnknownPlaceAtItsParent()
    {
        string cache = Path.Combine(_dir, "starmap-locations-cache.json");
        // This is a two-level chain: the relay's parent is the ridge, and the ridge's parent is a
        // moon that the catalog already knows.
        File.WriteAllText(cache, """
            [ { "name": "Zeta Test Relay", "parentName": "Zeta Test Ridge", "parentType": "Outpost", "system": "Stanton", "typeName": "Relay" },
              { "name": "Zeta Test Ridge", "parentName": "Daymar", "parentType": "Moon", "system": "Stanton", "typeName": "Outpost" } ]
            """);

        bool applied = await StarmapLocationDirectoryService.SyncAsync(cache, $"http://127.0.0.1:{FreePort()}/", Timeout());
        // Resolve strips the DEPARTED prefix, finds the relay only in the directory and follows
        // parentName links through the ridge to the first known node.
        StarmapResolution? r = StarmapCatalog.Resolve("DEPARTED Zeta Test Relay");

        Assert.True(applied);
        // DirectoryCount reports the two entries loaded from the cache.
        Assert.Equal(2, StarmapCatalog.DirectoryCount);
        Assert.NotNull(r);
        Assert.Equal("daymar", r.Node.Id);
        Assert.True(r.IsDeparted);
        // ApproximateName carries the unknown place name upper-cased, without the DEPARTED prefix.
        Assert.Equal("ZETA TEST RELAY", r.ApproximateName);
    }

    [Fact]
    public async Task LocationDirectorySync_FeedReplacesCache()
    {
        string cache = Path.Combine(_dir, "starmap-locations-cache.json");
        const string feed = """[ { "name": "Omega Test Camp", "parentName": "Port Tressler", "parentType": "Station", "system": "Stanton", "typeName": "Camp" } ]""";

        bool applied = await ServeOnceAsync(StarmapLocationDirectoryService.FeedFile, feed,
            baseAddress => StarmapLocationDirectoryService.SyncAsync(cache, baseAddress, Timeout()));

        Assert.True(applied);
        // A camp whose parent is a station resolves to that station's node, so directory entries
        // anchor to stations as well as to moons.
        Assert.Equal("tressler", StarmapCatalog.Resolve("Omega Test Camp")?.Node.Id);
        Assert.Equal(feed, File.ReadAllText(cache));
    }

    /// <summary>
    /// Each call makes a fresh token that cancels after ten seconds, which bounds how long a sync
    /// may wait on its network call.
    /// </summary>
    private static CancellationToken Timeout() => new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;

    private static int FreePort()
    {
        // Port 0 lets the operating system pick a free port. Stopping the listener releases it, so
        // nothing listens there afterwards unless another process takes the port in the meantime.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Serves one GET of the feed file on 127.0.0.1 while the sync runs.</summary>
    private static async Task<bool> ServeOnceAsync(string feedFile, string body, Func<string, Task<bool>> sync)
    {
        string baseAddress = $"http://127.0.0.1:{FreePort()}/";
        using var http = new HttpListener();
        // HttpListener prefixes must end with a slash, and the base address passed to the sync
        // services ends with one too.
        http.Prefixes.Add(baseAddress);
        http.Start();
        Task serve = Task.Run(async () =>
        {
            // Only the first request is answered. A sync that requested anything else or made a
            // second request would wait until its token cancels.
            HttpListenerContext ctx = await http.GetContextAsync();
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            // A path other than the feed file gets 404, though the body is still written. This
            // lets the sync service show it rejects a non-success status.
            ctx.Response.StatusCode = ctx.Request.Url!.AbsolutePath == "/" + feedFile ? 200 : 404;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        });
        bool result = await sync(baseAddress);
        // The sync is awaited before the serve task. WaitAsync turns a request that never arrived
        // into a TimeoutException after ten seconds instead of a hang.
        await serve.WaitAsync(TimeSpan.FromSeconds(10));
        return result;
    }
}
