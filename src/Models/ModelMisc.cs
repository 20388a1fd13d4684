/*
 * Plain mutable classes with default values hold the overlay layout, voice players, voice nets,
 * the comms configuration and a knowledge-pack schema. Two static helper classes turn free-form
 * mode strings into fixed tokens, so stored text can be turned into a known pan or video-transport
 * value.
 */
namespace dorvonix.Models;

/// <summary>
/// Holds a single cell's X and Y offset. OverlayLayout.Cells stores these under a string key.
/// </summary>
public sealed class OverlayCellOffset
{
    public double X { get; set; }
    public double Y { get; set; }
}

public sealed class OverlayLayout
{
    public int Version { get; set; } = 1;
    public double Scale { get; set; } = 1.0;
    public bool AutoScale { get; set; } = true;
    /// <summary>
    /// A null position here or in the nameplate and video-feed pairs means that no explicit
    /// coordinate is stored.
    /// </summary>
    public double? ContentLeft { get; set; }
    public double? ContentTop { get; set; }
    public string TelemetryToggleKey { get; set; } = "F9";
    public string MouseHoldKey { get; set; } = "END";

    public double NameplateScale { get; set; } = 1.0;
    public bool AutoNameplateScale { get; set; } = true;
    public double? NameplateLeft { get; set; }
    public double? NameplateTop { get; set; }
    public string? NameplateCorner { get; set; }

    public double VideoFeedScale { get; set; } = 1.0;
    public double? VideoFeedLeft { get; set; }
    public double? VideoFeedTop { get; set; }

    /// <summary>
    /// These sets use the default string comparison, so keys are case-sensitive and duplicate names
    /// collapse into one entry.
    /// </summary>
    public HashSet<string> HiddenCells { get; set; } = new();
    public HashSet<string> AddedCells { get; set; } = new();
    /// <summary>
    /// Maps an outer string key to its own inner map of string names to numeric values.
    /// </summary>
    public Dictionary<string, Dictionary<string, double>> ValueTuning { get; set; } = new();
    public Dictionary<string, OverlayCellOffset> Cells { get; set; } = new();
}

public sealed class VoipPlayerData
{
    /// <summary>
    /// Each new instance gets a fresh GUID in "N" format, which is 32 hex digits with no hyphens,
    /// unless the value is later overwritten.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public bool IsSelf { get; set; }
    public string? DiscordId { get; set; }
    public string? RelayId { get; set; }
    public double Volume { get; set; } = 1.0;
    public string? LastRelayId { get; set; }
    public string? LastScHandle { get; set; }
    public bool HasTelemetry { get; set; }
}

public sealed class VoipNetData
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "NET";
    public string Accent { get; set; } = "green";
    public bool IsMuted { get; set; }
    public bool Locked { get; set; }
    public bool ShowOnOverlay { get; set; } = true;
    public bool ShowPersonalVitals { get; set; } = true;
    public bool ShowShipVitals { get; set; } = true;
    public bool PrioritySpeaker { get; set; }
    public bool AllowMemberVideo { get; set; }
    /// <summary>
    /// Members are referenced by string id. BossId is a single nullable id.
    /// </summary>
    public List<string> MemberIds { get; set; } = [];
    public string? BossId { get; set; }
    public double Volume { get; set; } = 1.0;
    public string Pan { get; set; } = "BOTH";
    public string? PttKey { get; set; }
    public bool VoiceActivated { get; set; }
    public double VoiceActivationThreshold { get; set; } = 0.32;
}

public static class AudioPanModes
{
    public const string Both = "BOTH";
    public const string Left = "LEFT";
    public const string Right = "RIGHT";

    /// <summary>
    /// Trims the value and uppercases it with the invariant culture, so " left " becomes "LEFT".
    /// Null, empty or unrecognized text becomes "BOTH".
    /// </summary>
    public static string Normalize(string? value) => (value ?? "").Trim().ToUpperInvariant() switch
    {
        Left => Left,
        Right => Right,
        _ => Both
    };

    /// <summary>
    /// Cycles LEFT to RIGHT, RIGHT to BOTH and BOTH to LEFT. Unrecognized input first normalizes to
    /// BOTH and so yields LEFT.
    /// </summary>
    public static string Next(string? value) => Normalize(value) switch
    {
        Left => Right,
        Right => Both,
        _ => Left
    };
}

