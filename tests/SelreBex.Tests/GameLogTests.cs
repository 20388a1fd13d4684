/*
 * These tests exercise StarCitizenGameLogService against a made-up Game.log in a temporary folder
 * laid out as a channel directory, with LIVE/Bin64/StarCitizen.exe and LIVE/Game.log. The service
 * is given only the exe path and reads the log beside that folder. Each test writes or appends log
 * text, calls Poll, and then checks State, the two event lists Poll returns through out
 * parameters, and the drain methods. Timestamps come from the current UTC clock. The last test
 * checks a regex from LogParser on its own.
 */
using System.Globalization;
using dorvonix.Services;
using Xunit;

namespace dorvonix.Tests;

/// <summary>StarCitizenGameLogService tailing a made-up Game.log in a temporary channel folder.</summary>
public sealed class GameLogTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
    /// removes it afterwards.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("selrebex-gamelog-").FullName;
    private readonly string _exe;
    private readonly string _log;

    public GameLogTests()
    {
        // The exe sits in <channel>/Bin64 and the log in <channel>, one level up. The second test
        // expects Channel "LIVE", taken from this folder name.
        _exe = Path.Combine(_dir, "LIVE", "Bin64", "StarCitizen.exe");
        _log = Path.Combine(_dir, "LIVE", "Game.log");
        // Creating Bin64 also creates LIVE, where the tests write Game.log. No exe file is ever
        // written.
        Directory.CreateDirectory(Path.GetDirectoryName(_exe)!);
    }

    /// <summary>
    /// The recursive delete also removes Game.log and the LIVE and Bin64 folders.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    // Current timestamps: hostile and aggressor checks compare against the wall clock.
    private static string Line(string text) =>
        $"<{DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)}> {text}\n";

    /// <summary>
    /// The geid and name here match the attacker in ShipKill, and the first test expects each
    /// ShipKill line to add one destroyed vehicle.
    /// </summary>
    private static readonly string Login = Line("[Notice] <AccountLoginCharacterStatus_Character> Character: createdAt 1 - updatedAt 2 - geid 200000000001 - accountId 42 - name Test_Pilot - state STATE_CURRENT");

    /// <summary>
    /// The id goes into both the vehicle name and its bracketed id. Different ids therefore give
    /// distinct vehicles, while a repeated id counts only once, as the second test shows.
    /// </summary>
    private static string ShipKill(string id) => Line(
        $"[Notice] <Vehicle Destruction> CVehicle::OnAdvanceDestroyLevel: Vehicle 'AEGS_Gladius_{id}' [{id}] in zone 'stanton1' [pos x: 1, y: 2, z: 3] driven by 'Bad_Guy' [200000000002] advanced from destroy level 0 to 2 caused by 'Test_Pilot' [200000000001] with 'Combat' [Team_VehicleFeatures][Vehicle]");

    /// <summary>
    /// Each call returns a fresh service with no parsed state, pointed at this fixture's exe.
    /// </summary>
    private StarCitizenGameLogService Service()
    {
        var service = new StarCitizenGameLogService();
        service.SetGameExePath(_exe);
        return service;
    }

    [Fact]
    public void Poll_WaitsForAWholeLineAndRebuildsStateWhenTheLogStartsOver()
    {
        File.WriteAllText(_log, Login + ShipKill("111111111111"));
        var service = Service();
        // The first poll reads both whole lines. The count is kept as a baseline so the later
        // checks don't depend on how the Login line is counted.
        service.Poll(out _, out _);
        long lines = service.State.LinesParsed;

        string next = ShipKill("222222222222");
        // next[..^10] drops the last ten characters, including the trailing newline, so the line
        // is unfinished. The poll must neither count it nor record the second kill.
        File.AppendAllText(_log, next[..^10]);
        service.Poll(out _, out _);
        Assert.Equal((lines, 1), (service.State.LinesParsed, service.State.VehiclesDestroyed));

        // The remaining ten characters complete the line, so this poll parses it once: one more
        // line and two kills.
        File.AppendAllText(_log, next[^10..]);
        service.Poll(out _, out _);
        Assert.Equal((lines + 1, 2), (service.State.LinesParsed, service.State.VehiclesDestroyed));

        // The game starts a new, shorter log: everything is parsed again from byte 0.
        File.WriteAllText(_log, Login);
        // File.WriteAllText replaces the file with one shorter than the position already read. The
        // counters must then equal the new file alone (1 line, 0 kills) rather than adding to the
        // earlier totals.
        service.Poll(out _, out _);
        Assert.Equal((1L, 0), (service.State.LinesParsed, service.State.VehiclesDestroyed));
        Assert.Equal("Test_Pilot", service.State.PlayerName);
    }

    /// <summary>
    /// A made-up Game.log with current timestamps, read by the service the way the game-log view
    /// model reads it: the exe path gives the log, the watchlist is set, one poll, then the drains;
    /// a later Env line is read by the next poll.
    /// </summary>
    [Fact]
    public void Poll_TurnsLogLinesIntoSessionStateCombatFeedAggressorAndWatchlistHits()
    {
        // Starting 20 s in the past keeps every timestamp up to T(14) recent and at or before the
        // current time.
        var t0 = DateTimeOffset.UtcNow.AddSeconds(-20);
        string T(int s) => "<" + t0.AddSeconds(s).ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) + "> [Notice] ";
        string shipKill = "<Vehicle Destruction> CVehicle::OnAdvanceDestroyLevel: Vehicle 'AEGS_Gladius_777777777' [777777777] in zone 'space' driven by 'Bad_Guy' [400000001] advanced from destroy level 0 to 2 caused by 'Test_Pilot' [200000001] with 'Combat'";
        File.WriteAllLines(_log,
        [
            T(0) + "<AccountLoginCharacterStatus_Character> Character: createdAt 1 - updatedAt 2 - geid 200000001 - accountId 300 - name Test_Pilot - state STATE_CURRENT",
            T(1) + "<Join PU> address[10.0.0.1] port[64300] shard[pub_euw1b_1234567_100]",
            T(2) + "<Update Shard Id> ShardId[pub_euw1b_1234567_100] GameMode[SC_Default]",
            T(3) + "<Calculate Route> | NOT AUTH | AEGS_Gladius_123456789[123456789]|CSCItemNavigation::CalculateRoute|Projected Start Location is Stanton1 for route, calculated route to 55555555 with fuel estimate 1234.0",
            T(5) + "<Quantum Drive Arrived - Arrived at Final Destination> | NOT AUTH | AEGS_Gladius_123456789[123456789]|CSCItemNavigation::OnQuantumDriveArrived|",
            T(6) + "<Spawn Flow> Player 'Hostile_Ace' spawned DRAK_Cutlass_Black_999999999 nearby",
            T(7) + shipKill,
            T(7) + shipKill,   // the same wreck at a later destroy level counts once
            T(8) + "<Vehicle Destroyed> Vehicle 'ANVL_Hornet_F7C_PU_AI_CRIM_888888888' [888888888] class 'ANVL_Hornet_F7C_PU_AI_CRIM' (owner player [0], driver [0]) destroyed: reason [Combat] level [0] -> [2] by killer 'Test_Pilot' [200000001]",
            T(9) + "<Vehicle Destroyed> Vehicle 'MISC_Freelancer_666666666' [666666666] class 'MISC_Freelancer' (owner player [0], driver [0]) destroyed: reason [Combat] level [0] -> [2] by killer 'Test_Pilot' [200000001]",
            T(10) + "<Vehicle Destruction> CVehicle::OnAdvanceDestroyLevel: Vehicle 'AEGS_Gladius_123456789' [123456789] in zone 'space' driven by 'Test_Pilot' [200000001] advanced from destroy level 0 to 1 caused by 'PU_Pilot_Xenothreat_555' [500000001] with 'Combat'",
            T(11) + "<Vehicle Destruction> CVehicle::OnAdvanceDestroyLevel: Vehicle 'AEGS_Gladius_123456789' [123456789] in zone 'space' driven by 'Test_Pilot' [200000001] advanced from destroy level 1 to 2 caused by 'Bad_Guy' [400000001] with 'Combat'",
            T(12) + "<Actor Death> CActor::Kill: 'Test_Pilot' [200000001] in zone 'AEGS_Gladius_123456789' killed by 'Bad_Guy' [400000001] using 'KLWE_LaserRepeater_S3_123' [Class unknown] with damage type 'VehicleDestruction' from direction x: 0",
            T(13) + "<Quantum Drive Arrived - Arrived at Final Destination> | NOT AUTH | DRAK_Cutlass_Black_999999999[999999999]|CSCItemNavigation::OnQuantumDriveArrived|",
        ]);

        var service = Service();
        service.SetHostileWatchlist(["Hostile_Ace"]);
        // The first poll reads all fourteen lines and fills stateChanges and combat.
        Assert.True(service.Poll(out var stateChanges, out var combat));

        var s = service.State;
        Assert.Equal(("Test_Pilot", "200000001", "pub_euw1b_1234567_100", "IN GAME", "LIVE"),
            (s.PlayerName, s.PlayerGeid, s.ShardId, s.SessionState, s.Channel));
        // VehiclesDestroyed is 3: Gladius 777777777 counts once despite two lines, plus the Hornet
        // and the Freelancer. Deaths is 1 from the Actor Death line. Kills stays 0 because no
        // Actor Death line names Test_Pilot as killer.
        Assert.Equal((0, 1, 3, (byte)3), (s.Kills, s.Deaths, s.VehiclesDestroyed, s.LifeState));
        Assert.Contains(stateChanges, e => e.Category == "SESSION");
        // The start comes from "Projected Start Location is Stanton1" and the target from "route
        // to 55555555", both in upper case.
        Assert.Contains(stateChanges, e => e.Category == "QT ROUTE" && e.Summary == "STANTON1 → POINT 55555555");
        // The route was calculated at T(3) and the arrival logged at T(5), so the trip is 5 − 3 =
        // 2 s.
        Assert.Contains(stateChanges, e => e.Category == "QT ARRIVED" && e.Detail.EndsWith("QT TOOK 2s"));

        // An AI ship without occupants is marked NPC; an empty player ship is not.
        var titles = combat.Select(e => (e.Category, e.Summary)).ToList();
        // The entries follow log order. The repeated T(7) line gives SHIP WRECK instead of a
        // second kill. The own-ship hit from level 0 to 1 gives SOFT DEATH, and from 1 to 2 gives
        // SHIP LOST.
        Assert.Equal(
        [
            ("SHIP KILL", "Bad_Guy (AEGS Gladius) (DESTROYED)"),
            ("SHIP WRECK", "Bad_Guy (AEGS Gladius) (DESTROYED)"),
            ("SHIP KILL", "NPC ANVL Hornet F7C PU AI CRIM (DESTROYED)"),
            ("SHIP KILL", "MISC Freelancer (DESTROYED)"),
            ("YOUR SHIP", "UNKNOWN (AEGS Gladius) (SOFT DEATH)"),
            ("SHIP LOST", "Test_Pilot (AEGS Gladius) (DESTROYED)"),
            ("YOU DIED", "Test_Pilot KILLED BY Bad_Guy"),
        ], titles);

        // The NPC attacker raises no alert; the player attacker raises one (the death a second
        // later is inside its 6 s throttle).
        var attack = Assert.Single(service.DrainAggressorAttacks());
        // The handle is expected in upper case, and the victim label matches the combat category
        // of the own-ship hit.
        Assert.Equal(("BAD_GUY", "YOUR SHIP"), (attack.AttackerHandle, attack.VictimLabel));

        // The watchlisted handle is sighted with its ship, and that ship's QT exit is hostile.
        var sighting = Assert.Single(service.DrainHostileSightings());
        // The ship comes from the Spawn Flow line: the trailing id is dropped, underscores become
        // spaces, and the name is upper-cased.
        Assert.Equal(("HOSTILE_ACE", "DRAK CUTLASS BLACK"), (sighting.Handle, sighting.ShipOrDetail));
        // This comes from the T(13) arrival line, whose vehicle id 999999999 matches the ship the
        // watchlisted handle spawned.
        Assert.Contains(stateChanges, e => e.Category == "HOSTILE QT" && e.Summary.StartsWith("HOSTILE_ACE"));
        // This static call reads the last handle from the log beside the exe, without using the
        // service instance.
        Assert.Equal("Test_Pilot", StarCitizenGameLogService.TryReadLastPlayerHandle(_exe));

        // An Env line overrides the channel taken from the LIVE folder.
        File.AppendAllText(_log, T(14) + "<Init> Env: ptu\n");
        // The second poll reads only the appended line, and the channel is expected in upper case.
        service.Poll(out _, out _);
        Assert.Equal("PTU", service.State.Channel);
    }

    [Fact]
    public void LogParser_TakesTheTargetIdInsideBracketAndQuotes()
    {
        // Group 1 holds only the text between [' and '], without the brackets or quotes.
        var match = SelreBex.Parsers.LogParser.ToTargetIdRegex().Match("moved to ['abcd.01']");
        Assert.Equal("abcd.01", match.Groups[1].Value);
    }
}
