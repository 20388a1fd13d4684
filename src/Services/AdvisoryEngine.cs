/*
 * Turns one telemetry snapshot, plus values derived from it, into a sorted list of advisories for
 * display. Evaluate returns nothing during menu or loading states. It always runs the pilot and
 * session checks, and it runs the flight, propulsion, defense, weapons, systems and g-load checks
 * only when the snapshot carries ship data. Every check appends to one shared list through Add.
 * Thresholds come from constants or from the optional tuning callback through Tune, which falls
 * back to built-in defaults. Sort then collapses entries that share an id and orders the result,
 * so the order in which the checks run does not affect the output.
 */
using dorvonix.Calculations;
using dorvonix.Models;
using System.Globalization;

namespace dorvonix.Services;

/// <summary>
/// Holds no mutable state: each Evaluate call builds a fresh list, so concurrent calls do not
/// interfere.
/// </summary>
public static class AdvisoryEngine
{
    /// <summary>
    /// Speed limit in m/s while the gear counts as down, per IsGearDown; above it the
    /// gear-overspeed warning fires.
    /// </summary>
    private const double GearOverspeed = 250.0;
    private const double VtolOverspeed = 200.0;
    /// <summary>
    /// Serves two purposes: the radar-altitude ceiling for the low-altitude caution, and the
    /// default altitude ceiling for the high-sink warning.
    /// </summary>
    private const double LowAltitudeHighSpeed = 80.0;
    /// <summary>
    /// Speed floor for the low-altitude caution and speed ceiling for the low-energy caution, in
    /// m/s.
    /// </summary>
    private const double HighSpeed = 120.0;
    /// <summary>
    /// Evaluates tactical advisories. <paramref name="suppressShieldAlerts"/> mutes
    /// shield-level warnings. Other advisories (hull, gear, speed, propulsion,
    /// low G) still fire.
    /// </summary>
    public static List<Advisory> Evaluate(
        TelemetrySnapshot s,
        DerivedState d,
        GForceAssessment? gForce = null,
        bool hydrogenFuelLow = false,
        bool incomingDamage = false,
        // optional value+setting provider from the legacy tuning profile.
        Func<string, string, double>? tuning = null,
        bool suppressShieldAlerts = false)
    {
        // Returned empty, not sorted, when the game is in a menu or loading state.
        var list = new List<Advisory>();

        // menus/loading: suppress gameplay advisories
        if (!string.IsNullOrWhiteSpace(s.GameState))
        {
            // Upper-casing lets lower- or mixed-case state tokens match the four accepted names.
            var gameState = s.GameState.ToUpperInvariant();
            if (gameState is "GAME_STATE_FRONT_END" or "FRONT_END" or "GAME_STATE_LOADING" or "LOADING")
            {
                return list;
            }
        }

        // These two checks run before the ship-data test, so crew and session advisories still
        // appear when no ship data is published.
        AddPilot(s, list);
        AddSessionAndServer(s, list);

        // Without ship data the list holds at most pilot and session entries, but it still goes
        // through Sort so ordering stays consistent.
        if (!s.HasShipData)
        {
            return Sort(list);
        }

        AddFlight(s, d, list, tuning);
        AddPropulsion(s, d, list, hydrogenFuelLow, tuning);
        AddDefense(s, d, list, incomingDamage, tuning, suppressShieldAlerts);
        AddWeapons(s, list);
        AddSystems(s, list);
        AddGLoad(s, gForce, list);

        return Sort(list);
    }

    /// <summary>Numeric value of a legacy tuning key; the
    /// <paramref name="fallback"/> when no profile provider is present.</summary>
    private static double Tune(Func<string, string, double>? tuning, string valueKey, string settingKey, double fallback)
        => tuning is null ? fallback : tuning(valueKey, settingKey);

