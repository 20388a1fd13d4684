namespace dorvonix.Services.Ai;

/// <summary>
/// Local Kokoro neural speech. The KokoroSharp runtime it is meant to run on is not part of this
/// build, so there is no local model: nothing is downloaded or loaded, and synthesis reports that
/// local speech is unavailable instead of producing audio.
/// </summary>
public sealed class KokoroTtsProvider : ITtsProvider
{
    public static bool IsDownloaded => false;

    public static Task PrewarmAsync(string voice) => Task.CompletedTask;

    public Task<TtsAudio> SynthesizeAsync(string text, string voice, string model, double speed,
        IProgress<float>? progress, CancellationToken cancellationToken)
        => Task.FromException<TtsAudio>(new NotSupportedException(
            "Local Kokoro speech is not available in this build. Choose WINDOWS // LOCAL or a cloud voice provider."));
}
