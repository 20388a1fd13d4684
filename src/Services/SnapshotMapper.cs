/*
 * Converts a raw snapshot tree of nested dictionaries and lists into one TelemetrySnapshot record.
 * Map walks the tree with the At path helpers. It pulls scalars through typed getters (Str,
 * EnumStr, Double, Bool, Int, Long and their Any variants) that coerce loosely typed JSON values.
 * Nested sections go to Read* builders, which return null or an empty list when a section carries
 * nothing usable. Missing keys, wrong node types and out-of-range indexes all yield null, so every
 * lookup chained off an absent node is also null. Sentinel floats, UNSPECIFIED enum values and
 * blank strings are normalised to null along the way, and the class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using dorvonix.Models;

namespace dorvonix.Services;

/// <summary>
/// Translates the Tactical Link's protocol-aligned JSON snapshot into presentation-ready conventions.
/// Any unexpected sentinel values are converted to null here.
/// </summary>
public static class SnapshotMapper
{
    // A struct float pattern (per the protocol) is surfaced as null.
    private const double SentinelFloatLimit = 1e20;

    /// <summary>
    /// Each section is read once into a local node, and fields are then read from those locals.
    /// Because At returns null for absent or non-dictionary nodes, a missing section such as
    /// actor.vitals leaves every field drawn from it null without separate checks. Where two keys
    /// are joined with ??, the snake_case key is read first and the camelCase form only when the
    /// first yields nothing. receivedAt and the raw dictionary are stored on the result as passed
    /// in.
    /// </summary>
    public static TelemetrySnapshot Map(IReadOnlyDictionary<string, object?> raw, DateTime receivedAt)
    {
        // Vitals go through Pair, so each may arrive as a {current, max} object or as a bare
        // number. For example, health {current: 72, max: 100} gives (72, 100), while health 72
        // gives (72, null).
        var vitals = At(raw, "actor", "vitals");
        var (health, healthMax) = Pair(At(vitals, "health"));
        var (oxygen, oxygenMax) = Pair(At(vitals, "oxygen"));
        var (hunger, hungerMax) = Pair(At(vitals, "hunger"));
        var (thirst, thirstMax) = Pair(At(vitals, "thirst"));
        // Body temperature is the only vital with alias keys. PairAny stops at the first key whose
        // pair has either half set, so a usable body_temperature hides any later temperature key.
        var (bodyTemp, bodyTempMax) = PairAny(vitals, "body_temperature", "body_temp", "temperature");

        var environment = At(raw, "actor", "environment");

        var state = At(raw, "actor", "state");
        var location = At(state, "location");
        var hierarchy = ReadLocationHierarchy(At(location, "hierarchy"));
        // The display name is the last entry that survives in the hierarchy, so ["System",
        // "Planet", "City"] gives "City". Entries dropped as blank are not counted, and an empty
        // hierarchy leaves the name null.
        var displayName = hierarchy.Count > 0 ? hierarchy[^1] : null;
        var jurisdiction = ReadLocationName(At(location, "jurisdiction"));
        // Bool returns null only when the key is absent or can't be converted. An explicit false
        // under armistice_zone therefore stops the camelCase fallback.
        var armistice = Bool(location, "armistice_zone") ?? Bool(location, "armisticeZone");

        // vehicle.state counts as a vehicle only when it is a dictionary with a non-blank name or
        // class_name, or at least one of doors, flight, shields, power or master_mode. Otherwise
        // vehicle is null. Since At on null yields null, every ship, flight and power field below
        // is then null, and the annunciator list is empty.
        var vehicleNode = At(raw, "vehicle", "state");
        var vehicle = vehicleNode is IDictionary<string, object?>
            && (!string.IsNullOrWhiteSpace(Str(vehicleNode, "class_name"))
                || !string.IsNullOrWhiteSpace(Str(vehicleNode, "name"))
                || At(vehicleNode, "doors") is not null
                || At(vehicleNode, "flight") is not null
                || At(vehicleNode, "shields") is not null
                || At(vehicleNode, "power") is not null
                || At(vehicleNode, "master_mode") is not null)
            ? vehicleNode
            : null;
        // Hull health follows the same Pair convention as the vitals.
        var (hullHealth, hullHealthMax) = Pair(At(vehicle, "health"));

        var doors = At(vehicle, "doors");
        var masterMode = At(vehicle, "master_mode");
        var shields = At(vehicle, "shields");
        var power = At(vehicle, "power");
        var flight = At(vehicle, "flight");
        // flightState, instruments and settings all hang off flight. They vanish together when
        // vehicle or vehicle.flight is absent.
        var flightState = At(flight, "state");
        var instruments = At(flight, "instruments");
        var settings = At(flight, "settings");
        var gMeter = At(instruments, "g_meter");
        var boost = At(instruments, "boost");

        // Coupled and IFCS are controller intent buttons, not actual flight state. Current
        // telemetry reports were wrongly inverted, so never surface or animate them here;
        // live control rows resolve the exclusive Coupled/Decoupled button group from
        // current input device state.
        var ifcsCoupled = (bool?)null;
        // These three settings prefer the availability object's active flag. When that gives
        // nothing, the initializer below falls back to a key search with FindBool.
        var ifcsGSafe = AvailabilityActive(At(settings, "ifcs_g_safe"));
        var ifcsProximity = AvailabilityActive(At(settings, "ifcs_proximity_assist"));
        var ifcsEsp = AvailabilityActive(At(settings, "ifcs_esp"));
        // isLanded stays null when is_landed is missing. The radar check below treats null the
        // same as not landed.
        var isLanded = Bool(flightState, "is_landed");

        // Normalize terrain-distance conventions at the telemetry boundary. We prefer
        // true terrain radar over raw altimeter when available. The game uses 0.0 or -1.0
        // as sentinels for unavailable readings.
        var atmosphericDensity = SanitizeFinite(Double(instruments, "atmospheric_density"));
        // SanitizeFinite turns NaN, infinities and magnitudes of 1e20 or more into null before any
        // comparison. The radar test therefore sees only real readings or null.
        var rawAltitude = SanitizeFinite(Double(instruments, "altitude"));
        // Radar is discarded when it is negative. It is also discarded when it is exactly 0 while
        // altitude exists, the craft is not known to be landed, and density is null or at most
        // 0.0001. For example, radar 0, altitude 1500, is_landed false and density 0 gives null.
        // The same reading with density 0.8, or with is_landed true, keeps 0. Radar -1 always
        // gives null.
        var rawRadarAltitude = SanitizeFinite(Double(instruments, "radar_altitude"));
        // Vertical speed is passed through after SanitizeFinite, with no further sentinel
        // handling.
        var verticalSpeedIndicator = SanitizeFinite(Double(instruments, "vertical_speed_indicator"));

        // Radar altitude may either be unavailable (-1) or report exactly 0 while airborne
        // before terrain is resolved. Keep raw altitude as the usable ascent/descent signal
        // in that case instead of surfacing radar 0 and forcing a false monotonic descent.
        var radarAltitude =
            rawRadarAltitude is < 0 ||
            (rawRadarAltitude is 0 && rawAltitude is not null && isLanded != true &&
             (atmosphericDensity is not > 0.0001))
                ? null
                : rawRadarAltitude;

        // weapons.settings feeds both the preset toggles and the weapon and countermeasure lists
        // at the end of the initializer.
        var weaponsSettings = At(raw, "weapons", "settings");

        // turret, force_feedback and game sit at the root, not under vehicle, so they are read
        // even when no vehicle is detected.
        var turret = At(raw, "turret");
        var forceFeedback = At(raw, "force_feedback");
        var angularFeedback = At(forceFeedback, "angular");
        var linearFeedback = At(forceFeedback, "linear");
        var game = At(raw, "game");

        // Only some values get a sanitize pass. Speed, Heading, the g-meter, altitude and force
        // feedback go through SanitizeFinite. Vitals, fuel, shield level and boost values are
        // passed through only as coerced.
        return new TelemetrySnapshot
        {
            ReceivedAt = receivedAt,
            Raw = raw,

            Locomotion = EnumStr(state, "locomotion"),
            SeatName = Str(state, "seat_name"),
            CrewRole = EnumStr(state, "crew_role"),
            Uec = Long(state, "uec_balance"),
            OperatorMode = EnumStr(state, "operator_mode") ?? EnumStr(state, "operatorMode"),
            CrimeStat = Int(state, "crime_stat") ?? Int(state, "crimeStat"),
            PlayerName = Str(state, "player_name") ?? Str(state, "playerName"),
            LocationHierarchy = hierarchy,
            LocationDisplayName = displayName,
            LocationJurisdiction = jurisdiction,
            ArmisticeZone = armistice,
            TrackedContract = ReadTrackedContract(At(state, "tracked_contract") ?? At(state, "trackedContract")),

            Health = health,
            HealthMax = healthMax,
            Oxygen = oxygen,
            OxygenMax = oxygenMax,
            Hunger = hunger,
            HungerMax = hungerMax,
            Thirst = thirst,
            ThirstMax = thirstMax,
            BodyTemperature = bodyTemp,
            BodyTemperatureMax = bodyTempMax,

            HeartRate = Double(vitals, "heart_rate"),
            Pressure = Double(vitals, "pressure"),
            Gravity = Double(vitals, "gravity"),
            // Protocol 1.26 names this intoxication_level; keep legacy fallback for saved traffic.
            Intoxication = DoubleAny(vitals, "intoxication_level", "intoxication"),

            ExternalTemperature = Double(environment, "external_temperature"),
            BreathableAtmosphere = Bool(environment, "breathable_atmosphere"),
            AmbientRadiation = Double(environment, "ambient_radiation_rate"),

            ShipInstanceName = Str(vehicle, "name"),
            ShipClass = Str(vehicle, "class_name"),
            Manufacturer = Str(vehicle, "manufacturer"),
            ShipType = EnumStr(vehicle, "type"),
            HullHealth = hullHealth,
            HullHealthMax = hullHealthMax,
            LightsEnabled = Bool(vehicle, "lights_enabled"),

            DoorOpenState = EnumStr(doors, "open_state"),
            DoorLockState = EnumStr(doors, "lock_state"),
            TransformationState = EnumStr(flightState, "transformation"),
            FlightLightAmplification = Bool(settings, "flight_light_amplification"),
            TurretLightAmplification = Bool(turret, "light_amplification"),
            MasterMode = EnumStr(masterMode, "mode"),
            QuantumSpooled = Bool(masterMode, "spooled"),
            QuantumTravel = ReadQuantumTravel(At(vehicle, "quantum_travel") ?? At(vehicle, "quantumTravel")),
            ShieldLevel = Double(shields, "level"),
            ShieldFaces = ReadShieldFaces(At(shields, "faces")),
            PowerPlants = BoolAny(power, "powerplants", "power_plants", "powerplant"),
            Engines = BoolAny(power, "engines", "engine"),
            WeaponsPower = BoolAny(power, "weapons", "weapon"),
            Coolers = BoolAny(power, "coolers", "cooler"),
            LifeSupport = BoolAny(power, "life_support", "lifesupport", "life_support_system"),
            Sensors = BoolAny(power, "sensors", "sensor"),
            GravityGenerators = BoolAny(power, "gravity_generators", "gravity_generator", "gravity"),
            ShieldGenerators = BoolAny(power, "shield_generators", "shield_generator"),
            ShieldEmitters = BoolAny(power, "shield_emitters", "shield_emitter"),

            Gear = EnumStr(flightState, "gear"),
            Vtol = DeploymentBool(At(flightState, "vtol")),
            VtolState = EnumStr(flightState, "vtol"),
            IsLanded = isLanded,
            HasFlightState = flightState is IDictionary<string, object?>,
            Speed = SanitizeFinite(Double(instruments, "speed")),
            Altitude = rawAltitude,
            RadarAltitude = radarAltitude,
            AtmosphericDensity = atmosphericDensity,
            Heading = SanitizeFinite(Double(instruments, "heading")),
            VerticalSpeed = verticalSpeedIndicator,
            GCurrent = SanitizeFinite(Pair(gMeter).Current),
            GMax = SanitizeFinite(Pair(gMeter).Max),
            HydrogenFuel = Double(instruments, "hydrogen_fuel"),
            QuantumFuel = Double(instruments, "quantum_fuel"),
            BoostReserve = DoubleAny(boost, "reserves", "reserve"),
            BoostOutput = Double(boost, "output"),
            BoostEngaged = Bool(boost, "engaged"),
            BoostCritical = Bool(boost, "critical"),
            // A/C are controller intent buttons and the readout is historically inverted.
            Decoupled = ifcsCoupled is null
                ? FindBool(settings, "decoupl")
                : !ifcsCoupled.Value,
            GSafe = ifcsGSafe ?? FindBool(settings, "gsafe", "g_safe", "gforce", "g_force"),
            GSafeDisabledByBoost = Bool(settings, "ifcs_g_safe_disabled_by_boost"),
            ProximityAssist = ifcsProximity ?? FindBool(settings, "proximity"),
            Esp = ifcsEsp ?? FindBool(settings, "esp"),
            CruiseMode = AvailabilityActive(At(settings, "ifcs_cruise_mode")),
            SpeedLimiter = AvailabilityActive(At(settings, "ifcs_speed_limiter")),
            GravityCompensation = AvailabilityActive(At(settings, "ifcs_gravity_compensation")),
            WindCompensation = AvailabilityActive(At(settings, "ifcs_wind_compensation")),
            ProximityAssistLanding = AvailabilityActive(At(settings, "ifcs_proximity_assist_landing")),
            IfcsStability = AvailabilityActive(At(settings, "ifcs_stability")),
            IfcsCore = AvailabilityActive(At(settings, "ifcs_core")),
            IfcsCommandBehaviour = AvailabilityActive(At(settings, "ifcs_command_behaviour")),
            SpacebrakeEnablesBoost = BoolAny(settings, "ifcs_spacebreak_enables_boost", "ifcs_spacebrake_enables_boost"),
            AdvancedHudScm = Bool(settings, "advanced_hud_enabled_scm"),
            AdvancedHudNav = Bool(settings, "advanced_hud_enabled_nav"),
            AdvancedHudLabels = Bool(settings, "advanced_hud_labels"),
            CoursePrediction = Bool(settings, "course_prediction"),

            PresetIndex = Int(weaponsSettings, "preset_index"),
            PresetName = Str(weaponsSettings, "preset_name"),
            GimbalsLocked = Bool(weaponsSettings, "gimbals_locked"),
            UseLagPips = Bool(weaponsSettings, "use_lag_pips"),
            UseSinglePips = Bool(weaponsSettings, "use_single_pips"),
            UseFadingPips = Bool(weaponsSettings, "use_fading_pips"),
            StaggeredFire = Bool(weaponsSettings, "staggered_fire"),
            PrecisionLines = Bool(weaponsSettings, "precision_lines"),
            MagnifiedUi = Bool(weaponsSettings, "magnified_ui"),
            FallbackConvergenceDistance = Bool(weaponsSettings, "fallback_convergence_distance"),

            ForceFeedbackGunfire = SanitizeFinite(Double(forceFeedback, "gunfire")),
            ForceFeedbackStickShaker = SanitizeFinite(Double(forceFeedback, "stick_shaker")),
            ForceFeedbackAngularX = ReadAxisFeedback(At(angularFeedback, "x")),
            ForceFeedbackAngularY = ReadAxisFeedback(At(angularFeedback, "y")),
            ForceFeedbackAngularZ = ReadAxisFeedback(At(angularFeedback, "z")),
            ForceFeedbackLinearX = ReadAxisFeedback(At(linearFeedback, "x")),
            ForceFeedbackLinearY = ReadAxisFeedback(At(linearFeedback, "y")),
            ForceFeedbackLinearZ = ReadAxisFeedback(At(linearFeedback, "z")),

            GameState = EnumStr(game, "state"),
            GameMenuOpen = Bool(game, "menu_open") ?? Bool(game, "menuOpen"),
            GameMode = Str(game, "game_mode") ?? Str(game, "gameMode"),
            GameDebug = ReadGameDebug(At(game, "debug")),

            Weapons = ReadWeapons(At(weaponsSettings, "weapons")),
            Countermeasures = ReadCountermeasures(At(weaponsSettings, "countermeasures")),
            Events = ReadEvents(At(raw, "events", "events")),
            Annunciators = ReadAnnunciators(vehicle),
        };
    }

    // ---- path access over the raw JSON tree (IDictionary<string, object?> / IList<object?>)

    private static object? At(object? node, string key) =>
        node is IDictionary<string, object?> d && d.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// Accepts the contract either flat or with its fields under a details object, but revision is
    /// always read from the outer node. Returns null unless at least one of title, id or current
    /// objective text is non-blank.
    /// </summary>
    private static TrackedContractInfo? ReadTrackedContract(object? node)
    {
        if (node is not IDictionary<string, object?>) return null;

        // If details is present but is not a dictionary, summary becomes that value and every
        // field lookup on it returns null.
        var summary = At(node, "details") ?? node;
        // Id, title, giver and objective are trimmed and default to empty strings, so these text
        // fields are never null in the result.
        var id = (Str(summary, "contract_id")
            ?? Str(summary, "contractId")
            ?? "").Trim();
        var title = (Str(summary, "title") ?? "").Trim();
        var giver = (Str(summary, "giver_name")
            ?? Str(summary, "giverName")
            ?? "").Trim();
        // Objective counts are clamped at zero, so -3 becomes 0, and missing counts also read as
        // 0.
        var completed = Math.Max(0, Int(summary, "objectives_completed")
            ?? Int(summary, "objectivesCompleted")
            ?? 0);
        var total = Math.Max(0, Int(summary, "objectives_total")
            ?? Int(summary, "objectivesTotal")
            ?? 0);
        var endsAtMs = Long(summary, "ends_at_unix_ms")
            ?? Long(summary, "endsAtUnixMs");
        // Only positive timestamps become a UTC deadline. A value of 0, a negative value or a
        // missing value leaves endsAtUtc null.
        DateTime? endsAtUtc = endsAtMs is > 0L
            ? DateTimeOffset.FromUnixTimeMilliseconds(endsAtMs.Value).UtcDateTime
            : null;
        // The objective text sits one level down, under current_objective or currentObjective.
        var objective = (Str(At(summary, "current_objective") ?? At(summary, "currentObjective"), "text")
            ?? "").Trim();
        // Revision is clamped at zero and then truncated unchecked to uint, so 4294967297 becomes
        // 1.
        var revision = unchecked((uint)Math.Max(0L, Long(node, "revision") ?? 0L));

        // Giver, counts and deadline on their own do not keep the record.
        if (string.IsNullOrWhiteSpace(title)
            && string.IsNullOrWhiteSpace(id)
            && string.IsNullOrWhiteSpace(objective)) return null;

        return new TrackedContractInfo(id, title, giver, completed, total, endsAtUtc, objective, revision);
    }

    /// <summary>
    /// A location name arrives either as a plain string or as an object. For an object,
    /// display_name is tried, then displayName, then id. Each result is trimmed, and blank results
    /// become null. For example, {display_name: " ", id: "loc_1"} yields "loc_1".
    /// </summary>
    private static string? ReadLocationName(object? node)
    {
        if (node is null) return null;
        if (node is string text) return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        var name = Str(node, "display_name") ?? Str(node, "displayName");
        if (!string.IsNullOrWhiteSpace(name)) return name.Trim();
        var id = Str(node, "id");
        return string.IsNullOrWhiteSpace(id) ? null : id.Trim();
    }

    /// <summary>
    /// Input that is not a list, or is an empty list, gives a shared empty array. Entries whose
    /// name resolves to blank are skipped rather than kept as placeholders, so positions in the
    /// result can differ from positions in the source list.
    /// </summary>
    private static IReadOnlyList<string> ReadLocationHierarchy(object? node)
    {
        if (node is not IList<object?> list || list.Count == 0)
            return Array.Empty<string>();

        var names = new List<string>(list.Count);
        foreach (var entry in list)
        {
            var name = ReadLocationName(entry);
            if (!string.IsNullOrWhiteSpace(name)) names.Add(name!);
        }
        return names;
    }

    /// <summary>
    /// Returns null when state, spool, calibration, ETA, distance and destination are all empty. A
    /// quantum_travel object holding only UNSPECIFIED or sentinel values therefore counts as no
    /// travel. Each numeric field is sanitized, and destination is trimmed.
    /// </summary>
    private static QuantumTravelInfo? ReadQuantumTravel(object? node)
    {
        if (node is not IDictionary<string, object?>) return null;

        var state = EnumStr(node, "state");
        var spool = SanitizeFinite(DoubleAny(node, "spool_ratio", "spoolRatio"));
        var calibration = SanitizeFinite(DoubleAny(node, "calibration_ratio", "calibrationRatio"));
        var destination = Str(node, "destination");
        var eta = SanitizeFinite(DoubleAny(node, "eta_seconds", "etaSeconds"));
        var distance = SanitizeFinite(DoubleAny(node, "remaining_distance_m", "remainingDistanceM"));

        return state is null && spool is null && calibration is null
            && string.IsNullOrWhiteSpace(destination) && eta is null && distance is null
            ? null
            : new QuantumTravelInfo(state, spool, calibration,
                string.IsNullOrWhiteSpace(destination) ? null : destination!.Trim(),
                eta, distance);
    }

    /// <summary>
    /// Reads the vram, network and server sub-objects; a missing sub-object just leaves its fields
    /// null. A result is built only if client fps, server fps, ping, a shard id or name, or used
    /// VRAM is present. A node carrying only gpu_ms, for example, is treated as absent.
    /// </summary>
    private static GameDebugInfo? ReadGameDebug(object? node)
    {
        if (node is not IDictionary<string, object?>) return null;

        var vram = At(node, "vram");
        var network = At(node, "network");
        var server = At(node, "server");
        var fps = SanitizeFinite(Double(node, "fps"));
        var frame = SanitizeFinite(DoubleAny(node, "frame_time_ms", "frameTimeMs"));
        var main = SanitizeFinite(DoubleAny(node, "main_thread_ms", "mainThreadMs"));
        var render = SanitizeFinite(DoubleAny(node, "render_thread_ms", "renderThreadMs"));
        var gpu = SanitizeFinite(DoubleAny(node, "gpu_ms", "gpuMs"));
        var universe = Long(node, "universe_time_unix_ms") ?? Long(node, "universeTimeUnixMs");
        // Shard id and name are trimmed here, but blanks become null only when the record is built
        // below.
        var shardId = (Str(node, "shard_id") ?? Str(node, "shardId"))?.Trim();
        var shardName = (Str(node, "shard_name") ?? Str(node, "shardName"))?.Trim();
        var vramUsed = Int(vram, "used_mb") ?? Int(vram, "usedMb");
        var vramBudget = Int(vram, "budget_mb") ?? Int(vram, "budgetMb");
        var ping = SanitizeFinite(DoubleAny(network, "ping_ms", "pingMs"));
        var loss = SanitizeFinite(DoubleAny(network, "packet_loss_percent", "packetLossPercent"));
        var bitsIn = Long(network, "bits_per_second_in") ?? Long(network, "bitsPerSecondIn");
        var bitsOut = Long(network, "bits_per_second_out") ?? Long(network, "bitsPerSecondOut");
        var serverFps = SanitizeFinite(Double(server, "fps"));
        var minFrame = SanitizeFinite(DoubleAny(server, "min_frame_time_ms", "minFrameTimeMs"));
        var maxFrame = SanitizeFinite(DoubleAny(server, "max_frame_time_ms", "maxFrameTimeMs"));
        var hitches = Int(server, "hitch_count") ?? Int(server, "hitchCount");

        return fps is null && serverFps is null && ping is null
            && string.IsNullOrWhiteSpace(shardId) && string.IsNullOrWhiteSpace(shardName)
            && vramUsed is null
            ? null
            : new GameDebugInfo(fps, frame, main, render, gpu,
                universe,
                string.IsNullOrWhiteSpace(shardId) ? null : shardId,
                string.IsNullOrWhiteSpace(shardName) ? null : shardName,
                vramUsed, vramBudget,
                ping, loss, bitsIn, bitsOut,
                serverFps, minFrame, maxFrame, hitches);
    }

    /// <summary>
    /// Walks a multi-key path. Dictionaries are indexed by key, and lists by the key parsed as an
    /// integer, so At(raw, "a", "0", "b") reads b from the first element of list a. A missing key,
    /// an index outside 0..Count-1, a non-numeric key on a list, or any other node type ends the
    /// walk with null. An empty path returns the node itself. A single key binds to the
    /// two-parameter overload instead.
    /// </summary>
    private static object? At(object? node, params string[] path)
    {
        foreach (var key in path)
        {
            if (node is IDictionary<string, object?> map)
            {
                // TryGetValue writes into node directly, so on success the walk continues from the
                // child.
                if (!map.TryGetValue(key, out node)) return null;
            }
            else if (node is IList<object?> array && int.TryParse(key, out var index))
            {
                if (index < 0 || index >= array.Count) return null;
                node = array[index];
            }
            else return null;
        }
        return node;
    }

    // ---- scalar extraction (accepts the protocol enums as strings)

    private static string? Str(object? node, string key) => ToStr(At(node, key));
    private static string? Str(object? node, params string[] path) => ToStr(At(node, path));

    /// <summary>
    /// Treats blank strings, the bare word UNSPECIFIED and any value ending in _UNSPECIFIED as
    /// absent, ignoring case. For example, "STATE_UNSPECIFIED" gives null, while "STATE_ACTIVE" is
    /// returned unchanged and untrimmed.
    /// </summary>
    private static string? EnumStr(object? node, string key)
    {
        var s = Str(node, key);
        return string.IsNullOrWhiteSpace(s) || s.Equals("UNSPECIFIED", StringComparison.OrdinalIgnoreCase)
                         || s.EndsWith("_UNSPECIFIED", StringComparison.OrdinalIgnoreCase)
            ? null
            : s;
    }

    /// <summary>
    /// Applies the same filtering to a multi-key path.
    /// </summary>
    private static string? EnumStr(object? node, params string[] path)
    {
        var s = Str(node, path);
        return string.IsNullOrWhiteSpace(s) || s.Equals("UNSPECIFIED", StringComparison.OrdinalIgnoreCase)
                         || s.EndsWith("_UNSPECIFIED", StringComparison.OrdinalIgnoreCase)
            ? null
            : s;
    }

    /// <summary>
    /// Rejects NaN, infinities and any magnitude at or above SentinelFloatLimit. For example,
    /// 3.4e38 and -1e20 become null, while 1e19 is kept.
    /// </summary>
    private static double? SanitizeFinite(double? value) =>
        value is null || double.IsNaN(value.Value)
            || double.IsInfinity(value.Value) || Math.Abs(value.Value) >= SentinelFloatLimit
            ? null
            : value.Value;

    /// <summary>
    /// Each typed getter looks up one key or path and coerces the value through the matching To*
    /// converter. It returns null for absent keys and for values the converter can't read.
    /// </summary>
    private static double? Double(object? node, string key) => ToDouble(At(node, key));
    private static double? Double(object? node, params string[] path) => ToDouble(At(node, path));
    private static bool? Bool(object? node, string key) => ToBool(At(node, key));
    private static bool? Bool(object? node, params string[] path) => ToBool(At(node, path));
    private static int? Int(object? node, string key) => ToInt(At(node, key));
    private static int? Int(object? node, params string[] path) => ToInt(At(node, path));
    private static long? Long(object? node, string key) => ToLong(At(node, key));
    private static long? Long(object? node, params string[] path) => ToLong(At(node, path));

    /// <summary>
    /// Returns the first key whose value converts to a number, so a present but unparsable earlier
    /// key falls through to later aliases. For example, reserves "n/a" with reserve 40 gives 40.
    /// </summary>
    private static double? DoubleAny(object? node, params string[] keys)
    {
        foreach (var k in keys)
        {
            var v = ToDouble(At(node, k));
            if (v is not null) return v;
        }
        return null;
    }

    /// <summary>
    /// Uses the same first-convertible-wins rule for booleans; an explicit false stops the search.
    /// </summary>
    private static bool? BoolAny(object? node, params string[] keys)
    {
        foreach (var k in keys)
        {
            var v = ToBool(At(node, k));
            if (v is not null) return v;
        }
        return null;
    }

    // The first key that yields a current or max reading wins.
    private static (double? Current, double? Max) PairAny(object? node, params string[] keys)
    {
        // A pair with only max set still counts as a hit and ends the search.
        foreach (var k in keys)
        {
            var pair = Pair(At(node, k));
            if (pair.Current is not null || pair.Max is not null) return pair;
        }
        return (null, null);
    }

    // Vitals are { current, max } pairs; anything else collapses to a bare current value.
    private static (double? Current, double? Max) Pair(object? node)
    {
        if (node is IDictionary<string, object?> d)
        {
            d.TryGetValue("current", out var cur);
            d.TryGetValue("max", out var max);
            return (ToDouble(cur), ToDouble(max));
        }
        // A non-dictionary node is read as a bare current value. A string "55" gives (55, null),
        // and a list gives (null, null).
        return (ToDouble(node), null);
    }

    // ---- primitive coercion

    private static string? ToStr(object? value) =>
        value is string s && !string.IsNullOrEmpty(s) ? s : null;

    /// <summary>
    /// Converts the listed numeric types, invariant-culture numeric strings, and booleans (true is
    /// 1.0, false is 0.0). Any other type, such as a dictionary, a list or an unparsable string,
    /// gives null. NumberStyles.Float allows exponents and a sign but not thousands separators, so
    /// "1e3" gives 1000 and "1,000" gives null.
    /// </summary>
    private static double? ToDouble(object? value) => value switch
    {
        double d => d,
        float f => f,
        long l => l,
        ulong ul => ul,
        int i => i,
        uint u => u,
        short s => s,
        byte b => b,
        string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
        bool b => b ? 1.0 : 0.0,
        _ => null,
    };

    /// <summary>
    /// Rounds with Math.Round's default midpoint-to-even rule, so 2.5 becomes 2 and 3.5 becomes 4.
    /// NaN and infinities become null.
    /// </summary>
    private static long? ToLong(object? value)
    {
        var d = ToDouble(value);
        return d is null || double.IsNaN(d.Value) || double.IsInfinity(d.Value) ? null : (long)Math.Round(d.Value);
    }

    /// <summary>
    /// Values outside the int range are clamped, so 3000000000 becomes int.MaxValue instead of
    /// wrapping.
    /// </summary>
    private static int? ToInt(object? value) =>
        ToLong(value) is { } l ? (int)Math.Clamp(l, int.MinValue, int.MaxValue) : null;

    // The protocol uses real booleans; retain coercion for legacy numeric captures.
    private static bool? ToBool(object? value)
    {
        // Text is matched only against the fixed word lists below. Any other string, including "2"
        // or "enabled", returns null without numeric parsing.
        switch (value)
        {
            case null: return null;
            case bool b: return b;
            case string s:
                if (s.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                    s.Equals("on", StringComparison.OrdinalIgnoreCase) ||
                    s.Equals("yes", StringComparison.OrdinalIgnoreCase) ||
                    s.Equals("1", StringComparison.OrdinalIgnoreCase)) return true;
                if (s.Equals("false", StringComparison.OrdinalIgnoreCase) ||
                    s.Equals("off", StringComparison.OrdinalIgnoreCase) ||
                    s.Equals("no", StringComparison.OrdinalIgnoreCase) ||
                    s.Equals("0", StringComparison.OrdinalIgnoreCase)) return false;
                return null;
        }
        var d = ToDouble(value);
        return d is null ? null : Math.Abs(d.Value) > 0.0001;
    }

    /// <summary>
    /// Reads an availability object. An active value that converts to a boolean wins. Failing that,
    /// enabled is used even if it converts to null. Failing both, the node itself is coerced, so a
    /// plain true or 1 works, and a dictionary with neither key gives null. For example, {active:
    /// null, enabled: true} gives true.
    /// </summary>
    private static bool? AvailabilityActive(object? node)
    {
        if (node is IDictionary<string, object?> d)
        {
            if (d.TryGetValue("active", out var active) && ToBool(active) is { } activeBool)
                return activeBool;
            if (d.TryGetValue("enabled", out var enabled))
                return ToBool(enabled);
        }
        return ToBool(node);
    }

    // Deployment groups are enum strings in real DORNETIA payloads even though older
    // diagnostic inputs sometimes used booleans. Avoid substring ambiguity:
    // DEPLOYING is extending, RETRACTING is stowed.
    private static bool? DeploymentBool(object? node)
    {
        // A real boolean passes straight through.
        if (node is bool b) return b;
        if (node is string s)
        {
            // Matching is by substring, in this order: UNSPECIFIED gives null, then any off-style
            // word gives false before deploy-style words are tried. A value containing both CLOSE
            // and DOWN is therefore false, while "DEPLOYING" is true.
            if (s.Contains("UNSPECIFIED", StringComparison.OrdinalIgnoreCase)) return null;
            if (s.Contains("OFF", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("RETRACT", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("STOW", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("CLOSE", StringComparison.OrdinalIgnoreCase)) return false;
            if (s.Contains("DEPLOY", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("EXTEND", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("DOWN", StringComparison.OrdinalIgnoreCase) ||
                s.Contains("OPEN", StringComparison.OrdinalIgnoreCase)) return true;
        }
        // Strings with none of these words, and numbers, fall back to ToBool, so "true" or 1 still
        // work.
        return ToBool(node);
    }

    // Find a boolean (number, or a text status) within IFCS settings whose property name matches
    // any of the given tokens (honouring nested objects). Used for the FLIGHT MODE indicators, whose
    // exact serialised key varies (ifcs_gsafe, ifcs_g_safe, ...).
    private static bool? FindBool(object? node, params string[] keywords)
    {
        // Searches depth first, in the order the dictionary enumerates, and returns the first hit.
        // When several keys match, the earlier one decides.
        if (node is IDictionary<string, object?> map)
        {
            foreach (var (k, v) in map)
            {
                // Skipping disabled_by_boost keys keeps "g_safe" from matching
                // ifcs_g_safe_disabled_by_boost, which GSafeDisabledByBoost reads on its own.
                if (k.Contains("disabled_by_boost", StringComparison.OrdinalIgnoreCase)) continue;
                if (keywords.Any(kw => k.Contains(kw, StringComparison.OrdinalIgnoreCase)))
                {
                    // A matching key whose value is a recognised boolean or number decides at
                    // once. A string the word lists don't cover is judged by whether it contains
                    // ON or TRUE. So "IFCS_STATE_ON" is true and "IFCS_STATE_DISABLED" is false,
                    // and any matching string ends the search.
                    if (ToBool(v) is { } b) return b;
                    if (v is string s) return s.Contains("ON", StringComparison.OrdinalIgnoreCase)
                                              || s.Contains("TRUE", StringComparison.OrdinalIgnoreCase);
                }
                // Every value is searched recursively whether or not its key matched. A matching
                // key that holds an object therefore defers to the keys inside it.
                if (FindBool(v, keywords) is { } inner) return inner;
            }
        }
        else if (node is IList<object?> list)
        {
            // Lists are searched item by item with the same rules.
            foreach (var item in list)
                if (FindBool(item, keywords) is { } b) return b;
        }
        return null;
    }

    /// <summary>
    /// Returns null when neither resistance nor damping is a usable finite number. A non-dictionary
    /// node also gives null, since its lookups find nothing.
    /// </summary>
    private static AxisFeedbackInfo? ReadAxisFeedback(object? node)
    {
        if (node is null) return null;
        var resistance = SanitizeFinite(Double(node, "resistance"));
        var damping = SanitizeFinite(Double(node, "damping"));
        return resistance is null && damping is null
            ? null
            : new AxisFeedbackInfo(resistance, damping);
    }

    // Shield faces are { name, level }; tolerate raw numbers by falling back to a positional label.
    private static IReadOnlyList<ShieldFace> ReadShieldFaces(object? node)
    {
        // Always returns a list, which is empty when faces is missing or not a list. Each entry
        // keeps its position. The name comes from name, face or position, or else a 1-based label,
        // so a bare number 80 at index 0 becomes ("FACE 1", 80). A level that can't be read stays
        // null, but the face is still added.
        var faces = new List<ShieldFace>();
        if (node is not IList<object?> list) return faces;
        for (var i = 0; i < list.Count; i++)
        {
            var entry = list[i];
            var name = Str(entry, "name") ?? Str(entry, "face") ?? Str(entry, "position") ?? $"FACE {i + 1}";
            var level = Double(entry, "level") ?? ToDouble(entry);
            faces.Add(new ShieldFace(name, level));
        }
        return faces;
    }

    /// <summary>
    /// A bare string becomes a weapon name with unknown power, readiness and group. For an object,
    /// the name tries name, class_name, type and label, then falls back to a 1-based "WEAPON n".
    /// Each of the three flags tries its aliases in order through BoolAny.
    /// </summary>
    private static IReadOnlyList<WeaponInfo> ReadWeapons(object? node)
    {
        var weapons = new List<WeaponInfo>();
        if (node is not IList<object?> list) return weapons;
        for (var i = 0; i < list.Count; i++)
        {
            var entry = list[i];
            if (entry is string s) { weapons.Add(new WeaponInfo(s, null, null, null)); continue; }
            var name = Str(entry, "name") ?? Str(entry, "class_name") ?? Str(entry, "type") ?? Str(entry, "label") ?? $"WEAPON {i + 1}";
            var powered = BoolAny(entry, "powered", "power_on", "is_powered");
            var ready = BoolAny(entry, "ready_to_fire", "ready", "can_fire");
            var active = BoolAny(entry, "in_active_group", "active", "in_group", "contained_in_preset");
            weapons.Add(new WeaponInfo(name, powered, ready, active));
        }
        return weapons;
    }

    /// <summary>
    /// Countermeasures follow the same pattern. A bare string is a type with an unknown count.
    /// Objects take type, name or kind, or else "CM n", and the count is the first numeric alias,
    /// kept as a double without rounding.
    /// </summary>
    private static IReadOnlyList<CountermeasureInfo> ReadCountermeasures(object? node)
    {
        var cms = new List<CountermeasureInfo>();
        if (node is not IList<object?> list) return cms;
        for (var i = 0; i < list.Count; i++)
        {
            var entry = list[i];
            if (entry is string s) { cms.Add(new CountermeasureInfo(s, null)); continue; }
            var type = Str(entry, "type") ?? Str(entry, "name") ?? Str(entry, "kind") ?? $"CM {i + 1}";
            var count = DoubleAny(entry, "count", "remaining", "amount", "ammo");
            cms.Add(new CountermeasureInfo(type, count));
        }
        return cms;
    }

    /// <summary>
    /// Keeps string entries as they are and the type of object entries. Entries of other shapes,
    /// and objects without a non-blank type, are dropped, so the list can be shorter than the
    /// source.
    /// </summary>
    private static IReadOnlyList<string> ReadEvents(object? node)
    {
        var events = new List<string>();
        if (node is not IList<object?> list) return events;
        foreach (var entry in list)
        {
            if (entry is string s) { events.Add(s); continue; }
            var type = Str(entry, "type");
            if (!string.IsNullOrWhiteSpace(type)) events.Add(type!);
        }
        return events;
    }

    // Annunciators: vehicle.annunciators maps panel names to enums such as
    // "VEHICLE_PANEL_SHIELDS_MINOR". UNSPECIFIED, OFF and NOMINAL are all dark states.
    private static IReadOnlyList<AnnunciatorInfo> ReadAnnunciators(object? vehicle)
    {
        // Returns an empty list when there is no vehicle or the annunciators value is not a
        // dictionary.
        var result = new List<AnnunciatorInfo>();
        if (At(vehicle, "annunciators") is not IDictionary<string, object?> map) return result;
        // Sorting by key with ordinal comparison gives an order that does not depend on how the
        // dictionary enumerates.
        foreach (var (name, raw) in map.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            var text = raw as string;
            bool? lit;
            bool major = false;
            if (raw is bool flag)
                lit = flag;
            else if (text is { } value)
            {
                // Major is set from the text alone, so a value containing both MAJOR and OFF is
                // major but dark. Lit requires no OFF, NOMINAL or UNSPECIFIED, plus at least one
                // of MINOR, MAJOR or a trailing _ON. "VEHICLE_PANEL_SHIELDS_MINOR" is lit and not
                // major, and "..._MAJOR" is lit and major. "..._NOMINAL" is dark, and so is an
                // unmatched word such as "..._CAUTION".
                major = value.Contains("MAJOR", StringComparison.OrdinalIgnoreCase);
                lit = !value.Contains("OFF", StringComparison.OrdinalIgnoreCase)
                      && !value.Contains("NOMINAL", StringComparison.OrdinalIgnoreCase)
                      && !value.Contains("UNSPECIFIED", StringComparison.OrdinalIgnoreCase)
                      && (value.Contains("MINOR", StringComparison.OrdinalIgnoreCase)
                          || value.Contains("MAJOR", StringComparison.OrdinalIgnoreCase)
                          || value.EndsWith("_ON", StringComparison.OrdinalIgnoreCase));
            }
            else
                lit = ToBool(raw);
            // The raw text is kept next to the derived flags. It is null for boolean or numeric
            // entries, which take lit from ToBool and leave major false.
            result.Add(new AnnunciatorInfo(FriendlyAnnunciator(name), lit, text, major));
        }
        return result;
    }

    /// <summary>
    /// Known short keys are matched to fixed labels, ignoring case. Any other key is shown
    /// upper-cased with underscores turned into spaces, so "landing_gear" becomes "LANDING GEAR".
    /// </summary>
    private static string FriendlyAnnunciator(string name) => name.ToLowerInvariant() switch
    {
        "pwr" => "POWER",
        "wpn" => "WEAPONS",
        "thr" => "THRUSTERS",
        "shld" => "SHIELDS",
        "cool" => "COOLERS",
        "qdrv" => "QUANTUM DRIVE",
        "radr" => "RADAR",
        "prox" => "PROXIMITY",
        "hit" => "DAMAGE",
        "misl" => "MISSILES",
        _ => name.Replace('_', ' ').ToUpperInvariant(),
    };
}