    // --- pilot ---
    private static void AddPilot(TelemetrySnapshot s, List<Advisory> list)
    {
        // Percent yields null when the values are unavailable, and then neither health advisory
        // fires. The checks are an else-if chain, so only the worse one appears: 20 of 100 gives
        // 20, which is Critical with "20% remaining".
        var healthPercent = FlightMath.Percent(s.Health, s.HealthMax);
        if (healthPercent.HasValue && healthPercent < 25)
        {
            Add(list, "pilot-health", AdvisorySeverity.Critical, AdvisoryCategory.Pilot, "PILOT HEALTH CRITICAL", $"{P(healthPercent)} remaining", "DISENGAGE AND RECOVER");
        }
        else if (healthPercent.HasValue && healthPercent < 50)
        {
            Add(list, "pilot-health-low", AdvisorySeverity.Warning, AdvisoryCategory.Pilot, "PILOT HEALTH LOW", $"{P(healthPercent)} remaining");
        }

        var oxygenPercent = FlightMath.Percent(s.Oxygen, s.OxygenMax);
        if (oxygenPercent.HasValue && oxygenPercent < 12)
        {
            Add(list, "pilot-oxygen", AdvisorySeverity.Critical, AdvisoryCategory.Pilot, "OXYGEN CRITICAL", $"{P(oxygenPercent)} remaining", "CHECK SUIT / LIFE SUPPORT");
        }
        else if (oxygenPercent.HasValue && oxygenPercent < 25)
        {
            Add(list, "pilot-oxygen-low", AdvisorySeverity.Warning, AdvisoryCategory.Pilot, "OXYGEN LOW", $"{P(oxygenPercent)} remaining");
        }

        // The pattern test is false for a null reading, so missing temperature or intoxication
        // data raises nothing.
        if (s.BodyTemperature is > 40.0)
        {
            Add(list, "pilot-temperature", AdvisorySeverity.Warning, AdvisoryCategory.Pilot, "BODY TEMPERATURE HIGH", $"{F(s.BodyTemperature, 1)} °C");
        }

        if (s.Intoxication is > 0.5)
        {
            Add(list, "pilot-intoxication", AdvisorySeverity.Caution, AdvisoryCategory.Pilot, "INTOXICATION", F(s.Intoxication, 2));
        }
    }

