namespace dorvonix.Models;

/// <summary>A telemetry snapshot together with its derived state.</summary>
public sealed record TelemetryState(TelemetrySnapshot Snapshot, DerivedState Derived);
