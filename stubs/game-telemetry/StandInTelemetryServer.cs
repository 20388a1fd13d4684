// Stand-in for the game's local telemetry gRPC server (StarCitizen.exe serves it on 127.0.0.1 when
// telemetry is enabled in user.cfg). It serves the server-streaming method of TelemetryDescriptor and
// streams changing TelemetryStreamResponse frames, encoded field by field from that descriptor.
using System.Collections;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using Grpc.Core;
using Type = Google.Protobuf.Reflection.FieldDescriptorProto.Types.Type;

namespace GameTelemetryStandIn;

public sealed class StandInTelemetryServer
{
    private static readonly Marshaller<byte[]> Bytes = Marshallers.Create(b => b, b => b);
    private static readonly FileDescriptorProto Schema = TelemetryDescriptor.Build();

    private readonly Server _server;
    private readonly TimeSpan _interval;

    /// <param name="port">Port on 127.0.0.1; 0 picks a free one (see <see cref="Port"/>).</param>
    /// <param name="interval">Time between frames; 100 ms (10 Hz) when null.</param>
    public StandInTelemetryServer(int port, TimeSpan? interval = null)
    {
        _interval = interval ?? TimeSpan.FromMilliseconds(100);
        var method = new Method<byte[], byte[]>(MethodType.ServerStreaming,
            $"{TelemetryDescriptor.Package}.{TelemetryDescriptor.Service}", TelemetryDescriptor.Method, Bytes, Bytes);
        _server = new Server
        {
            Services = { ServerServiceDefinition.CreateBuilder().AddMethod(method, StreamAsync).Build() },
            Ports = { new ServerPort("127.0.0.1", port, ServerCredentials.Insecure) },
        };
    }

    public int Port => _server.Ports.First().BoundPort;

    public void Start() => _server.Start();

    /// <summary>Closes the port and cancels the open streams.</summary>
    public Task StopAsync() => _server.KillAsync();

    private async Task StreamAsync(byte[] request, IServerStreamWriter<byte[]> stream, ServerCallContext context)
    {
        for (int i = 0; !context.CancellationToken.IsCancellationRequested; i++)
        {
            await stream.WriteAsync(Frame(i));
            await Task.Delay(_interval, context.CancellationToken);
        }
    }

    /// <summary>
    /// Frame i of a Gladius flying a slow turn: speed, heading and shields change each frame, a
    /// QT_START event comes with every 50th frame (frame 0 included). Radar altitude is never sent.
    /// </summary>
    public static byte[] Frame(int i)
    {
        double t = i / 10.0;
        var frame = new Dictionary<string, object>
        {
            ["actor"] = new Dictionary<string, object>
            {
                ["vitals"] = new Dictionary<string, object>
                {
                    ["health"] = Pair(100, 100),
                    ["oxygen"] = Pair(100, 100),
                    ["heart_rate"] = 70 + 5 * Math.Sin(t),
                },
                ["state"] = new Dictionary<string, object>
                {
                    ["player_name"] = "StandInPilot",
                    ["seat_name"] = "Pilot",
                    ["location"] = new Dictionary<string, object>
                    {
                        ["hierarchy"] = new[] { Name("stanton", "Stanton"), Name("crusader", "Crusader") },
                        ["armistice_zone"] = false,
                    },
                },
            },
            ["vehicle"] = new Dictionary<string, object>
            {
                ["state"] = new Dictionary<string, object>
                {
                    ["name"] = "Stand-in Gladius",
                    ["class_name"] = "AEGS_Gladius",
                    ["manufacturer"] = "Aegis Dynamics",
                    ["health"] = Pair(400, 1000),
                    ["master_mode"] = new Dictionary<string, object> { ["mode"] = "VEHICLE_MASTER_MODE_SCM", ["spooled"] = false },
                    ["shields"] = new Dictionary<string, object>
                    {
                        ["level"] = 0.5 + 0.5 * Math.Cos(t / 5),
                        ["faces"] = new[] { Face("FRONT", 0.8), Face("BACK", 0.6) },
                    },
                    ["power"] = new Dictionary<string, object> { ["powerplants"] = true, ["engines"] = true, ["weapons"] = true },
                    ["flight"] = new Dictionary<string, object>
                    {
                        ["state"] = new Dictionary<string, object> { ["gear"] = "VEHICLE_COMPONENT_DEPLOYMENT_STATE_RETRACTED", ["is_landed"] = false },
                        ["instruments"] = new Dictionary<string, object>
                        {
                            ["speed"] = 120.5 + i,
                            ["altitude"] = 1500.0,
                            ["heading"] = (i * 2.0) % 360,
                            ["vertical_speed_indicator"] = 0.0,
                            ["g_meter"] = Pair(1.2, 9),
                            ["hydrogen_fuel"] = 0.9,
                            ["quantum_fuel"] = 0.75,
                            ["boost"] = new Dictionary<string, object> { ["reserves"] = 0.6, ["engaged"] = false },
                        },
                        ["settings"] = new Dictionary<string, object>
                        {
                            ["ifcs_g_safe"] = new Dictionary<string, object> { ["enabled"] = true, ["active"] = true },
                        },
                    },
                    ["annunciators"] = new Dictionary<string, object> { ["shld"] = "VEHICLE_PANEL_STATE_MINOR", ["hit"] = "VEHICLE_PANEL_STATE_OFF" },
                },
            },
            ["weapons"] = new Dictionary<string, object>
            {
                ["settings"] = new Dictionary<string, object>
                {
                    ["gimbals_locked"] = false,
                    ["weapons"] = new[] { Weapon("Laser Repeater"), Weapon("Laser Repeater") },
                    ["countermeasures"] = new[]
                    {
                        new Dictionary<string, object> { ["type"] = "COUNTERMEASURE_TYPE_DECOY", ["count"] = 24 },
                        new Dictionary<string, object> { ["type"] = "COUNTERMEASURE_TYPE_NOISE", ["count"] = 8 },
                    },
                },
            },
            ["game"] = new Dictionary<string, object> { ["state"] = "GAME_STATE_IN_GAME", ["menu_open"] = false, ["game_mode"] = "SC_Default" },
        };
        if (i % 50 == 0)
            frame["events"] = new Dictionary<string, object> { ["events"] = new[] { new Dictionary<string, object> { ["type"] = "GAME_EVENT_TYPE_QT_START" } } };
        return Encode("TelemetryStreamResponse", frame);
    }