public static class VideoTransportModes
{
    /// <summary>
    /// Uses the same trim-and-uppercase pattern, so "udp " becomes "UDP". Anything other than TCP
    /// or UDP becomes "AUTO".
    /// </summary>
    public static string Normalize(string? value) => (value ?? "").Trim().ToUpperInvariant() switch
    {
        "TCP" => "TCP",
        "UDP" => "UDP",
        _ => "AUTO"
    };

    /// <summary>
    /// Goes through Normalize first, so case and whitespace do not matter and unknown strings map
    /// to Auto.
    /// </summary>
    public static VideoTransportMode Parse(string? value) => Normalize(value) switch
    {
        "TCP" => VideoTransportMode.Tcp,
        "UDP" => VideoTransportMode.Udp,
        _ => VideoTransportMode.Auto,
    };

    /// <summary>
    /// Reverses Parse, so Label(Parse(" tcp")) gives "TCP". Any enum value other than Tcp or Udp
    /// gives "AUTO".
    /// </summary>
    public static string Label(VideoTransportMode mode) => mode switch
    {
        VideoTransportMode.Tcp => "TCP",
        VideoTransportMode.Udp => "UDP",
        _ => "AUTO",
    };
}

public sealed class PlatoonCommsData
{
    public int Version { get; set; } = 7;
    public bool SharedDirectoryInitialized { get; set; }
    public uint SharedDirectoryVersion { get; set; }
    public string PlatoonName { get; set; } = "PLATOON";
    public double NameplateBackgroundOpacity { get; set; } = 0.88;
    public string NameplateToggleKey { get; set; } = "F10";
    public string NameplateSizeUpKey { get; set; } = "CTRL+ALT+PAGEUP";
    public string NameplateSizeDownKey { get; set; } = "CTRL+ALT+PAGEDOWN";
    public string VideoFeedToggleKey { get; set; } = "CTRL+ALT+V";
    public string VideoFeedNextKey { get; set; } = "CTRL+ALT+N";
    public string VideoFeedPrevKey { get; set; } = "CTRL+ALT+B";
    /// <summary>
    /// Stored as a string. The default "AUTO" parses to VideoTransportMode.Auto through
    /// VideoTransportModes.Parse.
    /// </summary>
    public string VideoTransport { get; set; } = "AUTO";
    public bool AllowLeaderVideoFeed { get; set; } = true;
    /// <summary>
    /// A new GUID is generated for every fresh instance unless a stored value replaces it.
    /// </summary>
    public Guid ClientId { get; set; } = Guid.NewGuid();
    public string RelayName { get; set; } = "";
    public string RelayHost { get; set; } = "127.0.0.1";
    public int RelayPort { get; set; } = 47800;
    public string RelayRoom { get; set; } = "";
    public string RelayAdminPassword { get; set; } = "";
    public string CaptureDeviceId { get; set; } = "";
    public string RenderDeviceId { get; set; } = "";
    public bool ReceiveAgcEnabled { get; set; } = true;
    public double ReceiveAgcLevel { get; set; } = 1.00;
    public double MicGain { get; set; } = 1.00;
    public bool MicAutoGainEnabled { get; set; } = true;
    public bool AutoFixSilentStereoChannel { get; set; } = true;
    public bool GameDuckingEnabled { get; set; } = true;
    /// <summary>
    /// The ducking amount is a whole-number percent and the release time is in milliseconds, both
    /// kept as ints.
    /// </summary>
    public int GameDuckingPercent { get; set; } = 50;
    public int GameDuckingReleaseMs { get; set; } = 400;
    public List<VoipPlayerData> Players { get; set; } = [];
    public List<VoipNetData> Nets { get; set; } = [];
}

// =====================================================================
// RSI STAR CITIZEN KNOWLEDGE PACK SCHEMA
// =====================================================================

public sealed class StarCitizenKnowledgePack
{
    /// <summary>
    /// The pack carries its own Patch and Updated strings, and each document carries separate ones
    /// too.
    /// </summary>
    public string Patch { get; set; } = "";
    public string Updated { get; set; } = "";
    public List<string> Sources { get; set; } = [];
    public List<StarCitizenKnowledgeDocument> Documents { get; set; } = [];
}

public sealed class StarCitizenKnowledgeDocument
{
    public string Id { get; set; } = "";
    public string Category { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public List<string> Tags { get; set; } = [];
    public string Source { get; set; } = "";
    /// <summary>
    /// Url is the only nullable field on a document. Every other string defaults to empty.
    /// </summary>
    public string? Url { get; set; }
    public string Patch { get; set; } = "";
    public string Updated { get; set; } = "";
    public bool Verified { get; set; }
}
