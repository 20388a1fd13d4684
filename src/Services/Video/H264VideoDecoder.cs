/*
 * Turns whole Annex-B frames into BGRA pictures through a Media Foundation decoder transform. The
 * constructor finds a synchronous decoder MFT for H.264 or HEVC with NV12 output and configures
 * it. Decode wraps each frame in a timed sample and pushes it in. It then drains every picture the
 * decoder is ready to hand out and converts the newest from NV12 to BGRA in managed code. All work
 * on the transform runs under one lock, and once Dispose has run, Decode returns false.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice;
using Vortice.MediaFoundation;

namespace dorvonix.Services.Video;

/// <summary>
/// Decodes Annex-B H.264 or HEVC frames, as <see cref="H264VideoEncoder"/> produces them, with the
/// Media Foundation decoder MFT to NV12 and converts that to BGRA. The BGRA buffer is rented from
/// <see cref="ArrayPool{T}.Shared"/>; whoever receives it returns it.
/// </summary>
public sealed class H264VideoDecoder : IDisposable
{
    private const uint MftEnumFlagSyncMft = 0x1;
    private const uint MftEnumFlagSortAndFilter = 0x40;
    /// <summary>
    /// If the decoder's output stream info has either flag set, the decoder supplies its own output
    /// samples, so TryReadOutput must not allocate one.
    /// </summary>
    private const int MftOutputStreamProvidesSamples = 0x100;
    private const int MftOutputStreamCanProvideSamples = 0x200;
    private const uint InterlaceModeProgressive = 2u;
    // MF_E_TRANSFORM_STREAM_CHANGE (mferror.h): the output type must be set again.
    private const int MfTransformStreamChange = unchecked((int)0xC00D6D61);

    // MF_LOW_LATENCY: the decoder hands each frame out as soon as it is decoded.
    private static readonly Guid LowLatencyKey = new("9C27891A-ED7A-40E1-88E8-B22727A024EE");
    private static readonly Guid Nv12Guid = VideoFormatGuids.FromFourCC(new FourCC("NV12"));
    private static readonly Guid H264Guid = VideoFormatGuids.FromFourCC(new FourCC("H264"));
    private static readonly Guid HevcGuid = VideoFormatGuids.FromFourCC(new FourCC("HEVC"));

    /// <summary>
    /// Guards _transform, _sampleTime100Ns and _disposed, so Decode and Dispose never use the
    /// transform at the same time.
    /// </summary>
    private readonly object _sync = new();
    private IMFTransform? _transform;
    /// <summary>
    /// Running timestamp for input samples, advanced by one fixed frame duration per sample
    /// created.
    /// </summary>
    private long _sampleTime100Ns;
    private bool _disposed;

    public int Width { get; }
    public int Height { get; }
    public bool IsHevc { get; }

    /// <summary>False when no decoder MFT for the codec could be created.</summary>
    public bool IsAvailable => _transform is not null;

    /// <summary>
    /// Width and height set the decoder's input and output types and the size of every BGRA buffer.
    /// Failures are logged and leave IsAvailable false instead of throwing.
    /// </summary>
    public H264VideoDecoder(int width, int height, bool hevc)
    {
        Width = width;
        Height = height;
        IsHevc = hevc;
        try
        {
            MfInit.EnsureStarted();
            _transform = CreateDecoder();
        }
        catch (Exception ex)
        {
            App.Log("VIDEO DECODER INIT", ex);
        }
        // Reached both when creation threw and when no candidate could be activated and
        // configured.
        if (_transform is null)
            App.Log($"VIDEO DECODER FAILED // NO {(hevc ? "HEVC" : "H.264")} DECODER AVAILABLE");
    }

    /// <summary>
    /// Feeds one whole frame. Returns true with a rented BGRA buffer (Width * Height * 4 bytes used)
    /// when the decoder produced a picture.
    /// </summary>
    public bool Decode(byte[] annexB, out byte[] bgra)
    {
        // Every false return leaves an empty array, never null, in bgra.
        bgra = Array.Empty<byte>();
        lock (_sync)
        {
            // An empty frame is ignored without touching the decoder or the sample clock.
            if (_disposed || _transform is null || annexB.Length == 0) return false;
            try
            {
                using (var sample = CreateInputSample(annexB))
                    _transform.ProcessInput(0, sample, 0);
                // The newest picture wins when the decoder hands out more than one.
                byte[]? latest = null;
                // Output is pulled until TryReadOutput reports nothing more, so one call can yield
                // zero, one or several pictures.
                while (TryReadOutput(out var picture))
                {
                    // Each superseded picture goes straight back to the pool, so only the returned
                    // buffer stays rented.
                    if (latest is not null) ArrayPool<byte>.Shared.Return(latest);
                    latest = picture;
                }
                if (latest is null) return false;
                bgra = latest;
                return true;
            }
            catch (Exception ex)
            {
                // A failure costs only this frame; the transform stays in place for the next call.
                App.Log("VIDEO DECODE", ex);
                return false;
            }
        }
    }

    /// <summary>
    /// Tries the matching decoder MFTs in enumeration order and keeps the first one that activates
    /// and accepts Configure.
    /// </summary>
    private IMFTransform? CreateDecoder()
    {
        var inInfo = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = IsHevc ? HevcGuid : H264Guid };
        var outInfo = new RegisterTypeInfo { GuidMajorType = MediaTypeGuids.Video, GuidSubtype = Nv12Guid };
        var candidates = H264VideoEncoder.EnumerateTransforms(
            TransformCategoryGuids.VideoDecoder, MftEnumFlagSyncMft | MftEnumFlagSortAndFilter, inInfo, outInfo);
        try
        {
            foreach (var candidate in candidates)
            {
                IMFTransform? mft = null;
                try
                {
                    candidate.ActivateObject(typeof(IMFTransform).GUID, out mft);
                    if (mft is null) continue;
                    Configure(mft);
                    return mft;
                }
                catch
                {
                    // A candidate that activates but rejects the media types or messages is
                    // released, and the next one is tried.
                    mft?.Dispose();
                }
            }
        }
        finally
        {
            // Every activation object is released, whether a transform was kept, none matched, or
            // an exception escaped.
            foreach (var c in candidates) c.Dispose();
        }
        return null;
    }

    /// <summary>
    /// Input type first, then output type, then the streaming messages; a throw anywhere here makes
    /// CreateDecoder drop this candidate.
    /// </summary>
    private void Configure(IMFTransform mft)
    {
        try
        {
            using var attrs = mft.Attributes;
            attrs.Set(LowLatencyKey, 1u);
        }
        catch
        {
            // Decoders without the attribute still work, only with more delay.
        }

        using (var inType = MediaFactory.MFCreateMediaType())
        {
            inType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            inType.Set(MediaTypeAttributeKeys.Subtype, IsHevc ? HevcGuid : H264Guid);
            inType.Set(MediaTypeAttributeKeys.InterlaceMode, InterlaceModeProgressive);
            // Width goes into the high 32 bits and height into the low ones; for example, 1280x720
            // packs to 0x00000500000002D0.
            inType.Set(MediaTypeAttributeKeys.FrameSize, PackPair(Width, Height));
            mft.SetInputType(0, inType, 0);
        }
        SetOutputType(mft);
        mft.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, UIntPtr.Zero);
        mft.ProcessMessage(TMessageType.MessageNotifyStartOfStream, UIntPtr.Zero);
    }

    /// <summary>
    /// Also called after a stream change, which is why building the NV12 type lives in its own
    /// method.
    /// </summary>
    private void SetOutputType(IMFTransform mft)
    {
        using var outType = MediaFactory.MFCreateMediaType();
        outType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
        outType.Set(MediaTypeAttributeKeys.Subtype, Nv12Guid);
        outType.Set(MediaTypeAttributeKeys.InterlaceMode, InterlaceModeProgressive);
        outType.Set(MediaTypeAttributeKeys.FrameSize, PackPair(Width, Height));
        // The stride equals the width, which CopyToBgra relies on when it derives the row count
        // from the buffer length.
        outType.Set(MediaTypeAttributeKeys.DefaultStride, (uint)Width);
        mft.SetOutputType(0, outType, 0);
    }

    /// <summary>
    /// Copies the frame into a new memory buffer; the caller owns and disposes the returned sample.
    /// </summary>
    private IMFSample CreateInputSample(byte[] data)
    {
        var sample = MediaFactory.MFCreateSample();
        using var buffer = MediaFactory.MFCreateMemoryBuffer(data.Length);
        buffer.Lock(out IntPtr ptr, out _, out _);
        try
        {
            Marshal.Copy(data, 0, ptr, data.Length);
        }
        finally
        {
            buffer.Unlock();
        }
        // CurrentLength must be set, or the buffer would report no valid data to the decoder.
        buffer.CurrentLength = data.Length;
        sample.AddBuffer(buffer);
        sample.SampleTime = _sampleTime100Ns;
        // Each sample lasts 333,333 units of 100 ns (about 33.3 ms), so timestamps advance as for
        // a steady 30 frames per second, whatever the real rate.
        sample.SampleDuration = 333_333;
        _sampleTime100Ns += 333_333;
        return sample;
    }

    // One ProcessOutput call. A stream change resets the output type and asks again; "need more
    // input" and other failures end with false.
    private bool TryReadOutput(out byte[] bgra)
    {
        bgra = Array.Empty<byte>();
        // At most two passes; the second runs only after a stream change has reset the output
        // type.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            OutputStreamInfo si = _transform!.GetOutputStreamInfo(0);
            // When the decoder provides samples, Sample stays null in the request and
            // ProcessOutput fills it in.
            bool providerAllocates = (si.Flags & (MftOutputStreamProvidesSamples | MftOutputStreamCanProvideSamples)) != 0;
            IMFSample? allocated = null;
            if (!providerAllocates)
            {
                allocated = MediaFactory.MFCreateSample();
                // The buffer holds at least one NV12 picture of width*height*3/2 bytes (1280x720
                // needs 1,382,400), or more if the stream info asks for it.
                using var outBuffer = MediaFactory.MFCreateMemoryBuffer(Math.Max(Width * Height * 3 / 2, (int)si.Size));
                allocated.AddBuffer(outBuffer);
            }

            try
            {
                var outBuffers = new OutputDataBuffer { StreamID = 0, Sample = allocated };
                // The HRESULT is checked here rather than caught, so a stream change can be told
                // apart from need-more-input and other failures.
                Result result = _transform.ProcessOutput(ProcessOutputFlags.None, 1, ref outBuffers, out _);
                if (result.Code == MfTransformStreamChange)
                {
                    SetOutputType(_transform);
                    continue;
                }
                // Need-more-input also ends here and simply stops the drain loop in Decode.
                if (result.Failure) return false;

                var produced = allocated ?? outBuffers.Sample;
                if (produced is null) return false;
                try
                {
                    return CopyToBgra(produced, out bgra);
                }
                finally
                {
                    // A decoder-provided sample is released here; one allocated by this method is
                    // released by the outer finally.
                    if (allocated is null) produced.Dispose();
                }
            }
            finally
            {
                allocated?.Dispose();
            }
        }
        return false;
    }

    private unsafe bool CopyToBgra(IMFSample sample, out byte[] bgra)
    {
        bgra = Array.Empty<byte>();
        // A contiguous buffer lets both NV12 planes be read as one span, even if the sample holds
        // several buffers.
        using var contig = sample.ConvertToContiguousBuffer();
        contig.Lock(out IntPtr ptr, out _, out int curLen);
        try
        {
            // The luma plane may be taller than the picture (rows padded to 16); its row count
            // follows from the NV12 size 3/2 * stride * rows, with the stride set to the width.
            int rows = curLen * 2 / 3 / Width;
            // For 1920x1080 padded to 1088 rows, curLen is 1920*1088*3/2 = 3,133,440, which gives
            // 1088 rows. A buffer shorter than the picture fails here, before anything is rented.
            if (rows < Height) return false;
            // Rent may return a larger array; only the first Width*Height*4 bytes are written.
            bgra = ArrayPool<byte>.Shared.Rent(Width * Height * 4);
            // Rows is passed apart from Height so that the chroma plane is found after the padded
            // luma rows.
            Nv12ToBgra(new ReadOnlySpan<byte>((void*)ptr, curLen), Width, rows, Width, Height, bgra);
            return true;
        }
        finally
        {
            contig.Unlock();
        }
    }

    /// <summary>BT.601 limited-range NV12 to opaque BGRA.</summary>
    private static void Nv12ToBgra(ReadOnlySpan<byte> nv12, int stride, int rows, int width, int height, byte[] bgra)
    {
        // The chroma plane starts after all stride*rows luma bytes, padding included, and holds
        // one interleaved U,V row for every two luma rows.
        var uv = nv12[(stride * rows)..];
        for (int y = 0; y < height; y++)
        {
            var yRow = nv12.Slice(y * stride, width);
            var uvRow = uv[((y / 2) * stride)..];
            int o = y * width * 4;
            for (int x = 0; x < width; x++)
            {
                // Fixed-point math with 8 fractional bits. Y=16 with neutral chroma (128) gives
                // (0+128)>>8 = 0 in every channel. Y=235 gives (298*219+128)>>8 = 255.
                int c = 298 * (yRow[x] - 16);
                // x & ~1 picks the pair shared by two neighbouring pixels; for example, x=5 reads
                // U at offset 4 and V at offset 5.
                int d = uvRow[x & ~1] - 128;
                int e = uvRow[(x & ~1) + 1] - 128;
                // Channels are written in B, G, R, A order, with alpha fixed at 255.
                bgra[o++] = Clamp((c + 516 * d + 128) >> 8);
                bgra[o++] = Clamp((c - 100 * d - 208 * e + 128) >> 8);
                bgra[o++] = Clamp((c + 409 * e + 128) >> 8);
                bgra[o++] = 255;
            }
        }
    }

    /// <summary>
    /// Keeps overshooting results, such as 300 or -20, inside the byte range.
    /// </summary>
    private static byte Clamp(int v) => (byte)Math.Clamp(v, 0, 255);

    private static ulong PackPair(int hi, int lo) => ((ulong)(uint)hi << 32) | (uint)lo;

    /// <summary>
    /// Uses the same lock as Decode, so a running Decode finishes before teardown. End-of-stream is
    /// best effort, and the transform is released either way; repeated calls do nothing.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            if (_transform is null) return;
            try
            {
                _transform.ProcessMessage(TMessageType.MessageNotifyEndOfStream, UIntPtr.Zero);
            }
            catch
            {
                // Already torn down.
            }
            _transform.Dispose();
            _transform = null;
        }
    }
}
