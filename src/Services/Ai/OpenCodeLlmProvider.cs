using dorvonix.Models;

namespace dorvonix.Services.Ai;

/// <summary>
/// OpenCode's console and Go subscription endpoints speak the OpenAI chat-completions protocol,
/// so requests, streaming and image input go through the OpenAI-compatible client. Blank settings
/// fall back to the OpenCode preset of the selected id rather than to OpenAI.
/// </summary>
public sealed class OpenCodeLlmProvider : ILlmProvider, IStreamingLlmProvider, IVisionLlmProvider
{
    private readonly OpenAiCompatibleLlmProvider _client;

    public OpenCodeLlmProvider(AiSettings settings)
    {
        var preset = AiProviderCatalog.Llm(settings.LlmProvider);
        _client = new OpenAiCompatibleLlmProvider(new AiSettings
        {
            LlmProvider = settings.LlmProvider,
            LlmBaseUrl = string.IsNullOrWhiteSpace(settings.LlmBaseUrl) ? preset.BaseUrl : settings.LlmBaseUrl,
            LlmModel = string.IsNullOrWhiteSpace(settings.LlmModel) ? preset.Model : settings.LlmModel,
            LlmApiKey = settings.LlmApiKey
        });
    }

    public Task<string> CompleteAsync(string systemPrompt, string userPrompt, CancellationToken cancellationToken)
        => _client.CompleteAsync(systemPrompt, userPrompt, cancellationToken);

    public Task<string> CompleteWithImagesAsync(string systemPrompt, string userPrompt,
        IReadOnlyList<VisionImage> images, CancellationToken cancellationToken, int maxTokens = 1800)
        => _client.CompleteWithImagesAsync(systemPrompt, userPrompt, images, cancellationToken, maxTokens);

    public IAsyncEnumerable<string> StreamAsync(string systemPrompt, string userPrompt, CancellationToken cancellationToken)
        => _client.StreamAsync(systemPrompt, userPrompt, cancellationToken);
}