    // --- flight path / altitude ---
    private static void AddFlight(TelemetrySnapshot s, DerivedState d, List<Advisory> list, Func<string, string, double>? tuning)
    {
        // "TRUE"/"FALSE" booleans and DOWN/UP/TRANSITIONING state tokens are handled beyond simple down/up text.
        var gearDown = IsGearDown(s.Gear);
        // The comparisons are lifted over nullable values, so a missing vertical speed or speed
        // makes its half false. With both missing, the gear-up check below cannot fire.
        var stillSlow = s.VerticalSpeed < -2.0 || s.Speed < 100.0;
        // Each tuning read falls back to the literal default when no provider is passed, e.g. 6 s
        // for the time-to-ground limit and 3 for the pull-up G factor.
        var sinkSeconds = Tune(tuning, "ttg", "sink-seconds", 6.0);
        var sinkVs = Tune(tuning, "ttg", "sink-vs", 5.0);
        var highSinkVs = Tune(tuning, "ttg", "high-sink-vs", 12.0);
        var highSinkAlt = Tune(tuning, "ttg", "high-sink-alt", LowAltitudeHighSpeed);
        var pullupG = Tune(tuning, "ttg", "pullup-g", 3.0);
        var pullupReact = Tune(tuning, "ttg", "pullup-react", 2.0);

        // Prefers positive radar altitude. Otherwise it uses the other altitude only when it lies
        // strictly between 0 and 150000, else null, which disables the distance-based ground
        // check.
        double? altitude = s.RadarAltitude is > 0 ? s.RadarAltitude : (s.Altitude is > 0 and < 150000 ? s.Altitude : null);
        // The derived vertical speed wins over the raw reading whenever it is present.
        var verticalSpeed = d.VerticalSpeed ?? s.VerticalSpeed;

        var imminentGround = false;
        string? groundDetail = null;
        // IsLanded being null counts as airborne. The check needs a sink faster than sinkVs, which
        // is 5 m/s by default.
        if (s.IsLanded != true && verticalSpeed.HasValue &&
            verticalSpeed.Value < -sinkVs)
        {
            var descent = -verticalSpeed.Value;
            if (altitude is > 0)
            {
                // The speed used is never below the descent rate, and it falls back to the descent
                // rate when airspeed is missing.
                var speed = Math.Max(s.Speed ?? descent, descent);
                // Pull-up distance g0·(1−cos θ)/g_a with the ACHIEVABLE pull-up
                // acceleration g_a (measured peak deceleration, else the nominal
                // G ceiling)
                var availableG = d.PeakDeceleration is >= 5.0 ? Math.Clamp(d.PeakDeceleration.Value, 5.0, 100.0) : Math.Max(1.0, pullupG * FlightMath.G);
                // An unknown flight-path angle is treated as 90°, which makes 1 − cos θ equal 1,
                // the largest pull-up distance.
                var theta = Math.Clamp(Math.Abs(d.FlightPathAngleDeg ?? 90.0), 0.0, 90.0) * Math.PI / 180.0;
                var pullUpDistance = speed * speed / availableG * (1.0 - Math.Cos(theta));
                // v²/(2·g_a) covers the vertical-speed arrest
                var stopDist = descent * descent / (2.0 * availableG);
                // Worked case with descent 20 m/s, speed 20, availableG 25 and θ 90°. The pull-up
                // distance is 400/25 = 16 and the stop distance is 400/50 = 8. Taking the smaller,
                // 8, and adding 20 × 2 s of reaction plus a 50 m margin gives 98 m, so an altitude
                // of 90 m raises SINK RATE.
                var need = Math.Min(pullUpDistance, stopDist) + descent * pullupReact + 50;
                if (altitude.Value <= need)
                {
                    imminentGround = true;
                    groundDetail = $"{F(altitude, 0)} m AGL · need {F(need, 0)} m";
                }
            }
            // The time-to-ground fallback only runs when the distance test did not trip, and it
            // also covers the case where altitude is unknown. Its detail text replaces the
            // distance text.
            if (!imminentGround && d.TimeToGroundSec is > 0 && d.TimeToGroundSec < sinkSeconds)
            {
                imminentGround = true;
                groundDetail = $"{F(d.TimeToGroundSec, 0)} s to impact";
            }
        }
        if (imminentGround)
        {
            Add(list, "sink-rate", AdvisorySeverity.Critical, AdvisoryCategory.Flight, "SINK RATE", groundDetail, "ADD POWER / PULL UP");
        }
        else if (s.IsLanded != true && s.RadarAltitude is > 0 && s.RadarAltitude < highSinkAlt && s.VerticalSpeed < -1 && s.VerticalSpeed < -highSinkVs)
        {
            Add(list, "sink-rate-high", AdvisorySeverity.Warning, AdvisoryCategory.Flight, "HIGH SINK RATE", $"{F(s.VerticalSpeed, 0)} m/s down at {F(s.RadarAltitude, 0)} m", "REDUCE DESCENT RATE");
        }

        // Example: 60 m radar altitude at 130 m/s raises this caution. Altitude of 80 or more, or
        // speed of 120 or less, does not.
        if (s.IsLanded != true && s.RadarAltitude is > 0 and < LowAltitudeHighSpeed && s.Speed > HighSpeed)
        {
            Add(list, "low-altitude", AdvisorySeverity.Caution, AdvisoryCategory.Flight, "LOW ALTITUDE — HIGH SPEED", $"{F(s.RadarAltitude, 0)} m radar altitude at {F(s.Speed, 0)} m/s");
        }

        // Gear-up: warn when gear is retracted below 350 m AGL while still on approach
        if (!gearDown && s.IsLanded != true && altitude is > 2 and < 350 && s.Speed > 15 && stillSlow)
        {
            Add(list, "gear-up", AdvisorySeverity.Warning, AdvisoryCategory.Flight, "LANDING GEAR", $"Gear retracted at {F(altitude, 0)} m AGL", "DEPLOY GEAR");
        }
        // Gear counts as down only when IsGearDown recognises the token, so unrecognised gear
        // strings never produce this warning.
        if (gearDown && s.IsLanded != true && s.Speed > GearOverspeed)
        {
            Add(list, "gear-overspeed", AdvisorySeverity.Warning, AdvisoryCategory.Flight, "GEAR OVERSPEED", $"{F(s.Speed, 0)} m/s with gear down", "RETRACT GEAR OR SLOW DOWN");
        }

        // Vtol and Decoupled must be exactly true, so a null flag raises nothing.
        if (s.Vtol == true && s.IsLanded != true && s.Speed > VtolOverspeed)
        {
            Add(list, "vtol-overspeed", AdvisorySeverity.Caution, AdvisoryCategory.Flight, "VTOL OVERSPEED", $"{F(s.Speed, 0)} m/s with VTOL engaged", "RETRACT VTOL");
        }

        if (s.Decoupled == true && s.IsLanded != true && s.RadarAltitude is > 0 and < 500 && s.Speed > 30)
        {
            Add(list, "decoupled-low", AdvisorySeverity.Caution, AdvisoryCategory.Flight, "DECOUPLED — LOW ALTITUDE", $"{F(s.RadarAltitude, 0)} m radar altitude", "RE-ENABLE COUPLING");
        }

        // Glideslope deviation
        if (gearDown && s.IsLanded != true && s.RadarAltitude is > 5 and < 300 && s.Speed > 20
            && s.VerticalSpeed.HasValue && d.RequiredVs3Deg.HasValue)
        {
            // The target is always negative, whatever sign RequiredVs3Deg carries.
            var targetVs = -(Math.Abs(d.RequiredVs3Deg.Value)); // approximate 3-degree glide vs negative target
            // A positive deviation means sinking slower than the target. Example: VS −2 against
            // target −8 gives +6, which exceeds 4, so the action is INCREASE DESCENT.
            var vsDev = s.VerticalSpeed.Value - targetVs;
            if (Math.Abs(vsDev) > 4.0)
            {
                Add(list, "glidepath", AdvisorySeverity.Caution, AdvisoryCategory.Flight, "GLIDEPATH", $"VS {F(s.VerticalSpeed, 1)} / target {F(targetVs, 1)} m/s", vsDev > 0 ? "INCREASE DESCENT" : "REDUCE DESCENT");
            }
        }

        // Fires only when energy height is strictly between 0 and 300 m and speed is below
        // HighSpeed. A missing speed makes the comparison false.
        if (d.EnergyHeightM is > 0 and < 300 && s.Speed < HighSpeed)
        {
            Add(list, "low-energy", AdvisorySeverity.Caution, AdvisoryCategory.Flight, "LOW ENERGY", $"{F(d.EnergyHeightM, 0)} m energy height", "GAIN SPEED OR ALTITUDE");
        }
    }

