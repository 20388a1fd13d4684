/*
 * Immutable record of relay telemetry: vitals, ship, role, handles and flight state. Optional
 * fields default to null or 0, except QtFuelPercent, H2FuelPercent and QtProgressPct, which
 * default to 255.
 */
using System.Buffers.Binary;

namespace dorvonix.Services.Voice;

public sealed record RelayTelemetry(
    bool HasVitals,
    int? HeartRate,
    int? HealthPercent,
    string? Ship,
    string? CrewRole,
    int? ShieldPercent = null,
    int? HullPercent = null,
    string? ScHandle = null,
    string? ScGeid = null,
    string? ScVehicleId = null,
    byte FallbackLifeState = 0,
    byte FallbackShipState = 0,
    string? Location = null,
    string? QtDestination = null,
    byte ContextFlags = 0,
    uint ShardHash = 0,
    byte FlightFlags = 0,
    byte QtFuelPercent = 255,
    byte H2FuelPercent = 255,
    byte QtProgressPct = 255,
    ushort QtEtaSeconds = 0,
    byte ThreatFlags = 0);
