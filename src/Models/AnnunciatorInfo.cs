namespace dorvonix.Models;

/// <summary>Master Status annunciator display state for the cockpit tile.</summary>
/// <param name="Name">Annunciator name.</param>
/// <param name="On">Whether the annunciator is currently lit.</param>
/// <param name="State">State label when meaningful; <c>null</c> when not applicable.</param>
/// <param name="Major">True when the annunciator is a major alert.</param>
public sealed record class AnnunciatorInfo(string Name, bool? On, string? State = null, bool Major = false);
