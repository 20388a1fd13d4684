using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace dorvonix.Services.Ai;

/// <summary>
/// Plays synthesized speech (WAV or MP3) on the default output device. The device is opened per
/// clip, never in the constructor, and any thread may call in.
/// </summary>
public sealed class NAudioSpeechPlayer : IDisposable
{
    private readonly object _sync = new();
    private WaveOut? _output;

    /// <summary>
    /// Completes when the clip has played to its end or <see cref="Stop"/> ended it; cancelling
    /// stops playback and throws.
    /// </summary>
    public async Task PlayAsync(TtsAudio audio, double volume, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using var stream = new MemoryStream(audio.Data, false);
        // The bytes decide the reader, so a provider's loose content type ("wav") still plays.
        using WaveStream reader = TtsAudio.Detect(audio.Data).ContentType == "audio/wav"
            ? new WaveFileReader(stream)
            : new Mp3FileReader(stream);
        var samples = new VolumeSampleProvider(reader.ToSampleProvider()) { Volume = (float)Math.Clamp(volume, 0, 1) };
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var output = new WaveOut();
        output.PlaybackStopped += (_, e) =>
        {
            if (e.Exception is not null) finished.TrySetException(e.Exception);
            else finished.TrySetResult();
        };
        try
        {
            output.Init(samples);
            // A new clip replaces one still playing.
            WaveOut? previous;
            lock (_sync) { previous = _output; _output = output; }
            previous?.Stop();
            using (cancellationToken.Register(() => output.Stop()))
            {
                output.Play();
                await finished.Task.ConfigureAwait(false);
            }
        }
        finally
        {
            lock (_sync) if (ReferenceEquals(_output, output)) _output = null;
            output.Dispose();
        }
        cancellationToken.ThrowIfCancellationRequested();
    }

    public void Stop()
    {
        WaveOut? output;
        lock (_sync) output = _output;
        output?.Stop();
    }

    public void Dispose() => Stop();
}
