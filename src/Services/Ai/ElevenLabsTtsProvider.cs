using System.Globalization;
using dorvonix.Models;

namespace dorvonix.Services.Ai;

/// <summary>
/// ElevenLabs text-to-speech: POST <c>{base}/text-to-speech/{voice}</c> with an
/// <c>xi-api-key</c> header, receive MP3 bytes.
/// </summary>
public sealed class ElevenLabsTtsProvider : ITtsProvider
{
    private readonly string _baseUrl;
    private readonly string _apiKey;

    public ElevenLabsTtsProvider(AiSettings settings)
    {
        _baseUrl = AiHttp.RequireBaseUrl(settings.TtsBaseUrl, "https://api.elevenlabs.io/v1");
        _apiKey = settings.TtsApiKey.Trim();
    }

    public async Task<TtsAudio> SynthesizeAsync(string text, string voice, string model, double speed,
        IProgress<float>? progress, CancellationToken cancellationToken)
    {
        var voiceId = string.IsNullOrWhiteSpace(voice) ? "21m00Tcm4TlvDq8ikWAM" : voice.Trim();
        var bytes = await AiHttp.PostJsonBytesAsync(
            $"{_baseUrl}/text-to-speech/{Uri.EscapeDataString(voiceId)}?output_format=mp3_44100_128", new
            {
                text,
                model_id = string.IsNullOrWhiteSpace(model) ? "eleven_flash_v2_5" : model.Trim(),
                // The service accepts speeds from 0.7 to 1.2 only.
                voice_settings = new { speed = Math.Clamp(speed, 0.7, 1.2) }
            }, headers =>
            {
                headers.Add("xi-api-key", _apiKey);
                headers.Accept.ParseAdd("audio/mpeg");
            }, cancellationToken, 120).ConfigureAwait(false);
        progress?.Report(1);
        return TtsAudio.Detect(bytes);
    }
}
