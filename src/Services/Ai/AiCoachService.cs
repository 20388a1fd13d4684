/*
 * Answers player questions with an LLM and handles the speech around them. AskAsync and
 * AskStreamingAsync both go through BuildPromptAsync. It reads one context snapshot, sorts the
 * question into flight review, loadout or pure telemetry, and runs two waves of optional lookups,
 * each under its own 7-second budget. The second wave depends on first-wave results, such as ship
 * stats success, the ship UUID and UEX success. Source notes are added to the system prompt, and
 * data sections to the user message, only for lookups that returned text. Speech output splits
 * text into chunks and synthesizes the next chunk while the current one plays, all through one
 * owned player that Dispose releases; speech input is resampled to 16 kHz before transcription.
 */
using System.Globalization;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text;
using dorvonix.Models;

namespace dorvonix.Services.Ai;

/// <summary>Builds a live context prompt and talks to the configured ai provider.</summary>
public sealed class AiCoachService : IDisposable
{
    /// <summary>
    /// Every system prompt starts with this text. The section names it cites (LIVE DK9 CONTEXT,
    /// CURRENT DATE/TIME, COMBAT ENGAGEMENT LOG, FLIGHT PERFORMANCE METRICS, TIMESTAMPED FLIGHT
    /// HISTORY) match the headers written by BuildContext, so renaming one side alone points the
    /// model at headings that never appear.
    /// </summary>
    private const string BaseSystemPrompt =
        "You are DK9, a concise Star Citizen ship AI copilot. Treat CURRENT DATE/TIME as authoritative for today's date, current time, and data freshness; cite UTC when comparing timestamps. Use LIVE DK9 CONTEXT for the player's current ship, survival/environment, weapons, countermeasures, subsystems, wallet, advisories, commander pins, and fleet state. Use COMBAT ENGAGEMENT LOG, FLIGHT PERFORMANCE METRICS, and TIMESTAMPED FLIGHT HISTORY for per-fight combat analysis, piloting assessments, recurring habits, and past sessions; never invent times, telemetry, enemy positions, distances, ore locations, prices, or game facts. Prefer supplied verified knowledge over general memory; if data is UNVERIFIED, stale, or missing, say so briefly. Give direct, practical copilot advice—never generic filler. No markdown, no headings, no bullet lists, no emojis.";

    /// <summary>
    /// Exactly one length rule is appended after the base prompt. It starts with a space because it
    /// is joined directly to the base prompt's final period.
    /// </summary>
    private const string ConciseLengthRule =
        " Use at most 4 short sentences (under 80 words) in natural spoken wording.";

    /// <summary>
    /// Chosen instead of the concise rule when the question is a flight review or a loadout
    /// request, and paired with the matching mode instructions appended after it.
    /// </summary>
    private const string DetailedLengthRule =
        " For this flight/combat debrief or loadout recommendation, you may use up to 12 concise spoken sentences (around 180 to 230 words) with clear spoken transitions, still with no markdown, no bullet lists, and no emojis.";

    private readonly AiSettings _settings;
    /// <summary>
    /// Called once per prompt build, so every context section and the current ship passed to the
    /// lookups come from the same snapshot.
    /// </summary>
    private readonly Func<AiContextSnapshot> _contextProvider;
    private readonly StarCitizenKnowledgeService _knowledge;
    private readonly UexPriceService _uex;
    private readonly UexItemService _uexItems;
    private readonly ShipWeaponService _shipWeapons;
    private readonly ShipStatsService _shipStats;
    private readonly ShipComponentService _shipComponents;
    private readonly LoadoutAdvisorService _loadoutAdvisor;
    private readonly UexVehiclePriceService _uexVehicles;
    private readonly ScTradeToolsService _scTradeTools;
    /// <summary>
    /// Read only by BuildContext for the date/time lines; a caller can supply it to fix the time,
    /// otherwise it is the local DateTimeOffset.Now.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// One player is shared by SpeakAsync, PlaySpeechAsync and StopPlayback, and this class
    /// disposes it.
    /// </summary>
    private readonly NAudioSpeechPlayer _player = new();

