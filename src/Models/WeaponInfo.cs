namespace dorvonix.Models;

/// <summary>Weapon hardpoint state for the cockpit weapons panel.</summary>
/// <param name="Name">Hardpoint label.</param>
/// <param name="Powered">Whether the hardpoint is powered; <c>null</c> while unknown.</param>
/// <param name="Ready">Whether the weapon is ready; <c>null</c> while unknown.</param>
/// <param name="Active">Whether the weapon is active; <c>null</c> while unknown.</param>
public sealed record class WeaponInfo(string Name, bool? Powered, bool? Ready, bool? Active);
