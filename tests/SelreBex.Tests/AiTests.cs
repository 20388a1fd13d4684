using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using dorvonix.Models;
using dorvonix.Services.Ai;
using Xunit;

namespace dorvonix.Tests;

public class AiTests
{
    /// <summary>
    /// A chat endpoint on 127.0.0.1 that answers from the request it gets: it streams back the
    /// user prompt (server-sent events), or for image requests says how many images came with
    /// which media type.
    /// </summary>
    private static LoopbackServer ChatEndpoint() => new(async (context, body) =>
    {
        if (context.Request.Url!.AbsolutePath != "/v1/chat/completions") { await LoopbackServer.WriteAsync(context, 404, "text/plain", "no route"); return; }
        if (context.Request.Headers["Authorization"] != "Bearer sk-test") { await LoopbackServer.WriteAsync(context, 401, "application/json", "{\"error\":\"bad key\"}"); return; }
        var request = JsonNode.Parse(body)!;
        var user = request["messages"]![1]!["content"]!;
        if (request["stream"]!.GetValue<bool>())
        {
            var words = user.GetValue<string>().Split(' ');
            var events = words.Select(word => "data: " + new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["delta"] = new JsonObject { ["content"] = word + " " } }) }.ToJsonString() + "\n\n");
            await LoopbackServer.WriteAsync(context, 200, "text/event-stream", string.Concat(events) + "data: [DONE]\n\n");
            return;
        }
        var parts = user as JsonArray;
        var images = parts?.Where(part => part!["type"]!.GetValue<string>() == "image_url").Select(part => part!["image_url"]!["url"]!.GetValue<string>()).ToList() ?? [];
        var text = parts is null ? user.GetValue<string>() : $"{images.Count} IMAGES {string.Join(",", images.Select(url => url[5..url.IndexOf(';')]))} // {parts[0]!["text"]}";
        await LoopbackServer.WriteAsync(context, 200, "application/json",
            new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["message"] = new JsonObject { ["content"] = text } }) }.ToJsonString());
    });

    [Fact]
    public async Task OpenAiCompatibleProviderStreamsAndSendsImagesThroughTheChatEndpoint()
    {
        using var server = ChatEndpoint();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var provider = new OpenAiCompatibleLlmProvider(new AiSettings { LlmBaseUrl = server.BaseUrl + "/v1/", LlmApiKey = "sk-test", LlmModel = "test" });

        var streamed = new List<string>();
        await foreach (var delta in provider.StreamAsync("system", "where is port olisar", timeout.Token)) streamed.Add(delta);
        Assert.Equal(new[] { "where ", "is ", "port ", "olisar " }, streamed);

        var images = new List<VisionImage> { new("MISSION #1", "image/jpeg", [1, 2, 3]), new("MISSION #2", "image/jpeg", [4]) };
        var answer = await provider.CompleteWithImagesAsync("system", "read the contracts", images, timeout.Token);
        Assert.Equal("2 IMAGES image/jpeg,image/jpeg // read the contracts", answer);
    }

    [Fact]
    public async Task ChatEndpointRefusalSurfacesAsHttpErrorWithStatus()
    {
        using var server = ChatEndpoint();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var provider = new OpenAiCompatibleLlmProvider(new AiSettings { LlmBaseUrl = server.BaseUrl + "/v1", LlmApiKey = "sk-wrong" });

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => provider.CompleteAsync("system", "hello", timeout.Token));
        Assert.Contains("HTTP 401", error.Message);
        Assert.Contains("bad key", error.Message);
    }

    [Fact]
    public async Task UexPriceServiceReadsBestSellAndBuyRowsFromTheLoopbackApi()
    {
        using var server = new LoopbackServer(async (context, _) =>
        {
            var ok = context.Request.Url!.PathAndQuery == "/2.0/commodities_prices?commodity_name=gold" && context.Request.Headers["Authorization"] == "Bearer uex-token";
            await LoopbackServer.WriteAsync(context, ok ? 200 : 403, "application/json", ok
                ? """{"status":"ok","data":[{"commodity_name":"Gold","terminal_name":"TDD","city_name":"Area18","star_system_name":"Stanton","price_buy":0,"price_sell":"6350.75"},{"commodity_name":"Gold","terminal_name":"Admin","space_station_name":"Everus","price_buy":5900,"price_sell":6100,"date_modified":1700000000}]}"""
                : """{"status":"error","message":"forbidden"}""");
        });
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        var result = await new UexPriceService(server.BaseUrl + "/2.0/").TestAsync("uex-token", timeout.Token);

        Assert.True(result.Success, result.Text);
        var lines = result.Text.Split('\n').Select(line => line.Trim()).ToList();
        Assert.Equal("- Area18 [Stanton] // TDD // sell 6,351 aUEC", lines[lines.IndexOf("BEST SELL:") + 1]);
        Assert.Equal("- Everus // Admin // buy 5,900 aUEC", lines[lines.IndexOf("CHEAPEST BUY:") + 1]);
        Assert.Contains("LATEST UEX REPORT: 2023-11-14 22:13 UTC", result.Text);
    }

    /// <summary>Wiki API stand-in: indexes and item details served from fixed JSON.</summary>
    private static LoopbackServer WikiEndpoint(Dictionary<string, string> data) => new(async (context, _) =>
    {
        var found = data.TryGetValue(context.Request.Url!.PathAndQuery, out var json);
        await LoopbackServer.WriteAsync(context, found ? 200 : 404, "application/json", found ? "{\"data\":" + json + "}" : "{\"message\":\"not found\"}");
    });

    [Fact]
    public async Task ShipStatsFindTheCurrentShipAndTheLoadoutAdvisorOffersOnlyItemsOfTheSlotSize()
    {
        var gun = (string name, string uuid, int size, double dps) =>
            $$"""{"uuid":"{{uuid}}","name":"{{name}}","size":{{size}},"manufacturer":{"name":"Klaus & Werner"},"vehicle_weapon":{"modes":[{"damage_per_second":{{dps}}}]},"shops":[{"name":"Centermass","items":[{"price_calculated":52000}]}]}""";
        using var server = WikiEndpoint(new()
        {
            ["/api/v2/vehicles?limit=1000"] = """[{"name":"Aegis Gladius","uuid":"v-gladius","manufacturer":{"code":"AEGS","name":"Aegis Dynamics"}},{"name":"Drake Cutlass Black","uuid":"v-cutlass","manufacturer":{"code":"DRAK","name":"Drake Interplanetary"}}]""",
            ["/api/v2/vehicles/v-gladius?include=hardpoints,shops"] = """
                {"uuid":"v-gladius","name":"Aegis Gladius","cargo_capacity":0,"speed":{"scm":220,"max":1225},"manufacturer":{"name":"Aegis Dynamics"},"hardpoints":[
                  {"name":"hardpoint_gun_left","type":"Turret","children":[{"type":"WeaponGun","max_size":3,"item":{"name":"CF-337 Panther Repeater","size":3}}]},
                  {"name":"hardpoint_gun_right","type":"WeaponGun","max_size":3,"item":{"name":"CF-337 Panther Repeater"}},
                  {"name":"hardpoint_shield","type":"Shield","min_size":0,"item":{"name":"FR-66","size":1}},
                  {"name":"hardpoint_seat","type":"Seat"}]}
                """,
            ["/api/v2/vehicle-weapons?limit=1000"] = """[{"name":"CF-337 Panther Repeater","uuid":"w-panther"},{"name":"CF-227 Badger Repeater","uuid":"w-badger"},{"name":"M5A Cannon","uuid":"w-m5a"}]""",
            ["/api/v2/vehicle-weapons/w-panther?include=modes,shops"] = gun("CF-337 Panther Repeater", "w-panther", 3, 480),
            ["/api/v2/vehicle-weapons/w-badger?include=modes,shops"] = gun("CF-227 Badger Repeater", "w-badger", 2, 390),
            ["/api/v2/vehicle-weapons/w-m5a?include=modes,shops"] = gun("M5A Cannon", "w-m5a", 3, 520),
        });
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var weapons = new ShipWeaponService(server.BaseUrl + "/api/v2");
        var components = new ShipComponentService(server.BaseUrl + "/api/v2");

        // A question about a black market names no ship; without a question about the own ship the
        // current ship is not looked up either.
        Assert.Same(ShipStatsResult.Empty, await new ShipStatsService(server.BaseUrl + "/api/v2").BuildContextAsync("any black market near me?", true, timeout.Token, "AEGS_Gladius"));

        const string question = "What is the best loadout for my ship?";
        var stats = await new ShipStatsService(server.BaseUrl + "/api/v2").BuildContextAsync(question, true, timeout.Token, "AEGS_Gladius");
        Assert.True(stats.Success, stats.Text);
        Assert.Equal(("Aegis Gladius", "v-gladius"), (stats.Vehicle, stats.Uuid));
        Assert.Equal(new[] { new ShipSlotSpec("Shield", 1, 1, "FR-66"), new ShipSlotSpec("WeaponGun", 3, 2, "CF-337 Panther Repeater") }, stats.Slots!);

        var loadout = await new LoadoutAdvisorService(weapons, components).BuildContextAsync(question, stats, allowWeapons: true, allowComponents: false, timeout.Token);
        var lines = loadout.Split('\n').Select(line => line.Trim()).ToList();
        Assert.Equal(new[] { "SHIP: AEGIS GLADIUS", "2x S3 WeaponGun (stock CF-337 Panther Repeater):" }, lines.Take(2));
        Assert.StartsWith("- M5A Cannon // S3", lines[2]);
        Assert.StartsWith("- CF-337 Panther Repeater // S3", lines[3]);
        Assert.Contains("DPS 480", lines[3]);
        Assert.Contains("Centermass (52,000 aUEC)", lines[3]);
        Assert.Equal(4, lines.Count);

        var weapon = await weapons.BuildContextAsync("how good is the panther repeater?", true, timeout.Token);
        Assert.StartsWith("CF-337 Panther Repeater // S3", weapon.Text);
    }

    [Fact]
    public void PcmAudioTurnsStereoFloatWavIntoSixteenKilohertzMono()
    {
        // 48 kHz stereo float: left 0.5, right 0.25, 4800 frames (0.1 s).
        var frames = 4800;
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.ASCII, true))
        {
            writer.Write("RIFF"u8); writer.Write(36 + 8 + frames * 8); writer.Write("WAVE"u8);
            writer.Write("fmt "u8); writer.Write(16); writer.Write((short)3); writer.Write((short)2); writer.Write(48000); writer.Write(48000 * 8); writer.Write((short)8); writer.Write((short)32);
            writer.Write("LIST"u8); writer.Write(4); writer.Write("INFO"u8);
            writer.Write("data"u8); writer.Write(frames * 8);
            for (var i = 0; i < frames; i++) { writer.Write(0.5f); writer.Write(0.25f); }
        }

        var wav = PcmAudio.ResampleWavTo16k(stream.ToArray());

        Assert.Equal("audio/wav", TtsAudio.Detect(wav).ContentType);
        Assert.Equal((short)1, BitConverter.ToInt16(wav, 22));
        Assert.Equal(16000, BitConverter.ToInt32(wav, 24));
        Assert.Equal(1600 * 2, BitConverter.ToInt32(wav, 40));
        Assert.All(Enumerable.Range(0, 1600), i => Assert.Equal(12288, BitConverter.ToInt16(wav, 44 + i * 2)));
        Assert.Equal(0.375f, PcmAudio.Rms([12288, -12288], 0, 2), 3);
    }

    /// <summary>HttpListener on 127.0.0.1 at a free port; each request goes to the handler with its body.</summary>
    private sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Func<HttpListenerContext, string, Task> _handle;

        public LoopbackServer(Func<HttpListenerContext, string, Task> handle)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            _handle = handle;
            _ = Task.Run(ServeAsync);
        }

        public string BaseUrl { get; }

        public static async Task WriteAsync(HttpListenerContext context, int status, string contentType, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(async () =>
                {
                    try
                    {
                        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                        await _handle(context, await reader.ReadToEndAsync());
                    }
                    catch { context.Response.StatusCode = 500; }
                    finally { context.Response.Close(); }
                });
            }
        }

        public void Dispose() => _listener.Close();
    }
}
