using System.Diagnostics;
using System.IO;

namespace dorvonix.Services;

/// <summary>
/// Finds the game: channel folders (…\StarCitizen\&lt;CHANNEL&gt;\Bin64\StarCitizen.exe) under the
/// usual install roots and next to a saved path, or the executable of a running game.
/// </summary>
public static class StarCitizenLocator
{
    private const string ExeName = "StarCitizen.exe";
    private const int DefaultPort = 50051;

    /// <summary>
    /// Every channel with a game executable, LIVE first. The saved path's own install root is
    /// searched before the usual ones, so its sibling channels are found too.
    /// </summary>
    public static IEnumerable<InstallInfo> FindInstalls(string? savedGamePath)
    {
        var roots = new List<string>();
        if (IsGameExe(savedGamePath))
        {
            string? root = Path.GetDirectoryName(ChannelFolder(savedGamePath!));
            if (!string.IsNullOrEmpty(root))
                roots.Add(root);
        }
        roots.AddRange(DefaultRoots());

        var installs = new List<InstallInfo>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string root in roots)
        {
            try
            {
                if (!Directory.Exists(root))
                    continue;
                var channels = Directory.EnumerateDirectories(root)
                    .OrderBy(dir => Path.GetFileName(dir).Equals("LIVE", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    .ThenBy(dir => Path.GetFileName(dir), StringComparer.OrdinalIgnoreCase);
                foreach (string dir in channels)
                {
                    string folder = Path.GetFullPath(dir);
                    if (IsGameExe(Path.Combine(folder, "Bin64", ExeName)) && seen.Add(folder))
                        installs.Add(new InstallInfo(Path.GetFileName(folder).ToUpperInvariant(), folder));
                }
            }
            catch (Exception ex)
            {
                App.Log("LOCATOR SCAN " + root, ex);
            }
        }
        return installs;
    }

    /// <summary>
    /// The channel folder, one level above Bin64.
    /// </summary>
    public static string ChannelFolder(string exePath)
    {
        string bin = Path.GetDirectoryName(Path.GetFullPath(exePath)) ?? "";
        return Path.GetDirectoryName(bin) ?? bin;
    }

    public static bool IsGameExe(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        return string.Equals(Path.GetFileName(path), ExeName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetFileName(Path.GetDirectoryName(path)), "Bin64", StringComparison.OrdinalIgnoreCase)
            && File.Exists(path);
    }

    /// <summary>
    /// The executable of a running StarCitizen process, or null.
    /// </summary>
    public static string? FromRunningProcess()
    {
        Process[] processes;
        try
        {
            processes = Process.GetProcessesByName("StarCitizen");
        }
        catch
        {
            return null;
        }

        try
        {
            foreach (Process process in processes)
            {
                try
                {
                    // MainModule throws for a process this user may not inspect.
                    string? path = process.MainModule?.FileName;
                    if (IsGameExe(path))
                        return path;
                }
                catch
                {
                    // Try the next one.
                }
            }
        }
        finally
        {
            foreach (Process process in processes)
                process.Dispose();
        }
        return null;
    }

    /// <summary>
    /// The running game, else the first install found (LIVE preferred), else null.
    /// </summary>
    public static string? Find()
    {
        return FromRunningProcess() ?? FindInstalls(null).FirstOrDefault()?.ExePath;
    }

    /// <summary>
    /// Ports the game's telemetry server may listen on: the one in the channel's user.cfg, then
    /// the default 50051.
    /// </summary>
    public static IReadOnlyList<int> ReadCandidatePorts(string exePath)
    {
        var ports = new List<int>();
        string folder = ChannelFolder(exePath);
        if (GameSetupService.Inspect(new InstallInfo(Path.GetFileName(folder).ToUpperInvariant(), folder)).Port is int port)
            ports.Add(port);
        if (!ports.Contains(DefaultPort))
            ports.Add(DefaultPort);
        return ports;
    }

    private static IEnumerable<string> DefaultRoots()
    {
        if (!OperatingSystem.IsWindows())
            yield break;

        DriveInfo[] drives;
        try
        {
            drives = DriveInfo.GetDrives();
        }
        catch
        {
            yield break;
        }

        foreach (DriveInfo drive in drives)
        {
            if (drive.DriveType != DriveType.Fixed)
                continue;
            string d = drive.RootDirectory.FullName;
            yield return Path.Combine(d, "Program Files", "Roberts Space Industries", "StarCitizen");
            yield return Path.Combine(d, "Roberts Space Industries", "StarCitizen");
            yield return Path.Combine(d, "Games", "Roberts Space Industries", "StarCitizen");
            yield return Path.Combine(d, "Games", "StarCitizen");
            yield return Path.Combine(d, "StarCitizen");
        }
    }
}
