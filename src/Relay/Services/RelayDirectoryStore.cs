/*
 * Loads, saves and normalizes the relay directory snapshot as indented JSON in a per-user local
 * application data folder, with an optional per-scope subfolder. Load and Save both resolve the
 * path through ResolveFilePath and both pass the snapshot through Sanitize, so lists are
 * de-duplicated and capped whether read or written. Errors are written to App.Log and never
 * thrown, and a failed load falls back to an empty snapshot. Saves go through a temporary file
 * under a shared lock.
 */
using System.IO;
using System.Text.Json;
using dorvonix.Relay.Protocol;

namespace dorvonix.Relay.Services;

public static class RelayDirectoryStore
{
    /// <summary>
    /// Shared by reading and writing, so saved files are indented and read back with the same
    /// settings.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    /// <summary>
    /// Serializes saves within this process so two callers never write the same .tmp file at once.
    /// </summary>
    private static readonly object SaveLock = new();

    public static string FilePath
    {
        get
        {
            // The environment variable overrides only this unscoped path; ResolveFilePath ignores
            // it when a scope is given.
            var configured = Environment.GetEnvironmentVariable("DORNETIA_RELAY_DIRECTORY_PATH");
            if (!string.IsNullOrWhiteSpace(configured))
                return configured;

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "dorvonix-relay",
                "relay-directory.json");
        }
    }

    /// <summary>
    /// A non-blank scope is trimmed and used as a folder name, so "  alpha " resolves to
    /// dorvonix-relay/servers/alpha/relay-directory.json; a null or blank scope falls back to
    /// FilePath.
    /// </summary>
    public static string ResolveFilePath(string? storageScope = null)
    {
        if (string.IsNullOrWhiteSpace(storageScope))
            return FilePath;
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "dorvonix-relay",
            "servers",
            storageScope.Trim(),
            "relay-directory.json");
    }

    public static RelayDirectorySnapshot Load(string? storageScope = null)
    {
        var path = ResolveFilePath(storageScope);
        try
        {
            // A missing file, a null result from deserialization or any exception all end in a new
            // empty snapshot.
            if (File.Exists(path))
            {
                var loaded = JsonSerializer.Deserialize<RelayDirectorySnapshot>(File.ReadAllText(path), Options);
                if (loaded != null)
                    return Sanitize(loaded);
            }
        }
        catch (Exception ex)
        {
            App.Log("RELAY DIRECTORY", ex);
        }
        return new RelayDirectorySnapshot();
    }

    public static void Save(RelayDirectorySnapshot snapshot, string? storageScope = null)
    {
        var path = ResolveFilePath(storageScope);
        try
        {
            lock (SaveLock)
            {
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                // Writing beside the target and then moving over it means readers see either the
                // old file or the complete new one.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(Sanitize(snapshot), Options));
                File.Move(tmp, path, overwrite: true);
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so a caller cannot tell whether the save
            // happened.
            App.Log("RELAY DIRECTORY", ex);
        }
    }

    /// <summary>
    /// Builds a new snapshot from valid entries in input order: nets need a non-empty id and a
    /// non-blank name, and ids and names must be unique.
    /// </summary>
    public static RelayDirectorySnapshot Sanitize(RelayDirectorySnapshot snapshot)
    {
        var nets = new List<RelayDirectoryNet>();
        var usedIds = new HashSet<Guid>();
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var net in snapshot.Nets ?? new List<RelayDirectoryNet>())
        {
            if (net == null || net.Id == Guid.Empty || string.IsNullOrWhiteSpace(net.Name))
                continue;
            var name = net.Name.Trim();
            // Truncation happens before the duplicate check, so two names that share their first
            // 32 characters (ignoring case) count as duplicates and only the first is kept.
            if (name.Length > 32)
                name = name[..32];
            // The id is recorded before the name is tested, so a net dropped for a duplicate name
            // still blocks a later net with the same id.
            if (!usedIds.Add(net.Id) || !usedNames.Add(name))
                continue;
            // A blank accent becomes "green"; any other value is trimmed and cut to 12 characters.
            var accent = string.IsNullOrWhiteSpace(net.Accent) ? "green" : net.Accent.Trim();
            if (accent.Length > 12)
                accent = accent[..12];
            var members = new List<RelayDirectoryMember>();
            var usedMemberIds = new HashSet<Guid>();
            foreach (var member in net.Members ?? new List<RelayDirectoryMember>())
            {
                if (member == null || member.ClientId == Guid.Empty || !usedMemberIds.Add(member.ClientId))
                    continue;
                var memberName = (member.Name ?? "").Trim();
                if (memberName.Length > 24)
                    memberName = memberName[..24];
                members.Add(new RelayDirectoryMember { ClientId = member.ClientId, Name = memberName });
                // The check runs after adding, so a net keeps at most 50 members and further
                // entries are ignored.
                if (members.Count >= 50)
                    break;
            }
            Guid? boss = null;
            // A boss is kept only if it is among the retained members; for example, a boss listed
            // 51st is dropped along with the boss setting.
            if (net.BossClientId is Guid id && members.Any(member => member.ClientId == id))
                boss = id;
            nets.Add(new RelayDirectoryNet
            {
                Id = net.Id,
                Name = name,
                Accent = accent,
                Locked = net.Locked,
                PrioritySpeaker = net.PrioritySpeaker,
                AllowMemberVideo = net.AllowMemberVideo,
                BossClientId = boss,
                Members = members
            });
            // At most 16 nets are kept, counted after the filtering above.
            if (nets.Count >= 16)
                break;
        }

        var officers = new List<Guid>();
        var usedOfficers = new HashSet<Guid>();
        foreach (var clientId in snapshot.OfficerClientIds ?? new List<Guid>())
        {
            // Officer ids drop empty and repeated values and keep at most 128 in their original
            // order.
            if (clientId == Guid.Empty || !usedOfficers.Add(clientId))
                continue;
            officers.Add(clientId);
            if (officers.Count >= 128)
                break;
        }

        // Version and Initialized pass through unchanged.
        return new RelayDirectorySnapshot
        {
            Version = snapshot.Version,
            Initialized = snapshot.Initialized,
            Nets = nets,
            OfficerClientIds = officers
        };
    }
}