    // --- propulsion/fuel ---
    private static void AddPropulsion(TelemetrySnapshot s, DerivedState d, List<Advisory> list, bool hydrogenFuelLow, Func<string, string, double>? tuning)
    {
        // Thresholds are in seconds of remaining endurance: 120 for critical and 300 for low by
        // default.
        var fuelCritical = Tune(tuning, "fuel", "endurance-critical", 120.0);
        var fuelLow = Tune(tuning, "fuel", "endurance-warning", 300.0);
        var boostCritical = Tune(tuning, "boost", "time-critical", 3.0);
        // ground vehicles don't fly — no "glide" recommendation
        if (s.HydrogenFuel == 0 && s.ShipType?.Contains("GROUND", StringComparison.OrdinalIgnoreCase) != true)
        {
            Add(list, "fuel-empty", AdvisorySeverity.Critical, AdvisoryCategory.Propulsion, "FUEL EMPTY", action: "GLIDE / CALL FOR SUPPORT");
        }
        else if (d.FuelEnduranceSec is > 0 && d.FuelEnduranceSec < fuelCritical)
        {
            // The title shows the threshold through TimeShort and the detail shows the endurance.
            // With defaults and 45 s left this reads "FUEL — UNDER 2 min" and "45 s".
            Add(list, "fuel-critical", AdvisorySeverity.Critical, AdvisoryCategory.Propulsion, $"FUEL — UNDER {TimeShort(fuelCritical)}", TimeShort(d.FuelEnduranceSec));
        }
        else if (d.FuelEnduranceSec is > 0 && d.FuelEnduranceSec < fuelLow)
        {
            Add(list, "fuel-low", AdvisorySeverity.Warning, AdvisoryCategory.Propulsion, $"FUEL — UNDER {TimeShort(fuelLow)}", TimeShort(d.FuelEnduranceSec));
        }

        // The caller decides "low". The positive-fuel test keeps this from duplicating the
        // fuel-empty advisory.
        if (hydrogenFuelLow && s.HydrogenFuel is > 0)
        {
            Add(list, "hydrogen-fuel-low", AdvisorySeverity.Warning, AdvisoryCategory.Propulsion, "HYDROGEN FUEL LOW", P(FlightMath.Percent(s.HydrogenFuel)), "REFUEL / RTB");
        }

        // An explicit boost-critical flag takes precedence over the time-based BOOST LOW caution.
        if (s.BoostCritical == true)
        {
            Add(list, "boost-critical", AdvisorySeverity.Warning, AdvisoryCategory.Propulsion, "BOOST CRITICAL");
        }
        else if (d.BoostTimeSec is > 0 && d.BoostTimeSec < boostCritical)
        {
            Add(list, "boost-low", AdvisorySeverity.Caution, AdvisoryCategory.Propulsion, "BOOST LOW", $"{F(d.BoostTimeSec, 1)} s remaining");
        }

        // Only an explicit false fires, so an unknown (null) engine or power-plant state stays
        // silent.
        if (s.Engines == false)
        {
            Add(list, "engines-off", AdvisorySeverity.Warning, AdvisoryCategory.Propulsion, "ENGINES OFFLINE", action: "RESTORE ENGINE POWER");
        }
        if (s.PowerPlants == false)
        {
            Add(list, "powerplants-off", AdvisorySeverity.Warning, AdvisoryCategory.Propulsion, "POWER PLANT OFFLINE");
        }
    }

