/*
 * Answers questions about Star Citizen by searching a local JSON knowledge pack and, when local
 * matches are weak, a few live results from the Star Citizen wiki search API, then formats both
 * into one text block. Reload loads the pack, and Search scores its documents using Tokenize and
 * HintedCategories. BuildContextAsync ranks local hits first, falls back to SearchWebAsync, and
 * assembles the result. All pack state and the web cache are guarded by one lock object, but the
 * web request itself runs outside that lock.
 */
using System.Net.Http;
using System.Net;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using dorvonix.Models;

namespace dorvonix.Services.Ai;

public sealed class StarCitizenKnowledgeService
{
   /// <summary>
   /// Shared by every instance; the five-minute pooled connection lifetime makes long-lived
   /// connections reopen periodically instead of being reused forever.
   /// </summary>
   private static readonly HttpClient Client = new(new SocketsHttpHandler
   {
      AutomaticDecompression = DecompressionMethods.All,
      PooledConnectionLifetime = TimeSpan.FromMinutes(5)
   });

   private static readonly Regex HtmlTag = new("<[^>]+>", RegexOptions.Compiled);
   /// <summary>
   /// Dropped during tokenizing so filler words earn no score; the set is case-insensitive but
   /// Tokenize lowercases first anyway.
   /// </summary>
   private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
   {
      "the", "a", "an", "and", "or", "to", "of", "in", "on", "for", "is", "are", "was",
      "were", "do", "does", "did", "i", "me", "my", "we", "our", "you", "your", "it",
      "this", "that", "what", "where", "when", "how", "which", "should", "can", "could",
      "would", "with", "at", "from", "about", "best", "good", "any", "there", "please",
      "tell", "give", "find", "near", "current", "currently", "now", "get", "go", "need"
   };

   private bool _loaded;
   private readonly object _sync = new();
   /// <summary>
   /// Keyed by the trimmed question, case-insensitively, and stores when each result list was
   /// fetched so freshness can be checked later.
   /// </summary>
   private readonly Dictionary<string, (DateTime Fetched, List<WebSnippet> Results)> _webCache =
      new(StringComparer.OrdinalIgnoreCase);

   private StarCitizenKnowledgePack _pack = new();

   public StarCitizenKnowledgeService()
   {
      // The pack is loaded synchronously, so a new instance is ready to search as soon as it is
      // constructed.
      Reload();
   }

   public string PackLabel
   {
      get
      {
         lock (_sync)
         {
            if (!_loaded || _pack.Documents.Count == 0)
               return "NO LOCAL KNOWLEDGE PACK";
            return $"SC {_pack.Patch} // {_pack.Documents.Count} ENTRIES // "
                   + $"UPDATED {_pack.Updated}";
         }
      }
   }

   public string PackPatch { get { lock (_sync) return _pack.Patch; } }
   public string PackUpdated { get { lock (_sync) return _pack.Updated; } }
   public bool PackLoaded { get { lock (_sync) return _loaded && _pack.Documents.Count > 0; } }

