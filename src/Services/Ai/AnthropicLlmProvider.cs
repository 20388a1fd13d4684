/*
 * Sends a system prompt and one user message to the Messages endpoint and returns the reply text,
 * either whole or as streamed fragments. The constructor fixes the base URL, the trimmed key and
 * the model, and every request reuses them. CompleteAsync and CompleteWithImagesAsync both go
 * through CompleteInternalAsync and differ only in the images and the token cap. StreamAsync
 * builds its own request with stream set and reads the reply line by line through AiHttp.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using dorvonix.Models;

namespace dorvonix.Services.Ai;

/// <summary>
/// Claude via Anthropic's native Messages API (<c>/v1/messages</c>). Multimodal users
/// send a <c>content</c> array mixing image blocks and a text block; everyone else
/// sends the plain user string.
/// </summary>
public sealed class AnthropicLlmProvider : ILlmProvider, IStreamingLlmProvider, IVisionLlmProvider
{
    /// <summary>
    /// Set once in the constructor and read by every request; the class holds no other state.
    /// </summary>
    private readonly string _baseUrl;
    private readonly string _apiKey;
    private readonly string _model;

    public AnthropicLlmProvider(AiSettings settings)
    {
        _baseUrl = AiHttp.RequireBaseUrl(settings.LlmBaseUrl, "https://api.anthropic.com/v1");
        _apiKey = settings.LlmApiKey.Trim();
        // A blank or whitespace-only model setting falls back to the default model name; otherwise
        // the trimmed setting is used.
        _model = string.IsNullOrWhiteSpace(settings.LlmModel) ? "claude-sonnet-4-5" : settings.LlmModel.Trim();
    }

    /// <summary>
    /// Text-only calls pass no images, so the request carries the plain user string, and they cap
    /// the reply at 450 tokens.
    /// </summary>
    public Task<string> CompleteAsync(string systemPrompt, string userPrompt, CancellationToken cancellationToken)
        => CompleteInternalAsync(systemPrompt, userPrompt, null, 450, cancellationToken);

    public Task<string> CompleteWithImagesAsync(string systemPrompt, string userPrompt, IReadOnlyList<VisionImage> images, CancellationToken cancellationToken, int maxTokens = 1800)
        => CompleteInternalAsync(systemPrompt, userPrompt, images, maxTokens, cancellationToken);

    private async Task<string> CompleteInternalAsync(string systemPrompt, string userPrompt, IReadOnlyList<VisionImage>? images, int maxTokens, CancellationToken cancellationToken)
    {
        object content;
        // A null or empty image list takes the plain-string path, so a vision call with no images
        // sends the same body shape as CompleteAsync.
        if (images is { Count: > 0 })
        {
            // Images come first, each as a base64 block tagged with its MIME type, and the prompt
            // text is the last block; two images give a three-entry array.
            var parts = new List<object>(images.Count + 1);
            foreach (var image in images)
                parts.Add(new
                {
                    type = "image",
                    source = new { type = "base64", media_type = image.MimeType, data = Convert.ToBase64String(image.Data) }
                });
            parts.Add(new { type = "text", text = userPrompt });
            content = parts;
        }
        else
        {
            content = userPrompt;
        }

        var responseText = await AiHttp.PostJsonAsync($"{_baseUrl}/messages", new
        {
            model = _model,
            max_tokens = maxTokens,
            system = systemPrompt,
            messages = new object[] { new { role = "user", content } }
        }, headers =>
        {
            headers.Add("x-api-key", _apiKey);
            headers.Add("anthropic-version", "2023-06-01");
        }, cancellationToken, 90).ConfigureAwait(false);

        var root = JsonNode.Parse(responseText);
        // The reply's content array is flattened by joining the text field of each block, and the
        // joined result is trimmed. Blocks without text add nothing. Any response without a
        // content array falls through to the exception.
        if (root?["content"] is JsonArray blocks)
            return string.Concat(blocks.Select(part => part?["text"]?.GetValue<string>() ?? "")).Trim();

        throw new InvalidOperationException("The LLM response did not contain assistant text.");
    }

    /// <summary>
    /// Supplies the same two headers as the non-streaming request, passed as a method group to the
    /// streaming call.
    /// </summary>
    private void ApplyAuth(HttpRequestHeaders headers)
    {
        headers.Add("x-api-key", _apiKey);
        headers.Add("anthropic-version", "2023-06-01");
    }

    /// <summary>
    /// Cancellation reaches the enumerator through EnumeratorCancellation, so a token given to
    /// WithCancellation is also passed to the HTTP call.
    /// </summary>
    public async IAsyncEnumerable<string> StreamAsync(
        string systemPrompt,
        string userPrompt,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var stream = AiHttp.PostJsonLinesAsync(
            $"{_baseUrl}/messages",
            new
            {
                model = _model,
                max_tokens = 450,
                system = systemPrompt,
                messages = new object[] { new { role = "user", content = userPrompt } },
                stream = true
            },
            ApplyAuth,
            cancellationToken,
            120);

        await foreach (var line in stream)
        {
            // Only server-sent-event data lines carry JSON; other lines, such as event names and
            // blank separators, are skipped.
            if (!line.StartsWith("data:", StringComparison.Ordinal))
                continue;

            // Drops the five-character data: prefix and trims, so "data: {...}" leaves just the
            // JSON object.
            var payload = line[5..].Trim();
            if (payload.Length == 0 || payload == "[DONE]")
                continue;

            JsonNode? root;
            try
            {
                // A payload that fails to parse is dropped instead of ending the stream.
                root = JsonNode.Parse(payload);
            }
            catch
            {
                continue;
            }

            var eventType = root?["type"]?.GetValue<string>();
            // Only content_block_delta events produce output; a delta with missing or empty text
            // yields nothing.
            if (string.Equals(eventType, "content_block_delta", StringComparison.Ordinal))
            {
                var text = root?["delta"]?["text"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(text))
                    yield return text;
                continue;
            }

            // message_stop ends enumeration even if more lines follow.
            if (string.Equals(eventType, "message_stop", StringComparison.Ordinal))
                yield break;

            // An error event becomes an exception with the server's message, or with a fixed
            // fallback when there is none. Any other event type is ignored.
            if (string.Equals(eventType, "error", StringComparison.Ordinal))
                throw new InvalidOperationException(root?["error"]?["message"]?.GetValue<string>() ?? "Anthropic streaming error.");
        }
    }
}
