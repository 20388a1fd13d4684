/*
 * Exposes the view model's bindable status, HUD-setting and flight-readout properties. Most
 * getters are computed fresh on each read from the telemetry service status, the current state,
 * the G-force tracker, the advisory list and tuning thresholds; they notify no one themselves, so
 * other code must raise their names when inputs change. Setting setters return early when the
 * value is unchanged, then raise their own name plus any property derived from them, and opacity
 * and toggle setters then persist the new value through SettingsStore. Threshold-based brushes map
 * a reading to green, cyan, amber or red, and fall back to muted when there is no data.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using dorvonix.Models;
using dorvonix.Services;

namespace dorvonix;

public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    public bool IsUpdateAvailable => _isUpdateAvailable;

    /// <summary>
    /// Raises the change notification only when the flag actually flips, so repeated reports of the
    /// same result cause no UI refresh.
    /// </summary>
    public void SetUpdateAvailable(bool available)
    {
        if (_isUpdateAvailable == available) return;
        _isUpdateAvailable = available;
        Raise(nameof(IsUpdateAvailable));
    }

    /// <summary>
    /// True only outside demo mode, with no telemetry state but a connected game log that reports a
    /// current vehicle or a non-Alive life or ship state.
    /// </summary>
    public bool IsUsingFallbackData => !_isDemoMode && !IsTelemetryLive && IsGameLogConnected && (!string.IsNullOrWhiteSpace(GameLog.RawCurrentVehicle) || GameLog.RawFallbackLifeState != GameLogViewModel.VitalState.Alive || GameLog.RawFallbackShipState != GameLogViewModel.VitalState.Alive);

    /// <summary>
    /// Checks demo mode first, then whether a link was requested (LOADING while the game API is
    /// awaited, else OFFLINE), then connection; an unconnected link reads FAILED when the service
    /// status contains ERROR or NOT FOUND in any case, and LINKING otherwise.
    /// </summary>
    public string TelemetryLinkStatusText => _isDemoMode ? "DEMO" : !_gameLinkRequested ? (_waitingForGameApi ? "LOADING" : "OFFLINE") : IsTelemetryConnected ? "LINKED" : (_service.Status.Contains("ERROR", StringComparison.OrdinalIgnoreCase) || _service.Status.Contains("NOT FOUND", StringComparison.OrdinalIgnoreCase) ? "FAILED" : "LINKING");
    public Brush TelemetryLinkStatusBrush => _isDemoMode ? UiBrushes.Cyan : !_gameLinkRequested ? (_waitingForGameApi ? UiBrushes.Amber : UiBrushes.Muted) : IsTelemetryConnected ? UiBrushes.Green : (_service.Status.Contains("ERROR", StringComparison.OrdinalIgnoreCase) || _service.Status.Contains("NOT FOUND", StringComparison.OrdinalIgnoreCase) ? UiBrushes.Red : UiBrushes.Amber);
    public string GameLogLinkStatusText => _isDemoMode ? "DEMO" : !_gameLinkRequested ? "OFFLINE" : (IsGameLogConnected ? "LINKED" : "NOT FOUND");
    public Brush GameLogLinkStatusBrush => _isDemoMode ? UiBrushes.Cyan : !_gameLinkRequested ? (_waitingForGameApi ? UiBrushes.Amber : UiBrushes.Muted) : IsGameLogConnected ? UiBrushes.Green : UiBrushes.Red;

    /// <summary>
    /// Green needs both links connected; otherwise red appears only when the link is not partial
    /// and both sub-status brushes are red, and any other mix gives amber.
    /// </summary>
    public Brush GameLinkAccentBrush => _isDemoMode ? UiBrushes.Cyan : !_gameLinkRequested ? (_waitingForGameApi ? UiBrushes.Amber : UiBrushes.Muted) : IsTelemetryConnected && IsGameLogConnected ? UiBrushes.Green : (IsPartialLinked || TelemetryLinkStatusBrush != UiBrushes.Red || GameLogLinkStatusBrush != UiBrushes.Red ? UiBrushes.Amber : UiBrushes.Red);

    public void ToggleGameLink()
    {
        // The same call connects or disconnects depending on the current link state.
        if (IsGameLinked)
            Disconnect();
        else
            Connect();
    }

    public string? GamePath => _gamePath;
    /// <summary>
    /// A null, empty or whitespace-only path counts as unset, and GamePathText then shows a dash.
    /// </summary>
    public bool IsSetupRequired => string.IsNullOrWhiteSpace(_gamePath);
    public string GamePathText => string.IsNullOrWhiteSpace(_gamePath) ? "-" : _gamePath!;

    public string PortText => _service.Port.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Rounded to whole hertz, so 59.6 shows as "60 HZ"; a dash is shown while the service is not
    /// running.
    /// </summary>
    public string FpsText => _service.Running ? _service.Fps.ToString("F0", CultureInfo.InvariantCulture) + " HZ" : "-";

    public string SourceText => _service.Running
        ? "LIVE LINK"
        : (IsSetupRequired ? "SETUP REQUIRED" : "NO LINK");

    /// <summary>
    /// Exact statuses match first, then the two prefixes, ignoring case; any other status,
    /// including an unlisted one such as ONLINE, gets the linking hint.
    /// </summary>
    public string HintText => _service.Status switch
    {
        "OFFLINE" => "READ-ONLY // NO INJECTION // LOCAL 127.0.0.1",
        "GAME NOT FOUND" => "GAME NOT FOUND // USE LOCATE AND PICK Bin64\\StarCitizen.exe",
        { } s when s.StartsWith("LINK ERROR", StringComparison.OrdinalIgnoreCase) => "NO TELEMETRY SERVER // ENABLE user.cfg TELEMETRY AND RESTART THE GAME",
        { } s when s.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase) => "LINK ERROR // SEE SYSTEM LOG",
        _ => "LINKING // WAITING FOR TELEMETRY"
    };

    public string FrameAgeText
    {
        get
        {
            // A dash (not a hyphen) is shown until any telemetry state exists.
            if (_state is null) return "—";
            double age = (DateTime.UtcNow - _state.Snapshot.ReceivedAt).TotalSeconds;
            // A negative age, a receive time later than the current UTC clock, is shown as zero;
            // 2.34 seconds shows as "2.3 S".
            return (age < 0 ? 0 : age).ToString("F1", CultureInfo.InvariantCulture) + " S";
        }
    }

    public string ClockText => DateTime.UtcNow.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "Z";

    /// <summary>
    /// ONLINE and OFFLINE must match exactly; other statuses turn red if they contain ERROR or NOT
    /// FOUND in any case, else amber.
    /// </summary>
    public Brush StatusBrush => _service.Status switch
    {
        "ONLINE" => UiBrushes.Green,
        "OFFLINE" => UiBrushes.Muted,
        { } s when s.Contains("ERROR", StringComparison.OrdinalIgnoreCase) || s.Contains("NOT FOUND", StringComparison.OrdinalIgnoreCase) => UiBrushes.Red,
        _ => UiBrushes.Amber
    };

    public bool AudioEnabled
    {
        // Stored inverted as the service's mute flag, so enabling audio unmutes it.
        get => !_audio.Muted;
        set
        {
            if (AudioEnabled == value) return;
            _audio.Muted = !value;
            // Both voice status properties read the mute flag, so they are raised alongside this
            // one.
            Raise(); Raise(nameof(VoiceStatusText)); Raise(nameof(VoiceStatusBrush));
        }
    }

    public string? TelemetryOverlayKeyText
    {
        get => _telemetryOverlayKeyText;
        set { if (_telemetryOverlayKeyText == value) return; _telemetryOverlayKeyText = value; Raise(); }
    }

    public string OverlayAudioCoverageText => OverlayValueCatalog.CoverageText;

    public double FlightHudBackgroundOpacity
    {
        get => _flightHudBackgroundOpacity;
        set
        {
            // NaN and infinities become 0.0 and other values are clamped to 0..1, so 1.5 is stored
            // as 1.0.
            double clamped = double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 0.0;
            // Changes under 0.001 are ignored and neither raised nor saved; moving from 0.5 to
            // 0.4995 does nothing.
            if (Math.Abs(_flightHudBackgroundOpacity - clamped) < 0.001) return;
            _flightHudBackgroundOpacity = clamped;
            Raise(); Raise(nameof(FlightHudBackgroundOpacityText));
            SettingsStore.SaveFlightHudBackgroundOpacity(clamped);
        }
    }

    /// <summary>
    /// Shown as a whole percentage, so 0.456 reads "46%".
    /// </summary>
    public string FlightHudBackgroundOpacityText => (_flightHudBackgroundOpacity * 100.0).ToString("F0", CultureInfo.InvariantCulture) + "%";

    public double FlightHudLineOpacity
    {
        get => _flightHudLineOpacity;
        set
        {
            // Same clamping and 0.001 change tolerance as the background opacity.
            double clamped = double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 0.0;
            if (Math.Abs(_flightHudLineOpacity - clamped) < 0.001) return;
            _flightHudLineOpacity = clamped;
            Raise(); Raise(nameof(FlightHudLineOpacityText));
            SettingsStore.SaveFlightHudLineOpacity(clamped);
        }
    }

    public string FlightHudLineOpacityText => (_flightHudLineOpacity * 100.0).ToString("F0", CultureInfo.InvariantCulture) + "%";

    public bool FlightHudHideAtmoInSpace
    {
        get => _flightHudHideAtmoInSpace;
        set
        {
            if (_flightHudHideAtmoInSpace == value) return;
            _flightHudHideAtmoInSpace = value;
            // ShowAtmoHudElements depends on this flag, so it must be raised too or the bound
            // atmosphere elements would not update.
            Raise(); Raise(nameof(ShowAtmoHudElements));
            SettingsStore.SaveFlightHudHideAtmoInSpace(value);
        }
    }

    public bool FlightHudEssentialsPreset
    {
        get => _flightHudEssentialsPreset;
        set
        {
            if (_flightHudEssentialsPreset == value) return;
            _flightHudEssentialsPreset = value;
            // Only this property is raised; nothing in this class derives from the preset flag.
            Raise();
            SettingsStore.SaveFlightHudEssentialsPreset(value);
        }
    }

    public bool FlightHudAutoHideInMenus
    {
        get => _flightHudAutoHideInMenus;
        set
        {
            if (_flightHudAutoHideInMenus == value) return;
            _flightHudAutoHideInMenus = value;
            // The menu-hide decision reads this flag, so it is re-raised here.
            Raise(); Raise(nameof(ShouldHideFlightHudForMenu));
            SettingsStore.SaveFlightHudAutoHideInMenus(value);
        }
    }

    /// <summary>
    /// Hides only when the option is on and either the menu flag is set or the game state equals
    /// either front-end spelling, ignoring case.
    /// </summary>
    public bool ShouldHideFlightHudForMenu => FlightHudAutoHideInMenus && (IsGameMenuOpen ||
        string.Equals(S.GameState, "GAME_STATE_FRONT_END", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(S.GameState, "FRONT_END", StringComparison.OrdinalIgnoreCase));

    public double CommsHudBackgroundOpacity
    {
        get => _commsHudBackgroundOpacity;
        set
        {
            // Same clamping and change tolerance as the flight HUD opacities, stored and saved
            // separately.
            double clamped = double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 0.0;
            if (Math.Abs(_commsHudBackgroundOpacity - clamped) < 0.001) return;
            _commsHudBackgroundOpacity = clamped;
            Raise(); Raise(nameof(CommsHudBackgroundOpacityText));
            SettingsStore.SaveCommsHudBackgroundOpacity(clamped);
        }
    }

    public string CommsHudBackgroundOpacityText => (_commsHudBackgroundOpacity * 100.0).ToString("F0", CultureInfo.InvariantCulture) + "%";

    public double CommsHudLineOpacity
    {
        get => _commsHudLineOpacity;
        set
        {
            // NaN or infinity becomes 0.0; other values are clamped to 0..1 before the 0.001
            // change check.
            double clamped = double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 0.0;
            if (Math.Abs(_commsHudLineOpacity - clamped) < 0.001) return;
            _commsHudLineOpacity = clamped;
            Raise(); Raise(nameof(CommsHudLineOpacityText));
            SettingsStore.SaveCommsHudLineOpacity(clamped);
        }
    }

    public string CommsHudLineOpacityText => (_commsHudLineOpacity * 100.0).ToString("F0", CultureInfo.InvariantCulture) + "%";

    public bool CommsHudAutoHideInMenus
    {
        get => _commsHudAutoHideInMenus;
        set
        {
            if (_commsHudAutoHideInMenus == value) return;
            _commsHudAutoHideInMenus = value;
            // Re-raises the comms menu-hide decision, which reads this flag.
            Raise(); Raise(nameof(ShouldHideCommsHudForMenu));
            SettingsStore.SaveCommsHudAutoHideInMenus(value);
        }
    }

    /// <summary>
    /// Uses the same menu and front-end test as the flight HUD, gated by the comms option.
    /// </summary>
    public bool ShouldHideCommsHudForMenu => CommsHudAutoHideInMenus && (IsGameMenuOpen ||
        string.Equals(S.GameState, "GAME_STATE_FRONT_END", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(S.GameState, "FRONT_END", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Any altitude reading counts; density counts only above 0.0001, so a density of 0.00005 with
    /// no altitudes gives false.
    /// </summary>
    public bool HasAltitudeValue =>
        S.Altitude is not null
        || S.RadarAltitude is not null
        || (S.AtmosphericDensity is { } density && density > 0.0001);

    /// <summary>
    /// Atmosphere elements stay visible unless hiding is enabled and no altitude evidence exists.
    /// </summary>
    public bool ShowAtmoHudElements => !FlightHudHideAtmoInSpace || HasAltitudeValue;

    public string? MouseHoldKeyText
    {
        get => _mouseHoldKeyText;
        // Each key-text setter compares strings by value and raises only its own name.
        set { if (_mouseHoldKeyText == value) return; _mouseHoldKeyText = value; Raise(); }
    }

    public string? HudMoveHoldKeyText
    {
        get => _hudMoveHoldKeyText;
        set { if (_hudMoveHoldKeyText == value) return; _hudMoveHoldKeyText = value; Raise(); }
    }
    public string? HudMoveUpKeyText
    {
        get => _hudMoveUpKeyText;
        set { if (_hudMoveUpKeyText == value) return; _hudMoveUpKeyText = value; Raise(); }
    }
    public string? HudMoveDownKeyText
    {
        get => _hudMoveDownKeyText;
        set { if (_hudMoveDownKeyText == value) return; _hudMoveDownKeyText = value; Raise(); }
    }
    public string? HudMoveLeftKeyText
    {
        get => _hudMoveLeftKeyText;
        set { if (_hudMoveLeftKeyText == value) return; _hudMoveLeftKeyText = value; Raise(); }
    }
    public string? HudMoveRightKeyText
    {
        get => _hudMoveRightKeyText;
        set { if (_hudMoveRightKeyText == value) return; _hudMoveRightKeyText = value; Raise(); }
    }

    /// <summary>
    /// Returns false for an unknown key or a definition without audio; otherwise true if any linked
    /// rule id matches an existing rule that is enabled, and ids with no matching rule are skipped.
    /// </summary>
    public bool IsOverlayAudioEnabled(string cellKey)
    {
        var definition = OverlayValueCatalog.Find(cellKey);
        if (definition?.HasAudio != true) return false;
        return definition.AudioRuleIds.Any(id =>
            AudioRules.FirstOrDefault(rule => rule.Id == id)?.Enabled == true);
    }

    /// <summary>
    /// Copies the row's single enabled flag onto every matching rule, skipping ids with no rule,
    /// then refreshes the HUD audio so it picks up the new rule states.
    /// </summary>
    public void SetOverlayAudio(OverlayValueRowVm row)
    {
        foreach (var id in row.AudioRuleIds)
        {
            var rule = AudioRules.FirstOrDefault(candidate => candidate.Id == id);
            if (rule is not null) rule.Enabled = row.AudioEnabled;
        }

        HudAudio.Refresh();
    }

    private void SyncAudioUiFromService()
    {
        // Lets each rule re-read its state, so the list matches the audio service after outside
        // changes.
        foreach (var rule in AudioRules) rule.Refresh();
    }

    public void AddOverlayValue(OverlayValueRowVm row)
    {
        // The Contains check keeps a row from being added twice.
        if (!AddedOverlayValues.Contains(row)) AddedOverlayValues.Add(row);
    }

    public void RemoveOverlayValue(OverlayValueRowVm row) => AddedOverlayValues.Remove(row);

    /// <summary>
    /// Having no clips outranks muting, and muting outranks an error, so a muted service with an
    /// error still reads MUTED.
    /// </summary>
    public string VoiceStatusText => _audio.HasAvailableClips ? (_audio.Muted ? "MUTED" : _audio.LastError is null ? "READY" : "AUDIO ERROR") : "NO CLIPS";

    public Brush VoiceStatusBrush => _audio.HasAvailableClips ? (_audio.Muted ? UiBrushes.Amber : _audio.LastError is null ? UiBrushes.Green : UiBrushes.Red) : UiBrushes.Red;

    public string CurrentShipClass => S.ShipClass ?? "";
    public string CurrentShipDisplay => Clean(S.ShipClass);
    /// <summary>
    /// A non-null state is the live-telemetry test that most readouts below use as their first
    /// gate.
    /// </summary>
    public bool IsTelemetryLive => _state is not null;
    /// <summary>
    /// Shows the ship display name only when a profile exists for the current ship class.
    /// </summary>
    public string GModelProfileText => _gForceSettings.HasProfile(S.ShipClass)
        ? $"SHIP PROFILE // {CurrentShipDisplay}"
        : "GLOBAL DEFAULT";

    public string GModelLearningText
    {
        get
        {
            // Checks run in order: no telemetry, then no ship class, then no profile or zero
            // sessions, before learned details are shown.
            if (_state is null) return "PROFILE LEARNING // AWAITING TELEMETRY";
            if (string.IsNullOrWhiteSpace(S.ShipClass)) return "PROFILE LEARNING // NO SHIP DETECTED";

            var info = _gForceSettings.GetLearningInfo(S.ShipClass);
            if (!info.HasProfile || info.Sessions == 0)
                return $"LEARNING // {CurrentShipDisplay} // COLLECTING G EXPOSURE";

            string suggestionSuffix = info.HasSuggestion ? " // SUGGESTION READY" : string.Empty;
            // The samples count uses the current culture's grouping, and the suggestion suffix
            // appears only when a suggestion exists.
            return $"LEARNED {info.ConfidenceText} // {info.Sessions} SESSIONS // {info.Samples:N0} SAMPLES{suggestionSuffix}";
        }
    }
    public string GModelSummaryText
    {
        get
        {
            var p = _gForceSettings.Get(S.ShipClass);
            // Lists caution (C), warning (W) and critical (X) G thresholds, each with its seconds
            // value, from the profile for the current ship class.
            return $"C {N(p.CautionG,1)}G / {N(p.CautionSeconds,1)}s · W {N(p.WarningG,1)}G / {N(p.WarningSeconds,1)}s · X {N(p.CriticalG,1)}G / {N(p.CriticalSeconds,1)}s";
        }
    }
    public string GModelDoseText
    {
        get
        {
            var p = _gForceSettings.Get(S.ShipClass);
            // Dose thresholds are shown only when the profile uses the dose model, and the G-safe
            // bonus is appended only when enabled.
            string dose = p.UseDose ? $"DOSE {N(p.DoseCaution,0)} / {N(p.DoseWarning,0)} / {N(p.DoseCritical,0)} G·s" : "DOSE MODEL OFF";
            string gsafe = p.UseGSafe ? " · G-SAFE +" + N(p.GSafeBonusG,1) + "G" : string.Empty;
            return dose + gsafe;
        }
    }

    public string GForceLiveText
    {
        get
        {
            if (_state is null) return "NO TELEMETRY";
            // Levels other than Critical, Warning and Caution all read BELOW THRESHOLD.
            string level = _gForce.Level switch
            {
                GForceLevel.Critical => "G-LOC RISK",
                GForceLevel.Warning => "HIGH G",
                GForceLevel.Caution => "SUSTAINED G",
                _ => "BELOW THRESHOLD"
            };
            return $"{level} // {N(_gForce.CurrentG,1)} G // DOSE {N(_gForce.Dose,0)}";
        }
    }

    public string DoseText => N(_gForce.Dose, 0);
    public string OverlayAlertText
    {
        get
        {
            if (_state is null)
                return "LINK OFFLINE // NO TELEMETRY";

            // Only the first non-clear advisory in list order is shown; OverlayAlertBrush picks it
            // the same way so text and colour agree.
            var alert = Advisories.FirstOrDefault(advisory => advisory.Value.Severity != AdvisorySeverity.Clear);
            if (alert is null)
                return "ALL SYSTEMS NOMINAL";

            // The detail is appended after an em dash only when it is not blank.
            var detail = string.IsNullOrWhiteSpace(alert.Detail) ? string.Empty : " — " + alert.Detail;
            return alert.SeverityText + " // " + alert.Title + detail;
        }
    }

    public Brush OverlayAlertBrush
    {
        get
        {
            if (_state is null)
                return UiBrushes.Muted;

            // Green when every advisory is clear.
            return Advisories.FirstOrDefault(advisory => advisory.Value.Severity != AdvisorySeverity.Clear)?.Brush
                ?? UiBrushes.Green;
        }
    }

    public string OverlayAlertExtraText
    {
        get
        {
            // Counts all non-clear advisories and shows the rest beyond the first, so three alerts
            // give "+2 MORE" and one gives nothing; unlike the text, this does not check for
            // telemetry.
            int alerts = Advisories.Count(advisory => advisory.Value.Severity != AdvisorySeverity.Clear);
            return alerts > 1 ? $"+{alerts - 1} MORE" : string.Empty;
        }
    }

    public Brush TimeToGroundBrush
    {
        get
        {
            // With no time to ground, a live, landed ship with ship data turns cyan; anything else
            // is muted.
            if (D.TimeToGroundSec is not double ttg)
                return IsTelemetryLive && S.HasShipData && S.IsLanded == true ? UiBrushes.Cyan : UiBrushes.Muted;
            double critical = _tuning.Get("ttg", "critical");
            double warning = _tuning.Get("ttg", "warning");
            // Comparisons are strict: with a critical of 5 and a warning of 15, a time of 4 is
            // red, 10 is amber and 15 is green.
            if (ttg < critical) return UiBrushes.Red;
            if (ttg < warning) return UiBrushes.Amber;
            return UiBrushes.Green;
        }
    }

    public string StoppingDistanceValueText
    {
        get
        {
            // A missing or negative distance shows a dash; 2500 m is passed on as 2.5 with unit
            // KM, and 800 m as 800 with unit M.
            if (D.StoppingDistanceM is not double sd || sd < 0) return "—";
            return sd >= 1000.0 ? N(sd / 1000.0, 1) : N(sd, 0);
        }
    }

    public string StoppingDistanceUnitText
    {
        get
        {
            // The unit is empty for a missing, negative or NaN distance, matching the dash case
            // for missing or negative values.
            if (D.StoppingDistanceM is not double sd || !(sd >= 0)) return string.Empty;
            return sd >= 1000.0 ? "KM" : "M";
        }
    }

    public Brush StoppingDistanceBrush => D.StoppingDistanceM is double sd && sd >= 0 ? UiBrushes.Cyan : UiBrushes.Muted;

    public Brush FlightPathBrush
    {
        get
        {
            if (D.FlightPathAngleDeg is not double fpa) return UiBrushes.Muted;
            double green = _tuning.Get("flight", "path-green");
            double cyan = _tuning.Get("flight", "path-cyan");
            double amber = _tuning.Get("flight", "path-amber");
            // Thresholds are checked from highest to lowest with strict comparisons: with green 5,
            // cyan 0 and amber −5, an angle of 3 is cyan and −10 is red.
            if (fpa > green) return UiBrushes.Green;
            if (fpa > cyan) return UiBrushes.Cyan;
            if (fpa > amber) return UiBrushes.Amber;
            return UiBrushes.Red;
        }
    }

    public Brush ClimbGradientBrush
    {
        get
        {
            if (D.ClimbGradientPercent is not double cg) return UiBrushes.Muted;
            double green = _tuning.Get("flight", "climb-green");
            double cyan = _tuning.Get("flight", "climb-cyan");
            double amber = _tuning.Get("flight", "climb-amber");
            // Uses the climb thresholds in the same highest-first order as the flight path angle.
            if (cg > green) return UiBrushes.Green;
            if (cg > cyan) return UiBrushes.Cyan;
            if (cg > amber) return UiBrushes.Amber;
            return UiBrushes.Red;
        }
    }

    public string ClimbLineText => "CLIMB " + ClimbGradientText + "%";

    /// <summary>
    /// Needs both live telemetry and ship data; otherwise a dash is shown.
    /// </summary>
    public string GStatusText => _state is not null && S.HasShipData ? (_gForce.Level switch
    {
        GForceLevel.Critical => "CRITICAL",
        GForceLevel.Warning => "WARNING",
        GForceLevel.Caution => "CAUTION",
        _ => "CLEAR"
    }) : "—";

    /// <summary>
    /// Critical and Warning share red; the clear colour is green only when telemetry state exists,
    /// and ship data is not checked here.
    /// </summary>
    public Brush GStatusBrush => _gForce.Level switch
    {
        GForceLevel.Critical => UiBrushes.Red,
        GForceLevel.Warning => UiBrushes.Red,
        GForceLevel.Caution => UiBrushes.Amber,
        _ => _state is null ? UiBrushes.Muted : UiBrushes.Green
    };

    public string GDoseLineText => "DOSE " + DoseText;
    public Brush GDoseBrush
    {
        get
        {
            if (_state is null || !S.HasShipData)
                return UiBrushes.Muted;

            var profile = _gForceSettings.Get(S.ShipClass);
            // Inclusive comparisons against the profile's warning and caution doses: with caution
            // 100 and warning 200, a dose of 150 is amber and 200 is red; the critical dose is not
            // used here.
            if (_gForce.Dose >= profile.DoseWarning) return UiBrushes.Red;
            if (_gForce.Dose >= profile.DoseCaution) return UiBrushes.Amber;
            return UiBrushes.Green;
        }
    }

    public string ShieldStatusText
    {
        get
        {
            if (_state is null || !S.HasShipData) return "—";

            // Nav mode overrides every shield readout.
            if (IsNavMode)
                return "NAV MODE";

            // Priority is draining faster than 0.1 percent per second with a positive time-down,
            // then a positive recharge ETA, then a full shield of at least 99.5 percent.
            if (D.ShieldDamageRatePercentPerSec is double dr && dr > 0.1 && D.ShieldTimeToDownSec is double ttd && ttd > 0) return TimeShort(D.ShieldTimeToDownSec);
            if (D.ShieldRechargeEtaSec is double eta && eta > 0) return "FULL " + TimeShort(D.ShieldRechargeEtaSec);
            return ShieldPct >= 99.5 ? "FULL" : "—";
        }
    }

    public Brush ShieldStatusBrush
    {
        get
        {
            if (_state is null || !S.HasShipData)
                return UiBrushes.Muted;

            if (IsNavMode)
                return UiBrushes.Cyan;

            // Draining is judged like the text, but any time-down value is compared against the
            // tuning thresholds, and lower means worse.
            if (D.ShieldDamageRatePercentPerSec is double dr && dr > 0.1 && D.ShieldTimeToDownSec is double ttd)
            {
                double critical = _tuning.Get("shield", "ttd-critical");
                double warning = _tuning.Get("shield", "ttd-warning");
                if (ttd < critical) return UiBrushes.Red;
                if (ttd < warning) return UiBrushes.Amber;
                return UiBrushes.Green;
            }

            // For recharge a shorter ETA is better: below recharge-green is green, below
            // recharge-amber amber, otherwise red.
            if (D.ShieldRechargeEtaSec is double eta)
            {
                double green = _tuning.Get("shield", "recharge-green");
                double amber = _tuning.Get("shield", "recharge-amber");
                if (eta < green) return UiBrushes.Green;
                if (eta < amber) return UiBrushes.Amber;
                return UiBrushes.Red;
            }

            return ShieldPct >= 99.5 ? UiBrushes.Green : UiBrushes.Muted;
        }
    }

    public string ShieldRechargeText
    {
        get
        {
            // Nav mode hides recharge data just as it does for the shield status.
            if (_state is null || !S.HasShipData || IsNavMode) return "—";
            if (D.ShieldRechargeEtaSec is double eta && eta > 0) return TimeShort(D.ShieldRechargeEtaSec);
            return ShieldPct >= 99.5 ? "FULL" : "—";
        }
    }

    public Brush ShieldRechargeBrush
    {
        get
        {
            if (_state is null || !S.HasShipData || IsNavMode) return UiBrushes.Muted;
            // A full shield is green before the ETA is consulted, so a leftover ETA cannot colour
            // a full shield.
            if (ShieldPct >= 99.5) return UiBrushes.Green;
            if (D.ShieldRechargeEtaSec is double eta)
            {
                double green = _tuning.Get("shield", "recharge-green");
                double amber = _tuning.Get("shield", "recharge-amber");
                if (eta < green) return UiBrushes.Green;
                if (eta < amber) return UiBrushes.Amber;
                return UiBrushes.Red;
            }

            return UiBrushes.Muted;
        }
    }

    public string ShieldRechargeLineText => "RECHARGE " + ShieldRechargeText;
}
