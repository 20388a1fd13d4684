namespace dorvonix;

/// <summary>Summary of a completed cargo route.</summary>
public sealed record CargoRouteCompletionRecord(
    int TotalScu,
    long PayoutAuec,
    int StopsCompleted,
    double TotalDistanceGm,
    string SystemId);
