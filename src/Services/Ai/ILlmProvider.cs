using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using dorvonix.Models;

namespace dorvonix.Services.Ai;

/// <summary>
/// The small seam the AI subsystem is coded against. Every provider—the OpenAI-compatible
/// family, Anthropic, Ollama, or an in-house one—implements this and nothing else, so the rest
/// of the app never learns which model or vendor is answering. <paramref name="userPrompt"/> is
/// expected to already have any untrusted content wrapped (<see cref="PromptGuard"/>); providers
/// must not interpolate untrusted strings into anything other than the user message body.
/// </summary>
public interface ILlmProvider
{
    /// <summary>
    /// Sends one single-turn system+user request and returns the assistant's text. Streaming is
    /// deliberately out of scope; criteria re-evaluation is a tiny structured judgement where
    /// the extra complexity has no payoff.
    /// </summary>
    Task<string> CompleteAsync(
        string systemPrompt, string userPrompt, CancellationToken cancellationToken);
}

/// <summary>
/// OPTIONAL capability: a provider that can exchange one image alongside its text prompt. Reading
/// roster entries off the game screen is the only feature that needs it, and every OTHER feature
/// (briefings, report drafting, transcription, evaluation) is text-only, so this is deliberately
/// a separate interface rather than a parameter threaded through all of them. Callers must check
/// the concrete type before calling—never assume every provider can see.
/// </summary>
public interface IVisionLlmProvider : ILlmProvider
{
    /// <summary>
    /// Takes a list so several screenshots can go in one request, each one referable by its
    /// VisionImage.Label. maxTokens is an output token budget that defaults to 1800 when omitted.
    /// It follows the cancellation token because optional parameters must come last. Callers must
    /// confirm a provider implements this interface before calling it.
    /// </summary>
    Task<string> CompleteWithImagesAsync(
        string systemPrompt,
        string userPrompt,
        IReadOnlyList<VisionImage> images,
        CancellationToken cancellationToken,
        int maxTokens = 1800);
}

/// <summary>
/// OPTIONAL capability for providers that can deliver partial output. Structured provider calls
/// deliberately do not use this: evaluator/event/vision responses must be complete and validated
/// before adjustments are applied.
/// </summary>
public interface IStreamingLlmProvider
{
    /// <summary>
    /// Yields text increments during generation. Cancellation is the only early-stop mechanism.
    /// Mid-stream failures are surfaced by throwing from the iterator—providers may retain any
    /// partial increments already yielded without changing the public contract.
    /// </summary>
    IAsyncEnumerable<string> StreamAsync(
        string systemPrompt, string userPrompt, CancellationToken cancellationToken);
}