    public AiCoachService(
        AiSettings settings,
        Func<AiContextSnapshot> contextProvider,
        StarCitizenKnowledgeService knowledge,
        UexPriceService? uex = null,
        UexItemService? uexItems = null,
        ShipWeaponService? shipWeapons = null,
        ShipStatsService? shipStats = null,
        ShipComponentService? shipComponents = null,
        UexVehiclePriceService? uexVehicles = null,
        ScTradeToolsService? scTradeTools = null,
        Func<DateTimeOffset>? clock = null)
    {
        _settings = settings;
        _contextProvider = contextProvider;
        _knowledge = knowledge;
        // Each optional lookup service falls back to an instance built with a null argument, so
        // none of these fields is null and BuildPromptAsync calls them without null checks.
        _uex = uex ?? new UexPriceService(null);
        _uexItems = uexItems ?? new UexItemService(null);
        _shipWeapons = shipWeapons ?? new ShipWeaponService(null);
        _shipStats = shipStats ?? new ShipStatsService(null);
        _shipComponents = shipComponents ?? new ShipComponentService(null);
        // The loadout advisor cannot be injected. It is always built from the resolved weapon and
        // component services, so it shares those exact instances.
        _loadoutAdvisor = new LoadoutAdvisorService(_shipWeapons, _shipComponents);
        _uexVehicles = uexVehicles ?? new UexVehiclePriceService(null);
        _scTradeTools = scTradeTools ?? new ScTradeToolsService(null);
        _clock = clock ?? (() => DateTimeOffset.Now);
    }

    /// <summary>Minimal connectivity test for the configured LLM.</summary>
    public async Task<string> TestLlmAsync(CancellationToken cancellationToken)
    {
        // A provider is created from _settings on every call rather than cached.
        ILlmProvider provider = AiProviderFactory.CreateLlm(_settings);
        string reply = await provider.CompleteAsync(
            "You are a connectivity test. Reply with exactly READY.",
            "Confirm that you can respond.",
            cancellationToken);
        // A whitespace-only reply counts as a failure; a valid reply is returned untrimmed, unlike
        // in AskAsync.
        if (string.IsNullOrWhiteSpace(reply))
        {
            throw new InvalidOperationException("The LLM returned an empty response.");
        }
        return reply;
    }

    /// <summary>
    /// Non-streaming path: the same prompt construction as AskStreamingAsync, followed by one
    /// completion call.
    /// </summary>
    public async Task<string> AskAsync(string question, CancellationToken cancellationToken, string? recentConversation = null)
    {
        (ILlmProvider provider, string systemPrompt, string userMessage) = await BuildPromptAsync(question, recentConversation, cancellationToken);
        string reply = await provider.CompleteAsync(systemPrompt, userMessage, cancellationToken);
        if (string.IsNullOrWhiteSpace(reply))
        {
            throw new InvalidOperationException("The LLM returned an empty response.");
        }
        return reply.Trim();
    }

