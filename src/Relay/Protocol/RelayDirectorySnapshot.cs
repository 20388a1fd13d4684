namespace dorvonix.Relay.Protocol;

/// <summary>
/// The shared net directory of one relay. Version rises with every change; Initialized is set
/// once an admin or officer has seeded or edited it.
/// </summary>
public sealed class RelayDirectorySnapshot
{
    public uint Version { get; set; }
    public bool Initialized { get; set; }
    public List<RelayDirectoryNet> Nets { get; set; } = [];
    public List<Guid> OfficerClientIds { get; set; } = [];
}
