// Stand-in for the Media Foundation COM wrappers of Vortice.MediaFoundation, shaped as the program calls
// them. No instance is ever made here (MediaFactory finds no codec); every member reports that.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public class IMFAttributes(IntPtr nativePtr) : ComObject(nativePtr)
{
    public uint GetUInt32(Guid key) => throw new NotSupportedException(MediaFactory.NoCodec);
    public void Set(Guid key, uint value) => throw new NotSupportedException(MediaFactory.NoCodec);
    public void Set(Guid key, ulong value) => throw new NotSupportedException(MediaFactory.NoCodec);
    public void Set(Guid key, Guid value) => throw new NotSupportedException(MediaFactory.NoCodec);
}

public class IMFMediaType(IntPtr nativePtr) : IMFAttributes(nativePtr);

[Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
public class IMFTransform(IntPtr nativePtr) : ComObject(nativePtr)
{
    public IMFAttributes Attributes => throw new NotSupportedException(MediaFactory.NoCodec);
    public void SetInputType(int inputStreamId, IMFMediaType type, int flags) => throw new NotSupportedException(MediaFactory.NoCodec);
    public void SetOutputType(int outputStreamId, IMFMediaType type, int flags) => throw new NotSupportedException(MediaFactory.NoCodec);
    public OutputStreamInfo GetOutputStreamInfo(int outputStreamId) => throw new NotSupportedException(MediaFactory.NoCodec);
    public void ProcessMessage(TMessageType message, UIntPtr param) => throw new NotSupportedException(MediaFactory.NoCodec);
    public void ProcessInput(int inputStreamId, IMFSample sample, int flags) => throw new NotSupportedException(MediaFactory.NoCodec);
    public Result ProcessOutput(ProcessOutputFlags flags, int outputBufferCount, ref OutputDataBuffer outputSamples, out ProcessOutputStatus status)
        => throw new NotSupportedException(MediaFactory.NoCodec);
}

public class IMFActivate(IntPtr nativePtr) : ComObject(nativePtr)
{
    public void ActivateObject(Guid riid, out IMFTransform? obj) => throw new NotSupportedException(MediaFactory.NoCodec);
}

public class IMFMediaEventGenerator(IntPtr nativePtr) : ComObject(nativePtr)
{
    public IMFMediaEvent GetEvent(int flags) => throw new NotSupportedException(MediaFactory.NoCodec);
}

public class IMFMediaEvent(IntPtr nativePtr) : ComObject(nativePtr)
{
    public uint EventType => throw new NotSupportedException(MediaFactory.NoCodec);
}

public class IMFSample(IntPtr nativePtr) : ComObject(nativePtr)
{
    public long SampleTime { set => throw new NotSupportedException(MediaFactory.NoCodec); }
    public long SampleDuration { set => throw new NotSupportedException(MediaFactory.NoCodec); }
    public void AddBuffer(IMFMediaBuffer buffer) => throw new NotSupportedException(MediaFactory.NoCodec);
    public IMFMediaBuffer ConvertToContiguousBuffer() => throw new NotSupportedException(MediaFactory.NoCodec);
}

public class IMFMediaBuffer(IntPtr nativePtr) : ComObject(nativePtr)
{
    public int CurrentLength { set => throw new NotSupportedException(MediaFactory.NoCodec); }
    public void Lock(out IntPtr buffer, out int maxLength, out int currentLength) => throw new NotSupportedException(MediaFactory.NoCodec);
    public void Unlock() => throw new NotSupportedException(MediaFactory.NoCodec);
}
