namespace dorvonix.Models;

/// <summary>Countermeasure loadout entry for the CM tile.</summary>
/// <param name="Name">Countermeasure item name.</param>
/// <param name="Count">Available count; <c>null</c> when not reported.</param>
public sealed record class CountermeasureInfo(string Name, double? Count);
