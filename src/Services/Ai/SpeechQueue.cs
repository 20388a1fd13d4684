/*
 * Takes text as it streams in, cuts it into sentences or long-enough chunks under a lock, and
 * queues them on a single-reader channel read by a background worker started in the constructor.
 * The worker synthesizes each piece through the coach service and plays it. When the next piece
 * arrives during playback, its synthesis starts at once, so synthesis overlaps playback. Callers
 * call Append for each delta, then Complete to flush leftover text and close the channel;
 * Completion exposes the worker task. Non-cancellation errors are logged and passed to onError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;

namespace dorvonix.Services.Ai;

public sealed class SpeechQueue : IDisposable
{
    /// <summary>
    /// Buffered text with no sentence boundary is force-cut once it reaches this length.
    /// </summary>
    private const int MaxChunkChars = 180;
    /// <summary>
    /// A space earlier than this index is not used as the cut point for a force-cut chunk.
    /// </summary>
    private const int MinSplitChars = 40;

    private readonly AiCoachService _coach;
    private readonly Channel<string> _channel = Channel.CreateUnbounded<string>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });
    private readonly IProgress<float> _progress;
    private readonly CancellationToken _cancellationToken;
    private readonly Action? _onStarted;
    private readonly Action<string>? _onError;
    private readonly Task _worker;
    private readonly StringBuilder _buffer = new();
    private readonly object _sync = new();
    private bool _completed;

    public SpeechQueue(AiCoachService coach, IProgress<float> progress,
        CancellationToken cancellationToken, Action? onStarted = null,
        Action<string>? onError = null)
    {
        _coach = coach;
        _progress = progress;
        _cancellationToken = cancellationToken;
        _onStarted = onStarted;
        _onError = onError;
        // The worker starts immediately and waits on the channel until text is queued.
        _worker = Task.Run(WorkerAsync);
    }

    public Task Completion => _worker;
    public bool IsCompleted => _worker.IsCompleted;

    public void Append(string delta)
    {
        if (string.IsNullOrEmpty(delta))
        {
            return;
        }

        List<string>? sentences = null;
        lock (_sync)
        {
            // Once Complete has run, further deltas are dropped.
            if (_completed)
            {
                return;
            }
            _buffer.Append(delta);
            // Takes every complete sentence now buffered, e.g. "Hi. Go! x" yields "Hi." and "Go!"
            // and leaves "x".
            while (TryTakeSentence(out string sentence))
            {
                sentences ??= [];
                sentences.Add(sentence);
            }
        }

        if (sentences is null)
        {
            return;
        }
        foreach (string sentence in sentences)
        {
            _channel.Writer.TryWrite(sentence);
        }
    }

    public void Complete()
    {
        lock (_sync)
        {
            if (_completed)
            {
                return;
            }

            _completed = true;
            // Trailing text without closing punctuation is sent as its own piece.
            string remainder = _buffer.ToString().Trim();
            _buffer.Clear();
            if (remainder.Length > 0)
            {
                _channel.Writer.TryWrite(remainder);
            }

            // Closing the writer makes ReadNextAsync return null after the queue drains, which
            // ends the worker loop.
            _channel.Writer.TryComplete();
        }
    }

    /// <summary>
    /// A boundary is '.', '!' or '?' followed by whitespace, so "Ready." at the very end stays
    /// buffered until more text or Complete arrives.
    /// </summary>
    private bool TryTakeSentence(out string sentence)
    {
        string text = _buffer.ToString();
        for (int i = 0; i < text.Length - 1; i++)
        {
            if (text[i] is ('.' or '!' or '?') && char.IsWhiteSpace(text[i + 1]))
            {
                sentence = text[..(i + 1)].Trim();
                // Removes the sentence plus the whitespace character after it.
                _buffer.Remove(0, i + 2);
                TrimStart();
                return sentence.Length > 0;
            }
        }

        if (text.Length >= MaxChunkChars)
        {
            // Searches backward for a space from index min(180, length - 1); with 200 chars and
            // the last space at 150, the chunk is the first 150 chars.
            int split = text.LastIndexOf(' ', Math.Min(MaxChunkChars, text.Length - 1));
            if (split < MinSplitChars)
            {
                // No space, or one before index 40, falls back to a hard cut.
                split = Math.Min(MaxChunkChars, text.Length - 1);
            }
            sentence = text[..split].Trim();
            _buffer.Remove(0, split + 1);
            TrimStart();
            return sentence.Length > 0;
        }

        sentence = "";
        return false;
    }

    /// <summary>
    /// Strips leading whitespace so the next scan starts at real text.
    /// </summary>
    private void TrimStart()
    {
        string text = _buffer.ToString();
        int offset = 0;
        while (offset < text.Length && char.IsWhiteSpace(text[offset]))
        {
            offset++;
        }
        if (offset > 0)
        {
            _buffer.Remove(0, offset);
        }
    }

    private async Task WorkerAsync()
    {
        bool started = false;
        try
        {
            var reader = _channel.Reader;
            // If the channel closes with nothing queued, the worker ends without calling
            // onStarted.
            string? sentence = await ReadNextAsync(reader);
            if (sentence is null)
            {
                return;
            }

            Task<TtsAudio> synthesis = _coach.SynthesizeSpeechAsync(
                sentence, _progress, _cancellationToken);
            while (sentence is not null)
            {
                TtsAudio audio = await synthesis;
                if (!started)
                {
                    started = true;
                    // onStarted fires once, after the first synthesis finishes and before its
                    // playback begins.
                    _onStarted?.Invoke();
                }
                Task playback = _coach.PlaySpeechAsync(audio, _cancellationToken);
                Task<string?> nextRead = ReadNextAsync(reader);
                Task<TtsAudio>? nextSynthesis = null;
                // If the next piece arrives before playback ends, its synthesis starts during the
                // current playback.
                if (await Task.WhenAny(playback, nextRead) == nextRead)
                {
                    string? next = await nextRead;
                    if (next is not null)
                    {
                        nextSynthesis = _coach.SynthesizeSpeechAsync(
                            next, _progress, _cancellationToken);
                    }
                    // Playback is still awaited before moving on, so pieces play strictly in
                    // order.
                    await playback;
                    sentence = next;
                    // When next is null, the loop exits before this null task is awaited.
                    synthesis = nextSynthesis!;
                    continue;
                }

                // Playback ended first, so the worker waits for the next piece and only then
                // starts its synthesis.
                await playback;
                string? nextFromRead = await nextRead;
                if (nextFromRead is not null)
                {
                    nextSynthesis = _coach.SynthesizeSpeechAsync(
                        nextFromRead, _progress, _cancellationToken);
                }
                sentence = nextFromRead;
                synthesis = nextSynthesis!;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            App.Log("AI STREAM SPEECH", ex);
            _onError?.Invoke(ex.Message);
        }
    }

    /// <summary>
    /// Cancellation surfaces as OperationCanceledException, which the worker handles by ending
    /// quietly.
    /// </summary>
    private async Task<string?> ReadNextAsync(ChannelReader<string> reader)
    {
        try
        {
            return await reader.ReadAsync(_cancellationToken);
        }
        catch (ChannelClosedException)
        {
            // A closed, drained channel is reported as null, meaning end of stream.
            return null;
        }
    }

    /// <summary>
    /// Closes the writer so the worker ends after reading what is queued; it does not cancel the
    /// token.
    /// </summary>
    public void Dispose()
    {
        try
        {
            _channel.Writer.TryComplete();
        }
        catch
        {
        }
    }
}
