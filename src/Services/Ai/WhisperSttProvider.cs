/*
 * Transcribes WAV bytes in-process with a local Whisper model, downloading the model file the
 * first time it is needed. The factory, processor and Gate semaphore are static, so all instances
 * share one loaded model. Gate serializes both the one-time build in EnsureReadyAsync and each
 * transcription. PrewarmAsync builds the processor only when the file already exists, so it never
 * starts a download.
 */
using System.IO;
using System.Text;
using Whisper.net;

namespace dorvonix.Services.Ai;

public sealed class WhisperSttProvider : ISttProvider
{
    private const string ModelUrl =
        "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-tiny.en.bin";
    /// <summary>
    /// The expected length and SHA-256 go to the downloader with the URL.
    /// </summary>
    private const long ModelLength = 77_704_715L;
    private const string ModelSha256 =
        "921E4CF8686FDD993DCD081A5DA5B6C365BFDE1162E72B08D75AC75289920B1F";
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static WhisperFactory? _factory;
    private static WhisperProcessor? _processor;

    public static string ModelPath => Path.Combine(
        AppPaths.DataDirectory, "stt", "ggml-tiny.en.bin");
    public static bool IsDownloaded => File.Exists(ModelPath);

    /// <summary>Transcribes in-process; the model is downloaded on first use.</summary>
    public async Task<string> TranscribeAsync(
        byte[] wavAudio, string model, string language,
        IProgress<float>? progress, CancellationToken cancellationToken)
    {
        await EnsureReadyAsync(progress, cancellationToken);
        // The shared processor handles one transcription at a time.
        await Gate.WaitAsync(cancellationToken);
        try
        {
            var text = new StringBuilder();
            await using var stream = new MemoryStream(wavAudio, false);
            // Segments are joined with single spaces, and the trailing space is trimmed below.
            await foreach (var segment in _processor!.ProcessAsync(stream)
                .WithCancellation(cancellationToken))
                text.Append(segment.Text).Append(' ');
            return text.ToString().Trim();
        }
        finally { Gate.Release(); }
    }

    public static async Task PrewarmAsync(CancellationToken cancellationToken)
    {
        if (!IsDownloaded) return;
        await EnsureReadyAsync(null, cancellationToken);
    }

    private static async Task EnsureReadyAsync(IProgress<float>? progress, CancellationToken cancellationToken)
    {
        // An unlocked fast path avoids the downloader and the semaphore once the processor is
        // built.
        if (_processor != null) return;
        await AiModelDownloader.EnsureFileAsync(ModelPath, ModelUrl, ModelLength, ModelSha256,
            progress, cancellationToken);
        await Gate.WaitAsync(cancellationToken);
        try
        {
            // Checked again under the lock because another caller may have finished the build
            // while this one waited.
            if (_processor != null) return;
            _factory ??= WhisperFactory.FromPath(ModelPath);
            // Half the cores, clamped to between four and eight threads.
            _processor ??= _factory.CreateBuilder()
                .WithLanguage("en")
                .WithThreads(Math.Clamp(Environment.ProcessorCount / 2, 4, 8))
                .Build();
        }
        finally { Gate.Release(); }
    }
}
