// Stand-in for the game's telemetry schema: the FileDescriptorProto the game compiles into
// StarCitizen.exe (package sc.game.telemetry.v1, service GameTelemetryService), reduced to the
// TelemetryStreamResponse fields the program reads. Scalars are proto3 `optional`, so "not sent"
// stays distinct from zero. WriteFakeExe stores it in a file the way the game's executable carries it.
using Google.Protobuf;
using Google.Protobuf.Reflection;
using Type = Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type;

namespace GameTelemetryStandIn;

public static class TelemetryDescriptor
{
    public const string Package = "sc.game.telemetry.v1";
    public const string Service = "GameTelemetryService";
    public const string Method = "StreamTelemetry";

    public static FileDescriptorProto Build()
    {
        var file = new FileDescriptorProto
        {
            Name = "sc/game/telemetry/v1/telemetry.proto",
            Package = Package,
            Syntax = "proto3",
        };
        file.EnumType.Add(Enum("GameState", "GAME_STATE_UNSPECIFIED", "GAME_STATE_IN_GAME", "GAME_STATE_FRONT_END", "GAME_STATE_LOADING"));
        file.EnumType.Add(Enum("VehicleMasterMode", "VEHICLE_MASTER_MODE_UNSPECIFIED", "VEHICLE_MASTER_MODE_SCM", "VEHICLE_MASTER_MODE_NAV"));
        file.EnumType.Add(Enum("DeploymentState", "VEHICLE_COMPONENT_DEPLOYMENT_STATE_UNSPECIFIED",
            "VEHICLE_COMPONENT_DEPLOYMENT_STATE_RETRACTED", "VEHICLE_COMPONENT_DEPLOYMENT_STATE_DEPLOYING",
            "VEHICLE_COMPONENT_DEPLOYMENT_STATE_DEPLOYED", "VEHICLE_COMPONENT_DEPLOYMENT_STATE_RETRACTING"));
        file.EnumType.Add(Enum("VehiclePanelState", "VEHICLE_PANEL_STATE_UNSPECIFIED", "VEHICLE_PANEL_STATE_OFF",
            "VEHICLE_PANEL_STATE_NOMINAL", "VEHICLE_PANEL_STATE_MINOR", "VEHICLE_PANEL_STATE_MAJOR"));
        file.EnumType.Add(Enum("QuantumState", "QUANTUM_STATE_UNSPECIFIED", "QUANTUM_STATE_IDLE", "QUANTUM_STATE_SPOOLING", "QUANTUM_STATE_TRAVELLING"));
        file.EnumType.Add(Enum("CountermeasureType", "COUNTERMEASURE_TYPE_UNSPECIFIED", "COUNTERMEASURE_TYPE_DECOY", "COUNTERMEASURE_TYPE_NOISE"));
        file.EnumType.Add(Enum("GameEventType", "GAME_EVENT_TYPE_UNSPECIFIED", "GAME_EVENT_TYPE_QT_START", "GAME_EVENT_TYPE_QT_END", "GAME_EVENT_TYPE_DAMAGE_TAKEN"));

        file.MessageType.Add(Msg("TelemetryStreamRequest"));
        file.MessageType.Add(Msg("TelemetryStreamResponse",
            Sub("actor", 1, "Actor"), Sub("vehicle", 2, "Vehicle"), Sub("weapons", 3, "Weapons"),
            Sub("game", 4, "Game"), Sub("events", 5, "Events")));
        file.MessageType.Add(Msg("Pair", Opt("current", 1, Type.Double), Opt("max", 2, Type.Double)));
        file.MessageType.Add(Msg("Actor", Sub("vitals", 1, "Vitals"), Sub("environment", 2, "Environment"), Sub("state", 3, "ActorState")));
        file.MessageType.Add(Msg("Vitals", Sub("health", 1, "Pair"), Sub("oxygen", 2, "Pair"), Sub("hunger", 3, "Pair"),
            Sub("thirst", 4, "Pair"), Sub("body_temperature", 5, "Pair"), Opt("heart_rate", 6, Type.Double), Opt("gravity", 7, Type.Double)));
        file.MessageType.Add(Msg("Environment", Opt("external_temperature", 1, Type.Double), Opt("breathable_atmosphere", 2, Type.Bool)));
        file.MessageType.Add(Msg("ActorState", Opt("player_name", 1, Type.String), Opt("seat_name", 2, Type.String),
            Opt("uec_balance", 3, Type.Int64), Sub("location", 4, "Location")));
        file.MessageType.Add(Msg("Location", Sub("hierarchy", 1, "LocationName", repeated: true), Sub("jurisdiction", 2, "LocationName"),
            Opt("armistice_zone", 3, Type.Bool)));
        file.MessageType.Add(Msg("LocationName", Opt("id", 1, Type.String), Opt("display_name", 2, Type.String)));
        file.MessageType.Add(Msg("Vehicle", Sub("state", 1, "VehicleState")));
        file.MessageType.Add(Msg("VehicleState", Opt("name", 1, Type.String), Opt("class_name", 2, Type.String),
            Opt("manufacturer", 3, Type.String), Sub("health", 4, "Pair"), Sub("master_mode", 5, "MasterMode"),
            Sub("shields", 6, "Shields"), Sub("power", 7, "Power"), Sub("flight", 8, "Flight"),
            Sub("quantum_travel", 9, "QuantumTravel"), Sub("annunciators", 10, "Annunciators")));
        file.MessageType.Add(Msg("MasterMode", Opt("mode", 1, Type.Enum, "VehicleMasterMode"), Opt("spooled", 2, Type.Bool)));
        file.MessageType.Add(Msg("Shields", Opt("level", 1, Type.Double), Sub("faces", 2, "ShieldFace", repeated: true)));
        file.MessageType.Add(Msg("ShieldFace", Opt("name", 1, Type.String), Opt("level", 2, Type.Double)));
        file.MessageType.Add(Msg("Power", Opt("powerplants", 1, Type.Bool), Opt("engines", 2, Type.Bool), Opt("weapons", 3, Type.Bool),
            Opt("coolers", 4, Type.Bool), Opt("life_support", 5, Type.Bool), Opt("sensors", 6, Type.Bool),
            Opt("shield_generators", 7, Type.Bool), Opt("shield_emitters", 8, Type.Bool)));
        file.MessageType.Add(Msg("Flight", Sub("state", 1, "FlightState"), Sub("instruments", 2, "Instruments"), Sub("settings", 3, "FlightSettings")));
        file.MessageType.Add(Msg("FlightState", Opt("gear", 1, Type.Enum, "DeploymentState"), Opt("is_landed", 2, Type.Bool)));
        file.MessageType.Add(Msg("Instruments", Opt("speed", 1, Type.Double), Opt("altitude", 2, Type.Double),
            Opt("radar_altitude", 3, Type.Double), Opt("atmospheric_density", 4, Type.Double), Opt("heading", 5, Type.Double),
            Opt("vertical_speed_indicator", 6, Type.Double), Sub("g_meter", 7, "Pair"), Opt("hydrogen_fuel", 8, Type.Double),
            Opt("quantum_fuel", 9, Type.Double), Sub("boost", 10, "Boost")));
        file.MessageType.Add(Msg("Boost", Opt("reserves", 1, Type.Double), Opt("output", 2, Type.Double), Opt("engaged", 3, Type.Bool)));
        file.MessageType.Add(Msg("FlightSettings", Sub("ifcs_g_safe", 1, "Availability"), Sub("ifcs_proximity_assist", 2, "Availability"),
            Sub("ifcs_esp", 3, "Availability"), Sub("ifcs_cruise_mode", 4, "Availability")));
        file.MessageType.Add(Msg("Availability", Opt("enabled", 1, Type.Bool), Opt("active", 2, Type.Bool)));
        file.MessageType.Add(Msg("QuantumTravel", Opt("state", 1, Type.Enum, "QuantumState"), Opt("spool_ratio", 2, Type.Double),
            Opt("destination", 3, Type.String), Opt("eta_seconds", 4, Type.Double), Opt("remaining_distance_m", 5, Type.Double)));
        file.MessageType.Add(Msg("Annunciators", Opt("shld", 1, Type.Enum, "VehiclePanelState"), Opt("hit", 2, Type.Enum, "VehiclePanelState"),
            Opt("qdrv", 3, Type.Enum, "VehiclePanelState"), Opt("misl", 4, Type.Enum, "VehiclePanelState")));
        file.MessageType.Add(Msg("Weapons", Sub("settings", 1, "WeaponSettings")));
        file.MessageType.Add(Msg("WeaponSettings", Opt("preset_name", 1, Type.String), Opt("gimbals_locked", 2, Type.Bool),
            Sub("weapons", 3, "Weapon", repeated: true), Sub("countermeasures", 4, "Countermeasure", repeated: true)));
        file.MessageType.Add(Msg("Weapon", Opt("name", 1, Type.String), Opt("powered", 2, Type.Bool),
            Opt("ready_to_fire", 3, Type.Bool), Opt("in_active_group", 4, Type.Bool)));
        file.MessageType.Add(Msg("Countermeasure", Opt("type", 1, Type.Enum, "CountermeasureType"), Opt("count", 2, Type.Int32)));
        file.MessageType.Add(Msg("Game", Opt("state", 1, Type.Enum, "GameState"), Opt("menu_open", 2, Type.Bool),
            Opt("game_mode", 3, Type.String), Sub("debug", 4, "Debug")));
        file.MessageType.Add(Msg("Debug", Opt("fps", 1, Type.Double), Opt("shard_name", 2, Type.String), Sub("network", 3, "Network")));
        file.MessageType.Add(Msg("Network", Opt("ping_ms", 1, Type.Double)));
        file.MessageType.Add(Msg("Events", Sub("events", 1, "GameEvent", repeated: true)));
        file.MessageType.Add(Msg("GameEvent", Opt("type", 1, Type.Enum, "GameEventType")));

        var service = new ServiceDescriptorProto { Name = Service };
        service.Method.Add(new MethodDescriptorProto
        {
            Name = Method,
            InputType = $".{Package}.TelemetryStreamRequest",
            OutputType = $".{Package}.TelemetryStreamResponse",
            ServerStreaming = true,
        });
        file.Service.Add(service);
        return file;
    }

