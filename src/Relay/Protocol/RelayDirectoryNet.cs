namespace dorvonix.Relay.Protocol;

/// <summary>
/// One net of the shared directory, as sent on the wire and kept in relay-directory.json.
/// </summary>
public sealed class RelayDirectoryNet
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string Accent { get; set; } = "green";
    public bool Locked { get; set; }
    public bool PrioritySpeaker { get; set; }
    public bool AllowMemberVideo { get; set; }
    public Guid? BossClientId { get; set; }
    public List<RelayDirectoryMember> Members { get; set; } = [];

    /// <summary>Copies every field except the members; the copy starts with none.</summary>
    public RelayDirectoryNet CloneHeader() => new()
    {
        Id = Id,
        Name = Name,
        Accent = Accent,
        Locked = Locked,
        PrioritySpeaker = PrioritySpeaker,
        AllowMemberVideo = AllowMemberVideo,
        BossClientId = BossClientId
    };
}
