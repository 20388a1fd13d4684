/*
 * Runs TelemetryService against StandInTelemetryServer on a loopback port. Each test uses a fake
 * install whose user.cfg names that port and whose executable does or does not carry a telemetry
 * descriptor. A final test checks that demo frames change over time. WaitFor polls every 20 ms for
 * up to ten seconds, because Status and LatestState change asynchronously after Start.
 */
using System.Net;
using System.Net.Sockets;
using dorvonix.Services;
using GameTelemetryStandIn;
using Xunit;

namespace dorvonix.Tests;

/// <summary>
/// TelemetryService against the stand-in game server on 127.0.0.1, with a fake game executable
/// that carries the telemetry descriptor; and demo frames.
/// </summary>
public sealed class TelemetryServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("telemetry-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A game install whose user.cfg points the telemetry server at the given port.</summary>
    private string FakeGame(int port, bool withSchema = true)
    {
        // user.cfg is written to the LIVE folder, the parent of Bin64.
        string exe = Path.Combine(_dir, "StarCitizen", "LIVE", "Bin64", "StarCitizen.exe");
        if (withSchema)
            TelemetryDescriptor.WriteFakeExe(exe);
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
            // 8192 zero bytes make an executable file with no descriptor in it.
            File.WriteAllBytes(exe, new byte[8192]);
        }
        // PatchConfig writes the port into user.cfg; its out value is not used here.
        GameSetupService.PatchConfig(Path.Combine(_dir, "StarCitizen", "LIVE", "user.cfg"), port, out _);
        return exe;
    }

    private static async Task<bool> WaitFor(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) return false;
            await Task.Delay(20);
        }
        return true;
    }

    [Fact]
    public async Task Stream_GivesDecodedStateAndEvents_AndADroppedStreamStopsRunning()
    {
        var server = new StandInTelemetryServer(0, TimeSpan.FromMilliseconds(20));
        server.Start();
        using var service = new TelemetryService();
        service.Start(FakeGame(server.Port));

        // The second argument puts the last status into the failure message.
        Assert.True(await WaitFor(() => service.Status == "ONLINE" && service.LatestState is not null), service.Status);
        var s = service.LatestState!.Snapshot;
        Assert.Equal(server.Port, service.Port);
        Assert.Equal("AEGS_Gladius", s.ShipClass);
        // Enums arrive as value names, repeated nested messages as lists.
        Assert.Equal("VEHICLE_COMPONENT_DEPLOYMENT_STATE_RETRACTED", s.Gear);
        Assert.Equal(new[] { "Stanton", "Crusader" }, s.LocationHierarchy);
        // An optional scalar the server never sends stays unknown, not zero.
        Assert.Null(s.RadarAltitude);
        Assert.Contains("GAME_EVENT_TYPE_QT_START", service.TakeEvents());
        // The wait only ends once a later frame reports a higher speed, which shows frames keep
        // arriving after the first.
        Assert.True(await WaitFor(() => service.LatestState!.Snapshot.Speed > s.Speed));

        await server.StopAsync();
        // Once the server stops, the service must stop running and clear LatestState.
        Assert.True(await WaitFor(() => !service.Running), service.Status);
        Assert.Null(service.LatestState);
    }

    [Fact]
    public async Task NoServerOnThePort_ReportsLinkErrorAndStops()
    {
        // The same bind-then-release step leaves a port on which nothing listens.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var service = new TelemetryService();
        service.Start(FakeGame(port));

        Assert.True(await WaitFor(() => !service.Running));
        Assert.StartsWith("LINK ERROR", service.Status);
    }

    [Fact]
    public async Task ExecutableWithoutSchema_ReportsErrorAndStops()
    {
        using var service = new TelemetryService();
        service.Start(FakeGame(50051, withSchema: false));

        Assert.True(await WaitFor(() => !service.Running));
        // This status starts with "ERROR", unlike the "LINK ERROR" of a connection failure, so the
        // two cases are told apart.
        Assert.StartsWith("ERROR", service.Status);
    }

    [Fact]
    public async Task DemoFrames_ChangeOverTime()
    {
        var demo = new DemoSimulationService();
        // Two frames 200 ms apart after Reset must differ in heading and speed.
        demo.Reset();
        var first = demo.NextFrame();
        await Task.Delay(200);
        var second = demo.NextFrame();

        Assert.True(second.Snapshot.HasShipData);
        Assert.NotEqual(first.Snapshot.Heading, second.Snapshot.Heading);
        Assert.NotEqual(first.Snapshot.Speed, second.Snapshot.Speed);
    }
}