    /// <summary>
    /// Returns the provider together with the prompts so the caller sends them to the provider
    /// created after the lookups finish.
    /// </summary>
    private async Task<(ILlmProvider Provider, string SystemPrompt, string UserMessage)> BuildPromptAsync(string question, string? recentConversation, CancellationToken cancellationToken)
    {
        AiContextSnapshot snapshot = _contextProvider();
        string context = BuildContext(snapshot);

        // Example: "debrief my last fight" contains "debrief", so isFlightReview is true. That
        // turns on isTelemetryOnly, which replaces every wave-one lookup except knowledge with a
        // completed Empty result and disables knowledge fetching through allowKnowledge.
        bool isFlightReview = IsFlightReviewQuestion(question);
        bool isLoadoutRequest = LoadoutAdvisorService.IsLoadoutQuestion(question);
        bool isTelemetryOnly = isFlightReview || IsPureTelemetryQuestion(question);

        // Only spend time on the wiki if the question can actually benefit from it.
        bool allowKnowledge = _settings.AllowLiveWebLookup && !isTelemetryOnly && !isLoadoutRequest;

        // Wave 1 (parallel): wiki knowledge, UEX commodity prices, ship stats, components and weapons share one 7s budget.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Linked to the caller's token, so user cancellation still applies, while CancelAfter adds
        // the 7-second cap. If any wave-one task ends faulted or cancelled, Task.WhenAll rethrows
        // and no prompt is built.
        using var wave1Cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        wave1Cts.CancelAfter(TimeSpan.FromSeconds(7));
        CancellationToken w1Token = wave1Cts.Token;

        // Always called; allowKnowledge is passed in instead of skipping the call.
        Task<StarCitizenKnowledgeResult> knowledgeTask = _knowledge.BuildContextAsync(question, allowKnowledge, w1Token);
        // Telemetry-only turns use already-completed Empty results, so Task.WhenAll still sees
        // five tasks.
        Task<UexPriceResult> uexTask = isTelemetryOnly ? Task.FromResult(UexPriceResult.Empty) : _uex.BuildContextAsync(question, _settings.AllowUexLookup, _settings.UexApiToken, w1Token);
        Task<ShipStatsResult> shipStatsTask = isTelemetryOnly ? Task.FromResult(ShipStatsResult.Empty) : _shipStats.BuildContextAsync(question, _settings.AllowShipStatsLookup, w1Token, snapshot.CurrentShip);
        Task<ShipComponentResult> shipComponentsTask = isTelemetryOnly ? Task.FromResult(ShipComponentResult.Empty) : _shipComponents.BuildContextAsync(question, _settings.AllowShipComponentLookup, w1Token);
        Task<ShipWeaponResult> shipWeaponsTask = isTelemetryOnly
            ? Task.FromResult(ShipWeaponResult.Empty)
            : _shipWeapons.BuildContextAsync(question, _settings.AllowShipWeaponLookup, w1Token);
        // After Task.WhenAll, each following await only reads a finished task's result.
        await Task.WhenAll(knowledgeTask, uexTask, shipStatsTask, shipComponentsTask, shipWeaponsTask).ConfigureAwait(false);
        long w1Ms = sw.ElapsedMilliseconds;

        StarCitizenKnowledgeResult knowledge = await knowledgeTask;
        var uex = await uexTask;
        var shipStats = await shipStatsTask;
        var shipComponents = await shipComponentsTask;
        var shipWeapons = await shipWeaponsTask;

        // Wave 2 (parallel) gets its own 7s budget.
        using var wave2Cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        wave2Cts.CancelAfter(TimeSpan.FromSeconds(7));
        CancellationToken w2Token = wave2Cts.Token;

        // Only fetch item price locations if the ship stats lookup didn't find a ship.
        Task<UexItemResult> uexItemsTask = isTelemetryOnly || shipStats.Success
            ? Task.FromResult(UexItemResult.Empty)
            : _uexItems.BuildContextAsync(question, _settings.AllowUexLookup, _settings.UexApiToken, w2Token);

        // Vehicle prices are looked up by the ship UUID from the wiki stats.
        Task<UexVehiclePriceResult> uexVehicleTask = !isTelemetryOnly && shipStats.Success && !string.IsNullOrWhiteSpace(shipStats.Uuid)
            ? _uexVehicles.BuildContextAsync(shipStats.Uuid, shipStats.Vehicle, _settings.AllowUexLookup, _settings.UexApiToken, w2Token)
            : Task.FromResult(UexVehiclePriceResult.Empty);

        // SC Trade Tools is told whether UEX already returned commodity prices.
        Task<ScTradeToolsResult> scTradeToolsTask = isTelemetryOnly
            ? Task.FromResult(ScTradeToolsResult.Empty)
            : _scTradeTools.BuildContextAsync(question, snapshot.CurrentShip, _settings.AllowScTradeToolsLookup, _settings.ScTradeToolsApiToken, !uex.Success, w2Token);

        // Consumes shipStats from wave one, so it belongs in wave two. It honors the weapon and
        // component lookup flags, and non-loadout questions get an empty string.
        Task<string> loadoutTask = isLoadoutRequest
            ? _loadoutAdvisor.BuildContextAsync(question, shipStats, _settings.AllowShipWeaponLookup, _settings.AllowShipComponentLookup, w2Token)
            : Task.FromResult(string.Empty);

        await Task.WhenAll(uexItemsTask, uexVehicleTask, scTradeToolsTask, loadoutTask).ConfigureAwait(false);
        // Subtracting w1Ms leaves the time for wave two alone, including task creation.
        long w2Ms = sw.ElapsedMilliseconds - w1Ms;

        var uexItems = await uexItemsTask;
        var uexVehicle = await uexVehicleTask;
        var scTradeTools = await scTradeToolsTask;
        string loadoutContext = await loadoutTask;

        // Order: base prompt, one length rule, optional mode instructions, then a note for each
        // data source whose text is non-blank.
        var systemPrompt = new StringBuilder(BaseSystemPrompt);
        systemPrompt.Append(isFlightReview || isLoadoutRequest ? DetailedLengthRule : ConciseLengthRule);

        if (isFlightReview)
        {
            systemPrompt.Append(
                " FLIGHT & COMBAT COACHING: Analyze COMBAT ENGAGEMENT LOG (per-fight breakdown and CROSS-ENGAGEMENT PATTERNS), FLIGHT PERFORMANCE METRICS, and TIMESTAMPED FLIGHT HISTORY. Cite exact numbers: engagement outcomes, shield/hull drops, exposed shield faces, peak incoming DPS, missile locks vs countermeasures, SCM/NAV/decoupled split, avg/peak speed, G-load/G-warn, boost starvation, and firing time. Give 1 concrete strength, 2 specific mistakes or recurring habits with numbers, and 2 actionable tactical adjustments or practice drills to improve in the next fight.");
        }

        if (isLoadoutRequest)
        {
            systemPrompt.Append(
                " LOADOUT RECOMMENDATION: Recommend specific verified weapons and components from LOADOUT CANDIDATES matching the ship's exact slot sizes for the requested role. Compare against the player's currently equipped WEAPONS and stock components, estimate total upgrade cost against their live WALLET aUEC if available, and name the best shop locations.");
        }

        // Each note uses the same whitespace test as the matching user-message section below, so
        // the model is only told how to treat sources that are actually present.
        if (!string.IsNullOrWhiteSpace(uex.Text))
        {
            systemPrompt.Append(" For UEX LIVE COMMODITY PRICES, state prices are per SCU, community-reported, and the terminal is authoritative.");
        }

        if (!string.IsNullOrWhiteSpace(uexItems.Text))
        {
            systemPrompt.Append(" For UEX ITEM BUY/SELL LOCATIONS, item prices are per unit and the in-game shop is authoritative.");
        }

        if (!string.IsNullOrWhiteSpace(shipWeapons.Text))
        {
            systemPrompt.Append(" For SHIP WEAPON STATS, mention size and sustained DPS (Star Citizen Wiki; prefer live UEX item prices if also supplied).");
        }

        if (!string.IsNullOrWhiteSpace(shipStats.Text))
        {
            systemPrompt.Append(" For SHIP STATS, stats come from Star Citizen Wiki, pledge prices are real money, and in-game shops are authoritative.");
        }

        if (!string.IsNullOrWhiteSpace(uexVehicle.Text))
        {
            systemPrompt.Append(" Prefer UEX LIVE VEHICLE PRICES over mirrored ship prices.");
        }

        if (!string.IsNullOrWhiteSpace(shipComponents.Text))
        {
            systemPrompt.Append(" For COMPONENT STATS, stats come from Star Citizen Wiki (prefer live UEX item prices if also supplied).");
        }

        if (!string.IsNullOrWhiteSpace(scTradeTools.Text))
        {
            systemPrompt.Append(" For SC TRADE TOOLS DATA, note route profit is a community-reported estimate and the in-game market is authoritative.");
        }

        // Created after all lookups, so it reflects _settings at the time the prompt is finished.
        ILlmProvider provider = AiProviderFactory.CreateLlm(_settings);
        var messageBuilder = new StringBuilder();
        // Message layout: optional recent conversation, the question, the live context, then data
        // sections in a fixed order (loadout candidates, knowledge, commodity prices, items,
        // weapons, ship stats, components, vehicle prices, trade tools).
        if (!string.IsNullOrWhiteSpace(recentConversation))
        {
            messageBuilder.AppendLine("RECENT CONVERSATION:");
            messageBuilder.AppendLine(recentConversation);
            messageBuilder.AppendLine();
        }
        messageBuilder.AppendLine("USER QUESTION:");
        messageBuilder.AppendLine(question);
        messageBuilder.AppendLine();
        // The context always holds at least its header and date/time lines. It ends with a
        // newline, so each "\n\n" prefix below leaves one blank line between sections.
        messageBuilder.Append(context);

        if (!string.IsNullOrWhiteSpace(loadoutContext))
        {
            messageBuilder.Append("\n\nLOADOUT CANDIDATES:\n").Append(loadoutContext);
        }

        if (!string.IsNullOrWhiteSpace(knowledge.Text))
        {
            messageBuilder.Append("\n\nSTAR CITIZEN KNOWLEDGE:\n").Append(knowledge.Text);
        }

        if (!string.IsNullOrWhiteSpace(uex.Text))
        {
            messageBuilder.Append("\n\nUEX LIVE COMMODITY PRICES:\n").Append(uex.Text);
        }

        if (!string.IsNullOrWhiteSpace(uexItems.Text))
        {
            messageBuilder.Append("\n\nUEX ITEM BUY/SELL LOCATIONS:\n").Append(uexItems.Text);
        }

        if (!string.IsNullOrWhiteSpace(shipWeapons.Text))
        {
            messageBuilder.Append("\n\nSHIP WEAPON STATS AND BUY LOCATIONS:\n").Append(shipWeapons.Text);
        }

        if (!string.IsNullOrWhiteSpace(shipStats.Text))
        {
            messageBuilder.Append("\n\nSHIP STATS AND BUY/RENTAL:\n").Append(shipStats.Text);
        }

        if (!string.IsNullOrWhiteSpace(shipComponents.Text))
        {
            messageBuilder.Append("\n\nCOMPONENT STATS AND BUY LOCATIONS:\n").Append(shipComponents.Text);
        }

        if (!string.IsNullOrWhiteSpace(uexVehicle.Text))
        {
            messageBuilder.Append("\n\nUEX LIVE VEHICLE PRICES:\n").Append(uexVehicle.Text);
        }

        if (!string.IsNullOrWhiteSpace(scTradeTools.Text))
        {
            messageBuilder.Append("\n\nSC TRADE TOOLS MARKET DATA:\n").Append(scTradeTools.Text);
        }

        string systemPromptResult = systemPrompt.ToString();
        string userMessageResult = messageBuilder.ToString();
        // Logs only the two wave timings and the character lengths, not the prompt content.
        App.Log($"AI PIPELINE // W1={w1Ms}ms W2={w2Ms}ms SYS={systemPromptResult.Length}ch PROMPT={userMessageResult.Length}ch", null);

        return (provider, systemPromptResult, userMessageResult);
    }

