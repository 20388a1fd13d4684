/*
 * Holds one telemetry reading as init-only properties, so each value is fixed once the object
 * initializer finishes. Nearly every field is nullable, so a snapshot can leave any reading unset
 * rather than reporting a default such as zero or false. Collection properties default to empty
 * arrays and Raw defaults to an empty dictionary, so none of them is null unless an initializer
 * sets it so. The two computed properties at the end derive ship presence and seat status from the
 * stored fields.
 */
using System;
using System.Collections.Generic;

namespace dorvonix.Models;

public sealed class TelemetrySnapshot
{
    /// <summary>
    /// Defaults to the UTC time at construction unless an initializer supplies another value.
    /// </summary>
    public DateTime ReceivedAt { get; init; } = DateTime.UtcNow;
    // ── Identity / context ──────────────────────────────────────────────────
    public string? Locomotion { get; init; }
    public string? SeatName { get; init; }
    public string? CrewRole { get; init; }
    public long? Uec { get; init; }
    public string? OperatorMode { get; init; }
    public int? CrimeStat { get; init; }
    public string? PlayerName { get; init; }
    public string? LocationDisplayName { get; init; }
    public string? LocationJurisdiction { get; init; }
    public bool? ArmisticeZone { get; init; }
    public TrackedContractInfo? TrackedContract { get; init; }
    /// <summary>
    /// Defaults to an empty array, so code can enumerate it without a null check unless an
    /// initializer passes null.
    /// </summary>
    public IReadOnlyList<string> LocationHierarchy { get; init; } = Array.Empty<string>();

    // ── On-foot vitals (volatile + max) ────────────────────────────────────
    public double? Health { get; init; }
    /// <summary>
    /// Each vital is stored as a current and a max that are independent nullables. Either can be
    /// present without the other, and no ratio is computed here.
    /// </summary>
    public double? HealthMax { get; init; }
    public double? Oxygen { get; init; }
    public double? OxygenMax { get; init; }
    public double? Hunger { get; init; }
    public double? HungerMax { get; init; }
    public double? Thirst { get; init; }
    public double? ThirstMax { get; init; }
    public double? BodyTemperature { get; init; }
    public double? BodyTemperatureMax { get; init; }
    public double? HeartRate { get; init; }
    /// <summary>
    /// Heart rate, pressure, gravity and the remaining environment readings have no paired maximum.
    /// </summary>
    public double? Pressure { get; init; }
    public double? Gravity { get; init; }
    public double? Intoxication { get; init; }
    public double? ExternalTemperature { get; init; }
    public bool? BreathableAtmosphere { get; init; }
    public double? AmbientRadiation { get; init; }

    // ── Ship systems ────────────────────────────────────────────────────────
    public string? ShipInstanceName { get; init; }
    public string? ShipClass { get; init; }
    public string? Manufacturer { get; init; }
    public string? ShipType { get; init; }
    public double? HullHealth { get; init; }
    public double? HullHealthMax { get; init; }
    public bool? LightsEnabled { get; init; }
    public string? DoorOpenState { get; init; }
    public string? DoorLockState { get; init; }
    public string? TransformationState { get; init; }
    public bool? FlightLightAmplification { get; init; }
    public bool? TurretLightAmplification { get; init; }
    // Quantum / shield
    public string? MasterMode { get; init; }
    public bool? QuantumSpooled { get; init; }
    public QuantumTravelInfo? QuantumTravel { get; init; }
    public double? ShieldLevel { get; init; }
    /// <summary>
    /// Defaults to an empty array, like the other list properties, even when ShieldLevel is set.
    /// </summary>
    public IReadOnlyList<ShieldFace> ShieldFaces { get; init; } = Array.Empty<ShieldFace>();
    // Power plant / systems-on flags.
    public bool? PowerPlants { get; init; }
    public bool? Engines { get; init; }
    public bool? WeaponsPower { get; init; }
    public bool? Coolers { get; init; }
    public bool? LifeSupport { get; init; }
    public bool? Sensors { get; init; }
    public bool? GravityGenerators { get; init; }
    public bool? ShieldGenerators { get; init; }
    public bool? ShieldEmitters { get; init; }
    // Movement / weapons
    public string? Gear { get; init; }
    public bool? Vtol { get; init; }
    public string? VtolState { get; init; }