    // --- defense ---
    private static void AddDefense(TelemetrySnapshot s, DerivedState d, List<Advisory> list, bool incomingDamage, Func<string, string, double>? tuning, bool suppressShieldAlerts)
    {
        // Raised only when both fields are null; one present field is enough to suppress it.
        if (s.ShieldLevel is null && s.HullHealth is null)
        {
            Add(list, "defense-data-missing", AdvisorySeverity.Info, AdvisoryCategory.Defense, "HULL/SHIELD DATA NOT PUBLISHED", "This game build does not expose hull or shield fields.");
        }

        var shieldPercent = FlightMath.Percent(s.ShieldLevel);
        // A shield rising faster than 0.5 per second counts as recharging and mutes every
        // shield-level and per-face alert below.
        var shieldRecharging = d.ShieldPercentRate is > 0.5;

        // nav mode: no shield priority power → shield alerts suppressed until
        // the shields are actually powered.
        // power plants / shield generators / emitters strictly off: shields are out of play.
        // This is deliberately limited to those three — shield-specific annunciators stay authoritative.
        var navMode = IsNavMode(s.MasterMode);
        // Any one of these conditions mutes the shield alerts. The hull alerts are unaffected.
        var shieldsOut = navMode || suppressShieldAlerts ||
            s.PowerPlants == false || s.ShieldGenerators == false || s.ShieldEmitters == false;

        var shieldDownLevel = Tune(tuning, "shield", "adv-down", 1.0);
        var shieldCritLevel = Tune(tuning, "shield", "adv-critical", 20.0);
        var shieldLowLevel = Tune(tuning, "shield", "adv-low", 45.0);
        var shieldFailureSec = Tune(tuning, "shield", "adv-failure", 5.0);

        // With defaults: 1% or less is DOWN, below 20 is CRITICAL, below 45 is LOW. At 15%, only
        // SHIELDS CRITICAL with "15%" is added.
        if (!shieldsOut && !shieldRecharging && shieldPercent.HasValue && shieldPercent.Value <= shieldDownLevel)
        {
            Add(list, "shield-down", AdvisorySeverity.Warning, AdvisoryCategory.Defense, "SHIELDS DOWN");
        }
        else if (!shieldsOut && !shieldRecharging && shieldPercent.HasValue && shieldPercent.Value < shieldCritLevel)
        {
            Add(list, "shield-critical", AdvisorySeverity.Warning, AdvisoryCategory.Defense, "SHIELDS CRITICAL", P(shieldPercent));
        }
        else if (!shieldsOut && !shieldRecharging && shieldPercent.HasValue && shieldPercent.Value < shieldLowLevel)
        {
            // Below the configured low threshold but above critical: minor caution tone
            Add(list, "shield-low", AdvisorySeverity.Caution, AdvisoryCategory.Defense, "SHIELDS LOW", P(shieldPercent));
        }

        // Independent of the level chain, so it can appear alongside a SHIELDS LOW entry.
        if (!shieldsOut && !shieldRecharging && d.ShieldTimeToDownSec is > 0 && d.ShieldTimeToDownSec < shieldFailureSec)
        {
            Add(list, "shield-failure", AdvisorySeverity.Critical, AdvisoryCategory.Defense, "SHIELD FAILURE IMMINENT", $"{F(d.ShieldTimeToDownSec, 0)} s under current fire");
        }

        // per-facing quadrants (present when the build exposes them)
        if (!shieldsOut && !shieldRecharging)
        {
            // Each face gets its own id from its lower-cased name, so several faces can each raise
            // a warning. The face threshold of 12 is fixed, not tuned.
            foreach (var face in s.ShieldFaces)
            {
                var facePercent = FlightMath.Percent(face.Level);
                if (facePercent is >= 0 and < 12)
                {
                    Add(list, "shield-face-" + face.Name.ToLowerInvariant(), AdvisorySeverity.Warning,
                        AdvisoryCategory.Defense, face.Name + " SHIELD DOWN", P(facePercent));
                }
            }
        }

        // Hull checks ignore shieldsOut and recharging. Critical and damage form an else-if chain,
        // while the failure check is separate.
        var hullPercent = FlightMath.Percent(s.HullHealth, s.HullHealthMax);
        var hullCritLevel = Tune(tuning, "hull", "adv-critical", 30.0);
        var hullDamageLevel = Tune(tuning, "hull", "adv-damage", 60.0);
        var hullFailureSec = Tune(tuning, "hull", "adv-failure", 15.0);
        if (hullPercent.HasValue && hullPercent.Value < hullCritLevel)
        {
            Add(list, "hull-critical", AdvisorySeverity.Critical, AdvisoryCategory.Defense, "HULL CRITICAL", P(hullPercent), "DISENGAGE");
        }
        else if (hullPercent.HasValue && hullPercent.Value < hullDamageLevel)
        {
            Add(list, "hull-damage", AdvisorySeverity.Warning, AdvisoryCategory.Defense, "HULL DAMAGE", P(hullPercent));
        }
        if (d.HullTimeToDownSec is > 0 && d.HullTimeToDownSec < hullFailureSec)
        {
            Add(list, "hull-failure", AdvisorySeverity.Critical, AdvisoryCategory.Defense, "HULL FAILURE IMMINENT", $"{F(d.HullTimeToDownSec, 0)} s under current fire");
        }

        if (incomingDamage)
        {
            // The shield damage rate is reported as 0 while shields are out of play, so the detail
            // does not show shield loss that is being ignored.
            var sh = shieldsOut ? 0.0 : d.ShieldDamageRatePercentPerSec ?? 0;
            var hu = d.HullDamageRatePercentPerSec ?? 0;
            Add(list, "incoming-damage", AdvisorySeverity.Warning, AdvisoryCategory.Defense, "INCOMING DAMAGE", $"SH {F(sh, 1)} · HU {F(hu, 1)} %/s", "EVADE / RETURN FIRE");
        }

        // Muted only by NAV mode, not by suppressShieldAlerts, so an explicit generator or emitter
        // off still reports.
        if (!navMode && (s.ShieldGenerators == false || s.ShieldEmitters == false))
        {
            Add(list, "shield-systems-off", AdvisorySeverity.Warning, AdvisoryCategory.Defense, "SHIELD SYSTEMS OFFLINE");
        }

        // Decompression: pressure dropping → seal suit or land
        if (s.Pressure is > 0 and < 0.85)
        {
            if (s.Locomotion?.Contains("EVA", StringComparison.OrdinalIgnoreCase) != true)
            {
                Add(list, "decompression", AdvisorySeverity.Critical, AdvisoryCategory.Defense, "CABIN PRESSURE DROPPING", $"Pressure {F(s.Pressure, 2)}", "SEAL SUIT / LAND");
            }
        }
    }

