/*
 * Downloads a file to a given path only when the existing copy fails the optional length and
 * SHA-256 checks. It streams the body into a uniquely named temp file beside the target, and moves
 * that file into place only after it passes the same checks. Calls for the same full path,
 * compared case-insensitively, are serialized by a per-path semaphore, so a second caller waits
 * and then finds the finished file valid and returns early. A failed download or validation leaves
 * the existing target untouched and removes the temp file.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace dorvonix.Services.Ai;

/// <summary>Validated, restart-safe model artifact downloader shared by local AI providers.</summary>
public static class AiModelDownloader
{
    /// <summary>
    /// The timeout is disabled, so a long transfer ends only through the caller's token, an error,
    /// or the end of the body.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    /// <summary>
    /// One semaphore per normalized path, created on first use; nothing in this class removes
    /// entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> PathLocks = new(StringComparer.OrdinalIgnoreCase);

    public static async Task EnsureFileAsync(
        string path,
        string url,
        long? expectedLength,
        string? expectedSha256,
        IProgress<float>? progress,
        CancellationToken ct)
    {
        // Normalizing first makes relative and absolute spellings of the same file share one lock.
        var fullPath = Path.GetFullPath(path);
        var gate = PathLocks.GetOrAdd(fullPath, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            if (File.Exists(fullPath) && await MatchesAsync(fullPath, expectedLength, expectedSha256))
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            // A fresh GUID per attempt keeps this temp name from colliding with leftovers of
            // earlier failed attempts.
            var temp = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed in
                // chunks rather than buffered whole.
                using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using (var destination = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[80 * 1024];
                    long done = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, ct)) > 0)
                    {
                        await destination.WriteAsync(buffer.AsMemory(0, read), ct);
                        done += read;
                        // Progress is reported only when the server sends a positive
                        // Content-Length; e.g. 40 MB done of 160 MB reports 0.25, and the clamp
                        // caps it at 1 if more bytes arrive than announced.
                        if (total > 0) progress?.Report(Math.Clamp((float)done / total.Value, 0f, 1f));
                    }
                    await destination.FlushAsync(ct);
                }
                // The destination stream is already closed here, so the hash reads the complete,
                // flushed temp file.
                if (!await MatchesAsync(temp, expectedLength, expectedSha256))
                    throw new InvalidDataException("The downloaded model failed size/hash validation.");
                File.Move(temp, fullPath, overwrite: true);
                progress?.Report(1);
            }
            finally
            {
                // After a successful move the temp file no longer exists, so this only deletes it
                // after a failure or cancellation.
                if (File.Exists(temp))
                {
                    try { File.Delete(temp); } catch { /* best effort cleanup */ }
                }
            }
        }
        finally { gate.Release(); }
    }

    private static async Task<bool> MatchesAsync(string path, long? expectedLength, string? expectedSha256)
    {
        var info = new FileInfo(path);
        if (!info.Exists || expectedLength.HasValue && info.Length != expectedLength.Value) return false;
        // Without a hash, any non-empty file counts as valid, provided it has the expected length
        // when one is given.
        if (string.IsNullOrWhiteSpace(expectedSha256)) return info.Length > 0;
        await using var stream = File.OpenRead(path);
        // ToHexString yields uppercase hex, hence the case-insensitive comparison.
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream));
        return string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase);
    }
}
