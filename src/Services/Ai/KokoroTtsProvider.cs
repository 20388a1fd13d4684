using System.IO;
using KokoroSharp;
using KokoroSharp.Core;
using KokoroSharp.Processing;
using Microsoft.ML.OnnxRuntime;

namespace dorvonix.Services.Ai;

/// <summary>Local Kokoro neural speech through KokoroSharp; the model is downloaded on first use.</summary>
public sealed class KokoroTtsProvider : ITtsProvider
{
    /// <summary>The Kokoro-82M model converted to ONNX for KokoroSharp (its quantised build).</summary>
    private const string ModelUrl =
        "https://github.com/taylorchu/kokoro-onnx/releases/download/v0.2.0/kokoro-quant.onnx";
    private const string DefaultVoice = "af_heart";
    /// <summary>Kokoro renders mono float samples at 24 kHz.</summary>
    private const int SampleRate = 24_000;
    /// <summary>Serializes model setup, so concurrent first calls load the model once.</summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static KokoroTTS? _tts;

    public static string ModelPath => Path.Combine(
        AppPaths.DataDirectory, "tts", "kokoro-quant.onnx");
    public static bool IsDownloaded => File.Exists(ModelPath);

    public async Task<TtsAudio> SynthesizeAsync(string text, string voice, string model, double speed,
        IProgress<float>? progress, CancellationToken cancellationToken)
    {
        await EnsureReadyAsync(progress, cancellationToken);
        var samples = new TaskCompletionSource<float[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        _tts!.EnqueueJob(KokoroJob.Create(Tokenizer.Tokenize(text),
            KokoroVoiceManager.GetVoice(string.IsNullOrWhiteSpace(voice) ? DefaultVoice : voice),
            (float)speed, result => samples.TrySetResult(result)));
        var pcm = Array.ConvertAll(await samples.Task.WaitAsync(cancellationToken),
            sample => (short)Math.Clamp(Math.Round(sample * 32767.0), short.MinValue, short.MaxValue));
        return new TtsAudio(PcmAudio.ToWavBytes(pcm, SampleRate), "audio/wav");
    }

    public static async Task PrewarmAsync(string voice)
    {
        // Prewarming never downloads. It only loads a model already on disk, and the voice.
        if (!IsDownloaded) return;
        await EnsureReadyAsync(null, CancellationToken.None);
        KokoroVoiceManager.GetVoice(voice);
    }

    private static async Task EnsureReadyAsync(IProgress<float>? progress, CancellationToken cancellationToken)
    {
        if (_tts != null) return;
        // No length or hash of this file is known, so any non-empty download is kept.
        await AiModelDownloader.EnsureFileAsync(ModelPath, ModelUrl, null, null, progress, cancellationToken);
        await Gate.WaitAsync(cancellationToken);
        try
        {
            // Half the cores, clamped to between four and eight threads, as for Whisper.
            _tts ??= KokoroTTS.LoadModel(ModelPath, new SessionOptions
            {
                IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount / 2, 4, 8)
            });
        }
        finally { Gate.Release(); }
    }
}