    /// <summary>
    /// Writes a file shaped like the game's executable as far as the program looks at it: a PE
    /// "MZ" start, filler, the serialized descriptor, and zero padding behind it.
    /// </summary>
    public static void WriteFakeExe(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var stream = File.Create(path);
        stream.Write("MZ"u8);
        stream.Write(new byte[4094]);
        Build().WriteTo(stream);
        stream.Write(new byte[4096]);
    }

    private static EnumDescriptorProto Enum(string name, params string[] values)
    {
        var proto = new EnumDescriptorProto { Name = name };
        for (int i = 0; i < values.Length; i++)
            proto.Value.Add(new EnumValueDescriptorProto { Name = values[i], Number = i });
        return proto;
    }

    private static DescriptorProto Msg(string name, params FieldDescriptorProto[] fields)
    {
        var proto = new DescriptorProto { Name = name };
        foreach (var field in fields)
        {
            // A proto3 optional scalar sits in its own synthetic oneof.
            if (field.Proto3Optional)
            {
                field.OneofIndex = proto.OneofDecl.Count;
                proto.OneofDecl.Add(new OneofDescriptorProto { Name = "_" + field.Name });
            }
            proto.Field.Add(field);
        }
        return proto;
    }

    private static FieldDescriptorProto Opt(string name, int number, Type type, string? enumName = null)
    {
        var field = new FieldDescriptorProto
        {
            Name = name,
            Number = number,
            Type = type,
            Label = FieldDescriptorProto.Types.Label.Optional,
            Proto3Optional = true,
        };
        if (enumName is not null) field.TypeName = $".{Package}.{enumName}";
        return field;
    }

    private static FieldDescriptorProto Sub(string name, int number, string message, bool repeated = false) => new()
    {
        Name = name,
        Number = number,
        Type = Type.Message,
        Label = repeated ? FieldDescriptorProto.Types.Label.Repeated : FieldDescriptorProto.Types.Label.Optional,
        TypeName = $".{Package}.{message}",
    };
}
