using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using dorvonix.Models;

namespace dorvonix.Services.Ai;

/// <summary>
/// ElevenLabs Scribe speech-to-text: POST the WAV as multipart form data to
/// <c>{base}/speech-to-text</c> with an <c>xi-api-key</c> header, get JSON with the text back.
/// </summary>
public sealed class ElevenLabsSttProvider : ISttProvider
{
    private readonly string _baseUrl;
    private readonly string _apiKey;

    public ElevenLabsSttProvider(AiSettings settings)
    {
        _baseUrl = AiHttp.RequireBaseUrl(settings.SttBaseUrl, "https://api.elevenlabs.io/v1");
        _apiKey = settings.SttApiKey.Trim();
    }

    public async Task<string> TranscribeAsync(byte[] wavAudio, string model, string language,
        IProgress<float>? progress, CancellationToken cancellationToken)
    {
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(string.IsNullOrWhiteSpace(model) ? "scribe_v1" : model.Trim()), "model_id");
        // The service takes a bare language code, so "en-US" is sent as "en"; blank lets it detect.
        if (!string.IsNullOrWhiteSpace(language))
            form.Add(new StringContent(language.Split('-')[0].Trim().ToLowerInvariant()), "language_code");
        var file = new ByteArrayContent(wavAudio);
        file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        form.Add(file, "file", "speech.wav");
        var body = await form.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);

        var responseText = await AiHttp.PostBytesAsync(_baseUrl + "/speech-to-text", body, form.Headers.ContentType!.ToString(),
            headers => headers.Add("xi-api-key", _apiKey), cancellationToken, 120).ConfigureAwait(false);
        return JsonNode.Parse(responseText)?["text"]?.GetValue<string>()?.Trim() ?? "";
    }
}
