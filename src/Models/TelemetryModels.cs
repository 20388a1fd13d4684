namespace dorvonix.Models;

/// <summary>
/// Quantum travel state: state, spool ratio, calibration ratio, destination, ETA in seconds
/// and remaining distance.
/// </summary>
public sealed record QuantumTravelInfo(
    string? State,
    double? SpoolRatio,
    double? CalibrationRatio,
    string? Destination,
    double? EtaSeconds,
    double? RemainingDistanceM);

/// <summary>
/// Game debug info (FPS, frame time, VRAM, network, server performance).
/// </summary>
public sealed record GameDebugInfo(
    double? Fps,
    double? FrameTimeMs,
    double? MainThreadMs,
    double? RenderThreadMs,
    double? GpuMs,
    long? UniverseTimeUnixMs,
    string? ShardId,
    string? ShardName,
    int? VramUsedMb,
    int? VramBudgetMb,
    double? PingMs,
    double? PacketLossPercent,
    long? BitsPerSecondIn,
    long? BitsPerSecondOut,
    // ── Server-side fields ──
    double? ServerFps,
    double? ServerMinFrameTimeMs,
    double? ServerMaxFrameTimeMs,
    int? ServerHitchCount);
