namespace dorvonix.Models;

/// <summary>
/// A game location string matched to a starmap node. ApproximateName is the directory entry's
/// own name when the node was reached through its parent chain; null for a direct match.
/// </summary>
public sealed record StarmapResolution(StarmapNode Node, bool IsDeparted, string RawLocation, string? ApproximateName);
