using System.Security.Cryptography;
using System.Text;
using dorvonix.Relay.Protocol;

namespace dorvonix.Services.Voice;

/// <summary>
/// Room-wide wire helpers shared by the voice client and the relay.
/// </summary>
public static class RelayWire
{
    /// <summary>The wire id of a net; the same id the relay derives for priority leaders.</summary>
    public static uint NetId(string name) => RelayProtocol.NetIdFromName(name);

    /// <summary>
    /// The 32-byte AES-GCM key for voice and telemetry, from SHA-256 of a fixed prefix and the
    /// room code. The code is trimmed and upper-cased as HashRoom does, so every spelling that
    /// joins a room also gets its key.
    /// </summary>
    public static byte[] DeriveAudioKey(string roomCode)
        => SHA256.HashData(Encoding.UTF8.GetBytes("dornetia-audio:" + (roomCode ?? "").Trim().ToUpperInvariant()));
}
