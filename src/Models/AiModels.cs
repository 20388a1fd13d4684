using System.Text.Json.Serialization;

namespace dorvonix.Models;

/// <summary>
/// One screenshot captured for an LLM that reads the on-screen game. <paramref name="Label"/> is
/// human-readable ("Full screen", "Data extent") so the AI can refer to individual images by role.
/// </summary>
public sealed record VisionImage(string Label, string MimeType, byte[] Data);

/// <summary>
/// Stable persisted provider ids. Kept here rather than in the service registry so settings
/// parsing and UI can reference ids without depending on provider implementations.
/// </summary>
public static class AiProviderIds
{
    /// <summary>
    /// These strings are persisted in settings, so renaming one breaks saved selections. Chat,
    /// speech and transcription providers share this one id space, so every id must stay unique
    /// across all of them.
    /// </summary>
    public const string OpenAiCompatible = "openai-compatible";
    public const string OpenCode = "opencode";
    public const string OpenCodeGo = "opencode-go";
    public const string OpenRouter = "openrouter";
    public const string Groq = "groq";
    public const string Ollama = "ollama";
    public const string LmStudio = "lmstudio";
    public const string Anthropic = "anthropic";
    public const string Kokoro = "kokoro";
    public const string ElevenLabs = "elevenlabs";
    public const string OpenAiTts = "openai-tts";
    public const string Azure = "azure";
    public const string Windows = "windows";
    public const string Whisper = "whisper";
}
