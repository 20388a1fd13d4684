namespace dorvonix.Models;

/// <summary>Ship system area an advisory belongs to.</summary>
public enum AdvisoryCategory
{
    Flight,
    Propulsion,
    Defense,
    Weapons,
    Systems,
    Pilot
}

/// <summary>How urgent an advisory is.</summary>
public enum AdvisorySeverity
{
    /// <summary>
    /// Declared from least to most urgent, so the numeric order follows urgency. Clear is no
    /// alert at all.
    /// </summary>
    Clear,
    Info,
    Caution,
    Warning,
    Critical
}
