namespace dorvonix.Services.Voice;

/// <summary>
/// Outcome of a relay admin login. The values match the wire status byte: 0 denied, 1 admin,
/// 2 disabled (the relay has no admin password).
/// </summary>
public enum RelayAdminResult : byte
{
    Denied = 0,
    Admin = 1,
    Disabled = 2,
}
