/*
 * Encodes raw NV12 frames into an Annex-B H.264 or HEVC stream through a Media Foundation encoder
 * transform, trying hardware HEVC (only when requested), then hardware H.264, then software H.264.
 * The constructor and Reconfigure run InitializeMft, which enumerates candidate MFTs and keeps the
 * first one that accepts an output type, an input type and the streaming messages. Encode wraps
 * each frame in a timestamped sample and feeds it to the MFT. An async MFT gets its input gated by
 * event tokens, and a sync MFT gets one plain input and output call; any encoded output is then
 * pulled. ProcessAnnexB caches parameter sets seen in the output and prepends them to keyframes
 * that lack them. One lock guards the transform and all per-stream state, and an encode failure
 * drops to the next tier and retries the same frame once.
 */
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice;
using Vortice.MediaFoundation;

namespace dorvonix.Services.Video
{
    /// <summary>
    /// Video encoder on top of the Media Foundation encoder MFTs (HEVC or H.264), fed NV12 frames.
    /// A hardware HEVC encoder is tried first when requested, then hardware H.264, then software H.264.
    /// The hardware MFT takes an asynchronous path (ProcessInput/ProcessOutput gated behind
    /// METransformNeedInput/METransformHaveOutput events); the software MFT stays synchronous. Output is
    /// Annex-B, with VPS/SPS/PPS tracked so keyframes can be prefixed with them.
    /// </summary>
    public sealed class H264VideoEncoder : IDisposable
    {
        /// <summary>
        /// Passed as the CodecAPI rate-control mode in ConfigureEncoderMft, together with the mean
        /// and 135% peak bitrates set there.
        /// </summary>
        private const uint RateControlPeakConstrainedVbr = 1u;
        /// <summary>
        /// Compared against IMFMediaEvent.EventType in EncodeCore and DrainAsyncOutput; other event
        /// types are skipped.
        /// </summary>
        private const int MeTransformNeedInput = 601;   // METransformNeedInput (MEError.h)
        private const int MeTransformHaveOutput = 602;  // METransformHaveOutput (MEError.h)

        // MFT_ENUM_FLAG values (mfapi.h).
        private const uint MftEnumFlagSyncMft = 0x1;
        /// <summary>
        /// TryCreateEncoder ORs these: a hardware search uses 0x4 | 0x2 | 0x40 = 0x46, and a
        /// software search uses 0x1 | 0x40 = 0x41.
        /// </summary>
        private const uint MftEnumFlagAsyncMft = 0x2;
        private const uint MftEnumFlagHardware = 0x4;
        private const uint MftEnumFlagSortAndFilter = 0x40;

        // MFT_OUTPUT_STREAM_INFO_FLAGS values (mftransform.h).
        private const int MftOutputStreamProvidesSamples = 0x100;
        /// <summary>
        /// If either flag is set, TryReadOutputSample passes a null sample and takes back the one
        /// the MFT fills.
        /// </summary>
        private const int MftOutputStreamCanProvideSamples = 0x200;

        // MFVideoInterlace_Progressive (mfobjects.h).
        private const uint InterlaceModeProgressive = 2u;

        // NAL unit types.
        private const int HevcNalVps = 32;
        private const int HevcNalSps = 33;
        private const int HevcNalPps = 34;
        /// <summary>
        /// The H.264 values are matched against the low five bits of the NAL header byte in
        /// ProcessAnnexB, and the HEVC ones against bits 1 to 6.
        /// </summary>
        private const int H264NalIdr = 5;
        private const int H264NalSps = 7;
        private const int H264NalPps = 8;

        /// <summary>
        /// These are the settings the current MFT was configured with. Encode rejects frames of any
        /// other size, and Reconfigure compares against them to skip a rebuild.
        /// </summary>
        private int _width;
        private int _height;
        /// <summary>
        /// Always clamped to 1..30, so the 10,000,000 / _fps sample duration can never divide by
        /// zero; a request for 60 is stored as 30.
        /// </summary>
        private int _fps;
        private int _bitrate;
        /// <summary>
        /// Stays true after HEVC has been disabled, so InitializeMft checks _hevcDisabled as well
        /// before trying HEVC.
        /// </summary>
        private bool _preferHevc;

        /// <summary>
        /// Null when no candidate could be configured; Encode then returns false for every frame
        /// until Reconfigure builds a new encoder.
        /// </summary>
        private IMFTransform? _transform;
        /// <summary>
        /// Set only for async MFTs whose COM object answered the QueryInterface in
        /// ConfigureEncoderMft.
        /// </summary>
        private IMFMediaEventGenerator? _eventGen;
        /// <summary>
        /// Null when the MFT's COM object is not an ICodecApi; keyframe forcing and the
        /// rate-control tuning are then skipped.
        /// </summary>
        private ICodecApi? _codecApi;
        // True when the MFT is Unlocked-and-Async: inputs must be gated on METransformNeedInput events.
        private bool _isAsync;
        // Count of outstanding METransformNeedInput tokens (each licenses exactly one ProcessInput).
        private int _pendingNeedInput;
        private bool _isHardware;
        private bool _isHevc;
        /// <summary>
        /// Volatile because ForceNextKeyframe writes it without taking _sync, while EncodeCore
        /// reads and clears it under the lock.
        /// </summary>
        private volatile bool _forceKeyframePending;
        /// <summary>
        /// Held by Reconfigure, Encode and Dispose around every use of the transform and its
        /// queues; ForceNextKeyframe does not take it.
        /// </summary>
        private readonly object _sync = new();

