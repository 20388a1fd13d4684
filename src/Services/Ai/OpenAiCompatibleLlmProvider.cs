/*
 * Sends a system prompt and a user prompt to a chat-completions endpoint and returns the
 * assistant's text, either as one reply or as streamed fragments. The constructor settles the base
 * URL, key and model once, and every request reuses them. Plain and image completions both go
 * through one private method, which builds the request body, posts it with AiHttp and reads
 * choices[0].message.content. Streaming posts the same message shape with stream set to true and
 * parses each "data:" line. It yields delta text and falls back to a whole message only when no
 * delta arrived.
 */
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using dorvonix.Models;

namespace dorvonix.Services.Ai;

/// <summary>
/// Client for OpenAI-compatible chat-completions endpoints (plain, streaming and image input).
/// </summary>
public sealed class OpenAiCompatibleLlmProvider : ILlmProvider, IStreamingLlmProvider, IVisionLlmProvider
{
    private readonly string _baseUrl;
    private readonly string _apiKey;
    private readonly string _model;

    public OpenAiCompatibleLlmProvider(AiSettings settings)
    {
        // The second argument is the default given to AiHttp.RequireBaseUrl, and request paths are
        // appended to the result by plain string concatenation.
        _baseUrl = AiHttp.RequireBaseUrl(settings.LlmBaseUrl, "https://api.openai.com/v1");
        // An empty key after trimming means no Authorization header is added to any request.
        _apiKey = settings.LlmApiKey.Trim();
        // A blank or whitespace model name becomes gpt-4o-mini; any other name is trimmed.
        _model = string.IsNullOrWhiteSpace(settings.LlmModel) ? "gpt-4o-mini" : settings.LlmModel.Trim();
    }

    /// <summary>
    /// Text-only completions are capped at 450 tokens.
    /// </summary>
    public Task<string> CompleteAsync(string systemPrompt, string userPrompt, CancellationToken cancellationToken)
        => CompleteInternalAsync(systemPrompt, userPrompt, null, 450, cancellationToken);

    public Task<string> CompleteWithImagesAsync(string systemPrompt, string userPrompt,
        IReadOnlyList<VisionImage> images, CancellationToken cancellationToken, int maxTokens = 1800)
        => CompleteInternalAsync(systemPrompt, userPrompt, images, maxTokens, cancellationToken);

    private async Task<string> CompleteInternalAsync(string systemPrompt, string userPrompt,
        IReadOnlyList<VisionImage>? images, int maxTokens, CancellationToken cancellationToken)
    {
        object userContent;
        // A null or empty image list falls through and sends the user content as a plain string.
        if (images is { Count: > 0 })
        {
            // The text part always comes first, followed by one part per image, so the capacity is
            // the image count plus one.
            var parts = new List<object>(images.Count + 1) { new { type = "text", text = userPrompt } };
            foreach (var image in images)
            {
                // An image/png image becomes "data:image/png;base64," followed by its encoded
                // bytes, so the image travels inside the request.
                var dataUrl = $"data:{image.MimeType};base64,{Convert.ToBase64String(image.Data)}";
                parts.Add(new { type = "image_url", image_url = new { url = dataUrl, detail = "high" } });
            }
            userContent = parts;
        }
        else
        {
            userContent = userPrompt;
        }

        // The request uses a low temperature, no streaming and a 90-second timeout.
        var json = await AiHttp.PostJsonAsync(_baseUrl + "/chat/completions", new
        {
            model = _model,
            messages = new object[]
            {
                new { role = "system", content = systemPrompt },
                new { role = "user", content = userContent }
            },
            temperature = 0.15,
            max_tokens = maxTokens,
            stream = false
        }, headers =>
        {
            if (_apiKey.Length > 0) headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        }, cancellationToken, timeoutSeconds: 90);
        // A missing choices, message or content property yields null and ends in the exception
        // below.
        var content = JsonNode.Parse(json)?["choices"]?[0]?["message"]?["content"];
        if (content is JsonValue) return content.GetValue<string>().Trim();

        // Gemini's OpenAI-compatible endpoint returns content, for some models, as an array such as
        // [{"type":"text","text":"..."}] instead of a string.
        if (content is JsonArray items)
        {
            // Array parts without a text field add an empty string, and the joined text is trimmed
            // once at the end.
            return string.Concat(items.Select(part => part?["text"]?.GetValue<string>() ?? "")).Trim();
        }
        throw new InvalidOperationException("The LLM response did not contain assistant text.");
    }

    /// <summary>
    /// Fragments are returned untrimmed so spacing between streamed pieces survives; null or any
    /// other node gives "", which callers read as no text.
    /// </summary>
    private static string ContentText(JsonNode? content) => content switch
    {
        JsonValue => content.GetValue<string>(),
        JsonArray parts => string.Concat(parts.Select(part => part?["text"]?.GetValue<string>() ?? "")),
        _ => ""
    };

    /// <summary>
    /// OpenAI-compatible streaming (stream:true / SSE). Yields choices[0].delta.content from each
    /// "data: {json}" line in order; the full text is not returned. Gemini-compatible endpoints use the same format.
    /// </summary>
    public async IAsyncEnumerable<string> StreamAsync(
        string systemPrompt, string userPrompt, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var yieldedDelta = false;
        // Some OpenAI-compatible models mix several fields in the stream. The real text (delta.content)
        // wins; the final message.content is used only when nothing was yielded.
        string? finalContent = null;
        await foreach (var line in AiHttp.PostJsonLinesAsync(_baseUrl + "/chat/completions", new
        {
            model = _model,
            messages = new object[]
            {
                new { role = "system", content = systemPrompt },
                new { role = "user", content = userPrompt }
            },
            temperature = 0.2,
            max_tokens = 450,
            stream = true
        }, headers =>
        {
            if (_apiKey.Length > 0) headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        }, cancellationToken, timeoutSeconds: 120))
        {
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            // Substring(5) removes the "data:" prefix, so "data: {...}" becomes "{...}".
            var data = line.Substring(5).Trim();
            // Blank payloads and the [DONE] sentinel are skipped, and the loop runs until the line
            // stream itself ends.
            if (data.Length == 0 || data == "[DONE]") continue;
            JsonNode? chunk;
            // A payload that fails to parse is dropped and the stream carries on.
            try { chunk = JsonNode.Parse(data); }
            catch { continue; }
            var delta = ContentText(chunk?["choices"]?[0]?["delta"]?["content"]);
            if (delta.Length > 0)
            {
                yieldedDelta = true;
                yield return delta;
                // Skipping ahead means a chunk that carries a delta never updates finalContent.
                continue;
            }
            var whole = ContentText(chunk?["choices"]?[0]?["message"]?["content"]);
            // A later non-empty message content replaces an earlier one, so the last one wins.
            if (whole.Length > 0) finalContent = whole;
        }
        // The fallback is emitted only when no delta was yielded and it is not whitespace.
        if (!yieldedDelta && !string.IsNullOrWhiteSpace(finalContent)) yield return finalContent;
    }
}
