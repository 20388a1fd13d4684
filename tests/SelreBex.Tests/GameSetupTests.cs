/*
 * Checks install discovery and user.cfg patching against folder trees built under a random temp
 * root. Each channel is root/<game>/<channel>/Bin64 with an empty executable, and the locator
 * works from one saved executable path. GameSetupService.PatchConfig then creates or rewrites the
 * channel's user.cfg. Inspect and StarCitizenLocator.ReadCandidatePorts must then report telemetry
 * enabled and the written port.
 */
using dorvonix.Services;
using Xunit;

namespace dorvonix.Tests;

public sealed class GameSetupTests : IDisposable
{
    /// <summary>
    /// The GUID folder keeps parallel runs apart; Dispose deletes it recursively.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "sc-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The executable is written empty, so discovery depends on the folder layout and file name,
    /// not on file contents.
    /// </summary>
    private string MakeChannel(string channel)
    {
        string bin = Path.Combine(_root, "StarCitizen", channel, "Bin64");
        Directory.CreateDirectory(bin);
        string exe = Path.Combine(bin, "StarCitizen.exe");
        File.WriteAllText(exe, "");
        return exe;
    }

    [Fact]
    public void FindInstalls_FindsTheSavedChannelAndItsSiblings_LiveFirst()
    {
        string ptu = MakeChannel("PTU");
        MakeChannel("LIVE");
        // A channel folder with Bin64 but no executable must be skipped.
        Directory.CreateDirectory(Path.Combine(_root, "StarCitizen", "EMPTY", "Bin64"));
        // An executable outside any Bin64 folder must be rejected by IsGameExe.
        string stray = Path.Combine(_root, "StarCitizen", "StarCitizen.exe");
        File.WriteAllText(stray, "");

        var installs = StarCitizenLocator.FindInstalls(ptu).ToList();

        // LIVE is ordered before PTU even though the saved path points into PTU.
        Assert.Equal(new[] { "LIVE", "PTU" }, installs.Select(i => i.Channel));
        Assert.Equal(StarCitizenLocator.ChannelFolder(ptu), installs[1].Folder);
        Assert.Equal(ptu, installs[1].ExePath);
        Assert.False(StarCitizenLocator.IsGameExe(stray));
    }

    [Fact]
    public void PatchConfig_CreatesUserCfg_AndThePortIsReadBack()
    {
        string exe = MakeChannel("LIVE");
        var install = StarCitizenLocator.FindInstalls(exe).Single();
        Assert.False(GameSetupService.Inspect(install).Exists);
        // With no user.cfg the only candidate is the default port 50051.
        Assert.Equal(new[] { 50051 }, StarCitizenLocator.ReadCandidatePorts(exe));

        GameSetupService.PatchConfig(install.UserCfgPath, 50123, out string line);

        Assert.StartsWith("user.cfg created", line);
        var inspection = GameSetupService.Inspect(install);
        Assert.True(inspection.Exists && inspection.Enabled && inspection.Telemetry);
        Assert.Equal(50123, inspection.Port);
        // The configured port comes first and the default is kept after it as a fallback.
        Assert.Equal(new[] { 50123, 50051 }, StarCitizenLocator.ReadCandidatePorts(exe));
    }

    [Fact]
    public void PatchConfig_UpdatesAnExistingUserCfg_KeepingTheOtherLines()
    {
        string exe = MakeChannel("LIVE");
        var install = StarCitizenLocator.FindInstalls(exe).Single();
        // The port key appears twice; Inspect reports 40001, so the last occurrence wins when
        // reading.
        File.WriteAllLines(install.UserCfgPath, new[]
        {
            "; my settings", "r_DisplayInfo = 2", "g_grpcTelemetryEnabled = 0",
            "g_grpcClientServerPort = 40000", "g_language = english", "g_grpcClientServerPort=40001",
        });
        var before = GameSetupService.Inspect(install);
        Assert.False(before.Telemetry || before.Enabled || before.Ready);
        Assert.Equal(40001, before.Port);

        GameSetupService.PatchConfig(install.UserCfgPath, 50051, out string line);

        Assert.StartsWith("user.cfg updated", line);
        var lines = File.ReadAllLines(install.UserCfgPath);
        // The patch rewrites the first port line in place and drops the later duplicate. It flips
        // the telemetry flag to 1 and appends the missing enabled key at the end, while comments
        // and unrelated lines keep their order.
        Assert.Equal(new[]
        {
            "; my settings", "r_DisplayInfo = 2", "g_grpcTelemetryEnabled = 1",
            "g_grpcClientServerPort = 50051", "g_language = english", "g_grpcClientServerEnabled = 1",
        }, lines);
        var inspection = GameSetupService.Inspect(install);
        Assert.True(inspection.Enabled && inspection.Telemetry);
        Assert.Equal(50051, inspection.Port);
    }
}
