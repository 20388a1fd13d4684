using System.Net.Http;
using System.Text;
using dorvonix.Models;
using dorvonix.Services.Ai;
using AiStandIns;
using Xunit;

namespace dorvonix.Tests;

/// <summary>The AI providers and lookups against the stand-ins in stubs/.</summary>
public class AiTests
{
    private static AiDataStandIn DataStandIn() => new(Path.Combine(AppContext.BaseDirectory, "ai-data"));

    internal static List<string> Lines(string text) => text.Split('\n').Select(line => line.Trim()).ToList();

    [Fact]
    public async Task OpenAiCompatibleProviderStreamsSendsImagesAndSurfacesARefusalThroughTheChatStandIn()
    {
        using var chat = new AiChatStandIn(apiKey: "sk-test");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var provider = new OpenAiCompatibleLlmProvider(new AiSettings { LlmBaseUrl = chat.BaseUrl + "/", LlmApiKey = "sk-test", LlmModel = "test-model" });

        var streamed = new List<string>();
        await foreach (var delta in provider.StreamAsync("You are DK9.", "where is port olisar", timeout.Token)) streamed.Add(delta);
        Assert.True(streamed.Count > 1);
        Assert.Equal("MODEL: test-model\nSYSTEM: You are DK9.\nUSER: where is port olisar", string.Concat(streamed));

        var images = new List<VisionImage> { new("MISSION #1", "image/jpeg", [1, 2, 3]), new("MISSION #2", "image/png", [4]) };
        var answer = await provider.CompleteWithImagesAsync("Read cargo contracts.", "read the contracts", images, timeout.Token);
        Assert.EndsWith("USER: read the contracts\nIMAGES: 2 // image/jpeg 3 bytes, image/png 1 bytes", answer);

        var refused = new OpenAiCompatibleLlmProvider(new AiSettings { LlmBaseUrl = chat.BaseUrl, LlmApiKey = "sk-wrong" });
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => refused.CompleteAsync("system", "hello", timeout.Token));
        Assert.StartsWith("HTTP 401", error.Message);
        Assert.Contains("Incorrect API key", error.Message);
    }

    [Fact]
    public async Task UexPriceServiceReadsBestSellAndBuyRowsOfTheAskedCommodity()
    {
        using var data = DataStandIn();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));

        var result = await new UexPriceService(data.BaseUrl + "/uex/").TestAsync("uex-token", timeout.Token);

        Assert.True(result.Success, result.Text);
        var lines = Lines(result.Text);
        Assert.Equal("- Area18 [Stanton] // TDD // sell 6,351 aUEC", lines[lines.IndexOf("BEST SELL:") + 1]);
        Assert.Equal("- Everus // Admin // buy 5,900 aUEC", lines[lines.IndexOf("CHEAPEST BUY:") + 1]);
        Assert.DoesNotContain("Laranite", result.Text);
        Assert.DoesNotContain("Baijini", result.Text);
        Assert.Contains("LATEST UEX REPORT: 2023-11-14 22:13 UTC", result.Text);
    }

    [Fact]
    public async Task ShipStatsFindTheCurrentShipWhoseUuidGetsUexPricesAndTheLoadoutAdvisorOffersOnlyItemsOfTheSlotSize()
    {
        using var data = DataStandIn();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var wiki = data.BaseUrl + "/wiki";
        var weapons = new ShipWeaponService(wiki);

        // A question about a black market names no ship; without a question about the own ship the
        // current ship is not looked up either.
        Assert.Same(ShipStatsResult.Empty, await new ShipStatsService(wiki).BuildContextAsync("any black market near me?", true, timeout.Token, "AEGS_Gladius"));

        const string question = "What is the best loadout for my ship?";
        var stats = await new ShipStatsService(wiki).BuildContextAsync(question, true, timeout.Token, "AEGS_Gladius");
        Assert.True(stats.Success, stats.Text);
        Assert.Equal(("Aegis Gladius", "b6b59889-7226-458e-a6b0-1c9392128a3c"), (stats.Vehicle, stats.Uuid));
        Assert.Equal(new[] { new ShipSlotSpec("Shield", 1, 1, "FR-66"), new ShipSlotSpec("WeaponGun", 3, 2, "CF-337 Panther Repeater") }, stats.Slots!);

        var prices = await new UexVehiclePriceService(data.BaseUrl + "/uex").BuildContextAsync(stats.Uuid, stats.Vehicle, true, "uex-token", timeout.Token);
        Assert.Equal(new[] { "BUY:", "- New Deal, Lorville [Stanton] // buy 1,890,000 aUEC", "- Astro Armada, Area18 [Stanton] // buy 1,905,000 aUEC",
            "RENT:", "- Vantage Rentals, Everus Harbor [Stanton] // rent 79,500 aUEC" }, Lines(prices.Text).Skip(2).Take(5));

        var loadout = await new LoadoutAdvisorService(weapons, new ShipComponentService(wiki)).BuildContextAsync(question, stats, allowWeapons: true, allowComponents: false, timeout.Token);
        var lines = Lines(loadout);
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
    public void SpeechChunkerStartsShortAndPacksTheRestUpToTheLimit()
    {
        var chunks = SpeechTextChunker.Split("""
            **Sell the gold at Everus Harbor first**, since its terminal pays the most of any in the system right now, then fly on to Area18.
            Prices are at https://example.test/prices today. Keep the quantum fuel above half. Watch for pirates near the jump point. Fly safe.
            Land at pad four and call the freight elevator for the last boxes.
            """);

        Assert.Equal(new[]
        {
            "Sell the gold at Everus Harbor first , since its terminal pays the most of any in the system right",
            "now, then fly on to Area18. Prices are at today. Keep the quantum fuel above half. Watch for pirates near the jump point. Fly safe.",
            "Land at pad four and call the freight elevator for the last boxes.",
        }, chunks);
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
}

/// <summary>
/// The knowledge pack, the flight history and the local Kokoro model read the data folder, so
/// their tests are part of the one class that uses AppPaths and the stores.
/// </summary>
public sealed partial class StoresTests
{
    [Fact]
    public async Task KokoroSpeaksWithTheModelAlreadyInTheDataFolderWithoutDownloading()
    {
        FreshProfile("ai-kokoro");
        Directory.CreateDirectory(Path.GetDirectoryName(KokoroTtsProvider.ModelPath)!);
        File.WriteAllBytes(KokoroTtsProvider.ModelPath, [1]);
        Assert.True(KokoroTtsProvider.IsDownloaded);

        var audio = await new KokoroTtsProvider().SynthesizeAsync("SelreBex voice check.", "af_heart", "kokoro-fp16", 1.0, null, CancellationToken.None);

        Assert.Equal("audio/wav", audio.ContentType);
        Assert.Equal("audio/wav", TtsAudio.Detect(audio.Data).ContentType);
        Assert.Equal(24_000, BitConverter.ToInt32(audio.Data, 24));
        Assert.True(audio.Data.Length > 44);
    }

    [Fact]
    public async Task KnowledgeServiceAnswersAQuestionFromTheShippedPack()
    {
        FreshProfile("ai-knowledge");
        var result = await new StarCitizenKnowledgeService().BuildContextAsync("How long does the refinery take to refine my ore?", allowLiveWeb: false, CancellationToken.None);

        Assert.True(result.PackLoaded);
        var lines = AiTests.Lines(result.Text);
        Assert.Equal(new[] { "LOCAL PACK // SC 4.x // UPDATED 2026-12-15", "", "[REFINERY] Refining ore at a station" }, lines.Take(3));
        Assert.Contains("refining method", lines[4]);
    }

    [Fact]
    public void FlightHistoryGivesAFlightAndItsFightBackAsPromptContextAfterAReload()
    {
        FreshProfile("ai-flights");
        var t0 = DateTime.UtcNow.AddMinutes(-10);
        var history = new FlightHistoryService();
        for (var i = 0; i <= 3; i++)
            history.Observe(new TelemetrySnapshot { ShipClass = "AEGS_Gladius", Speed = 100 + 50 * i }, "Everus Harbor", inQt: false, t0.AddSeconds(10 * i));
        history.RecordCombatEvent("KILL", "Destroyed a Buccaneer", nowUtc: t0.AddSeconds(32));
        history.RecordCombatEvent("DEATH", "Killed by a Vanguard", nowUtc: t0.AddSeconds(44));
        history.Dispose();

        var reloaded = new FlightHistoryService();
        var flights = reloaded.BuildContext();
        var fights = reloaded.BuildEngagementsContext();
        Assert.Contains("PREVIOUS SESSIONS (NEWEST FIRST):", flights);
        Assert.EndsWith(" // SHIP AEGS_Gladius // PEAK 250 M/S // ENDED AT Everus Harbor", flights);
        Assert.StartsWith("SAVED COMBAT ENGAGEMENTS: 1 COMPLETED", fights);
        Assert.EndsWith(" UTC // 0M 12S // DESTROYED / CASUALTY // SHIP AEGS_Gladius // AT Everus Harbor // KILLS 0P/1AI // SCM 100% DEC 0% // LOG: Destroyed a Buccaneer; Killed by a Vanguard", fights);
    }

    [Fact]
    public void FlightHistoryDropsAOneTickCombatSignalThatTheCooldownCloses()
    {
        FreshProfile("ai-blip");
        var t0 = DateTime.UtcNow.AddMinutes(-10);
        var history = new FlightHistoryService();
        AnnunciatorInfo[] damage = [new("DAMAGE", true)];
        for (var i = 0; i <= 3; i++)
            history.Observe(new TelemetrySnapshot { ShipClass = "AEGS_Gladius", Speed = 100, Annunciators = i == 1 ? damage : [] }, "Everus Harbor", inQt: false, t0.AddSeconds(10 * i));

        // The signal at 10 s closes at 30 s; the 18 s cooldown tail is no fight.
        Assert.Equal("", history.BuildEngagementsContext());
        history.Dispose();
    }
}
