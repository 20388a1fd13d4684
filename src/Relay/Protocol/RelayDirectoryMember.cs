/*
 * One member of a directory net: its client id and display name.
 */
namespace dorvonix.Relay.Protocol;

public sealed class RelayDirectoryMember
{
    public Guid ClientId { get; set; }
    public string Name { get; set; } = "";
}
