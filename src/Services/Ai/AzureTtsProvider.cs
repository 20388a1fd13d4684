/*
 * Wraps the text in an SSML document with the chosen voice and a prosody rate derived from speed.
 * It posts the document as UTF-8 and passes the returned bytes to TtsAudio.Detect. A blank voice
 * falls back to en-US-AriaNeural.
 */
using System.Globalization;
using System.Net;
using System.Text;
using dorvonix.Models;

namespace dorvonix.Services.Ai;

/// <summary>
/// Azure AI Speech text-to-speech: POST SSML to
/// <c>{region}.tts.speech.microsoft.com/cognitiveservices/v1</c>, receive MP3 bytes.
/// The text and voice name are escaped before they are interpolated into the markup.
/// </summary>
public sealed class AzureTtsProvider : ITtsProvider
{
    private readonly string _region;
    private readonly string _apiKey;

    public AzureTtsProvider(AiSettings settings)
    {
        _region = AiHttp.RequireRegion(settings.TtsRegion);
        _apiKey = settings.TtsApiKey.Trim();
    }

    public async Task<TtsAudio> SynthesizeAsync(string text, string voice, string? model, double speed, IProgress<float>? progress, CancellationToken cancellationToken)
    {
        var effectiveVoice = string.IsNullOrWhiteSpace(voice) ? "en-US-AriaNeural" : voice;
        // Speed is a multiplier turned into a signed whole-number percentage. For example, 1.25
        // gives +25%, and 1.0 gives 0%. For 0.8, (0.8-1.0)*100 is -19.999…, which the format
        // rounds to -20%.
        var rate = ((speed - 1.0) * 100.0).ToString("+0;-0;0", CultureInfo.InvariantCulture) + "%";

        var ssml =
            $"<speak version='1.0' xml:lang='en-US'><voice name='{WebUtility.HtmlEncode(effectiveVoice)}'>" +
            $"<prosody rate='{rate}'>{WebUtility.HtmlEncode(text)}</prosody>" +
            "</voice></speak>";

        // The SSML is encoded as UTF-8, so non-ASCII text keeps its characters in the request
        // body.
        var body = Encoding.UTF8.GetBytes(ssml);
        var url = $"https://{_region}.tts.speech.microsoft.com/cognitiveservices/v1";

        var bytes = await AiHttp.PostBytesBytesAsync(url, body, "application/ssml+xml", headers =>
        {
            headers.Add("Ocp-Apim-Subscription-Key", _apiKey);
            // Asks the service for 24 kHz mono MP3 output.
            headers.Add("X-Microsoft-OutputFormat", "audio-24khz-48kbitrate-mono-mp3");
            headers.Add("User-Agent", "SelreBex");
        }, cancellationToken, 120).ConfigureAwait(false);

        return TtsAudio.Detect(bytes);
    }
}