    /// <summary>
    /// Splits the text with a limit of 180, then overlaps synthesis and playback. For three chunks:
    /// chunk 0 is requested first. Iteration 0 awaits it, requests chunk 1, fires the callback and
    /// plays chunk 0. Iteration 1 awaits chunk 1, requests chunk 2 and plays chunk 1. Iteration 2
    /// plays chunk 2 without starting another request.
    /// </summary>
    public async Task SpeakAsync(
        string text,
        IProgress<float>? progress,
        CancellationToken cancellationToken,
        Action? onPlaybackStarted = null)
    {
        IReadOnlyList<string> chunks = SpeechTextChunker.Split(text, 180);
        // Empty output returns before any TTS provider is created or the callback is invoked.
        if (chunks.Count == 0)
        {
            return;
        }

        ITtsProvider provider = AiProviderFactory.CreateTts(_settings);
        Task<TtsAudio> pending = provider.SynthesizeAsync(
            chunks[0],
            _settings.TtsVoice,
            _settings.TtsModel,
            _settings.TtsSpeed,
            progress,
            cancellationToken);
        int index = 0;
        while (index < chunks.Count)
        {
            // Checking before and after awaiting synthesis stops a cancelled request from starting
            // the next synthesis or any further playback.
            cancellationToken.ThrowIfCancellationRequested();
            TtsAudio audio = await pending;
            cancellationToken.ThrowIfCancellationRequested();
            // Only the next chunk is requested ahead of time, so at most one synthesis is in
            // flight while audio plays.
            if (index + 1 < chunks.Count)
            {
                pending = provider.SynthesizeAsync(
                    chunks[index + 1],
                    _settings.TtsVoice,
                    _settings.TtsModel,
                    _settings.TtsSpeed,
                    progress,
                    cancellationToken);
            }

            // Fires once, after the first chunk's audio is ready and just before it starts
            // playing.
            if (index == 0)
            {
                onPlaybackStarted?.Invoke();
            }

            // Playback is awaited, so chunks play strictly in order at the current TtsVolume. The
            // same progress reporter is shared by every chunk's synthesis.
            await _player.PlayAsync(audio, _settings.TtsVolume, cancellationToken);
            index++;
        }
    }

