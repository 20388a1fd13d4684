/*
 * Holds the user's AI preferences as plain mutable properties with no validation. These cover
 * lookup permission flags, endpoint, key, model and voice settings for the language model, speech
 * synthesis and speech recognition providers, API tokens, data-sharing flags and three hotkey
 * strings. Most base URLs and keys default to an empty string.
 */
namespace dorvonix.Models;

public sealed class AiSettings
{
    /// <summary>
    /// The Allow flags have no initializer, so each lookup starts disabled until set to true.
    /// </summary>
    public bool AllowUexLookup { get; set; }
    public bool AllowScTradeToolsLookup { get; set; }
    public bool AllowLiveWebLookup { get; set; }
    public bool AllowShipWeaponLookup { get; set; }
    public bool AllowShipStatsLookup { get; set; }
    public bool AllowShipComponentLookup { get; set; }
    public string LlmProvider { get; set; } = "openai-compatible";
    public string LlmBaseUrl { get; set; } = "https://api.openai.com/v1";
    public string LlmApiKey { get; set; } = "";
    public string LlmModel { get; set; } = "gpt-4o-mini";
    public string TtsProvider { get; set; } = "kokoro";
    public string TtsBaseUrl { get; set; } = "";
    public string TtsApiKey { get; set; } = "";
    public string TtsModel { get; set; } = "kokoro-fp16";
    public string TtsVoice { get; set; } = "af_heart";
    public string TtsRegion { get; set; } = "westeurope";
    /// <summary>
    /// Speed and volume are unbounded doubles here; 1.0 and 0.9 are only defaults.
    /// </summary>
    public double TtsSpeed { get; set; } = 1.0;
    public double TtsVolume { get; set; } = 0.9;
    public string SttProvider { get; set; } = "whisper";
    public string SttBaseUrl { get; set; } = "";
    public string SttApiKey { get; set; } = "";
    public string SttModel { get; set; } = "ggml-tiny.en";
    public string SttRegion { get; set; } = "westeurope";
    public string SttLanguage { get; set; } = "en-US";
    public string UexApiToken { get; set; } = "";
    public string ScTradeToolsApiToken { get; set; } = "";
    /// <summary>
    /// Unlike the Allow flags, every Share flag and SpeakReplies starts enabled.
    /// </summary>
    public bool ShareTelemetry { get; set; } = true;
    public bool ShareEvents { get; set; } = true;
    public bool SharePlayerHistory { get; set; } = true;
    public bool ShareFlightHistory { get; set; } = true;
    public bool ShareFleet { get; set; } = true;
    public bool SpeakReplies { get; set; } = true;
    /// <summary>
    /// Hotkeys are kept as plus-separated text, and this class does not parse them.
    /// </summary>
    public string PushToTalkKey { get; set; } = "CTRL+ALT+A";
    public string CargoCaptureKey { get; set; } = "CTRL+ALT+C";
    public string CargoOptimizeKey { get; set; } = "CTRL+ALT+R";
}