   public void Reload()
   {
      // Holding the lock while swapping _pack and _loaded keeps Search and the Pack properties
      // from seeing a half-replaced pack.
      lock (_sync)
      {
         try
         {
            // A pack file in the data directory takes precedence over the copy embedded in the
            // assembly.
            string local = Path.Combine(AppPaths.DataDirectory, "knowledge", "star-citizen.json");
            string? json = File.Exists(local)
               ? File.ReadAllText(local)
               : ReadEmbeddedPack();
            if (string.IsNullOrWhiteSpace(json))
               throw new InvalidOperationException("Knowledge pack is empty.");
            _pack = JsonSerializer.Deserialize<StarCitizenKnowledgePack>(
               json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
               ?? throw new InvalidOperationException("Knowledge pack could not be parsed.");
            _loaded = _pack.Documents.Count > 0;
            App.Log($"KNOWLEDGE PACK {_pack.Patch} // {_pack.Documents.Count} DOCS", null);
         }
         catch (Exception ex)
         {
            // Any failure, whether a missing file, bad JSON or an empty document list, leaves an
            // empty pack that searches treat as not loaded.
            _loaded = false;
            _pack = new StarCitizenKnowledgePack();
            App.Log("KNOWLEDGE PACK", ex);
         }
      }
   }

   public async Task<StarCitizenKnowledgeResult> BuildContextAsync(
      string question, bool allowLiveWeb, CancellationToken cancellationToken)
   {
      var localHits = Search(question, 4);
      // The web is consulted only if allowed and local results are thin: fewer than two hits, or a
      // top score under 10. For example, two hits scoring 9 and 7 still trigger a web lookup.
      bool needsWeb = allowLiveWeb && (localHits.Count < 2 || localHits[0].Score < 10);
      var web = needsWeb ? await SearchWebAsync(question, cancellationToken) : new List<WebSnippet>();
      // An empty context with zero counts lets callers tell that nothing was found while still
      // reporting pack status.
      if (localHits.Count == 0 && web.Count == 0)
         return new StarCitizenKnowledgeResult("", 0, 0, PackLabel, PackPatch, PackUpdated, PackLoaded);

      var builder = new StringBuilder();
      if (localHits.Count > 0)
      {
         builder.AppendLine($"LOCAL PACK // SC {PackPatch} // UPDATED {PackUpdated}");
         foreach (var hit in localHits)
         {
            var d = hit.Document;
            builder.AppendLine();
            builder.AppendLine($"[{d.Category.ToUpperInvariant()}] {d.Title}");
            builder.AppendLine($"Source: {d.Source} // Patch {d.Patch} // {(d.Verified ? "VERIFIED" : "UNVERIFIED")}");
            // Each body is cut to 650 characters plus an ellipsis so four documents stay a bounded
            // size.
            string body = d.Body.Length > 650 ? d.Body[..650] + "…" : d.Body;
            builder.AppendLine(body);
            if (!string.IsNullOrWhiteSpace(d.Url))
               builder.AppendLine("Reference: " + d.Url);
         }
      }

      if (web.Count > 0)
      {
         // A blank line separates the web section only when a local section precedes it.
         if (builder.Length > 0) builder.AppendLine();
         builder.AppendLine("LIVE WEB SNIPPETS // STAR CITIZEN WIKI");
         foreach (var item in web)
         {
            builder.AppendLine($"- {item.Title}: {item.Text}");
            builder.AppendLine("  " + item.Url);
         }
      }

      return new StarCitizenKnowledgeResult(builder.ToString().Trim(),
         localHits.Count, web.Count, PackLabel, PackPatch, PackUpdated, PackLoaded);
   }

   public IReadOnlyList<KnowledgeHit> Search(string question, int maxResults)
   {
      lock (_sync)
      {
         if (!_loaded || _pack.Documents.Count == 0) return [];
         // Returns nothing when the question is empty or made only of stop words and one-character
         // tokens.
         var terms = Tokenize(question);
         if (terms.Count == 0) return [];
         // The padding spaces count toward the length check below, so the whole-phrase bonus needs
         // a trimmed question of at least three characters.
         string questionLower = " " + question.Trim().ToLowerInvariant() + " ";
         var hints = HintedCategories(terms);
         var hits = new List<KnowledgeHit>();
         foreach (var doc in _pack.Documents)
         {
            int score = 0;
            string title = doc.Title.ToLowerInvariant();
            string body = doc.Body.ToLowerInvariant();
            var tags = doc.Tags.Select(t => t.ToLowerInvariant())
               .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A document containing the entire question as a phrase, in its title or body, gets a
            // flat 8 points.
            if (questionLower.Length > 4
               && (title.Contains(questionLower.Trim()) || body.Contains(questionLower.Trim())))
               score += 8;
            // Per term, a tag match gives 6, a title match 4 and a body match 1. For "where to
            // mine quantainium" the terms are "mine" and "quantainium"; a mining document tagged
            // quantainium with that word in its title and body scores 6+4+1, plus 3 for the
            // category hint, giving 14.
            foreach (string term in terms)
            {
               if (tags.Contains(term)) score += 6;
               if (title.Contains(term, StringComparison.Ordinal)) score += 4;
               if (body.Contains(term, StringComparison.Ordinal)) score += 1;
            }

            if (hints.Contains(doc.Category)) score += 3;
            // The threshold of 4 drops documents matched only by body text, unless a category hint
            // or enough body terms lift them.
            if (score >= 4) hits.Add(new KnowledgeHit(doc, score));
         }

         // Ties are broken by title so the order is stable, and the limit is clamped, so a
         // maxResults of 0 still yields one hit.
         return hits.OrderByDescending(hit => hit.Score)
            .ThenBy(hit => hit.Document.Title)
            .Take(Math.Clamp(maxResults, 1, 12))
            .ToList();
      }
   }

   private async Task<List<WebSnippet>> SearchWebAsync(string question, CancellationToken cancellationToken)
   {
      string key = question.Trim();
      if (key.Length == 0) return [];
      // The lock is released before the HTTP call because a lock cannot be held across an await.
      lock (_sync)
      {
         // Results younger than ten minutes are returned as the same cached list instance.
         if (_webCache.TryGetValue(key, out var cached)
            && DateTime.UtcNow - cached.Fetched < TimeSpan.FromMinutes(10))
            return cached.Results;
         // Pruning starts only past 80 entries and removes just those older than thirty minutes;
         // entries between ten and thirty minutes old stay until overwritten.
         if (_webCache.Count > 80)
            foreach (string expired in _webCache
               .Where(pair => DateTime.UtcNow - pair.Value.Fetched > TimeSpan.FromMinutes(30))
               .Select(pair => pair.Key)
               .ToList())
               _webCache.Remove(expired);
      }

      try
      {
         // Appending "Star Citizen" to the query and limiting it to four results keeps the
         // returned snippets short and on topic.
         string url = "https://starcitizen.tools/api.php?action=query&list=search&format=json&srlimit=4"
                      + "&srsearch=" + Uri.EscapeDataString(key + " Star Citizen");
         using var request = new HttpRequestMessage(HttpMethod.Get, url);
         request.Headers.UserAgent.ParseAdd("SelreBex/1.0");
         using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
         // The five-second timeout is combined with the caller's token, and either one ends the
         // request through the OperationCanceledException handler below.
         linked.CancelAfter(TimeSpan.FromSeconds(5));
         using var response = await Client.SendAsync(request, linked.Token);
         response.EnsureSuccessStatusCode();
         string json = await response.Content.ReadAsStringAsync(linked.Token);
         var root = JsonNode.Parse(json);
         var results = new List<WebSnippet>();
         if (root?["query"]?["search"] is JsonArray arr)
         {
            foreach (var item in arr)
            {
               string title = item?["title"]?.GetValue<string>() ?? "";
               string snippet = item?["snippet"]?.GetValue<string>() ?? "";
               if (title.Length == 0) continue;
               // Search snippets contain HTML highlight markup, so tags are stripped and entities
               // decoded to give plain text.
               string text = HtmlTag.Replace(snippet, "");
               text = WebUtility.HtmlDecode(text).Replace("&#039;", "'", StringComparison.Ordinal).Trim();
               results.Add(new WebSnippet(
                  title,
                  text,
                  "https://starcitizen.tools/" + Uri.EscapeDataString(title.Replace(' ', '_'))));
            }
         }

         // Only successful fetches are cached, including empty result lists; timeouts and errors
         // return empty without caching, so the next call retries.
         lock (_sync) _webCache[key] = (DateTime.UtcNow, results);
         return results;
      }
      catch (OperationCanceledException) { return []; }
      catch (Exception ex)
      {
         App.Log("KNOWLEDGE WEB", ex);
         return [];
      }
   }

   /// <summary>
   /// Maps known keywords to category names matched case-insensitively against each document's
   /// Category, adding a bonus in Search. Matching uses exact terms only, so "mining" hits but
   /// "miner" does not.
   /// </summary>
   private static HashSet<string> HintedCategories(List<string> terms)
   {
      var hints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      foreach (string term in terms)
      {
         switch (term)
         {
            case "mine" or "gold" or "rock" or "mining" or "ore" or "quantainium"
               or "quantanium" or "beryl" or "agricium" or "laranite" or "deposit":
               hints.Add("mining");
               break;
            case "refine" or "bonus" or "yield" or "refinery":
               hints.Add("refinery");
               break;
            case "mole" or "ship" or "roc" or "prospector" or "golem":
               hints.Add("ship");
               break;
            case "lancet" or "impact" or "laser" or "helix" or "arbor" or "klein" or "hofstede":
               hints.Add("laser");
               break;
            case "sell" or "auec" or "buy" or "uex" or "price" or "value" or "trade":
               hints.Add("trade");
               break;
            // Version strings such as "4.10.3" reach here intact because Tokenize keeps dots
            // inside tokens.
            case "4.10" or "4.10.3" or "patch" or "version":
               hints.Add("patch");
               break;
            case "reputation" or "contract" or "mission" or "faction":
               hints.Add("mission");
               break;
            case "salvage" or "vulture" or "reclaimer":
               hints.Add("salvage");
               break;
            case "haul" or "scu" or "cargo" or "freight":
               hints.Add("cargo");
               break;
         }
      }
      return hints;
   }

   private static List<string> Tokenize(string text)
   {
      var terms = new List<string>();
      var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      // Text is split on anything other than lowercase letters, digits and dots. Surrounding dots
      // are trimmed, so "4.10." becomes "4.10", and repeated terms are kept once in first-seen
      // order.
      foreach (string part in Regex.Split(text.ToLowerInvariant(), @"[^a-z0-9.]+"))
      {
         string clean = part.Trim('.');
         if (clean.Length < 2 || StopWords.Contains(clean)) continue;
         if (seen.Add(clean)) terms.Add(clean);
      }
      return terms;
   }

   private static string? ReadEmbeddedPack()
   {
      var assembly = Assembly.GetExecutingAssembly();
      // Takes the first manifest resource whose name ends with the pack file name, and returns
      // null when there is none, which Reload then treats as an empty pack.
      string? resourceName = assembly.GetManifestResourceNames()
         .FirstOrDefault(resource => resource.EndsWith("star-citizen.json", StringComparison.OrdinalIgnoreCase));
      if (resourceName == null) return null;
      using var stream = assembly.GetManifestResourceStream(resourceName);
      if (stream == null) return null;
      using var reader = new StreamReader(stream);
      return reader.ReadToEnd();
   }

   public sealed record WebSnippet(string Title, string Text, string Url);
}

public sealed record KnowledgeHit(StarCitizenKnowledgeDocument Document, int Score);
