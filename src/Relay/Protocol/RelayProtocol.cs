/*
 * Encodes and decodes each datagram of the relay protocol as static Write/TryRead pairs over
 * spans, with no shared mutable state. Every message starts with the 4-byte prefix from
 * WritePrefix: two magic bytes, the version and a type byte. TryReadPrefix checks that prefix and
 * returns the type, so a caller can pick the matching reader. Writers return the number of bytes
 * written, or 0 when the destination is too small or an argument is out of range. Readers return
 * false on short or out-of-range input, and all integers are little-endian while Guids use the
 * byte layout of Guid.TryWriteBytes. Several kinds share one type byte between a client form that
 * carries a session token and a relay form that carries a sender Guid, so the direction of travel
 * decides which reader applies.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace dorvonix.Relay.Protocol;

public static partial class RelayProtocol
{
    /// <summary>
    /// The first two prefix bytes. TryReadPrefix rejects any datagram whose first two bytes differ
    /// from Magic0 and Magic1.
    /// </summary>
    public const byte Magic0 = 0xD9;
    public const byte Magic1 = 0x52; // 'R'
    /// <summary>
    /// The third prefix byte. TryReadPrefix rejects a datagram whose version byte is anything other
    /// than 1, so changing this value stops the two sides from reading each other's messages.
    /// </summary>
    public const byte Version = 1;
    public const int PrefixBytes = 4;
    public const int MaxNameBytes = 32;
    public const int MaxNets = 16;
    public const int MaxPayloadBytes = 512;
    /// <summary>
    /// Upper bound on one datagram. Video control messages are checked against it, and it caps the
    /// body budget the cargo route writers hand to WriteCargoRouteBody.
    /// </summary>
    public const int MaxDatagramBytes = 1400;
    public const int MaxClients = 64;
    public const byte FlagEncrypted = 1;

    public const int MaxAdminPasswordBytes = 64;
    public const int MaxTelemetryBatchEntries = 32;
    /// <summary>
    /// Size of one TelemetryBatch entry, 22 bytes: a 16-byte client id, a flags byte, a 2-byte
    /// heart rate, then health, shield and hull bytes. For example, 32 entries plus the 7-byte
    /// batch header come to 711 bytes.
    /// </summary>
    public const int TelemetryEntryBytes = 16 + 1 + 2 + 1 + 1 + 1;
    public const int MaxTelemetryTextBytes = 32;
    public const int VideoFragmentPayloadBytes = 1200;
    public const int MaxVideoFragments = 128;
    /// <summary>
    /// Header of the client video frame, 37 bytes: prefix, token, net Guid, frame id, fragment
    /// index and count, flags, width and height. With a full 1200-byte fragment the datagram is
    /// 1237 bytes, which stays under MaxDatagramBytes.
    /// </summary>
    public const int ClientVideoFrameHeaderBytes = PrefixBytes + sizeof(uint) + 16 + sizeof(uint) + sizeof(ushort) * 2 + sizeof(byte) + sizeof(ushort) * 2;
    /// <summary>
    /// Header of the relay video frame, 49 bytes. It replaces the 4-byte token with a 16-byte
    /// sender Guid on top of the same fields, so a full fragment makes 1249 bytes.
    /// </summary>
    public const int RelayVideoFrameHeaderBytes = PrefixBytes + 16 + 16 + sizeof(uint) + sizeof(ushort) * 2 + sizeof(byte) + sizeof(ushort) * 2;

    public const int AdminNonceBytes = 16;
    public const int AdminProofBytes = 32;
    /// <summary>
    /// Status byte values carried by AdminLoginResult. TryReadAdminLoginResult falls back to
    /// AdminDenied when the message is too short or has the wrong type.
    /// </summary>
    public const byte AdminDenied   = 0;
    public const byte AdminOk       = 1;
    public const byte AdminDisabled = 2;

    public const int MaxNetNameBytes = 32;
    public const int MaxAccentBytes = 12;
    public const int MaxMemberNameBytes = 24;
    public const int MaxNetMembers = 50;
    // Each member is 16 bytes GUID + 1 length byte + up to 24 name bytes = 41 bytes.
    // 16 members keep one UTF-8 directory chunk below common 1400-byte UDP payload budgets.
    public const int MaxDirectoryMembersPerChunk = 16;
    /// <summary>
    /// Status byte values carried by DirectoryResult. TryReadDirectoryResult reports
    /// DirectoryInvalid when it rejects the message.
    /// </summary>
    public const byte DirectoryOk = 1;
    public const byte DirectoryDenied = 2;
    public const byte DirectoryInvalid = 3;
    public const byte DirectoryAlreadyInitialized = 4;
    public const byte DirectoryDisabled = 5;
    public const byte DirectoryLocked = 6;
    public const byte DirectoryLeaderOnly = 7;
    /// <summary>
    /// Largest payload in one StatisticsChunk. With the 14-byte chunk header this gives at most
    /// 1164 bytes per datagram.
    /// </summary>
    public const int MaxStatisticsChunkBytes = 1150;
    /// <summary>
    /// Cap on the UTF-8 target-nets text in starmap pins. That text is sent with a 2-byte length,
    /// unlike the 1-byte lengths used for the other pin texts.
    /// </summary>
    private const int MaxTargetNetIdsBytes = 560;
    /// <summary>
    /// Caps used by the cargo route body. The writers drop stops and crew beyond these counts, and
    /// the reader clamps the counts it reads to the same values.
    /// </summary>
    public const int MaxCargoRouteStops = 10;
    public const int MaxCargoCrewMembers = 8;
    private const int MaxCargoTextBytes = 96;
    private const int MaxCargoVoiceBytes = 240;

    /// <summary>
    /// Turns a room code into the 16-byte room hash that WriteRegister requires. The code is
    /// trimmed and upper-cased with invariant rules before hashing, so " abc " and "ABC" give the
    /// same hash, and null hashes like an empty string.
    /// </summary>
    public static byte[] HashRoom(string roomCode)
    {
        // Only the first 16 bytes of the SHA-256 digest are kept, which matches the 16-byte room
        // hash field of the Register message.
        byte[] full = SHA256.HashData(Encoding.UTF8.GetBytes((roomCode ?? "").Trim().ToUpperInvariant()));
        byte[] hash = new byte[16];
        Buffer.BlockCopy(full, 0, hash, 0, hash.Length);
        return hash;
    }

    /// <summary>
    /// Derives the 32-bit net id sent in Register, UpdateNets, PeerInfo and voice messages. The
    /// name is trimmed and upper-cased, a fixed label is prepended, and the result is hashed with
    /// SHA-256. The first four digest bytes are then read little-endian.
    /// </summary>
    public static uint NetIdFromName(string netName)
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("dornetia-net:" + (netName ?? "").Trim().ToUpperInvariant()));
        uint id = BinaryPrimitives.ReadUInt32LittleEndian(hash);
        // Zero is never returned. A digest whose first four bytes are all zero maps to 1, so 0
        // stays free to mean no net.
        return id == 0 ? 1u : id;
    }

    /// <summary>
    /// Checks the length, both magic bytes and the version, and only then exposes the type byte.
    /// The cast does not check that the byte names a defined RelayMessageType, so an unknown value
    /// comes back as an unnamed enum value with true.
    /// </summary>
    public static bool TryReadPrefix(ReadOnlySpan<byte> source, out RelayMessageType type)
    {
        type = default;
        if (source.Length < PrefixBytes || source[0] != Magic0 || source[1] != Magic1 || source[2] != Version)
            return false;
        type = (RelayMessageType)source[3];
        return true;
    }

    /// <summary>
    /// Writes the 4-byte header without any length check. Every writer in this class checks the
    /// destination length before calling it.
    /// </summary>
    private static void WritePrefix(Span<byte> destination, RelayMessageType type)
    {
        destination[0] = Magic0;
        destination[1] = Magic1;
        destination[2] = Version;
        destination[3] = (byte)type;
    }

    /// <summary>
    /// Fixed 20-byte message: the prefix followed by the 16-byte net Guid. An empty Guid is written
    /// as given, but TryReadVideoPublishWake turns it into a false result.
    /// </summary>
    public static int WriteVideoPublishWake(Span<byte> destination, Guid netId)
    {
        if (destination.Length < 20) return 0;
        WritePrefix(destination, RelayMessageType.VideoPublishWake);
        netId.TryWriteBytes(destination[4..20]);
        return 20;
    }

    /// <summary>
    /// Checks the length and the type byte, and reads the Guid at offset 4. It returns false for
    /// Guid.Empty, even though netId is still set at that point.
    /// </summary>
    public static bool TryReadVideoPublishWake(ReadOnlySpan<byte> source, out Guid netId)
    {
        netId = Guid.Empty;
        if (source.Length < 4 + 16 || source[3] != (byte)RelayMessageType.VideoPublishWake) return false;
        netId = new Guid(source[4..20]);
        return netId != Guid.Empty;
    }

    /// <summary>
    /// Wraps an opaque control message after the prefix and a 4-byte token. An empty message is
    /// refused, and so is any total above 1400 bytes, which limits the message to 1392 bytes.
    /// </summary>
    public static int WriteClientVideoControl(Span<byte> destination, uint token, ReadOnlySpan<byte> controlMessage)
    {
        int total = PrefixBytes + sizeof(uint) + controlMessage.Length;
        if (controlMessage.IsEmpty || total > MaxDatagramBytes || destination.Length < total) return 0;
        WritePrefix(destination, RelayMessageType.VideoControl);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[4..8], token);
        controlMessage.CopyTo(destination[8..]);
        return total;
    }

    /// <summary>
    /// The strict greater-than check needs at least one message byte after the 8-byte header. The
    /// returned span points into source. The result is false when the token is 0, even though both
    /// outputs have been filled by then.
    /// </summary>
    public static bool TryReadClientVideoControl(ReadOnlySpan<byte> source, out uint token, out ReadOnlySpan<byte> controlMessage)
    {
        token = 0;
        controlMessage = default;
        if (source.Length <= PrefixBytes + sizeof(uint) || source[3] != (byte)RelayMessageType.VideoControl) return false;
        token = BinaryPrimitives.ReadUInt32LittleEndian(source[4..8]);
        controlMessage = source[8..];
        return token != 0 && !controlMessage.IsEmpty;
    }

    /// <summary>
    /// The relay form carries no token, so the control bytes start right after the prefix, at
    /// offset 4. The largest message that fits is 1396 bytes.
    /// </summary>
    public static int WriteRelayVideoControl(Span<byte> destination, ReadOnlySpan<byte> controlMessage)
    {
        int total = PrefixBytes + controlMessage.Length;
        if (controlMessage.IsEmpty || total > MaxDatagramBytes || destination.Length < total) return 0;
        WritePrefix(destination, RelayMessageType.VideoControl);
        controlMessage.CopyTo(destination[4..]);
        return total;
    }

    /// <summary>
    /// Returns the bytes after the prefix as a span into source. A bare 4-byte prefix fails the
    /// length check.
    /// </summary>
    public static bool TryReadRelayVideoControl(ReadOnlySpan<byte> source, out ReadOnlySpan<byte> controlMessage)
    {
        controlMessage = default;
        if (source.Length <= PrefixBytes || source[3] != (byte)RelayMessageType.VideoControl) return false;
        controlMessage = source[4..];
        return !controlMessage.IsEmpty;
    }

    /// <summary>
    /// Writes one fragment of a video frame in the client layout: the token, then the net, the
    /// frame and fragment fields, and the payload.
    /// </summary>
    public static int WriteClientVideoFrame(
        Span<byte> destination,
        uint token,
        Guid netId,
        uint frameId,
        ushort fragmentIndex,
        ushort fragmentCount,
        byte flags,
        ushort width,
        ushort height,
        ReadOnlySpan<byte> payload)
    {
        // Fragment fields are checked before anything is written. For example, with fragmentCount
        // 3, index 2 is accepted and index 3 is refused. A count of 0, or a count above 128,
        // returns 0.
        if (payload.Length > VideoFragmentPayloadBytes || fragmentCount == 0 ||
            fragmentCount > MaxVideoFragments || fragmentIndex >= fragmentCount)
            return 0;
        // The header is fixed at 37 bytes, so a 1000-byte payload needs a destination of 1037
        // bytes.
        int total = ClientVideoFrameHeaderBytes + payload.Length;
        if (destination.Length < total) return 0;
        WritePrefix(destination, RelayMessageType.VideoFrame);
        int offset = PrefixBytes;
        BinaryPrimitives.WriteUInt32LittleEndian(destination[offset..], token);
        offset += sizeof(uint);
        netId.TryWriteBytes(destination[offset..]);
        offset += 16;
        BinaryPrimitives.WriteUInt32LittleEndian(destination[offset..], frameId);
        offset += sizeof(uint);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[offset..], fragmentIndex);
        offset += sizeof(ushort);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[offset..], fragmentCount);
        offset += sizeof(ushort);
        destination[offset++] = flags;
        BinaryPrimitives.WriteUInt16LittleEndian(destination[offset..], width);
        offset += sizeof(ushort);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[offset..], height);
        offset += sizeof(ushort);
        payload.CopyTo(destination[offset..]);
        return total;
    }

    /// <summary>
    /// Parses the client video fragment layout. Every out value is reset first, so a false result
    /// leaves them at zero or empty.
    /// </summary>
    public static bool TryReadClientVideoFrame(
        ReadOnlySpan<byte> source,
        out uint token,
        out Guid netId,
        out uint frameId,
        out ushort fragmentIndex,
        out ushort fragmentCount,
        out byte flags,
        out ushort width,
        out ushort height,
        out ReadOnlySpan<byte> payload)
    {
        token = 0;
        netId = Guid.Empty;
        frameId = 0;
        fragmentIndex = 0;
        fragmentCount = 0;
        flags = 0;
        width = 0;
        height = 0;
        payload = default;
        // Only the fixed header length is checked here. The values inside the header are validated
        // after everything has been read, in the final return.
        if (source.Length < ClientVideoFrameHeaderBytes || source[3] != (byte)RelayMessageType.VideoFrame) return false;
        int offset = PrefixBytes;
        token = BinaryPrimitives.ReadUInt32LittleEndian(source[offset..]);
        offset += sizeof(uint);
        netId = new Guid(source[offset..(offset + 16)]);
        offset += 16;
        frameId = BinaryPrimitives.ReadUInt32LittleEndian(source[offset..]);
        offset += sizeof(uint);
        fragmentIndex = BinaryPrimitives.ReadUInt16LittleEndian(source[offset..]);
        offset += sizeof(ushort);
        fragmentCount = BinaryPrimitives.ReadUInt16LittleEndian(source[offset..]);
        offset += sizeof(ushort);
        flags = source[offset++];
        width = BinaryPrimitives.ReadUInt16LittleEndian(source[offset..]);
        offset += sizeof(ushort);
        height = BinaryPrimitives.ReadUInt16LittleEndian(source[offset..]);
        offset += sizeof(ushort);
        // The payload is a span over the rest of source, so it stays valid only as long as the
        // caller's buffer does.
        payload = source[offset..];
        // This repeats the writer's fragment rules and adds a nonzero token and a non-empty net. A
        // datagram failing these rules still leaves its parsed values in the out parameters.
        return token != 0 && netId != Guid.Empty && fragmentCount > 0 && fragmentCount <= MaxVideoFragments &&
            fragmentIndex < fragmentCount && payload.Length <= VideoFragmentPayloadBytes;
    }

    /// <summary>
    /// Writes the relay layout of a video fragment, with the sender Guid in place of the token. It
    /// applies the same fragment checks as WriteClientVideoFrame.
    /// </summary>
    public static int WriteRelayVideoFrame(
        Span<byte> destination,
        Guid senderId,
        Guid netId,
        uint frameId,
        ushort fragmentIndex,
        ushort fragmentCount,
        byte flags,
        ushort width,
        ushort height,
        ReadOnlySpan<byte> payload)
    {
        if (payload.Length > VideoFragmentPayloadBytes || fragmentCount == 0 ||
            fragmentCount > MaxVideoFragments || fragmentIndex >= fragmentCount)
            return 0;
        int total = RelayVideoFrameHeaderBytes + payload.Length;
        if (destination.Length < total) return 0;
        WritePrefix(destination, RelayMessageType.VideoFrame);
        int offset = PrefixBytes;
        senderId.TryWriteBytes(destination[offset..]);
        offset += 16;
        netId.TryWriteBytes(destination[offset..]);
        offset += 16;
        BinaryPrimitives.WriteUInt32LittleEndian(destination[offset..], frameId);
        offset += sizeof(uint);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[offset..], fragmentIndex);
        offset += sizeof(ushort);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[offset..], fragmentCount);
        offset += sizeof(ushort);
        destination[offset++] = flags;
        BinaryPrimitives.WriteUInt16LittleEndian(destination[offset..], width);
        offset += sizeof(ushort);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[offset..], height);
        offset += sizeof(ushort);
        payload.CopyTo(destination[offset..]);
        return total;
    }

    /// <summary>
    /// Parses the relay video layout into one RelayVideoFragment and returns false on any range
    /// violation. On failure fragment stays default, because it is built only after the checks
    /// pass.
    /// </summary>
    public static bool TryReadRelayVideoFrame(ReadOnlySpan<byte> source, out RelayVideoFragment fragment)
    {
        fragment = default;
        if (source.Length < RelayVideoFrameHeaderBytes || source[3] != (byte)RelayMessageType.VideoFrame) return false;
        int offset = PrefixBytes;
        Guid sender = new(source[offset..(offset + 16)]);
        offset += 16;
        Guid netId = new(source[offset..(offset + 16)]);
        offset += 16;
        uint frameId = BinaryPrimitives.ReadUInt32LittleEndian(source[offset..]);
        offset += sizeof(uint);
        ushort fragmentIndex = BinaryPrimitives.ReadUInt16LittleEndian(source[offset..]);
        offset += sizeof(ushort);
        ushort fragmentCount = BinaryPrimitives.ReadUInt16LittleEndian(source[offset..]);
        offset += sizeof(ushort);
        byte flags = source[offset++];
        ushort width = BinaryPrimitives.ReadUInt16LittleEndian(source[offset..]);
        offset += sizeof(ushort);
        ushort height = BinaryPrimitives.ReadUInt16LittleEndian(source[offset..]);
        offset += sizeof(ushort);
        // ToArray gives the fragment its own payload bytes, so the RelayVideoFragment does not
        // refer to source.
        byte[] payload = source[offset..].ToArray();
        // The sender and net must be non-empty, the fragment index must be below a count of 1 to
        // 128, and the payload must be at most 1200 bytes.
        if (sender == Guid.Empty || netId == Guid.Empty || fragmentCount == 0 ||
            fragmentCount > MaxVideoFragments || fragmentIndex >= fragmentCount ||
            payload.Length > VideoFragmentPayloadBytes)
            return false;
        fragment = new RelayVideoFragment(
            sender, netId, frameId, fragmentIndex, fragmentCount, flags, width, height, payload);
        return true;
    }

    /// <summary>
    /// Register layout: prefix, client Guid at 4, room hash at 20, name length at 36, then the
    /// name, a net count byte and 4 bytes per net. For example, a 5-byte name with 2 nets writes 37
    /// + 5 + 1 + 8 = 51 bytes.
    /// </summary>
    public static int WriteRegister(Span<byte> destination, Guid clientId, ReadOnlySpan<byte> roomHash, string name, System.Collections.Generic.IReadOnlyCollection<uint> nets)
    {
        byte[] encodedName = Encoding.UTF8.GetBytes((name ?? "").Trim());
        // The trimmed name is cut to its first 32 bytes, so the 1-byte length field never exceeds
        // MaxNameBytes.
        if (encodedName.Length > MaxNameBytes) encodedName = encodedName[..MaxNameBytes];
        // At most 16 nets are sent, and Take below writes the first ones in the collection's
        // order.
        int netCount = Math.Min(nets.Count, MaxNets);
        int needed = PrefixBytes + 16 + 16 + 1 + encodedName.Length + 1 + netCount * sizeof(uint);
        // The room hash must be exactly 16 bytes, which is the size HashRoom returns. Any other
        // length makes the method return 0.
        if (destination.Length < needed || roomHash.Length != 16) return 0;
        WritePrefix(destination, RelayMessageType.Register);
        clientId.TryWriteBytes(destination[4..20]);
        roomHash.CopyTo(destination[20..36]);
        destination[36] = (byte)encodedName.Length;
        encodedName.CopyTo(destination[37..]);
        int offset = 37 + encodedName.Length;
        destination[offset++] = (byte)netCount;
        foreach (uint net in nets.Take(netCount)) { BinaryPrimitives.WriteUInt32LittleEndian(destination[offset..], net); offset += 4; }
        return offset;
    }

    /// <summary>
    /// Parses Register. This reader checks lengths only; it does not look at the prefix or the type
    /// byte.
    /// </summary>
    public static bool TryReadRegister(ReadOnlySpan<byte> source, out Guid clientId, out ReadOnlySpan<byte> roomHash, out string name, out List<uint> nets)
    {
        clientId = Guid.Empty; roomHash = default; name = ""; nets = new();
        // 37 bytes cover the prefix, the client id, the room hash and the name length byte.
        if (source.Length < 37) return false;
        clientId = new Guid(source[4..20]);
        // roomHash is a span into source rather than a copy.
        roomHash = source[20..36];
        byte nameLength = source[36];
        // A name over 32 bytes is rejected, and the buffer must also hold the name plus the net
        // count byte after it.
        if (nameLength > MaxNameBytes || source.Length < 37 + nameLength + 1) return false;
        name = nameLength == 0 ? "" : Encoding.UTF8.GetString(source[37..(37 + nameLength)]);
        int offset = 37 + nameLength;
        byte netCount = source[offset++];
        // A net count above 16, or fewer than 4 bytes per net left in the buffer, fails. The nets
        // list may already be created by then, but it is still empty.
        if (netCount > MaxNets || source.Length < offset + netCount * 4) return false;
        for (int i = 0; i < netCount; i++) { nets.Add(BinaryPrimitives.ReadUInt32LittleEndian(source[offset..])); offset += 4; }
        return true;
    }

    /// <summary>
    /// Builds the 32-byte login proof. The key is the SHA-256 of the password with a fixed label
    /// prepended. HMAC-SHA256 with that key is then computed over the nonce, the client Guid and
    /// the little-endian token, so the proof is tied to one nonce, client and session token.
    /// </summary>
    public static byte[] ComputeAdminProof(string password, ReadOnlySpan<byte> nonce, Guid clientId, uint token)
    {
        byte[] passwordHash = SHA256.HashData(Encoding.UTF8.GetBytes("dornetia-admin:" + password));
        // The transcript is nonce length + 20 bytes. With the 16-byte nonce from RegisterAck that
        // is 36 bytes, laid out as nonce, Guid, token.
        Span<byte> transcript = stackalloc byte[nonce.Length + 16 + sizeof(uint)];
        nonce.CopyTo(transcript);
        clientId.TryWriteBytes(transcript[nonce.Length..]);
        BinaryPrimitives.WriteUInt32LittleEndian(transcript[(nonce.Length + 16)..], token);
        return HMACSHA256.HashData(passwordHash, transcript);
    }

    /// <summary>
    /// RegisterAck is 10 bytes: prefix, token at 4 and heartbeat interval at 8. The admin nonce is
    /// appended only when exactly 16 bytes are passed, which makes 26. A nonce of any other length
    /// is left out without an error.
    /// </summary>
    public static int WriteRegisterAck(Span<byte> destination, uint token, ushort heartbeatMs, ReadOnlySpan<byte> adminNonce = default)
    {
        bool withNonce = adminNonce.Length == AdminNonceBytes;
        int needed = withNonce ? 10 + AdminNonceBytes : 10;
        if (destination.Length < needed) return 0;
        WritePrefix(destination, RelayMessageType.RegisterAck);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[4..], token);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[8..], heartbeatMs);
        if (withNonce) adminNonce.CopyTo(destination[10..]);
        return needed;
    }

    /// <summary>
    /// This reader does not check the type byte. Any trailing 16 bytes after the heartbeat field
    /// are taken as the admin nonce, and when they are missing adminNonce stays empty.
    /// </summary>
    public static bool TryReadRegisterAck(ReadOnlySpan<byte> source, out uint token, out ushort heartbeatMs, out byte[] adminNonce)
    {
        token = 0; heartbeatMs = 0; adminNonce = Array.Empty<byte>();
        if (source.Length < 10) return false;
        token = BinaryPrimitives.ReadUInt32LittleEndian(source[4..]);
        heartbeatMs = BinaryPrimitives.ReadUInt16LittleEndian(source[8..]);
        if (source.Length >= 10 + AdminNonceBytes) adminNonce = source[10..(10 + AdminNonceBytes)].ToArray();
        return true;
    }

    /// <summary>
    /// A 5-byte message whose last byte is the reject reason.
    /// </summary>
    public static int WriteRegisterReject(Span<byte> destination, RelayRejectReason reason)
    {
        if (destination.Length < 5) return 0;
        WritePrefix(destination, RelayMessageType.RegisterReject);
        destination[4] = (byte)reason;
        return 5;
    }

    /// <summary>
    /// Malformed is the fallback reason when the message is too short. Any byte value is cast to
    /// RelayRejectReason without a range check.
    /// </summary>
    public static bool TryReadRegisterReject(ReadOnlySpan<byte> source, out RelayRejectReason reason)
    {
        reason = RelayRejectReason.Malformed;
        if (source.Length < 5) return false;
        reason = (RelayRejectReason)source[4];
        return true;
    }

    /// <summary>
    /// Shared 8-byte layout for messages that carry only a session token. The caller picks the
    /// type, and TryReadTokenMessage must be given the same type to accept the message.
    /// </summary>
    public static int WriteTokenMessage(Span<byte> destination, RelayMessageType type, uint token)
    {
        if (destination.Length < 8) return 0;
        WritePrefix(destination, type);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[4..], token);
        return 8;
    }

    public static bool TryReadTokenMessage(ReadOnlySpan<byte> source, RelayMessageType expected, out uint token)
    {
        token = 0;
        if (source.Length < 8 || source[3] != (byte)expected) return false;
        token = BinaryPrimitives.ReadUInt32LittleEndian(source[4..]);
        return true;
    }

    /// <summary>
    /// UpdateNets layout: token at 4, count at 8, nets from 9. At most 16 nets are written, so 3
    /// nets give 9 + 12 = 21 bytes.
    /// </summary>
    public static int WriteUpdateNets(Span<byte> destination, uint token, System.Collections.Generic.IReadOnlyCollection<uint> nets)
    {
        int netCount = Math.Min(nets.Count, MaxNets);
        int needed = PrefixBytes + 4 + 1 + netCount * 4;
        if (destination.Length < needed) return 0;
        WritePrefix(destination, RelayMessageType.UpdateNets);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[4..], token);
        destination[8] = (byte)netCount;
        int offset = 9;
        foreach (uint net in nets.Take(netCount)) { BinaryPrimitives.WriteUInt32LittleEndian(destination[offset..], net); offset += 4; }
        return offset;
    }

    /// <summary>
    /// Checks the type, then the count against MaxNets and against the bytes that are really
    /// present, before reading any net id.
    /// </summary>
    public static bool TryReadUpdateNets(ReadOnlySpan<byte> source, out uint token, out List<uint> nets)
    {
        token = 0; nets = new();
        if (source.Length < 9 || source[3] != (byte)RelayMessageType.UpdateNets) return false;
        token = BinaryPrimitives.ReadUInt32LittleEndian(source[4..]);
        byte count = source[8];
        if (count > MaxNets || source.Length < 9 + count * 4) return false;
        int offset = 9;
        for (int i = 0; i < count; i++) { nets.Add(BinaryPrimitives.ReadUInt32LittleEndian(source[offset..])); offset += 4; }
        return true;
    }

    /// <summary>
    /// PeerInfo has the same name and net rules as Register, minus the room hash. The Guid is at 4,
    /// the name length at 20 and the name from 21.
    /// </summary>
    public static int WritePeerInfo(Span<byte> destination, Guid clientId, string name, System.Collections.Generic.IReadOnlyCollection<uint> nets)
    {
        byte[] encodedName = Encoding.UTF8.GetBytes((name ?? "").Trim());
        if (encodedName.Length > MaxNameBytes) encodedName = encodedName[..MaxNameBytes];
        int netCount = Math.Min(nets.Count, MaxNets);
        int needed = PrefixBytes + 16 + 1 + encodedName.Length + 1 + netCount * 4;
        if (destination.Length < needed) return 0;
        WritePrefix(destination, RelayMessageType.PeerInfo);
        clientId.TryWriteBytes(destination[4..20]);
        destination[20] = (byte)encodedName.Length;
        encodedName.CopyTo(destination[21..]);
        int offset = 21 + encodedName.Length;
        destination[offset++] = (byte)netCount;
        foreach (uint net in nets.Take(netCount)) { BinaryPrimitives.WriteUInt32LittleEndian(destination[offset..], net); offset += 4; }
        return offset;
    }

    /// <summary>
    /// Parses PeerInfo with the same cut-offs the writer uses. This reader does not check the type
    /// byte.
    /// </summary>
    public static bool TryReadPeerInfo(ReadOnlySpan<byte> source, out Guid clientId, out string name, out List<uint> nets)
    {
        clientId = Guid.Empty; name = ""; nets = new();
        if (source.Length < 21) return false;
        clientId = new Guid(source[4..20]);
        byte nameLength = source[20];
        if (nameLength > MaxNameBytes || source.Length < 21 + nameLength + 1) return false;
        name = nameLength == 0 ? "" : Encoding.UTF8.GetString(source[21..(21 + nameLength)]);
        int offset = 21 + nameLength;
        byte count = source[offset++];
        if (count > MaxNets || source.Length < offset + count * 4) return false;
        for (int i = 0; i < count; i++) { nets.Add(BinaryPrimitives.ReadUInt32LittleEndian(source[offset..])); offset += 4; }
        return true;
    }

    /// <summary>
    /// Fixed 20-byte message holding one client Guid.
    /// </summary>
    public static int WritePeerLeft(Span<byte> destination, Guid clientId)
    {
        if (destination.Length < 20) return 0;
        WritePrefix(destination, RelayMessageType.PeerLeft);
        clientId.TryWriteBytes(destination[4..20]);
        return 20;
    }

    /// <summary>
    /// Reads the Guid at offset 4 without checking the type byte. An empty Guid is returned with
    /// true.
    /// </summary>
    public static bool TryReadPeerLeft(ReadOnlySpan<byte> source, out Guid clientId)
    {
        clientId = Guid.Empty;
        if (source.Length < 20) return false;
        clientId = new Guid(source[4..20]);
        return true;
    }

    /// <summary>
    /// Sends the password as UTF-8 text with a 1-byte length, cut to its first 64 bytes. The layout
    /// is token at 4, length at 8 and text from 9.
    /// </summary>
    public static int WriteAdminLogin(Span<byte> destination, uint token, string password)
    {
        byte[] passwordBytes = Encoding.UTF8.GetBytes(password ?? "");
        if (passwordBytes.Length > MaxAdminPasswordBytes) passwordBytes = passwordBytes[..MaxAdminPasswordBytes];
        int needed = PrefixBytes + 4 + 1 + passwordBytes.Length;
        if (destination.Length < needed) return 0;
        WritePrefix(destination, RelayMessageType.AdminLogin);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[4..], token);
        destination[8] = (byte)passwordBytes.Length;
        passwordBytes.CopyTo(destination[9..]);
        return needed;
    }

    /// <summary>
    /// Rejects a declared length above 64 bytes, or one the buffer does not hold. The token is read
    /// only after those checks pass.
    /// </summary>
    public static bool TryReadAdminLogin(ReadOnlySpan<byte> source, out uint token, out string password)
    {
        token = 0; password = "";
        if (source.Length < 9 || source[3] != (byte)RelayMessageType.AdminLogin) return false;
        byte length = source[8];
        if (length > MaxAdminPasswordBytes || source.Length < 9 + length) return false;
        token = BinaryPrimitives.ReadUInt32LittleEndian(source[4..]);
        password = Encoding.UTF8.GetString(source[9..(9 + length)]);
        return true;
    }

    /// <summary>
    /// Fixed 25-byte layout shared with the other directory toggles: prefix, token at 4, target
    /// Guid at 8 and a 0/1 flag at 24.
    /// </summary>
    public static int WriteDirectorySetOfficer(Span<byte> destination, uint token, Guid targetClientId, bool isOfficer)
    {
        if (destination.Length < 25) return 0;
        WritePrefix(destination, RelayMessageType.DirectorySetOfficer);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, 4), token);
        targetClientId.TryWriteBytes(destination.Slice(8, 16));
        destination[24] = isOfficer ? (byte)1 : (byte)0;
        return 25;
    }

    /// <summary>
    /// Any nonzero flag byte reads as true.
    /// </summary>
    public static bool TryReadDirectorySetOfficer(ReadOnlySpan<byte> source, out uint token, out Guid targetClientId, out bool isOfficer)
    {
        token = 0;
        targetClientId = Guid.Empty;
        isOfficer = false;
        if (source.Length < 25 || source[3] != (byte)RelayMessageType.DirectorySetOfficer) return false;
        token = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(4, 4));
        targetClientId = new Guid(source.Slice(8, 16));
        isOfficer = source[24] != 0;
        return true;
    }

    /// <summary>
    /// The proof must be exactly AdminProofBytes, the 32-byte size of a ComputeAdminProof result.
    /// The message is a fixed 40 bytes.
    /// </summary>
    public static int WriteAdminLoginProof(Span<byte> destination, uint token, ReadOnlySpan<byte> proof)
    {
        if (proof.Length != AdminProofBytes || destination.Length < PrefixBytes + 4 + AdminProofBytes) return 0;
        WritePrefix(destination, RelayMessageType.AdminLoginProof);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[4..], token);
        proof.CopyTo(destination[8..]);
        return 8 + AdminProofBytes;
    }

    /// <summary>
    /// Copies the 32 proof bytes out of source. Bytes after the proof are ignored.
    /// </summary>
    public static bool TryReadAdminLoginProof(ReadOnlySpan<byte> source, out uint token, out byte[] proof)
    {
        token = 0; proof = Array.Empty<byte>();
        if (source.Length < 8 + AdminProofBytes || source[3] != (byte)RelayMessageType.AdminLoginProof) return false;
        token = BinaryPrimitives.ReadUInt32LittleEndian(source[4..]);
        proof = source[8..(8 + AdminProofBytes)].ToArray();
        return true;
    }

    /// <summary>
    /// Five bytes carrying a status from AdminDenied, AdminOk or AdminDisabled. A fresh 16-byte
    /// nonce is appended only when exactly that many bytes are passed.
    /// </summary>
    public static int WriteAdminLoginResult(Span<byte> destination, byte status, ReadOnlySpan<byte> nextNonce = default)
    {
        bool withNonce = nextNonce.Length == AdminNonceBytes;
        int needed = withNonce ? 5 + AdminNonceBytes : 5;
        if (destination.Length < needed) return 0;
        WritePrefix(destination, RelayMessageType.AdminLoginResult);
        destination[4] = status;
        if (withNonce) nextNonce.CopyTo(destination[5..]);
        return needed;
    }

    /// <summary>
    /// When the message holds 16 bytes after the status, they become nextNonce; otherwise nextNonce
    /// stays empty.
    /// </summary>
    public static bool TryReadAdminLoginResult(ReadOnlySpan<byte> source, out byte status, out byte[] nextNonce)
    {
        status = AdminDenied;
        nextNonce = Array.Empty<byte>();
        if (source.Length < 5 || source[3] != (byte)RelayMessageType.AdminLoginResult) return false;
        status = source[4];
        if (source.Length >= 5 + AdminNonceBytes) nextNonce = source[5..(5 + AdminNonceBytes)].ToArray();
        return true;
    }

    /// <summary>
    /// Client telemetry is the prefix, the token and an opaque payload of up to 512 bytes, so at
    /// most 524 bytes in all.
    /// </summary>
    public static int WriteClientTelemetry(Span<byte> destination, uint token, ReadOnlySpan<byte> payload)
    {
        if (payload.Length > MaxPayloadBytes) return 0;
        int needed = PrefixBytes + 4 + payload.Length;
        if (destination.Length < needed) return 0;
        WritePrefix(destination, RelayMessageType.Telemetry);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[4..], token);
        payload.CopyTo(destination[8..]);
        return needed;
    }

    /// <summary>
    /// The payload is everything after offset 8, as a span into source. A payload longer than 512
    /// bytes gives false, though both outputs are already set.
    /// </summary>
    public static bool TryReadClientTelemetry(ReadOnlySpan<byte> source, out uint token, out ReadOnlySpan<byte> payload)
    {
        token = 0;
        payload = default;
        if (source.Length < PrefixBytes + 4 || source[3] != (byte)RelayMessageType.Telemetry) return false;
        token = BinaryPrimitives.ReadUInt32LittleEndian(source[4..]);
        payload = source[8..];
        return payload.Length <= MaxPayloadBytes;
    }

    /// <summary>
    /// The relay form puts the 16-byte sender Guid in place of the token, so the payload starts at
    /// 20 and the message is at most 532 bytes.
    /// </summary>
    public static int WriteRelayTelemetry(Span<byte> destination, Guid senderId, ReadOnlySpan<byte> payload)
    {
        if (payload.Length > MaxPayloadBytes) return 0;
        int needed = PrefixBytes + 16 + payload.Length;
        if (destination.Length < needed) return 0;
        WritePrefix(destination, RelayMessageType.Telemetry);
        senderId.TryWriteBytes(destination[4..20]);
        payload.CopyTo(destination[20..]);
        return needed;
    }

    /// <summary>
    /// Same rules as the client reader, but the payload starts after the 16-byte sender id.
    /// </summary>
    public static bool TryReadRelayTelemetry(ReadOnlySpan<byte> source, out Guid senderId, out ReadOnlySpan<byte> payload)
    {
        senderId = Guid.Empty;
        payload = default;
        if (source.Length < PrefixBytes + 16 || source[3] != (byte)RelayMessageType.Telemetry) return false;
        senderId = new Guid(source[4..20]);
        payload = source[20..];
        return payload.Length <= MaxPayloadBytes;
    }

    /// <summary>
    /// Writes up to 32 entries of 22 bytes after a 7-byte header of chunk index, chunk count and
    /// entry count. Entries past 32 are dropped. A chunk count of 0, or an index at or above the
    /// count, returns 0.
    /// </summary>
    public static int WriteTelemetryBatch(Span<byte> destination, byte chunkIndex, byte chunkCount, ReadOnlySpan<RelayTelemetryEntry> entries)
    {
        int count = Math.Min(entries.Length, MaxTelemetryBatchEntries);
        int needed = PrefixBytes + 2 + 1 + count * TelemetryEntryBytes;
        if (destination.Length < needed || chunkCount == 0 || chunkIndex >= chunkCount) return 0;
        WritePrefix(destination, RelayMessageType.TelemetryBatch);
        destination[4] = chunkIndex;
        destination[5] = chunkCount;
        destination[6] = (byte)count;
        int offset = 7;
        for (int i = 0; i < count; i++)
        {
            RelayTelemetryEntry e = entries[i];
            e.ClientId.TryWriteBytes(destination[offset..]);
            offset += 16;
            // Packs the flags byte: bit 0 means vitals are present and bit 1 means ship status is
            // present. Bits 2 to 3 hold the low two bits of the fallback life state, and bits 4 to
            // 5 hold those of the fallback ship state. For example, vitals only with life state 2
            // gives 1 | 8 = 9.
            byte flags = (byte)((e.HasVitals ? 1 : 0) |
                (e.HasShipStatus ? 2 : 0) |
                ((e.FallbackLifeState & 3) << 2) |
                ((e.FallbackShipState & 3) << 4));
            destination[offset++] = flags;
            // The heart rate is clamped to 0..65535, and 0 stands for no reading. A true reading
            // of 0 therefore comes back as null.
            int heart = e.HasVitals && e.HeartRate.HasValue ? Math.Clamp(e.HeartRate.Value, 0, 65535) : 0;
            BinaryPrimitives.WriteUInt16LittleEndian(destination[offset..], (ushort)heart);
            offset += 2;
            // Percentages are clamped to 0..100, and 255 marks a missing value. Health depends on
            // HasVitals, while shield and hull depend on HasShipStatus.
            destination[offset++] = e.HasVitals && e.HealthPercent.HasValue ? (byte)Math.Clamp(e.HealthPercent.Value, 0, 100) : (byte)255;
            destination[offset++] = e.HasShipStatus && e.ShieldPercent.HasValue ? (byte)Math.Clamp(e.ShieldPercent.Value, 0, 100) : (byte)255;
            destination[offset++] = e.HasShipStatus && e.HullPercent.HasValue ? (byte)Math.Clamp(e.HullPercent.Value, 0, 100) : (byte)255;
        }
        return offset;
    }

    /// <summary>
    /// Parses a telemetry batch, checking that the declared entry count fits in the buffer before
    /// allocating the entries array.
    /// </summary>
    public static bool TryReadTelemetryBatch(ReadOnlySpan<byte> source, out byte chunkIndex, out byte chunkCount, out RelayTelemetryEntry[] entries)
    {
        chunkIndex = 0; chunkCount = 0; entries = Array.Empty<RelayTelemetryEntry>();
        if (source.Length < 7 || source[3] != (byte)RelayMessageType.TelemetryBatch) return false;
        chunkIndex = source[4];
        chunkCount = source[5];
        byte count = source[6];
        if (chunkCount == 0 || chunkIndex >= chunkCount || count > MaxTelemetryBatchEntries ||
            source.Length < 7 + count * TelemetryEntryBytes)
            return false;
        entries = new RelayTelemetryEntry[count];
        int offset = 7;
        for (int i = 0; i < count; i++)
        {
            Guid id = new(source[offset..(offset + 16)]);
            offset += 16;
            byte flags = source[offset++];
            bool hasVitals = (flags & 1) != 0;
            bool hasShip = (flags & 2) != 0;
            byte life = (byte)((flags >> 2) & 3);
            byte ship = (byte)((flags >> 4) & 3);
            ushort heart = BinaryPrimitives.ReadUInt16LittleEndian(source[offset..]);
            offset += 2;
            byte health = source[offset++];
            byte shield = source[offset++];
            byte hull = source[offset++];
            // Undoes the writer's sentinels. A heart rate of 0 and percentages of 255 become null,
            // and every value becomes null when its presence flag is clear, whatever byte was
            // sent.
            entries[i] = new RelayTelemetryEntry(
                id,
                hasVitals,
                hasVitals && heart > 0 ? heart : null,
                hasVitals && health != 255 ? health : null,
                hasShip,
                hasShip && shield != 255 ? shield : null,
                hasShip && hull != 255 ? hull : null,
                life,
                ship);
        }
        return true;
    }

    /// <summary>
    /// Writes a TelemetryIdentity in tiers: the base tier, then SC text, then context, then flight,
    /// then quantum. A tier is written only when it or a later tier has data, so the message stops
    /// after the last tier that carries something.
    /// </summary>
    public static int WriteTelemetryIdentity(
        Span<byte> destination,
        Guid clientId,
        string? ship,
        string? role,
        string? scHandle = null,
        string? scGeid = null,
        string? scVehicleId = null,
        string? location = null,
        string? qtDestination = null,
        byte contextFlags = 0,
        uint shardHash = 0,
        byte flightFlags = 0,
        byte qtFuelPercent = 255,
        byte h2FuelPercent = 255,
        byte qtProgressPct = 255,
        ushort qtEtaSeconds = 0,
        byte threatFlags = 0)
    {
        byte[] shipBytes = EncodeTelemetryText(ship);
        byte[] roleBytes = EncodeTelemetryText(role);
        byte[] scHandleBytes = EncodeTelemetryText(scHandle);
        byte[] scGeidBytes = EncodeTelemetryText(scGeid);
        byte[] scVehicleIdBytes = EncodeTelemetryText(scVehicleId);
        byte[] locationBytes = EncodeTelemetryText(location);
        byte[] qtDestinationBytes = EncodeTelemetryText(qtDestination);
        // The tiers build on each other. hasQuantum implies hasFlight, which implies hasContext,
        // which implies hasSc, because each later tier sits at a fixed place after the earlier
        // ones. Values at their defaults (0, or 255 for the percent bytes) count as no data.
        bool hasQuantum = qtProgressPct != 0xFF || qtEtaSeconds != 0 || threatFlags != 0;
        bool hasFlight = flightFlags != 0 || qtFuelPercent != 0xFF || h2FuelPercent != 0xFF || qtProgressPct != 0xFF || qtEtaSeconds != 0 || threatFlags != 0;
        bool hasContext = contextFlags != 0 || locationBytes.Length > 0 || qtDestinationBytes.Length > 0 || shardHash != 0 || hasFlight;
        bool hasSc = hasContext || scHandleBytes.Length > 0 || scGeidBytes.Length > 0 || scVehicleIdBytes.Length > 0;
        // Example: a 5-byte ship and an empty role with nothing else give 4 + 16 + 1 + 5 + 1 = 27
        // bytes. Setting only shardHash adds three empty SC lengths and the 7-byte context tier,
        // for 37 bytes.
        int needed = PrefixBytes + 16 + 1 + shipBytes.Length + 1 + roleBytes.Length;
        if (hasSc) needed += 1 + scHandleBytes.Length + 1 + scGeidBytes.Length + 1 + scVehicleIdBytes.Length;
        if (hasContext)
        {
            needed += 1 + 1 + locationBytes.Length + 1 + qtDestinationBytes.Length + 4;
            if (hasFlight) needed += 1 + 1 + 1 + (hasQuantum ? 4 : 0);
        }
        // The whole size is checked up front, so nothing is written when the buffer is too small.
        if (destination.Length < needed) return 0;

        WritePrefix(destination, RelayMessageType.TelemetryIdentity);
        clientId.TryWriteBytes(destination[4..20]);
        destination[20] = (byte)shipBytes.Length;
        shipBytes.CopyTo(destination[21..]);
        int offset = 21 + shipBytes.Length;
        destination[offset++] = (byte)roleBytes.Length;
        roleBytes.CopyTo(destination[offset..]);
        offset += roleBytes.Length;
        if (hasSc)
        {
            destination[offset++] = (byte)scHandleBytes.Length;
            scHandleBytes.CopyTo(destination[offset..]);
            offset += scHandleBytes.Length;
            destination[offset++] = (byte)scGeidBytes.Length;
            scGeidBytes.CopyTo(destination[offset..]);
            offset += scGeidBytes.Length;
            destination[offset++] = (byte)scVehicleIdBytes.Length;
            scVehicleIdBytes.CopyTo(destination[offset..]);
            offset += scVehicleIdBytes.Length;
        }
        if (hasContext)
        {
            destination[offset++] = contextFlags;
            destination[offset++] = (byte)locationBytes.Length;
            locationBytes.CopyTo(destination[offset..]);
            offset += locationBytes.Length;
            destination[offset++] = (byte)qtDestinationBytes.Length;
            qtDestinationBytes.CopyTo(destination[offset..]);
            offset += qtDestinationBytes.Length;
            BinaryPrimitives.WriteUInt32LittleEndian(destination[offset..], shardHash);
            offset += 4;
            if (hasFlight)
            {
                destination[offset++] = flightFlags;
                destination[offset++] = qtFuelPercent;
                destination[offset++] = h2FuelPercent;
                if (hasQuantum)
                {
                    destination[offset++] = qtProgressPct;
                    BinaryPrimitives.WriteUInt16LittleEndian(destination[offset..], qtEtaSeconds);
                    offset += 2;
                    destination[offset++] = threatFlags;
                }
            }
        }
        return offset;
    }

    /// <summary>
    /// Reads the tiers in order and stops at the first one the buffer does not hold. Fields that
    /// were not read keep their defaults, which are null text, 0, or 255 for the fuel and progress
    /// bytes.
    /// </summary>
    public static bool TryReadTelemetryIdentity(
        ReadOnlySpan<byte> source,
        out Guid clientId,
        out string? ship,
        out string? role,
        out string? scHandle,
        out string? scGeid,
        out string? scVehicleId,
        out string? location,
        out string? qtDestination,
        out byte contextFlags,
        out uint shardHash,
        out byte flightFlags,
        out byte qtFuelPercent,
        out byte h2FuelPercent,
        out byte qtProgressPct,
        out ushort qtEtaSeconds,
        out byte threatFlags)
    {
        clientId = Guid.Empty;
        ship = null;
        role = null;
        scHandle = scGeid = scVehicleId = location = qtDestination = null;
        contextFlags = 0;
        shardHash = 0;
        flightFlags = 0;
        qtFuelPercent = 0xFF;
        h2FuelPercent = 0xFF;
        qtProgressPct = 0xFF;
        qtEtaSeconds = 0;
        threatFlags = 0;
        if (source.Length < TelemetryEntryBytes || source[3] != (byte)RelayMessageType.TelemetryIdentity) return false;
        clientId = new Guid(source[4..20]);
        byte shipLength = source[20];
        // The ship and role must each be at most 32 bytes, and both must fit; otherwise the whole
        // message is rejected. Only the base tier is required.
        if (shipLength > MaxTelemetryTextBytes || source.Length < 21 + shipLength + 1) return false;
        int offset = 21 + shipLength;
        byte roleLength = source[offset++];
        if (roleLength > MaxTelemetryTextBytes || source.Length < offset + roleLength) return false;
        ship = DecodeTelemetryText(source[21..(21 + shipLength)]);
        role = DecodeTelemetryText(source[offset..(offset + roleLength)]);
        offset += roleLength;
        // The SC tier is read only when at least two more bytes remain, meaning a length byte and
        // one more.
        if (source.Length >= offset + 2)
        {
            byte scHandleLength = source[offset++];
            // From this point, a bad or truncated length still returns true. The tiers read so far
            // are kept and the rest stay at their defaults.
            if (scHandleLength > MaxTelemetryTextBytes || source.Length < offset + scHandleLength + 1) return true;
            scHandle = DecodeTextOrNull(source.Slice(offset, scHandleLength));
            offset += scHandleLength;
            byte scGeidLength = source[offset++];
            if (scGeidLength > MaxTelemetryTextBytes || source.Length < offset + scGeidLength) return true;
            scGeid = DecodeTextOrNull(source.Slice(offset, scGeidLength));
            offset += scGeidLength;
            if (source.Length >= offset + 1)
            {
                byte scVehicleIdLength = source[offset++];
                if (scVehicleIdLength > MaxTelemetryTextBytes || source.Length < offset + scVehicleIdLength) return true;
                scVehicleId = DecodeTextOrNull(source.Slice(offset, scVehicleIdLength));
                offset += scVehicleIdLength;
                // The context tier needs at least three bytes: the flags, the location length and
                // the destination length.
                if (source.Length >= offset + 3)
                {
                    contextFlags = source[offset++];
                    byte locationLength = source[offset++];
                    if (locationLength > MaxTelemetryTextBytes || source.Length < offset + locationLength + 1) return true;
                    location = DecodeTextOrNull(source.Slice(offset, locationLength));
                    offset += locationLength;
                    byte destinationLength = source[offset++];
                    if (destinationLength > MaxTelemetryTextBytes || source.Length < offset + destinationLength) return true;
                    qtDestination = DecodeTextOrNull(source.Slice(offset, destinationLength));
                    offset += destinationLength;
                    // shardHash, then the three flight bytes, then the four quantum bytes
                    // (progress, 2-byte ETA, threat flags) are each read only if their full width
                    // is present.
                    if (source.Length >= offset + 4)
                    {
                        shardHash = BinaryPrimitives.ReadUInt32LittleEndian(source[offset..]);
                        offset += 4;
                        if (source.Length >= offset + 3)
                        {
                            flightFlags = source[offset++];
                            qtFuelPercent = source[offset++];
                            h2FuelPercent = source[offset++];
                            if (source.Length >= offset + 4)
                            {
                                qtProgressPct = source[offset++];
                                qtEtaSeconds = BinaryPrimitives.ReadUInt16LittleEndian(source[offset..]);
                                offset += 2;
                                threatFlags = source[offset++];
                            }
                        }
                    }
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Same decoding as DecodeTelemetryText, used for the optional identity fields.
    /// </summary>
    private static string? DecodeTextOrNull(ReadOnlySpan<byte> bytes) => DecodeTelemetryText(bytes);

    //   offset | size | field
    //    0..3  |  4   | prefix (Magic0 Magic1 Version 0x1D)
    //    4     |  1   | clients (clamped 0..255)
    //    5     |  1   | activeSpeakers
    //    6     |  2   | voiceInPerSec (clamped 0..65535)
    //    8     |  2   | voiceOutPerSec
    //   10     |  2   | telemetryInPerSec
    //   12     |  2   | telemetryOutPerSec
    //   14     |  2   | kbpsOut
    //   16     |  4   | dropped
    //   20     |  4   | sendErrors
    //   24     |  4   | uptimeSeconds
    //      total = 28 bytes
    public static int WriteRelayHealth(Span<byte> destination, RelayHealthInfo health)
    {
        // 28 bytes, following the layout table above. Counters are clamped into their field widths
        // rather than wrapped, so a voice rate of 70000 is sent as 65535 and a negative value as
        // 0. The doubles are cut to whole numbers by the cast.
        const int total = PrefixBytes + 1 + 1 + 2 + 2 + 2 + 2 + 2 + 4 + 4 + 4;
        if (destination.Length < total) return 0;

        WritePrefix(destination, RelayMessageType.RelayHealth);
        destination[4] = (byte)Math.Clamp(health.Clients, 0, 255);
        destination[5] = (byte)Math.Clamp(health.ActiveSpeakers, 0, 255);
        int offset = 6;
        BinaryPrimitives.WriteUInt16LittleEndian(destination[offset..], (ushort)Math.Clamp(health.VoiceInPerSec,     0d, ushort.MaxValue)); offset += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(destination[offset..], (ushort)Math.Clamp(health.VoiceOutPerSec,    0d, ushort.MaxValue)); offset += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(destination[offset..], (ushort)Math.Clamp(health.TelemetryInPerSec, 0d, ushort.MaxValue)); offset += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(destination[offset..], (ushort)Math.Clamp(health.TelemetryOutPerSec,0d, ushort.MaxValue)); offset += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(destination[offset..], (ushort)Math.Clamp(health.KbpsOut,            0d, ushort.MaxValue)); offset += 2;
        BinaryPrimitives.WriteUInt32LittleEndian(destination[offset..], (uint)Math.Clamp(health.Dropped,    0L, uint.MaxValue)); offset += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(destination[offset..], (uint)Math.Clamp(health.SendErrors, 0L, uint.MaxValue)); offset += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(destination[offset..], (uint)Math.Clamp(health.UptimeSeconds, 0d, uint.MaxValue)); offset += 4;
        return offset;
    }

    /// <summary>
    /// Reads the fixed 28-byte layout back into RelayHealthInfo. On failure it returns
    /// RelayHealthInfo.Empty.
    /// </summary>
    public static bool TryReadRelayHealth(ReadOnlySpan<byte> source, out RelayHealthInfo health)
    {
        health = RelayHealthInfo.Empty;
        const int total = PrefixBytes + 1 + 1 + 2 + 2 + 2 + 2 + 2 + 4 + 4 + 4;
        if (source.Length < total || source[3] != (byte)RelayMessageType.RelayHealth) return false;
        int offset = PrefixBytes;
        byte clients = source[offset++];
        byte speakers = source[offset++];
        ushort vIn  = BinaryPrimitives.ReadUInt16LittleEndian(source[offset..]); offset += 2;
        ushort vOut = BinaryPrimitives.ReadUInt16LittleEndian(source[offset..]); offset += 2;
        ushort tIn  = BinaryPrimitives.ReadUInt16LittleEndian(source[offset..]); offset += 2;
        ushort tOut = BinaryPrimitives.ReadUInt16LittleEndian(source[offset..]); offset += 2;
        ushort kbps = BinaryPrimitives.ReadUInt16LittleEndian(source[offset..]); offset += 2;
        uint dropped     = BinaryPrimitives.ReadUInt32LittleEndian(source[offset..]); offset += 4;
        uint sendErrors  = BinaryPrimitives.ReadUInt32LittleEndian(source[offset..]); offset += 4;
        uint uptime      = BinaryPrimitives.ReadUInt32LittleEndian(source[offset..]);
        health = new RelayHealthInfo(clients, speakers, vIn, vOut, tIn, tOut, kbps, dropped, sendErrors, uptime);
        return true;
    }

    /// <summary>
    /// Trims the text and returns an empty array for null or blank input. Text longer than 32 bytes
    /// is cut at 32, and the cut then steps back while the byte just before it has the top bits 10,
    /// which marks a UTF-8 continuation byte.
    /// </summary>
    private static byte[] EncodeTelemetryText(string? text)
    {
        string trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0) return Array.Empty<byte>();
        byte[] encoded = Encoding.UTF8.GetBytes(trimmed);
        if (encoded.Length <= MaxTelemetryTextBytes) return encoded;
        int cut = MaxTelemetryTextBytes;
        while (cut > 0 && (encoded[cut - 1] & 0xC0) == 0x80) cut--;
        return encoded[..cut];
    }

    /// <summary>
    /// Turns empty or all-whitespace text into null. Several readers then apply ?? "" to get an
    /// empty string instead.
    /// </summary>
    private static string? DecodeTelemetryText(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length == 0) return null;
        string text = Encoding.UTF8.GetString(bytes).Trim();
        return text.Length == 0 ? null : text;
    }

    /// <summary>
    /// Client voice uses a 23-byte header: token at 4, net id at 8, sequence at 12, timestamp at
    /// 16, flags at 20 and payload length at 21. For example, a 100-byte payload makes 123 bytes.
    /// </summary>
    public static int WriteClientVoice(Span<byte> destination, uint token, uint netId, uint sequence, uint timestamp, byte flags, ReadOnlySpan<byte> payload)
    {
        if (payload.Length > MaxPayloadBytes) return 0;
        int needed = PrefixBytes + 4 + 4 + 4 + 4 + 1 + 2 + payload.Length;
        if (destination.Length < needed) return 0;
        WritePrefix(destination, RelayMessageType.Voice);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[4..], token);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[8..], netId);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[12..], sequence);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[16..], timestamp);
        destination[20] = flags;
        // The explicit 2-byte length lets the reader ignore any bytes past the payload, unlike the
        // telemetry messages, which take everything to the end.
        BinaryPrimitives.WriteUInt16LittleEndian(destination[21..], (ushort)payload.Length);
        payload.CopyTo(destination[23..]);
        return needed;
    }

    /// <summary>
    /// Reads the length field first and rejects lengths above 512, or lengths the buffer does not
    /// hold, before filling any other output.
    /// </summary>
    public static bool TryReadClientVoice(ReadOnlySpan<byte> source, out uint token, out uint netId, out uint sequence, out uint timestamp, out byte flags, out ReadOnlySpan<byte> payload)
    {
        token = 0; netId = 0; sequence = 0; timestamp = 0; flags = 0; payload = default;
        if (source.Length < PrefixBytes + 4 + 4 + 4 + 4 + 1 + 2 || source[3] != (byte)RelayMessageType.Voice) return false;
        // Offset 21 sits after token, net id, sequence, timestamp and flags. It moves if a header
        // field is added.
        ushort payloadLength = BinaryPrimitives.ReadUInt16LittleEndian(source[21..]);
        if (payloadLength > MaxPayloadBytes || source.Length < 23 + payloadLength) return false;
        token = BinaryPrimitives.ReadUInt32LittleEndian(source[4..]);
        netId = BinaryPrimitives.ReadUInt32LittleEndian(source[8..]);
        sequence = BinaryPrimitives.ReadUInt32LittleEndian(source[12..]);
        timestamp = BinaryPrimitives.ReadUInt32LittleEndian(source[16..]);
        flags = source[20];
        payload = source.Slice(23, payloadLength);
        return true;
    }

    /// <summary>
    /// The relay voice form puts the 16-byte sender Guid where the token was, which shifts every
    /// later field by 12. The header becomes 35 bytes, so a 100-byte payload makes 135 bytes.
    /// </summary>
    public static int WriteRelayVoice(Span<byte> destination, Guid senderId, uint netId, uint sequence, uint timestamp, byte flags, ReadOnlySpan<byte> payload)
    {
        if (payload.Length > MaxPayloadBytes) return 0;
        int needed = PrefixBytes + 16 + 4 + 4 + 4 + 1 + 2 + payload.Length;
        if (destination.Length < needed) return 0;
        WritePrefix(destination, RelayMessageType.Voice);
        senderId.TryWriteBytes(destination[4..20]);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[20..], netId);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[24..], sequence);
        BinaryPrimitives.WriteUInt32LittleEndian(destination[28..], timestamp);
        destination[32] = flags;
        BinaryPrimitives.WriteUInt16LittleEndian(destination[33..], (ushort)payload.Length);
        payload.CopyTo(destination[35..]);
        return needed;
    }

    /// <summary>
    /// Mirrors TryReadClientVoice, with the length field at 33 and the payload at 35.
    /// </summary>
    public static bool TryReadRelayVoice(ReadOnlySpan<byte> source, out Guid senderId, out uint netId, out uint sequence, out uint timestamp, out byte flags, out ReadOnlySpan<byte> payload)
    {
        senderId = Guid.Empty; netId = 0; sequence = 0; timestamp = 0; flags = 0; payload = default;
        if (source.Length < PrefixBytes + 16 + 4 + 4 + 4 + 1 + 2 || source[3] != (byte)RelayMessageType.Voice) return false;
        ushort payloadLength = BinaryPrimitives.ReadUInt16LittleEndian(source[33..]);
        if (payloadLength > MaxPayloadBytes || source.Length < 35 + payloadLength) return false;
        senderId = new Guid(source[4..20]);
        netId = BinaryPrimitives.ReadUInt32LittleEndian(source[20..]);
        sequence = BinaryPrimitives.ReadUInt32LittleEndian(source[24..]);
        timestamp = BinaryPrimitives.ReadUInt32LittleEndian(source[28..]);
        flags = source[32];
        payload = source.Slice(35, payloadLength);
        return true;
    }

    /// <summary>
    /// One of the fixed 25-byte directory toggles: token, net Guid and an enabled byte of 0 or 1.
    /// </summary>
    public static int WriteDirectoryPrioritySpeaker(Span<byte> destination, uint token, Guid netId, bool enabled)
    {
        if (destination.Length < 25) return 0;
        WritePrefix(destination, RelayMessageType.DirectoryPrioritySpeaker);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, sizeof(uint)), token);
        netId.TryWriteBytes(destination.Slice(8, 16));
        destination[24] = enabled ? (byte)1 : (byte)0;
        return 25;
    }

    /// <summary>
    /// Any nonzero byte at 24 reads as enabled.
    /// </summary>
    public static bool TryReadDirectoryPrioritySpeaker(ReadOnlySpan<byte> source, out uint token, out Guid netId, out bool enabled)
    {
        token = 0; netId = Guid.Empty; enabled = false;
        if (source.Length < 25 || source[3] != (byte)RelayMessageType.DirectoryPrioritySpeaker) return false;
        token = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(4, sizeof(uint)));
        netId = new Guid(source.Slice(8, 16));
        enabled = source[24] != 0;
        return true;
    }

    /// <summary>
    /// A 14-byte header of request id, chunk index, chunk count and payload length, followed by at
    /// most 1150 payload bytes.
    /// </summary>
    public static int WriteStatisticsChunk(Span<byte> destination, uint requestId, ushort chunkIndex, ushort chunkCount, ReadOnlySpan<byte> payload)
    {
        if (payload.Length > MaxStatisticsChunkBytes || destination.Length < 4 + 4 + 2 + 2 + 2 + payload.Length) return 0;
        WritePrefix(destination, RelayMessageType.StatisticsChunk);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, 4), requestId);
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(8, 2), chunkIndex);
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(10, 2), chunkCount);
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(12, 2), (ushort)payload.Length);
        payload.CopyTo(destination.Slice(14));
        return 14 + payload.Length;
    }

    /// <summary>
    /// Parses one statistics chunk and copies its payload out of source.
    /// </summary>
    public static bool TryReadStatisticsChunk(ReadOnlySpan<byte> source, out uint requestId, out ushort chunkIndex, out ushort chunkCount, out byte[] payload)
    {
        requestId = 0; chunkIndex = 0; chunkCount = 0; payload = Array.Empty<byte>();
        if (source.Length < 14 || source[3] != (byte)RelayMessageType.StatisticsChunk) return false;
        requestId = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(4, 4));
        chunkIndex = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(8, 2));
        chunkCount = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(10, 2));
        ushort length = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(12, 2));
        // The reader rejects a chunk count of 0, an index at or above the count, or a declared
        // length above the limit or past the end of the buffer.
        if (chunkCount == 0 || chunkIndex >= chunkCount || length > MaxStatisticsChunkBytes || source.Length < 14 + length) return false;
        payload = source.Slice(14, length).ToArray();
        return true;
    }

    /// <summary>
    /// Fixed 24 bytes: token at 4 and the target client Guid at 8.
    /// </summary>
    public static int WriteStatisticsResetPlayer(Span<byte> destination, uint token, Guid targetClientId)
    {
        if (destination.Length < 4 + sizeof(uint) + 16) return 0;
        WritePrefix(destination, RelayMessageType.StatisticsReset);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, sizeof(uint)), token);
        targetClientId.TryWriteBytes(destination.Slice(8, 16));
        return 24;
    }

    /// <summary>
    /// An empty target Guid is returned with true, so no empty check happens here.
    /// </summary>
    public static bool TryReadStatisticsResetPlayer(ReadOnlySpan<byte> source, out uint token, out Guid targetClientId)
    {
        token = 0; targetClientId = Guid.Empty;
        if (source.Length < 24 || source[3] != (byte)RelayMessageType.StatisticsReset) return false;
        token = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(4, sizeof(uint)));
        targetClientId = new Guid(source.Slice(8, 16));
        return true;
    }

    /// <summary>
    /// Same 25-byte toggle layout as WriteDirectoryPrioritySpeaker, with its own type byte.
    /// </summary>
    public static int WriteDirectoryMemberVideo(Span<byte> destination, uint token, Guid netId, bool enabled)
    {
        if (destination.Length < 25) return 0;
        WritePrefix(destination, RelayMessageType.DirectoryMemberVideo);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, sizeof(uint)), token);
        netId.TryWriteBytes(destination.Slice(8, 16));
        destination[24] = enabled ? (byte)1 : (byte)0;
        return 25;
    }

    /// <summary>
    /// Any nonzero byte at 24 reads as enabled.
    /// </summary>
    public static bool TryReadDirectoryMemberVideo(ReadOnlySpan<byte> source, out uint token, out Guid netId, out bool enabled)
    {
        token = 0;
        netId = Guid.Empty;
        enabled = false;
        if (source.Length < 25 || source[3] != (byte)RelayMessageType.DirectoryMemberVideo) return false;
        token = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(4, sizeof(uint)));
        netId = new Guid(source.Slice(8, 16));
        enabled = source[24] != 0;
        return true;
    }

    /// <summary>
    /// Same 25-byte toggle layout. The flag byte carries claim (1) or release (0).
    /// </summary>
    public static int WriteDirectorySelfBoss(Span<byte> destination, uint token, Guid netId, bool claim)
    {
        if (destination.Length < 25) return 0;
        WritePrefix(destination, RelayMessageType.DirectorySelfBoss);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, sizeof(uint)), token);
        netId.TryWriteBytes(destination.Slice(8, 16));
        destination[24] = claim ? (byte)1 : (byte)0;
        return 25;
    }

    public static bool TryReadDirectorySelfBoss(ReadOnlySpan<byte> source, out uint token, out Guid netId, out bool claim)
    {
        token = 0; netId = Guid.Empty; claim = false;
        if (source.Length < 25 || source[3] != (byte)RelayMessageType.DirectorySelfBoss) return false;
        token = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(4, sizeof(uint)));
        netId = new Guid(source.Slice(8, 16));
        claim = source[24] != 0;
        return true;
    }

    /// <summary>
    /// Same 25-byte toggle layout. The flag byte carries join (1) or leave (0).
    /// </summary>
    public static int WriteDirectorySelfMembership(Span<byte> destination, uint token, Guid netId, bool join)
    {
        if (destination.Length < 25) return 0;
        WritePrefix(destination, RelayMessageType.DirectorySelfMembership);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, sizeof(uint)), token);
        netId.TryWriteBytes(destination.Slice(8, 16));
        destination[24] = join ? (byte)1 : (byte)0;
        return 25;
    }

    public static bool TryReadDirectorySelfMembership(ReadOnlySpan<byte> source, out uint token, out Guid netId, out bool join)
    {
        token = 0; netId = Guid.Empty; join = false;
        if (source.Length < 25 || source[3] != (byte)RelayMessageType.DirectorySelfMembership) return false;
        token = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(4, sizeof(uint)));
        netId = new Guid(source.Slice(8, 16));
        join = source[24] != 0;
        return true;
    }

    /// <summary>
    /// Fixed 12 bytes: token at 4 and a directory version number at 8.
    /// </summary>
    public static int WriteDirectoryAck(Span<byte> destination, uint token, uint version)
    {
        const int total = 12;
        if (destination.Length < total) return 0;
        WritePrefix(destination, RelayMessageType.DirectoryAck);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, sizeof(uint)), token);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(8, sizeof(uint)), version);
        return total;
    }

    public static bool TryReadDirectoryAck(ReadOnlySpan<byte> source, out uint token, out uint version)
    {
        token = 0;
        version = 0;
        if (source.Length < 12 || source[3] != (byte)RelayMessageType.DirectoryAck) return false;
        token = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(4, sizeof(uint)));
        version = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(8, sizeof(uint)));
        return true;
    }

    /// <summary>
    /// Fixed 10 bytes: version, an initialized byte and the number of nets, which must be 0 to 16.
    /// </summary>
    public static int WriteDirectorySnapshotBegin(Span<byte> destination, uint version, bool initialized, int netCount)
    {
        const int total = 10;
        if (netCount is < 0 or > MaxNets || destination.Length < total) return 0;
        WritePrefix(destination, RelayMessageType.DirectorySnapshotBegin);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, sizeof(uint)), version);
        destination[8] = initialized ? (byte)1 : (byte)0;
        destination[9] = (byte)netCount;
        return total;
    }

    /// <summary>
    /// A net count above 16 gives false, even though the outputs have been set.
    /// </summary>
    public static bool TryReadDirectorySnapshotBegin(ReadOnlySpan<byte> source, out uint version, out bool initialized, out int netCount)
    {
        version = 0;
        initialized = false;
        netCount = 0;
        if (source.Length < 10 || source[3] != (byte)RelayMessageType.DirectorySnapshotBegin) return false;
        version = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(4, sizeof(uint)));
        initialized = source[8] != 0;
        netCount = source[9];
        return netCount <= MaxNets;
    }

    /// <summary>
    /// Prefix, version, a net index byte (0 to 255), then the net body from WriteDirectoryNet. A
    /// body that does not fit, or a net with no name, makes the whole message return 0.
    /// </summary>
    public static int WriteDirectorySnapshotNet(Span<byte> destination, uint version, int index, RelayDirectoryNet net)
    {
        if (index is < 0 or > 255 || destination.Length < 4 + sizeof(uint) + 1) return 0;
        WritePrefix(destination, RelayMessageType.DirectorySnapshotNet);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, sizeof(uint)), version);
        destination[8] = (byte)index;
        // WriteDirectoryNet gets only the space after the 9-byte header, so its own size checks
        // cover the remaining room.
        int netLength = WriteDirectoryNet(destination.Slice(9), net);
        return netLength <= 0 ? 0 : 9 + netLength;
    }

    /// <summary>
    /// Reads the 9-byte header, then hands the rest to TryReadDirectoryNet. Its result becomes the
    /// result of this method.
    /// </summary>
    public static bool TryReadDirectorySnapshotNet(ReadOnlySpan<byte> source, out uint version, out int index, out RelayDirectoryNet net)
    {
        version = 0;
        index = 0;
        net = new RelayDirectoryNet();
        if (source.Length < 9 || source[3] != (byte)RelayMessageType.DirectorySnapshotNet) return false;
        version = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(4, sizeof(uint)));
        index = source[8];
        return TryReadDirectoryNet(source.Slice(9), out net);
    }

    /// <summary>
    /// Like WriteDirectorySnapshotNet, with chunk index and count bytes at 9 and 10. This method
    /// does no splitting itself: it writes whatever members the given net holds, along with the
    /// chunk position.
    /// </summary>
    public static int WriteDirectorySnapshotNetChunk(Span<byte> destination, uint version, int index, byte chunkIndex, byte chunkCount, RelayDirectoryNet net)
    {
        if (index is < 0 or > 255 || chunkCount == 0 || chunkIndex >= chunkCount || destination.Length < 11) return 0;
        WritePrefix(destination, RelayMessageType.DirectorySnapshotNetChunk);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, sizeof(uint)), version);
        destination[8] = (byte)index;
        destination[9] = chunkIndex;
        destination[10] = chunkCount;
        int netLength = WriteDirectoryNet(destination.Slice(11), net);
        return netLength <= 0 ? 0 : 11 + netLength;
    }

    /// <summary>
    /// Rejects a chunk count of 0, or an index at or above the count, before parsing the net body
    /// at offset 11.
    /// </summary>
    public static bool TryReadDirectorySnapshotNetChunk(ReadOnlySpan<byte> source, out uint version, out int index, out byte chunkIndex, out byte chunkCount, out RelayDirectoryNet net)
    {
        version = 0; index = 0; chunkIndex = 0; chunkCount = 0;
        net = new RelayDirectoryNet();
        if (source.Length < 11 || source[3] != (byte)RelayMessageType.DirectorySnapshotNetChunk) return false;
        version = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(4, sizeof(uint)));
        index = source[8];
        chunkIndex = source[9];
        chunkCount = source[10];
        if (chunkCount == 0 || chunkIndex >= chunkCount) return false;
        return TryReadDirectoryNet(source.Slice(11), out net);
    }

    /// <summary>
    /// Version, a count byte and up to 64 officer Guids of 16 bytes each. A null list writes a
    /// count of 0 in a 9-byte message.
    /// </summary>
    public static int WriteDirectorySnapshotOfficers(Span<byte> destination, uint version, IReadOnlyList<Guid> officerIds)
    {
        int count = officerIds is null ? 0 : Math.Min(officerIds.Count, 64);
        int total = 4 + sizeof(uint) + 1 + count * 16;
        if (destination.Length < total) return 0;
        WritePrefix(destination, RelayMessageType.DirectorySnapshotOfficers);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, sizeof(uint)), version);
        destination[8] = (byte)count;
        int offset = 9;
        for (int i = 0; i < count; i++)
        {
            officerIds![i].TryWriteBytes(destination.Slice(offset, 16));
            offset += 16;
        }
        return total;
    }

    public static bool TryReadDirectorySnapshotOfficers(ReadOnlySpan<byte> source, out uint version, out List<Guid> officerIds)
    {
        version = 0;
        officerIds = new List<Guid>();
        if (source.Length < 9 || source[3] != (byte)RelayMessageType.DirectorySnapshotOfficers) return false;
        version = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(4, sizeof(uint)));
        byte count = source[8];
        // A declared count above 64, or one the buffer does not hold, fails. Empty Guids are
        // skipped, so the returned list can be shorter than the count.
        if (count > 64 || source.Length < 9 + count * 16) return false;
        int offset = 9;
        for (int i = 0; i < count; i++)
        {
            Guid id = new(source.Slice(offset, 16));
            if (id != Guid.Empty) officerIds.Add(id);
            offset += 16;
        }
        return true;
    }

    /// <summary>
    /// Fixed 8 bytes carrying only the version. Begin, Net, NetChunk and Officers carry the same
    /// version field.
    /// </summary>
    public static int WriteDirectorySnapshotEnd(Span<byte> destination, uint version)
    {
        if (destination.Length < 8) return 0;
        WritePrefix(destination, RelayMessageType.DirectorySnapshotEnd);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, sizeof(uint)), version);
        return 8;
    }

    public static bool TryReadDirectorySnapshotEnd(ReadOnlySpan<byte> source, out uint version)
    {
        version = 0;
        if (source.Length < 8 || source[3] != (byte)RelayMessageType.DirectorySnapshotEnd) return false;
        version = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(4, sizeof(uint)));
        return true;
    }

    /// <summary>
    /// Prefix, token, then the net body at offset 8. It returns 0 when WriteDirectoryNet refuses
    /// the net.
    /// </summary>
    public static int WriteDirectoryUpsertNet(Span<byte> destination, uint token, RelayDirectoryNet net)
    {
        if (destination.Length < 4 + sizeof(uint)) return 0;
        WritePrefix(destination, RelayMessageType.DirectoryUpsertNet);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, sizeof(uint)), token);
        int netLength = WriteDirectoryNet(destination.Slice(8), net);
        return netLength <= 0 ? 0 : 8 + netLength;
    }

    /// <summary>
    /// Takes the token from offset 4 and parses the net body from offset 8.
    /// </summary>
    public static bool TryReadDirectoryUpsertNet(ReadOnlySpan<byte> source, out uint token, out RelayDirectoryNet net)
    {
        token = 0;
        net = new RelayDirectoryNet();
        if (source.Length < 8 || source[3] != (byte)RelayMessageType.DirectoryUpsertNet) return false;
        token = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(4, sizeof(uint)));
        return TryReadDirectoryNet(source.Slice(8), out net);
    }

    /// <summary>
    /// Chunked form of the upsert, with chunk index and count bytes at 8 and 9 ahead of the net
    /// body at 10.
    /// </summary>
    public static int WriteDirectoryUpsertNetChunk(Span<byte> destination, uint token, byte chunkIndex, byte chunkCount, RelayDirectoryNet net)
    {
        if (chunkCount == 0 || chunkIndex >= chunkCount || destination.Length < 10) return 0;
        WritePrefix(destination, RelayMessageType.DirectoryUpsertNetChunk);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, sizeof(uint)), token);
        destination[8] = chunkIndex;
        destination[9] = chunkCount;
        int netLength = WriteDirectoryNet(destination.Slice(10), net);
        return netLength <= 0 ? 0 : 10 + netLength;
    }

    /// <summary>
    /// Checks the chunk fields before parsing the net body.
    /// </summary>
    public static bool TryReadDirectoryUpsertNetChunk(ReadOnlySpan<byte> source, out uint token, out byte chunkIndex, out byte chunkCount, out RelayDirectoryNet net)
    {
        token = 0; chunkIndex = 0; chunkCount = 0;
        net = new RelayDirectoryNet();
        if (source.Length < 10 || source[3] != (byte)RelayMessageType.DirectoryUpsertNetChunk) return false;
        token = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(4, sizeof(uint)));
        chunkIndex = source[8];
        chunkCount = source[9];
        if (chunkCount == 0 || chunkIndex >= chunkCount) return false;
        return TryReadDirectoryNet(source.Slice(10), out net);
    }

    /// <summary>
    /// Fixed 24 bytes: token and the Guid of the net to delete.
    /// </summary>
    public static int WriteDirectoryDeleteNet(Span<byte> destination, uint token, Guid netId)
    {
        if (destination.Length < 24) return 0;
        WritePrefix(destination, RelayMessageType.DirectoryDeleteNet);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, sizeof(uint)), token);
        netId.TryWriteBytes(destination.Slice(8, 16));
        return 24;
    }

    public static bool TryReadDirectoryDeleteNet(ReadOnlySpan<byte> source, out uint token, out Guid netId)
    {
        token = 0;
        netId = Guid.Empty;
        if (source.Length < 24 || source[3] != (byte)RelayMessageType.DirectoryDeleteNet) return false;
        token = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(4, sizeof(uint)));
        netId = new Guid(source.Slice(8, 16));
        return true;
    }

    /// <summary>
    /// Same layout as WriteDirectoryUpsertNet under its own type byte.
    /// </summary>
    public static int WriteDirectorySeedNet(Span<byte> destination, uint token, RelayDirectoryNet net)
    {
        if (destination.Length < 4 + sizeof(uint)) return 0;
        WritePrefix(destination, RelayMessageType.DirectorySeedNet);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, sizeof(uint)), token);
        int netLength = WriteDirectoryNet(destination.Slice(8), net);
        return netLength <= 0 ? 0 : 8 + netLength;
    }

    public static bool TryReadDirectorySeedNet(ReadOnlySpan<byte> source, out uint token, out RelayDirectoryNet net)
    {
        token = 0;
        net = new RelayDirectoryNet();
        if (source.Length < 8 || source[3] != (byte)RelayMessageType.DirectorySeedNet) return false;
        token = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(4, sizeof(uint)));
        return TryReadDirectoryNet(source.Slice(8), out net);
    }

    /// <summary>
    /// Same layout as WriteDirectoryUpsertNetChunk under its own type byte.
    /// </summary>
    public static int WriteDirectorySeedNetChunk(Span<byte> destination, uint token, byte chunkIndex, byte chunkCount, RelayDirectoryNet net)
    {
        if (chunkCount == 0 || chunkIndex >= chunkCount || destination.Length < 10) return 0;
        WritePrefix(destination, RelayMessageType.DirectorySeedNetChunk);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, sizeof(uint)), token);
        destination[8] = chunkIndex;
        destination[9] = chunkCount;
        int netLength = WriteDirectoryNet(destination.Slice(10), net);
        return netLength <= 0 ? 0 : 10 + netLength;
    }

    public static bool TryReadDirectorySeedNetChunk(ReadOnlySpan<byte> source, out uint token, out byte chunkIndex, out byte chunkCount, out RelayDirectoryNet net)
    {
        token = 0; chunkIndex = 0; chunkCount = 0;
        net = new RelayDirectoryNet();
        if (source.Length < 10 || source[3] != (byte)RelayMessageType.DirectorySeedNetChunk) return false;
        token = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(4, sizeof(uint)));
        chunkIndex = source[8];
        chunkCount = source[9];
        if (chunkCount == 0 || chunkIndex >= chunkCount) return false;
        return TryReadDirectoryNet(source.Slice(10), out net);
    }

    /// <summary>
    /// Status at 4, version at 5, then a message with a 1-byte length. The message is cut to its
    /// first 32 bytes, so the total is 10 to 42 bytes.
    /// </summary>
    public static int WriteDirectoryResult(Span<byte> destination, byte status, uint version, string message)
    {
        byte[] encoded = Encoding.UTF8.GetBytes(message ?? "");
        if (encoded.Length > MaxTelemetryTextBytes) encoded = encoded[..MaxTelemetryTextBytes];
        int total = 10 + encoded.Length;
        if (destination.Length < total) return 0;
        WritePrefix(destination, RelayMessageType.DirectoryResult);
        destination[4] = status;
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(5, sizeof(uint)), version);
        destination[9] = (byte)encoded.Length;
        encoded.CopyTo(destination.Slice(10));
        return total;
    }

    /// <summary>
    /// On failure the status stays DirectoryInvalid. The length is checked before status, version
    /// and message are read.
    /// </summary>
    public static bool TryReadDirectoryResult(ReadOnlySpan<byte> source, out byte status, out uint version, out string message)
    {
        status = DirectoryInvalid;
        version = 0;
        message = "";
        if (source.Length < 10 || source[3] != (byte)RelayMessageType.DirectoryResult) return false;
        byte length = source[9];
        if (length > MaxTelemetryTextBytes || source.Length < 10 + length) return false;
        status = source[4];
        version = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(5, sizeof(uint)));
        message = length == 0 ? "" : Encoding.UTF8.GetString(source.Slice(10, length));
        return true;
    }

    /// <summary>
    /// Parses one net body: Guid, accent, name, lock byte, speaker flags, boss marker with an
    /// optional boss Guid, then members. Each member is a Guid plus a length-prefixed name.
    /// </summary>
    public static bool TryReadDirectoryNet(ReadOnlySpan<byte> source, out RelayDirectoryNet net)
    {
        net = new RelayDirectoryNet();
        // 23 bytes is the smallest possible body: a 16-byte id, an empty accent, a 1-byte name,
        // the lock, flags and boss bytes, and a member count.
        if (source.Length < 23) return false;
        int offset = 0;
        net.Id = new Guid(source.Slice(offset, 16));
        offset += 16;
        byte accentLength = source[offset++];
        if (accentLength > MaxAccentBytes || source.Length < offset + accentLength + 1) return false;
        // An empty accent is read as the default "green".
        net.Accent = accentLength == 0 ? "green" : Encoding.UTF8.GetString(source.Slice(offset, accentLength));
        offset += accentLength;
        byte nameLength = source[offset++];
        // The name is required and may be at most 32 bytes. The +4 makes sure the lock, flags,
        // boss and member count bytes follow it.
        if (nameLength == 0 || nameLength > MaxNetNameBytes || source.Length < offset + nameLength + 4) return false;
        net.Name = Encoding.UTF8.GetString(source.Slice(offset, nameLength)).Trim();
        offset += nameLength;
        byte locked = source[offset++];
        // The lock byte must be 0 or 1, and the speaker flags may use only bit 0 (priority
        // speaker) and bit 1 (member video). Any other value rejects the whole net.
        if (locked > 1) return false;
        net.Locked = locked == 1;
        byte speakerFlags = source[offset++];
        if (speakerFlags > 3) return false;
        net.PrioritySpeaker = (speakerFlags & 1) != 0;
        net.AllowMemberVideo = (speakerFlags & 2) != 0;
        byte hasBoss = source[offset++];
        if (hasBoss > 1) return false;
        if (hasBoss == 1)
        {
            // When there is a boss, the extra +1 keeps the member count byte after the 16-byte
            // boss Guid inside the buffer.
            if (source.Length < offset + 16 + 1) return false;
            net.BossClientId = new Guid(source.Slice(offset, 16));
            offset += 16;
        }
        byte memberCount = source[offset++];
        // More than 50 members rejects the net. Each member then needs 17 bytes plus its name of
        // at most 24 bytes.
        if (memberCount > MaxNetMembers) return false;
        for (int i = 0; i < memberCount; i++)
        {
            if (source.Length < offset + 17) return false;
            Guid clientId = new(source.Slice(offset, 16));
            offset += 16;
            byte nameLengthMember = source[offset++];
            if (nameLengthMember > MaxMemberNameBytes || source.Length < offset + nameLengthMember) return false;
            string memberName = nameLengthMember == 0
                ? ""
                : Encoding.UTF8.GetString(source.Slice(offset, nameLengthMember)).Trim();
            offset += nameLengthMember;
            net.Members.Add(new RelayDirectoryMember { ClientId = clientId, Name = memberName });
        }
        // A name made only of whitespace is trimmed to nothing, so it fails here even though it
        // passed the length check.
        return net.Name.Length > 0;
    }

    /// <summary>
    /// Writes the layout TryReadDirectoryNet reads. Texts are trimmed and cut on a character
    /// boundary at their byte limits, and only the first 50 members are written. Returns 0 when
    /// the net has no name or the destination is too small.
    /// </summary>
    private static int WriteDirectoryNet(Span<byte> destination, RelayDirectoryNet net)
    {
        // A null net, or a name that encodes to nothing after trimming, writes nothing and returns
        // 0.
        if (net is null) return 0;
        byte[] accentBytes = EncodeDirectoryText(net.Accent, MaxAccentBytes);
        byte[] nameBytes = EncodeDirectoryText(net.Name, MaxNetNameBytes);
        if (nameBytes.Length == 0) return 0;
        var members = net.Members ?? [];
        int memberCount = Math.Min(members.Count, MaxNetMembers);
        bool hasBoss = net.BossClientId is not null;
        // This first check covers everything but the member entries: id, accent, name, the three
        // single bytes, an optional boss Guid and the member count byte. Each member is checked
        // separately in the loop.
        if (destination.Length < 16 + 1 + accentBytes.Length + 1 + nameBytes.Length + 3 + (hasBoss ? 16 : 0) + 1)
            return 0;
        int offset = 0;
        net.Id.TryWriteBytes(destination.Slice(offset, 16));
        offset += 16;
        destination[offset++] = (byte)accentBytes.Length;
        accentBytes.CopyTo(destination.Slice(offset));
        offset += accentBytes.Length;
        destination[offset++] = (byte)nameBytes.Length;
        nameBytes.CopyTo(destination.Slice(offset));
        offset += nameBytes.Length;
        destination[offset++] = net.Locked ? (byte)1 : (byte)0;
        // Packs the two booleans into the flags byte the reader checks: 1 for priority speaker and
        // 2 for member video.
        destination[offset++] = (byte)((net.PrioritySpeaker ? 1 : 0) | (net.AllowMemberVideo ? 2 : 0));
        destination[offset++] = hasBoss ? (byte)1 : (byte)0;
        if (hasBoss)
        {
            net.BossClientId!.Value.TryWriteBytes(destination.Slice(offset, 16));
            offset += 16;
        }
        destination[offset++] = (byte)memberCount;
        for (int i = 0; i < memberCount; i++)
        {
            var member = members[i];
            byte[] memberName = EncodeDirectoryText(member?.Name, MaxMemberNameBytes);
            // A member that does not fit returns 0, even though part of the body has already been
            // written to the buffer.
            if (destination.Length < offset + 17 + memberName.Length) return 0;
            (member?.ClientId ?? Guid.Empty).TryWriteBytes(destination.Slice(offset, 16));
            offset += 16;
            destination[offset++] = (byte)memberName.Length;
            memberName.CopyTo(destination.Slice(offset));
            offset += memberName.Length;
        }
        return offset;
    }

    /// <summary>
    /// Encodes trimmed text with a byte limit. For null or blank input it returns an empty array.
    /// </summary>
    private static byte[] EncodeDirectoryText(string? text, int maxBytes)
    {
        string trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0) return Array.Empty<byte>();
        byte[] encoded = Encoding.UTF8.GetBytes(trimmed);
        if (encoded.Length <= maxBytes) return encoded;
        // The cut steps back while the first byte left out has the top bits 10, a UTF-8
        // continuation byte. For example, with a 12-byte limit and a 3-byte character in bytes 10
        // to 12, the cut falls from 12 to 10 and 10 bytes are kept.
        int cut = maxBytes;
        while (cut > 0 && (encoded[cut] & 0xC0) == 0x80) cut--;
        return encoded[..cut];
    }

    /// <summary>
    /// Trims the text and, if it is longer than maxBytes bytes, keeps exactly the first maxBytes
    /// bytes. It returns empty for null or whitespace input.
    /// </summary>
    private static byte[] EncodeBoundedUtf8(string? text, int maxBytes)
    {
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<byte>();
        byte[] encoded = Encoding.UTF8.GetBytes(text.Trim());
        return encoded.Length <= maxBytes ? encoded : encoded[..maxBytes];
    }

    /// <summary>
    /// Client pin layout: token at 4, action at 8, pin Guid at 9, kind at 25, then node, label and
    /// author with 1-byte lengths. The target-nets text follows with a 2-byte length, and only when
    /// it is non-empty.
    /// </summary>
    public static int WriteClientStarmapPin(Span<byte> destination, uint token, RelayStarmapPinAction action, RelayStarmapPin pin)
    {
        byte[] nodeBytes = EncodeTelemetryText(pin.NodeId);
        byte[] labelBytes = EncodeTelemetryText(pin.Label);
        byte[] authorBytes = EncodeTelemetryText(pin.Author);
        byte[] targetNetBytes = EncodeBoundedUtf8(pin.TargetNetIds, MaxTargetNetIdsBytes);
        bool hasTargetNets = targetNetBytes.Length > 0;
        // The header is 26 bytes and each text adds 1 + its length. For example, empty texts and
        // no target nets give 29 bytes.
        int total = 4 + sizeof(uint) + 1 + 16 + 1 +
                    1 + nodeBytes.Length +
                    1 + labelBytes.Length +
                    1 + authorBytes.Length +
                    (hasTargetNets ? 2 + targetNetBytes.Length : 0);
        if (destination.Length < total) return 0;
        WritePrefix(destination, RelayMessageType.StarmapPin);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, sizeof(uint)), token);
        destination[8] = (byte)action;
        pin.PinId.TryWriteBytes(destination.Slice(9, 16));
        destination[25] = pin.Kind;
        int offset = 26;
        destination[offset++] = (byte)nodeBytes.Length;
        nodeBytes.CopyTo(destination.Slice(offset));
        offset += nodeBytes.Length;
        destination[offset++] = (byte)labelBytes.Length;
        labelBytes.CopyTo(destination.Slice(offset));
        offset += labelBytes.Length;
        destination[offset++] = (byte)authorBytes.Length;
        authorBytes.CopyTo(destination.Slice(offset));
        offset += authorBytes.Length;
        if (hasTargetNets)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(offset), (ushort)targetNetBytes.Length);
            offset += 2;
            targetNetBytes.CopyTo(destination.Slice(offset));
            offset += targetNetBytes.Length;
        }
        return offset;
    }

    /// <summary>
    /// Parses the client pin. Node, label and author must each be at most 32 bytes. The target-nets
    /// section is optional and is skipped without error when it is too long or cut short.
    /// </summary>
    public static bool TryReadClientStarmapPin(ReadOnlySpan<byte> source, out uint token, out RelayStarmapPinAction action, out RelayStarmapPin pin)
    {
        token = 0; action = default; pin = default;
        if (source.Length < 26 + 3 || source[3] != (byte)RelayMessageType.StarmapPin) return false;
        token = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(4, sizeof(uint)));
        action = (RelayStarmapPinAction)source[8];
        Guid pinId = new(source.Slice(9, 16));
        byte kind = source[25];
        int offset = 26;
        byte nodeLen = source[offset++];
        // The +2 makes sure the label and author length bytes exist, and the label check's +1 does
        // the same for the author length byte.
        if (nodeLen > MaxTelemetryTextBytes || source.Length < offset + nodeLen + 2) return false;
        string nodeId = DecodeTelemetryText(source.Slice(offset, nodeLen)) ?? "";
        offset += nodeLen;
        byte labelLen = source[offset++];
        if (labelLen > MaxTelemetryTextBytes || source.Length < offset + labelLen + 1) return false;
        string label = DecodeTelemetryText(source.Slice(offset, labelLen)) ?? "";
        offset += labelLen;
        byte authorLen = source[offset++];
        if (authorLen > MaxTelemetryTextBytes || source.Length < offset + authorLen) return false;
        string author = DecodeTelemetryText(source.Slice(offset, authorLen)) ?? "";
        offset += authorLen;
        string targetNetIds = "";
        // The target-nets section is read only if two bytes remain for its length. The text is
        // decoded as sent, with no trimming.
        if (source.Length >= offset + 2)
        {
            ushort targetLen = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(offset));
            offset += 2;
            if (targetLen <= MaxTargetNetIdsBytes && source.Length >= offset + targetLen)
                targetNetIds = Encoding.UTF8.GetString(source.Slice(offset, targetLen));
        }
        pin = new RelayStarmapPin(pinId, kind, nodeId, label, author, targetNetIds);
        return true;
    }

    /// <summary>
    /// Server pin layout: the same as the client form without the token, so action is at 4, the pin
    /// Guid at 5, kind at 21 and the texts from 22.
    /// </summary>
    public static int WriteServerStarmapPin(Span<byte> destination, RelayStarmapPinAction action, RelayStarmapPin pin)
    {
        byte[] nodeBytes = EncodeTelemetryText(pin.NodeId);
        byte[] labelBytes = EncodeTelemetryText(pin.Label);
        byte[] authorBytes = EncodeTelemetryText(pin.Author);
        byte[] targetNetBytes = EncodeBoundedUtf8(pin.TargetNetIds, MaxTargetNetIdsBytes);
        bool hasTargetNets = targetNetBytes.Length > 0;
        int total = 4 + 1 + 16 + 1 +
                    1 + nodeBytes.Length +
                    1 + labelBytes.Length +
                    1 + authorBytes.Length +
                    (hasTargetNets ? 2 + targetNetBytes.Length : 0);
        if (destination.Length < total) return 0;
        WritePrefix(destination, RelayMessageType.StarmapPin);
        destination[4] = (byte)action;
        pin.PinId.TryWriteBytes(destination.Slice(5, 16));
        destination[21] = pin.Kind;
        int offset = 22;
        destination[offset++] = (byte)nodeBytes.Length;
        nodeBytes.CopyTo(destination.Slice(offset));
        offset += nodeBytes.Length;
        destination[offset++] = (byte)labelBytes.Length;
        labelBytes.CopyTo(destination.Slice(offset));
        offset += labelBytes.Length;
        destination[offset++] = (byte)authorBytes.Length;
        authorBytes.CopyTo(destination.Slice(offset));
        offset += authorBytes.Length;
        if (hasTargetNets)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(offset), (ushort)targetNetBytes.Length);
            offset += 2;
            targetNetBytes.CopyTo(destination.Slice(offset));
            offset += targetNetBytes.Length;
        }
        return offset;
    }

    /// <summary>
    /// Mirrors TryReadClientStarmapPin, shifted four bytes earlier.
    /// </summary>
    public static bool TryReadServerStarmapPin(ReadOnlySpan<byte> source, out RelayStarmapPinAction action, out RelayStarmapPin pin)
    {
        action = default; pin = default;
        if (source.Length < 22 + 3 || source[3] != (byte)RelayMessageType.StarmapPin) return false;
        action = (RelayStarmapPinAction)source[4];
        Guid pinId = new(source.Slice(5, 16));
        byte kind = source[21];
        int offset = 22;
        byte nodeLen = source[offset++];
        if (nodeLen > MaxTelemetryTextBytes || source.Length < offset + nodeLen + 2) return false;
        string nodeId = DecodeTelemetryText(source.Slice(offset, nodeLen)) ?? "";
        offset += nodeLen;
        byte labelLen = source[offset++];
        if (labelLen > MaxTelemetryTextBytes || source.Length < offset + labelLen + 1) return false;
        string label = DecodeTelemetryText(source.Slice(offset, labelLen)) ?? "";
        offset += labelLen;
        byte authorLen = source[offset++];
        if (authorLen > MaxTelemetryTextBytes || source.Length < offset + authorLen) return false;
        string author = DecodeTelemetryText(source.Slice(offset, authorLen)) ?? "";
        offset += authorLen;
        string targetNetIds = "";
        if (source.Length >= offset + 2)
        {
            ushort targetLen = BinaryPrimitives.ReadUInt16LittleEndian(source.Slice(offset));
            offset += 2;
            if (targetLen <= MaxTargetNetIdsBytes && source.Length >= offset + targetLen)
                targetNetIds = Encoding.UTF8.GetString(source.Slice(offset, targetLen));
        }
        pin = new RelayStarmapPin(pinId, kind, nodeId, label, author, targetNetIds);
        return true;
    }

    /// <summary>
    /// Client event layout: token, event Guid at 8, kind at 24, shard hash at 25, then node,
    /// summary and reporter texts. Summary is bounded by EncodeBoundedUtf8 at 64 bytes, while the
    /// other two texts use the 32-byte telemetry limit.
    /// </summary>
    public static int WriteClientTacticalEvent(Span<byte> destination, uint token, RelayTacticalEvent ev)
    {
        byte[] nodeBytes = EncodeTelemetryText(ev.NodeId);
        byte[] summaryBytes = EncodeBoundedUtf8(ev.Summary, 64);
        byte[] reporterBytes = EncodeTelemetryText(ev.Reporter);
        int total = 4 + sizeof(uint) + 16 + 1 + 4 +
                    1 + nodeBytes.Length +
                    1 + summaryBytes.Length +
                    1 + reporterBytes.Length;
        if (destination.Length < total) return 0;
        WritePrefix(destination, RelayMessageType.TacticalEvent);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, sizeof(uint)), token);
        ev.EventId.TryWriteBytes(destination.Slice(8, 16));
        destination[24] = ev.Kind;
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(25, 4), ev.ShardHash);
        int offset = 29;
        destination[offset++] = (byte)nodeBytes.Length;
        nodeBytes.CopyTo(destination.Slice(offset));
        offset += nodeBytes.Length;
        destination[offset++] = (byte)summaryBytes.Length;
        summaryBytes.CopyTo(destination.Slice(offset));
        offset += summaryBytes.Length;
        destination[offset++] = (byte)reporterBytes.Length;
        reporterBytes.CopyTo(destination.Slice(offset));
        offset += reporterBytes.Length;
        return offset;
    }

    /// <summary>
    /// Parses the client event from its 29-byte header and three length-prefixed texts. Any length
    /// over its limit, or past the end of the buffer, fails.
    /// </summary>
    public static bool TryReadClientTacticalEvent(ReadOnlySpan<byte> source, out uint token, out RelayTacticalEvent ev)
    {
        token = 0; ev = default;
        if (source.Length < 29 + 3 || source[3] != (byte)RelayMessageType.TacticalEvent) return false;
        token = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(4, sizeof(uint)));
        Guid eventId = new(source.Slice(8, 16));
        byte kind = source[24];
        uint shardHash = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(25, 4));
        int offset = 29;
        byte nodeLen = source[offset++];
        if (nodeLen > MaxTelemetryTextBytes || source.Length < offset + nodeLen + 2) return false;
        string nodeId = DecodeTelemetryText(source.Slice(offset, nodeLen)) ?? "";
        offset += nodeLen;
        byte sumLen = source[offset++];
        // The summary is decoded as sent, with no trimming and no null conversion. An empty
        // summary becomes "".
        if (sumLen > 64 || source.Length < offset + sumLen + 1) return false;
        string summary = sumLen == 0 ? "" : Encoding.UTF8.GetString(source.Slice(offset, sumLen));
        offset += sumLen;
        byte repLen = source[offset++];
        if (repLen > MaxTelemetryTextBytes || source.Length < offset + repLen) return false;
        string reporter = DecodeTelemetryText(source.Slice(offset, repLen)) ?? "";
        ev = new RelayTacticalEvent(eventId, kind, shardHash, nodeId, summary, reporter);
        return true;
    }

    /// <summary>
    /// Server event layout: the same as the client form without the token, so the header is 25
    /// bytes.
    /// </summary>
    public static int WriteServerTacticalEvent(Span<byte> destination, RelayTacticalEvent ev)
    {
        byte[] nodeBytes = EncodeTelemetryText(ev.NodeId);
        byte[] summaryBytes = EncodeBoundedUtf8(ev.Summary, 64);
        byte[] reporterBytes = EncodeTelemetryText(ev.Reporter);
        int total = 4 + 16 + 1 + 4 +
                    1 + nodeBytes.Length +
                    1 + summaryBytes.Length +
                    1 + reporterBytes.Length;
        if (destination.Length < total) return 0;
        WritePrefix(destination, RelayMessageType.TacticalEvent);
        ev.EventId.TryWriteBytes(destination.Slice(4, 16));
        destination[20] = ev.Kind;
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(21, 4), ev.ShardHash);
        int offset = 25;
        destination[offset++] = (byte)nodeBytes.Length;
        nodeBytes.CopyTo(destination.Slice(offset));
        offset += nodeBytes.Length;
        destination[offset++] = (byte)summaryBytes.Length;
        summaryBytes.CopyTo(destination.Slice(offset));
        offset += summaryBytes.Length;
        destination[offset++] = (byte)reporterBytes.Length;
        reporterBytes.CopyTo(destination.Slice(offset));
        offset += reporterBytes.Length;
        return offset;
    }

    /// <summary>
    /// Mirrors TryReadClientTacticalEvent, shifted four bytes earlier.
    /// </summary>
    public static bool TryReadServerTacticalEvent(ReadOnlySpan<byte> source, out RelayTacticalEvent ev)
    {
        ev = default;
        if (source.Length < 25 + 3 || source[3] != (byte)RelayMessageType.TacticalEvent) return false;
        Guid eventId = new(source.Slice(4, 16));
        byte kind = source[20];
        uint shardHash = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(21, 4));
        int offset = 25;
        byte nodeLen = source[offset++];
        if (nodeLen > MaxTelemetryTextBytes || source.Length < offset + nodeLen + 2) return false;
        string nodeId = DecodeTelemetryText(source.Slice(offset, nodeLen)) ?? "";
        offset += nodeLen;
        byte sumLen = source[offset++];
        if (sumLen > 64 || source.Length < offset + sumLen + 1) return false;
        string summary = sumLen == 0 ? "" : Encoding.UTF8.GetString(source.Slice(offset, sumLen));
        offset += sumLen;
        byte repLen = source[offset++];
        if (repLen > MaxTelemetryTextBytes || source.Length < offset + repLen) return false;
        string reporter = DecodeTelemetryText(source.Slice(offset, repLen)) ?? "";
        ev = new RelayTacticalEvent(eventId, kind, shardHash, nodeId, summary, reporter);
        return true;
    }

    /// <summary>
    /// Writes a route body: owner Guid and name, system, current stop, stop count and stops. A
    /// trailer of crew ids, voice callout, revision and actor id follows when it fits. Stops are
    /// written only as far as the room left after reserving the trailer.
    /// </summary>
    private static int WriteCargoRouteBody(Span<byte> dest, RelayCargoRoute route)
    {
        byte[] ownerNameBytes = EncodeTelemetryText(route.OwnerName);
        byte[] systemBytes = EncodeTelemetryText(route.SystemId);
        IReadOnlyList<RelayCargoStop> stopsList = route.Stops ?? Array.Empty<RelayCargoStop>();
        int stopCap = Math.Min(stopsList.Count, MaxCargoRouteStops);
        IReadOnlyList<Guid> crewList = route.CrewMemberIds ?? Array.Empty<Guid>();
        int crewCap = Math.Min(crewList.Count, MaxCargoCrewMembers);
        byte[] voiceBytes = string.IsNullOrWhiteSpace(route.VoiceCallout)
            ? Array.Empty<byte>()
            : EncodeBoundedUtf8(route.VoiceCallout, MaxCargoVoiceBytes);
        // crew (1 + 16*N) + voice (2 + len) + revision (4) + actor id (16)
        int trailerNeeded = 1 + crewCap * 16 + 2 + voiceBytes.Length + 4 + 16;

        // Minimum fixed part: owner Guid, the two length-prefixed texts, the current stop index
        // and the stop count byte. If even that does not fit, the body returns 0.
        int needed = 16 + (1 + ownerNameBytes.Length) + (1 + systemBytes.Length) + 1 + 1;
        if (dest.Length < needed) return 0;

        int offset = 0;
        route.OwnerId.TryWriteBytes(dest[offset..(offset + 16)]);
        offset += 16;
        dest[offset++] = (byte)ownerNameBytes.Length;
        ownerNameBytes.CopyTo(dest[offset..]);
        offset += ownerNameBytes.Length;
        dest[offset++] = (byte)systemBytes.Length;
        systemBytes.CopyTo(dest[offset..]);
        offset += systemBytes.Length;
        dest[offset++] = route.CurrentStopIndex;
        // This reserves the stop count byte and fills it in after the loop, once the number of
        // stops that fit is known.
        int stopCountOffset = offset++;

        int written = 0;
        // Stops may use everything except the trailer's bytes. For example, a 1391-byte body with
        // 2 crew and a 10-byte callout reserves 65 bytes, so stops must end by byte 1326. If the
        // trailer cannot fit at all, the budget equals offset and no stops are written.
        int stopBudget = Math.Max(offset, dest.Length - trailerNeeded);
        for (int i = 0; i < stopCap; i++)
        {
            RelayCargoStop stop = stopsList[i];
            byte[] nodeBytes = EncodeTelemetryText(stop.NodeId);
            byte[] locationBytes = EncodeTelemetryText(stop.LocationName);
            byte[] pickupBytes = EncodeBoundedUtf8(stop.PickupSummary, MaxCargoTextBytes);
            byte[] deliveryBytes = EncodeBoundedUtf8(stop.DeliverySummary, MaxCargoTextBytes);
            int stopNeeded = 2
                             + nodeBytes.Length + 1
                             + locationBytes.Length + 1
                             + pickupBytes.Length + 1
                             + deliveryBytes.Length;
            // Each stop takes 5 length and flag bytes plus its four texts. The first stop that
            // does not fit ends the loop, so later stops are dropped even if they are smaller.
            if (offset + stopNeeded > stopBudget) break;

            dest[offset++] = stop.IsCompleted ? (byte)1 : (byte)0;
            dest[offset++] = (byte)nodeBytes.Length;
            nodeBytes.CopyTo(dest[offset..]);
            offset += nodeBytes.Length;
            dest[offset++] = (byte)locationBytes.Length;
            locationBytes.CopyTo(dest[offset..]);
            offset += locationBytes.Length;
            dest[offset++] = (byte)pickupBytes.Length;
            pickupBytes.CopyTo(dest[offset..]);
            offset += pickupBytes.Length;
            dest[offset++] = (byte)deliveryBytes.Length;
            deliveryBytes.CopyTo(dest[offset..]);
            offset += deliveryBytes.Length;
            written++;
        }
        // The count records only the stops actually written, which can be fewer than Stops.Count
        // or the 10-stop cap.
        dest[stopCountOffset] = (byte)written;

        // The trailer is all or nothing. When it cannot fit, the body ends after the stops, and
        // the reader then leaves crew, callout, revision and actor id at their defaults.
        if (offset + trailerNeeded <= dest.Length)
        {
            dest[offset++] = (byte)crewCap;
            for (int i = 0; i < crewCap; i++)
            {
                crewList[i].TryWriteBytes(dest.Slice(offset, 16));
                offset += 16;
            }
            BinaryPrimitives.WriteUInt16LittleEndian(dest.Slice(offset, 2), (ushort)voiceBytes.Length);
            offset += 2;
            if (voiceBytes.Length > 0)
            {
                voiceBytes.CopyTo(dest.Slice(offset));
                offset += voiceBytes.Length;
            }
            BinaryPrimitives.WriteUInt32LittleEndian(dest.Slice(offset, 4), route.Revision);
            offset += 4;
            route.ActorId.TryWriteBytes(dest.Slice(offset, 16));
            offset += 16;
        }
        return offset;
    }

    /// <summary>
    /// Parses a route body, failing on any bad stop. The trailer after the stops is optional and
    /// read piece by piece, so a short or bad trailer still gives true with defaults.
    /// </summary>
    private static bool TryReadCargoRouteBody(ReadOnlySpan<byte> body, out RelayCargoRoute route)
    {
        route = default;
        if (body.Length < 16 + 1 + 1 + 1 + 1) return false;
        int offset = 0;
        Guid ownerId = new(body.Slice(offset, 16));
        offset += 16;
        byte ownerLen = body[offset++];
        // The +3 covers the system length, the current stop index and the stop count bytes that
        // must follow the owner name.
        if (ownerLen > MaxTelemetryTextBytes || body.Length < offset + ownerLen + 3) return false;
        string owner = DecodeTelemetryText(body.Slice(offset, ownerLen)) ?? "";
        offset += ownerLen;
        byte sysLen = body[offset++];
        if (sysLen > MaxTelemetryTextBytes || body.Length < offset + sysLen + 2) return false;
        // An empty system text decodes to null and is replaced by a fixed default system name.
        string system = DecodeTelemetryText(body.Slice(offset, sysLen)) ?? "STANTON";
        offset += sysLen;
        byte current = body[offset++];
        // A stop count above 10 is read as 10, not rejected, so any bytes for extra stops are left
        // for the trailer to read.
        int stopCount = Math.Min((int)body[offset++], MaxCargoRouteStops);
        var stops = new List<RelayCargoStop>(stopCount);
        for (int i = 0; i < stopCount; i++)
        {
            // Five bytes are the completion byte plus four length bytes. Only bit 0 of the
            // completion byte is used.
            if (body.Length < offset + 5) return false;
            bool done = (body[offset++] & 1) != 0;
            byte nodeLen = body[offset++];
            if (nodeLen > MaxTelemetryTextBytes || body.Length < offset + nodeLen + 3) return false;
            string node = DecodeTelemetryText(body.Slice(offset, nodeLen)) ?? "";
            offset += nodeLen;
            byte locLen = body[offset++];
            if (locLen > MaxTelemetryTextBytes || body.Length < offset + locLen + 2) return false;
            string loc = DecodeTelemetryText(body.Slice(offset, locLen)) ?? "";
            offset += locLen;
            byte pickupLen = body[offset++];
            if (pickupLen > MaxCargoTextBytes || body.Length < offset + pickupLen + 1) return false;
            string pickup = pickupLen == 0 ? "" : Encoding.UTF8.GetString(body.Slice(offset, pickupLen));
            offset += pickupLen;
            byte deliveryLen = body[offset++];
            if (deliveryLen > MaxCargoTextBytes || body.Length < offset + deliveryLen) return false;
            string delivery = deliveryLen == 0 ? "" : Encoding.UTF8.GetString(body.Slice(offset, deliveryLen));
            offset += deliveryLen;
            stops.Add(new RelayCargoStop(node, loc, done, pickup, delivery));
        }

        List<Guid>? crewIds = null;
        string? voiceCallout = null;
        uint revision = 0;
        Guid actorId = Guid.Empty;
        // Any byte after the stops starts the trailer. When the body ends exactly after the stops,
        // the route keeps its defaults: null crew, null callout, revision 0 and an empty actor.
        if (offset < body.Length)
        {
            int crewCount = Math.Min((int)body[offset++], MaxCargoCrewMembers);
            // The crew ids and the 2-byte callout length must both fit, or the rest of the trailer
            // is ignored.
            if (body.Length >= offset + crewCount * 16 + 2)
            {
                if (crewCount > 0)
                {
                    crewIds = new List<Guid>(crewCount);
                    for (int i = 0; i < crewCount; i++)
                    {
                        Guid cid = new Guid(body.Slice(offset, 16));
                        offset += 16;
                        // Empty Guids and duplicates are skipped, so the crew list can be shorter
                        // than the count sent. It stays null when the count is 0.
                        if (cid != Guid.Empty && !crewIds.Contains(cid)) crewIds.Add(cid);
                    }
                }
                ushort calloutLen = BinaryPrimitives.ReadUInt16LittleEndian(body.Slice(offset, 2));
                offset += 2;
                // A callout over 240 bytes, or past the end, ends parsing here. Revision and actor
                // id are then read only if their full width remains.
                if (calloutLen <= MaxCargoVoiceBytes && body.Length >= offset + calloutLen)
                {
                    if (calloutLen > 0) voiceCallout = Encoding.UTF8.GetString(body.Slice(offset, calloutLen));
                    offset += calloutLen;
                    if (body.Length >= offset + 4)
                    {
                        revision = BinaryPrimitives.ReadUInt32LittleEndian(body.Slice(offset, 4));
                        offset += 4;
                    }
                    if (body.Length >= offset + 16)
                    {
                        actorId = new Guid(body.Slice(offset, 16));
                    }
                }
            }
        }

        route = new RelayCargoRoute(ownerId, owner, system, current, stops, crewIds, voiceCallout, revision, actorId);
        return true;
    }

    /// <summary>
    /// Client route layout: prefix, token at 4, action at 8 and the route body from 9.
    /// </summary>
    public static int WriteClientCargoRoute(
        Span<byte> destination,
        uint token,
        RelayCargoRouteAction action,
        RelayCargoRoute route)
    {
        // 29 bytes is the smallest destination accepted here. It leaves at least 20 body bytes,
        // the minimum WriteCargoRouteBody needs for an owner Guid with empty texts.
        if (destination.Length < 4 + sizeof(uint) + 1 + 16 + 4) return 0;
        WritePrefix(destination, RelayMessageType.CargoRoute);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4, sizeof(uint)), token);
        destination[8] = (byte)action;
        // The body budget is capped so the whole datagram stays within 1400 bytes even when the
        // destination is larger. For example, a 2048-byte buffer gives the body 1391 bytes.
        int bodyBudget = Math.Min(destination.Length, MaxDatagramBytes) - 9;
        int bodyLen = WriteCargoRouteBody(destination.Slice(9, bodyBudget), route);
        if (bodyLen <= 0) return 0;
        return 9 + bodyLen;
    }

    /// <summary>
    /// Checks the 29-byte minimum and the type byte, then parses the body after the 9-byte header.
    /// </summary>
    public static bool TryReadClientCargoRoute(
        ReadOnlySpan<byte> source,
        out uint token,
        out RelayCargoRouteAction action,
        out RelayCargoRoute route)
    {
        token = 0;
        action = default;
        route = default;
        if (source.Length < 4 + sizeof(uint) + 1 + 16 + 4 || source[3] != (byte)RelayMessageType.CargoRoute) return false;
        token = BinaryPrimitives.ReadUInt32LittleEndian(source.Slice(4, sizeof(uint)));
        action = (RelayCargoRouteAction)source[8];
        return TryReadCargoRouteBody(source.Slice(9), out route);
    }

    /// <summary>
    /// Server route layout: prefix, action at 4 and the body from 5, with no token.
    /// </summary>
    public static int WriteServerCargoRoute(
        Span<byte> destination,
        RelayCargoRouteAction action,
        RelayCargoRoute route)
    {
        if (destination.Length < 4 + 1 + 16 + 4) return 0;
        WritePrefix(destination, RelayMessageType.CargoRoute);
        destination[4] = (byte)action;
        // Same 1400-byte cap as the client form, minus the 5-byte header, so the body gets at most
        // 1395 bytes.
        int bodyBudget = Math.Min(destination.Length, MaxDatagramBytes) - 4 - 1;
        int bodyLen = WriteCargoRouteBody(destination.Slice(5, bodyBudget), route);
        if (bodyLen <= 0) return 0;
        return 5 + bodyLen;
    }

    /// <summary>
    /// Checks the 25-byte minimum and the type byte, then parses the body from offset 5.
    /// </summary>
    public static bool TryReadServerCargoRoute(
        ReadOnlySpan<byte> source,
        out RelayCargoRouteAction action,
        out RelayCargoRoute route)
    {
        action = default;
        route = default;
        if (source.Length < 4 + 1 + 16 + 4 || source[3] != (byte)RelayMessageType.CargoRoute) return false;
        action = (RelayCargoRouteAction)source[4];
        return TryReadCargoRouteBody(source.Slice(5), out route);
    }
}