    private static Dictionary<string, object> Pair(double current, double max) => new() { ["current"] = current, ["max"] = max };
    private static Dictionary<string, object> Name(string id, string display) => new() { ["id"] = id, ["display_name"] = display };
    private static Dictionary<string, object> Face(string name, double level) => new() { ["name"] = name, ["level"] = level };
    private static Dictionary<string, object> Weapon(string name) => new() { ["name"] = name, ["powered"] = true, ["ready_to_fire"] = true, ["in_active_group"] = true };

    /// <summary>Encodes values keyed by field name as the named message of the descriptor.</summary>
    private static byte[] Encode(string messageName, IDictionary<string, object> values)
    {
        var type = Schema.MessageType.First(m => m.Name == messageName);
        using var buffer = new MemoryStream();
        var output = new CodedOutputStream(buffer);
        foreach (var (name, value) in values)
        {
            var field = type.Field.First(f => f.Name == name);
            var items = field.Label == FieldDescriptorProto.Types.Label.Repeated ? ((IEnumerable)value).Cast<object>() : new[] { value };
            foreach (var item in items)
                WriteField(output, field, item);
        }
        output.Flush();
        return buffer.ToArray();
    }

    private static void WriteField(CodedOutputStream output, FieldDescriptorProto field, object value)
    {
        string typeName = field.TypeName.Split('.').Last();
        switch (field.Type)
        {
            case Type.Message:
                output.WriteTag(field.Number, WireFormat.WireType.LengthDelimited);
                output.WriteBytes(ByteString.CopyFrom(Encode(typeName, (IDictionary<string, object>)value)));
                break;
            case Type.Enum:
                output.WriteTag(field.Number, WireFormat.WireType.Varint);
                output.WriteEnum(Schema.EnumType.First(e => e.Name == typeName).Value.First(v => v.Name == (string)value).Number);
                break;
            case Type.Double:
                output.WriteTag(field.Number, WireFormat.WireType.Fixed64);
                output.WriteDouble(Convert.ToDouble(value));
                break;
            case Type.Bool:
                output.WriteTag(field.Number, WireFormat.WireType.Varint);
                output.WriteBool((bool)value);
                break;
            case Type.String:
                output.WriteTag(field.Number, WireFormat.WireType.LengthDelimited);
                output.WriteString((string)value);
                break;
            case Type.Int32:
            case Type.Int64:
                output.WriteTag(field.Number, WireFormat.WireType.Varint);
                output.WriteInt64(Convert.ToInt64(value));
                break;
            default:
                throw new NotSupportedException(field.Type.ToString());
        }
    }
}
