using System;

namespace dorvonix.Relay.Services;

/// <summary>
/// Returns true only if BOTH watcher and publisher currently hold a live voice/control
/// binding and are currently members of the given net room.
/// <paramref name="targetOnline"/> reports whether the requested publisher is still bound and
/// still a member of the watched net, which distinguishes "not your boss / not in your net" from
/// a boss who has signed out.
/// </summary>
public delegate bool CanWatchNetMemberDelegate(
    Guid requesterId, bool isAdmin, Guid netId, Guid targetId, out bool targetOnline);

/// <summary>
/// Validates the TCP video hello token and returns the connecting client's identity. The
/// <paramref name="roomHash"/> is a span so the caller can pass a slice of a shared lock-free
/// I/O buffer; implementations must inspect or copy it synchronously and must not retain it.
/// Returns false for any mismatch—unknown, wrong owner, wrong room, revoked, or evicted.
/// </summary>
public delegate bool TryValidateVideoSessionDelegate(
    uint token, Guid clientId, ReadOnlySpan<byte> roomHash,
    out string name, out bool isAdmin);
