namespace dorvonix.Models;

/// <summary>
/// クォンタムトラベルの状態情報。
/// 状態・スプール率・キャリブレーション率・目的地・到着予測秒数・残り距離を含む。
/// </summary>
public sealed record QuantumTravelInfo(
    string? State,
    double? SpoolRatio,
    double? CalibrationRatio,
    string? Destination,
    double? EtaSeconds,
    double? RemainingDistanceM);

/// <summary>
/// ゲームのデバッグ情報（FPS・フレーム時間・VRAM・ネットワーク・サーバーperf）。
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
