using System.Globalization;
using dorvonix.Services;
using Xunit;

namespace dorvonix.Tests;

/// <summary>StarCitizenGameLogService tailing a made-up Game.log in a temporary channel folder.</summary>
public sealed class GameLogTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selrebex-gamelog-").FullName;
    private readonly string _exe;
    private readonly string _log;

    public GameLogTests()
    {
        _exe = Path.Combine(_dir, "LIVE", "Bin64", "StarCitizen.exe");
        _log = Path.Combine(_dir, "LIVE", "Game.log");
        Directory.CreateDirectory(Path.GetDirectoryName(_exe)!);
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    // Current timestamps: hostile and aggressor checks compare against the wall clock.
    private static string Line(string text) =>
        $"<{DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)}> {text}\n";

    private static readonly string Login = Line("[Notice] <AccountLoginCharacterStatus_Character> Character: createdAt 1 - updatedAt 2 - geid 200000000001 - accountId 42 - name Test_Pilot - state STATE_CURRENT");

    private static string ShipKill(string id) => Line(
        $"[Notice] <Vehicle Destruction> CVehicle::OnAdvanceDestroyLevel: Vehicle 'AEGS_Gladius_{id}' [{id}] in zone 'stanton1' [pos x: 1, y: 2, z: 3] driven by 'Bad_Guy' [200000000002] advanced from destroy level 0 to 2 caused by 'Test_Pilot' [200000000001] with 'Combat' [Team_VehicleFeatures][Vehicle]");

    private StarCitizenGameLogService Service()
    {
        var service = new StarCitizenGameLogService();
        service.SetGameExePath(_exe);
        return service;
    }

    [Fact]
    public void Poll_TurnsLogLinesIntoSessionStateCombatFeedAndAggressor()
    {
        File.WriteAllText(_log,
            Login
            + Line("[Notice] <Init> Env: ptu")
            + Line("[Notice] <Join PU> address[127.0.0.1] port[64300]")
            + Line("[Notice] <Update Shard Id> ShardId[pub_euw1b_9876543_100] GameMode[SC_Default]")
            + ShipKill("123456789012")
            + ShipKill("123456789012")   // the same wreck at a later destroy level counts once
            + Line("[Notice] <Actor Death> CActor::Kill: 'Test_Pilot' [200000000001] in zone 'stanton1' killed by 'Bad_Guy' [200000000002] using 'KLWE_LaserRepeater_S3_1234567' [Class KLWE_LaserRepeater_S3] with damage type 'VehicleDestruction' from direction x: 0, y: 0, z: 0 [Team_ActorTech][Actor]"));
        var service = Service();

        Assert.True(service.Poll(out var stateChanges, out var combat));

        var state = service.State;
        Assert.Equal("Test_Pilot", state.PlayerName);
        Assert.Equal("200000000001", state.PlayerGeid);
        Assert.Equal("PTU", state.Channel);                  // Env line overrides the LIVE folder
        Assert.Equal("pub_euw1b_9876543_100", state.ShardId);
        Assert.Equal("IN GAME", state.SessionState);
        Assert.Contains(stateChanges, e => e.Category == "SESSION");
        Assert.Equal((1, 1, (byte)3), (state.VehiclesDestroyed, state.Deaths, state.LifeState));
        Assert.Equal(["SHIP KILL", "SHIP WRECK", "YOU DIED"], combat.Select(e => e.Category));
        var attackers = service.DrainAggressorAttacks().Select(a => a.AttackerHandle).ToList();
        Assert.Contains("BAD_GUY", attackers);
        Assert.DoesNotContain("TEST_PILOT", attackers);
        Assert.Equal("Test_Pilot", StarCitizenGameLogService.TryReadLastPlayerHandle(_exe));
    }

    [Fact]
    public void Poll_WaitsForAWholeLineAndRebuildsStateWhenTheLogStartsOver()
    {
        File.WriteAllText(_log, Login + ShipKill("111111111111"));
        var service = Service();
        service.Poll(out _, out _);
        long lines = service.State.LinesParsed;

        string next = ShipKill("222222222222");
        File.AppendAllText(_log, next[..^10]);
        service.Poll(out _, out _);
        Assert.Equal((lines, 1), (service.State.LinesParsed, service.State.VehiclesDestroyed));

        File.AppendAllText(_log, next[^10..]);
        service.Poll(out _, out _);
        Assert.Equal((lines + 1, 2), (service.State.LinesParsed, service.State.VehiclesDestroyed));

        // The game starts a new, shorter log: everything is parsed again from byte 0.
        File.WriteAllText(_log, Login);
        service.Poll(out _, out _);
        Assert.Equal((1L, 0), (service.State.LinesParsed, service.State.VehiclesDestroyed));
        Assert.Equal("Test_Pilot", service.State.PlayerName);
    }
}
