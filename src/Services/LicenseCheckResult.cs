namespace dorvonix.Services;

/// <summary>
/// Outcome of a licence check. Message is what the licence dialog shows when Allowed is false.
/// </summary>
public sealed record LicenseCheckResult(bool Allowed, string Message);
