/*
 * Captures audio from a WASAPI shared-mode device, either the one found by id or the builder's
 * default. Each capture buffer of 16-, 24- or 32-bit integer or 32-bit float samples is decoded to
 * floats, mixed to mono by StereoChannelSelector, and adjusted by the manual gain and the AGC. The
 * result is linearly resampled to VoiceFormat.SampleRate and queued as PCM16 in a ring buffer,
 * which is cut into fixed-size frames and raised through FrameReady. The ring buffer and resample
 * position are guarded by _sync, while gain settings and the running flag are volatile fields read
 * on every callback. Start resets all stream state before recording begins, Stop makes later
 * callbacks drop their data, and Dispose stops, unhooks and releases the device.
 */
using System.Runtime.InteropServices;
using System.Buffers.Binary;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace dorvonix.Services.Voice;

// Captures one microphone and converts any shared-mode format to 48 kHz mono 20 ms frames.
public sealed class MicrophonePcmSource : IDisposable
{
    private readonly WasapiRecorder _capture;
    private readonly MMDevice? _device;
    private readonly int _sourceRate;
    private readonly int _sourceChannels;
    private readonly int _bytesPerSample;
    private readonly bool _floatSource;
    private readonly object _sync = new();
    /// <summary>
    /// Ring buffer of resampled PCM16 samples that do not yet fill a frame. When it is full, Append
    /// drops the oldest sample to make room.
    /// </summary>
    private readonly short[] _pending = new short[8192];
    private readonly StereoChannelSelector _channelSelector;
    private readonly VoiceAgcProcessor _captureAgc = new(0.18f, 0.35f, 4f, 0.008f, 0.9f, 0.035f, 0.3f, 3f);
    private int _pendingStart;
    private int _pendingCount;
    /// <summary>
    /// Fractional read index into the next buffer's mono samples. It is carried across callbacks so
    /// the resampling step stays continuous at buffer boundaries.
    /// </summary>
    private double _resamplePosition;
    /// <summary>
    /// Scratch buffers are grown to the largest callback seen, reused afterwards and never shrunk.
    /// </summary>
    private float[] _interleaved = Array.Empty<float>();
    private float[] _mono = Array.Empty<float>();
    /// <summary>
    /// These are read once per callback in OnDataAvailable, so changes made by UpdateProcessing or
    /// Stop apply from the next buffer.
    /// </summary>
    private volatile float _micGain = 1f;
    private volatile bool _autoGainEnabled = true;
    private volatile bool _autoFixSilentStereo = true;
    private volatile bool _running;
    private bool _disposed;

    /// <summary>
    /// Raised outside the lock with a new array per frame and its RMS level in 0..1. An exception
    /// from a handler is logged and the remaining frames are still delivered.
    /// </summary>
    public event Action<short[], double>? FrameReady;
    public string DeviceText { get; }
    public string SourceFormat { get; }
    public bool IsRunning => _running;