    /// <summary>
    /// Single-call synthesis with no chunking or playback. PlaySpeechAsync can then play the
    /// result.
    /// </summary>
    public Task<TtsAudio> SynthesizeSpeechAsync(
        string text,
        IProgress<float>? progress,
        CancellationToken cancellationToken)
    {
        return AiProviderFactory.CreateTts(_settings).SynthesizeAsync(
            text,
            _settings.TtsVoice,
            _settings.TtsModel,
            _settings.TtsSpeed,
            progress,
            cancellationToken);
    }

    /// <summary>
    /// Plays on the shared player at the volume set when called.
    /// </summary>
    public Task PlaySpeechAsync(TtsAudio audio, CancellationToken cancellationToken)
    {
        return _player.PlayAsync(audio, _settings.TtsVolume, cancellationToken);
    }

    public async Task<string> TranscribeAsync(
        byte[] wavAudio,
        IProgress<float>? progress,
        CancellationToken cancellationToken)
    {
        // The audio is resampled to 16 kHz before transcription; the STT provider only ever
        // receives the normalized bytes.
        byte[] normalized = PcmAudio.ResampleWavTo16k(wavAudio);
        return await AiProviderFactory.CreateStt(_settings)
            .TranscribeAsync(normalized, _settings.SttModel, _settings.SttLanguage, progress, cancellationToken);
    }

