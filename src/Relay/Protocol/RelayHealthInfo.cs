namespace dorvonix.Relay.Protocol;

/// <summary>
/// The relay's once-a-second health report: rates are per second over the last interval,
/// Dropped and SendErrors are running totals.
/// </summary>
public readonly record struct RelayHealthInfo(
    int Clients,
    int ActiveSpeakers,
    double VoiceInPerSec,
    double VoiceOutPerSec,
    double TelemetryInPerSec,
    double TelemetryOutPerSec,
    double KbpsOut,
    long Dropped,
    long SendErrors,
    double UptimeSeconds)
{
    public static RelayHealthInfo Empty { get; } = default;
}
