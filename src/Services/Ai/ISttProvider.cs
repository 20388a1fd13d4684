using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using dorvonix.Models;

namespace dorvonix.Services.Ai;

/// <summary>
/// Captured audio for one text-to-speech request. <paramref name="ContentType"/> carries the
/// MIME type the provider returned (audio/wav, audio/mpeg, …)—the caller uses it to pick a
/// <c>MediaPlayer</c> file extension so the same player handles every provider's container.
/// </summary>
public sealed record TtsAudio(byte[] Data, string ContentType)
{
    /// <summary>
    /// Names the container from the bytes themselves: RIFF is WAV, an ID3 tag or an MPEG frame
    /// sync is MP3.
    /// </summary>
    public static TtsAudio Detect(byte[] data)
    {
        if (data.Length >= 12 && data[0] == 'R' && data[1] == 'I' && data[2] == 'F' && data[3] == 'F' && data[8] == 'W' && data[9] == 'A' && data[10] == 'V' && data[11] == 'E')
            return new TtsAudio(data, "audio/wav");
        if ((data.Length >= 3 && data[0] == 'I' && data[1] == 'D' && data[2] == '3') || (data.Length >= 2 && data[0] == 0xFF && (data[1] & 0xE0) == 0xE0))
            return new TtsAudio(data, "audio/mpeg");
        throw new InvalidDataException("The speech service returned audio in an unknown format.");
    }
}

/// <summary>
/// The seam for speaking the mission call-out. Providers report into the progress
/// IProgress&lt;float&gt; (0..1) as bytes arrive; non-streaming providers may emit a single
/// 1.0 at the end.
/// </summary>
public interface ITtsProvider
{
    /// <summary>
    /// Speaks <paramref name="text"/> with the selected voice at the requested speed and
    /// returns the rendered audio bytes plus their MIME type. <paramref name="model"/> may
    /// be empty or null for providers that ignore the field (the settings panel sends "" in
    /// that case and the provider resolves its own default).
    /// </summary>
    Task<TtsAudio> SynthesizeAsync(
        string text,
        string voice,
        string model,
        double speed,
        IProgress<float> progress,
        CancellationToken cancellationToken);
}

/// <summary>
/// A speech-to-text backend. Unlike <see cref="ITtsProvider"/> this takes COMPLETE wav audio,
/// not a stream: every dictation utterance is short (a second or two of pilot speech), so
/// streaming partial text would add protocol complexity (websocket/SSE framing, interim-result
/// reconciliation) for zero pilot-visible gain.
/// </summary>
public interface ISttProvider
{
    /// <summary>
    /// Transcribes one utterance's wav audio into text. <paramref name="model"/> overrides the
    /// provider's own default when non-empty (the settings panel sends "" to mean "use the
    /// default", just like <see cref="ITtsProvider.SynthesizeAsync"/>). <paramref name="language"/>
    /// is an optional ISO 639-1 code (e.g. "en", "de"); empty/null lets the model auto-detect.
    /// </summary>
    Task<string> TranscribeAsync(
        byte[] wavAudio,
        string model,
        string language,
        IProgress<float> progress,
        CancellationToken cancellationToken);
}
