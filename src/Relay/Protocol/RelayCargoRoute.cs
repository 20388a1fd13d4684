/*
 * Immutable value records describe a cargo route as an owner, a system and an ordered list of
 * stops.
 */
using System;
using System.Collections.Generic;

namespace dorvonix.Relay.Protocol;

public readonly record struct RelayCargoStop(
    string NodeId,
    string LocationName,
    bool IsCompleted,
    string PickupSummary,
    string DeliverySummary);

/// <summary>
/// Members after Stops are optional and default to null, zero or an empty Guid when omitted.
/// </summary>
public readonly record struct RelayCargoRoute(
    Guid OwnerId,
    string OwnerName,
    string SystemId,
    byte CurrentStopIndex,
    IReadOnlyList<RelayCargoStop> Stops,
    IReadOnlyList<Guid>? CrewMemberIds = null,
    string? VoiceCallout = null,
    uint Revision = 0,
    Guid ActorId = default);
