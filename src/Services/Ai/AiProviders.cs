/*
 * Holds the selectable AI providers and their defaults, builds provider instances from saved
 * settings, persists those settings, and records short microphone utterances for speech
 * recognition. The catalog ids are the values the preset lookups and the factory switches match
 * on, and an unknown id falls to the last branch of each switch. The settings store reads and
 * writes a single JSON file under a lock, unprotecting secret fields after loading and protecting
 * a copy before saving. Voice capture collects microphone frames, treats them as 48 kHz, and
 * completes its task with 16 kHz WAV bytes on stop, or cancels the task.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using dorvonix.Models;
using NAudio.Codecs;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using KokoroSharp;
using KokoroSharp.Core;
using KokoroSharp.Processing;
using Microsoft.ML.OnnxRuntime;
using Whisper.net;

namespace dorvonix.Services.Ai;

/// <summary>
/// Returning only Name means any place that turns the option into text shows the display label, not
/// the record's generated form.
/// </summary>
public sealed record AiProviderOption(string Id, string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// Presets fill fields that a provider has no default for with empty strings.
/// </summary>
public sealed record AiPreset(string BaseUrl, string Model, string Voice, string Region, string Language, bool RequiresKey);

public static class AiProviderCatalog
{
    /// <summary>
    /// Id is what settings store and the switches below match; Name is display text only.
    /// </summary>
    public static readonly IReadOnlyList<AiProviderOption> LlmProviders =
    [
        new("openai-compatible", "OPENAI-COMPATIBLE"),
        new("opencode", "OPENCODE // CONSOLE"),
        new("opencode-go", "OPENCODE GO // SUBSCRIPTION"),
        new("openrouter", "OPENROUTER"),
        new("groq", "GROQ"),
        new("ollama", "OLLAMA // LOCAL"),
        new("lmstudio", "LM STUDIO // LOCAL"),
        new("anthropic", "ANTHROPIC")
    ];
    public static readonly IReadOnlyList<AiProviderOption> TtsProviders =
    [
        new("kokoro", "KOKORO // LOCAL"),
        new("elevenlabs", "ELEVENLABS"),
        new("openai-tts", "OPENAI TTS"),
        new("azure", "AZURE SPEECH"),
        new("windows", "WINDOWS // LOCAL")
    ];
    public static readonly IReadOnlyList<AiProviderOption> SttProviders =
    [
        new("whisper", "WHISPER // LOCAL"),
        new("elevenlabs", "ELEVENLABS SCRIBE"),
        new("azure", "AZURE SPEECH")
    ];

    /// <summary>
    /// Ids without a case, including openai-compatible, take the last branch, so every id yields a
    /// preset.
    /// </summary>
    public static AiPreset Llm(string provider) => provider switch
    {
        "opencode" => new("https://opencode.ai/inference/openai/v1", "kimi-k3", "", "", "", true),
        "opencode-go" => new("https://opencode.ai/inference/go/openai/v1", "kimi-k3", "", "", "", true),
        "openrouter" => new("https://openrouter.ai/api/v1", "openai/gpt-4o-mini", "", "", "", true),
        "groq" => new("https://api.groq.com/openai/v1", "llama-3.1-8b-instant", "", "", "", true),
        "ollama" => new("http://localhost:11434/v1", "llama3.1:8b", "", "", "", false),
        "lmstudio" => new("http://localhost:1234/v1", "local-model", "", "", "", false),
        "anthropic" => new("https://api.anthropic.com/v1", "claude-sonnet-4-5", "", "", "", true),
        _ => new("https://api.openai.com/v1", "gpt-4o-mini", "", "", "", true)
    };

    /// <summary>
    /// Kokoro has no case of its own and takes the last branch, as does any unrecognized id.
    /// </summary>
    public static AiPreset Tts(string provider) => provider switch
    {
        "elevenlabs" => new("https://api.elevenlabs.io/v1", "eleven_flash_v2_5", "21m00Tcm4TlvDq8ikWAM", "", "", true),
        "openai-tts" => new("https://api.openai.com/v1", "gpt-4o-mini-tts", "alloy", "", "", true),
        "azure" => new("", "en-US-AriaNeural", "en-US-AriaNeural", "westeurope", "en-US", true),
        "windows" => new("", "default", "default", "", "", false),
        _ => new("", "kokoro-fp16", "af_heart", "", "", false)
    };

    /// <summary>
    /// Whisper is likewise served by the last branch.
    /// </summary>
    public static AiPreset Stt(string provider) => provider switch
    {
        "elevenlabs" => new("https://api.elevenlabs.io/v1", "scribe_v1", "", "", "en", true),
        "azure" => new("", "conversation", "", "westeurope", "en-US", true),
        _ => new("", "ggml-tiny.en", "", "", "en-US", false)
    };
}

public static class AiProviderFactory
{
    /// <summary>
    /// Only anthropic and the two opencode ids get their own classes; every other id, including
    /// openrouter, groq, ollama and lmstudio, uses the OpenAI-compatible provider.
    /// </summary>
    public static ILlmProvider CreateLlm(AiSettings settings) => settings.LlmProvider switch
    {
        "anthropic" => new AnthropicLlmProvider(settings),
        "opencode" => new OpenCodeLlmProvider(settings),
        "opencode-go" => new OpenCodeLlmProvider(settings),
        _ => new OpenAiCompatibleLlmProvider(settings)
    };
    public static ITtsProvider CreateTts(AiSettings settings) => settings.TtsProvider switch
    {
        "elevenlabs" => new ElevenLabsTtsProvider(settings),
        "openai-tts" => new OpenAiTtsProvider(settings),
        "azure" => new AzureTtsProvider(settings),
        "windows" => new WindowsTtsProvider(),
        _ => new KokoroTtsProvider()
    };
    public static ISttProvider CreateStt(AiSettings settings) => settings.SttProvider switch
    {
        "elevenlabs" => new ElevenLabsSttProvider(settings),
        "azure" => new AzureSttProvider(settings),
        _ => new WhisperSttProvider()
    };
}

public static class AiSettingsStore
{
    private static readonly object Sync = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static string FilePath => Path.Combine(AppPaths.DataDirectory, "ai-settings.json");

    public static AiSettings Load()
    {
        lock (Sync)
        {
            // Any read, parse or unprotect failure is logged and returns defaults instead of
            // throwing.
            try
            {
                // A missing file simply yields default settings.
                if (!File.Exists(FilePath)) return new AiSettings();
                var loaded = JsonSerializer.Deserialize<AiSettings>(File.ReadAllText(FilePath), JsonOptions) ?? new AiSettings();
                loaded.LlmApiKey = DpapiSecretStore.Unprotect(loaded.LlmApiKey);
                loaded.TtsApiKey = DpapiSecretStore.Unprotect(loaded.TtsApiKey);
                loaded.SttApiKey = DpapiSecretStore.Unprotect(loaded.SttApiKey);
                loaded.UexApiToken = DpapiSecretStore.Unprotect(loaded.UexApiToken);
                loaded.ScTradeToolsApiToken = DpapiSecretStore.Unprotect(loaded.ScTradeToolsApiToken);
                // Clamping repairs out-of-range stored values: a speed of 2.0 loads as 1.6, and a
                // volume of -0.5 loads as 0.
                loaded.TtsSpeed = Math.Clamp(loaded.TtsSpeed, 0.6, 1.6);
                loaded.TtsVolume = Math.Clamp(loaded.TtsVolume, 0, 1);
                return loaded;
            }
            catch (Exception ex) { App.Log("AI SETTINGS", ex); return new AiSettings(); }
        }
    }

    public static void Save(AiSettings settings)
    {
        lock (Sync)
        {
            // Failures are logged and swallowed, so callers get no signal that a save failed.
            try
            {
                Directory.CreateDirectory(AppPaths.DataDirectory);
                // The JSON round trip makes a detached copy, so protecting the secrets below
                // leaves the caller's object holding plain values.
                var clone = JsonSerializer.Deserialize<AiSettings>(JsonSerializer.Serialize(settings, JsonOptions), JsonOptions) ?? new AiSettings();
                clone.LlmApiKey = DpapiSecretStore.Protect(clone.LlmApiKey);
                clone.TtsApiKey = DpapiSecretStore.Protect(clone.TtsApiKey);
                clone.SttApiKey = DpapiSecretStore.Protect(clone.SttApiKey);
                clone.UexApiToken = DpapiSecretStore.Protect(clone.UexApiToken);
                clone.ScTradeToolsApiToken = DpapiSecretStore.Protect(clone.ScTradeToolsApiToken);
                // Writing a temp file and then moving it over the target means an interrupted
                // write leaves the previous file intact.
                var temp = FilePath + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(clone, JsonOptions));
                File.Move(temp, FilePath, true);
            }
            catch (Exception ex) { App.Log("AI SETTINGS", ex); }
        }
    }
}

/// <summary>Captures a short, auto-stopping microphone utterance.</summary>
public sealed class AiVoiceCapture(AiMicSettings settings, bool autoStopOnSilence = true) : IDisposable
{
    private readonly AiMicSettings _settings = settings;
    private readonly bool _autoStopOnSilence = autoStopOnSilence;
    /// <summary>
    /// Continuations run asynchronously, so awaiting code does not execute inline on whichever
    /// thread calls Stop, which can be the frame handler.
    /// </summary>
    private readonly TaskCompletionSource<byte[]> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// The list grows for the whole capture and is locked, because frames can be appended while
    /// Stop copies it.
    /// </summary>
    private readonly List<short> _samples = [];
    private readonly object _sync = new();
    private Services.Voice.MicrophonePcmSource? _source;
    private CancellationTokenRegistration _cancelReg;
    private DateTime _startedUtc;
    private DateTime _lastVoiceUtc;
    private bool _heardVoice;
    /// <summary>
    /// Volatile because OnFrame reads it while Stop or Cancel may set it elsewhere.
    /// </summary>
    private volatile bool _stopped;
    private bool _disposed;

    public bool IsRunning { get; private set; }
    public float CurrentLevel { get; private set; }

    /// <summary>
    /// Call once; the task completes with WAV bytes on Stop, or is canceled by Cancel, the token or
    /// Dispose.
    /// </summary>
    public Task<byte[]> StartAsync(CancellationToken cancellationToken)
    {
        _source = new Services.Voice.MicrophonePcmSource(_settings.DeviceId);
        _source.UpdateProcessing(_settings.Gain, _settings.AutoGain, _settings.AutoFixSilentStereo);
        _source.FrameReady += OnFrame;
        _startedUtc = _lastVoiceUtc = DateTime.UtcNow;
        IsRunning = true;
        _source.Start();
        // Registered after the source starts, so an already-canceled token runs Cancel immediately
        // and stops the source again.
        _cancelReg = cancellationToken.Register(Cancel);
        return _completion.Task;
    }

    public void Stop()
    {
        // Whichever of Stop and Cancel runs first sets the flag, and the other then returns here.
        if (_stopped) return;
        _stopped = true;
        IsRunning = false;
        _cancelReg.Dispose();
        _source?.Stop();
        short[] pcm;
        lock (_sync) pcm = _samples.ToArray();
        // 3 s of capture is 144,000 samples at the assumed 48 kHz, and they are resampled to 16
        // kHz before being wrapped as WAV.
        _completion.TrySetResult(PcmAudio.ToWavBytes(PcmAudio.ResampleTo16k(pcm, 48000), 16000));
    }

    public void Cancel()
    {
        if (_stopped) return;
        _stopped = true;
        IsRunning = false;
        _cancelReg.Dispose();
        _source?.Stop();
        _completion.TrySetCanceled();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // When Stop has already run, Cancel returns early and TrySetResult has already settled the
        // task, so disposing keeps the recorded result.
        Cancel();
        _cancelReg.Dispose();
        // Unsubscribing before disposal keeps late frames from reaching this instance.
        if (_source is not null) _source.FrameReady -= OnFrame;
        _source?.Dispose();
    }

    private void OnFrame(short[] frame, double level)
    {
        if (_stopped) return;
        lock (_sync) _samples.AddRange(frame);
        CurrentLevel = PcmAudio.Rms(frame, 0, frame.Length);
        var now = DateTime.UtcNow;
        // A frame counts as voice when either its own RMS or the level reported by the source
        // exceeds 0.012.
        if (CurrentLevel > 0.012f || level > 0.012)
        {
            _heardVoice = true;
            _lastVoiceUtc = now;
        }
        var age = now - _startedUtc;
        // Stops at 15 s regardless; with auto-stop it also stops after 5 s with no voice, or 1.4 s
        // after the last voiced frame, e.g. speech ending at 3.0 s stops on the first frame at or
        // after 4.4 s.
        if (age.TotalSeconds >= 15 || (_autoStopOnSilence && ((!_heardVoice && age.TotalSeconds >= 5) || (_heardVoice && (now - _lastVoiceUtc).TotalSeconds >= 1.4))))
            Stop();
    }
}
