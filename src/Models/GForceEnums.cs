using System;

namespace dorvonix.Models;

/// <summary>Final overlay state. Mechanical limit loss remains DORNETIA's separate direct warning.</summary>
public enum GForceLevel
{
    None,
    Caution,
    Warning,
    Critical
}

/// <summary>Calibration observations tied to the pilot-selected user profile.</summary>
public enum GForceCalibrationType
{
    Greyout,
    Blackout
}
