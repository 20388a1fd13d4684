/*
 * Record of a starmap entry's name, parent name and type, system and type name.
 */
namespace dorvonix.Models;

public sealed record class StarmapDirectoryEntry(string Name, string ParentName, string ParentType, string System, string TypeName);
