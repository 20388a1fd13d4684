/*
 * Each Tick call refreshes the current telemetry state from a demo frame or the live service. It
 * then updates g-force, touchdown, statistics, AI and cargo observers from that state. Next it
 * packs ship, alert, zone, game-state and quantum-travel information into a few bytes and hands
 * them to Comms.UpdateSelfContext. Combat and missile latches and the QT exit-tracking fields
 * carry over between ticks, so clearing them is part of each branch. _state is assigned first
 * because every later step reads it, and RaiseAll runs last.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using dorvonix.Calculations;
using dorvonix.Models;
using dorvonix.Services;
using System.ComponentModel;
using System.Globalization;

namespace dorvonix;

public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Only the status log and game path checks run before _state is replaced. Every later step
    /// reads the new _state directly or through S and D. The packed bytes are rebuilt on every
    /// call.
    /// </summary>
    public void Tick()
    {
        var st = _service.Status;
        // Status is logged only when it changes, and an OFFLINE status is not logged while
        // SystemLog is still empty, so the log never opens with an offline line.
        if (st != _lastStatus)
        {
            _lastStatus = st;
            if (st != "OFFLINE" || SystemLog.Count > 0)
            {
                AddSystemLog(st);
            }
        }

                // The service's resolved executable path is adopted only when it differs from the
                // current path ignoring case. It is then pushed into GameLog, and every property
                // that depends on the path is raised.
                if (!string.IsNullOrWhiteSpace(_service.ResolvedExe) && !string.Equals(_gamePath, _service.ResolvedExe, StringComparison.OrdinalIgnoreCase))
        {
            _gamePath = _service.ResolvedExe;
            GameLog.SetGameExePath(_gamePath);
            Raise(nameof(GamePath));
            Raise(nameof(GamePathText));
            Raise(nameof(IsSetupRequired));
            Raise(nameof(SourceText));
        }

        // Demo mode replaces the state with the next scripted frame. Live mode polls the game log
        // and takes the service's latest state.
        if (_isDemoMode)
        {
            _state = _demo.NextFrame();
            GameLog.TickDemo();
            GameLog.UpdateQtVicinityFade();
        }
        else
        {
            PollAutoGameLink();
            // While a link is requested, the self identity sent to Comms prefers the snapshot's
            // player name and falls back to the name read from the log.
            if (_gameLinkRequested)
            {
                GameLog.Poll(force: true);
                var playerName = !string.IsNullOrWhiteSpace(_state?.Snapshot.PlayerName)
                    ? _state!.Snapshot.PlayerName
                    : GameLog.RawPlayerName;
                Comms.UpdateSelfScIdentity(playerName, GameLog.RawPlayerGeid, GameLog.RawVehicleEntityId);
            }
            GameLog.UpdateQtVicinityFade();

            var linkState = _service.LatestState;
            // A null latest state keeps the previous state while the service is still running and
            // clears it once the service has stopped.
            _state = linkState is not null ? linkState : (_service.Running ? _state : null);
        }

        // This must be computed before the fuel byte below reads _quantumFuelDisplayPercent.
        _quantumFuelDisplayPercent = ResolveQuantumFuelDisplayPercent();

        _gForceSettings.SetCurrentShip(_state?.Snapshot.ShipClass, true);
        if (_state is not null)
        {
            _gForce = _gForceMonitor.Update(_state.Snapshot, _gForceSettings.Get(_state.Snapshot.ShipClass));
            _gForceSettings.Observe(_state.Snapshot, _gForce);
            // A rise in the touchdown count shows the toast for eight seconds. When the state goes
            // away the count resets to zero, so the next state's count is compared from scratch.
            if (_state.Derived.Touchdowns > _lastTouchdownsCount)
            {
                _lastTouchdownsCount = _state.Derived.Touchdowns;
                _touchdownToastUntilUtc = DateTimeOffset.UtcNow.AddSeconds(8);
            }
        }
        else
        {
            _gForceMonitor.Reset();
            _gForce = GForceAssessment.Empty;
            _lastTouchdownsCount = 0;
            _touchdownToastUntilUtc = DateTimeOffset.MinValue;
        }
        UpdateAlertLatches();
        Statistics.SampleTick(_state?.Snapshot);
        if (!_isDemoMode)
        {
            var currentLocation = EffectiveLocation;
            Ai.ObserveTelemetry(_state?.Snapshot,
                currentLocation,
                inQt: (GameLog.RawContextFlags & 32) != 0 || IsLiveQtInTransit,
                _state?.Derived,
                _gForce);
            CargoRoute.ObserveLocation(currentLocation, false);
        }

        var tuningShip = _state?.Snapshot.ShipClass;
        // RefreshGForceTuning runs only when the ship class changes, compared case-sensitively,
        // and this includes changes to or from null.
        if (!string.Equals(_tuningShip, tuningShip, StringComparison.Ordinal))
        {
            _tuningShip = tuningShip;
            RefreshGForceTuning();
        }

        // With no state, the ship text comes from FallbackGameLogVehicle and no role is reported.
        var shipRaw = _state is not null
            ? ContextText(S.ShipClass) ?? ContextText(S.ShipInstanceName)
            : ContextText(FallbackGameLogVehicle);
        var roleRaw = _state is not null
            ? ContextText(S.CrewRole) ?? ContextText(S.SeatName)
            : null;
        double? shieldRaw = null;
        double? hullRaw = null;
        // 0xFF marks fuel, hydrogen and progress as unknown, while a zero badge, eta or alert
        // means nothing is set.
        byte badge = 0, fuel = 0xFF, hydrogen = 0xFF, progress = 0xFF;
        ushort eta = 0;
        var alert = (byte)0;
        if (_state is not null)
        {
            if (S.HasShipData)
            {
                if (!IsNavMode)
                    shieldRaw = FlightMath.Percent(S.ShieldLevel);
                hullRaw = FlightMath.Percent(S.HullHealth, S.HullHealthMax);
                // Badge bits are: 0 ship data, 1 landed, 2 nav mode, 3 quantum spooled or spool
                // ratio at least 0.99, 4-5 a two-bit atmosphere code, 6 combat, 7 moving faster
                // than 5.
                badge |= (1 << 0);
                if (S.IsLanded == true) badge |= (1 << 1);
                if (IsNavMode) badge |= (1 << 2);
                if (S.QuantumSpooled == true || S.QuantumTravel?.SpoolRatio is >= 0.99) badge |= (1 << 3);
                var speedNonZero = S.Speed is > 5;
                if (speedNonZero) badge |= (1 << 7);
                // The atmosphere code is 2 when density is above 0.0001, and 1 when moving and not
                // landed without measurable density; otherwise it is 0. For example, density 0.3
                // gives code 2, which shifts into bits 4-5 as 0x20.
                var atmo = S.AtmosphericDensity.HasValue && S.AtmosphericDensity.Value > 0.0001 ? (byte)2
                    : speedNonZero && S.IsLanded != true ? (byte)1 : (byte)0;
                badge |= (byte)(atmo << 4);

                var qtBooting = (GameLog.RawContextFlags & 32) != 0 || IsLiveQtInTransit;
                var missileFired = _state.Snapshot.Annunciators.Any(a => a.Name == "MISSILES" && a.On == true);
                var missileNow = DateTimeOffset.UtcNow;
                // A lit MISSILES annunciator holds alert bit 0 for six seconds after the last tick
                // on which it was seen.
                if (missileFired) _missileLatchedUntilUtc = missileNow.AddSeconds(6);
                if (missileNow <= _missileLatchedUntilUtc)
                {
                    alert |= 1 << 0;
                }

                // The checks stop at the first trigger, and any trigger starts or renews the
                // ten-second combat latch. The rate and gunfire checks are skipped in an armistice
                // zone, and the shield-rate and gunfire checks are also skipped in nav mode.
                var damageStarted = missileFired;
                if (!damageStarted)
                {
                    if (_state.Snapshot.Annunciators.Any(a =>
                        a.Name == "DAMAGE" && a.On == true))
                    {
                        damageStarted = true;
                    }
                    else if (S.ArmisticeZone != true && !IsNavMode && D.ShieldDamageRatePercentPerSec is > 1.5)
                    {
                        damageStarted = true;
                    }
                    else if (S.ArmisticeZone != true && D.HullDamageRatePercentPerSec is > 0.5)
                    {
                        damageStarted = true;
                    }
                    else if (S.ArmisticeZone != true && !IsNavMode &&
                             S.WeaponsPower == true && S.ForceFeedbackGunfire is > 0.1)
                    {
                        damageStarted = true;
                    }
                }

                var now = DateTimeOffset.UtcNow;
                if (damageStarted)
                    _combatLatchedUntilUtc = now.AddSeconds(10);

                // While the combat latch holds, badge bit 6 and alert bit 1 are both set.
                if (now <= _combatLatchedUntilUtc)
                {
                    badge |= 1 << 6;
                    alert |= 1 << 1;
                }

                // The low shield alert (bit 2) fires below 20 percent, or with no numeric shield
                // value and the SHIELDS annunciator at MAJOR. It is suppressed during QT, while
                // landed, or when IsShieldAlertSuppressed is true.
                if (!IsShieldAlertSuppressed && !qtBooting && S.IsLanded != true &&
                    (shieldRaw is < 20 ||
                     (shieldRaw is null && GetAnnunciatorShieldFallbackState() == 3)))
                    alert |= 1 << 2;

                // Any lit annunciator whose name contains OVERHEAT, THERMAL or POWER, ignoring
                // case, sets alert bit 3.
                if (_state.Snapshot.Annunciators.Any(a =>
                    a.On == true &&
                    (a.Name.Contains("OVERHEAT", StringComparison.OrdinalIgnoreCase) ||
                     a.Name.Contains("THERMAL", StringComparison.OrdinalIgnoreCase) ||
                     a.Name.Contains("POWER", StringComparison.OrdinalIgnoreCase))))
                    alert |= 1 << 3;
                // Proximity or collision annunciators set alert bit 4 only when the ship is not
                // landed and moving faster than 15, so lit warnings while landed or slow are
                // ignored.
                if (S.IsLanded != true &&
                    S.Speed is > 15 &&
                    _state.Snapshot.Annunciators.Any(a =>
                        a.On == true &&
                        (a.Name.Contains("PROX", StringComparison.OrdinalIgnoreCase) ||
                         a.Name.Contains("COLLISION", StringComparison.OrdinalIgnoreCase))))
                    alert |= 1 << 4;

                // A hydrogen reading of zero or null becomes 0xFF, the unknown marker, rather than
                // 0.
                fuel = QuantizeFuelByte(_quantumFuelDisplayPercent);
                var hydrogenPct = FlightMath.Percent(S.HydrogenFuel);
                hydrogen = hydrogenPct > 0 ? QuantizeFuelByte(hydrogenPct) : (byte)0xFF;
            }
            else
            {
                // Without ship data both latches are cleared, so leaving a ship drops any pending
                // combat or missile alert at once.
                _combatLatchedUntilUtc = DateTimeOffset.MinValue;
                _missileLatchedUntilUtc = DateTimeOffset.MinValue;
                if (!string.IsNullOrWhiteSpace(S.Locomotion) && (S.Locomotion.Contains("EVA", StringComparison.OrdinalIgnoreCase) || S.Locomotion.Contains("ZeroG", StringComparison.OrdinalIgnoreCase)))
                {
                    // On foot in EVA or zero-g, bits 4 and 5 are both set, which reads as
                    // atmosphere code 3.
                    badge |= 1 << 4;
                    badge |= 1 << 5;
                }
            }
            // CrimeStat 3 or more sets alert bit 5, and CrimeStat 1 or 2 sets bit 6. This applies
            // with or without ship data.
            if (S.CrimeStat is >= 3) alert |= 1 << 5;
            else if (S.CrimeStat is >= 1) alert |= 1 << 6;
        }
        else
        {
            _combatLatchedUntilUtc = DateTimeOffset.MinValue;
            _missileLatchedUntilUtc = DateTimeOffset.MinValue;
        }

        // The low three bits of contextFlags hold a zone code. Inside an armistice zone they are
        // forced to 1. When telemetry reports no armistice but the log still says 1, the code
        // comes from jurisdiction: 4 if the text contains UNMONITORED or PYRO, 3 for any other
        // text, and 0 when it is blank.
        var contextFlags = GameLog.RawContextFlags;
        if (S.ArmisticeZone == true)
            contextFlags = (byte)((contextFlags & 0xF8) | 0x01);
        else if (S.ArmisticeZone == false && (contextFlags & 0x07) == 0x01)
        {
            var inferred = (byte)0;
            if (!string.IsNullOrWhiteSpace(S.LocationJurisdiction))
            {
                var jur = S.LocationJurisdiction.ToUpperInvariant();
                inferred = (jur.Contains("UNMONITORED", StringComparison.Ordinal) ||
                            jur.Contains("PYRO", StringComparison.Ordinal))
                    ? (byte)4
                    : (byte)3;
            }

            contextFlags = (byte)((contextFlags & 0xF8) | inferred);
        }

        // The location is passed to GameLog only when telemetry has a location hierarchy or a
        // display name.
        GameLog.ApplyLiveTelemetryOverrides(
            S.PlayerName,
            S.GameState,
            S.GameMode,
            S.GameDebug?.ShardName ?? S.GameDebug?.ShardId,
            S.LocationHierarchy.Count > 0 || !string.IsNullOrWhiteSpace(S.LocationDisplayName)
                ? EffectiveLocation : null,
            S.LocationJurisdiction,
            S.ArmisticeZone);

        // Override Game State bits from telemetry if available (more reliable)
        if (!string.IsNullOrWhiteSpace(S.GameState))
        {
            // A recognised game state replaces bits 3-4 (mask 0xE7 clears just those two): 1 in
            // game, 2 front end, 3 loading. For example, LOADING gives 3<<3 = 0x18.
            byte? gameStateFlag = S.GameState.ToUpperInvariant() switch
            {
                "GAME_STATE_IN_GAME" or "IN_GAME" => 1,
                "GAME_STATE_FRONT_END" or "FRONT_END" => 2,
                "GAME_STATE_LOADING" or "LOADING" => 3,
                _ => null
            };
            if (gameStateFlag is { } f)
            {
                contextFlags = (byte)((contextFlags & 0xE7) | ((f & 0x03) << 3));
            }
        }

        var effectiveLocation = EffectiveLocation;
        // The telemetry destination wins over the destination parsed from the log.
        var qtDest = !string.IsNullOrWhiteSpace(S.QuantumTravel?.Destination)
            ? S.QuantumTravel!.Destination
            : GameLog.RawQtDestination;
        var qtObjState = (S.QuantumTravel?.State ?? "").ToUpperInvariant();
        // Telemetry counts QT as idle when the live transit check is false and its state text
        // contains IDLE, OFF or NONE.
        var telemetryQtIdle = S.QuantumTravel is not null
            && !IsLiveQtInTransit
            && (qtObjState.Contains("IDLE", StringComparison.Ordinal) ||
                qtObjState.Contains("OFF", StringComparison.Ordinal) ||
                qtObjState.Contains("NONE", StringComparison.Ordinal));

        // Bit 0x20 is the QT-in-transit flag. After live transit ends or telemetry reports idle, a
        // set bit is cleared, GameLog is told the ship left QT, and all tracking resets.
        // _wasLiveQtInTransit lets this clearing run on the tick after live transit stops.
        if (IsLiveQtInTransit)
        {
            contextFlags |= 0x20;
            _wasLiveQtInTransit = true;
        }
        else if (_wasLiveQtInTransit || telemetryQtIdle)
        {
            if ((contextFlags & 0x20) != 0)
            {
                GameLog.NotifyQtExitedFromTelemetry();
                contextFlags &= 0xDF;
                qtDest = null;
                _qtTrackKey = null;
                _qtTotalGm = 0;
                _qtInitialRemainingM = null;
                _qtInitialDest = null;
                ResetQtExitTracking();
            }

            _wasLiveQtInTransit = false;
        }

        // These are monotonic milliseconds from Stopwatch, unaffected by wall-clock changes, and
        // they feed the exit-heuristic timers below.
        var nowMs = Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
        if (_state is not null && _state.Snapshot.HasShipData)
        {
            var speed = S.Speed ?? 0;

            // Exit heuristics only run once the flag has been set for six seconds and the live
            // transit check is false.
            if ((contextFlags & 0x20) != 0)
            {
                // A value of zero means the transit clock has not started, so the first flagged
                // tick starts it.
                if (_qtTransitActiveSinceMs == 0)
                    _qtTransitActiveSinceMs = nowMs;

                var transitAgeMs = nowMs - _qtTransitActiveSinceMs;
                // Speed at or below 1 records the stop and locks the current heading. If no stop
                // is seen, the heading is locked four seconds into transit.
                if (speed <= 1)
                {
                    _qtSawZeroSpeed = true;
                    _qtLockedHeadingDeg ??= S.Heading;
                }
                else if (_qtLockedHeadingDeg is null && transitAgeMs >= 4000)
                {
                    _qtLockedHeadingDeg = S.Heading;
                }

                var exitByArrivalHold = false;

                if (!IsLiveQtInTransit && transitAgeMs >= 6000)
                {
                    // Any one exit signal ends transit. The signals are: shields up with the
                    // SHIELDS annunciator at NOMINAL or MINOR; speed above 12 held 1.5 s after a
                    // stop; heading off the lock by 12 degrees or more for 1 s; or, with no stop
                    // ever seen, speed above 15 after 20 s.
                    var shieldState = GetAnnunciatorShieldFallbackState();
                    var shieldsUp = !IsNavMode &&
                        (S.ShieldEmitters == true || S.ShieldGenerators == true) &&
                        shieldState is 1 or 2; // NOMINAL or MINOR
                    if (shieldsUp)
                        exitByArrivalHold = true;

                    if (!exitByArrivalHold && _qtSawZeroSpeed && speed > 12)
                    {
                        // Each timer returns to zero whenever its condition lapses, so only a
                        // continuous stretch counts toward the threshold.
                        if (_qtResumeSpeedSinceMs == 0)
                            _qtResumeSpeedSinceMs = nowMs;
                        else if (nowMs - _qtResumeSpeedSinceMs >= 1500)
                            exitByArrivalHold = true;
                    }
                    else
                        _qtResumeSpeedSinceMs = 0;

                    // Ship turned away from the locked heading.
                    if (!exitByArrivalHold && _qtLockedHeadingDeg is { } lockedHeading && S.Heading is { } liveHeading &&
                        AngularDeltaDeg(liveHeading, lockedHeading) >= 12)
                    {
                        if (_qtHeadingTurnSinceMs == 0)
                            _qtHeadingTurnSinceMs = nowMs;
                        else if (nowMs - _qtHeadingTurnSinceMs >= 1000)
                            exitByArrivalHold = true;
                    }
                    else
                        _qtHeadingTurnSinceMs = 0;

                    // Detect exit by the signature: speed never went to 0 + sustained high speed.
                    if (!exitByArrivalHold && !_qtSawZeroSpeed && transitAgeMs >= 20000 && speed > 15)
                        exitByArrivalHold = true;
                }

                // This exit leaves the initial-remaining baseline in place, but the else branch
                // below clears it because the QT bit is now off.
                if (exitByArrivalHold)
                {
                    GameLog.NotifyQtExitedFromTelemetry();
                    contextFlags &= 0xDF;
                    // Important: never show a stale plotted destination as "live" after
                    // we've confirmed the ship is back in SCM.
                    qtDest = null;
                    _qtTrackKey = null;
                    _qtTotalGm = 0;
                    ResetQtExitTracking();
                }
                else if (qtDest == null)
                {
                    // Only use the plotted destination as a fallback when telemetry
                    // did not provide a more authoritative destination reference.
                    qtDest = GameLog.RawPlottedQtDestination;
                }
            }
            else
            {
                _qtTrackKey = null;
                _qtTotalGm = 0;
                ResetQtExitTracking();
            }

            // Progress takes the first source that is available. One is telemetry remaining
            // distance measured against a stored baseline. The other is an estimate from starmap
            // distance and the time elapsed since the logged transit start.
            if ((contextFlags & 0x20) != 0)
            {
                if (S.QuantumTravel?.RemainingDistanceM is { } rd && rd >= 0)
                {
                    var destKey = (qtDest ?? "").Trim();
                    // The baseline resets when none is stored, when the destination changes, or
                    // when remaining distance exceeds the baseline by more than 5 percent.
                    if (_qtInitialRemainingM is null
                        || !string.Equals(_qtInitialDest, destKey, StringComparison.OrdinalIgnoreCase)
                        || rd > _qtInitialRemainingM.Value * 1.05)
                    {
                        _qtInitialRemainingM = rd;
                        _qtInitialDest = destKey;
                    }

                    // Progress needs a baseline above 10,000 m and is clamped to 1-99. For
                    // example, a baseline of 2,000,000 with 500,000 remaining gives 1 - 0.25 =
                    // 0.75, so progress is 75.
                    if (_qtInitialRemainingM is { } ir && ir > 10_000)
                        progress = (byte)Math.Round(Math.Clamp(1 - rd / ir, 0.01, 0.99) * 100);
                }
                else if (!string.IsNullOrWhiteSpace(qtDest))
                {
                    // Both endpoints must resolve to starmap nodes, and the two nodes must differ.
                    var fromRes = StarmapCatalog.Resolve(effectiveLocation);
                    var toRes = StarmapCatalog.Resolve(qtDest);
                    if (fromRes is not null && toRes is not null &&
                        !string.Equals(fromRes.Node.Id, toRes.Node.Id, StringComparison.OrdinalIgnoreCase))
                    {
                        // Keep the holograph focused on the player's current system.
                        // Telemetry destinations can resolve as another system's station node; when
                        // both endpoints do, draw to that system's jump point instead.
                        var renderTarget = string.Equals(
                                fromRes.Node.SystemId,
                                toRes.Node.SystemId,
                                StringComparison.OrdinalIgnoreCase)
                            ? toRes.Node
                            : StarmapCatalog.GetJumpPointForTargetSystem(
                                fromRes.Node.SystemId,
                                toRes.Node.SystemId);

                        if (renderTarget is not null)
                        {
                            var total = StarmapCatalog.DistanceGm(fromRes.Node, renderTarget);
                            if (total >= 0.01)
                            {
                                _qtTrackKey = fromRes.Node.Id + "->" + renderTarget.Id;
                                _qtTotalGm = total;
                                // Timing uses the s1-mil drive profile, or the first
                                // non-fleet-range profile when s1-mil is absent. The estimated
                                // total is never below one second.
                                if (GameLog.RawQtTransitStartedUtc is { } startUtc &&
                                    (StarmapCatalog.QtDriveProfiles.FirstOrDefault(p => p.Id == "s1-mil")
                                     ?? StarmapCatalog.QtDriveProfiles.FirstOrDefault(p => !p.IsFleetRange)) is { } profile)
                                {
                                    var totalSec = Math.Max(1, StarmapCatalog.EstimateQtSeconds(total, profile));
                                    var elapsedSec = Math.Max(0, (DateTimeOffset.UtcNow - startUtc).TotalSeconds);
                                    // Estimated progress is clamped to 2-98. For example, 30 s
                                    // elapsed of a 120 s estimate gives 25, with eta set to the
                                    // remaining 90. Eta stays 0 once the elapsed time reaches the
                                    // estimate.
                                    progress = (byte)Math.Clamp(
                                        (int)Math.Round(elapsedSec / totalSec * 100),
                                        2,
                                        98);
                                    if (elapsedSec < totalSec)
                                        eta = (ushort)Math.Clamp((int)Math.Round(totalSec - elapsedSec), 1, 3600);
                                }
                            }
                        }
                    }
                }

                // A positive telemetry ETA overrides the estimated one and is clamped to 1-3600
                // seconds.
                if (S.QuantumTravel?.EtaSeconds is { } et && et > 0)
                    eta = (ushort)Math.Clamp((int)Math.Round(et), 1, 3600);
            }
            else
            {
                _qtTrackKey = null;
                _qtTotalGm = 0;
                _qtInitialRemainingM = null;
                _qtInitialDest = null;
            }

            // A value of 0xFF here means no progress is known.
            _lastQtProgressPct = progress;
            WriteQtDebug(nowMs, contextFlags, qtDest, progress, eta);

            // Fallback using Annunciators (always available even when P4K shield fields are zeroed)
            if (shieldRaw == null && !IsNavMode)
            {
                // Bits 6-7 of contextFlags carry the annunciator shield state, 0 to 3. For
                // example, MINOR gives 2<<6 = 0x80.
                var shieldFallback = GetAnnunciatorShieldFallbackState();
                contextFlags = (byte)((contextFlags & 0x3F) | ((shieldFallback & 0x03) << 6));
            }
        }
        else
        {
            // Without ship data every QT field resets, and progress is marked unknown.
            _qtTrackKey = null;
            _qtTotalGm = 0;
            _wasLiveQtInTransit = false;
            _qtInitialRemainingM = null;
            _qtInitialDest = null;
            _lastQtProgressPct = 0xFF;
            ResetQtExitTracking();
        }

        // Life state from the log is sent only when there is no state. Ship state from the log is
        // sent only when hull is missing and there is either no state or ship data.
        Comms.UpdateSelfContext(
            _state?.Snapshot.HeartRate,
            _state is not null ? FlightMath.Percent(S.Health, S.HealthMax) : null,
            shipRaw,
            roleRaw,
            shieldRaw,
            hullRaw,
            _state is not null ? (byte)0 : GameLog.RawFallbackLifeState,
            (hullRaw is null && (_state is null || S.HasShipData)) ? GameLog.RawFallbackShipState : (byte)0,
            effectiveLocation,
            qtDest,
            contextFlags,
            EffectiveShardHash,
            badge,
            fuel,
            hydrogen,
            progress,
            eta,
            alert);

        // Carry the same resolved destination into the cargo route panel.
        if (!_isDemoMode)
        {
            // The cargo panel falls back to the plotted destination even when the exit logic has
            // cleared qtDest.
            var cargoSource = !string.IsNullOrWhiteSpace(qtDest) ? qtDest : GameLog.RawPlottedQtDestination;
            CargoRoute.ObserveQuantumTravel(
                cargoSource,
                (contextFlags & 0x20) != 0,
                eta,
                S.QuantumTravel?.RemainingDistanceM);
        }

        // These run only after every packed value and field above has been settled, and RaiseAll
        // comes last so bindings see the final values.
        ProcessEvents();
        UpdateCollections();
        UpdateAudio();
        UpdateRaw();
        Starmap.TickRefresh();
        RaiseAll();
    }

    /// <summary>
    /// Fallback shield state derived from the SHIELDS annunciator.
    /// 1=nominal, 2=minor damage, 3=major damage, 0=unknown.
    /// </summary>
    private byte GetAnnunciatorShieldFallbackState()
    {
        // Zero also covers a missing state, no ship data, no SHIELDS annunciator or unrecognised
        // text. MAJOR is checked before MINOR and MINOR before NOMINAL, so text containing more
        // than one takes the worst.
        if (_state is null || !S.HasShipData) return 0;

        // Fail safe: shields are confirmed off, so they cannot be "low".
        if (S.ShieldGenerators == false) return 0;

        var ann = S.Annunciators.FirstOrDefault(a =>
            string.Equals(a.Name, "SHIELDS", StringComparison.OrdinalIgnoreCase));

        if (ann is null) return 0;

        var state = ann.State ?? "";
        if (state.Contains("MAJOR", StringComparison.OrdinalIgnoreCase)) return 3;
        if (state.Contains("MINOR", StringComparison.OrdinalIgnoreCase)) return 2;
        if (state.Contains("NOMINAL", StringComparison.OrdinalIgnoreCase)) return 1;

        return 0;
    }

    /// <summary>
    /// A zero reading reports 0 only after a positive reading has been seen at some point; before
    /// that it reports null, meaning unknown. Nothing in this method resets the seen flag.
    /// </summary>
    private double? ResolveQuantumFuelDisplayPercent()
    {
        if (_state is null || !S.HasShipData || S.QuantumFuel is null)
            return null;

        var percent = FlightMath.Percent(S.QuantumFuel);
        if (percent is null)
            return null;

        if (percent > 0)
        {
            _quantumFuelTelemetrySeen = true;
            return percent;
        }

        return _quantumFuelTelemetrySeen ? 0d : null;
    }

    /// <summary>
    /// At most one line is written per second, and only while QT is flagged, speed exceeds 100, or
    /// a plotted destination exists. The line is built on the calling thread and written on the
    /// thread pool under QtDebugLock. The file restarts once it passes 512 KiB, and any I/O error
    /// is swallowed.
    /// </summary>
    private void WriteQtDebug(long nowMs, byte contextFlags, string? qtDest, byte progress, ushort eta)
    {
        if (!QtDebugEnabled)
            return;
        var spd = S.Speed ?? 0d;
        if (((contextFlags & 0x20) == 0 && spd <= 100 && string.IsNullOrWhiteSpace(GameLog.RawPlottedQtDestination))
            || nowMs - _qtDebugLastMs < 1000)
            return;
        _qtDebugLastMs = nowMs;
        var line = string.Create(CultureInfo.InvariantCulture,
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} speed={spd:F1} qtFlag={((contextFlags & 0x20) != 0)} " +
            $"telemetryQt={(spd > 2500)} loc='{GameLog.RawLocation}' dest='{qtDest}' " +
            $"plotted='{GameLog.RawPlottedQtDestination}' progress={(progress == 0xFF ? "n/a" : progress.ToString(CultureInfo.InvariantCulture))} eta={eta}");
        _ = Task.Run(() =>
        {
            try
            {
                lock (QtDebugLock)
                {
                    var dir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "dorvonix");
                    Directory.CreateDirectory(dir);
                    var file = Path.Combine(dir, "qt-debug.log");
                    if (File.Exists(file) && new FileInfo(file).Length > 512 * 1024)
                        File.WriteAllText(file, line + Environment.NewLine);
                    else
                        File.AppendAllText(file, line + Environment.NewLine);
                }
            }
            catch { }
        });
    }

    /// <summary>
    /// This clears the exit-heuristic timers and the heading lock but not the progress baseline or
    /// track key, which callers reset separately.
    /// </summary>
    private void ResetQtExitTracking()
    {
        _qtTransitActiveSinceMs = 0;
        _qtSawZeroSpeed = false;
        _qtLockedHeadingDeg = null;
        _qtResumeSpeedSinceMs = 0;
        _qtHeadingTurnSinceMs = 0;
    }

    /// <summary>
    /// This returns the smallest angle between two headings. For example, 350 and 10 give 340,
    /// which is above 180, so the result is 20.
    /// </summary>
    private static double AngularDeltaDeg(double a, double b)
    {
        var d = Math.Abs(a - b) % 360.0;
        return d > 180 ? 360 - d : d;
    }

    /// <summary>
    /// Null, NaN or infinity return 0xFF, the unknown marker. Other values round half away from
    /// zero and clamp to 0-100, so 42.5 gives 43 and 130 gives 100.
    /// </summary>
    private static byte QuantizeFuelByte(double? percent)
    {
        if (percent is null || double.IsNaN(percent.Value) || double.IsInfinity(percent.Value))
            return 0xFF;
        return (byte)Math.Clamp((int)Math.Round(percent.Value, MidpointRounding.AwayFromZero), 0, 100);
    }
}