    // ── Flight (speed, alt, fuel, boost…) ──────────────────────────────────
    public bool? IsLanded { get; init; }
    /// <summary>
    /// A plain bool rather than a nullable one, so it reads false unless set. A true value alone
    /// makes HasShipData true.
    /// </summary>
    public bool HasFlightState { get; init; }
    public double? Speed { get; init; }
    public double? Altitude { get; init; }
    public double? RadarAltitude { get; init; }
    public double? AtmosphericDensity { get; init; }
    public double? Heading { get; init; }
    public double? VerticalSpeed { get; init; }
    public double? GCurrent { get; init; }
    public double? GMax { get; init; }
    public double? HydrogenFuel { get; init; }
    public double? QuantumFuel { get; init; }
    public double? BoostReserve { get; init; }
    public double? BoostOutput { get; init; }
    public bool? BoostEngaged { get; init; }
    public bool? BoostCritical { get; init; }
    public bool? Decoupled { get; init; }
    public bool? GSafe { get; init; }
    public bool? GSafeDisabledByBoost { get; init; }
    public bool? ProximityAssist { get; init; }
    public bool? Esp { get; init; }
    public bool? CruiseMode { get; init; }
    public bool? SpeedLimiter { get; init; }
    public bool? GravityCompensation { get; init; }
    public bool? WindCompensation { get; init; }
    public bool? ProximityAssistLanding { get; init; }
    public bool? IfcsStability { get; init; }
    public bool? IfcsCore { get; init; }
    public bool? IfcsCommandBehaviour { get; init; }
    public bool? SpacebrakeEnablesBoost { get; init; }
    public bool? AdvancedHudScm { get; init; }
    public bool? AdvancedHudNav { get; init; }
    public bool? AdvancedHudLabels { get; init; }
    public bool? CoursePrediction { get; init; }
    // Flight preset
    public int? PresetIndex { get; init; }
    public string? PresetName { get; init; }

    // Gimbals Locked overlay state
    public bool? GimbalsLocked { get; init; }

    public bool? UseLagPips { get; init; }
    public bool? UseSinglePips { get; init; }
    public bool? UseFadingPips { get; init; }
    public bool? StaggeredFire { get; init; }
    public bool? PrecisionLines { get; init; }
    public bool? MagnifiedUi { get; init; }
    public bool? FallbackConvergenceDistance { get; init; }

    // Force feedback
    public double? ForceFeedbackGunfire { get; init; }
    public double? ForceFeedbackStickShaker { get; init; }
    public AxisFeedbackInfo? ForceFeedbackAngularX { get; init; }
    public AxisFeedbackInfo? ForceFeedbackAngularY { get; init; }
    public AxisFeedbackInfo? ForceFeedbackAngularZ { get; init; }
    public AxisFeedbackInfo? ForceFeedbackLinearX { get; init; }
    public AxisFeedbackInfo? ForceFeedbackLinearY { get; init; }
    public AxisFeedbackInfo? ForceFeedbackLinearZ { get; init; }

    // ── Weapons & countermeasures ───────────────────────────────────────────
    public IReadOnlyList<WeaponInfo> Weapons { get; init; } = Array.Empty<WeaponInfo>();
    public IReadOnlyList<CountermeasureInfo> Countermeasures { get; init; } = Array.Empty<CountermeasureInfo>();

    // ── UI surfaces ─────────────────────────────────────────────────────────
    public IReadOnlyList<string> Events { get; init; } = Array.Empty<string>();
    public string? GameState { get; init; }
    public bool? GameMenuOpen { get; init; }
    public string? GameMode { get; init; }
    public GameDebugInfo? GameDebug { get; init; }
    public IReadOnlyList<AnnunciatorInfo> Annunciators { get; init; } = Array.Empty<AnnunciatorInfo>();

    // ── Meta ────────────────────────────────────────────────────────────────
    public IReadOnlyDictionary<string, object?> Raw { get; init; } = new Dictionary<string, object?>();
    /// <summary>
    /// A single shared instance with every default. Its ReceivedAt is fixed when this property is
    /// first initialized.
    /// </summary>
    public static TelemetrySnapshot Empty { get; } = new();
    /// <summary>
    /// True if any one of four signals is present. For example, ShieldLevel = 0 counts because it
    /// is not null, while a ShipClass of only spaces does not count.
    /// </summary>
    public bool HasShipData => !string.IsNullOrWhiteSpace(ShipClass) || !string.IsNullOrWhiteSpace(ShipInstanceName) || ShieldLevel is not null || HasFlightState;
    /// <summary>
    /// True only when SeatName has visible characters. Null, empty or whitespace-only names all
    /// mean not seated.
    /// </summary>
    public bool IsSeated => !string.IsNullOrWhiteSpace(SeatName);
}
