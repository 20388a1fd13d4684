/*
 * Immutable result of text, success flag and optional vehicle data.
 */
using System.Collections.Generic;

namespace dorvonix.Services.Ai;

public sealed record ShipStatsResult(string Text, bool Success, string Vehicle = "", string Uuid = "", IReadOnlyList<ShipSlotSpec>? Slots = null)
{
    /// <summary>
    /// Single shared failure value with empty text and null Slots.
    /// </summary>
    public static ShipStatsResult Empty { get; } = new("", false);
}
