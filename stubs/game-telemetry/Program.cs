// Stand-in for the game's local telemetry server, started by hand: writes a fake StarCitizen.exe that
// carries the telemetry descriptor (so the program can read the schema from it) and streams frames on
// 127.0.0.1 until Enter is pressed.
using GameTelemetryStandIn;

string exe = Path.Combine("fake-game", "StarCitizen", "LIVE", "Bin64", "StarCitizen.exe");
int port = 50051;
int intervalMs = 100;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--exe": exe = args[i + 1]; break;
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--interval-ms": intervalMs = int.Parse(args[i + 1]); break;
        default:
            Console.Error.WriteLine("usage: GameTelemetryServer [--exe PATH] [--port N] [--interval-ms N]");
            return 2;
    }
}

TelemetryDescriptor.WriteFakeExe(exe);
var server = new StandInTelemetryServer(port, TimeSpan.FromMilliseconds(intervalMs));
server.Start();
Console.WriteLine($"fake game executable: {Path.GetFullPath(exe)}");
Console.WriteLine($"telemetry stream on 127.0.0.1:{server.Port}; press Enter to stop");
Console.ReadLine();
await server.StopAsync();
return 0;
