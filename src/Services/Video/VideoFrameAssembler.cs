using dorvonix.Relay.Protocol;

namespace dorvonix.Services.Video;

/// <summary>
/// Joins the fragments of one publisher's frames back into whole Annex-B frames. Frame ids rise by
/// one per frame; a frame that is superseded before all its fragments arrived, or a gap in the ids,
/// counts as lost. After a loss (and at the start) only a keyframe is handed on, since the frames
/// in between would decode to garbage.
/// </summary>
internal sealed class VideoFrameAssembler
{
    /// <summary>Flag bit of a fragment whose frame is a keyframe.</summary>
    public const byte FlagKeyframe = 1;
    /// <summary>Flag bit of a fragment whose frame is HEVC rather than H.264.</summary>
    public const byte FlagHevc = 2;

    private readonly byte[]?[] _parts = new byte[]?[RelayProtocol.MaxVideoFragments];
    private bool _inFrame;
    private uint _frameId;
    private int _count;
    private int _received;
    private bool _anyCompleted;
    private uint _lastCompleted;
    private bool _needKeyframe = true;

    /// <summary>
    /// Adds one fragment. Returns the whole frame once its last fragment is in, else null.
    /// <paramref name="needKeyframe"/> is true while frames are being dropped for want of a
    /// keyframe; the caller asks the publisher for one.
    /// </summary>
    public byte[]? Add(RelayVideoFragment fragment, out bool needKeyframe)
    {
        needKeyframe = false;
        if (_inFrame && fragment.FrameId != _frameId)
        {
            // A late fragment of an older frame is ignored; a newer frame ends the current one.
            if ((int)(fragment.FrameId - _frameId) < 0) return null;
            _inFrame = false;
            _needKeyframe = true;
        }

        if (!_inFrame)
        {
            if (_anyCompleted && (int)(fragment.FrameId - _lastCompleted) <= 0) return null;
            if (_anyCompleted && fragment.FrameId != _lastCompleted + 1) _needKeyframe = true;
            _inFrame = true;
            _frameId = fragment.FrameId;
            _count = fragment.FragmentCount;
            _received = 0;
            Array.Clear(_parts);
        }

        if (fragment.FragmentCount != _count || _parts[fragment.FragmentIndex] is not null) return null;
        _parts[fragment.FragmentIndex] = fragment.Payload;
        if (++_received < _count) return null;

        _inFrame = false;
        _anyCompleted = true;
        _lastCompleted = _frameId;
        if (_needKeyframe && (fragment.Flags & FlagKeyframe) == 0)
        {
            needKeyframe = true;
            return null;
        }
        _needKeyframe = false;

        int length = 0;
        for (int i = 0; i < _count; i++) length += _parts[i]!.Length;
        var frame = new byte[length];
        int offset = 0;
        for (int i = 0; i < _count; i++)
        {
            _parts[i]!.CopyTo(frame, offset);
            offset += _parts[i]!.Length;
            _parts[i] = null;
        }
        return frame;
    }
}
