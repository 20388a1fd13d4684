using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using dorvonix.Models;

namespace dorvonix.Services.Ai;

/// <summary>
/// Azure AI Speech short-audio REST API: POST <c>{region}.stt.speech.microsoft.com
/// /...cognitiveservices/v1?language={lang}</c> with an <c>Ocp-Apim-Subscription-Key</c>
/// header and a WAV body, get JSON back. The whole utterance is sent in one request.
/// </summary>
public sealed class AzureSttProvider : ISttProvider
{
    private readonly string _region;
    private readonly string _apiKey;

    public AzureSttProvider(AiSettings settings)
    {
        _region = AiHttp.RequireRegion(settings.SttRegion);
        _apiKey = settings.SttApiKey.Trim();
    }

    public async Task<string> TranscribeAsync(byte[] wavAudio, string model, string? language, IProgress<float>? progress, CancellationToken cancellationToken)
    {
        // A null or blank language falls back to en-US.
        var lang = string.IsNullOrWhiteSpace(language) ? "en-US" : language;
        // The language is escaped because it is placed in the query string.
        var url = $"https://{_region}.stt.speech.microsoft.com/speech/recognition/conversation/cognitiveservices/v1?language={Uri.EscapeDataString(lang)}";

        // The content type declares 16 kHz PCM WAV, so the audio supplied must match it.
        var responseText = await AiHttp.PostBytesAsync(url, wavAudio, "audio/wav; codecs=audio/pcm; samplerate=16000", headers =>
        {
            headers.Add("Ocp-Apim-Subscription-Key", _apiKey);
        }, cancellationToken, 120).ConfigureAwait(false);

        // A response with neither field gives an empty string rather than an error.
        var root = JsonNode.Parse(responseText);

        // DisplayText is punctuated; Text is the raw phrase. Prefer the punctuated one.
        return root?["DisplayText"]?.GetValue<string>()?.Trim()
            ?? root?["Text"]?.GetValue<string>()?.Trim()
            ?? "";
    }
}
