namespace dorvonix.Models;

/// <summary>Everything gforce-profiles.xml holds: global thresholds, ship profiles, and ships the user wiped.</summary>
public sealed class GForceProfileSet
{
    public GForceSettings Global { get; set; } = GForceSettings.Default;
    public Dictionary<string, GForceProfile> Ships { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> SuppressedShips { get; } = new(StringComparer.OrdinalIgnoreCase);
}
