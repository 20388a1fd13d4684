/*
 * Each call to NextFrame reads the elapsed seconds once and computes every field as a function of
 * that single time, so frames from one call agree with each other. The only state kept between
 * calls is the stopwatch and the FlightDerived instance. Reset restarts both together, so derived
 * values never mix samples from before and after a restart.
 */
using System.Diagnostics;
using dorvonix.Calculations;
using dorvonix.Models;

namespace dorvonix.Services;

/// <summary>
/// Synthetic telemetry for demo mode: a ship flying a slow loop over a moon, with shields taking
/// hits and recharging, fuel and boost draining and refilling, and a quantum spool every two
/// minutes. Frames follow the wall clock since <see cref="Reset"/> and go through the same
/// <see cref="FlightDerived"/> as live frames.
/// </summary>
public sealed class DemoSimulationService
{
    private readonly FlightDerived _derived = new();
    /// <summary>
    /// The clock runs from construction, so frames taken before any Reset count time from when the
    /// service was created.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    public void Reset()
    {
        _derived.Reset();
        _clock.Restart();
    }

    public TelemetryState NextFrame()
    {
        double t = _clock.Elapsed.TotalSeconds;
        // Speed and altitude swing on slightly different periods so the derived climb, energy
        // and turn values keep changing.
        double speed = 180 + 70 * Math.Sin(t / 9);
        double altitude = 2400 + 600 * Math.Sin(t / 14);
        // This is the time derivative of the altitude line, so climb rate matches the altitude
        // curve: at t = 0 it is 600 / 14 ≈ 42.9 per second while altitude is rising fastest.
        double verticalSpeed = 600 / 14.0 * Math.Cos(t / 14);
        // The heading turns 3 degrees per second and wraps every 120 s, for example t = 130 gives
        // 390 % 360 = 30.
        double heading = (t * 3) % 360;
        // Shields drop in a 30 s cycle (hit at 0 s, recharge after), the front face the most.
        double cycle = t % 30;
        // Shields fall 0.15 per second to 0.4 at cycle 4, then regain 0.04 per second and reach 1
        // at cycle 19 (0.4 + 15 × 0.04). Min holds them at 1 until the cycle restarts.
        double shield = cycle < 4 ? 1 - cycle * 0.15 : Math.Min(1, 0.4 + (cycle - 4) * 0.04);
        // Fuel falls from 1 toward about 0.33 over 600 s, then jumps back to 1.
        double fuel = 1 - (t % 600) / 900;
        double boost = 0.5 + 0.5 * Math.Cos(t / 5);
        // The boost flag is set while sin(t / 5) > 0.6, about 9.3 s of each 31.4 s period. Over
        // that window the cosine runs from 0.8 to −0.8, so the reserve falls from 0.9 to 0.1.
        bool boosting = Math.Sin(t / 5) > 0.6;
        double qtPhase = t % 120;
        // The spool rises from 0 to 1 between seconds 100 and 110 of each 120 s phase, for example
        // phase 105 gives 0.5. Outside that window it is null, which selects SCM mode and clears
        // the quantum travel info and the quantum annunciator below.
        double? spool = qtPhase is > 100 and < 110 ? (qtPhase - 100) / 10 : null;
        // One flare is used every 20 s, from 24 down to 0 over 500 s, then the count refills; t =
        // 100 gives 24 − 5 = 19.
        int flares = 24 - (int)(t / 20 % 25);

        // Hull health loses 0.5 per second down to 700 and resets every 600 s.
        var snapshot = new TelemetrySnapshot
        {
            ReceivedAt = DateTime.UtcNow,
            PlayerName = "DEMO_PILOT",
            SeatName = "Pilot",
            CrewRole = "CREW_ROLE_PILOT",
            Locomotion = "ACTOR_LOCOMOTION_STATE_SEATED",
            Uec = 125_000,
            LocationHierarchy = new[] { "Stanton", "Crusader", "Daymar" },
            LocationDisplayName = "Daymar",
            LocationJurisdiction = "Crusader Security",
            ArmisticeZone = false,
            Health = 100,
            HealthMax = 100,
            Oxygen = 100,
            OxygenMax = 100,
            HeartRate = 72 + 10 * Math.Sin(t / 7),
            Gravity = 0.34,
            ExternalTemperature = -12,
            BreathableAtmosphere = false,

            ShipInstanceName = "Demo Gladius",
            ShipClass = "AEGS_Gladius",
            Manufacturer = "Aegis Dynamics",
            ShipType = "VEHICLE_TYPE_SHIP",
            HullHealth = 1000 - Math.Min(300, t / 2 % 300),
            HullHealthMax = 1000,
            LightsEnabled = true,
            MasterMode = spool is null ? "VEHICLE_MASTER_MODE_SCM" : "VEHICLE_MASTER_MODE_NAV",
            QuantumSpooled = spool is >= 0.99,
            QuantumTravel = spool is null ? null : new QuantumTravelInfo("QUANTUM_STATE_SPOOLING", spool, spool, "Port Tressler", 95, 18_000_000),
            ShieldLevel = shield,
            ShieldFaces = new[]
            {
                new ShieldFace("FRONT", shield),
                new ShieldFace("BACK", Math.Min(1, shield + 0.3)),
                new ShieldFace("LEFT", Math.Min(1, shield + 0.2)),
                new ShieldFace("RIGHT", Math.Min(1, shield + 0.2)),
            },
            PowerPlants = true,
            Engines = true,
            WeaponsPower = true,
            Coolers = true,
            LifeSupport = true,
            Sensors = true,
            ShieldGenerators = true,
            ShieldEmitters = true,
            Gear = "VEHICLE_COMPONENT_DEPLOYMENT_STATE_RETRACTED",
            IsLanded = false,
            HasFlightState = true,
            Speed = speed,
            Altitude = altitude,
            RadarAltitude = altitude - 350,
            AtmosphericDensity = 0.2,
            Heading = heading,
            VerticalSpeed = verticalSpeed,
            GCurrent = 1 + 0.8 * Math.Abs(Math.Sin(t / 9)),
            GMax = 9,
            HydrogenFuel = fuel,
            QuantumFuel = 0.85,
            BoostReserve = boost,
            BoostOutput = boosting ? 1 : 0,
            BoostEngaged = boosting,
            BoostCritical = boost < 0.1,
            Decoupled = false,
            GSafe = true,
            ProximityAssist = true,
            Esp = true,
            GimbalsLocked = false,
            PresetName = "ALL GUNS",
            Weapons = new[]
            {
                new WeaponInfo("Size 3 Laser Repeater", true, true, true),
                new WeaponInfo("Size 3 Laser Repeater", true, true, true),
                new WeaponInfo("Size 3 Ballistic Cannon", true, cycle > 2, true),
            },
            Countermeasures = new[]
            {
                new CountermeasureInfo("COUNTERMEASURE_TYPE_DECOY", flares),
                new CountermeasureInfo("COUNTERMEASURE_TYPE_NOISE", 8),
            },
            Annunciators = new[]
            {
                new AnnunciatorInfo("SHIELDS", shield < 0.5, shield < 0.5 ? "VEHICLE_PANEL_SHIELDS_MINOR" : "VEHICLE_PANEL_SHIELDS_NOMINAL"),
                new AnnunciatorInfo("DAMAGE", cycle < 4, cycle < 4 ? "VEHICLE_PANEL_HIT_MAJOR" : "VEHICLE_PANEL_HIT_OFF", cycle < 4),
                new AnnunciatorInfo("QUANTUM DRIVE", spool is not null, spool is null ? "VEHICLE_PANEL_QDRV_OFF" : "VEHICLE_PANEL_QDRV_ON"),
            },
            GameState = "GAME_STATE_IN_GAME",
            GameMenuOpen = false,
            GameMode = "SC_Default",
            GameDebug = new GameDebugInfo(60 + 5 * Math.Sin(t), 16.6, 12, 10, 14, null, null, "DEMO SHARD", 6000, 8000,
                40 + 10 * Math.Sin(t / 3), 0, null, null, 30, 25, 40, 0),
        };

        // Derived values come from this snapshot together with the earlier frames held by the same
        // _derived instance.
        return new TelemetryState(snapshot, _derived.Update(snapshot));
    }
}
