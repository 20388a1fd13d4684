/*
 * Turns text into speech audio by posting one JSON request to the /audio/speech endpoint and
 * classifying the bytes that come back. A blank model or voice falls back to a default, and WAV
 * output is always requested.
 */
using System.Net.Http.Headers;
using dorvonix.Models;

namespace dorvonix.Services.Ai;

/// <summary>Calls the official OpenAI speech API, or a self-hosted server offering the same API.</summary>
public sealed class OpenAiTtsProvider : ITtsProvider
{
    private readonly string _baseUrl;
    private readonly string _apiKey;

    public OpenAiTtsProvider(AiSettings settings)
    {
        _baseUrl = AiHttp.RequireBaseUrl(settings.TtsBaseUrl, "https://api.openai.com/v1");
        _apiKey = settings.TtsApiKey.Trim();
    }

    public async Task<TtsAudio> SynthesizeAsync(string text, string voice, string model, double speed,
        IProgress<float>? progress, CancellationToken cancellationToken)
    {
        // The request has a 120-second timeout, and speed is sent exactly as the caller passed it.
        var bytes = await AiHttp.PostJsonBytesAsync(_baseUrl + "/audio/speech", new
        {
            model = string.IsNullOrWhiteSpace(model) ? "gpt-4o-mini-tts" : model,
            input = text,
            voice = string.IsNullOrWhiteSpace(voice) ? "alloy" : voice,
            speed,
            response_format = "wav"
        }, headers => headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey), cancellationToken, 120);
        // The returned bytes go to TtsAudio.Detect rather than being labelled with the requested
        // format.
        return TtsAudio.Detect(bytes);
    }
}