    // --- weapons ---
    private static void AddWeapons(TelemetrySnapshot s, List<Advisory> list)
    {
        // nav mode: weapons ARE hardware off (except probes) → hardware problem,
        // not mis-aim guidance. The air-to-air helpers stay quiet.
        if (IsNavMode(s.MasterMode))
        {
            return;
        }

        // Weapons power off produces this single advisory and skips every later weapon and
        // countermeasure check.
        if (s.WeaponsPower == false)
        {
            Add(list, "weapons-off", AdvisorySeverity.Warning, AdvisoryCategory.Weapons, "WEAPONS OFFLINE", action: "RESTORE WEAPON POWER");
            return;
        }

        // An empty weapon list returns before the countermeasure checks as well.
        if (s.Weapons.Count == 0)
        {
            return;
        }
        // Only an explicit false counts as unpowered, so one weapon with unknown power prevents
        // this caution.
        if (s.Weapons.All(w => w.Powered == false))
        {
            Add(list, "weapons-unpowered", AdvisorySeverity.Caution, AdvisoryCategory.Weapons, "WEAPONS UNPOWERED");
            return;
        }
        else if (s.Weapons.All(w => w.Ready != true))
        {
            // no aim text: gimbal/lock-only weapons have no screen counterpart and would be a false alarm
            Add(list, "weapons-not-ready", AdvisorySeverity.Caution, AdvisoryCategory.Weapons, "NO WEAPONS READY", "Check power, heat or active group");
        }

        // CM counters are present and all empty
        var cmCounts = s.Countermeasures.Where(c => c.Count.HasValue).Select(c => c.Count!.Value).ToList();
        if (cmCounts.Count > 0)
        {
            var total = cmCounts.Sum();
            if (total <= 0)
            {
                Add(list, "countermeasures-empty", AdvisorySeverity.Warning, AdvisoryCategory.Weapons, "COUNTERMEASURES EMPTY");
            }
            else if (total < 10)
            {
                Add(list, "countermeasures-low", AdvisorySeverity.Caution, AdvisoryCategory.Weapons, "COUNTERMEASURES LOW", $"{total:F0} remaining");
            }
        }
    }