        /// <summary>
        /// Each cached parameter set is stored with a 4-byte start code in front. ReleaseMft clears
        /// them so a new encoder's sets are never mixed with an old one's.
        /// </summary>
        private byte[]? _vps;   // HEVC only
        private byte[]? _sps;
        private byte[]? _pps;

        /// <summary>
        /// Running presentation time in 100 ns units. ReleaseMft does not reset it, so timestamps
        /// keep rising across reconfigurations.
        /// </summary>
        private long _sampleTime100Ns;
        /// <summary>
        /// Once set, later InitializeMft calls on this instance never try HEVC again, even when
        /// Reconfigure asks for it.
        /// </summary>
        private bool _hevcDisabled;
        // Encoded frames read from the async MFT but not yet returned, oldest first.
        private readonly Queue<(byte[] Frame, bool Key)> _pendingOutput = new();
        /// <summary>
        /// Set once by Dispose; afterwards Encode returns false and Reconfigure returns at once.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Reflects the tier chosen by the last successful InitializeMft and is read without the
        /// lock.
        /// </summary>
        public bool IsHardware => _isHardware;

        public bool IsHevc => _isHevc;

        public H264VideoEncoder(int width, int height, int fps, int bitrate, bool preferHevc = false)
        {
            // Called before any Media Foundation object is created in InitializeMft.
            MfInit.EnsureStarted();
            _width = width;
            _height = height;
            _fps = Math.Clamp(fps, 1, 30);
            _bitrate = bitrate;
            _preferHevc = preferHevc;
            // May leave _transform null when no encoder could be configured; the constructor does
            // not throw in that case.
            InitializeMft();
        }

        /// <summary>
        /// Takes effect on the next EncodeCore call. InitializeMft also sets this flag, so each new
        /// encoder starts with a keyframe request.
        /// </summary>
        public void ForceNextKeyframe() => _forceKeyframePending = true;

        /// <summary>Re-creates the encoder for a new geometry/frame rate/bitrate/codec.</summary>
        public void Reconfigure(int width, int height, int fps, int bitrate, bool preferHevc = false)
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }

                // Compared after clamping, so asking a 30 fps encoder for 60 fps counts as no
                // change.
                int clampedFps = Math.Clamp(fps, 1, 30);
                // Folds in _hevcDisabled, so a caller who keeps asking for HEVC after a fallback
                // does not force a rebuild on every call.
                bool wantHevc = preferHevc && !_hevcDisabled;
                // A null _transform always forces a rebuild, which gives an earlier failed
                // initialization another try.
                if (_width == width && _height == height && _fps == clampedFps && _bitrate == bitrate && _isHevc == wantHevc && _transform is not null)
                {
                    return;
                }

                _width = width;
                _height = height;
                _fps = clampedFps;
                _bitrate = bitrate;
                _preferHevc = preferHevc;

