// Stand-in for Vortice.MediaFoundation's MediaFactory (the Media Foundation platform functions).
// Media Foundation is not available here: start-up succeeds, the transform enumeration finds no
// codec, so the program's own "no encoder/decoder" path runs. Nothing else is reached.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    internal const string NoCodec = "Media Foundation is not available in this build (stand-in): no codec.";

    public static Result MFStartup(bool useLightVersion = false) => Result.Ok;

    /// <summary>Always reports zero transforms.</summary>
    public static void MFTEnumEx(Guid category, uint flags, RegisterTypeInfo? inputType, RegisterTypeInfo? outputType,
        out IntPtr activateArray, out uint count)
    {
        activateArray = IntPtr.Zero;
        count = 0;
    }

    public static IMFSample MFCreateSample() => throw new NotSupportedException(NoCodec);
    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw new NotSupportedException(NoCodec);
    public static IMFMediaType MFCreateMediaType() => throw new NotSupportedException(NoCodec);
}