    // --- systems ---
    private static void AddSystems(TelemetrySnapshot s, List<Advisory> list)
    {
        // In NAV mode, annunciators whose names mention SHIELD are hidden, matching the shield
        // muting in AddDefense.
        var navMode = IsNavMode(s.MasterMode);

        if (s.Coolers == false)
        {
            Add(list, "coolers-off", AdvisorySeverity.Warning, AdvisoryCategory.Systems, "COOLERS OFFLINE", action: "EXPECT WEAPON HEAT BUILD-UP");
        }
        if (s.LifeSupport == false)
        {
            Add(list, "life-support-off", AdvisorySeverity.Warning, AdvisoryCategory.Systems, "LIFE SUPPORT OFFLINE");
        }
        if (s.Sensors == false)
        {
            Add(list, "sensors-off", AdvisorySeverity.Caution, AdvisoryCategory.Systems, "SENSORS OFFLINE");
        }

        // At most six lit annunciators are reported, taken in the order the snapshot lists them
        // after filtering.
        foreach (var annunciator in s.Annunciators.Where(a => a.On == true).Where(a => !navMode || !a.Name.Contains("SHIELD", StringComparison.OrdinalIgnoreCase)).Take(6))
        {
            // A major annunciator becomes Warning, any other Caution.
            var severity = annunciator.Major ? AdvisorySeverity.Warning : AdvisorySeverity.Caution;
            Add(list, "annunciator-" + annunciator.Name.ToLowerInvariant(), severity, AdvisoryCategory.Systems, "ANNUNCIATOR — " + annunciator.Name, "Reported by the ship");
        }
    }

    // --- session/server-health ---
    private static void AddSessionAndServer(TelemetrySnapshot s, List<Advisory> list)
    {
        // Level 3 gives Caution and level 4 or higher gives Warning. Below 3, or when null,
        // nothing is added.
        if (s.CrimeStat is { } crimeStat && crimeStat >= 3)
        {
            Add(list, "crimestat-high", crimeStat >= 4 ? AdvisorySeverity.Warning : AdvisorySeverity.Caution,
                AdvisoryCategory.Pilot, $"CRIMESTAT {crimeStat}", "Station turrets & bounty hunters hostile");
        }

        // Compared against the current UTC clock, so the same snapshot can yield different results
        // at different call times.
        if (s.TrackedContract?.EndsAtUtc is DateTime contractEnd)
        {
            var remaining = contractEnd - DateTime.UtcNow;
            if (remaining > TimeSpan.Zero && remaining <= TimeSpan.FromMinutes(5))
            {
                // Rounding can reach 0 just before expiry, so the count is floored at 1 s.
                // Example: 125 s shows "2m 05s".
                var secs = Math.Max(1, (int)Math.Round(remaining.TotalSeconds));
                var left = secs < 60 ? $"{secs}s" : $"{secs / 60}m {secs % 60:00}s";
                Add(list, "contract-expiring", AdvisorySeverity.Caution, AdvisoryCategory.Pilot,
                    "CONTRACT EXPIRING", $"{left} left — {s.TrackedContract.Title}");
            }
        }

        if (s.GameDebug is { } dbg)
        {
            // Only rates strictly between 0 and 6 count, so a zero or missing value stays silent.
            // Below 3.5 the severity becomes Warning.
            if (dbg.ServerFps is { } serverFps && serverFps > 0 && serverFps < 6)
            {
                Add(list, "server-fps-low", serverFps < 3.5 ? AdvisorySeverity.Warning : AdvisorySeverity.Caution,
                    AdvisoryCategory.Systems, "LOW SERVER FPS", $"{F(serverFps, 1)} FPS", "EXPECT DESYNC & DELAYED INTERACTIONS");
            }
            if (dbg.PacketLossPercent is { } loss && loss >= 3)
            {
                Add(list, "packet-loss", AdvisorySeverity.Caution, AdvisoryCategory.Systems, "PACKET LOSS", $"{F(loss, 1)}%");
            }
        }
    }

