// Stand-in for KokoroSharp.Core's voice and inference job. A job "infers" silence: 24 kHz float
// samples, all zero, a fixed time per token, shortened or stretched by the speed.
namespace KokoroSharp.Core;

/// <summary>The stand-in has no voice vectors, so a voice carries nothing.</summary>
public sealed class KokoroVoice;

public sealed class KokoroJob
{
    private const int SamplesPerToken = 24_000 * 8 / 100;
    private readonly int[] _tokens;
    private readonly float _speed;
    private readonly Action<float[]> _onComplete;

    private KokoroJob(int[] tokens, float speed, Action<float[]> onComplete)
        => (_tokens, _speed, _onComplete) = (tokens, speed, onComplete);

    public static KokoroJob Create(int[] tokens, KokoroVoice voice, float speed, Action<float[]> onComplete)
        => new(tokens, speed, onComplete);

    internal void Run() => _onComplete(new float[(int)(_tokens.Length * SamplesPerToken / _speed)]);
}
