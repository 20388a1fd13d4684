// Stands in for an OpenAI-compatible chat-completions service: the LLM chat endpoint that the AI
// copilot and the cargo scanner call through OpenAiCompatibleLlmProvider (and OpenCodeLlmProvider)
// at {LlmBaseUrl}/chat/completions. It runs no model; it answers from the request it gets, echoing
// the model name, the system prompt, the last user message and the images sent with it, as one
// JSON reply or streamed word by word as server-sent events. With an API key set it refuses other
// Bearer keys with HTTP 401, as the real services do.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace AiStandIns;

/// <summary>Listens on 127.0.0.1 at <paramref name="port"/>, or at a free port when it is 0.</summary>
public sealed class AiChatStandIn(int port = 0, string? apiKey = null) : HttpStandIn(port)
{
    private readonly string? _apiKey = apiKey;

    /// <summary>The value for the LlmBaseUrl setting.</summary>
    public string BaseUrl => Origin + "/v1";

    /// <summary>The reply to one chat request, made only of what the request carried.</summary>
    private static string Answer(JsonNode request)
    {
        var messages = request["messages"]?.AsArray() ?? [];
        var system = messages.LastOrDefault(m => m?["role"]?.GetValue<string>() == "system")?["content"];
        var user = messages.LastOrDefault(m => m?["role"]?.GetValue<string>() == "user")?["content"];
        var parts = user as JsonArray ?? [];
        var text = user is JsonValue ? user.GetValue<string>()
            : string.Join(" ", parts.Where(p => p?["type"]?.GetValue<string>() == "text").Select(p => p!["text"]!.GetValue<string>()));
        var images = parts.Where(p => p?["type"]?.GetValue<string>() == "image_url")
            .Select(p => p!["image_url"]!["url"]!.GetValue<string>())
            .Select(url => $"{url[5..url.IndexOf(';')]} {Convert.FromBase64String(url[(url.IndexOf(',') + 1)..]).Length} bytes")
            .ToList();
        var lines = new List<string> { $"MODEL: {request["model"]}", $"SYSTEM: {system}", $"USER: {text}" };
        if (images.Count > 0) lines.Add($"IMAGES: {images.Count} // {string.Join(", ", images)}");
        return string.Join("\n", lines);
    }

    protected override async Task HandleAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            if (context.Request.HttpMethod != "POST" || !context.Request.Url!.AbsolutePath.EndsWith("/chat/completions"))
            {
                await WriteAsync(response, 404, "application/json", """{"error":{"message":"Unknown path."}}""");
                return;
            }
            if (_apiKey is not null && context.Request.Headers["Authorization"] != "Bearer " + _apiKey)
            {
                await WriteAsync(response, 401, "application/json", """{"error":{"message":"Incorrect API key provided.","type":"invalid_request_error"}}""");
                return;
            }
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var request = JsonNode.Parse(await reader.ReadToEndAsync())!;
            var answer = Answer(request);
            if (request["stream"]?.GetValue<bool>() != true)
            {
                var message = new JsonObject { ["role"] = "assistant", ["content"] = answer };
                var choice = new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = "stop" };
                await WriteAsync(response, 200, "application/json", new JsonObject { ["object"] = "chat.completion", ["choices"] = new JsonArray(choice) }.ToJsonString());
                return;
            }
            response.StatusCode = 200;
            response.ContentType = "text/event-stream";
            response.SendChunked = true;
            var words = answer.Split(' ');
            for (var i = 0; i < words.Length; i++)
            {
                var piece = i < words.Length - 1 ? words[i] + " " : words[i];
                var delta = new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = new JsonObject { ["content"] = piece } }) };
                await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("data: " + delta.ToJsonString() + "\n\n"));
                await response.OutputStream.FlushAsync();
            }
            await response.OutputStream.WriteAsync("data: [DONE]\n\n"u8.ToArray());
        }
        catch (Exception exception)
        {
            try { await WriteAsync(response, 400, "application/json", new JsonObject { ["error"] = new JsonObject { ["message"] = exception.Message } }.ToJsonString()); } catch { }
        }
        finally { response.Close(); }
    }
}