    // --- g-load ---
    private static void AddGLoad(TelemetrySnapshot s, GForceAssessment? g, List<Advisory> list)
    {
        // A null assessment or the None level adds nothing.
        if (g is null || g.Level == GForceLevel.None)
        {
            return;
        }

        // The dose suffix is added only above 0.1 and is printed without decimals.
        var dose = g.Dose > 0.1 ? $" · dose {F(g.Dose, 0)}" : string.Empty;
        switch (g.Level)
        {
            case GForceLevel.Caution:
                Add(list, "sustained-g", AdvisorySeverity.Caution, AdvisoryCategory.Flight, "SUSTAINED G", $"{F(s.GCurrent, 1)} G for {F(g.CautionSeconds, 1)} s{dose}");
                break;
            case GForceLevel.Warning:
                Add(list, "high-g", AdvisorySeverity.Warning, AdvisoryCategory.Flight, "HIGH G", $"{F(s.GCurrent, 1)} G for {F(g.WarningSeconds, 1)} s{dose}");
                break;
            case GForceLevel.Critical:
                Add(list, "g-loc-risk", AdvisorySeverity.Critical, AdvisoryCategory.Flight, "G-LOC RISK", $"{F(s.GCurrent, 1)} G{dose}", "UNLOAD / ENABLE G-SAFE");
                break;
        }
    }

    // Ship master mode "NAV" = normal navigation: shields/weapons powered down — flying without combat systems, not broken.
    private static bool IsNavMode(string? mode)
    {
        // Any mode string containing NAV, case-insensitively, counts. A null mode counts as not
        // NAV.
        return mode?.Contains("NAV", StringComparison.OrdinalIgnoreCase) ?? false;
    }

    // Ship gear may be a boolean or a state token — TRUE/1 or a DOWN/DEPLOY/DEPLOYED/DEPLOYING state counts as down.
    private static bool IsGearDown(string? gear)
    {
        // A missing or blank gear value counts as retracted, which can enable the gear-up warning.
        if (string.IsNullOrWhiteSpace(gear))
        {
            return false;
        }
        var value = gear.Trim();
        // Plain boolean forms are decided first, before any state-token matching.
        if (value.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || value == "1")
        {
            return true;
        }
        if (value.Equals("FALSE", StringComparison.OrdinalIgnoreCase) || value == "0")
        {
            return false;
        }
        // RETRACTED/RETRACTING/UNSPECIFIED states must NOT count as down
        if (value.EndsWith("RETRACTED", StringComparison.OrdinalIgnoreCase) ||
            value.EndsWith("RETRACTING", StringComparison.OrdinalIgnoreCase) ||
            value.EndsWith("UNSPECIFIED", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // DOWN matches anywhere in the token, and the DEPLOY forms only at the end or as the whole
        // value. Any other token counts as not down.
        return value.EndsWith("DEPLOYED", StringComparison.OrdinalIgnoreCase) ||
               value.EndsWith("DEPLOYING", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("DOWN", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("DEPLOY", StringComparison.OrdinalIgnoreCase) ||
               value.EndsWith("_DEPLOY", StringComparison.OrdinalIgnoreCase);
    }

    private static void Add(List<Advisory> list, string id, AdvisorySeverity severity, AdvisoryCategory category, string title, string? detail = null, string? action = null)
    {
        // The single point where advisories are created, so detail and action stay null unless a
        // check supplies them.
        list.Add(new Advisory(id, severity, category, title, detail, action));
    }

    // Same problem detected by several paths: keep one per distinct id, preferring
    // the more severe entry.
    private static List<Advisory> Sort(List<Advisory> list)
    {
        // If two entries share an id, e.g. one Warning and one Critical, the one with the higher
        // Severity value survives. The survivors are then ordered by severity descending, category
        // ascending and title by ordinal comparison.
        return list
            .GroupBy(advisory => advisory.Id)
            .Select(group => group.OrderByDescending(advisory => advisory.Severity).First())
            .OrderByDescending(advisory => (int)advisory.Severity)
            .ThenBy(advisory => (int)advisory.Category)
            .ThenBy(advisory => advisory.Title, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Rounds to a whole number with invariant culture, so the decimal separator does not depend on
    /// the machine locale. Null shows as a dash.
    /// </summary>
    private static string P(double? percent) => percent.HasValue ? percent.Value.ToString("F0", CultureInfo.InvariantCulture) + "%" : "—";

    /// <summary>
    /// Same convention as P, with a caller-chosen number of decimals.
    /// </summary>
    private static string F(double? value, int digits) => value.HasValue ? value.Value.ToString("F" + digits, CultureInfo.InvariantCulture) : "—";

    private static string TimeShort(double? seconds)
    {
        // Null, zero, negative and infinite inputs all print as a dash.
        if (seconds is null or <= 0 || double.IsInfinity(seconds.Value))
        {
            return "—";
        }
        var value = seconds.Value;
        // Values under 60 print as whole seconds. Longer values print as truncated whole minutes,
        // so 299 s shows "4 min".
        return value < 60 ? value.ToString("F0", CultureInfo.InvariantCulture) + " s" : $"{(int)(value / 60)} min";
    }
}
