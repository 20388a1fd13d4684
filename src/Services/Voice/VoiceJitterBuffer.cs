namespace dorvonix.Services.Voice;

/// <summary>
/// Orders one sender's voice packets by sequence for 20 ms playout. Playout starts once
/// PrefillFrames packets are queued, or after PrefillFrames ticks for a shorter burst. A missing
/// slot is rebuilt from the next packet's in-band FEC when that packet is already here, else
/// concealed; a gap longer than MaxConcealFrames is skipped. When the queue runs dry the talk
/// spurt is over and the next one prefills again. Not thread-safe: the caller locks.
/// </summary>
internal sealed class VoiceJitterBuffer
{
    public const int PrefillFrames = 3;
    public const int MaxFrames = 25;
    public const int MaxConcealFrames = 3;

    public enum FrameKind { None, Packet, Fec, Conceal }

    private readonly SortedDictionary<uint, (uint Net, byte[] Payload)> _packets = [];
    private bool _playing;
    private bool _hasNext;
    private uint _next;
    private int _waitTicks;
    private uint _lastNet;

    /// <summary>Packets that arrived after their slot had been played or given up.</summary>
    public long LatePackets { get; private set; }
    /// <summary>Slots that aged out with neither their packet nor FEC.</summary>
    public long LostFrames { get; private set; }
    public long FecRecovered { get; private set; }
    public long PlcFrames { get; private set; }
    public int Count => _packets.Count;
    public bool IsIdle => !_playing && _packets.Count == 0;

    /// <summary>
    /// Returns false for a late or duplicate packet. Past MaxFrames the oldest queued packet is
    /// dropped and counted lost, which bounds the delay.
    /// </summary>
    public bool Push(uint sequence, uint net, byte[] payload)
    {
        if (_hasNext && (int)(sequence - _next) < 0)
        {
            LatePackets++;
            return false;
        }
        if (!_packets.TryAdd(sequence, (net, payload)))
            return false;
        while (_packets.Count > MaxFrames)
        {
            var oldest = _packets.Keys.First();
            _packets.Remove(oldest);
            LostFrames++;
            _next = oldest + 1;
            _hasNext = true;
        }
        return true;
    }

    /// <summary>
    /// Gives the frame for the next 20 ms slot. For Packet the payload is that packet, for Fec it
    /// is the following packet (decode its FEC data), for Conceal and None it is null.
    /// </summary>
    public FrameKind Pop(out uint net, out byte[]? payload)
    {
        net = _lastNet;
        payload = null;
        if (!_playing)
        {
            if (_packets.Count == 0)
            {
                _waitTicks = 0;
                return FrameKind.None;
            }
            if (_packets.Count < PrefillFrames && ++_waitTicks < PrefillFrames)
                return FrameKind.None;
            _playing = true;
            _waitTicks = 0;
            _next = _packets.Keys.First();
            _hasNext = true;
        }

        if (_packets.Remove(_next, out var packet))
        {
            _next++;
            net = _lastNet = packet.Net;
            payload = packet.Payload;
            return FrameKind.Packet;
        }
        if (_packets.Count == 0)
        {
            // Drained: the talk spurt ended (or stalled); wait for a fresh prefill.
            _playing = false;
            return FrameKind.None;
        }

        var first = _packets.Keys.First();
        var gap = (int)(first - _next);
        if (gap > MaxConcealFrames)
        {
            // Too long to conceal: count the hole lost and resume at the first queued packet.
            LostFrames += gap;
            _next = first;
            _packets.Remove(first, out packet);
            _next++;
            net = _lastNet = packet.Net;
            payload = packet.Payload;
            return FrameKind.Packet;
        }
        _next++;
        if (gap == 1)
        {
            // The packet after the hole is here: its FEC data rebuilds the missing frame.
            FecRecovered++;
            var following = _packets[first];
            net = _lastNet = following.Net;
            payload = following.Payload;
            return FrameKind.Fec;
        }
        LostFrames++;
        PlcFrames++;
        return FrameKind.Conceal;
    }
}