    /// <summary>
    /// Acts on the same player instance that SpeakAsync and PlaySpeechAsync use.
    /// </summary>
    public void StopPlayback()
    {
        _player.Stop();
    }

    /// <summary>
    /// Only the player is released; the lookup services are not disposed, whether they were passed
    /// in or built here.
    /// </summary>
    public void Dispose()
    {
        _player.Dispose();
    }

    /// <summary>
    /// Always writes the header and the current date/time; every other section depends on share
    /// settings or non-blank snapshot text, and Section drops known placeholder values.
    /// </summary>
    private string BuildContext(AiContextSnapshot snapshot)
    {
        var builder = new StringBuilder();
        builder.AppendLine("LIVE DK9 CONTEXT (facts, not a script):");
        DateTimeOffset now = _clock();
        builder.AppendLine();
        builder.AppendLine("CURRENT DATE/TIME (authoritative for today and now):");
        // Invariant culture keeps day names and digits independent of the user's locale. The local
        // line carries the zzz offset (for example "+02:00"), while the UTC line has none.
        builder.AppendLine("LOCAL: " + now.ToString("yyyy-MM-dd (dddd) HH:mm zzz", System.Globalization.CultureInfo.InvariantCulture));
        builder.AppendLine("UTC: " + now.UtcDateTime.ToString("yyyy-MM-dd (dddd) HH:mm", System.Globalization.CultureInfo.InvariantCulture));
        if (_settings.ShareTelemetry)
        {
            Section(builder, "FLIGHT", snapshot.Flight);
        }
        if (_settings.ShareEvents)
        {
            Section(builder, "ACTIVE ADVISORIES", snapshot.Advisories);
            Section(builder, "RECENT GAME LOG EVENTS", snapshot.Events);
        }
        if (_settings.SharePlayerHistory)
        {
            Section(builder, "PLAYER HISTORY", snapshot.PlayerHistory);
        }
        // Performance metrics and the engagement log are included when either telemetry or flight
        // history sharing is on.
        if (_settings.ShareTelemetry || _settings.ShareFlightHistory)
        {
            if (!string.IsNullOrWhiteSpace(snapshot.FlightPerformance))
            {
                Section(builder, "FLIGHT PERFORMANCE METRICS", snapshot.FlightPerformance);
            }
        }
        if (_settings.ShareTelemetry || _settings.ShareFlightHistory)
        {
            if (!string.IsNullOrWhiteSpace(snapshot.Engagements))
            {
                Section(builder, "COMBAT ENGAGEMENT LOG", snapshot.Engagements);
            }
        }
        // Cargo route and tracked contract have no share setting and are included whenever they
        // are non-blank.
        if (!string.IsNullOrWhiteSpace(snapshot.CargoRoute))
        {
            Section(builder, "ACTIVE CARGO ROUTE", snapshot.CargoRoute);
        }
        if (!string.IsNullOrWhiteSpace(snapshot.TrackedContract))
        {
            Section(builder, "TRACKED CONTRACT", snapshot.TrackedContract);
        }
        if (_settings.ShareFlightHistory)
        {
            Section(builder, "TIMESTAMPED FLIGHT HISTORY", snapshot.FlightHistory);
        }
        if (_settings.ShareFleet)
        {
            Section(builder, "FLEET / STARMAP", snapshot.Fleet);
        }

        return builder.ToString();
    }

