using Vortice.MediaFoundation;

namespace dorvonix.Services.Video;

/// <summary>
/// Starts Media Foundation once per process for the video encoder and decoder. A failed start
/// throws on every call, so the callers' own error paths run.
/// </summary>
internal static class MfInit
{
    private static readonly Lazy<bool> Started = new(() =>
    {
        MediaFactory.MFStartup().CheckError();
        return true;
    }, LazyThreadSafetyMode.ExecutionAndPublication);

    public static void EnsureStarted() => _ = Started.Value;
}