    public MicrophonePcmSource(string? deviceId = null)
    {
        MMDevice? selectedDevice = null;
        var builder = new WasapiRecorderBuilder().WithSharedMode().WithLowLatency(true);
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            // If the id lookup fails, the error is logged and the builder keeps its default
            // capture device.
            try
            {
                using var enumerator = new MMDeviceEnumerator();
                selectedDevice = enumerator.GetDevice(deviceId);
                builder = builder.WithDevice(selectedDevice);
            }
            catch (Exception exception)
            {
                App.Log("VOICE MIC DEVICE", exception);
                selectedDevice?.Dispose();
                selectedDevice = null;
            }
        }
        // If Build throws, the device found above has no other owner, so it is disposed here
        // before rethrowing.
        try
        {
            _capture = builder.Build();
        }
        catch
        {
            selectedDevice?.Dispose();
            throw;
        }
        _device = selectedDevice;
        _capture.DataAvailable += OnDataAvailable;
        var format = _capture.WaveFormat;
        _sourceRate = format.SampleRate;
        // Math.Max keeps the channel count and byte width at least 1, so the frame-count division
        // in OnDataAvailable cannot divide by zero.
        _sourceChannels = Math.Max(1, format.Channels);
        _bytesPerSample = Math.Max(1, format.BitsPerSample / 8);
        // 32-bit Extensible formats are decoded as float, like IeeeFloat.
        _floatSource = format.Encoding == WaveFormatEncoding.IeeeFloat ||
                       (format.Encoding == WaveFormatEncoding.Extensible && format.BitsPerSample == 32);
        _channelSelector = new StereoChannelSelector(_sourceChannels);
        SourceFormat = $"{_sourceRate} Hz {_sourceChannels}ch {format.BitsPerSample}-bit";
        DeviceText = string.IsNullOrWhiteSpace(_capture.DeviceFriendlyName)
            ? "DEFAULT CAPTURE"
            : _capture.DeviceFriendlyName;
    }

    public void UpdateProcessing(double micGain, bool autoGainEnabled, bool autoFixSilentStereoChannel)
    {
        // Gain is clamped to 0.25–3.0, so 5.0 becomes 3.0 and 0.1 becomes 0.25.
        _micGain = (float)Math.Clamp(micGain, 0.25, 3.0);
        _autoGainEnabled = autoGainEnabled;
        _autoFixSilentStereo = autoFixSilentStereoChannel;
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // State is reset under the lock so a callback inside Push never sees a half-reset ring.
        // _running is set before StartRecording so the first buffer is not dropped.
        lock (_sync)
        {
            _pendingStart = 0;
            _pendingCount = 0;
            _resamplePosition = 0;
            _channelSelector.Reset();
            _captureAgc.Reset();
            _running = true;
        }
        _capture.StartRecording();
    }

    public void Stop()
    {
        // _running is cleared first, so callbacks that arrive while StopRecording runs return
        // early. A failure is logged rather than thrown, which lets Dispose finish.
        _running = false;
        try { _capture.StopRecording(); }
        catch (Exception exception) { App.Log("VOICE", exception); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
        _capture.DataAvailable -= OnDataAvailable;
        _capture.Dispose();
        _device?.Dispose();
    }

    private void OnDataAvailable(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
    {
        if (!_running || buffer.Length <= 0) return;
        // A partial trailing frame is ignored. For example, 960 bytes of 16-bit stereo gives 960 /
        // (2 * 2) = 240 frames.
        int sourceFrames = buffer.Length / (_bytesPerSample * _sourceChannels);
        if (sourceFrames <= 0) return;
        int sourceSamples = sourceFrames * _sourceChannels;
        if (_interleaved.Length < sourceSamples) _interleaved = new float[sourceSamples];
        if (_mono.Length < sourceFrames) _mono = new float[sourceFrames];
        for (int index = 0; index < sourceSamples; index++)
            _interleaved[index] = ReadSample(buffer, index * _bytesPerSample);

        // Buffer duration used by the selector and the AGC, e.g. 480 frames at 48000 Hz gives 0.01
        // s.
        float sourceSeconds = (float)sourceFrames / Math.Max(1, _sourceRate);
        var mono = _mono.AsSpan(0, sourceFrames);
        _channelSelector.MixToMono(_interleaved.AsSpan(0, sourceSamples), sourceFrames, mono, sourceSeconds, _autoFixSilentStereo);
        float micGain = _micGain;
        if (MathF.Abs(micGain - 1f) > 0.001f)
        {
            for (int index = 0; index < sourceFrames; index++)
                mono[index] *= micGain;
        }
        _captureAgc.ProcessInPlace(mono, sourceSeconds, _autoGainEnabled);
        List<short[]>? frames = null;
        lock (_sync)
        {
            // _running is checked again under the lock, so a Stop that arrives after the first
            // check discards this buffer.
            if (!_running) return;
            var pushed = Push(_mono, sourceFrames);
            if (pushed.Count > 0) frames = pushed;
        }
        // Frames are delivered after the lock is released, so handlers do not hold _sync while
        // they run.
        if (frames is null) return;
        foreach (var frame in frames)
        {
            try { FrameReady?.Invoke(frame, Level(frame)); }
            catch (Exception exception) { App.Log("VOICE", exception); }
        }
    }

    private float ReadSample(ReadOnlySpan<byte> buffer, int offset)
    {
        // A truncated sample at the end of the buffer reads as silence.
        if (offset + _bytesPerSample > buffer.Length) return 0;
        if (_floatSource)
        {
            int bits = BinaryPrimitives.ReadInt32LittleEndian(buffer[offset..]);
            return BitConverter.Int32BitsToSingle(bits);
        }

        // Integer samples are scaled to about -1..1, e.g. a 16-bit -32768 becomes -1.0.
        return _bytesPerSample switch
        {
            2 => BinaryPrimitives.ReadInt16LittleEndian(buffer[offset..]) / 32768f,
            3 => Read24Bit(buffer, offset) / 8388608f,
            4 => BinaryPrimitives.ReadInt32LittleEndian(buffer[offset..]) / 2147483648f,
            _ => 0
        };
    }

    private static int Read24Bit(ReadOnlySpan<byte> buffer, int offset)
    {
        int value = buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16);
        // Sign-extends the 24-bit value: bytes 00 00 80 give 0x800000, which becomes -8388608,
        // which scales to -1.0.
        return (value & 0x800000) == 0 ? value : value | unchecked((int)0xff000000);
    }

    private List<short[]> Push(float[] mono, int count)
    {
        var frames = new List<short[]>(2);
        // Source samples advanced per output sample. At 44100 Hz this is 0.91875, so about 480
        // output samples come from 441 input samples, each interpolated between two neighbours.
        double ratio = (double)_sourceRate / VoiceFormat.SampleRate;
        double position = _resamplePosition;
        while (position < count)
        {
            int first = (int)position;
            double fraction = position - first;
            float current = mono[first];
            // The last sample has no neighbour in this buffer, so it is held rather than
            // interpolated across buffers.
            float next = first + 1 < count ? mono[first + 1] : current;
            float value = SoftLimiter.Limit(current + (next - current) * (float)fraction);
            Append(ToPcm16(value));
            position += ratio;
        }
        // The overshoot past count becomes the start index in the next buffer, keeping the spacing
        // exact across callbacks.
        _resamplePosition = position - count;
        // Emits every whole frame that is queued and leaves any remainder for later callbacks.
        while (_pendingCount >= VoiceFormat.SamplesPerFrame)
        {
            var frame = new short[VoiceFormat.SamplesPerFrame];
            for (int index = 0; index < frame.Length; index++)
                frame[index] = _pending[(_pendingStart + index) % _pending.Length];
            _pendingStart = (_pendingStart + VoiceFormat.SamplesPerFrame) % _pending.Length;
            _pendingCount -= VoiceFormat.SamplesPerFrame;
            frames.Add(frame);
        }
        return frames;
    }

    private void Append(short sample)
    {
        if (_pendingCount == _pending.Length)
        {
            _pendingStart = (_pendingStart + 1) % _pending.Length;
            _pendingCount--;
        }
        _pending[(_pendingStart + _pendingCount) % _pending.Length] = sample;
        _pendingCount++;
    }

    /// <summary>
    /// Rounds and clamps, so 1.0 maps to 32767 and anything below -1.0 maps to -32768.
    /// </summary>
    private static short ToPcm16(float value)
        => (short)Math.Clamp((int)MathF.Round(value * 32767f), short.MinValue, short.MaxValue);

    /// <summary>
    /// Root-mean-square of the normalised samples, e.g. a full-scale square wave gives 1.0 and
    /// silence gives 0.
    /// </summary>
    private static double Level(short[] frame)
    {
        double sum = 0;
        foreach (short sample in frame)
        {
            double value = sample / 32768.0;
            sum += value * value;
        }
        return Math.Clamp(Math.Sqrt(sum / frame.Length), 0, 1);
    }
}
