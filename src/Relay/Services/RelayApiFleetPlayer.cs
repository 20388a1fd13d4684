/*
 * Immutable record of one fleet player's identity, ship, role, talk and quantum-travel state,
 * location, and optional shield and hull percentages.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace dorvonix.Relay.Services;

public sealed record RelayApiFleetPlayer(
    Guid ClientId,
    string Name,
    string InGameName,
    string Ship,
    string Role,
    int NetCount,
    bool IsTalking,
    bool IsInQt,
    string Location,
    string QtDestination,
    int? ShieldPct,
    int? HullPct);