    /// <summary>
    /// True for flight-performance/debrief coaching. Ordinary questions about the player's current status, fuel, oxygen, equipment, bindings, galaxy facts and locations must not be classified as flight review.
    /// Triggers match on plain lowercase substrings.
    /// </summary>
    private static bool IsFlightReviewQuestion(string? question)
    {
        // Blank input is never a flight review.
        if (string.IsNullOrWhiteSpace(question))
        {
            return false;
        }

        string q = question.ToLowerInvariant();

        // Because these are bare substrings, any question containing "engagement", "piloting" or
        // "improve my" anywhere is classified as a flight review.
        return q.Contains("flight performance", StringComparison.Ordinal)
            || q.Contains("how am i flying", StringComparison.Ordinal)
            || q.Contains("how did i fly", StringComparison.Ordinal)
            || q.Contains("how was my flying", StringComparison.Ordinal)
            || q.Contains("assess my flight", StringComparison.Ordinal)
            || q.Contains("rate my flying", StringComparison.Ordinal)
            || q.Contains("review my flying", StringComparison.Ordinal)
            || q.Contains("review my flight", StringComparison.Ordinal)
            || q.Contains("critique my", StringComparison.Ordinal)
            || q.Contains("debrief", StringComparison.Ordinal)
            || q.Contains("piloting", StringComparison.Ordinal)
            || q.Contains("my landings", StringComparison.Ordinal)
            || q.Contains("combat performance", StringComparison.Ordinal)
            || q.Contains("engagement", StringComparison.Ordinal)
            || q.Contains("last fight", StringComparison.Ordinal)
            || q.Contains("recent fight", StringComparison.Ordinal)
            || q.Contains("my fight", StringComparison.Ordinal)
            || q.Contains("dogfight", StringComparison.Ordinal)
            || q.Contains("how did i do", StringComparison.Ordinal)
            || q.Contains("why did i die", StringComparison.Ordinal)
            || q.Contains("get better", StringComparison.Ordinal)
            || q.Contains("improve my", StringComparison.Ordinal)
            || q.Contains("combat log", StringComparison.Ordinal)
            || q.Contains("energy management", StringComparison.Ordinal)
            || q.Contains("g-force", StringComparison.Ordinal)
            || q.Contains("g force", StringComparison.Ordinal)
            || q.Contains("boost management", StringComparison.Ordinal);
    }

    /// <summary>
    /// True when the player asks for a pure read-out of current flight or status instrumentation (fuel, health, oxygen, speed, wallet, advisories...) with no wiki, facts, or commerce intent. These turns skip the network lookups; fit/configuration questions (\"best for mining\") still take the full pipeline.
    /// </summary>
    private static bool IsPureTelemetryQuestion(string? question)
    {
        // Blank input is not a telemetry question.
        if (string.IsNullOrWhiteSpace(question))
        {
            return false;
        }

        // Padding with spaces lets "best " match even as the last word. Example: "what's the best"
        // becomes " what's the best ", which contains "best ".
        string q = $" {question.ToLowerInvariant()} ";

        // Any commerce, facts, or comparison intent needs the network lookups.
        if (q.Contains("buy", StringComparison.Ordinal)
            || q.Contains("sell", StringComparison.Ordinal)
            || q.Contains("price", StringComparison.Ordinal)
            || q.Contains("cost", StringComparison.Ordinal)
            || q.Contains("shop", StringComparison.Ordinal)
            || q.Contains("trade", StringComparison.Ordinal)
            || q.Contains("loadout", StringComparison.Ordinal)
            || q.Contains("upgrade", StringComparison.Ordinal)
            || q.Contains("best ", StringComparison.Ordinal)
            || q.Contains("stats", StringComparison.Ordinal)
            || q.Contains("specs", StringComparison.Ordinal)
            || q.Contains("blueprint", StringComparison.Ordinal))
        {
            return false;
        }

        // Reached only without commerce words. Example: "is my fuel low" matches "my fuel" and
        // returns true, which skips every network lookup except the knowledge call with lookups
        // disabled.
        return q.Contains("my fuel", StringComparison.Ordinal)
            || q.Contains("my hull", StringComparison.Ordinal)
            || q.Contains("my shield", StringComparison.Ordinal)
            || q.Contains("my health", StringComparison.Ordinal)
            || q.Contains("my oxygen", StringComparison.Ordinal)
            || q.Contains("my hunger", StringComparison.Ordinal)
            || q.Contains("my thirst", StringComparison.Ordinal)
            || q.Contains("my wallet", StringComparison.Ordinal)
            || q.Contains("how much auec", StringComparison.Ordinal)
            || q.Contains("my speed", StringComparison.Ordinal)
            || q.Contains("my altitude", StringComparison.Ordinal)
            || q.Contains("my status", StringComparison.Ordinal)
            || q.Contains("ship status", StringComparison.Ordinal)
            || q.Contains("status report", StringComparison.Ordinal)
            || q.Contains("sitrep", StringComparison.Ordinal)
            || q.Contains("damage report", StringComparison.Ordinal)
            || q.Contains("my warnings", StringComparison.Ordinal)
            || q.Contains("my advisories", StringComparison.Ordinal)
            || q.Contains("where am i", StringComparison.Ordinal)
            || q.Contains("what ship am i", StringComparison.Ordinal)
            || q.Contains("my wingman", StringComparison.Ordinal)
            || q.Contains("my squad", StringComparison.Ordinal)
            || q.Contains("my fleet", StringComparison.Ordinal)
            || q.Contains("commander pin", StringComparison.Ordinal);
    }

