/*
 * Backs the AI assistant screen and its flight HUD. It holds provider settings that are loaded
 * from the settings store and saved back on every edit, and it exposes commands that test each
 * provider and lookup service. Typed or spoken questions go through the coach service, and the
 * reply streams into the chat log, the HUD text and an optional speech queue. One operation token
 * source is cancelled and replaced at the start of each test, question or voice capture, and the
 * IsBusy and IsRecording flags gate most commands. A 25 ms dispatcher timer fades the HUD in,
 * types the reply out, holds it and fades it out. Telemetry and combat events go into a flight
 * history service whose counts feed a status line.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using dorvonix.Models;
using dorvonix.Services.Ai;

namespace dorvonix;

/// <summary>
/// Setters below use the bool returned by Set to decide whether to raise dependent properties and
/// re-run the HUD lifecycle, so dependents react only to real changes.
/// </summary>
public sealed class AiViewModel : VoipObservable, IDisposable
{
    /// <summary>
    /// Time a fully typed reply stays on screen after all activity has stopped, before the fade-out
    /// begins.
    /// </summary>
    private static readonly TimeSpan HudHoldDuration = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Length of the cubic ease-out fade-in, about 14 ticks of the 25 ms animation timer.
    /// </summary>
    private static readonly TimeSpan HudFadeInDuration = TimeSpan.FromMilliseconds(340);
    /// <summary>
    /// Length of the quadratic fade-out, 72 ticks of the 25 ms animation timer.
    /// </summary>
    private static readonly TimeSpan HudFadeOutDuration = TimeSpan.FromMilliseconds(1800);
    /// <summary>
    /// The lookup services are created here and handed to the coach, so the test commands exercise
    /// the same instances the coach queries. _operationCts is the token for the current test,
    /// question or voice capture. _speechCts covers spoken-reply playback, so the reply can be
    /// cancelled separately from the request. The HUD timestamps use DateTime.MinValue to mean "not
    /// started", and every check in the animation code relies on that.
    /// </summary>
    private readonly AiSettings _settings; private readonly AiCoachService _coach; private readonly StarCitizenKnowledgeService _knowledge; private readonly UexPriceService _uex = new(); private readonly UexItemService _uexItems = new(); private readonly UexVehiclePriceService _uexVehicles = new(); private readonly ScTradeToolsService _scTradeTools = new(); private readonly ShipWeaponService _shipWeapons = new(); private readonly ShipStatsService _shipStats = new(); private readonly ShipComponentService _shipComponents = new(); private readonly Func<AiMicSettings> _micSettings; private CancellationTokenSource? _operationCts, _speechCts; private AiVoiceCapture? _activeCapture; private bool _isBusy, _isRecording, _isStreaming, _prewarmed; private double _hudOpacity; private readonly System.Windows.Threading.DispatcherTimer _hudAnimTimer; private string _hudText = "", _hudDisplayText = ""; private double _hudSlideY = 8.0; private DateTime _hudHoldStartUtc = DateTime.MinValue, _hudFadeInStartUtc = DateTime.MinValue, _hudFadeOutStartUtc = DateTime.MinValue; private CancellationTokenSource? _hudPreviewCts;
    /// <summary>
    /// Status texts start as NOT TESTED, which StatusBrush shows in green because it contains none
    /// of its red or amber words. The default hotkey texts match the fallbacks used in the
    /// constructor and in the key setters.
    /// </summary>
    private string _questionInput = "", _lastAnswer = "", _transcript = "", _aiStatusText = "READY // CONFIGURE PROVIDERS AND ASK", _llmStatusText = "NOT TESTED", _ttsStatusText = "NOT TESTED", _sttStatusText = "NOT TESTED", _uexStatusText = "NOT TESTED", _scTradeToolsStatusText = "NOT TESTED", _shipWeaponStatusText = "NOT TESTED", _shipStatsStatusText = "NOT TESTED", _shipComponentStatusText = "NOT TESTED", _modelProgressText = "", _pushToTalkKeyText = "CTRL+ALT+A", _cargoCaptureKeyText = "CTRL+ALT+C", _cargoOptimizeKeyText = "CTRL+ALT+R", _selectedLlmProviderId = "", _selectedTtsProviderId = "", _selectedSttProviderId = ""; private double _modelProgress; private bool _isModelDownloading;
    /// <summary>
    /// Used only by SpeakAnnouncement, so a new announcement cancels the previous one without
    /// touching a question or its spoken reply.
    /// </summary>
    private CargoRouteViewModel? _cargoRoute; private CancellationTokenSource? _announcementCts;
    /// <summary>
    /// None of these events carries data. The three hotkey events are raised by the matching
    /// Set...KeyCommand actions. KeysCleared fires after ClearKeys has blanked and saved every
    /// secret.
    /// </summary>
    public event Action? KeysCleared; public event Action? PushToTalkKeyEditRequested; public event Action? CargoCaptureKeyEditRequested; public event Action? CargoOptimizeKeyEditRequested;
    public AiSettings Settings => _settings;
    /// <summary>
    /// Null until AttachCargoRoute is called.
    /// </summary>
    public CargoRouteViewModel? CargoRoute { get => _cargoRoute; private set => Set(ref _cargoRoute, value); }
    /// <summary>
    /// AddChat caps this log at 40 entries and removes the oldest first.
    /// </summary>
    public ObservableCollection<AiChatEntry> ChatLog { get; } = [];
    public AiViewModel(Func<AiContextSnapshot> contextProvider, Func<AiMicSettings> micSettings)
    {
        // Settings are loaded first because the coach, the selected provider ids and the hotkey
        // texts below all read from them.
        _settings = AiSettingsStore.Load(); _knowledge = new StarCitizenKnowledgeService(); _coach = new AiCoachService(_settings, contextProvider, _knowledge, _uex, _uexItems, _shipWeapons, _shipStats, _shipComponents, _uexVehicles, _scTradeTools); _micSettings = micSettings;
        // A blank stored hotkey falls back to the same default the key setters use. For example,
        // an empty PushToTalkKey shows CTRL+ALT+A.
        _selectedLlmProviderId = _settings.LlmProvider; _selectedTtsProviderId = _settings.TtsProvider; _selectedSttProviderId = _settings.SttProvider; _pushToTalkKeyText = string.IsNullOrWhiteSpace(_settings.PushToTalkKey) ? "CTRL+ALT+A" : _settings.PushToTalkKey; _cargoCaptureKeyText = string.IsNullOrWhiteSpace(_settings.CargoCaptureKey) ? "CTRL+ALT+C" : _settings.CargoCaptureKey; _cargoOptimizeKeyText = string.IsNullOrWhiteSpace(_settings.CargoOptimizeKey) ? "CTRL+ALT+R" : _settings.CargoOptimizeKey;
        LlmProviders = AiProviderCatalog.LlmProviders; TtsProviders = AiProviderCatalog.TtsProviders; SttProviders = AiProviderCatalog.SttProviders;
        // Each test, ask and voice predicate combines the busy and recording flags with the
        // relevant configuration check, and RefreshCommands re-queries them whenever either flag
        // or the settings change. VoiceCommand stays enabled while recording so the same button
        // can stop the capture. The three ship lookup tests need no token, so they check only busy
        // and recording.
        TestLlmCommand = new(TestLlmAsync, () => !IsBusy && !IsRecording && IsLlmConfigured); TestTtsCommand = new(TestTtsAsync, () => !IsBusy && !IsRecording && IsTtsConfigured); TestSttCommand = new(TestSttAsync, () => !IsBusy && !IsRecording && IsSttConfigured); AskCommand = new(AskAsync, () => !IsBusy && !IsRecording && IsLlmConfigured && QuestionInput.Trim().Length > 0); VoiceCommand = new(ToggleVoiceAsync, () => IsRecording || (!IsBusy && IsLlmConfigured && IsSttConfigured)); CancelCommand = new(Cancel); ClearHistoryCommand = new(() => ChatLog.Clear()); ClearFlightHistoryCommand = new(() => { _history.Clear(); Raise(nameof(FlightHistoryStatusText)); }); ClearKeysCommand = new(ClearKeys); SetPushToTalkKeyCommand = new(() => PushToTalkKeyEditRequested?.Invoke()); SetCargoCaptureKeyCommand = new(() => CargoCaptureKeyEditRequested?.Invoke()); SetCargoOptimizeKeyCommand = new(() => CargoOptimizeKeyEditRequested?.Invoke()); ReloadKnowledgeCommand = new(() => { _knowledge.Reload(); Raise(nameof(KnowledgePackText)); Raise(nameof(KnowledgeStatusText)); }); TestUexCommand = new(TestUexAsync, () => !IsBusy && !IsRecording && IsUexConfigured); TestUexItemCommand = new(TestUexItemAsync, () => !IsBusy && !IsRecording && IsUexConfigured); TestUexVehicleCommand = new(TestUexVehicleAsync, () => !IsBusy && !IsRecording && IsUexConfigured); TestScTradeToolsCommand = new(TestScTradeToolsAsync, () => !IsBusy && !IsRecording && IsScTradeToolsConfigured); PreviewHudCommand = new(PreviewHud); TestShipWeaponCommand = new(TestShipWeaponAsync, () => !IsBusy && !IsRecording); TestShipStatsCommand = new(TestShipStatsAsync, () => !IsBusy && !IsRecording); TestShipComponentCommand = new(TestShipComponentAsync, () => !IsBusy && !IsRecording); RefreshConfigurationText();
        // Render priority with a 25 ms interval gives about 40 animation steps a second. The timer
        // starts stopped and is started only by UpdateHudAnimLifecycle.
        _hudAnimTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(25) };
        _hudAnimTimer.Tick += OnHudAnimTick;
    }
    public IReadOnlyList<AiProviderOption> LlmProviders { get; }
    public IReadOnlyList<AiProviderOption> TtsProviders { get; }
    public IReadOnlyList<AiProviderOption> SttProviders { get; }
    public void AttachCargoRoute(CargoRouteViewModel cargoRoute) => CargoRoute = cargoRoute;
    /// <summary>
    /// Speaks a one-off announcement on a background task without blocking the caller. Without the
    /// fallback flag, the announcement is dropped unless spoken replies are on and TTS is
    /// configured. With the flag, it always proceeds and may fall back to the built-in Windows
    /// voice.
    /// </summary>
    public void SpeakAnnouncement(string text, bool allowWindowsFallback = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        if (!allowWindowsFallback && (!_settings.SpeakReplies || !IsTtsConfigured)) return;
        // Only one announcement plays at a time: the previous token is cancelled and disposed
        // before it is replaced.
        _announcementCts?.Cancel(); _announcementCts?.Dispose();
        var cts = new CancellationTokenSource(); _announcementCts = cts; var token = cts.Token;
        _ = Task.Run(async () =>
        {
            // A configured provider speaks through the coach and returns, and cancellation ends
            // quietly. A provider error is logged; the code goes on to the Windows voice below
            // only when the fallback is allowed.
            try { if (IsTtsConfigured) { await _coach.SpeakAsync(text, null, token); return; } }
            catch (OperationCanceledException) { return; }
            catch (Exception exception) { App.Log("CARGO TTS", exception); if (!allowWindowsFallback) return; }
            // Reached when TTS is not configured or its provider failed. A cancelled announcement
            // skips the fallback.
            if (!allowWindowsFallback || token.IsCancellationRequested) return;
            try
            {
                var fallback = new WindowsTtsProvider();
                // Synthesizes with the saved TTS speed and plays the audio through the coach's own
                // playback path.
                var audio = await fallback.SynthesizeAsync(text, "", "", _settings.TtsSpeed, null, token);
                await _coach.PlaySpeechAsync(audio, token);
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) { App.Log("CARGO TTS FALLBACK", exception); }
        }, token);
    }
    /// <summary>
    /// The CanExecute predicates for these async commands are set in the constructor.
    /// </summary>
    public AsyncRelayCommand TestLlmCommand { get; } public AsyncRelayCommand TestTtsCommand { get; } public AsyncRelayCommand TestSttCommand { get; } public AsyncRelayCommand AskCommand { get; } public AsyncRelayCommand VoiceCommand { get; }
    public RelayCommand CancelCommand { get; } public RelayCommand ClearHistoryCommand { get; } public RelayCommand ClearFlightHistoryCommand { get; } public RelayCommand ClearKeysCommand { get; } public RelayCommand SetPushToTalkKeyCommand { get; } public RelayCommand SetCargoCaptureKeyCommand { get; } public RelayCommand SetCargoOptimizeKeyCommand { get; } public RelayCommand ReloadKnowledgeCommand { get; }
    public AsyncRelayCommand TestUexCommand { get; } public AsyncRelayCommand TestUexItemCommand { get; } public AsyncRelayCommand TestUexVehicleCommand { get; } public AsyncRelayCommand TestScTradeToolsCommand { get; } public AsyncRelayCommand TestShipWeaponCommand { get; } public AsyncRelayCommand TestShipStatsCommand { get; } public AsyncRelayCommand TestShipComponentCommand { get; }
    public RelayCommand PreviewHudCommand { get; }
    /// <summary>
    /// The getter finds the current id with First, which throws if the id is not in LlmProviders.
    /// Picking a different provider overwrites the base URL and model with that provider's preset
    /// and saves. Re-selecting the same provider, or passing null, does nothing, so hand-edited
    /// values survive. API keys are never reset here.
    /// </summary>
    public AiProviderOption SelectedLlmProvider { get => LlmProviders.First(provider => provider.Id == _selectedLlmProviderId); set { if (value is null || _selectedLlmProviderId == value.Id) return; _selectedLlmProviderId = value.Id; var preset = AiProviderCatalog.Llm(value.Id); _settings.LlmProvider = value.Id; _settings.LlmBaseUrl = preset.BaseUrl; _settings.LlmModel = preset.Model; SaveSettings(); Raise(nameof(LlmBaseUrl)); Raise(nameof(LlmModel)); } }
    /// <summary>
    /// Same pattern for TTS. The preset also replaces the voice and region.
    /// </summary>
    public AiProviderOption SelectedTtsProvider { get => TtsProviders.First(provider => provider.Id == _selectedTtsProviderId); set { if (value is null || _selectedTtsProviderId == value.Id) return; _selectedTtsProviderId = value.Id; var preset = AiProviderCatalog.Tts(value.Id); _settings.TtsProvider = value.Id; _settings.TtsBaseUrl = preset.BaseUrl; _settings.TtsModel = preset.Model; _settings.TtsVoice = preset.Voice; _settings.TtsRegion = preset.Region; SaveSettings(); Raise(nameof(TtsBaseUrl)); Raise(nameof(TtsModel)); Raise(nameof(TtsVoice)); Raise(nameof(TtsRegion)); } }
    /// <summary>
    /// Same pattern for speech-to-text. The preset also replaces the region and language.
    /// </summary>
    public AiProviderOption SelectedSttProvider { get => SttProviders.First(provider => provider.Id == _selectedSttProviderId); set { if (value is null || _selectedSttProviderId == value.Id) return; _selectedSttProviderId = value.Id; var preset = AiProviderCatalog.Stt(value.Id); _settings.SttProvider = value.Id; _settings.SttBaseUrl = preset.BaseUrl; _settings.SttModel = preset.Model; _settings.SttRegion = preset.Region; _settings.SttLanguage = preset.Language; SaveSettings(); Raise(nameof(SttBaseUrl)); Raise(nameof(SttModel)); Raise(nameof(SttRegion)); Raise(nameof(SttLanguage)); } }
    /// <summary>
    /// Text edits are saved on every change, and null is stored as an empty string. SaveSettings
    /// re-raises these properties through RefreshConfigurationText, which is how the change
    /// notification reaches the view.
    /// </summary>
    public string LlmBaseUrl { get => _settings.LlmBaseUrl; set => UpdateText(value, text => _settings.LlmBaseUrl = text); } public string LlmModel { get => _settings.LlmModel; set => UpdateText(value, text => _settings.LlmModel = text); }
    public string TtsBaseUrl { get => _settings.TtsBaseUrl; set => UpdateText(value, text => _settings.TtsBaseUrl = text); } public string TtsModel { get => _settings.TtsModel; set => UpdateText(value, text => _settings.TtsModel = text); } public string TtsVoice { get => _settings.TtsVoice; set => UpdateText(value, text => _settings.TtsVoice = text); } public string TtsRegion { get => _settings.TtsRegion; set => UpdateText(value, text => _settings.TtsRegion = text); }
    public string SttBaseUrl { get => _settings.SttBaseUrl; set => UpdateText(value, text => _settings.SttBaseUrl = text); } public string SttModel { get => _settings.SttModel; set => UpdateText(value, text => _settings.SttModel = text); } public string SttRegion { get => _settings.SttRegion; set => UpdateText(value, text => _settings.SttRegion = text); } public string SttLanguage { get => _settings.SttLanguage; set => UpdateText(value, text => _settings.SttLanguage = text); }
    /// <summary>
    /// Clamped to 0.6–1.6, so setting 2.0 stores 1.6. A value that is unchanged after clamping
    /// skips the save.
    /// </summary>
    public double TtsSpeed { get => _settings.TtsSpeed; set { var next = Math.Clamp(value, .6, 1.6); if (_settings.TtsSpeed == next) return; _settings.TtsSpeed = next; SaveSettings(); Raise(nameof(TtsSpeed)); } }
    /// <summary>
    /// Clamped to 0–1. As with speed, an unchanged value is not saved.
    /// </summary>
    public double TtsVolume { get => _settings.TtsVolume; set { var next = Math.Clamp(value, 0, 1); if (_settings.TtsVolume == next) return; _settings.TtsVolume = next; SaveSettings(); Raise(nameof(TtsVolume)); } }
    /// <summary>
    /// Each toggle writes and saves immediately. Unlike the two sliders, there is no
    /// unchanged-value check, so setting the same value still saves.
    /// </summary>
    public bool ShareTelemetry { get => _settings.ShareTelemetry; set => UpdateBool(value, flag => _settings.ShareTelemetry = flag); } public bool ShareEvents { get => _settings.ShareEvents; set => UpdateBool(value, flag => _settings.ShareEvents = flag); } public bool SharePlayerHistory { get => _settings.SharePlayerHistory; set => UpdateBool(value, flag => _settings.SharePlayerHistory = flag); } public bool ShareFlightHistory { get => _settings.ShareFlightHistory; set => UpdateBool(value, flag => _settings.ShareFlightHistory = flag); } public bool ShareFleet { get => _settings.ShareFleet; set => UpdateBool(value, flag => _settings.ShareFleet = flag); } public bool SpeakReplies { get => _settings.SpeakReplies; set => UpdateBool(value, flag => _settings.SpeakReplies = flag); } public bool AllowLiveWebLookup { get => _settings.AllowLiveWebLookup; set => UpdateBool(value, flag => _settings.AllowLiveWebLookup = flag); } public bool AllowShipWeaponLookup { get => _settings.AllowShipWeaponLookup; set => UpdateBool(value, flag => _settings.AllowShipWeaponLookup = flag); } public bool AllowShipStatsLookup { get => _settings.AllowShipStatsLookup; set => UpdateBool(value, flag => _settings.AllowShipStatsLookup = flag); } public bool AllowShipComponentLookup { get => _settings.AllowShipComponentLookup; set => UpdateBool(value, flag => _settings.AllowShipComponentLookup = flag); } public bool AllowUexLookup { get => _settings.AllowUexLookup; set => UpdateBool(value, flag => _settings.AllowUexLookup = flag); } public bool AllowScTradeToolsLookup { get => _settings.AllowScTradeToolsLookup; set => UpdateBool(value, flag => _settings.AllowScTradeToolsLookup = flag); }
    /// <summary>
    /// Configured only means a non-blank token. Nothing is checked against the service until a test
    /// command runs.
    /// </summary>
    public bool IsUexConfigured => !string.IsNullOrWhiteSpace(_settings.UexApiToken);
    public string UexConfigurationText => IsUexConfigured ? "UEX TOKEN READY" : "UEX API TOKEN REQUIRED";
    public bool IsScTradeToolsConfigured => !string.IsNullOrWhiteSpace(_settings.ScTradeToolsApiToken);
    public string KnowledgePackText => _knowledge.PackLabel;
    /// <summary>
    /// Depends on whether the knowledge service loaded its local pack. ReloadKnowledgeCommand
    /// raises this after a reload.
    /// </summary>
    public string KnowledgeStatusText => _knowledge.PackLoaded ? "LOCAL PACK READY // LIVE LOOKUP OPTIONAL" : "LOCAL PACK MISSING // ENABLE LIVE LOOKUP OR RESTORE THE PACK";
    /// <summary>
    /// AskCommand needs the trimmed question to be non-empty, so its CanExecute is re-queried on
    /// every change.
    /// </summary>
    public string QuestionInput { get => _questionInput; set { if (Set(ref _questionInput, value)) AskCommand.RaiseCanExecuteChanged(); } }
    public string LastAnswer { get => _lastAnswer; private set => Set(ref _lastAnswer, value); }
    public string Transcript { get => _transcript; private set => Set(ref _transcript, value); }
    public string AiStatusText { get => _aiStatusText; private set => Set(ref _aiStatusText, value); }
    /// <summary>
    /// Each provider status raises its brush when the text changes, because StatusBrush derives the
    /// colour from the wording.
    /// </summary>
    public string LlmStatusText { get => _llmStatusText; private set { if (Set(ref _llmStatusText, value)) Raise(nameof(LlmStatusBrush)); } }
    public string TtsStatusText { get => _ttsStatusText; private set { if (Set(ref _ttsStatusText, value)) Raise(nameof(TtsStatusBrush)); } }
    public string SttStatusText { get => _sttStatusText; private set { if (Set(ref _sttStatusText, value)) Raise(nameof(SttStatusBrush)); } }
    public string UexStatusText { get => _uexStatusText; private set { if (Set(ref _uexStatusText, value)) Raise(nameof(UexStatusBrush)); } }
    public string ScTradeToolsStatusText { get => _scTradeToolsStatusText; private set { if (Set(ref _scTradeToolsStatusText, value)) Raise(nameof(ScTradeToolsStatusBrush)); } }
    public string ShipWeaponStatusText { get => _shipWeaponStatusText; private set { if (Set(ref _shipWeaponStatusText, value)) Raise(nameof(ShipWeaponStatusBrush)); } }
    public string ShipStatsStatusText { get => _shipStatsStatusText; private set { if (Set(ref _shipStatsStatusText, value)) Raise(nameof(ShipStatsStatusBrush)); } }
    public string ShipComponentStatusText { get => _shipComponentStatusText; private set { if (Set(ref _shipComponentStatusText, value)) Raise(nameof(ShipComponentStatusBrush)); } }
    public Brush LlmStatusBrush => StatusBrush(LlmStatusText);
    public Brush TtsStatusBrush => StatusBrush(TtsStatusText);
    public Brush SttStatusBrush => StatusBrush(SttStatusText);
    public Brush UexStatusBrush => StatusBrush(UexStatusText);
    public Brush ScTradeToolsStatusBrush => StatusBrush(ScTradeToolsStatusText);
    public Brush ShipWeaponStatusBrush => StatusBrush(ShipWeaponStatusText);
    public Brush ShipStatsStatusBrush => StatusBrush(ShipStatsStatusText);
    public Brush ShipComponentStatusBrush => StatusBrush(ShipComponentStatusText);
    public Brush AiStatusBrush => StatusBrush(AiStatusText);
    public string ModelProgressText { get => _modelProgressText; private set => Set(ref _modelProgressText, value); }
    /// <summary>
    /// A fraction from 0 to 1, as reported through Progress().
    /// </summary>
    public double ModelProgress { get => _modelProgress; private set => Set(ref _modelProgress, value); }
    public bool IsModelDownloading { get => _isModelDownloading; private set => Set(ref _isModelDownloading, value); }
    /// <summary>
    /// Changing busy re-evaluates the commands, the thinking and HUD flags, and the HUD animation
    /// state.
    /// </summary>
    public bool IsBusy { get => _isBusy; private set { if (Set(ref _isBusy, value)) { RefreshCommands(); Raise(nameof(IsAiThinking)); Raise(nameof(HudActive)); Raise(nameof(HudStatusText)); UpdateHudAnimLifecycle(); } } }
    /// <summary>
    /// Recording also switches the voice button caption between start and stop.
    /// </summary>
    public bool IsRecording { get => _isRecording; private set { if (Set(ref _isRecording, value)) { Raise(nameof(VoiceButtonText)); RefreshCommands(); Raise(nameof(IsAiThinking)); Raise(nameof(HudActive)); Raise(nameof(HudStatusText)); UpdateHudAnimLifecycle(); } } }
    /// <summary>
    /// Streaming also controls the typing cursor.
    /// </summary>
    public bool IsStreaming { get => _isStreaming; private set { if (Set(ref _isStreaming, value)) { Raise(nameof(IsAiThinking)); Raise(nameof(HudActive)); Raise(nameof(HudStatusText)); Raise(nameof(IsHudCursorVisible)); UpdateHudAnimLifecycle(); } } }
    /// <summary>
    /// Busy also covers transcription and provider tests, so the HUD reads THINKING during those as
    /// well. The first reply delta sets IsStreaming, which ends this state.
    /// </summary>
    public bool IsAiThinking => IsBusy && !IsStreaming;
    /// <summary>
    /// Null becomes empty. The text already typed out is kept only when the new text extends it.
    /// For example, if "Hello" is shown and the new text is "Hello there", typing continues. If the
    /// new text is "Help me", or is shorter, the display resets to empty and typing starts over.
    /// </summary>
    public string HudText { get => _hudText; private set { var next = value ?? ""; if (!Set(ref _hudText, next)) return; if (next.Length == 0) HudDisplayText = ""; else if (_hudDisplayText.Length > next.Length || !next.StartsWith(_hudDisplayText, StringComparison.Ordinal)) HudDisplayText = ""; Raise(nameof(HudActive)); Raise(nameof(HudStatusText)); Raise(nameof(IsHudCursorVisible)); UpdateHudAnimLifecycle(); } }
    public string HudDisplayText { get => _hudDisplayText; private set { if (!Set(ref _hudDisplayText, value)) return; Raise(nameof(HasHudDisplayText)); Raise(nameof(IsHudCursorVisible)); } }
    public bool HasHudDisplayText => !string.IsNullOrEmpty(_hudDisplayText);
    /// <summary>
    /// The cursor shows while a reply streams or while typed characters still lag behind the full
    /// text.
    /// </summary>
    public bool IsHudCursorVisible => IsStreaming || (_hudText.Length > 0 && _hudDisplayText.Length < _hudText.Length);
    /// <summary>
    /// Animated between 0 (hidden) and 1 by the fade-in and fade-out.
    /// </summary>
    public double HudOpacity { get => _hudOpacity; private set => Set(ref _hudOpacity, value); }
    /// <summary>
    /// Vertical offset: 8 when hidden, 0 at rest, drifting down to -4 during the fade-out.
    /// </summary>
    public double HudSlideY { get => _hudSlideY; private set => Set(ref _hudSlideY, value); }
    /// <summary>
    /// True while any activity runs or any non-blank text remains, including during its hold and
    /// fade-out.
    /// </summary>
    public bool HudActive => IsRecording || IsAiThinking || IsStreaming || !string.IsNullOrWhiteSpace(HudText);

    /// <summary>
    /// Chooses one of three HUD states from the flags and text. The active state covers recording,
    /// thinking, streaming, or text still being typed. The idle state means fully typed text is
    /// waiting out its hold. The hidden state means there is no text at all.
    /// </summary>
    private void UpdateHudAnimLifecycle()
    {
        var now = DateTime.UtcNow;
        // An active state clears any hold or fade-out so the HUD stays up.
        if (IsRecording || IsAiThinking || IsStreaming || (_hudText.Length > 0 && _hudDisplayText.Length < _hudText.Length))
        {
            _hudHoldStartUtc = DateTime.MinValue;
            _hudFadeOutStartUtc = DateTime.MinValue;
            // An existing fade-in is not restarted, so the many calls made while streaming do not
            // jump the opacity back.
            if (_hudOpacity < 0.99 && _hudFadeInStartUtc == DateTime.MinValue)
                _hudFadeInStartUtc = now;
            if (!_hudAnimTimer.IsEnabled)
                _hudAnimTimer.Start();
        }
        else if (!string.IsNullOrWhiteSpace(_hudText))
        {
            // The 30 s hold clock starts only once and is not restarted by later calls.
            if (_hudHoldStartUtc == DateTime.MinValue) _hudHoldStartUtc = now;
            // No fade-in starts while a fade-out is under way, so two easing curves never compete
            // for the opacity.
            if (_hudOpacity < 0.99 && _hudFadeInStartUtc == DateTime.MinValue && _hudFadeOutStartUtc == DateTime.MinValue)
                _hudFadeInStartUtc = now;
            if (!_hudAnimTimer.IsEnabled)
                _hudAnimTimer.Start();
        }
        else
        {
            // No text: everything resets to the hidden position and the timer stops until the next
            // activity.
            _hudHoldStartUtc = DateTime.MinValue;
            _hudFadeInStartUtc = DateTime.MinValue;
            _hudFadeOutStartUtc = DateTime.MinValue;
            HudOpacity = 0;
            HudSlideY = 8;
            _hudAnimTimer.Stop();
        }
    }

    /// <summary>
    /// Each 25 ms tick works in order. It advances any fade-in, then types more characters. Only
    /// when typing is done and nothing is active does it run the hold and the fade-out. The typing
    /// step returns early, so the hold clock cannot start while characters are still appearing.
    /// </summary>
    private void OnHudAnimTick(object? sender, EventArgs e)
    {
        var now = DateTime.UtcNow;

        // Fade-In for opacity and slide up
        if (_hudFadeInStartUtc != DateTime.MinValue)
        {
            // t runs from 0 to 1 over 340 ms. For example, at 170 ms t is 0.5, so opacity is 1 −
            // 0.5³ = 0.875 and the slide is 8 × 0.125 = 1.
            var t = Math.Clamp((now - _hudFadeInStartUtc).TotalMilliseconds / HudFadeInDuration.TotalMilliseconds, 0, 1);
            var easeOut = 1.0 - Math.Pow(1.0 - t, 3.0); // cubic ease-out
            HudOpacity = easeOut;
            HudSlideY = 8.0 * (1.0 - easeOut);
            // Snapping to exact end values avoids leaving a fraction short of fully shown.
            if (t >= 1.0)
            {
                _hudFadeInStartUtc = DateTime.MinValue;
                HudOpacity = 1.0;
                HudSlideY = 0.0;
            }
        }

        // Fast typewriter response on UI
        if (_hudDisplayText.Length < _hudText.Length)
        {
            var backlog = _hudText.Length - _hudDisplayText.Length;
            // Typing speed scales with the backlog. More than 60 characters behind adds 5 per
            // tick, 25–60 adds 3, and fewer adds 2. A 100-character reply takes 8 ticks to reach
            // 60, 12 more to reach 24 and 12 more to finish: 32 ticks, about 0.8 s.
            int charsToAdd = backlog > 60 ? 5 : (backlog > 24 ? 3 : 2);
            var nextLen = Math.Min(_hudText.Length, _hudDisplayText.Length + charsToAdd);
            HudDisplayText = _hudText.Substring(0, nextLen);
            // Typing keeps the hold and fade-out clocks cleared, so text that grows after a hold
            // began still gets a full hold.
            _hudHoldStartUtc = DateTime.MinValue;
            _hudFadeOutStartUtc = DateTime.MinValue;
            return;
        }

        // Fully displayed. Now handle hold timer and fade-out if idle.
        if (IsRecording || IsAiThinking || IsStreaming)
            return;

        if (!string.IsNullOrWhiteSpace(_hudText))
        {
            if (_hudHoldStartUtc == DateTime.MinValue)
                _hudHoldStartUtc = now;

            // Holds the full 30 s before any fade-out starts.
            if (now - _hudHoldStartUtc < HudHoldDuration)
                return;

            if (_hudFadeOutStartUtc == DateTime.MinValue)
                _hudFadeOutStartUtc = now;

            // For example, 900 ms into the 1.8 s fade-out, t is 0.5, so opacity is 1 − 0.25 = 0.75
            // and the slide is -2.
            var t = Math.Clamp((now - _hudFadeOutStartUtc).TotalMilliseconds / HudFadeOutDuration.TotalMilliseconds, 0, 1);
            var easeIn = 1.0 - Math.Pow(t, 2.0); // quadratic ease-in
            HudOpacity = easeIn;
            HudSlideY = -4.0 * t; // gentle upward drift while fading out
            if (t >= 1.0)
            {
                _hudHoldStartUtc = DateTime.MinValue;
                _hudFadeOutStartUtc = DateTime.MinValue;
                _hudFadeInStartUtc = DateTime.MinValue;
                HudOpacity = 0;
                HudSlideY = 8;
                _hudAnimTimer.Stop();
                // Clearing the text last re-enters UpdateHudAnimLifecycle through the setter,
                // which finds no text and confirms the hidden state.
                HudText = "";
            }
        }
        else
        {
            // Text that is only whitespace never holds or fades; the timer just stops.
            _hudAnimTimer.Stop();
        }
    }

    /// <summary>
    /// Ignored while a real request or capture runs. A second preview cancels the first.
    /// </summary>
    public void PreviewHud()
    {
        if (IsBusy || IsRecording)
            return;
        _hudPreviewCts?.Cancel();
        _hudPreviewCts = new CancellationTokenSource();
        _ = RunHudPreviewAsync(_hudPreviewCts.Token);
    }

    /// <summary>
    /// Acts out the states of a voice question by setting the same flags a real request sets, so
    /// the HUD animation runs its normal path. It shows 1.5 s of listening and 1.2 s of thinking,
    /// then appends three chunks 380 ms apart while streaming.
    /// </summary>
    private async Task RunHudPreviewAsync(CancellationToken cancellationToken)
    {
        try
        {
            HudText = "";
            IsStreaming = false;
            IsRecording = true;
            await Task.Delay(1500, cancellationToken);

            IsRecording = false;
            IsBusy = true;
            await Task.Delay(1200, cancellationToken);

            IsBusy = false;
            IsStreaming = true;
            string[] chunks = ["SHIP AI HUD ONLINE. ", "This is a preview of the flight HUD. ", "Hold AI push to talk to ask a question."];
            foreach (var chunk in chunks)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each append extends the text, so the typed-out part is kept and typing continues
                // rather than restarting.
                HudText += chunk;
                await Task.Delay(380, cancellationToken);
            }
            IsStreaming = false;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Clears all three flags however the preview ends, including when a real request
            // cancels it.
            IsRecording = false;
            IsBusy = false;
            IsStreaming = false;
        }
    }
    /// <summary>
    /// Checked in priority order: listening beats thinking, which beats responding. STANDBY means
    /// there is no text, and READY means a finished reply is still shown.
    /// </summary>
    public string HudStatusText => IsRecording ? "LISTENING" : IsAiThinking ? "THINKING" : IsStreaming ? "RESPONDING" : string.IsNullOrWhiteSpace(HudText) ? "STANDBY" : "READY";
    public string VoiceButtonText => IsRecording ? "STOP // TRANSCRIBE" : "VOICE QUERY";
    /// <summary>
    /// Blank resets to the default. Otherwise the value is trimmed and upper-cased, so "
    /// ctrl+shift+f " becomes "CTRL+SHIFT+F". A value equal ignoring case is a no-op. The store is
    /// saved directly rather than through SaveSettings, so commands and configuration texts are not
    /// refreshed.
    /// </summary>
    public string PushToTalkKeyText { get => _pushToTalkKeyText; set { var normalized = string.IsNullOrWhiteSpace(value) ? "CTRL+ALT+A" : value.Trim().ToUpperInvariant(); if (string.Equals(_pushToTalkKeyText, normalized, StringComparison.OrdinalIgnoreCase)) return; _pushToTalkKeyText = normalized; _settings.PushToTalkKey = normalized; AiSettingsStore.Save(_settings); Raise(); } }
    public string CargoCaptureKeyText { get => _cargoCaptureKeyText; set { var normalized = string.IsNullOrWhiteSpace(value) ? "CTRL+ALT+C" : value.Trim().ToUpperInvariant(); if (string.Equals(_cargoCaptureKeyText, normalized, StringComparison.OrdinalIgnoreCase)) return; _cargoCaptureKeyText = normalized; _settings.CargoCaptureKey = normalized; AiSettingsStore.Save(_settings); Raise(); } }
    public string CargoOptimizeKeyText { get => _cargoOptimizeKeyText; set { var normalized = string.IsNullOrWhiteSpace(value) ? "CTRL+ALT+R" : value.Trim().ToUpperInvariant(); if (string.Equals(_cargoOptimizeKeyText, normalized, StringComparison.OrdinalIgnoreCase)) return; _cargoOptimizeKeyText = normalized; _settings.CargoOptimizeKey = normalized; AiSettingsStore.Save(_settings); Raise(); } }
    /// <summary>
    /// Configured when the catalog says the provider needs no key, or a non-blank key is stored.
    /// </summary>
    public bool IsLlmConfigured => !AiProviderCatalog.Llm(_settings.LlmProvider).RequiresKey || !string.IsNullOrWhiteSpace(_settings.LlmApiKey);
    public bool IsTtsConfigured => !AiProviderCatalog.Tts(_settings.TtsProvider).RequiresKey || !string.IsNullOrWhiteSpace(_settings.TtsApiKey);
    public bool IsSttConfigured => !AiProviderCatalog.Stt(_settings.SttProvider).RequiresKey || !string.IsNullOrWhiteSpace(_settings.SttApiKey);
    /// <summary>
    /// For the local TTS and speech-to-text providers, a model that is not downloaded yet reports
    /// that it will download on first use. Progress() re-raises these texts when a download reaches
    /// 100%.
    /// </summary>
    public string LlmConfigurationText => IsLlmConfigured ? "READY TO TEST" : "API KEY REQUIRED"; public string TtsConfigurationText => IsTtsConfigured ? (_settings.TtsProvider == "kokoro" && !KokoroTtsProvider.IsDownloaded ? "LOCAL MODEL DOWNLOADS ON FIRST USE" : "READY TO TEST") : "API KEY REQUIRED"; public string SttConfigurationText => IsSttConfigured ? (_settings.SttProvider == "whisper" && !WhisperSttProvider.IsDownloaded ? "LOCAL MODEL DOWNLOADS ON FIRST USE" : "READY TO TEST") : "API KEY REQUIRED";
    /// <summary>
    /// The recognised provider strings are llm, tts, uex and sctt. Any other string reads the
    /// speech-to-text key.
    /// </summary>
    public string GetSecret(string provider) => provider == "llm" ? _settings.LlmApiKey : provider == "tts" ? _settings.TtsApiKey : provider == "uex" ? _settings.UexApiToken : provider == "sctt" ? _settings.ScTradeToolsApiToken : _settings.SttApiKey;
    /// <summary>
    /// Uses the same routing as GetSecret. Saving refreshes the configured flags and the command
    /// states straight away.
    /// </summary>
    public void SetSecret(string provider, string value) { if (provider == "llm") _settings.LlmApiKey = value; else if (provider == "tts") _settings.TtsApiKey = value; else if (provider == "uex") _settings.UexApiToken = value; else if (provider == "sctt") _settings.ScTradeToolsApiToken = value; else _settings.SttApiKey = value; SaveSettings(); }

    /// <summary>
    /// The reply is cut to 180 characters plus an ellipsis so it fits the status line.
    /// </summary>
    public async Task TestLlmAsync() => await RunProviderTest("llm", async ct => { var r = await _coach.TestLlmAsync(ct); return r.Length > 180 ? r[..180] + "…" : r; });
    /// <summary>
    /// The progress reporter shows a local model download if the first use triggers one.
    /// </summary>
    public async Task TestTtsAsync() => await RunProviderTest("tts", async ct => { await _coach.SpeakAsync("SelreBex voice check.", Progress(), ct); return "PLAYBACK COMPLETE"; });
    /// <summary>
    /// Records exactly 3 s of audio, transcribes it, and also copies the text into Transcript.
    /// </summary>
    public async Task TestSttAsync() => await RunProviderTest("stt", async ct => { var bytes = await CaptureAsync(TimeSpan.FromSeconds(3), ct); var text = await _coach.TranscribeAsync(bytes, Progress(), ct); Transcript = text; return string.IsNullOrWhiteSpace(text) ? "NO SPEECH DETECTED" : text; });

    /// <summary>
    /// The lookup tests share one shape. Each refuses to run while busy or recording, cancels any
    /// earlier operation and takes a new token, and shows a testing status. It then reports the
    /// first line of the result on success, the service's text on failure, CANCELLED, or a scrubbed
    /// error. The finally block clears busy.
    /// </summary>
    public async Task TestUexAsync()
    {
        if (IsBusy || IsRecording) return;
        _operationCts?.Cancel(); _operationCts = new(); IsBusy = true; UexStatusText = "TESTING COMMODITY...";
        // On failure the service's text is shown without a prefix, so it turns red only if it
        // contains ERROR or REQUIRED.
        try { var result = await _uex.TestAsync(_settings.UexApiToken, _operationCts.Token); UexStatusText = result.Success ? "UEX COMMODITY OK // " + FirstLine(result.Text) : result.Text; }
        catch (OperationCanceledException) { UexStatusText = "CANCELLED"; }
        catch (Exception exception) { UexStatusText = "ERROR // " + FriendlyError(exception); App.Log("AI UEX", exception); }
        finally { IsBusy = false; }
    }

    public async Task TestUexItemAsync()
    {
        if (IsBusy || IsRecording) return;
        // All three price tests write UexStatusText, so the most recent run's result is the one
        // shown.
        _operationCts?.Cancel(); _operationCts = new(); IsBusy = true; UexStatusText = "TESTING ITEM LOOKUP...";
        // Failure always gets an ERROR prefix, with a fixed message when the service returned no
        // text.
        try { var result = await _uexItems.TestAsync(_settings.UexApiToken, _operationCts.Token); UexStatusText = result.Success ? "UEX ITEM OK // " + FirstLine(result.Text) : "ERROR // " + (string.IsNullOrWhiteSpace(result.Text) ? "NO UEX ITEM MATCH" : result.Text); }
        catch (OperationCanceledException) { UexStatusText = "CANCELLED"; }
        catch (Exception exception) { UexStatusText = "ERROR // " + FriendlyError(exception); App.Log("AI UEX ITEM", exception); }
        finally { IsBusy = false; }
    }

    public async Task TestScTradeToolsAsync()
    {
        if (IsBusy || IsRecording) return;
        _operationCts?.Cancel(); _operationCts = new(); IsBusy = true; ScTradeToolsStatusText = "TESTING SC TRADE TOOLS...";
        try { var result = await _scTradeTools.TestAsync(_settings.ScTradeToolsApiToken, _operationCts.Token); ScTradeToolsStatusText = result.Success ? "SC TRADE TOOLS OK // " + FirstLine(result.Text) : result.Text; }
        catch (OperationCanceledException) { ScTradeToolsStatusText = "CANCELLED"; }
        catch (Exception exception) { ScTradeToolsStatusText = "ERROR // " + FriendlyError(exception); App.Log("AI SC TRADE TOOLS", exception); }
        finally { IsBusy = false; }
    }

    public async Task TestUexVehicleAsync()
    {
        if (IsBusy || IsRecording) return;
        _operationCts?.Cancel(); _operationCts = new(); IsBusy = true; UexStatusText = "TESTING VEHICLE PRICES...";
        // Failure is always prefixed with ERROR, even when the service text is empty.
        try { var result = await _uexVehicles.TestAsync(_settings.UexApiToken, _operationCts.Token); UexStatusText = result.Success ? "UEX VEHICLE OK // " + FirstLine(result.Text) : "ERROR // " + result.Text; }
        catch (OperationCanceledException) { UexStatusText = "CANCELLED"; }
        catch (Exception exception) { UexStatusText = "ERROR // " + FriendlyError(exception); App.Log("AI UEX VEHICLE", exception); }
        finally { IsBusy = false; }
    }

    public async Task TestShipComponentAsync()
    {
        if (IsBusy || IsRecording) return;
        _operationCts?.Cancel(); _operationCts = new(); IsBusy = true; ShipComponentStatusText = "TESTING COMPONENT DB...";
        // Needs no token. An empty failure text is replaced with a fixed ERROR message.
        try { var result = await _shipComponents.TestAsync(_operationCts.Token); ShipComponentStatusText = result.Success ? "COMPONENT OK // " + FirstLine(result.Text) : string.IsNullOrWhiteSpace(result.Text) ? "ERROR // NO COMPONENT DATA" : result.Text; }
        catch (OperationCanceledException) { ShipComponentStatusText = "CANCELLED"; }
        catch (Exception exception) { ShipComponentStatusText = "ERROR // " + FriendlyError(exception); App.Log("AI SHIP COMPONENT", exception); }
        finally { IsBusy = false; }
    }

    public async Task TestShipWeaponAsync()
    {
        if (IsBusy || IsRecording) return;
        _operationCts?.Cancel(); _operationCts = new(); IsBusy = true; ShipWeaponStatusText = "TESTING SHIP WEAPON DB...";
        try
        {
            // Needs no token, like the other two ship lookups.
            var result = await _shipWeapons.TestAsync(_operationCts.Token);
            ShipWeaponStatusText = result.Success ? "SHIP WEAPON OK // " + FirstLine(result.Text) : string.IsNullOrWhiteSpace(result.Text) ? "ERROR // NO SHIP WEAPON DATA" : result.Text;
        }
        catch (OperationCanceledException) { ShipWeaponStatusText = "CANCELLED"; }
        catch (Exception exception) { ShipWeaponStatusText = "ERROR // " + FriendlyError(exception); App.Log("AI SHIP WEAPON", exception); }
        finally { IsBusy = false; }
    }

    public async Task TestShipStatsAsync()
    {
        if (IsBusy || IsRecording) return;
        _operationCts?.Cancel(); _operationCts = new(); IsBusy = true; ShipStatsStatusText = "TESTING SHIP STATS...";
        try
        {
            var result = await _shipStats.TestAsync(_operationCts.Token);
            ShipStatsStatusText = result.Success ? "SHIP STATS OK // " + FirstLine(result.Text) : string.IsNullOrWhiteSpace(result.Text) ? "ERROR // NO SHIP STATS DATA" : result.Text;
        }
        catch (OperationCanceledException) { ShipStatsStatusText = "CANCELLED"; }
        catch (Exception exception) { ShipStatsStatusText = "ERROR // " + FriendlyError(exception); App.Log("AI SHIP STATS", exception); }
        finally { IsBusy = false; }
    }

    public async Task AskAsync()
    {
        if (IsBusy || IsRecording) return;
        // The trimmed text is sent; whitespace-only input sends nothing.
        var question = QuestionInput.Trim(); if (question.Length == 0) return;
        await AskCoreAsync(question);
    }

    public async Task ToggleVoiceAsync()
    {
        // A second press while capturing only stops the capture. The RunVoiceAsync call still
        // awaiting it then goes on to transcribe.
        if (_activeCapture is not null) { _activeCapture.Stop(); return; }
        if (IsBusy || IsRecording) return;
        await RunVoiceAsync(false);
    }
    /// <summary>
    /// Cuts off any reply still being spoken, then starts listening without awaiting, so the key
    /// handler returns at once.
    /// </summary>
    public void StartPushToTalk() { if (_activeCapture is not null || IsBusy || IsRecording) return; _speechCts?.Cancel(); _coach.StopPlayback(); _ = RunVoiceAsync(true); }
    /// <summary>
    /// Stopping ends the capture; the waiting RunVoiceAsync then transcribes and asks.
    /// </summary>
    public void StopPushToTalk() => _activeCapture?.Stop();

    /// <summary>
    /// Records, transcribes, then asks. The second capture argument is true for the voice button
    /// and false for push-to-talk.
    /// </summary>
    private async Task RunVoiceAsync(bool pushToTalk)
    {
        // Cancels a running preview and clears the HUD so listening starts from a blank overlay.
        _operationCts?.Cancel(); _operationCts = new(); _hudPreviewCts?.Cancel(); HudText = ""; IsStreaming = false; IsRecording = true; AiStatusText = pushToTalk ? "LISTENING // RELEASE AI PUSH TO TALK" : "LISTENING // PRESS VOICE AGAIN TO STOP";
        var capture = new AiVoiceCapture(_micSettings(), !pushToTalk);
        _activeCapture = capture;
        try
        {
            var bytes = await capture.StartAsync(_operationCts.Token);
            // Switching from recording to busy moves the HUD from LISTENING to THINKING while
            // transcription runs.
            IsRecording = false; IsBusy = true; AiStatusText = "TRANSCRIBING...";
            Transcript = await _coach.TranscribeAsync(bytes, Progress(), _operationCts.Token);
            IsBusy = false;
            // An empty transcript ends the flow here, and no LLM request is made.
            if (string.IsNullOrWhiteSpace(Transcript)) { AiStatusText = "NO SPEECH DETECTED"; return; }
            QuestionInput = Transcript;
            // AskCoreAsync sets its own busy flag and handles its own errors, so only capture and
            // transcription failures reach the catches below.
            await AskCoreAsync(Transcript);
        }
        catch (OperationCanceledException) { AiStatusText = "CANCELLED"; }
        catch (Exception exception) { AiStatusText = "ERROR // " + FriendlyError(exception); App.Log("AI VOICE", exception); }
        finally { IsRecording = false; IsBusy = false; IsModelDownloading = false; _activeCapture?.Dispose(); _activeCapture = null; }
    }

    public void Cancel()
    {
        // Stops the current request, the spoken reply, the preview, the capture and any playing
        // audio. Announcements have their own token and are not cancelled here.
        _operationCts?.Cancel(); _speechCts?.Cancel(); _hudPreviewCts?.Cancel(); _activeCapture?.Cancel(); _coach.StopPlayback(); AiStatusText = "CANCELLED";
    }

    /// <summary>
    /// Streams one answer into the chat log, the HUD and the optional speech queue. Both tokens are
    /// replaced, so a new question cancels the previous one and its speech.
    /// </summary>
    private async Task AskCoreAsync(string question)
    {
        if (!IsLlmConfigured) { AiStatusText = "LLM API KEY REQUIRED"; return; }
        _operationCts?.Cancel(); _operationCts = new();
        _speechCts?.Cancel(); _speechCts = new();
        _hudPreviewCts?.Cancel();
        // The local copy keeps the speech continuation below tied to this question even after a
        // later question replaces the field.
        var speechCts = _speechCts;
        HudText = ""; IsStreaming = false; IsBusy = true; AiStatusText = "THINKING...";
        // Context is the last six chat entries as "role: text" lines, or null for an empty log. It
        // is built before the question is added, so the question is not included in its own
        // context.
        var context = ChatLog.Count == 0 ? null : string.Join("\n", ChatLog.TakeLast(6).Select(entry => $"{entry.Role}: {entry.Text}"));
        AddChat("YOU", question);
        // A chatIndex of -1 means the reply entry has not been created yet.
        StringBuilder answer = new(); SpeechQueue? speech = null; bool speechFailed = false; int chatIndex = -1;
        try
        {
            // A speech queue exists only with spoken replies on. Its callbacks set SPEAKING when
            // playback starts and record any TTS failure.
            if (SpeakReplies) speech = new SpeechQueue(_coach, Progress(), speechCts.Token, () => AiStatusText = "SPEAKING...", message => { speechFailed = true; AiStatusText = "TTS ERROR // " + message; });
            await foreach (var delta in _coach.AskStreamingAsync(question, _operationCts.Token, context))
                if (delta.Length > 0)
                {
                    answer.Append(delta);
                    // The HUD gets the whole answer so far. Because each value extends the last,
                    // typing continues rather than restarting.
                    HudText = answer.ToString();
                    IsStreaming = true;
                    // The reply entry is added on the first non-empty delta. After that it is
                    // replaced in place with the growing text, and the bound check skips the
                    // update if the log was cleared meanwhile.
                    if (chatIndex < 0)
                    {
                        AddChat("DORNETIA", delta);
                        chatIndex = ChatLog.Count - 1;
                    }
                    else if (chatIndex < ChatLog.Count)
                    {
                        ChatLog[chatIndex] = new AiChatEntry(ChatLog[chatIndex].Time, "DORNETIA", answer.ToString());
                    }
                    speech?.Append(delta);
                }
            // An empty stream is treated as an error and reaches the HUD through the general
            // catch.
            if (answer.Length == 0) throw new InvalidOperationException("The LLM returned an empty response.");
            LastAnswer = answer.ToString().Trim();
            HudText = LastAnswer;
            IsStreaming = false;
            if (chatIndex >= 0 && chatIndex < ChatLog.Count)
                ChatLog[chatIndex] = new AiChatEntry(ChatLog[chatIndex].Time, "DORNETIA", LastAnswer);
            speech?.Complete();
            // If speech is off or already done, the status becomes READY unless a TTS error has
            // already set it. Otherwise it shows SPEAKING until the queue completes, then READY
            // only if the reply was not cancelled and did not fail.
            if (speech is null || speech.IsCompleted) AiStatusText = speechFailed ? AiStatusText : "READY";
            else { AiStatusText = "SPEAKING..."; _ = speech.Completion.ContinueWith(_ => { if (!speechCts.IsCancellationRequested && !speechFailed) AiStatusText = "READY"; }, TaskScheduler.Default); }
        }
        catch (OperationCanceledException) { speechCts.Cancel(); speech?.Dispose(); _coach.StopPlayback(); IsStreaming = false; AiStatusText = "CANCELLED"; }
        catch (Exception exception) { speechCts.Cancel(); speech?.Dispose(); _coach.StopPlayback(); IsStreaming = false; HudText = "ERROR // " + FriendlyError(exception); AiStatusText = "ERROR // " + FriendlyError(exception); App.Log("AI ASK", exception); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Shared runner for the LLM, TTS and speech-to-text tests. The kind string picks the status
    /// property through SetStatus. The finally block also hides any download progress.
    /// </summary>
    private async Task RunProviderTest(string kind, Func<CancellationToken, Task<string>> action)
    {
        if (IsBusy || IsRecording) return;
        _operationCts?.Cancel(); _operationCts = new(); IsBusy = true; SetStatus(kind, "TESTING...");
        try { var result = await action(_operationCts.Token); SetStatus(kind, result); }
        catch (OperationCanceledException) { SetStatus(kind, "CANCELLED"); }
        catch (Exception exception) { SetStatus(kind, "ERROR // " + FriendlyError(exception)); App.Log("AI " + kind.ToUpperInvariant(), exception); }
        finally { IsBusy = false; IsModelDownloading = false; }
    }

    /// <summary>
    /// Fixed-length recording: start, wait the duration, stop, then await the bytes. If the wait is
    /// cancelled, the using block disposes the capture without awaiting its task.
    /// </summary>
    private async Task<byte[]> CaptureAsync(TimeSpan duration, CancellationToken ct)
    {
        using var capture = new AiVoiceCapture(_micSettings(), true);
        var task = capture.StartAsync(ct);
        await Task.Delay(duration, ct);
        capture.Stop();
        return await task;
    }
    /// <summary>
    /// Timestamps use local time. For example, adding a 41st entry drops the first, keeping 40.
    /// </summary>
    private void AddChat(string role, string text) { ChatLog.Add(new(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), role, text)); while (ChatLog.Count > 40) ChatLog.RemoveAt(0); }
    /// <summary>
    /// Blanks every key and token in one save, marks each provider's status, then notifies
    /// listeners.
    /// </summary>
    private void ClearKeys() { _settings.LlmApiKey = ""; _settings.TtsApiKey = ""; _settings.SttApiKey = ""; _settings.UexApiToken = ""; _settings.ScTradeToolsApiToken = ""; SaveSettings(); LlmStatusText = "KEY CLEARED"; TtsStatusText = "KEY CLEARED"; SttStatusText = "KEY CLEARED"; UexStatusText = "KEY CLEARED"; ScTradeToolsStatusText = "KEY CLEARED"; KeysCleared?.Invoke(); }
    /// <summary>
    /// Progress&lt;T&gt; posts its callbacks to the context it was created on. The value is a
    /// fraction, so 0.42 shows about 42 percent. Reaching 1 marks the model ready and refreshes the
    /// configuration texts that mention first-use downloads.
    /// </summary>
    private IProgress<float> Progress() => new Progress<float>(value => { ModelProgress = value; ModelProgressText = $"DOWNLOADING LOCAL MODEL // {value:P0}"; IsModelDownloading = value < 1; if (value >= 1) { ModelProgressText = "LOCAL MODEL READY"; Raise(nameof(TtsConfigurationText)); Raise(nameof(SttConfigurationText)); } });
    private void UpdateText(string value, Action<string> apply) { apply(value ?? ""); SaveSettings(); }
    private void UpdateBool(bool value, Action<bool> apply) { apply(value); SaveSettings(); }
    /// <summary>
    /// Every settings write goes through here, so configuration texts and command states always
    /// follow the saved values.
    /// </summary>
    private void SaveSettings() { AiSettingsStore.Save(_settings); RefreshConfigurationText(); RefreshCommands(); }
    private void RefreshConfigurationText() { Raise(nameof(LlmBaseUrl)); Raise(nameof(LlmModel)); Raise(nameof(TtsBaseUrl)); Raise(nameof(TtsModel)); Raise(nameof(TtsVoice)); Raise(nameof(TtsRegion)); Raise(nameof(SttBaseUrl)); Raise(nameof(SttModel)); Raise(nameof(SttRegion)); Raise(nameof(SttLanguage)); Raise(nameof(LlmConfigurationText)); Raise(nameof(TtsConfigurationText)); Raise(nameof(SttConfigurationText)); Raise(nameof(UexConfigurationText)); Raise(nameof(IsLlmConfigured)); Raise(nameof(IsTtsConfigured)); Raise(nameof(IsSttConfigured)); Raise(nameof(IsUexConfigured)); }
    private void RefreshCommands() { TestLlmCommand.RaiseCanExecuteChanged(); TestTtsCommand.RaiseCanExecuteChanged(); TestSttCommand.RaiseCanExecuteChanged(); TestUexCommand.RaiseCanExecuteChanged(); TestUexItemCommand.RaiseCanExecuteChanged(); TestUexVehicleCommand.RaiseCanExecuteChanged(); TestScTradeToolsCommand.RaiseCanExecuteChanged(); TestShipWeaponCommand.RaiseCanExecuteChanged(); TestShipStatsCommand.RaiseCanExecuteChanged(); TestShipComponentCommand.RaiseCanExecuteChanged(); AskCommand.RaiseCanExecuteChanged(); VoiceCommand.RaiseCanExecuteChanged(); }
    /// <summary>
    /// Any kind other than llm or tts updates the speech-to-text status.
    /// </summary>
    private void SetStatus(string kind, string text) { if (kind == "llm") LlmStatusText = text; else if (kind == "tts") TtsStatusText = text; else SttStatusText = text; }
    /// <summary>
    /// Takes the first non-blank line, so "\r\n\nPrice 12\nmore" gives "Price 12". It falls back to
    /// the whole text when every line is blank and cuts at 160 characters plus an ellipsis.
    /// </summary>
    private static string FirstLine(string text) { var line = text.Replace("\r", "").Split('\n').FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? text; return line.Length <= 160 ? line : line[..160] + "…"; }
    /// <summary>
    /// Red words are checked first, so a text containing both ERROR and DOWNLOAD is red. The match
    /// ignores case, and any text with no listed word is green.
    /// </summary>
    private static Brush StatusBrush(string text) => text.Contains("ERROR", StringComparison.OrdinalIgnoreCase) || text.Contains("REQUIRED", StringComparison.OrdinalIgnoreCase) ? UiBrushes.Red : text.Contains("TESTING", StringComparison.OrdinalIgnoreCase) || text.Contains("THINKING", StringComparison.OrdinalIgnoreCase) || text.Contains("SPEAKING", StringComparison.OrdinalIgnoreCase) || text.Contains("LISTENING", StringComparison.OrdinalIgnoreCase) || text.Contains("TRANSCRIBING", StringComparison.OrdinalIgnoreCase) || text.Contains("DOWNLOAD", StringComparison.OrdinalIgnoreCase) ? UiBrushes.Amber : UiBrushes.Green;
    /// <summary>
    /// Masks sk- style keys and bearer tokens in the message before it is shown, then caps it at
    /// 240 characters.
    /// </summary>
    private static string FriendlyError(Exception exception) { if (exception is OperationCanceledException) return "CANCELLED"; var text = exception.Message; text = System.Text.RegularExpressions.Regex.Replace(text, "sk-[A-Za-z0-9_\\-]+", "sk-***"); text = System.Text.RegularExpressions.Regex.Replace(text, "Bearer\\s+\\S+", "Bearer ***"); return text.Length <= 240 ? text : text[..240] + "…"; }
    public void ObserveTelemetry(TelemetrySnapshot snapshot, string location, bool inQt, DerivedState? derived = null, GForceAssessment? gForce = null)
    {
        // Counts are compared before and after, so the status text is raised only when the history
        // actually recorded something.
        var beforeSamples = _history.SampleCount;
        var beforeEngagements = _history.EngagementCount;
        _history.Observe(snapshot, derived, gForce, location, inQt);
        if (_history.SampleCount != beforeSamples || _history.EngagementCount != beforeEngagements) Raise(nameof(FlightHistoryStatusText));
    }
    public void Prewarm()
    {
        // Runs at most once per instance.
        if (_prewarmed) return;
        _prewarmed = true;
        _ = Task.Run(async () =>
        {
            try
            {
                // Loads local models only when they are already downloaded, so nothing is
                // downloaded here. Errors are only logged.
                if (_settings.TtsProvider == "kokoro" && KokoroTtsProvider.IsDownloaded)
                    await KokoroTtsProvider.PrewarmAsync(_settings.TtsVoice);
                if (_settings.SttProvider == "whisper" && WhisperSttProvider.IsDownloaded)
                    await WhisperSttProvider.PrewarmAsync(CancellationToken.None);
            }
            catch (Exception exception) { App.Log("AI PREWARM", exception); }
        });
    }
    public void RecordCombatEvent(string kind, string summary, string? ship = null, string? location = null)
    {
        // The status is raised only when the engagement count changed.
        var before = _history.EngagementCount;
        _history.RecordCombatEvent(kind, summary, ship, location);
        if (_history.EngagementCount != before) Raise(nameof(FlightHistoryStatusText));
    }
    public string FlightHistoryContext => _history.BuildContext();
    public string FlightPerformanceContext => _history.BuildPerformanceContext();
    public string EngagementsContext => _history.BuildEngagementsContext();
    /// <summary>
    /// For example: "120 SAMPLES // 3 SESSIONS // 1 ENGAGEMENTS". It only reads "no history" when
    /// all three counts are zero.
    /// </summary>
    public string FlightHistoryStatusText => _history.SampleCount == 0 && _history.SessionCount == 0 && _history.EngagementCount == 0 ? "NO LOCAL FLIGHT HISTORY YET" : $"{_history.SampleCount} SAMPLES // {_history.SessionCount} SESSIONS // {_history.EngagementCount} ENGAGEMENTS";
    /// <summary>
    /// Field initializers run before the constructor body, so the commands built there can use this
    /// history even though it is declared last.
    /// </summary>
    private readonly FlightHistoryService _history = new();

    public void Dispose()
    {
        // The timer is stopped first so no animation tick runs during teardown. Cancel then stops
        // all work before the token sources, the history and the coach are disposed.
        _hudAnimTimer.Stop();
        Cancel(); _activeCapture?.Dispose(); _operationCts?.Dispose(); _speechCts?.Dispose(); _hudPreviewCts?.Dispose(); _history.Dispose(); _coach.Dispose();
    }
}
