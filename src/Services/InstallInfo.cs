using System.IO;

namespace dorvonix.Services;

/// <summary>
/// One game channel folder (…\StarCitizen\LIVE, …\PTU). The executable and user.cfg paths are
/// derived from the folder, whether or not the files exist yet.
/// </summary>
public sealed record InstallInfo(string Channel, string Folder)
{
    public string ExePath => Path.Combine(Folder, "Bin64", "StarCitizen.exe");
    public string UserCfgPath => Path.Combine(Folder, "user.cfg");
}
