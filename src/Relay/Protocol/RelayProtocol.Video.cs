using System.Buffers.Binary;

namespace dorvonix.Relay.Protocol;

/// <summary>
/// Video control messages, shared by the relay's video server and the video client. Each starts
/// with its RelayVideoMessageType byte. Over UDP one message is the payload of a VideoControl
/// datagram; over the TCP video channel on the relay port every message is preceded by its length
/// as a little-endian ushort, and the first message must be Hello.
/// <list type="bullet">
/// <item>Hello (client): token u32, client id, room hash 16.</item>
/// <item>HelloAck (relay): status (AdminDenied 0, AdminOk 1, AdminDisabled 2 when video is off),
/// quality preset, max fps. A Hello over UDP is answered the same way.</item>
/// <item>WatchStart, WatchHeartbeat, WatchStop, KeyframeRequest (viewer): net id, publisher id,
/// profile. A watch lapses after 10 s without a heartbeat. The relay sends KeyframeRequest to the
/// publisher with its own id.</item>
/// <item>PublishControl (relay to publisher): publish 0/1, net id, profile, quality, max fps,
/// viewer name (length and UTF-8, at most 32 bytes).</item>
/// <item>Status: client id, net id, VideoFeedStatus. The publisher sends its own id; the relay
/// passes it to each viewer with the publisher's id.</item>
/// <item>Frame: a whole VideoFrame datagram, in client form from a publisher and in relay form to
/// a viewer, so TryReadClientVideoFrame and TryReadRelayVideoFrame read it.</item>
/// </list>
/// </summary>
public static partial class RelayProtocol
{
    public const int MaxVideoMessageBytes = 1 + MaxDatagramBytes;

    public static bool TryReadVideoMessageType(ReadOnlySpan<byte> message, out RelayVideoMessageType type)
    {
        type = message.IsEmpty ? default : (RelayVideoMessageType)message[0];
        return !message.IsEmpty;
    }

    public static int WriteVideoHello(Span<byte> destination, uint token, Guid clientId, ReadOnlySpan<byte> roomHash)
    {
        if (roomHash.Length != 16 || destination.Length < 37) return 0;
        destination[0] = (byte)RelayVideoMessageType.Hello;
        BinaryPrimitives.WriteUInt32LittleEndian(destination[1..], token);
        clientId.TryWriteBytes(destination.Slice(5, 16));
        roomHash.CopyTo(destination.Slice(21, 16));
        return 37;
    }

    public static bool TryReadVideoHello(ReadOnlySpan<byte> source, out uint token, out Guid clientId, out ReadOnlySpan<byte> roomHash)
    {
        token = 0; clientId = Guid.Empty; roomHash = default;
        if (source.Length < 37 || source[0] != (byte)RelayVideoMessageType.Hello) return false;
        token = BinaryPrimitives.ReadUInt32LittleEndian(source[1..]);
        clientId = new Guid(source.Slice(5, 16));
        roomHash = source.Slice(21, 16);
        return token != 0 && clientId != Guid.Empty;
    }

    public static int WriteVideoHelloAck(Span<byte> destination, byte status, VideoQualityPreset quality, int maxFps)
    {
        if (destination.Length < 4) return 0;
        destination[0] = (byte)RelayVideoMessageType.HelloAck;
        destination[1] = status;
        destination[2] = (byte)quality;
        destination[3] = (byte)Math.Clamp(maxFps, 0, 255);
        return 4;
    }

    public static bool TryReadVideoHelloAck(ReadOnlySpan<byte> source, out byte status, out VideoQualityPreset quality, out int maxFps)
    {
        status = AdminDenied; quality = default; maxFps = 0;
        if (source.Length < 4 || source[0] != (byte)RelayVideoMessageType.HelloAck) return false;
        status = source[1];
        quality = (VideoQualityPreset)source[2];
        maxFps = source[3];
        return true;
    }

    /// <summary>WatchStart, WatchHeartbeat, WatchStop and KeyframeRequest share this layout.</summary>
    public static int WriteVideoWatch(Span<byte> destination, RelayVideoMessageType type, Guid netId, Guid publisherId, VideoProfile profile = VideoProfile.Grid)
    {
        if (!IsWatchMessage(type) || destination.Length < 34) return 0;
        destination[0] = (byte)type;
        netId.TryWriteBytes(destination.Slice(1, 16));
        publisherId.TryWriteBytes(destination.Slice(17, 16));
        destination[33] = (byte)profile;
        return 34;
    }

