/*
 * Synthesizes speech with the Windows Runtime synthesizer and returns the whole generated stream
 * as one WAV byte array.
 */
using Windows.Media.SpeechSynthesis;
using Windows.Storage.Streams;

namespace dorvonix.Services.Ai;

/// <summary>Speaks through the Windows built-in speech synthesizer.</summary>
public sealed class WindowsTtsProvider : ITtsProvider
{
    public async Task<TtsAudio> SynthesizeAsync(string text, string voice, string model,
        double speed, IProgress<float>? progress, CancellationToken cancellationToken)
    {
        using var synth = new SpeechSynthesizer();
        // Rates outside 0.5 to 2.0 are pinned, so 3.0 becomes 2.0.
        synth.Options.SpeakingRate = Math.Clamp(speed, 0.5, 2.0);
        using var stream = await synth.SynthesizeTextToStreamAsync(text).AsTask(cancellationToken);
        using var input = stream.GetInputStreamAt(0);
        using var reader = new DataReader(input);
        // The buffer is sized to the whole stream, which is loaded in one call and copied out.
        var bytes = new byte[stream.Size];
        await reader.LoadAsync((uint)stream.Size).AsTask(cancellationToken);
        reader.ReadBytes(bytes);
        return new TtsAudio(bytes, "wav");
    }
}
