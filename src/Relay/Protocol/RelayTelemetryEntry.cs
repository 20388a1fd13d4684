namespace dorvonix.Relay.Protocol;

/// <summary>
/// One player's vitals and ship status in a TelemetryBatch. The fallback states travel in two
/// bits each.
/// </summary>
public readonly record struct RelayTelemetryEntry(
    Guid ClientId,
    bool HasVitals,
    int? HeartRate,
    int? HealthPercent,
    bool HasShipStatus,
    int? ShieldPercent,
    int? HullPercent,
    byte FallbackLifeState,
    byte FallbackShipState);