                // ReleaseMft also drops queued output and cached parameter sets, so frames still
                // held inside the old MFT are lost.
                ReleaseMft();
                InitializeMft();
            }
        }

        /// <summary>
        /// Returns true only when an encoded frame comes out of this call. False can mean a size
        /// mismatch, a disposed or missing encoder, a failure, or an MFT that is still buffering.
        /// The out values are set on every path.
        /// </summary>
        public bool Encode(byte[] nv12Frame, int frameWidth, int frameHeight, out byte[] annexBFrame, out bool isKeyframe, out bool isHevc)
        {
            annexBFrame = Array.Empty<byte>();
            isKeyframe = false;
            isHevc = false;

            lock (_sync)
            {
                if (_disposed || _transform is null)
                {
                    return false;
                }

                // NV12 is a full-size Y plane plus a half-height interleaved UV plane, 1.5 bytes
                // per pixel; 1920x1080 gives 3,110,400 bytes. The check expected <= 0 rejects zero
                // or negative sizes.
                int expected = _width * _height * 3 / 2;
                if (frameWidth != _width || frameHeight != _height || nv12Frame.Length < expected || expected <= 0)
                {
                    return false;
                }

                try
                {
                    bool encoded = EncodeCore(nv12Frame, out annexBFrame, out isKeyframe);
                    isHevc = _isHevc;
                    return encoded;
                }
                catch (Exception ex)
                {
                    // Each fallback branch disables the current tier, rebuilds, and encodes the
                    // same frame once more. A second failure is only logged and ends in false.
                    if (_isHevc)
                    {
                        App.Log("VIDEO HW HEVC FALLBACK TO H264", ex);
                        // With HEVC latched off, InitializeMft goes on to hardware H.264 and then
                        // software H.264.
                        _hevcDisabled = true;
                        ReleaseMft();
                        InitializeMft();
                        if (_transform is not null)
                        {
                            try
                            {
                                bool encoded = EncodeCore(nv12Frame, out annexBFrame, out isKeyframe);
                                isHevc = _isHevc;
                                return encoded;
                            }
                            catch (Exception ex2)
                            {
                                App.Log("VIDEO H264 ENCODE AFTER HEVC FALLBACK", ex2);
                            }
                        }
                    }
                    else if (_isHardware)
                    {
                        App.Log("VIDEO HW H264 FALLBACK TO SW", ex);
                        // Latched so that later H.264 rebuilds skip the hardware tier and go
                        // straight to the software MFT.
                        _hardwareDisabled = true;
                        ReleaseMft();
                        InitializeMft();
                        if (_transform is not null)
                        {
                            try
                            {
                                bool encoded = EncodeCore(nv12Frame, out annexBFrame, out isKeyframe);
                                isHevc = _isHevc;
                                return encoded;
                            }
                            catch (Exception ex2)
                            {
                                App.Log("VIDEO SW H264 ENCODE", ex2);
                            }
                        }
                    }
                    else
                    {
                        App.Log("VIDEO H264 ENCODE", ex);
                    }
                    // Reached after a software failure, which gets no retry, or after a failed
                    // retry or rebuild in either fallback branch.
                    return false;
                }
            }
        }

        /// <summary>
        /// Runs under the caller's lock. Exceptions, including the async timeout, propagate to
        /// Encode, which drives the fallback.
        /// </summary>
        private bool EncodeCore(byte[] nv12Frame, out byte[] annexBFrame, out bool isKeyframe)
        {
            annexBFrame = Array.Empty<byte>();
            isKeyframe = false;

            using IMFSample sample = CreateNv12Sample(nv12Frame);

            // Apply a pending keyframe request before the next frame reaches the MFT.
            if (_forceKeyframePending && _codecApi is not null)
            {
                try
                {
                    // Boxed as uint so COM interop marshals it as a VT_UI4 VARIANT for SetValue.
                    object v = 1u;
                    Guid p = CodecApiForceKeyFrame;
                    _codecApi.SetValue(ref p, ref v);
                }
                catch
                {
                    // Some encoder builds reject the property here; ignore.
                }
                // Cleared even when the property was rejected, so a failed request is not retried
                // on later frames.
                _forceKeyframePending = false;
            }

            // The sync path is the two lines at the end of the method.
            if (_isAsync && _eventGen is not null)
            {
                // Async (hardware) MFT: wait until it signals it can take input, then submit this frame.
                // Pending output events encountered while waiting are drained opportunistically.
                int guard = 0;
                // Each METransformNeedInput event licenses one ProcessInput. A token banked
                // earlier, by this loop or by DrainAsyncOutput, lets the frame go in without
                // waiting.
                while (_pendingNeedInput <= 0)
                {
                    // GetEvent(0) blocks until an event arrives, so this guard counts events
                    // rather than time: after 64 events with no NeedInput it throws, and Encode
                    // falls back.
                    if (++guard > 64)
                    {
                        throw new TimeoutException("Async MFT did not emit METransformNeedInput.");
                    }

                    using IMFMediaEvent evt = _eventGen.GetEvent(0);
                    int et = (int)evt.EventType;
                    if (et == MeTransformNeedInput)
                    {
                        _pendingNeedInput++;
                        continue;
                    }

                    // Output that shows up while waiting is queued in arrival order; each call
                    // still returns at most one frame, the oldest queued.
                    if (et == MeTransformHaveOutput && TryReadOutputSample(out byte[] annexB, out bool key))
                    {
                        // Only frames that ProcessAnnexB left non-empty are queued, because
                        // TryReadOutputSample returns false for empty output.
                        _pendingOutput.Enqueue((annexB, key));
                    }
                }

                // Spends the token before submitting this input.
                _pendingNeedInput--;
                _transform.ProcessInput(0, sample, 0);

                // Output produced after this input joins the queue behind any earlier frames; the oldest is returned.
                if (DrainAsyncOutput(out byte[] fresh, out bool freshKey))
                {
                    // Appended behind older frames, so output leaves in the order the MFT produced
                    // it.
                    _pendingOutput.Enqueue((fresh, freshKey));
                }

                // At most one frame is returned per call, so a backlog in the queue shrinks only
                // when a call produces nothing new.
                if (_pendingOutput.Count > 0)
                {
                    (annexBFrame, isKeyframe) = _pendingOutput.Dequeue();
                    return true;
                }

                // An empty queue is normal at stream start while the MFT is still filling its
                // pipeline.
                return false;
            }

            // Sync MFT: one input, then one output attempt. If the MFT still wants more input,
            // ProcessOutput reports failure and the method returns false.
            _transform.ProcessInput(0, sample, 0);
            return TryReadOutputSample(out annexBFrame, out isKeyframe);
        }

        // Pumps up to 16 events. Returns true when a sample was produced.
        private bool DrainAsyncOutput(out byte[] annexBFrame, out bool isKeyframe)
        {
            annexBFrame = Array.Empty<byte>();
            isKeyframe = false;

            // GetEvent(0) blocks, so this waits for the MFT's reaction to the input just sent. It
            // stops at the first HaveOutput or NeedInput event and skips up to 16 events of other
            // types.
            for (int spin = 0; spin < 16; spin++)
            {
                using IMFMediaEvent evt = _eventGen!.GetEvent(0);
                int et = (int)evt.EventType;
                if (et == MeTransformHaveOutput)
                {
                    return TryReadOutputSample(out annexBFrame, out isKeyframe);
                }

                if (et == MeTransformNeedInput)
                {
                    // A NeedInput seen here is banked as a token, so the next EncodeCore can
                    // submit without blocking.
                    _pendingNeedInput++;
                    return false;
                }
            }

            return false;
        }

        // Pulls one ProcessOutput result. When the MFT does not provide samples, allocate one sized from the
        // output stream info; otherwise the MFT fills a sample it owns.
        private bool TryReadOutputSample(out byte[] annexBFrame, out bool isKeyframe)
        {
            annexBFrame = Array.Empty<byte>();
            isKeyframe = false;

            // Queried on every call; Size is the MFT's suggested output buffer size and may be
            // zero.
            OutputStreamInfo si = _transform!.GetOutputStreamInfo(0);
            bool providerAllocates =
                (si.Flags & MftOutputStreamProvidesSamples) != 0 ||
                (si.Flags & MftOutputStreamCanProvideSamples) != 0;

            IMFSample? allocated = null;
            if (!providerAllocates)
            {
                // The buffer is at least 64 KiB even when the MFT suggests less; for example, a
                // Size of 0 yields 65,536 bytes.
                allocated = MediaFactory.MFCreateSample();
                using IMFMediaBuffer outBuffer = MediaFactory.MFCreateMemoryBuffer(Math.Max(64 * 1024, (int)si.Size));
                // After AddBuffer the sample holds its own reference, so the using can release
                // this local one.
                allocated.AddBuffer(outBuffer);
            }

            try
            {
                var outBuffers = new OutputDataBuffer
                {
                    StreamID = 0,
                    Sample = allocated
                };

                ProcessOutputStatus status;
                // ProcessOutput reports status through the Result instead of throwing, so a
                // failure, such as the MFT needing more input, just yields false.
                Result processResult = _transform.ProcessOutput(ProcessOutputFlags.None, 1, ref outBuffers, out status);

                if (processResult.Failure)
                {
                    return false;
                }

                // Uses our own sample when we allocated one, otherwise the sample the MFT wrote
                // into the output buffer.
                IMFSample? produced = allocated ?? outBuffers.Sample;
                if (produced is null)
                {
                    return false;
                }

                try
                {
                    // Joins all of the sample's buffers into one, so a single Lock and Copy reads
                    // the whole access unit.
                    using var contig = produced.ConvertToContiguousBuffer();
                    contig.Lock(out IntPtr outPtr, out int maxLen, out int curLen);
                    byte[] rawAnnexB;
                    try
                    {
                        if (curLen <= 0)
                        {
                            return false;
                        }

                        rawAnnexB = new byte[curLen];
                        Marshal.Copy(outPtr, rawAnnexB, 0, curLen);
                    }
                    finally
                    {
                        contig.Unlock();
                    }

                    // The copy is taken before Unlock, so ProcessAnnexB works on managed bytes
                    // that stay valid after the sample is released.
                    annexBFrame = ProcessAnnexB(rawAnnexB, out isKeyframe);
                    return annexBFrame.Length > 0;
                }
                finally
                {
                    // A sample supplied by the MFT is released here; our own allocated sample is
                    // released in the outer finally.
                    if (allocated is null)
                    {
                        produced.Dispose();
                    }
                }
            }
            finally
            {
                allocated?.Dispose();
            }
        }

        /// <summary>
        /// The caller owns the returned sample; EncodeCore disposes it with using once ProcessInput
        /// has taken it.
        /// </summary>
        private IMFSample CreateNv12Sample(byte[] nv12)
        {
            IMFSample sample = MediaFactory.MFCreateSample();
            using IMFMediaBuffer buffer = MediaFactory.MFCreateMemoryBuffer(nv12.Length);

            buffer.Lock(out IntPtr ptr, out int maxLen, out _);
            try
            {
                Marshal.Copy(nv12, 0, ptr, nv12.Length);
            }
            finally
            {
                buffer.Unlock();
            }

            // A new memory buffer starts with a current length of zero, so without this line the
            // MFT would see an empty frame.
            buffer.CurrentLength = nv12.Length;
            sample.AddBuffer(buffer);

            // In 100 ns units: at 30 fps the duration is 333,333, and sample n gets time n *
            // 333,333. The integer division drops the remainder on each frame.
            long duration = 10_000_000L / _fps;
            sample.SampleTime = _sampleTime100Ns;
            sample.SampleDuration = duration;
            _sampleTime100Ns += duration;

            return sample;
        }

        /// <summary>
        /// Tries the tiers in order and stops at the first success. If all fail, _transform stays
        /// null and _isHardware keeps its old value.
        /// </summary>
        private void InitializeMft()
        {
            // A new MFT has issued no tokens yet, so tokens counted for the old one must not carry
            // over.
            _pendingNeedInput = 0;
            _isHevc = false;

            if (_preferHevc && !_hevcDisabled && TryCreateEncoder(hardware: true, useHevc: true))
            {
                _isHardware = true;
                _isHevc = true;
                _forceKeyframePending = true;
                App.Log($"VIDEO ENCODER // HW HEVC ({_width}x{_height}@{_fps}, {_bitrate / 1000} kbps)");
                return;
            }

            // Reached when HEVC was wanted but no hardware HEVC MFT could be configured. The
            // fallback is latched so later rebuilds do not search again.
            if (_preferHevc && !_hevcDisabled)
            {
                _hevcDisabled = true;
                App.Log("VIDEO ENCODER // HW HEVC UNAVAILABLE, FALLING BACK TO H.264");
            }

            // Prefer the hardware encoder MFT (GPU NVENC/AMF/QSV) over the software one.
            if (!_hardwareDisabled && TryCreateEncoder(hardware: true, useHevc: false))
            {
                _isHardware = true;
                _isHevc = false;
                // Asks for a keyframe on the first encoded frame, so a new stream opens with one.
                _forceKeyframePending = true;
                App.Log($"VIDEO ENCODER // HW H.264 ({_width}x{_height}@{_fps}, {_bitrate / 1000} kbps)");
                return;
            }

            if (TryCreateEncoder(hardware: false, useHevc: false))
            {
                _isHardware = false;
                _isHevc = false;
                _forceKeyframePending = true;
                App.Log($"VIDEO ENCODER // SW H.264 ({_width}x{_height}@{_fps}, {_bitrate / 1000} kbps)");
                return;
            }

            App.Log("VIDEO ENCODER FAILED // NO HEVC OR H.264 MFT AVAILABLE");
        }

        /// <summary>
        /// Set by Encode after a hardware H.264 failure and never cleared for this instance.
        /// </summary>
        private bool _hardwareDisabled;

        /// <summary>
        /// On success, _transform holds the chosen MFT, and ConfigureEncoderMft has set _codecApi,
        /// _eventGen and _isAsync for it.
        /// </summary>
        private bool TryCreateEncoder(bool hardware, bool useHevc)
        {
            // Hardware: asynchronous hardware MFTs; software: synchronous MFTs. Both sorted and filtered.
            uint flags = hardware
                ? (MftEnumFlagHardware | MftEnumFlagAsyncMft | MftEnumFlagSortAndFilter)
                : (MftEnumFlagSyncMft | MftEnumFlagSortAndFilter);

            // The enumeration returns only encoders that take NV12 input and produce the requested
            // H.264 or HEVC subtype.
            var outInfo = new RegisterTypeInfo
            {
                GuidMajorType = MediaTypeGuids.Video,
                GuidSubtype = useHevc ? HevcGuid : H264Guid
            };
            var inInfo = new RegisterTypeInfo
            {
                GuidMajorType = MediaTypeGuids.Video,
                GuidSubtype = Nv12Guid
            };

            IMFActivate[]? candidates = null;
            try
            {
                candidates = EnumerateTransforms(
                    TransformCategoryGuids.VideoEncoder,
                    flags,
                    inInfo,
                    outInfo);

                foreach (IMFActivate candidate in candidates)
                {
                    IMFTransform? mft = null;
                    try
                    {
                        candidate.ActivateObject(typeof(IMFTransform).GUID, out mft);
                        if (mft is null)
                        {
                            continue;
                        }

                        if (ConfigureEncoderMft(mft, useHevc))
                        {
                            _transform = mft;
                            return true;
                        }

                        // A candidate that rejects configuration is released, and the loop moves
                        // on to the next one.
                        mft.Dispose();
                    }
                    catch
                    {
                        mft?.Dispose();
                    }
                }
            }
            catch
            {
                // ignored; fall through to returning false
            }
            finally
            {
                // Activation objects are released whether or not one was used; the activated
                // transform is a separate reference kept in _transform.
                if (candidates is not null)
                {
                    foreach (IMFActivate c in candidates)
                    {
                        c.Dispose();
                    }
                }
            }

            return false;
        }

        // Configures output/input media types, exposes ICodecApi when present, and starts streaming.
        // H.264 tries High, then Main, then Baseline; HEVC tries Main, then no explicit profile, so an MFT
        // that rejects one profile still gets a usable output type. Returns false on any failure so the
        // caller can try the next candidate.
        private bool ConfigureEncoderMft(IMFTransform mft, bool useHevc)
        {
            bool isAsync = false;
            try
            {
                // Hardware MFTs expose their synchronization mode as an attribute; async ones must be unlocked.
                using IMFAttributes attrs = mft.Attributes;
                // A nonzero MF_TRANSFORM_ASYNC marks an async MFT. Setting
                // MF_TRANSFORM_ASYNC_UNLOCK is required before its processing calls can be used.
                if (attrs is not null && attrs.GetUInt32(TransformAttributeKeys.TransformAsync) != 0)
                {
                    attrs.Set(TransformAttributeKeys.TransformAsyncUnlock, 1u);
                    isAsync = true;
                }
            }
            catch
            {
                // Attribute interface missing on the software MFT; treated as synchronous.
            }

            Guid subtype = useHevc ? HevcGuid : H264Guid;

            // Profile fallback ladder; HEVC: 1 = Main, then none. H.264: 100 = High, 77 = Main, 66 = Baseline.
            uint?[] profiles = useHevc ? new uint?[] { 1u, null } : new uint?[] { 100u, 77u, 66u };

            bool configured = false;
            foreach (uint? prof in profiles)
            {
                // A fresh media type is built for each attempt, so a profile the MFT rejected does
                // not carry over to the next one.
                using var outType = MediaFactory.MFCreateMediaType();
                outType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                outType.Set(MediaTypeAttributeKeys.Subtype, subtype);
                outType.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)_bitrate);
                outType.Set(MediaTypeAttributeKeys.InterlaceMode, InterlaceModeProgressive);
                // Width goes in the high 32 bits and height in the low 32 bits: 1920x1080 packs to
                // 0x0000078000000438.
                outType.Set(MediaTypeAttributeKeys.FrameSize, PackPair(_width, _height));
                // Frame rate as the ratio fps/1, for example 30/1.
                outType.Set(MediaTypeAttributeKeys.FrameRate, PackPair(_fps, 1));

                if (prof is not null)
                {
                    outType.Set(MediaTypeAttributeKeys.Mpeg2Profile, prof.Value);
                }

                try
                {
                    // The output type is set first. The input type below is set only after some
                    // output type is accepted, and a rejection here tries the next profile.
                    mft.SetOutputType(0, outType, 0);
                    configured = true;
                    break;
                }
                catch
                {
                    // Try the next profile.
                }
            }

            // No profile was accepted, so the candidate is rejected and TryCreateEncoder tries the
            // next one.
            if (!configured)
            {
                return false;
            }

            using var inType = MediaFactory.MFCreateMediaType();
            inType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            inType.Set(MediaTypeAttributeKeys.Subtype, Nv12Guid);
            inType.Set(MediaTypeAttributeKeys.InterlaceMode, InterlaceModeProgressive);
            inType.Set(MediaTypeAttributeKeys.FrameSize, PackPair(_width, _height));
            inType.Set(MediaTypeAttributeKeys.FrameRate, PackPair(_fps, 1));
            // A stride equal to the width means tightly packed rows, matching the width * height *
            // 3 / 2 size check in Encode.
            inType.Set(MediaTypeAttributeKeys.DefaultStride, (uint)_width);

            // Throws on rejection; TryCreateEncoder catches that, disposes the MFT and tries the
            // next candidate.
            mft.SetInputType(0, inType, 0);

            // ICodecApi exposes low-latency rate control and periodic keyframes.
            // Vortice has no managed ICodecApi, so wrap the native COM pointer.
            object? obj = Marshal.GetObjectForIUnknown(mft.NativePointer);
            if (obj is ICodecApi api)
            {
                _codecApi = api;

                TrySetCodecBool(api, CodecApiLowLatencyMode, true);
                TrySetCodecUint(api, CodecApiDefaultBPictureCount, 0);
                // GOP length in frames: 30 fps gives 150.
                TrySetCodecUint(api, CodecApiGopSize, (uint)(_fps * 5)); // ~5 s GOP

                // Peak-constrained VBR: peak capped at 135% of the mean bitrate.
                TrySetCodecUint(api, CodecApiRateControlMode, RateControlPeakConstrainedVbr);
                TrySetCodecUint(api, CodecApiMeanBitRate, (uint)_bitrate);
                // Computed in long so a large bitrate cannot overflow before the clamp; for
                // example, 8,000,000 gives a peak of 10,800,000.
                TrySetCodecUint(api, CodecApiMaxBitRate, (uint)Math.Min(int.MaxValue, _bitrate * 135L / 100L));

                // The CodecAPI quality-versus-speed scale runs from 0 to 100.
                TrySetCodecUint(api, CodecApiQualityVsSpeed, 70);

                if (!useHevc)
                {
                    // CABAC is an H.264 entropy-coding option, so it is set only for H.264.
                    TrySetCodecBool(api, CodecApiCabacEnable, true);
                }
            }

            if (isAsync)
            {
                // Async MFTs deliver input/output via IMFMediaEventGenerator events; stash the interface so
                // EncodeCore can gate ProcessInput/ProcessOutput on METransformNeedInput/METransformHaveOutput.
                _eventGen = ((ComObject)mft).QueryInterfaceOrNull<IMFMediaEventGenerator>();
            }
            // If the QueryInterface returned null, the MFT is driven along the sync path even
            // though it reported itself as async.
            _isAsync = isAsync && _eventGen is not null;

            // The streaming messages are sent last, after all types and properties are in place.
            mft.ProcessMessage(TMessageType.MessageNotifyBeginStreaming, UIntPtr.Zero);
            mft.ProcessMessage(TMessageType.MessageNotifyStartOfStream, UIntPtr.Zero);

            return true;
        }

        private static void TrySetCodecBool(ICodecApi api, Guid param, bool value)
        {
            try
            {
                object v = value;
                api.SetValue(ref param, ref v);
            }
            catch
            {
                // Some encoders reject unsupported CodecAPI attributes; non-fatal.
            }
        }

        private static void TrySetCodecUint(ICodecApi api, Guid param, uint value)
        {
            try
            {
                object v = value;
                api.SetValue(ref param, ref v);
            }
            catch
            {
                // Non-fatal.
            }
        }

        // Scans the Annex-B output, caches SPS/PPS (and VPS for HEVC) and prefixes keyframes with any
        // parameter sets the MFT did not emit alongside them.
        private byte[] ProcessAnnexB(byte[] raw, out bool isKeyframe)
        {
            isKeyframe = false;

            // hasVps starts true for H.264, so a VPS never counts as missing there.
            bool hasSps = false, hasPps = false, hasVps = !_isHevc;

            int offset = 0;
            while (true)
            {
                if (!FindNextStartCode(raw, offset, out int start, out int scLen))
                {
                    break;
                }

                int nalStart = start + scLen;
                // A start code at the very end with no payload byte ends the scan.
                if (nalStart >= raw.Length)
                {
                    break;
                }

                // The NAL runs to the next start code or to the end of the buffer. A 4-byte start
                // code is reported at its first zero, so that zero is not counted in nalLen.
                int nalEnd = FindNextStartCode(raw, nalStart, out int nextStart, out _) ? nextStart : raw.Length;
                int nalLen = nalEnd - nalStart;

                // H.264 nal_unit_type = low 5 bits of the first NAL byte; HEVC = (first byte >> 1) & 63.
                int nalType = _isHevc ? (raw[nalStart] >> 1) & 0x3F : raw[nalStart] & 0x1F;

                if (_isHevc)
                {
                    if (nalType == HevcNalVps && nalLen > 0)
                    {
                        // Always cached with a 4-byte start code, whatever start-code length the
                        // MFT used; a later set of the same type replaces the cached one.
                        _vps = new byte[4 + nalLen];
                        _vps[0] = 0; _vps[1] = 0; _vps[2] = 0; _vps[3] = 1;
                        Buffer.BlockCopy(raw, nalStart, _vps, 4, nalLen);
                        hasVps = true;
                    }
                    else if (nalType == HevcNalSps && nalLen > 0)
                    {
                        _sps = new byte[4 + nalLen];
                        _sps[0] = 0; _sps[1] = 0; _sps[2] = 0; _sps[3] = 1;
                        Buffer.BlockCopy(raw, nalStart, _sps, 4, nalLen);
                        hasSps = true;
                    }
                    else if (nalType == HevcNalPps && nalLen > 0)
                    {
                        _pps = new byte[4 + nalLen];
                        _pps[0] = 0; _pps[1] = 0; _pps[2] = 0; _pps[3] = 1;
                        Buffer.BlockCopy(raw, nalStart, _pps, 4, nalLen);
                        hasPps = true;
                    }
                    else if (nalType is 19 or 20 or 21)
                    {
                        isKeyframe = true;
                    }
                }
                else
                {
                    if (nalType == H264NalSps && nalLen > 0)
                    {
                        _sps = new byte[4 + nalLen];
                        _sps[0] = 0; _sps[1] = 0; _sps[2] = 0; _sps[3] = 1;
                        Buffer.BlockCopy(raw, nalStart, _sps, 4, nalLen);
                        hasSps = true;
                    }
                    else if (nalType == H264NalPps && nalLen > 0)
                    {
                        _pps = new byte[4 + nalLen];
                        _pps[0] = 0; _pps[1] = 0; _pps[2] = 0; _pps[3] = 1;
                        Buffer.BlockCopy(raw, nalStart, _pps, 4, nalLen);
                        hasPps = true;
                    }
                    else if (nalType == H264NalIdr)
                    {
                        isKeyframe = true;
                    }
                }

                // Resumes at the next start code, so each NAL is visited once.
                offset = nalEnd;
            }

            // Avoid re-prepending parameter sets the MFT already emitted (or when absent).
            if (!isKeyframe || (hasVps && hasSps && hasPps) || (_isHevc && _vps is null) || _sps is null || _pps is null)
            {
                return raw;
            }

            // Only missing sets are counted. For an H.264 IDR frame without SPS or PPS, this is
            // the SPS length plus the PPS length, with the VPS term 0 because hasVps is true.
            int paramLen = (hasVps ? 0 : (_vps?.Length ?? 0)) + (hasSps ? 0 : _sps.Length) + (hasPps ? 0 : _pps.Length);
            var buf = new byte[paramLen + raw.Length];
            int pos = 0;

            if (!hasVps && _vps is not null)
            {
                Buffer.BlockCopy(_vps, 0, buf, pos, _vps.Length);
                pos += _vps.Length;
            }

            if (!hasSps)
            {
                Buffer.BlockCopy(_sps!, 0, buf, pos, _sps!.Length);
                pos += _sps!.Length;
            }

            if (!hasPps)
            {
                Buffer.BlockCopy(_pps!, 0, buf, pos, _pps!.Length);
                pos += _pps!.Length;
            }

            // The sets are placed in VPS, SPS, PPS order ahead of the whole original access unit.
            Buffer.BlockCopy(raw, 0, buf, pos, raw.Length);
            return buf;
        }

        // Finds the next Annex-B start code at or after `from`. Returns false if none. `start` is set to
        // the code's byte index, `scLen` to 3 (00 00 01) or 4 (00 00 00 01).
        private static bool FindNextStartCode(byte[] data, int from, out int start, out int scLen)
        {
            // Stops 3 bytes before the end so data[i + 2] is always in range; i + 3 is
            // bounds-checked separately.
            for (int i = from; i <= data.Length - 3; i++)
            {
                if (data[i] != 0 || data[i + 1] != 0)
                {
                    continue;
                }

                // The 4-byte form is checked first, so 00 00 00 01 is reported at its first zero
                // and not as 00 00 01 one byte later.
                if (i + 3 < data.Length && data[i + 2] == 0 && data[i + 3] == 1)
                {
                    start = i;
                    scLen = 4;
                    return true;
                }

                if (data[i + 2] == 1)
                {
                    start = i;
                    scLen = 3;
                    return true;
                }
            }

            start = -1;
            scLen = 0;
            return false;
        }

        /// <summary>
        /// MFTEnumEx returns a CoTaskMem array of IMFActivate pointers. The array is freed here,
        /// while the pointers pass to the returned wrappers, which the caller must dispose.
        /// </summary>
        internal static IMFActivate[] EnumerateTransforms(
            Guid category,
            uint flags,
            RegisterTypeInfo? inputType,
            RegisterTypeInfo? outputType)
        {
            MediaFactory.MFTEnumEx(category, flags, inputType, outputType, out IntPtr ptr, out uint count);

            if (count == 0 || ptr == IntPtr.Zero)
            {
                return Array.Empty<IMFActivate>();
            }

            try
            {
                var list = new List<IMFActivate>((int)count);
                for (int i = 0; i < (int)count; i++)
                {
                    // Null entries are skipped, so the returned array can be shorter than count.
                    IntPtr comPtr = Marshal.ReadIntPtr(ptr, i * IntPtr.Size);
                    if (comPtr != IntPtr.Zero)
                    {
                        list.Add(new IMFActivate(comPtr));
                    }
                }

                return list.ToArray();
            }
            finally
            {
                Marshal.FreeCoTaskMem(ptr);
            }
        }

        /// <summary>
        /// Packs two 32-bit values into the UINT64 layout of Media Foundation size and ratio
        /// attributes; PackPair(30, 1) gives 0x0000001E00000001.
        /// </summary>
        private static ulong PackPair(int hi, int lo) => ((ulong)(uint)hi << 32) | (uint)lo;

        /// <summary>
        /// The caller holds _sync. The per-stream state is cleared first, and the transform gets
        /// end-of-stream before release. The sample clock and the _isHardware and _isHevc flags
        /// keep their values.
        /// </summary>
        private void ReleaseMft()
        {
            _pendingNeedInput = 0;
            _pendingOutput.Clear();
            _vps = null;
            _sps = null;
            _pps = null;

            _eventGen?.Dispose();
            _eventGen = null;

            // Releases this wrapper's reference to the COM object; the transform's own reference
            // is released by Dispose below.
            if (_codecApi is not null && Marshal.IsComObject(_codecApi))
            {
                Marshal.ReleaseComObject(_codecApi);
            }
            _codecApi = null;

            if (_transform is not null)
            {
                try
                {
                    _transform.ProcessMessage(TMessageType.MessageNotifyEndOfStream, UIntPtr.Zero);
                }
                catch
                {
                    // Already torn down; ignore.
                }

                _transform.Dispose();
                _transform = null;
            }
        }

        /// <summary>
        /// Safe to call more than once; the transform is released only on the first call.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                ReleaseMft();
            }
        }

        /// <summary>
        /// Subtype GUIDs built from FourCC codes, used both to filter the enumeration and in the
        /// media types.
        /// </summary>
        private static readonly Guid Nv12Guid = VideoFormatGuids.FromFourCC(new FourCC("NV12"));
        private static readonly Guid H264Guid = VideoFormatGuids.FromFourCC(new FourCC("H264"));
        private static readonly Guid HevcGuid = VideoFormatGuids.FromFourCC(new FourCC("HEVC"));

        // CodecAPI property GUIDs (codecapi.h).
        private static readonly Guid CodecApiLowLatencyMode = new("9C27891A-ED7A-40E1-88E8-B22727A024EE");
        private static readonly Guid CodecApiForceKeyFrame = new("2497C04F-4053-42E1-A04D-94D61332919C");
        private static readonly Guid CodecApiGopSize = new("9565A407-C9FA-4918-8E51-8573B2D40F05");
        private static readonly Guid CodecApiCabacEnable = new("EE6CAD62-D305-4248-A50E-E1B255F7CAF8");
        private static readonly Guid CodecApiQualityVsSpeed = new("98332DF8-03CD-476B-89FA-3F9E442DEC9F");
        private static readonly Guid CodecApiRateControlMode = new("1C0608E9-370C-4710-8A58-CB6181C42423");
        private static readonly Guid CodecApiMeanBitRate = new("F7222374-2144-4815-B550-A37F8E12EE52");
        private static readonly Guid CodecApiMaxBitRate = new("9651EAE4-39B9-4EBF-85EF-D7F444EC7465");
        private static readonly Guid CodecApiDefaultBPictureCount = new("8D390AAC-DC5C-4200-B57F-814D04BABAB2");

        // Managed shim over the native ICodecApi COM interface (codecapi.h) that Vortice does not expose.
        [ComImport]
        [Guid("901DB4C7-31CE-41A2-85DC-8FA0BF41B8DA")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ICodecApi
        {
            /// <summary>
            /// The methods must stay in the native vtable order, because COM interop dispatches by
            /// slot position.
            /// </summary>
            [PreserveSig]
            int IsSupported([In] ref Guid api);

            [PreserveSig]
            int IsModifiable([In] ref Guid api);

            [PreserveSig]
            int GetParameterRange(
                [In] ref Guid api,
                [MarshalAs(UnmanagedType.Struct)] out object valueMin,
                [MarshalAs(UnmanagedType.Struct)] out object valueMax,
                [MarshalAs(UnmanagedType.Struct)] out object steppingDelta);

            [PreserveSig]
            int GetParameterValues([In] ref Guid api, out IntPtr values, out uint valuesCount);

            [PreserveSig]
            int GetDefaultValue([In] ref Guid api, [MarshalAs(UnmanagedType.Struct)] out object value);

            [PreserveSig]
            int GetValue([In] ref Guid api, [MarshalAs(UnmanagedType.Struct)] out object value);

            /// <summary>
            /// The value crosses as a VARIANT, and with PreserveSig the HRESULT comes back as the
            /// int return value.
            /// </summary>
            [PreserveSig]
            int SetValue([In] ref Guid api, [In, MarshalAs(UnmanagedType.Struct)] ref object value);
        }
    }
}
