// Stand-in for KokoroSharp's KokoroTTS engine and voice manager. No neural model is loaded: the
// model file only has to exist, and each job is answered with silent audio whose length follows
// its tokens and speed.
using KokoroSharp.Core;
using Microsoft.ML.OnnxRuntime;

namespace KokoroSharp;

public sealed class KokoroTTS
{
    private KokoroTTS() { }

    public static KokoroTTS LoadModel(string path, SessionOptions sessionOptions)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("The Kokoro model file is missing.", path);
        return new KokoroTTS();
    }

    /// <summary>Runs the job in the background; its callback gets the samples.</summary>
    public void EnqueueJob(KokoroJob job) => Task.Run(job.Run);
}

public static class KokoroVoiceManager
{
    public static KokoroVoice GetVoice(string name) => new();
}
