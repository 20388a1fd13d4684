using System.Text;

namespace dorvonix.Services.Ai;

/// <summary>
/// Builds the LOADOUT CANDIDATES block: for each weapon and component slot of the ship found by
/// the stats lookup, wiki items of the exact slot size with their stats and shops.
/// </summary>
public sealed class LoadoutAdvisorService
{
    private static readonly string[] LoadoutPhrases =
    [
        "loadout", "load out", "load-out", "outfit", "refit", "upgrade my", "best weapons for", "best guns for",
        "best components for", "what weapons should", "what guns should", "which weapons should", "which components should"
    ];

    private readonly ShipWeaponService _weapons;
    private readonly ShipComponentService _components;

    public LoadoutAdvisorService(ShipWeaponService weapons, ShipComponentService components)
    {
        _weapons = weapons;
        _components = components;
    }

    public static bool IsLoadoutQuestion(string question)
        => !string.IsNullOrWhiteSpace(question) && LoadoutPhrases.Any(phrase => question.Contains(phrase, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Empty when the ship or its slots are unknown. A slot whose lookup fails is listed without
    /// candidates rather than failing the whole block.
    /// </summary>
    public async Task<string> BuildContextAsync(string question, ShipStatsResult stats, bool allowWeapons, bool allowComponents, CancellationToken cancellationToken)
    {
        if (!stats.Success || stats.Slots is not { Count: > 0 } slots) return "";
        var wanted = slots
            .Where(slot => slot.Size > 0 && (slot.Category.Equals("WeaponGun", StringComparison.OrdinalIgnoreCase) ? allowWeapons : allowComponents && !slot.Category.Equals("MissileLauncher", StringComparison.OrdinalIgnoreCase)))
            .ToList();
        if (wanted.Count == 0) return "";

        async Task<IReadOnlyList<string>> LookupAsync(ShipSlotSpec slot)
        {
            try
            {
                return slot.Category.Equals("WeaponGun", StringComparison.OrdinalIgnoreCase)
                    ? await _weapons.CandidatesAsync(slot.Size, cancellationToken).ConfigureAwait(false)
                    : await _components.CandidatesAsync(slot.Category, slot.Size, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return []; }
            catch (Exception exception) { App.Log("LOADOUT ADVISOR", exception); return []; }
        }
        var candidates = await Task.WhenAll(wanted.Select(LookupAsync)).ConfigureAwait(false);

        var text = new StringBuilder();
        text.AppendLine("SHIP: " + stats.Vehicle.ToUpperInvariant());
        for (var i = 0; i < wanted.Count; i++)
        {
            var slot = wanted[i];
            text.AppendLine($"{slot.Count}x S{slot.Size} {slot.Category}" + (slot.StockName.Length > 0 ? $" (stock {slot.StockName})" : "") + ":");
            if (candidates[i].Count == 0) text.AppendLine("- NO VERIFIED CANDIDATES FOUND");
            foreach (var candidate in candidates[i]) text.AppendLine("- " + candidate);
        }
        return text.ToString().Trim();
    }
}
