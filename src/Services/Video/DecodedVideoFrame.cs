using System;

namespace dorvonix.Services.Video;

/// <summary>
/// Represents a decoded video frame in BGRA format.
/// </summary>
public sealed record DecodedVideoFrame(Guid SenderId, Guid NetId, int Width, int Height, byte[] Bgra);