    public static bool TryReadVideoWatch(ReadOnlySpan<byte> source, out RelayVideoMessageType type, out Guid netId, out Guid publisherId, out VideoProfile profile)
    {
        type = default; netId = Guid.Empty; publisherId = Guid.Empty; profile = VideoProfile.Grid;
        if (source.Length < 34 || !IsWatchMessage((RelayVideoMessageType)source[0])) return false;
        type = (RelayVideoMessageType)source[0];
        netId = new Guid(source.Slice(1, 16));
        publisherId = new Guid(source.Slice(17, 16));
        profile = source[33] == (byte)VideoProfile.Solo ? VideoProfile.Solo : VideoProfile.Grid;
        return netId != Guid.Empty && publisherId != Guid.Empty;
    }

    private static bool IsWatchMessage(RelayVideoMessageType type) =>
        type is RelayVideoMessageType.WatchStart or RelayVideoMessageType.WatchHeartbeat
            or RelayVideoMessageType.WatchStop or RelayVideoMessageType.KeyframeRequest;

    public static int WriteVideoPublishControl(Span<byte> destination, bool publish, Guid netId, VideoProfile profile,
        VideoQualityPreset quality, int maxFps, string? viewerName)
    {
        byte[] name = EncodeTelemetryText(viewerName);
        int total = 1 + 1 + 16 + 3 + 1 + name.Length;
        if (destination.Length < total) return 0;
        destination[0] = (byte)RelayVideoMessageType.PublishControl;
        destination[1] = publish ? (byte)1 : (byte)0;
        netId.TryWriteBytes(destination.Slice(2, 16));
        destination[18] = (byte)profile;
        destination[19] = (byte)quality;
        destination[20] = (byte)Math.Clamp(maxFps, 0, 255);
        destination[21] = (byte)name.Length;
        name.CopyTo(destination[22..]);
        return total;
    }

    public static bool TryReadVideoPublishControl(ReadOnlySpan<byte> source, out bool publish, out Guid netId, out VideoProfile profile,
        out VideoQualityPreset quality, out int maxFps, out string? viewerName)
    {
        publish = false; netId = Guid.Empty; profile = VideoProfile.Grid; quality = default; maxFps = 0; viewerName = null;
        if (source.Length < 22 || source[0] != (byte)RelayVideoMessageType.PublishControl) return false;
        byte nameLength = source[21];
        if (nameLength > MaxTelemetryTextBytes || source.Length < 22 + nameLength) return false;
        publish = source[1] != 0;
        netId = new Guid(source.Slice(2, 16));
        profile = (VideoProfile)source[18];
        quality = (VideoQualityPreset)source[19];
        maxFps = source[20];
        viewerName = DecodeTelemetryText(source.Slice(22, nameLength));
        return netId != Guid.Empty;
    }

    public static int WriteVideoStatus(Span<byte> destination, Guid clientId, Guid netId, VideoFeedStatus status)
    {
        if (destination.Length < 34) return 0;
        destination[0] = (byte)RelayVideoMessageType.Status;
        clientId.TryWriteBytes(destination.Slice(1, 16));
        netId.TryWriteBytes(destination.Slice(17, 16));
        destination[33] = (byte)status;
        return 34;
    }

    public static bool TryReadVideoStatus(ReadOnlySpan<byte> source, out Guid clientId, out Guid netId, out VideoFeedStatus status)
    {
        clientId = Guid.Empty; netId = Guid.Empty; status = default;
        if (source.Length < 34 || source[0] != (byte)RelayVideoMessageType.Status) return false;
        clientId = new Guid(source.Slice(1, 16));
        netId = new Guid(source.Slice(17, 16));
        status = (VideoFeedStatus)source[33];
        return netId != Guid.Empty;
    }

    public static int WriteVideoFrameMessage(Span<byte> destination, ReadOnlySpan<byte> frameDatagram)
    {
        int total = 1 + frameDatagram.Length;
        if (frameDatagram.IsEmpty || total > MaxVideoMessageBytes || destination.Length < total) return 0;
        destination[0] = (byte)RelayVideoMessageType.Frame;
        frameDatagram.CopyTo(destination[1..]);
        return total;
    }

    public static bool TryReadVideoFrameMessage(ReadOnlySpan<byte> source, out ReadOnlySpan<byte> frameDatagram)
    {
        frameDatagram = default;
        if (source.Length < 2 || source[0] != (byte)RelayVideoMessageType.Frame) return false;
        frameDatagram = source[1..];
        return true;
    }
}
