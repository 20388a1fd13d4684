/*
 * Holds a shield face's name and its level, which may be null.
 */
namespace dorvonix.Models;

public sealed record class ShieldFace(string Name, double? Level);
