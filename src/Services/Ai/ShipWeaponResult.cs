/*
 * Holds a text result with a success flag; Empty is blank and unsuccessful.
 */
using System.Threading.Channels;

namespace dorvonix.Services.Ai;

public sealed record ShipWeaponResult(string Text, bool Success)
{
    public static ShipWeaponResult Empty { get; } = new("", false);
}
