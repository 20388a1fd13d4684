/*
 * Immutable value records carry a tactical event and a starmap pin, each identified by its own
 * Guid.
 */
using System;

namespace dorvonix.Relay.Protocol;

public readonly record struct RelayTacticalEvent(
    Guid EventId,
    byte Kind,
    uint ShardHash,
    string NodeId,
    string Summary,
    string Reporter);

public readonly record struct RelayStarmapPin(
    Guid PinId,
    byte Kind,
    string NodeId,
    string Label,
    string Author,
    string TargetNetIds = "");
