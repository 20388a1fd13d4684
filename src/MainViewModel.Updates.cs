/*
 * Turns the latest telemetry state into display text, brushes and percentages for bindings, and
 * holds the per-update steps that refresh the view. ProcessEvents drains game events from the
 * service into a capped log that skips quick repeats. UpdateAlertLatches keeps fuel,
 * incoming-damage and shield-recovery latches across frames. UpdateCollections passes those
 * latches to AdvisoryEngine and fills the Advisories collection, which UpdateAudio then forwards
 * to the audio player, so running them in that order uses the current frame's values. UpdateRaw
 * produces a throttled JSON dump of the raw snapshot, and small static formatters turn null, NaN
 * and infinite values into a dash.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using dorvonix.Calculations;
using dorvonix.Models;
using dorvonix.Services;
using Brush = System.Windows.Media.Brush;

namespace dorvonix;

public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Indented output for the raw JSON view, created once and reused by every UpdateRaw call.
    /// </summary>
    private static readonly JsonSerializerOptions RawJsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Read once when the type is initialised; true only when the variable is exactly "1".
    /// </summary>
    private static readonly bool QtDebugEnabled = string.Equals(Environment.GetEnvironmentVariable("DORNETIA_QT_DEBUG"), "1", StringComparison.OrdinalIgnoreCase);
    private static readonly object QtDebugLock = new();
    /// <summary>
    /// Clean checks these in order and strips only the first match, so the specific prefixes must
    /// stay ahead of the generic VEHICLE_ and ACTOR_: "VEHICLE_TYPE_FIGHTER" loses "VEHICLE_TYPE_"
    /// rather than just "VEHICLE_".
    /// </summary>
    private static readonly string[] CleanPrefixes =
    {
        "VEHICLE_COMPONENT_DEPLOYMENT_STATE_", "ACTOR_LOCOMOTION_STATE_", "ACTOR_OPERATOR_MODE_",
        "VEHICLE_MASTER_MODE_", "GAME_STATE_", "DOOR_OPEN_STATE_", "DOOR_LOCK_STATE_",
        "ANNUNCIATOR_STATE_", "COUNTERMEASURE_TYPE_", "GAME_EVENT_TYPE_", "CREW_ROLE_",
        "VEHICLE_TYPE_", "VEHICLE_", "ACTOR_"
    };

    /// <summary>
    /// Flag properties render through B as ON, OFF or "-", and their brush is green only for an
    /// explicit true, so false and unknown look the same muted colour.
    /// </summary>
    public Brush IfcsStabilityBrush => OnOffBrush(S.IfcsStability);
    public string IfcsCoreText => B(S.IfcsCore);
    public Brush IfcsCoreBrush => OnOffBrush(S.IfcsCore);
    public string IfcsCommandText => B(S.IfcsCommandBehaviour);
    public Brush IfcsCommandBrush => OnOffBrush(S.IfcsCommandBehaviour);
    public string SpacebrakeBoostText => B(S.SpacebrakeEnablesBoost);
    public Brush SpacebrakeBoostBrush => OnOffBrush(S.SpacebrakeEnablesBoost);
    public string AdvancedHudScmText => B(S.AdvancedHudScm);
    public Brush AdvancedHudScmBrush => OnOffBrush(S.AdvancedHudScm);
    public string AdvancedHudNavText => B(S.AdvancedHudNav);
    public Brush AdvancedHudNavBrush => OnOffBrush(S.AdvancedHudNav);
    public string AdvancedHudLabelsText => B(S.AdvancedHudLabels);
    public Brush AdvancedHudLabelsBrush => OnOffBrush(S.AdvancedHudLabels);
    public string CoursePredictionText => B(S.CoursePrediction);
    public Brush CoursePredictionBrush => OnOffBrush(S.CoursePrediction);
    /// <summary>
    /// An unknown mode shows a dash and a muted brush; either known mode shows cyan.
    /// </summary>
    public string PipModeText => S.UseLagPips.HasValue ? (S.UseLagPips.Value ? "LAG" : "LEAD") : "—";
    public Brush HudPipModeBrush => S.UseLagPips.HasValue ? UiBrushes.Cyan : UiBrushes.Muted;
    public string SinglePipsText => B(S.UseSinglePips);
    public string FadingPipsText => B(S.UseFadingPips);
    public string StaggeredFireText => B(S.StaggeredFire);
    public Brush StaggeredFireBrush => OnOffBrush(S.StaggeredFire);
    public string PrecisionLinesText => B(S.PrecisionLines);
    public string MagnifiedUiText => B(S.MagnifiedUi);
    public string FallbackConvergenceText => B(S.FallbackConvergenceDistance);

    public double FfbGunfirePct => FfbLevelPercent(S.ForceFeedbackGunfire);
    public string FfbGunfireText => FfbLevelText(S.ForceFeedbackGunfire);
    /// <summary>
    /// The percentage is compared rather than the raw level, so 0.02 (2%) turns amber while 0.01
    /// (1%) stays muted.
    /// </summary>
    public Brush FfbGunfireBrush => FfbLevelPercent(S.ForceFeedbackGunfire) > 1 ? UiBrushes.Amber : UiBrushes.Muted;
    public double FfbStickShakerPct => FfbLevelPercent(S.ForceFeedbackStickShaker);
    public string FfbStickShakerText => FfbLevelText(S.ForceFeedbackStickShaker);
    public Brush FfbStickShakerBrush => FfbLevelPercent(S.ForceFeedbackStickShaker) > 1 ? UiBrushes.Red : UiBrushes.Muted;
    public string FfbAngularXText => FormatAxisFeedback(S.ForceFeedbackAngularX);
    public string FfbAngularYText => FormatAxisFeedback(S.ForceFeedbackAngularY);
    public string FfbAngularZText => FormatAxisFeedback(S.ForceFeedbackAngularZ);
    public string FfbLinearXText => FormatAxisFeedback(S.ForceFeedbackLinearX);
    public string FfbLinearYText => FormatAxisFeedback(S.ForceFeedbackLinearY);
    public string FfbLinearZText => FormatAxisFeedback(S.ForceFeedbackLinearZ);

    // Levels at or below 1 are fractions; larger values are already percentages.
    private static double FfbLevelPercent(double? value)
    {
        // Null, NaN and infinite levels give 0. For example, 0.35 becomes 35, 1 becomes 100, 250
        // is clamped to 100, and -0.5 becomes -50 and then 0.
        if (value is not { } level || double.IsNaN(level) || double.IsInfinity(level))
            return 0;
        return System.Math.Clamp(level <= 1 ? level * 100 : level, 0, 100);
    }

    /// <summary>
    /// Uses the same split at 1 as FfbLevelPercent, but without clamping: 0.35 prints "35%", while
    /// 2.5 prints "2.50" with no percent sign.
    /// </summary>
    private static string FfbLevelText(double? value)
    {
        if (value is not { } level || double.IsNaN(level) || double.IsInfinity(level))
            return "—";
        if (level <= 1)
            return (level * 100).ToString("F0", CultureInfo.InvariantCulture) + "%";
        return level.ToString("F2", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A null axis gives a single dash; a present axis with a missing value shows a dash in that
    /// slot through N.
    /// </summary>
    private static string FormatAxisFeedback(AxisFeedbackInfo? axis) =>
        axis is null ? "—" : "R " + N(axis.Resistance, 2) + " / D " + N(axis.Damping, 2);

    /// <summary>
    /// The text shows a dash when the percentage is unknown, while the Pct properties fall back to
    /// 0 for gauges; health and oxygen pass thresholds 40 and 20 to UiBrushes.ForPercent.
    /// </summary>
    public string HealthText => PctText(S.Health, S.HealthMax);
    public double HealthPct => FlightMath.Percent(S.Health, S.HealthMax).GetValueOrDefault();
    public Brush HealthBrush => UiBrushes.ForPercent(FlightMath.Percent(S.Health, S.HealthMax), 40, 20);
    public string OxygenText => PctText(S.Oxygen, S.OxygenMax);
    public double OxygenPct => FlightMath.Percent(S.Oxygen, S.OxygenMax).GetValueOrDefault();
    public Brush OxygenBrush => UiBrushes.ForPercent(FlightMath.Percent(S.Oxygen, S.OxygenMax), 40, 20);
    public string HungerText => PctText(S.Hunger, S.HungerMax);
    public double HungerPct => FlightMath.Percent(S.Hunger, S.HungerMax).GetValueOrDefault();
    public string ThirstText => PctText(S.Thirst, S.ThirstMax);
    public double ThirstPct => FlightMath.Percent(S.Thirst, S.ThirstMax).GetValueOrDefault();
    public string BodyTempText => N(S.BodyTemperature, 1);
    public string HeartRateText => N(S.HeartRate, 0);
    public string GravityText => N(S.Gravity, 2);
    public string IntoxicationText => N(S.Intoxication, 2);
    public string ExternalTempText => N(S.ExternalTemperature, 1);
    public string BreathableText => S.BreathableAtmosphere.HasValue ? (S.BreathableAtmosphere.Value ? "YES" : "NO") : "—";
    public Brush BreathableBrush => S.BreathableAtmosphere switch
    {
        true => UiBrushes.Green,
        false => UiBrushes.Red,
        null => UiBrushes.Muted
    };
    public string RadiationText => N(S.AmbientRadiation, 2);

    public string RawJson => _rawJson;
    /// <summary>
    /// The character count covers the text actually shown, including any truncation marker or error
    /// message.
    /// </summary>
    public string RawSummaryText => _state is null
        ? "NO FRAME"
        : $"{_rawJson.Length:N0} CHARS // {S.Raw.Count} ROOT FIELDS";

    private void ProcessEvents()
    {
        // Nothing is stamped or logged when the drained batch is empty.
        var events = _service.TakeEvents();
        if (events.Count == 0)
            return;

        // One local-time stamp is shared by every event in the batch.
        var stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        foreach (var ev in events)
        {
            var now = DateTime.UtcNow;
            // The same event text within 3 s is treated as a repeat.
            if (_eventSeen.TryGetValue(ev, out var seenAt) && (now - seenAt).TotalSeconds < 3)
                continue;
            // The seen time is refreshed only when an event is logged, so a message repeating
            // every 2 s is logged at 0 s, skipped at 2 s and logged again at 4 s.
            _eventSeen[ev] = now;
            // The newest entry goes first, and the list is trimmed from the end to 150 entries.
            GameEvents.Insert(0, new LogItem(stamp, "GAME", Clean(ev)));
            while (GameEvents.Count > 150)
                GameEvents.RemoveAt(GameEvents.Count - 1);
        }

        // Pruning starts only above 200 keys and removes just the entries older than 5 minutes, so
        // the map can stay above 200 when all of its entries are recent.
        if (_eventSeen.Count > 200)
        {
            var cutoff = DateTime.UtcNow.AddMinutes(-5);
            foreach (var key in _eventSeen.Where(kv => kv.Value < cutoff).Select(kv => kv.Key).ToList())
                _eventSeen.Remove(key);
        }
    }

    private void UpdateCollections()
    {
        var advisories = new List<AdvisoryVm>();
        // Without a state there is a single informational advisory and the engine is not
        // consulted.
        if (_state is null)
        {
            advisories.Add(new AdvisoryVm(new Advisory("link-down", AdvisorySeverity.Info, AdvisoryCategory.Systems,
                "NO TELEMETRY LINK", "Connect to the local game telemetry server.", null)));
        }
        else
        {
            // Receives the latches kept by UpdateAlertLatches and tuning lookups; an empty result
            // is replaced by one nominal entry, so Advisories is never empty.
            advisories.AddRange(AdvisoryEngine.Evaluate(S, D, _gForce, _hydrogenFuelLatched, _incomingDamageActive,
                    _tuning.Get, IsShieldAlertSuppressed)
                .Select(advisory => new AdvisoryVm(advisory)));
            if (advisories.Count == 0)
            {
                advisories.Add(new AdvisoryVm(new Advisory("nominal", AdvisorySeverity.Info, AdvisoryCategory.Systems,
                    S.HasShipData ? "ALL SYSTEMS NOMINAL" : "PILOT ONLY — NO SHIP DATA",
                    S.HasShipData ? "No active flight, combat or systems advisories." : "Ship telemetry is only published while seated.",
                    null)));
            }
        }
        // Sync leaves the collection untouched when nothing changed, which avoids needless binding
        // refreshes every frame.
        Sync(Advisories, advisories);

        // The brush is muted only when power is explicitly off and green only when the weapon is
        // explicitly ready; unknown power or readiness shows amber.
        Sync(Weapons, S.Weapons.Select(w => new WeaponVm(
            Clean(w.Name),
            B(w.Powered),
            B(w.Ready),
            B(w.Active),
            w.Powered == false ? UiBrushes.Muted : (w.Ready == true ? UiBrushes.Green : UiBrushes.Amber))).ToList());

        Sync(Countermeasures, S.Countermeasures.Select(c => new CountermeasureVm(Clean(c.Name), N(c.Count, 0))).ToList());

        // In nav mode shield faces are emptied rather than left showing stale values.
        if (IsNavMode)
        {
            Sync(ShieldFaces, Array.Empty<ShieldFaceVm>());
        }
        else
        {
            Sync(ShieldFaces, S.ShieldFaces.Select(f =>
            {
                // Uses the single-argument Percent overload; an unknown level counts as 0 for the
                // bar, and the brush thresholds are 50 and 20.
                var pct = FlightMath.Percent(f.Level).GetValueOrDefault();
                return new ShieldFaceVm(Clean(f.Name), PctText(f.Level), pct, UiBrushes.ForPercent(pct, 50, 20));
            }).ToList());
        }

        // A state string takes priority over the On flag; without one, On maps to ON, OFF or a
        // dash. The brush is red for major and amber for minor, but only when On is true.
        Sync(Annunciators, S.Annunciators.Select(a => new AnnunciatorVm(
            Clean(a.Name),
            a.State is null ? (a.On.HasValue ? (a.On.Value ? "ON" : "OFF") : "—") : Clean(a.State),
            a.On == true ? (a.Major ? UiBrushes.Red : UiBrushes.Amber) : UiBrushes.Muted)).ToList());

        // Holds only the annunciators that are explicitly on; those without a state read "ON".
        Sync(ActiveAnnunciators, S.Annunciators
            .Where(a => a.On == true)
            .Select(a => new AnnunciatorVm(Clean(a.Name), a.State is null ? "ON" : Clean(a.State), a.Major ? UiBrushes.Red : UiBrushes.Amber))
            .ToList());
    }

    private void UpdateAlertLatches()
    {
        // Without ship data every latch and timer is reset, so a later session starts clean.
        if (_state is null || !S.HasShipData)
        {
            _hydrogenFuelLatched = false;
            _incomingDamageActive = false;
            _lastIncomingDamageAt = DateTime.MinValue;
            _incomingConfirmFrames = 0;
            _shieldRecoveringFromOff = false;
            _shieldAlertSuppressUntilUtc = DateTime.MinValue;
            return;
        }

        var now = DateTime.UtcNow;

        // While shields are intentionally off, keep the recovery latch set and push the
        // suppression window 6 s ahead; once they come back, release the latch when the level
        // is high enough again or a real decline shows after the window.
        if (IsShieldIntentionallyOff)
        {
            _shieldRecoveringFromOff = true;
            _shieldAlertSuppressUntilUtc = now.AddSeconds(6);
        }
        else if (_shieldRecoveringFromOff)
        {
            // With no shield level, the latch is released once the annunciator fallback reports 1
            // or the suppression window has passed.
            if (!S.ShieldLevel.HasValue)
            {
                if (GetAnnunciatorShieldFallbackState() == 1 || now >= _shieldAlertSuppressUntilUtc)
                    _shieldRecoveringFromOff = false;
            }
            else
            {
                // The recovered level is the tuned critical level with a floor of 20: tuning 15
                // gives 20, and tuning 30 gives 30.
                var recoveredLevel = System.Math.Max(20, _tuning.Get("shield", "adv-critical"));
                var declining = now >= _shieldAlertSuppressUntilUtc && D.ShieldPercentRate < -0.5;
                if (ShieldPct >= recoveredLevel || declining)
                    _shieldRecoveringFromOff = false;
            }
        }

        // Fuel latch: set at the trigger level, cleared only above the rearm level.
        var fuelPct = FlightMath.Percent(S.HydrogenFuel);
        var fuelTrigger = _tuning.Get("fuel", "audio-trigger");
        var fuelRearm = _tuning.Get("fuel", "audio-rearm");
        // An unknown fuel level leaves the latch as it was. For example, with a trigger of 10 and
        // a rearm of 20, 10% sets the latch, 15% keeps it, and 21% clears it.
        if (fuelPct is { } fuel)
        {
            if (fuel <= fuelTrigger)
                _hydrogenFuelLatched = true;
            else if (fuel > fuelRearm)
                _hydrogenFuelLatched = false;
        }

        // Incoming damage: latch after enough consecutive frames above the rate, clear after a quiet period.
        var shieldRate = IsShieldAlertSuppressed ? 0 : D.ShieldDamageRatePercentPerSec.GetValueOrDefault();
        var hullRate = D.HullDamageRatePercentPerSec.GetValueOrDefault();
        // The larger of the two rates drives the latch; shield damage counts as 0 while shield
        // alerts are suppressed.
        var damageRate = System.Math.Max(shieldRate, hullRate);
        var rateThreshold = _tuning.Get("incoming", "audio-rate");
        // The confirm count is rounded and kept at 1 or more: 2.6 becomes 3, and 0 becomes 1.
        var confirmFrames = System.Math.Max(1, (int)System.Math.Round(_tuning.Get("incoming", "audio-confirm")));
        var quietSeconds = _tuning.Get("incoming", "audio-quiet");

        // A single frame at or below the threshold restarts the count.
        if (damageRate > rateThreshold)
            _incomingConfirmFrames++;
        else
            _incomingConfirmFrames = 0;

        // Each confirmed frame refreshes the timestamp and returns before the quiet check, so the
        // latch clears only quietSeconds after the last confirmed frame.
        if (_incomingConfirmFrames >= confirmFrames)
        {
            _incomingDamageActive = true;
            _lastIncomingDamageAt = DateTime.UtcNow;
            return;
        }

        if (_incomingDamageActive && (DateTime.UtcNow - _lastIncomingDamageAt).TotalSeconds >= quietSeconds)
            _incomingDamageActive = false;
    }

    private void UpdateAudio()
    {
        // Reset runs once when the link drops, not on every frame without data.
        if (_state is null || !_service.Running)
        {
            if (_audioArmed)
            {
                _audio.Reset();
                _audioArmed = false;
            }
            return;
        }

        _audioArmed = true;
        // The audio player receives a fresh list of the advisories UpdateCollections just placed
        // in Advisories.
        _audio.Update(Advisories.Select(advisory => advisory.Value).ToList());
    }

    private void UpdateRaw()
    {
        if (_state is null)
        {
            _rawJson = "—";
            return;
        }

        // Serialising at most once per second limits the cost of large snapshots; a null state
        // still shows the dash immediately.
        if ((DateTime.UtcNow - _lastRawAt).TotalSeconds < 1)
            return;
        _lastRawAt = DateTime.UtcNow;

        try
        {
            var json = JsonSerializer.Serialize(_state.Snapshot.Raw, RawJsonOptions);
            // Keeps the first 200000 characters and appends a marker, which bounds the text the
            // view binds to.
            _rawJson = json.Length > 200000 ? json.Substring(0, 200000) + "\n… truncated" : json;
        }
        catch (Exception ex)
        {
            // A serialisation failure shows its message in the view instead of propagating out of
            // the update.
            _rawJson = "RAW SERIALISATION ERROR: " + ex.Message;
        }
    }

    private void AddSystemLog(string text)
    {
        SystemLog.Insert(0, new LogItem(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), "SYS", text));
        while (SystemLog.Count > 150)
            SystemLog.RemoveAt(SystemLog.Count - 1);
    }

    private static void Sync<T>(ObservableCollection<T> target, IReadOnlyList<T> source)
    {
        // Items are compared with their default equality; any difference rebuilds the whole
        // collection with Clear followed by Add instead of patching individual items.
        if (target.Count == source.Count && target.SequenceEqual(source))
            return;
        target.Clear();
        foreach (var item in source)
            target.Add(item);
    }

    private static string N(double? value, int digits = 1)
    {
        if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value))
            return "—";
        // The number of digits becomes a fixed-point format in the invariant culture, so 3.14159
        // with 2 digits prints "3.14".
        return value.Value.ToString("F" + digits, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Uses grouped formatting, so 12345 prints "12,345".
    /// </summary>
    private static string N(long? value, int digits = 0) =>
        value.HasValue ? value.Value.ToString("N" + digits, CultureInfo.InvariantCulture) : "—";

    private static string PctText(double? current, double? max = null)
    {
        // With a max, the two-argument Percent overload is used; otherwise the single-argument one
        // is used.
        var pct = max.HasValue ? FlightMath.Percent(current, max) : FlightMath.Percent(current);
        return pct.HasValue ? pct.Value.ToString("F0", CultureInfo.InvariantCulture) + "%" : "—";
    }

    private static string B(bool? value) => value.HasValue ? (value.Value ? "ON" : "OFF") : "-";

    /// <summary>
    /// Null, NaN and infinity all become 0, so callers can do arithmetic without checks.
    /// </summary>
    private static double Finite(double? value) =>
        value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value) ? value.Value : 0;

    /// <summary>
    /// For example, 75 of 300 gives 25, 450 of 300 is clamped to 100, and a maximum of 0 or less
    /// gives 0.
    /// </summary>
    private static double GaugePercent(double? value, double maximum)
    {
        if (!value.HasValue || double.IsNaN(value.Value) || double.IsInfinity(value.Value) || maximum <= 0)
            return 0;
        return System.Math.Clamp(value.Value / maximum * 100, 0, 100);
    }

    private static double NormalizeHeading(double? heading)
    {
        // C# remainder keeps the sign, so -30 stays -30 and is shifted to 330; 725 becomes 5, and
        // null becomes 0.
        var h = Finite(heading) % 360;
        return h < 0 ? h + 360 : h;
    }

    private static Brush OnOffBrush(bool? value) => value == true ? UiBrushes.Green : UiBrushes.Muted;

    /// <summary>
    /// Zero and negative durations show a dash. For example, 45.6 gives "46 S", 125 gives "2M 05S",
    /// 3725 gives "1H 02M", and a full day or more gives "&gt; 24H".
    /// </summary>
    private static string TimeShort(double? seconds)
    {
        if (!seconds.HasValue || double.IsNaN(seconds.Value) || double.IsInfinity(seconds.Value) || seconds.Value <= 0)
            return "—";

        var s = seconds.Value;
        if (s < 60)
            return s.ToString("F0", CultureInfo.InvariantCulture) + " S";
        if (s < 3600)
            return $"{(int)(s / 60)}M {((int)(s % 60)).ToString("D2", CultureInfo.InvariantCulture)}S";
        if (s < 86400)
            return $"{(int)(s / 3600)}H {((int)(s % 3600 / 60)).ToString("D2", CultureInfo.InvariantCulture)}M";
        return "> 24H";
    }

    private static string? ContextText(string? raw)
    {
        // Maps anything Clean turns into a dash to null, so callers can hide an empty context.
        var text = Clean(raw);
        return text == "—" ? null : text;
    }

    private static string Clean(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "—";

        var text = raw;
        foreach (var prefix in CleanPrefixes)
        {
            if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(prefix.Length);
                break;
            }
        }

        // Prefix matching ignores case, so "game_state_in_flight" becomes "IN FLIGHT", and a value
        // that cleans to "UNSPECIFIED" shows a dash.
        var cleaned = text.Replace('_', ' ').ToUpperInvariant().Trim();
        return string.IsNullOrEmpty(cleaned) || cleaned == "UNSPECIFIED" ? "—" : cleaned;
    }

    /// <summary>
    /// A null name is passed through as-is to PropertyChanged.
    /// </summary>
    private void Raise(string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// An empty property name tells WPF bindings that every property has changed, which refreshes
    /// all of the computed properties above in one notification.
    /// </summary>
    private void RaiseAll() => Raise(string.Empty);
}