    /// <summary>
    /// Skips blank text and exact matches of the listed placeholder strings. The match is
    /// case-sensitive, so a variant such as "No data" would still be written. Each written section
    /// is a blank line, "TITLE:", then the text.
    /// </summary>
    private static void Section(StringBuilder builder, string title, string text)
    {
        if (string.IsNullOrWhiteSpace(text) || text is "NO DATA" or "NONE ACTIVE" or "NO RECENT EVENTS" or "NO PLAYER HISTORY" or "NO FLEET UNITS IN ACTIVE SYSTEM")
        {
            return;
        }

        builder.AppendLine();
        builder.AppendLine($"{title}:");
        builder.AppendLine(text);
    }

    /// <summary>
    /// EnumeratorCancellation makes a token given through WithCancellation flow into this
    /// parameter, so it reaches prompt building and the provider calls.
    /// </summary>
    public async IAsyncEnumerable<string> AskStreamingAsync(
        string question,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken,
        string? recentConversation = null)
    {
        (ILlmProvider provider, string systemPrompt, string userMessage) = await BuildPromptAsync(question, recentConversation, cancellationToken);

        // Streaming providers yield chunks as they arrive; other providers fall through to a
        // single completion.
        if (provider is IStreamingLlmProvider streaming)
        {
            bool yieldedAny = false;
            // The enumerator is driven by hand instead of with await foreach because C# forbids
            // yield return inside a try block that has a catch. Only MoveNextAsync sits inside the
            // try/catch, and the yield stays outside it.
            IAsyncEnumerator<string> enumerator = streaming.StreamAsync(systemPrompt, userMessage, cancellationToken).GetAsyncEnumerator();
            object? deferredFailure = null;
            try
            {
                while (true)
                {
                    string? chunk;
                    try
                    {
                        if (!await enumerator.MoveNextAsync())
                        {
                            break;
                        }

                        chunk = enumerator.Current;
                    }
                    catch (Exception ex)
                    {
                        // A stream error is stored rather than thrown here, so the finally block
                        // can dispose the enumerator first.
                        deferredFailure = ex;
                        break;
                    }

                    // Empty chunks are skipped and do not count toward yieldedAny.
                    if (string.IsNullOrEmpty(chunk))
                    {
                        continue;
                    }

                    yieldedAny = true;
                    yield return chunk;
                }
            }
            finally
            {
                // Also runs when the consumer stops enumerating early, so the provider's stream is
                // always disposed.
                await enumerator.DisposeAsync();
            }

            if (deferredFailure is Exception failure)
            {
                // Rethrows with its original stack trace even if some chunks were already yielded,
                // so consumers can receive partial text followed by an exception. No fallback is
                // attempted after a failure.
                ExceptionDispatchInfo.Capture(failure).Throw();
            }

            // A stream that finished without any non-empty chunk triggers a second, non-streaming
            // request with the same prompts.
            if (!yieldedAny)
            {
                // Like AskAsync, a blank fallback reply is an error and a valid one is trimmed,
                // whereas streamed chunks are passed on untrimmed.
                string fallback = await provider.CompleteAsync(systemPrompt, userMessage, cancellationToken);
                if (string.IsNullOrWhiteSpace(fallback))
                {
                    throw new InvalidOperationException("The LLM returned an empty response.");
                }
                yield return fallback.Trim();
            }
        }
        else
        {
            // For non-streaming providers the whole trimmed reply is yielded as one chunk.
            string full = await provider.CompleteAsync(systemPrompt, userMessage, cancellationToken);
            if (string.IsNullOrWhiteSpace(full))
            {
                throw new InvalidOperationException("The LLM returned an empty response.");
            }
            yield return full.Trim();
        }
    }
}
