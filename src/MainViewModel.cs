/*
 * Acts as the main window's view model. It builds and cross-wires the comms, relay link, starmap,
 * statistics, AI and cargo-route view models, loads saved HUD settings, and turns the overlay
 * catalog into rows with their tuning or per-ship G-force settings. Connect and Disconnect reset
 * the per-session telemetry state and then start or stop the telemetry service and the game-log
 * watcher. PollAutoGameLink runs on the UI tick and reacts to volatile flags set by a background
 * probe. That probe looks for a running StarCitizen process, resolves the game path and checks
 * candidate telemetry ports on loopback, which drives auto-link, auto-reconnect and auto-unlink.
 */
using dorvonix.Relay.Protocol;
using dorvonix.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace dorvonix;

public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly TelemetryService _service = new();
    private readonly DemoSimulationService _demo = new();
    private readonly AudioAlertService _audio = new();
    private readonly TelemetryTuning _tuning = new();
    /// <summary>
    /// Holds the per-ship G-force thresholds, looked up and saved by S.ShipClass through the
    /// G-force setting rows. Disconnect calls EndSession on it.
    /// </summary>
    private readonly Services.GForceSettingsService _gForceSettings = new(null);
    private readonly Calculations.GForceMonitor _gForceMonitor = new();
    /// <summary>
    /// _state holds the latest telemetry and is null between sessions; S and D fall back to their
    /// Empty values while it is null. _eventSeen maps event keys to the time they were last seen.
    /// </summary>
    private Models.TelemetryState? _state; private readonly Dictionary<string, DateTime> _eventSeen = new();
    private string _lastStatus; private bool _audioArmed;
    private bool _hydrogenFuelLatched;
    private bool _quantumFuelTelemetrySeen;
    private double? _quantumFuelDisplayPercent;
    private string _qtTrackKey;
    private double _qtTotalGm;
    private bool _wasLiveQtInTransit;
    private double? _qtInitialRemainingM;
    private string _qtInitialDest;
    private long _qtTransitActiveSinceMs;
    private bool _qtSawZeroSpeed;
    private double? _qtLockedHeadingDeg;
    private long _qtResumeSpeedSinceMs;
    private long _qtHeadingTurnSinceMs;
    private bool _incomingDamageActive;
    private int _incomingConfirmFrames;
    private bool _shieldRecoveringFromOff;
    private int _lastTouchdownsCount;
    private string _tuningShip;
    private double _flightHudBackgroundOpacity;
    private double _flightHudLineOpacity;
    private double _commsHudBackgroundOpacity;
    private double _commsHudLineOpacity;
    private bool _flightHudHideAtmoInSpace = true;
    private bool _flightHudEssentialsPreset;
    private bool _flightHudAutoHideInMenus;
    private bool _commsHudAutoHideInMenus;
    private bool _isUpdateAvailable;
    private bool _gameLinkRequested;
    private bool _isDemoMode;
    /// <summary>
    /// Probe gate used only through Interlocked: 1 while a background probe is running, 0
    /// otherwise.
    /// </summary>
    private int _autoLinkProbeBusy;
    /// <summary>
    /// The next three flags are set by the background probe and consumed, one per tick, by
    /// PollAutoGameLink on the UI thread; volatile keeps the cross-thread reads current.
    /// </summary>
    private volatile bool _autoLinkApiReady;
    private volatile bool _autoReconnectTelemetry;
    private volatile bool _autoUnlinkGameExited;
    /// <summary>
    /// True once the game was observed running while linked. A link made before the game starts is
    /// not auto-unlinked until the game has been seen and then exits.
    /// </summary>
    private volatile bool _gameSeenRunningWhileLinked;
    private volatile bool _waitingForGameApi;
    /// <summary>
    /// PID seen by the last probe, or 0. Connect uses it to seed _gameSeenRunningWhileLinked.
    /// </summary>
    private volatile int _autoLinkDetectedPid;
    /// <summary>
    /// PID that was running at a manual Disconnect. The probe will not auto-link that same process
    /// again; it is cleared once no game is running, or by Connect.
    /// </summary>
    private volatile int _manualUnlinkGamePid;
    private bool _loggedGameDetected;
    private long _qtDebugLastMs;
    /// <summary>
    /// MinValue makes the first poll tick start a probe at once instead of waiting 2 s.
    /// </summary>
    private DateTime _lastAutoLinkProbeUtc = DateTime.MinValue;
    private Models.GForceAssessment _gForce = Models.GForceAssessment.Empty;
    private DateTime _lastRawAt = DateTime.MinValue;
    public GameLogViewModel GameLog { get; } = new();
    public ObservableCollection<AudioRuleVm> AudioRules { get; } = new();
    public ObservableCollection<OverlayValueRowVm> OverlayValues { get; } = new();
    public ObservableCollection<OverlayValueRowVm> AddedOverlayValues { get; } = new();
    public ObservableCollection<AdvisoryVm> Advisories { get; } = new();
    public ObservableCollection<WeaponVm> Weapons { get; } = new();
    public ObservableCollection<CountermeasureVm> Countermeasures { get; } = new();
    public ObservableCollection<ShieldFaceVm> ShieldFaces { get; } = new();
    public ObservableCollection<AnnunciatorVm> Annunciators { get; } = new();
    public ObservableCollection<AnnunciatorVm> ActiveAnnunciators { get; } = new();
    public ObservableCollection<LogItem> SystemLog { get; } = new();
    public ObservableCollection<LogItem> GameEvents { get; } = new();
    private string _gamePath = ""; private string _rawJson = "—";
    private DateTimeOffset _combatLatchedUntilUtc = DateTimeOffset.MinValue;
    private DateTimeOffset _missileLatchedUntilUtc = DateTimeOffset.MinValue;
    private byte _lastQtProgressPct = 255; // out-of-band so first live reading registers
    /// <summary>
    /// Timestamp of the most recent confirmed damage increment, or
    /// <see cref="DateTime.MinValue"/> if no damage has been confirmed yet
    /// this session.
    /// </summary>
    private DateTime _lastIncomingDamageAt = DateTime.MinValue;
    /// <summary>
    /// While this UTC time lies in the future, shield alerts are suppressed
    /// (see <see cref="IsShieldAlertSuppressed"/>).
    /// <see cref="DateTime.MinValue"/> means "alert normally".
    /// </summary>
    private DateTime _shieldAlertSuppressUntilUtc = DateTime.MinValue;
    /// <summary>
    /// Absolute UTC deadline for the touchdown toast, or
    /// <see cref="DateTimeOffset.MinValue"/> for "no toast".
    /// </summary>
    private DateTimeOffset _touchdownToastUntilUtc = DateTimeOffset.MinValue;

    /// <summary>
    /// Default display texts for the overlay and HUD-move hotkeys.
    /// </summary>
    private string _telemetryOverlayKeyText = "F9";
    private string _mouseHoldKeyText = "END";
    private string _hudMoveHoldKeyText = "ALTGR";
    private string _hudMoveUpKeyText = "UP";
    private string _hudMoveDownKeyText = "DOWN";
    private string _hudMoveLeftKeyText = "LEFT";
    private string _hudMoveRightKeyText = "RIGHT";

    public event PropertyChangedEventHandler PropertyChanged;

    public PlatoonCommsViewModel Comms { get; }
    public RelayLinkViewModel Link { get; }
    public FlightHudVisibilityState HudVisibility { get; }
    public FlightHudAudioState HudAudio { get; }
    public FleetStarmapViewModel Starmap { get; }
    public PlayerStatisticsViewModel Statistics { get; }
    public AiViewModel Ai { get; }
    public bool ShowLocalHostButton => !BetaLicenseService.IsLocalHostDisabledForCurrentLicense();
    public CargoRouteViewModel CargoRoute { get; }

    /// <summary>
    /// S and D always return a value, using the Empty instances when there is no state, so callers
    /// need no null checks.
    /// </summary>
    private Models.TelemetrySnapshot S => _state?.Snapshot ?? Models.TelemetrySnapshot.Empty;
    private Models.DerivedState D => _state?.Derived ?? Models.DerivedState.Empty;
    /// <summary>
    /// A null MasterMode counts as not NAV.
    /// </summary>
    private bool IsNavMode => S.MasterMode?.Contains("NAV", StringComparison.OrdinalIgnoreCase) ?? false;
    /// <summary>
    /// The shield counts as deliberately off in NAV mode, or when power plants, shield generators
    /// or shield emitters read false.
    /// </summary>
    private bool IsShieldIntentionallyOff =>
        IsNavMode || S.PowerPlants == false || S.ShieldGenerators == false || S.ShieldEmitters == false;
    /// <summary>
    /// Alerts are also held back while the shield recovers from being off, or until the suppression
    /// deadline passes.
    /// </summary>
    private bool IsShieldAlertSuppressed =>
        IsShieldIntentionallyOff || _shieldRecoveringFromOff || DateTime.UtcNow < _shieldAlertSuppressUntilUtc;

    public MainViewModel()
    {
        // Build order matters: Comms comes first because every later view model takes it, and Ai
        // must exist before CargoRoute because CargoRoute receives Ai.Settings.
        Comms = new PlatoonCommsViewModel();
        Link = new RelayLinkViewModel(Comms);
        Starmap = new FleetStarmapViewModel(Comms, Link, GameLog);
        Statistics = new PlayerStatisticsViewModel(Comms, Link);
        // Both arguments are delegates, so the AI reads its context and the current mic settings
        // from Comms on each use rather than once here.
        Ai = new AiViewModel(
            GetAiContext,
            () => new Models.AiMicSettings(Comms.CaptureDeviceId, Comms.MicGain,
                Comms.MicAutoGainEnabled, Comms.AutoFixSilentStereoChannel));
        // Location, pilot name, client id and ship name are passed as delegates, so the route
        // always sees current values. Announcements go through the AI speaker.
        CargoRoute = new CargoRouteViewModel(
            Ai.Settings,
            Comms,
            Link,
            () => EffectiveLocation,
            () =>
            {
                // The player name doubles as the cargo route's pilot label.
                return string.IsNullOrWhiteSpace(Comms.SelfPlayer.Name) ? "PILOT" : Comms.SelfPlayer.Name;
            },
            () => Comms.ClientId,
            text => { Ai.SpeakAnnouncement(text, true); },
            () => ShipNameText);
        Ai.AttachCargoRoute(CargoRoute);
        Starmap.AttachCargoRoute(CargoRoute);
        Starmap.AttachAnnouncementSpeaker(text => { Ai.SpeakAnnouncement(text, true); });
        // Each completed route is recorded with the ship name current when the event fires.
        CargoRoute.RouteCompleted += rec =>
            Statistics.RecordCargoRouteCompleted(rec.TotalScu, rec.PayoutAuec, rec.StopsCompleted, rec.TotalDistanceGm, ShipNameText);
        Statistics.EnsureSelfCargoStatsLoaded();
        // Every locally-detected tactical event is also handed to the AI.
        Link.TacticalEventSent += OnLocalTacticalEventForAi;
        // Keep the game log's friendly list in step with the platoon roster.
        Comms.FriendlyRosterChanged += () => GameLog.UpdateFriendlies(Comms.GetFriendlyIdentities());
        // A missing saved path becomes an empty string; Connect then passes null to the service.
        _gamePath = SettingsStore.LoadGamePath() ?? "";
        GameLog.SetGameExePath(_gamePath);
        // Seed the local player's handle from the most recent one in game.log on disk.
        Comms.SeedSelfScHandle(StarCitizenGameLogService.TryReadLastPlayerHandle(_gamePath));
        _flightHudBackgroundOpacity = SettingsStore.LoadFlightHudBackgroundOpacity();
        _flightHudLineOpacity = SettingsStore.LoadFlightHudLineOpacity();
        _commsHudBackgroundOpacity = SettingsStore.LoadCommsHudBackgroundOpacity();
        _commsHudLineOpacity = SettingsStore.LoadCommsHudLineOpacity();
        _flightHudHideAtmoInSpace = SettingsStore.LoadFlightHudHideAtmoInSpace();
        _flightHudEssentialsPreset = SettingsStore.LoadFlightHudEssentialsPreset();
        _flightHudAutoHideInMenus = SettingsStore.LoadFlightHudAutoHideInMenus();
        _commsHudAutoHideInMenus = SettingsStore.LoadCommsHudAutoHideInMenus();
        HudVisibility = new FlightHudVisibilityState(SettingsStore.LoadFlightHudHiddenElements());
        // HudAudio gets SyncAudioUiFromService as a callback, so the audio UI stays in sync with
        // the audio service.
        HudAudio = new FlightHudAudioState(_audio, SyncAudioUiFromService);
        // Audio rule rows must exist before the overlay rows, because each overlay row looks up
        // its rules by id in AudioRules.
        foreach (var r in _audio.Rules) AudioRules.Add(new AudioRuleVm(r, _audio));
        foreach (var definition in OverlayValueCatalog.All)
        {
            // Audio starts enabled only if the definition has audio and at least one of its rule
            // ids matches an enabled rule. An unknown id yields null, which is not true, so it
            // counts as disabled.
            var row = new OverlayValueRowVm(
                definition,
                definition.HasAudio &&
                definition.AudioRuleIds.Any(id => AudioRules.FirstOrDefault(rule => rule.Id == id)?.Enabled == true));
            BuildOverlaySettings(row);
            OverlayValues.Add(row);
        }
    }

    /// <summary>
    /// Attaches the persisted tuning store and save callback, then refreshes every setting so the
    /// rows show stored values instead of defaults. G-force rows are refreshed as well.
    /// </summary>
    public void AttachOverlayTuning(Dictionary<string, Dictionary<string, double>> store,
        Action save)
    {
        _tuning.Attach(store, save);
        foreach (var row in OverlayValues)
            foreach (var setting in row.Settings)
                setting.Refresh();
        RefreshGForceTuning();
    }

    public void ResetOverlaySettings(OverlayValueRowVm row) => row.ResetSettings();
    /// <summary>
    /// G-force rows take per-ship settings from _gForceSettings and skip the shared tuning store.
    /// All other rows get one setting per definition, keyed by the row key.
    /// </summary>
    private void BuildOverlaySettings(OverlayValueRowVm row)
    {
        if (row.HasGForceSettings)
        {
            BuildGForceSettings(row);
            return;
        }

        foreach (var definition in row.SettingDefinitions)
            row.Settings.Add(new OverlaySettingVm(_tuning, row.Key, definition));
        // A reset action is set only when the row has settings. It clears the row's tuning and
        // refreshes so the defaults show.
        if (row.Settings.Count > 0) row.ResetAction = () =>
        {
            _tuning.Reset(row.Key);
            foreach (var setting in row.Settings)
                setting.Refresh();
        };
    }

    /// <summary>
    /// Adds nine settings: a G level and a duration for each of caution, warning and critical, plus
    /// three dose thresholds. Reset saves the defaults, passing whether a ship class is currently
    /// known.
    /// </summary>
    private void BuildGForceSettings(OverlayValueRowVm row)
    {
        // Example: CAUTION G defaults to GForceSettings.Default.CautionG, ranges from 1 to 20 G in
        // steps of 0.1, and shows one decimal.
        AddGForceSetting(row, "caution-g", "CAUTION G", Models.GForceSettings.Default.CautionG,
            1, 20, .1, "G", 1, settings => settings.CautionG, (settings, value) => settings with { CautionG = value });
        AddGForceSetting(row, "caution-s", "CAUTION S", Models.GForceSettings.Default.CautionSeconds,
            .1, 60, .1, "S", 1, settings => settings.CautionSeconds, (settings, value) => settings with { CautionSeconds = value });
        AddGForceSetting(row, "warning-g", "WARNING G", Models.GForceSettings.Default.WarningG,
            1, 25, .1, "G", 1, settings => settings.WarningG, (settings, value) => settings with { WarningG = value });
        AddGForceSetting(row, "warning-s", "WARNING S", Models.GForceSettings.Default.WarningSeconds,
            .1, 60, .1, "S", 1, settings => settings.WarningSeconds, (settings, value) => settings with { WarningSeconds = value });
        AddGForceSetting(row, "critical-g", "CRITICAL G", Models.GForceSettings.Default.CriticalG,
            1, 30, .1, "G", 1, settings => settings.CriticalG, (settings, value) => settings with { CriticalG = value });
        AddGForceSetting(row, "critical-s", "CRITICAL S", Models.GForceSettings.Default.CriticalSeconds,
            .1, 60, .1, "S", 1, settings => settings.CriticalSeconds, (settings, value) => settings with { CriticalSeconds = value });
        // Dose thresholds have no unit, range from 0.1 to 10000 in steps of 1, and show no
        // decimals.
        AddGForceSetting(row, "dose-caution", "DOSE CAUT", Models.GForceSettings.Default.DoseCaution,
            .1, 10000, 1, "", 0, settings => settings.DoseCaution, (settings, value) => settings with { DoseCaution = value });
        AddGForceSetting(row, "dose-warning", "DOSE WARN", Models.GForceSettings.Default.DoseWarning,
            .1, 10000, 1, "", 0, settings => settings.DoseWarning, (settings, value) => settings with { DoseWarning = value });
        AddGForceSetting(row, "dose-critical", "DOSE CRIT", Models.GForceSettings.Default.DoseCritical,
            .1, 10000, 1, "", 0, settings => settings.DoseCritical, (settings, value) => settings with { DoseCritical = value });
        row.ResetAction = () => SaveGForceSettings(Models.GForceSettings.Default,
            !string.IsNullOrWhiteSpace(S.ShipClass));
    }

    /// <summary>
    /// Each setting reads the settings for the current ship class on every access. It extracts its
    /// own field with get and builds an updated copy with with (a record with-expression), then
    /// saves that copy.
    /// </summary>
    private void AddGForceSetting(OverlayValueRowVm row, string key, string label,
        double defaultValue, double min, double max, double step, string unit, int digits,
        Func<Models.GForceSettings, double> get,
        Func<Models.GForceSettings, double, Models.GForceSettings> with)
    {
        var definition = new OverlaySettingDefinition(key, label, defaultValue,
            min, max, step, unit, digits);
        row.Settings.Add(new GForceSettingVm(definition,
            () => _gForceSettings.Get(S.ShipClass),
            settings => SaveGForceSettings(settings,
                !string.IsNullOrWhiteSpace(S.ShipClass)),
            get, with));
    }

    /// <summary>
    /// Connect and Disconnect call this after clearing _tuningShip, so the G-force rows re-read
    /// their values.
    /// </summary>
    public void RefreshGForceTuning()
    {
        foreach (var row in OverlayValues.Where(row => row.HasGForceSettings))
            foreach (var setting in row.Settings)
                setting.Refresh();
    }

    public void Connect()
    {
        // Clears all per-session telemetry, audio, damage, shield, touchdown and G-force state, so
        // nothing from an earlier link carries over.
        _state=null; _rawJson="—"; _lastStatus=null; _audio.Reset(); _audioArmed=false; _hydrogenFuelLatched = false;
        _quantumFuelTelemetrySeen = false;
        _quantumFuelDisplayPercent = null;
        _incomingDamageActive = false;
        _lastIncomingDamageAt = DateTime.MinValue;
        _incomingConfirmFrames = 0;
        _shieldRecoveringFromOff = false;
        _shieldAlertSuppressUntilUtc = DateTime.MinValue;
        _lastTouchdownsCount = 0; _touchdownToastUntilUtc = DateTimeOffset.MinValue;
        _tuningShip = null;
        RefreshGForceTuning();
        _gForceMonitor.Reset();
        _gForce = Models.GForceAssessment.Empty;
        AddSystemLog("CONNECT REQUESTED");
        // Discard any pending manual-disconnect grace and request real link
        // ownership.
        _manualUnlinkGamePid = 0;
        _waitingForGameApi = false;
        _autoLinkApiReady = false;
        _autoReconnectTelemetry = false;
        _autoUnlinkGameExited = false;
        // If the probe already saw the game, it counts as running while linked, so a later exit
        // triggers auto-unlink.
        _gameSeenRunningWhileLinked = _autoLinkDetectedPid != 0;
        _loggedGameDetected = false;
        _gameLinkRequested = true;
        // An empty or blank path is passed as null.
        _service.Start(string.IsNullOrWhiteSpace(_gamePath) ? null : _gamePath);
        GameLog.StartWatching(_gamePath);
        RaiseAll();
    }

    public void Disconnect()
    {
        // Records the PID of the still-running game, so the probe does not auto-link that same
        // process right away.
        _manualUnlinkGamePid = TryGetRunningStarCitizenPid();
        _waitingForGameApi = false;
        _autoLinkApiReady = false;
        _autoReconnectTelemetry = false;
        _autoUnlinkGameExited = false;
        _gameSeenRunningWhileLinked = false;
        _loggedGameDetected = false;
        _gameLinkRequested = false;
        _service.Stop();
        GameLog.StopWatching();
        // Unlike Connect, this also clears the local player's in-game identity and ends the
        // G-force settings session before the shared resets.
        Comms.UpdateSelfScIdentity(null, null, null);
        _gForceSettings.EndSession();
        _state=null;
        _quantumFuelTelemetrySeen = false;
        _quantumFuelDisplayPercent = null;
        _rawJson="—"; _audio.Reset(); _audioArmed=false; _hydrogenFuelLatched = false;
        _incomingDamageActive = false;
        _lastIncomingDamageAt = DateTime.MinValue;
        _incomingConfirmFrames = 0;
        _shieldRecoveringFromOff = false;
        _shieldAlertSuppressUntilUtc = DateTime.MinValue;
        _lastTouchdownsCount = 0; _touchdownToastUntilUtc = DateTimeOffset.MinValue;
        _tuningShip = null;
        RefreshGForceTuning();
        _gForceMonitor.Reset();
        _gForce = Models.GForceAssessment.Empty;
        AddSystemLog("LINK CLOSED");
        RaiseAll();
    }

    /// <summary>
    /// Runs on the UI poll tick. Acts on the flags set by the background
    /// probe, and starts a new probe at most every 2 s; process discovery,
    /// locator file IO and port checks run on a background task.
    /// </summary>
    private void PollAutoGameLink()
    {
        // Flags are handled in priority order: game exit, then stream reconnect, then API ready.
        // Each branch returns, so at most one flag is handled per tick and no probe starts on that
        // tick.
        if (_autoUnlinkGameExited)
        {
            _autoUnlinkGameExited = false;
            _gameSeenRunningWhileLinked = false;
            if (_gameLinkRequested)
            {
                AddSystemLog("STARCITIZEN EXITED // AUTO-UNLINKING");
                Disconnect();
            }
            return;
        }

        if (_autoReconnectTelemetry)
        {
            // Reconnects only if the link is still wanted and the service has stopped; otherwise
            // the flag is just cleared.
            _autoReconnectTelemetry = false;
            if (_gameLinkRequested && !_service.Running)
            {
                AddSystemLog("TELEMETRY STREAM DROPPED // AUTO-RECONNECTING");
                // Replacement stream for the already-linked game instance;
                // _gameLinkRequested deliberately remains true.
                _service.Start(string.IsNullOrWhiteSpace(_gamePath) ? null : _gamePath);
                RaiseAll();
            }
            return;
        }

        if (_autoLinkApiReady)
        {
            // Auto-links only when no link is requested. If the user already connected, the flag
            // is cleared and nothing else happens.
            _autoLinkApiReady = false;
            _waitingForGameApi = false;
            _loggedGameDetected = false;
            if (!_gameLinkRequested)
            {
                AddSystemLog("GAME API READY // AUTO-LINKING");
                Connect();
            }
            return;
        }

        // The "waiting" message is logged once per wait; _loggedGameDetected is cleared when the
        // wait ends or the link changes.
        if (_waitingForGameApi && !_loggedGameDetected)
        {
            _loggedGameDetected = true;
            AddSystemLog("STARCITIZEN DETECTED // WAITING FOR GAME API");
        }

        var now = DateTime.UtcNow;
        // Example: with the last probe at 10.0 s, a tick at 11.5 s returns here and a tick at 12.0
        // s goes on to probe.
        if ((now - _lastAutoLinkProbeUtc).TotalSeconds < 2.0) return;

        // Only one probe in flight at a time; the rest skip this tick.
        if (Interlocked.CompareExchange(ref _autoLinkProbeBusy, 1, 0) != 0) return;
        // The timestamp is set only after the gate is won, so a busy probe does not delay the next
        // attempt.
        _lastAutoLinkProbeUtc = now;
        // Path and link state are captured on the UI thread, so the background task works on a
        // stable snapshot.
        var configuredPath = _gamePath;
        var isLinked = _gameLinkRequested;
        _ = Task.Run(async () =>
        {
            try
            {
            // Returns 0 when no live process is found.
            var runningPid = TryGetRunningStarCitizenPid();

            // When linked, the probe only retries a dropped stream or reports game exit; it never
            // raises the auto-link flag.
            if (isLinked)
            {
                // A linked game whose stream dropped is retried while the
                // game is still running; auto-unlink is keyed to actual exit.
                if (runningPid != 0)
                {
                    // Marks the game as seen while linked, which enables auto-unlink on a later
                    // exit.
                    _autoLinkDetectedPid = runningPid;
                    _gameSeenRunningWhileLinked = true;
                    // The path comes from the running process first, then the configured path if
                    // it is a game exe, then a general search.
                    if (!_service.Running)
                    {
                        // Actual running-process ownership wins; do not switch
                        // back to an old persisted path while the observed game
                        // instance is still alive.
                        var path = StarCitizenLocator.FromRunningProcess() ??
                            (StarCitizenLocator.IsGameExe(configuredPath) ? configuredPath : null) ??
                            StarCitizenLocator.Find();
                        // Reconnect is requested only when some candidate port for that path
                        // accepts a connection.
                        var servingApi = !string.IsNullOrWhiteSpace(path) &&
                            await IsAnyTelemetryPortListeningAsync(StarCitizenLocator.ReadCandidatePorts(path))
                                .ConfigureAwait(false);
                        if (servingApi) _autoReconnectTelemetry = true;
                    }
                }
                else if (_gameSeenRunningWhileLinked)
                {
                    // No process, and it was seen earlier, means the game exited; the UI tick will
                    // then Disconnect.
                    _autoLinkDetectedPid = 0;
                    _autoUnlinkGameExited = true;
                }
                return;
            }

            if (runningPid == 0)
            {
                // With no game running, the manual-unlink PID is cleared, so the next launch can
                // auto-link.
                _autoLinkDetectedPid = 0;
                _manualUnlinkGamePid = 0;
                _waitingForGameApi = false;
                _loggedGameDetected = false;
                return;
            }

            // The exact process the user manually unlinked may remain alive.
            // Auto-Link stays provisional until a different PID is observed.
            if (runningPid == _manualUnlinkGamePid)
            {
                // The manually unlinked process is ignored and no wait message is shown.
                _waitingForGameApi = false;
                return;
            }

            _autoLinkDetectedPid = runningPid;

            // Same resolution order as in the linked branch.
            var resolvedPath = StarCitizenLocator.FromRunningProcess() ??
                (StarCitizenLocator.IsGameExe(configuredPath) ? configuredPath : null) ??
                StarCitizenLocator.Find();
            if (string.IsNullOrWhiteSpace(resolvedPath))
            {
                // Game running but path unknown: stay in the waiting state.
                _waitingForGameApi = true;
                return;
            }

            // The game counts as ready only when one of its candidate ports is listening;
            // otherwise the probe keeps waiting.
            var apiListening = await IsAnyTelemetryPortListeningAsync(
                StarCitizenLocator.ReadCandidatePorts(resolvedPath)).ConfigureAwait(false);
            if (apiListening)
            {
                _waitingForGameApi = false;
                _autoLinkApiReady = true;
            }
            else
            {
                _waitingForGameApi = true;
            }
            }
            catch { /* background auto-detect must never affect the UI thread */ }
            finally { Interlocked.Exchange(ref _autoLinkProbeBusy, 0); }
        });
    }

    /// <summary>
    /// Returns the id of the first running StarCitizen process, or 0 if none.
    /// </summary>
    private static int TryGetRunningStarCitizenPid()
    {
        // Returns the first process whose HasExited is false. A process that throws when queried
        // is skipped, and any other failure returns 0.
        try
        {
            var processes = Process.GetProcessesByName("StarCitizen");
            try
            {
                foreach (var process in processes)
                {
                    try
                    {
                        if (!process.HasExited) return process.Id;
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
            finally
            {
                // Every returned Process object is disposed, even after an early return from the
                // loop.
                foreach (var process in processes)
                    process.Dispose();
            }
        }
        catch
        {
            // ignore
        }
        return 0;
    }

    private static async Task<bool> IsAnyTelemetryPortListeningAsync(
        IReadOnlyList<int> ports)
    {
        foreach (int port in ports.Where(port => port is >= 1 and <= 65535))
        {
            try
            {
                using var tcp = new System.Net.Sockets.TcpClient();
                using var cts = new System.Threading.CancellationTokenSource(250);
                await tcp.ConnectAsync("127.0.0.1", port, cts.Token).ConfigureAwait(false);
                if (tcp.Connected) return true;
            }
            catch
            {
                // This candidate is merely stale/closed; try the next one.
            }
        }
        return false;
    }

    /// <summary>
    /// Saves the path and refreshes the game-log path and the bound properties that depend on it. A
    /// running telemetry service is not restarted.
    /// </summary>
    public void SetGamePath(string path) { _gamePath = path; SettingsStore.SaveGamePath(path); GameLog.SetGameExePath(_gamePath); Raise(nameof(GamePath)); Raise(nameof(GamePathText)); Raise(nameof(IsSetupRequired)); Raise(nameof(SourceText)); }
}
