namespace dorvonix.Relay.Services;

using System;
using System.Net.Sockets;

/// <summary>Identifies a UDP video subscriber by its viewer client id and its NetId.</summary>
public readonly record struct UdpVideoWatcher(Guid ViewerClientId, Guid NetId);
