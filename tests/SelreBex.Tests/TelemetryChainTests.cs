/*
 * Builds a telemetry schema in code, embeds its serialized FileDescriptorProto in a fake
 * executable among junk bytes, and then runs the whole chain from extraction to advisories. The
 * other tests check that the decoder tolerates unknown and truncated fields, that schema building
 * needs the response message, when advisories are raised or held back, and one flight math edge
 * case. At the bottom, Encode runs a writer against a CodedOutputStream and returns the bytes, and
 * Sub wraps bytes as a length-delimited field. Frame nests these calls to match the message layout
 * that TelemetryFile declares.
 */
using System.Text;
using dorvonix.Calculations;
using dorvonix.Models;
using dorvonix.Services;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using Xunit;
using FieldType = Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type;

namespace dorvonix.Tests;

/// <summary>
/// The game → HUD chain as the program joins it: descriptor bytes in the executable →
/// ProtoSetExtractor → ProtoSchema → ProtoDecoder → SnapshotMapper → FlightDerived → AdvisoryEngine.
/// </summary>
public sealed class TelemetryChainTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selrebex-telemetry-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void DescriptorEmbeddedInExe_DecodesToSnapshotDerivedStateAndAdvisories()
    {
        // Text naming the package without a descriptor tag in front of it comes first, then the
        // real serialized FileDescriptorProto, then zero padding, as inside a binary.
        string exe = Path.Combine(_dir, "StarCitizen.exe");
        byte[] junk = Encoding.ASCII.GetBytes("MZ\0\0 see sc/game/telemetry/v1 for details \x01\x02");
        // The collection expression joins the junk, the descriptor bytes and 64 zero bytes into
        // one file.
        File.WriteAllBytes(exe, [.. junk, .. TelemetryFile().ToByteArray(), .. new byte[64]]);

        FileDescriptorSet fds = ProtoSetExtractor.Extract(exe);
        // HasService must find a service in the extracted set; TelemetryFile declares exactly one.
        Assert.True(ProtoSetExtractor.HasService(fds));
        ProtoSchema schema = ProtoSchema.Build(fds);
        Assert.NotNull(schema.Request);

        var decoder = new ProtoDecoder();
        var derived = new FlightDerived();
        var t0 = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // The first frame, with fuel at 0.50, only primes FlightDerived at t0. The second update,
        // half a second later, has a previous sample from which a burn rate can be taken.
        derived.Update(SnapshotMapper.Map(decoder.Decode(schema.Response, Frame(fuel: 0.50)), t0));
        // The out overload reports how many fields the schema did not know. Frame writes only
        // declared fields.
        var raw = decoder.Decode(schema.Response, Frame(fuel: 0.49), out int unknown);
        TelemetrySnapshot s = SnapshotMapper.Map(raw, t0.AddSeconds(0.5));
        DerivedState d = derived.Update(s);
        List<Advisory> advisories = AdvisoryEngine.Evaluate(s, d);

        Assert.Equal(0, unknown);
        Assert.Equal("AEGS_Gladius", s.ShipClass);
        // Hull values come from the Pair under VehicleState.health; Health comes from the Pair
        // under Actor.vitals.health.
        Assert.Equal(400.0, s.HullHealth);
        Assert.Equal(1000.0, s.HullHealthMax);
        Assert.Equal(20.0, s.Health);
        Assert.Equal(300.0, s.Speed);
        // The enum number 1 arrives as its value name. Enum numbers each value by its position, so
        // 1 is the second name.
        Assert.Equal("DEPLOYMENT_STATE_DEPLOYED", s.Gear);
        // is_landed was not sent: proto3 implicit presence fills false inside the present message.
        Assert.False(s.IsLanded);
        // Events holds the enum name of each entry in the repeated GameEvent field.
        Assert.Equal(["GAME_EVENT_TYPE_QT_START"], s.Events);
        // 0.01 fuel burnt in 0.5 s → 0.02/s → 0.49 / 0.02 = 24.5 s of endurance.
        Assert.Equal(24.5, d.FuelEnduranceSec!.Value, 3);

        var ids = advisories.Select(a => a.Id).ToList();
        Assert.Contains("pilot-health", ids);     // 20 of 100
        Assert.Contains("hull-damage", ids);      // 40 %
        Assert.Contains("gear-overspeed", ids);   // gear deployed at 300 m/s
        Assert.Contains("fuel-critical", ids);    // derived endurance under 2 min
        // The first advisory in the returned list must be Critical.
        Assert.Equal(AdvisorySeverity.Critical, advisories[0].Severity);
    }

    [Fact]
    public void Decode_SkipsUnknownFieldsAndKeepsWhatPrecedesATruncatedField()
    {
        // The schema is built straight from the descriptor here, with no extractor involved.
        ProtoSchema schema = ProtoSchema.Build(new FileDescriptorSet { File = { TelemetryFile() } });
        MessageDesc vehicleState = schema.FindMessage("sc.game.telemetry.v1.VehicleState")!;
        byte[] data = Encode(o =>
        {
            // Field 9 is not declared in VehicleState, so the decoder must skip it and count it.
            o.WriteTag(9, WireFormat.WireType.Varint); o.WriteInt32(7);   // not in the schema
            o.WriteTag(1, WireFormat.WireType.LengthDelimited); o.WriteString("AEGS_Gladius");
        });
        // Field 2 (health) claims 10 bytes but only 2 follow.
        data = [.. data, 0x12, 10, 0x09, 0x00];

        var result = new ProtoDecoder().Decode(vehicleState, data, out int unknown);

        Assert.Equal("AEGS_Gladius", result["class_name"]);
        // The decoder keeps class_name, decoded before the overrun, and drops the truncated health
        // field rather than throwing.
        Assert.False(result.ContainsKey("health"));
        Assert.Equal(1, unknown);
    }

    [Fact]
    public void Build_RejectsDescriptorsWithoutTheResponseMessage()
    {
        var file = TelemetryFile();
        // Without TelemetryStreamResponse, Build throws InvalidOperationException.
        file.MessageType.Remove(file.MessageType.Single(m => m.Name == "TelemetryStreamResponse"));

        Assert.Throws<InvalidOperationException>(() =>
            ProtoSchema.Build(new FileDescriptorSet { File = { file } }));
    }

    [Fact]
    public void Evaluate_ReturnsNothingWhileInMenus()
    {
        // Health and hull are low enough to raise advisories in flight, but the front-end game
        // state makes Evaluate return none.
        var s = new TelemetrySnapshot
        {
            GameState = "GAME_STATE_FRONT_END", Health = 5, HealthMax = 100, ShipClass = "AEGS_Gladius", HullHealth = 1, HullHealthMax = 1000,
        };

        Assert.Empty(AdvisoryEngine.Evaluate(s, new DerivedState()));
    }

    [Fact]
    public void Evaluate_WarnsOfAShieldFacingAtZero()
    {
        // Only the FRONT facing is at zero, so only its id appears, even though the overall shield
        // level is 0.6.
        var s = new TelemetrySnapshot
        {
            ShipClass = "AEGS_Gladius", ShieldLevel = 0.6, ShieldFaces = [new("FRONT", 0.0), new("BACK", 0.9)],
        };

        var ids = AdvisoryEngine.Evaluate(s, new DerivedState()).Select(a => a.Id).ToList();
        Assert.Contains("shield-face-front", ids);
        Assert.DoesNotContain("shield-face-back", ids);
    }

    [Fact]
    public void FlightPathAngle_ReadsAVerticalDiveAsMinusNinetyAndANearHoverAsLevel()
    {
        Assert.Equal(-90.0, FlightMath.FlightPathAngleDeg(100, -100), 3);
        // The second case expects exactly 0, not merely close to it, so small inputs must be read
        // as level flight.
        Assert.Equal(0.0, FlightMath.FlightPathAngleDeg(0.3, 0.3));
    }

    // ---- test-side schema and encoder

    private static byte[] Frame(double fuel) => Encode(o =>
    {
        Sub(o, 1, Encode(actor => Sub(actor, 1, Encode(vitals => Sub(vitals, 1, Pair(20, 100))))));
        Sub(o, 2, Encode(vehicle => Sub(vehicle, 1, Encode(state =>
        {
            state.WriteTag(1, WireFormat.WireType.LengthDelimited); state.WriteString("AEGS_Gladius");
            Sub(state, 2, Pair(400, 1000));
            Sub(state, 3, Encode(flight =>
            {
                Sub(flight, 1, Encode(fs => { fs.WriteTag(1, WireFormat.WireType.Varint); fs.WriteEnum(1); }));
                Sub(flight, 2, Encode(ins =>
                {
                    // Doubles go out with the Fixed64 wire type, which matches FieldType.Double in
                    // the schema.
                    ins.WriteTag(1, WireFormat.WireType.Fixed64); ins.WriteDouble(300);
                    ins.WriteTag(2, WireFormat.WireType.Fixed64); ins.WriteDouble(fuel);
                }));
            }));
        }))));
        Sub(o, 3, Encode(events => Sub(events, 1, Encode(ev => { ev.WriteTag(1, WireFormat.WireType.Varint); ev.WriteEnum(1); }))));
    });

    private static byte[] Pair(double current, double max) => Encode(o =>
    {
        o.WriteTag(1, WireFormat.WireType.Fixed64); o.WriteDouble(current);
        o.WriteTag(2, WireFormat.WireType.Fixed64); o.WriteDouble(max);
    });

    private static void Sub(CodedOutputStream o, int field, byte[] body)
    {
        o.WriteTag(field, WireFormat.WireType.LengthDelimited);
        // WriteBytes writes the length prefix before the body, which makes the nested message a
        // length-delimited field.
        o.WriteBytes(ByteString.CopyFrom(body));
    }

    private static byte[] Encode(Action<CodedOutputStream> write)
    {
        using var stream = new MemoryStream();
        var output = new CodedOutputStream(stream);
        write(output);
        // CodedOutputStream buffers internally. Without Flush, ToArray could miss the last bytes
        // written.
        output.Flush();
        return stream.ToArray();
    }

    private static FileDescriptorProto TelemetryFile()
    {
        // The leading dot marks a fully qualified type name, which is how descriptor TypeName
        // fields refer to messages and enums.
        const string pkg = ".sc.game.telemetry.v1.";
        var file = new FileDescriptorProto
        {
            Name = "sc/game/telemetry/v1/telemetry.proto",
            Package = "sc.game.telemetry.v1",
            Syntax = "proto3",
        };
        file.EnumType.Add(Enum("DeploymentState", "DEPLOYMENT_STATE_UNSPECIFIED", "DEPLOYMENT_STATE_DEPLOYED"));
        file.EnumType.Add(Enum("GameEventType", "GAME_EVENT_TYPE_UNSPECIFIED", "GAME_EVENT_TYPE_QT_START"));
        // Optional marks these fields with explicit presence, so an unsent value can stay unknown.
        // Fields left without it, such as is_landed, use implicit presence and read as their
        // default.
        file.MessageType.Add(Message("Pair", Optional(Field("current", 1, FieldType.Double)), Optional(Field("max", 2, FieldType.Double))));
        file.MessageType.Add(Message("Vitals", Field("health", 1, FieldType.Message, pkg + "Pair")));
        file.MessageType.Add(Message("Actor", Field("vitals", 1, FieldType.Message, pkg + "Vitals")));
        file.MessageType.Add(Message("FlightState", Field("gear", 1, FieldType.Enum, pkg + "DeploymentState"), Field("is_landed", 2, FieldType.Bool)));
        file.MessageType.Add(Message("Instruments", Optional(Field("speed", 1, FieldType.Double)), Optional(Field("hydrogen_fuel", 2, FieldType.Double))));
        file.MessageType.Add(Message("Flight", Field("state", 1, FieldType.Message, pkg + "FlightState"), Field("instruments", 2, FieldType.Message, pkg + "Instruments")));
        file.MessageType.Add(Message("VehicleState", Optional(Field("class_name", 1, FieldType.String)), Field("health", 2, FieldType.Message, pkg + "Pair"), Field("flight", 3, FieldType.Message, pkg + "Flight")));
        file.MessageType.Add(Message("Vehicle", Field("state", 1, FieldType.Message, pkg + "VehicleState")));
        file.MessageType.Add(Message("GameEvent", Field("type", 1, FieldType.Enum, pkg + "GameEventType")));
        var events = Field("events", 1, FieldType.Message, pkg + "GameEvent");
        // The Repeated label makes GameEvent entries arrive as a list.
        events.Label = FieldDescriptorProto.Types.Label.Repeated;
        file.MessageType.Add(Message("Events", events));
        file.MessageType.Add(Message("TelemetryStreamResponse",
            Field("actor", 1, FieldType.Message, pkg + "Actor"),
            Field("vehicle", 2, FieldType.Message, pkg + "Vehicle"),
            Field("events", 3, FieldType.Message, pkg + "Events")));
        file.MessageType.Add(Message("TelemetryStreamRequest"));
        // One server-streaming method ties the request and response messages together as a
        // service.
        file.Service.Add(new ServiceDescriptorProto
        {
            Name = "GameTelemetryService",
            Method =
            {
                new MethodDescriptorProto
                {
                    Name = "StreamTelemetry", InputType = pkg + "TelemetryStreamRequest",
                    OutputType = pkg + "TelemetryStreamResponse", ServerStreaming = true,
                },
            },
        });
        return file;
    }

    private static DescriptorProto Message(string name, params FieldDescriptorProto[] fields)
    {
        var message = new DescriptorProto { Name = name };
        message.Field.AddRange(fields);
        return message;
    }

    private static FieldDescriptorProto Field(string name, int number, FieldType type, string? typeName = null)
    {
        // Every field starts with Label.Optional, the label that singular proto3 fields carry; the
        // Optional helper then adds explicit presence.
        var field = new FieldDescriptorProto { Name = name, Number = number, Type = type, Label = FieldDescriptorProto.Types.Label.Optional };
        if (typeName != null) field.TypeName = typeName;
        return field;
    }

    private static FieldDescriptorProto Optional(FieldDescriptorProto field)
    {
        field.Proto3Optional = true;
        return field;
    }

    private static EnumDescriptorProto Enum(string name, params string[] values)
    {
        var e = new EnumDescriptorProto { Name = name };
        // Values are numbered by position, so the first name is 0, the proto3 default.
        for (int i = 0; i < values.Length; i++) e.Value.Add(new EnumValueDescriptorProto { Name = values[i], Number = i });
        return e;
    }
}
