/*
 * Assembles a plain-text snapshot of live game and app state for the AI assistant, and also holds
 * the demo-mode switch, disposal and link-status properties of the main view model. GetAiContext
 * builds a "LABEL: value" flight line through Add and Num, then adds advisories, recent log
 * events, player statistics, fleet awareness and contexts from Ai, CargoRoute and the tracked
 * contract into one AiContextSnapshot. OnLocalTacticalEventForAi passes tactical events to Ai as
 * combat records, except in demo mode. Toggling IsDemoMode swaps _state between demo frames and
 * the live service state and clears latches and G-force tracking. Dispose unhooks that handler
 * before disposing the objects it calls into.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using dorvonix.Calculations;
using dorvonix.Models;
using dorvonix.Relay.Protocol;
using dorvonix.Services;

namespace dorvonix;

public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Each section falls back to a fixed placeholder when it has no data, so every snapshot field
    /// has text, except the tracked-contract part, which can be empty.
    /// </summary>
    public AiContextSnapshot GetAiContext()
    {
        var flight = new StringBuilder();
        // With no state only log-derived values are reported; "NO LIVE TELEMETRY" is written
        // first, so the following Add calls see non-empty text and put " // " before their
        // entries.
        if (_state is null)
        {
            flight.Append("NO LIVE TELEMETRY");
            Add(flight, "LOG VEHICLE", GameLog.RawCurrentVehicle);
            Add(flight, "LOG LOCATION", EffectiveLocation);
            Add(flight, "JURISDICTION", EffectiveJurisdiction);
            Add(flight, "PLOTTED QT", GameLog.RawPlottedQtDestination);
        }
        else
        {
            // Each percentage may be null and is then skipped below rather than printed as N/A.
            var shield = FlightMath.Percent(S.ShieldLevel);
            var hullPercent = FlightMath.Percent(S.HullHealth, S.HullHealthMax);
            var health = FlightMath.Percent(S.Health, S.HealthMax);
            var fuel = FlightMath.Percent(S.HydrogenFuel);
            var o2 = FlightMath.Percent(S.Oxygen, S.OxygenMax);
            var hunger = FlightMath.Percent(S.Hunger, S.HungerMax);
            var thirst = FlightMath.Percent(S.Thirst, S.ThirstMax);

            Add(flight, "LOCATION", EffectiveLocation);
            Add(flight, "JURISDICTION", EffectiveJurisdiction);
            Add(flight, "PLOTTED QT", GameLog.RawPlottedQtDestination);
            // Ship fields appear only when ship data is present; otherwise the entry reports
            // on-foot/EVA mode and locomotion.
            if (S.HasShipData)
            {
                Add(flight, "SHIP", ShipNameText);
                Add(flight, "ROLE", S.CrewRole);
                Add(flight, "SEAT", S.SeatName);
                Add(flight, "MASTER", S.MasterMode);
                if (S.QuantumSpooled == true)
                {
                    Add(flight, "QT", "SPOOLED");
                }
                // SPEED is always written while in a ship: it prefers D.HorizontalSpeed, falls
                // back to S.Speed, and Num turns a missing value into "N/A".
                Add(flight, "SPEED", Num(D.HorizontalSpeed ?? S.Speed) + " M/S");
                if (S.Heading is { } heading)
                {
                    Add(flight, "HDG", Num(heading, "0") + " DEG");
                }
                if (S.Altitude is { } altitude)
                {
                    Add(flight, "ALT", Num(altitude, "0") + " M");
                }
                if (S.RadarAltitude is { } radarAltitude)
                {
                    Add(flight, "R-ALT", Num(radarAltitude, "0") + " M");
                }
                // Small vertical speeds are dropped: 0.3 is left out, while -0.6 is printed as
                // "VSI: -0.6 M/S".
                if (S.VerticalSpeed is { } vs && Math.Abs(vs) >= 0.5)
                {
                    Add(flight, "VSI", Num(vs) + " M/S");
                }
                if (shield is not null)
                {
                    // Faces below full strength are named after the shield percent.
                    var weakFaces = S.ShieldFaces.Where(f => FlightMath.Percent(f.Level) is < 100).Select(f => f.Name).ToList();
                    // With two faces named A and B below 100%, the entry reads "SHIELD: 80% (A
                    // B)"; with none the suffix is empty.
                    var facesSuffix = weakFaces.Count > 0 ? " (" + string.Join(" ", weakFaces) + ")" : "";
                    Add(flight, "SHIELD", Num(shield, "0") + "%" + facesSuffix);
                }
                if (hullPercent is not null) Add(flight, "HULL", Num(hullPercent, "0") + "%");
                if (fuel is not null) Add(flight, "H2", Num(fuel, "0") + "%");
                if (_quantumFuelDisplayPercent is not null) Add(flight, "QT FUEL", Num(_quantumFuelDisplayPercent, "0") + "%");
                // Endurance must be positive to appear, but a boost time of exactly zero is still
                // reported.
                if (D.FuelEnduranceSec is { } endurance and > 0) Add(flight, "ENDURANCE", Num(endurance, "0") + " S");
                if (D.BoostTimeSec is { } boostTime and >= 0) Add(flight, "BOOST", Num(boostTime) + " S");
                // If S.GMax is null the entry reads like "G: 2.5 (MAX N/A)".
                if (S.GCurrent is { } g) Add(flight, "G", Num(g) + " (MAX " + Num(S.GMax) + ")");
                if (S.IsLanded == true) Add(flight, "STATE", "LANDED");
                Add(flight, "GEAR", S.Gear);
                if (S.Vtol == true) Add(flight, "VTOL", "ON");
                if (S.Decoupled == true) Add(flight, "COUPLED", "DECOUPLED");
                if (S.CruiseMode == true) Add(flight, "CRUISE", "ON");
                if (S.GSafe == false) Add(flight, "GSAFE", "OFF");
                // Either door state alone is enough; Trim removes the space left when one of the
                // two is empty.
                if (!string.IsNullOrWhiteSpace(S.DoorOpenState) || !string.IsNullOrWhiteSpace(S.DoorLockState))
                {
                    Add(flight, "DOORS", (S.DoorOpenState + " " + S.DoorLockState).Trim());
                }
                // Only subsystems reported as explicitly false are listed; a null (unknown) state
                // is not counted as off. Shields count as off when either generators or emitters
                // are off.
                var offline = new List<string>();
                if (S.PowerPlants == false) offline.Add("POWER");
                if (S.Engines == false) offline.Add("ENGINES");
                if (S.WeaponsPower == false) offline.Add("WEAPONS");
                if (S.Coolers == false) offline.Add("COOLERS");
                if (S.ShieldGenerators == false || S.ShieldEmitters == false) offline.Add("SHIELDS");
                if (S.LifeSupport == false) offline.Add("LIFE-SUPPORT");
                if (S.Sensors == false) offline.Add("SENSORS");
                if (offline.Count > 0) Add(flight, "SUBSYSTEMS OFF", string.Join(",", offline));
                if (S.Countermeasures.Count > 0)
                {
                    // A countermeasure stays listed while it still has stock or its count is unknown.
                    var cmList = S.Countermeasures.Where(x => x.Count is not <= 0).Select(x => $"{System.Net.WebUtility.HtmlEncode(x.Name)}: {x.Count}").ToList();
                    if (cmList.Count > 0) Add(flight, "COUNTERMEASURES", string.Join(" ", cmList));
                }
                if (S.Weapons.Count > 0)
                {
                    // At most the first six weapons are named; gimbal state is only reported
                    // alongside a weapon list.
                    var weaponList = S.Weapons.Take(6).Select(w => System.Net.WebUtility.HtmlEncode(w.Name)).ToList();
                    Add(flight, "WEAPONS", string.Join(", ", weaponList));
                    if (S.GimbalsLocked is { } gl) Add(flight, "GIMBALS", gl ? "LOCKED" : "FREE");
                }
                // Only annunciators that are on are listed, capped at six.
                var safetyWarnings = S.Annunciators.Where(x => x.On == true).Take(6).Select(x => System.Net.WebUtility.HtmlEncode(x.Name)).ToList();
                if (safetyWarnings.Count > 0) Add(flight, "COCKPIT WARNINGS", string.Join(", ", safetyWarnings));
                // Combat and missile warnings stay active until their latch times pass; leaving
                // demo mode resets both to MinValue so they read as inactive.
                if (DateTimeOffset.UtcNow <= _combatLatchedUntilUtc) Add(flight, "COMBAT", "ACTIVE");
                if (DateTimeOffset.UtcNow <= _missileLatchedUntilUtc) Add(flight, "MISSILE", "WARNING");
                // Time to ground is shown only between 0 and 120 seconds, exclusive.
                if (D.TimeToGroundSec is { } ttg and > 0 and < 120) Add(flight, "TTG", Num(ttg) + " S");
                if (D.StoppingDistanceM is { } stop and > 1) Add(flight, "STOP DIST", Num(stop, "0") + " M");
            }
            else
            {
                Add(flight, "MODE", "ON FOOT / EVA");
                Add(flight, "LOCOMOTION", S.Locomotion);
            }

            // These body and environment entries are written in both ship and on-foot modes.
            if (health is not null) Add(flight, "HEALTH", Num(health, "0") + "%");
            if (S.HeartRate is { } hr and > 0) Add(flight, "HR", Num(hr, "0") + " BPM");
            if (o2 is not null) Add(flight, "O2", Num(o2, "0") + "%");
            if (hunger is not null) Add(flight, "HUNGER", Num(hunger, "0") + "%");
            if (thirst is not null) Add(flight, "THIRST", Num(thirst, "0") + "%");
            if (S.BodyTemperature is { } bodyTemp) Add(flight, "BODY TEMP", Num(bodyTemp) + " C");
            if (S.ExternalTemperature is { } extTemp) Add(flight, "EXT TEMP", Num(extTemp) + " C");
            if (S.BreathableAtmosphere is { } breathable) Add(flight, "ATMO BREATHABLE", breathable ? "YES" : "NO");
            if (S.Gravity is { } grav) Add(flight, "GRAVITY", Num(grav, "0.00") + " G");
            // Radiation at or below 0.05 and intoxication at or below 0.01 are left out;
            // intoxication is scaled so 0.25 prints as "25%".
            if (S.AmbientRadiation is { } rad and > 0.05) Add(flight, "RADIATION", Num(rad));
            if (S.Intoxication is { } intox and > 0.01) Add(flight, "INTOX", Num(intox * 100, "0") + "%");
            // Unlike Num, this interpolation formats with the current culture, so the thousands
            // separator follows the system locale.
            if (S.Uec is { } uec and >= 0) Add(flight, "WALLET", $"{uec:N0} aUEC");

            if (HasGameState) Add(flight, "GAME STATE", GameStateText);
            if (HasGameMode) Add(flight, "GAME MODE", GameModeText);
            if (HasOperatorMode) Add(flight, "OPERATOR MODE", OperatorModeText);
            if (HasCrimeStat) Add(flight, "CRIMESTAT", CrimeStatText);
            if (S.LocationHierarchy.Count > 0) Add(flight, "LOCATION HIERARCHY", string.Join(" > ", S.LocationHierarchy));
            if (S.ArmisticeZone is { } armistice) Add(flight, "ARMISTICE", armistice ? "YES" : "NO");
            if (S.QuantumTravel is { } qt)
            {
                if (!string.IsNullOrWhiteSpace(qt.Destination)) Add(flight, "QT DEST", qt.Destination!);
                if (qt.EtaSeconds is { } eta and > 0) Add(flight, "QT ETA", $"{eta:0}s");
                // Metres are converted to megametres: 12,345,678 m becomes "12.3 Mm".
                if (qt.RemainingDistanceM is { } distM and > 0) Add(flight, "QT DIST", $"{distM / 1_000_000.0:0.0} Mm");
            }
            if (S.GameDebug is { } dbg)
            {
                if (dbg.ServerFps is { } fps) Add(flight, "SERVER FPS", $"{fps:0.0}");
                if (dbg.PingMs is { } ping) Add(flight, "PING", $"{ping:0}ms");
                if (dbg.PacketLossPercent is { } pl and > 0.1) Add(flight, "PACKET LOSS", $"{pl:0.0}%");
                if (!string.IsNullOrWhiteSpace(dbg.ShardName)) Add(flight, "SHARD", dbg.ShardName!);
            }
        }

        // At most eight advisories, each HTML-encoded as "Title: Detail" and joined with " | ".
        var advisories = Advisories.Count == 0
            ? "NONE ACTIVE"
            : string.Join(" | ", Advisories.Take(8).Select(a => System.Net.WebUtility.HtmlEncode($"{a.Title}: {a.Detail}")));
        // Up to five state changes come first, then up to five combat events, giving at most ten
        // entries.
        var events = GameLog.StateChanges.Take(5).Concat(GameLog.CombatEvents.Take(5)).Select(e => System.Net.WebUtility.HtmlEncode(e.DisplayText)).ToList();
        var eventText = events.Count == 0 ? "NO RECENT EVENTS" : string.Join(" | ", events);

        var player = Statistics.SelfRecord;
        var playerText = player is null
            ? "NO PLAYER HISTORY"
            : $"CALLSIGN {player.DisplayName} // SESSIONS {player.SessionsCount} // KILLS {player.TotalKills} (PVP {player.PvpKills}, AI {player.AiKills})" +
              $" // DEATHS {player.Deaths} // ENGAGEMENTS {player.CombatEngagements} // FLIGHT TIME {player.FlightTimeText} // QT JUMPS {player.QtJumps} // QT TIME {player.QtTimeText}" +
              $" // PEAK SPEED {player.PeakSpeedText} // PEAK G {player.PeakGLoadText} // MIN SHIELD {player.MinShieldText} // MIN HULL {player.MinHullText} // BEST STREAK {player.BestStreakText}" +
              $" // LOCATIONS {player.LocationsVisitedCount} // FAVORITE SHIP {player.FavoriteShipText} // CARGO {player.CargoRoutesCompleted} ROUTES ({player.CargoScuHauled} SCU, {player.CargoAuecEarned:N0} aUEC)" +
              $" // ONLINE {player.OnlineTimeText} // TALK TIME {player.TalkTimeText}";

        // Fleet awareness joins up to three parts: five commander pins, five hostile contacts and
        // ten active-system units with coordinates to four decimals.
        var fleetUnits = new List<string>();
        if (Starmap.HudPins.Count > 0)
        {
            fleetUnits.Add("COMMANDER PINS: " + string.Join("; ", Starmap.HudPins.Take(5).Select(p => System.Net.WebUtility.HtmlEncode($"{p.DisplayText} ({p.KindText})"))));
        }
        var trackedHostiles = Starmap.ExternalContacts.Where(c => c.IsHostile).Take(5).ToList();
        if (trackedHostiles.Count > 0)
        {
            fleetUnits.Add("TRACKED HOSTILES: " + string.Join("; ", trackedHostiles.Select(c => System.Net.WebUtility.HtmlEncode($"{c.PlayerName} ({c.LastEventTag})"))));
        }
        if (Starmap.ActiveSystemUnits.Count > 0)
        {
            fleetUnits.Add(string.Join(" | ", Starmap.ActiveSystemUnits.Take(10).Select(u => System.Net.WebUtility.HtmlEncode($"{u.MapLabel} ({u.ShipText}) at {u.X:F4},{u.Y:F4}"))));
        }
        var fleetAwarenessText = fleetUnits.Count == 0 ? "NO FLEET UNITS IN ACTIVE SYSTEM" : string.Join(" // ", fleetUnits);

        return new AiContextSnapshot(flight.ToString(), advisories, eventText, playerText, fleetAwarenessText, Ai.FlightHistoryContext, ShipNameText, Ai.FlightPerformanceContext, Ai.EngagementsContext, CargoRoute.BuildAiContext(), BuildTrackedContractAiContext());
    }

    /// <summary>
    /// Appends "LABEL: value", after " // " unless the text is empty. A blank value adds nothing.
    /// </summary>
    private static void Add(StringBuilder text, string label, string? value)
    {
        // Blank values are skipped so no empty labels appear, and the first entry gets no leading
        // separator.
        if (string.IsNullOrWhiteSpace(value)) return;
        if (text.Length > 0) text.Append(" // ");
        text.Append(label).Append(": ").Append(value);
    }

    /// <summary>
    /// Returns an empty string when no contract is tracked; otherwise the title, or the contract id
    /// when the title is blank, followed by optional giver, progress, time and objective parts.
    /// </summary>
    string BuildTrackedContractAiContext()
    {
        var tc = S.TrackedContract;
        if (tc is null)
        {
            return "";
        }

        var sb = new System.Text.StringBuilder();
        sb.Append(string.IsNullOrWhiteSpace(tc.Title) ? tc.ContractId : tc.Title);
        if (!string.IsNullOrWhiteSpace(tc.GiverName))
        {
            sb.Append($" // GIVER: {tc.GiverName}");
        }
        // Progress is shown only when the total is positive, e.g. "PROGRESS: 2/5".
        if (tc.ObjectivesTotal > 0)
        {
            sb.Append($" // PROGRESS: {tc.ObjectivesCompleted}/{tc.ObjectivesTotal}");
        }
        if (HasTrackedContractTimer)
        {
            sb.Append($" // TIME LEFT: {TrackedContractTimeLeftText}");
        }
        if (!string.IsNullOrWhiteSpace(tc.CurrentObjectiveText))
        {
            sb.Append($" // OBJECTIVE: {tc.CurrentObjectiveText}");
        }

        return sb.ToString();
    }

    void OnLocalTacticalEventForAi(RelayTacticalEvent ev)
    {
        // Demo mode is skipped so simulated events never enter the AI's combat record.
        if (_isDemoMode)
        {
            return;
        }

        // Only four kinds map to labels; any other value yields an empty label and the event is
        // dropped.
        var kindLabel = (RelayTacticalEventKind)ev.Kind switch
        {
            RelayTacticalEventKind.PvpKill => "PVP KILL",
            RelayTacticalEventKind.Kill => "AI KILL",
            RelayTacticalEventKind.Casualty => "CASUALTY",
            RelayTacticalEventKind.Combat => "COMBAT",
            _ => ""
        };
        if (kindLabel.Length == 0)
        {
            return;
        }

        Ai.RecordCombatEvent(kindLabel, ev.Summary, ShipNameText, EffectiveLocation);
    }

    /// <summary>
    /// Null, NaN or infinite values become "N/A"; invariant culture keeps '.' as the decimal mark,
    /// so 3.14159 formats as "3.1" by default.
    /// </summary>
    static string Num(double? value, string format = "0.0") => value is { } v && double.IsFinite(v)
        ? v.ToString(format, CultureInfo.InvariantCulture)
        : "N/A";

    /// <summary>
    /// The handler is unhooked first, so Link cannot call into Ai between Ai's disposal and its
    /// own.
    /// </summary>
    public void Dispose()
    {
        Link.TacticalEventSent -= OnLocalTacticalEventForAi;
        CargoRoute.Dispose();
        Ai.Dispose();
        Link.Dispose();
        Comms.Save();
        _gForceSettings.EndSession();
        _audio.Dispose();
        _service.Dispose();
    }

    public bool IsDemoMode
    {
        get => _isDemoMode;
        // Setting the current value again does nothing, so a repeated set neither resets the demo
        // nor clears live tracking.
        set
        {
            if (_isDemoMode == value)
            {
                return;
            }
            _isDemoMode = value;
            if (_isDemoMode)
            {
                // The demo is reset and its first frame loaded at once, so _state is populated as
                // soon as demo mode turns on.
                _demo.Reset();
                _state = _demo.NextFrame();
                GameLog.StartDemo();
                Link.SetDemoMode(true);
                CargoRoute.SetDemoMode(true);
                Starmap.SetDemoMode(true);
                AddSystemLog("DEMO MODE ENABLED");
            }
            else
            {
                GameLog.StopDemo();
                Link.SetDemoMode(false);
                CargoRoute.SetDemoMode(false);
                Starmap.SetDemoMode(false);
                _combatLatchedUntilUtc = DateTimeOffset.MinValue;
                _missileLatchedUntilUtc = DateTimeOffset.MinValue;
                _qtTrackKey = null;
                _qtTotalGm = 0;
                // Live state is restored only while the service is running; otherwise _state
                // becomes null and GetAiContext reports no telemetry.
                _state = _service.Running ? _service.LatestState : null;
                _gForceMonitor.Reset();
                _gForce = GForceAssessment.Empty;
                AddSystemLog("DEMO MODE DISABLED");
            }
            // RaiseAll follows because nearly every displayed value depends on which state source
            // is active.
            Raise(nameof(IsDemoMode));
            Raise(nameof(DemoModeButtonText));
            RaiseAll();
        }
    }

    public string DemoModeButtonText => _isDemoMode ? "DEMO: ON" : "DEMO: OFF";

    /// <summary>
    /// Demo takes priority, then the waiting message (only while no link is requested), then the
    /// service's own status.
    /// </summary>
    public string StatusText => _isDemoMode ? "DEMO" : (!_gameLinkRequested && _waitingForGameApi ? "WAITING FOR GAME" : _service.Status);

    /// <summary>
    /// CanConnect and CanDisconnect are exact opposites, so CanToggleGameLink is always true.
    /// </summary>
    public bool CanConnect => !_gameLinkRequested;

    public bool CanDisconnect => _gameLinkRequested;

    public bool IsGameLinked => _gameLinkRequested;

    public bool CanToggleGameLink => CanConnect || CanDisconnect;

    public string GameLinkButtonText => IsGameLinked ? "UNLINK" : "LINK";

    /// <summary>
    /// Demo mode counts as connected; otherwise a link must be requested and the service status
    /// must equal "ONLINE", ignoring case.
    /// </summary>
    public bool IsTelemetryConnected =>
        _isDemoMode ||
        (_gameLinkRequested && string.Equals(_service.Status, "ONLINE", StringComparison.OrdinalIgnoreCase));

    public bool IsGameLogConnected =>
        _isDemoMode ||
        (_gameLinkRequested && GameLog.IsConnected);

    /// <summary>
    /// True when exactly one of telemetry and game log is connected, e.g. telemetry online while
    /// the log is not.
    /// </summary>
    public bool IsPartialLinked =>
        !_isDemoMode &&
        _gameLinkRequested &&
        IsTelemetryConnected ^ IsGameLogConnected;

    /// <summary>
    /// Officers on the platoon roster, shown as MOD~ beside the roster's player count.
    /// </summary>
    public int ModCount => Comms.Players.Count(player => player.IsOfficer);

    /// <summary>
    /// The net this client transmits on (PTT held or VOX open) lights the header chat LED in the
    /// net's accent, dimmed while that net is not shown on the overlay.
    /// </summary>
    private VoipNetVm? ActiveTransmitNet => Comms.Nets.FirstOrDefault(net => net.IsSelfTransmitting);
    public bool HasActiveChannel => ActiveTransmitNet is not null;
    public bool IsGalacticChatVisible => ActiveTransmitNet?.ShowOnOverlay == true;
    /// <summary>
    /// With no transmitting net the LED falls back to the muted brush.
    /// </summary>
    public System.Windows.Media.Brush GalacticChatLedBrush => ActiveTransmitNet?.AccentBrush ?? UiBrushes.Muted;

    /// <summary>
    /// The relay link's address while linked. Null leaves the comms monitor's unset placeholder.
    /// </summary>
    public string? CommsAddress => Link.IsConnected ? $"{Link.Host}:{Link.PortText}" : null;
}
