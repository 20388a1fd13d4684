/*
 * Loads and saves the voice-comms configuration as indented JSON at AppPaths.PlatoonCommsFile.
 * Load first strips simulated players from the raw JSON text, then deserialises it and turns the
 * two relay secrets back from their protected form. It then runs Normalise to fill gaps, clamp
 * ranges and upgrade to version 7, and rewrites the file when anything changed. Save protects
 * those secrets only while serialising and writes through a temporary file. A missing or
 * unreadable file, or a null deserialisation, ends with a freshly built default being saved and
 * returned.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using dorvonix.Models;

namespace dorvonix.Services;

public static class PlatoonCommsStore
{
    /// <summary>
    /// Reserved id of the local player. Normalise and CreateDefault use it, and it is the fallback
    /// match when no player is flagged IsSelf.
    /// </summary>
    public const string SelfPlayerId = "self";

    public static string FilePath => AppPaths.PlatoonCommsFile;

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static PlatoonCommsData Load()
    {
        try
        {
            if (System.IO.File.Exists(FilePath))
            {
                var raw = System.IO.File.ReadAllText(FilePath);
                // json differs from raw only when simulated players were found and removed, which
                // is what the string comparison below detects.
                var json = RemoveSimulatedPlayers(raw);
                var data = JsonSerializer.Deserialize<PlatoonCommsData>(json, Options);
                if (data != null)
                {
                    // This is computed before Unprotect runs. It is true when either relay secret
                    // is non-empty but not in protected form, meaning it was stored as plain text
                    // and the file needs rewriting with protection applied.
                    var migratedRelaySecrets = (!string.IsNullOrEmpty(data.RelayRoom) &&
                                                !DpapiSecretStore.IsProtected(data.RelayRoom)) ||
                                               (!string.IsNullOrEmpty(data.RelayAdminPassword) &&
                                                !DpapiSecretStore.IsProtected(data.RelayAdminPassword));
                    data.RelayRoom = DpapiSecretStore.Unprotect(data.RelayRoom);
                    data.RelayAdminPassword = DpapiSecretStore.Unprotect(data.RelayAdminPassword);
                    // Version is read here because Normalise overwrites it with 7.
                    var migrate = data.Version < 7 || migratedRelaySecrets;
                    Normalise(data);
                    // Rewrite the file when it was migrated or its contents changed on the way in.
                    if (migrate || !string.Equals(json, raw, StringComparison.Ordinal)) Save(data);
                    return data;
                }
            }
        }
        catch (Exception ex) { App.Log("COMMS", ex); }

        // Reached when the file is absent, deserialises to null, or any step above throws. The
        // default is then written to the file path.
        var fresh = CreateDefault();
        try { Save(fresh); } catch { }
        return fresh;
    }

    public static void Save(PlatoonCommsData data)
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
            var tmp = FilePath + ".tmp";
            // The plaintext values are held so the finally block can put them back. The caller's
            // object keeps readable secrets even if Protect or serialisation throws.
            var room = data.RelayRoom;
            var password = data.RelayAdminPassword;
            string serialised;
            try
            {
                data.RelayRoom = DpapiSecretStore.Protect(room);
                data.RelayAdminPassword = DpapiSecretStore.Protect(password);
                serialised = JsonSerializer.Serialize(data, Options);
            }
            finally
            {
                data.RelayRoom = room;
                data.RelayAdminPassword = password;
            }
            // Writing to a temp file and then moving it over the real one means a failure
            // mid-write leaves the previous file in place.
            System.IO.File.WriteAllText(tmp, serialised);
            System.IO.File.Move(tmp, FilePath, true);
        }
        catch (Exception ex) { App.Log("COMMS", ex); }
    }

    /// <summary>
    /// Works on the raw JSON tree so simulated entries never reach the model. Returns the input
    /// string unchanged when there is no Players array, no simulated player, or any parse or type
    /// error, so Load can detect a change by comparing strings.
    /// </summary>
    private static string RemoveSimulatedPlayers(string json)
    {
        try
        {
            var root = JsonNode.Parse(json);
            if (root is not JsonObject rootObject || rootObject["Players"] is not JsonArray players)
                return json;

            // Ids compare case-insensitively. Every player whose Id matches a simulated id in any
            // casing is removed, not only the entry flagged Simulated; for example, players "Bot1"
            // (simulated) and "bot1" are both dropped.
            var simulatedIds = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var player in players.OfType<JsonObject>())
            {
                if (player["Simulated"]?.GetValue<bool>() == true &&
                    player["Id"]?.GetValue<string>() is { } id)
                {
                    simulatedIds.Add(id);
                }
            }

            if (simulatedIds.Count == 0) return json;

            // Walks backwards so that RemoveAt does not shift unvisited elements and skip one.
            for (var i = players.Count - 1; i >= 0; i--)
            {
                var id = players[i]?["Id"]?.GetValue<string>();
                if (id != null && simulatedIds.Contains(id))
                    players.RemoveAt(i);
            }

            // Nets are scrubbed too, so no member list or boss points at a removed player. A
            // matching BossId becomes JSON null.
            if (rootObject["Nets"] is JsonArray nets)
            {
                foreach (var net in nets.OfType<JsonObject>())
                {
                    if (net["MemberIds"] is JsonArray members)
                    {
                        for (var i = members.Count - 1; i >= 0; i--)
                        {
                            var id = members[i]?.GetValue<string>();
                            if (id != null && simulatedIds.Contains(id))
                                members.RemoveAt(i);
                        }
                    }

                    if (net["BossId"]?.GetValue<string>() is { } bossId && simulatedIds.Contains(bossId))
                        net["BossId"] = null;
                }
            }

            return rootObject.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception ex)
        {
            App.Log("COMMS", ex);
            return json;
        }
    }

    /// <summary>
    /// Repairs a deserialised config in place: nulls become empty values or defaults, and numbers
    /// are pulled back into range. Version-gated upgrades run once before Version is set to 7.
    /// </summary>
    internal static void Normalise(PlatoonCommsData data)
    {
        data.Players ??= [];
        data.Nets ??= [];
        if (data.ClientId == Guid.Empty) data.ClientId = Guid.NewGuid();
        if (string.IsNullOrWhiteSpace(data.RelayHost)) data.RelayHost = "127.0.0.1";
        // Out-of-range ports fall back to 47800; for example, 0 and 70000 both become 47800, while
        // 65535 is kept.
        if (data.RelayPort is < 1 or > 65535) data.RelayPort = 47800;
        data.RelayRoom ??= "";
        data.RelayName ??= "";
        data.RelayAdminPassword ??= "";
        // Each hotkey falls back to its default when it is missing or blank.
        data.NameplateToggleKey ??= "F10";
        if (string.IsNullOrWhiteSpace(data.NameplateToggleKey))
            data.NameplateToggleKey = "F10";
        data.NameplateSizeUpKey ??= "CTRL+ALT+PAGEUP";
        if (string.IsNullOrWhiteSpace(data.NameplateSizeUpKey))
            data.NameplateSizeUpKey = "CTRL+ALT+PAGEUP";
        data.NameplateSizeDownKey ??= "CTRL+ALT+PAGEDOWN";
        if (string.IsNullOrWhiteSpace(data.NameplateSizeDownKey))
            data.NameplateSizeDownKey = "CTRL+ALT+PAGEDOWN";
        data.VideoFeedToggleKey ??= "CTRL+ALT+V";
        if (string.IsNullOrWhiteSpace(data.VideoFeedToggleKey))
            data.VideoFeedToggleKey = "CTRL+ALT+V";
        data.VideoFeedNextKey ??= "CTRL+ALT+N";
        if (string.IsNullOrWhiteSpace(data.VideoFeedNextKey))
            data.VideoFeedNextKey = "CTRL+ALT+N";
        data.VideoFeedPrevKey ??= "CTRL+ALT+B";
        if (string.IsNullOrWhiteSpace(data.VideoFeedPrevKey))
            data.VideoFeedPrevKey = "CTRL+ALT+B";
        data.VideoTransport = VideoTransportModes.Normalize(data.VideoTransport);
        data.CaptureDeviceId ??= "";
        data.RenderDeviceId ??= "";
        // NaN and infinities are replaced before clamping because Math.Clamp passes NaN through.
        // After that, a stored MicGain of 5 becomes 3.0 and one of 0.1 becomes 0.25.
        if (double.IsNaN(data.ReceiveAgcLevel) || double.IsInfinity(data.ReceiveAgcLevel))
            data.ReceiveAgcLevel = 1.0;
        data.ReceiveAgcLevel = Math.Clamp(data.ReceiveAgcLevel, 0.5, 1.5);
        if (double.IsNaN(data.MicGain) || double.IsInfinity(data.MicGain))
            data.MicGain = 1.0;
        data.MicGain = Math.Clamp(data.MicGain, 0.25, 3.0);
        // Integer settings only need clamping: ducking stays within 10 to 80 percent and its
        // release within 150 to 1000 ms.
        data.GameDuckingPercent = Math.Clamp(data.GameDuckingPercent, 10, 80);
        data.GameDuckingReleaseMs = Math.Clamp(data.GameDuckingReleaseMs, 150, 1000);
        // Pre-v5 behaviour was the leader's feed posting straight to everyone; keep that
        // unchanged when upgrading so nothing loses video on update.
        if (data.Version < 5) data.AllowLeaderVideoFeed = true;
        // Pre-v7 every net's audio went to both ears; keep that for existing setups.
        if (data.Version < 7)
            foreach (var existingNet in data.Nets) existingNet.Pan = "BOTH";
        // Set only after the gates above have read the old version; moving it earlier would skip
        // both upgrades.
        data.Version = 7;

        // An empty roster gets the local player, which the lookup below then finds.
        if (data.Players.Count == 0)
            data.Players.Add(new VoipPlayerData { Id = SelfPlayerId, Name = "You", IsSelf = true });
        // A corrupt or foreign config can leave the local identity absent.
        var self = data.Players.FirstOrDefault(player => player.IsSelf) ??
                   data.Players.FirstOrDefault(player => player.Id == SelfPlayerId);
        if (self == null)
        {
            self = new VoipPlayerData { Id = SelfPlayerId, Name = "You", IsSelf = true };
            // Inserted at the front so the local player heads the roster.
            data.Players.Insert(0, self);
        }

        // Forced to true because the match may have come through the "self" id alone.
        self.IsSelf = true;
        if (string.IsNullOrWhiteSpace(self.Name)) self.Name = "You";

        // Player volumes are reset to 1.0 if not finite, then kept within 0.0 to 2.0.
        foreach (var player in data.Players)
        {
            if (double.IsNaN(player.Volume) || double.IsInfinity(player.Volume)) player.Volume = 1.0;
            player.Volume = Math.Clamp(player.Volume, 0.0, 2.0);
        }

        foreach (var net in data.Nets)
        {
            // Nets without an id get a new GUID string in format "N", which is 32 hex digits
            // without hyphens.
            if (string.IsNullOrWhiteSpace(net.Id)) net.Id = Guid.NewGuid().ToString("N");
            if (string.IsNullOrWhiteSpace(net.Name)) net.Name = "NET";
            net.MemberIds ??= [];
            // Blank ids are dropped, and duplicates differing only in case collapse to the first
            // one seen; for example, ["A", "a", " "] becomes ["A"].
            net.MemberIds = net.MemberIds
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A boss that is not among the de-duplicated members is cleared, comparing without
            // case.
            if (net.BossId != null && net.MemberIds.All(id => !id.Equals(net.BossId, StringComparison.OrdinalIgnoreCase)))
                net.BossId = null;
            if (double.IsNaN(net.Volume) || double.IsInfinity(net.Volume)) net.Volume = 1.0;
            net.Volume = Math.Clamp(net.Volume, 0.0, 2.0);
            // Runs after the pre-v7 gate, so the "BOTH" set there still passes through
            // AudioPanModes.Normalize.
            net.Pan = AudioPanModes.Normalize(net.Pan);
            // Non-finite thresholds reset to 0.32, then any value is held within 0.02 to 0.98.
            if (double.IsNaN(net.VoiceActivationThreshold) || double.IsInfinity(net.VoiceActivationThreshold))
                net.VoiceActivationThreshold = 0.32;
            net.VoiceActivationThreshold = Math.Clamp(net.VoiceActivationThreshold, 0.02, 0.98);
        }

        // Built after the local player may have been inserted, so the local id counts as present
        // when nets are filtered.
        var ids = new System.Collections.Generic.HashSet<string>(
            data.Players.Select(player => player.Id), StringComparer.OrdinalIgnoreCase);
        // A net can otherwise list soldiers that the player roster no longer contains.
        foreach (var net in data.Nets)
            net.MemberIds.RemoveAll(id => !ids.Contains(id));
    }

    /// <summary>
    /// The setup used when nothing can be loaded: the local player in the roster, a COMMAND net
    /// that the local player leads and belongs to, and three empty nets with distinct accents.
    /// </summary>
    private static PlatoonCommsData CreateDefault() => new()
    {
        Players =
        {
            new VoipPlayerData { Id = SelfPlayerId, Name = "You", IsSelf = true }
        },
        Nets =
        {
            new VoipNetData { Name = "COMMAND", Accent = "green", BossId = SelfPlayerId, MemberIds = { SelfPlayerId } },
            new VoipNetData { Name = "ALPHA", Accent = "cyan" },
            new VoipNetData { Name = "BRAVO", Accent = "amber" },
            new VoipNetData { Name = "CHARLIE", Accent = "red" }
        }
    };
}
