namespace dorvonix.Services;

/// <summary>
/// What a channel's user.cfg and the Windows user environment say about the game's telemetry
/// server. Port is null when user.cfg names no valid port.
/// </summary>
public sealed record CfgInspection(bool Exists, bool Enabled, bool Telemetry, int? Port, bool EnvEnabled)
{
    public bool Ready => Exists && Enabled && Telemetry && EnvEnabled;
}
