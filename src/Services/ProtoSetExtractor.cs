/*
 * Recovers the serialized FileDescriptorProto records embedded in an executable and returns them
 * as a FileDescriptorSet, with a disk cache in front. Load first tries a cache file named by the
 * executable's size and last-write time. It falls back to Extract only when that file is missing,
 * unreadable or lacks the telemetry service. Extract steps back from each hit of the telemetry
 * path prefix to a name-field tag and length, cuts out the record with Walk, parses it, and keeps
 * the largest parse per file name. OrderByDependency then places each file after the files it
 * imports where possible.
 */
using System.IO;
using System.Text;
using Google.Protobuf;
using Google.Protobuf.Reflection;

namespace dorvonix.Services;

/// <summary>
/// Finds the telemetry FileDescriptorSet compiled into StarCitizen.exe without a decompiler.
///
/// Each descriptor is stored as a serialized FileDescriptorProto that starts with its plaintext .proto
/// filename. This module scans the executable for the telemetry filename and walks the protobuf wire
/// tree from there.
/// </summary>
public static class ProtoSetExtractor
{
    /// <summary>
    /// HasService compares package plus service name against this; an image without it makes Load
    /// throw.
    /// </summary>
    public const string ServiceName = "sc.game.telemetry.v1.GameTelemetryService";

    /// <summary>
    /// Matching only the path prefix catches every file under that directory; each record start is
    /// then found by stepping back from the hit.
    /// </summary>
    private static readonly byte[] Needle = Encoding.ASCII.GetBytes("sc/game/telemetry");

    /// <summary>
    /// Wire type of each FileDescriptorProto field the walk accepts.
    /// </summary>
    private static readonly Dictionary<int, int> FdpFields = new()
    {
        [1] = 2,
        [2] = 2,
        [3] = 2,
        [4] = 2,
        [5] = 2,
        [6] = 2,
        [7] = 2,
        [8] = 2,
        [9] = 2,
        [10] = 0,
        [11] = 0,
        [12] = 2,
        [14] = 0,
    };

    /// <summary>
    /// Uses the descriptor cached for this exact executable size and timestamp first. Otherwise falls back to
    /// byte extraction from the executable and caches the proven result for next time.
    /// </summary>
    public static FileDescriptorSet Load(string exePath)
    {
        FileInfo info = new(exePath);
        if (!info.Exists)
        {
            throw new FileNotFoundException("StarCitizen.exe not found.", exePath);
        }

        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "dorvonix");
        Directory.CreateDirectory(dir);
        // Putting the size and the write ticks in the name means a changed executable never reuses
        // an old cache file.
        string cache = Path.Combine(dir, $"protoset-{info.Length}-{info.LastWriteTimeUtc.Ticks}.bin");
        if (File.Exists(cache))
        {
            // A corrupt cache file, or one without the service, is ignored and extraction runs
            // again.
            try
            {
                FileDescriptorSet cached = FileDescriptorSet.Parser.ParseFrom(File.ReadAllBytes(cache));
                if (HasService(cached))
                {
                    return cached;
                }
            }
            catch
            {
            }
        }

        // Load throws before writing when the service is missing, so a failed extraction is never
        // cached.
        FileDescriptorSet extracted = Extract(exePath);
        if (!HasService(extracted))
        {
            throw new InvalidOperationException(
                "No telemetry service was found in this StarCitizen.exe build.");
        }

        try
        {
            File.WriteAllBytes(cache, extracted.ToByteArray());
        }
        catch
        {
            // A read-only profile just means the next startup extracts again.
        }

        return extracted;
    }

    public static FileDescriptorSet Extract(string exePath)
    {
        byte[] image = File.ReadAllBytes(exePath);
        Dictionary<string, FileDescriptorProto> files = new(StringComparer.Ordinal);
        // Each pass finds the next hit and tries to frame a record around it. It then resumes one
        // byte past the hit, so repeated and overlapping names are all examined.
        int searchStart = 0;
        while (searchStart < image.Length)
        {
            int filenameAt = image.AsSpan(searchStart).IndexOf(Needle);
            if (filenameAt < 0)
            {
                break;
            }

            int nameStart = searchStart + filenameAt;
            // The name field is tag 0x0A (field 1, length-delimited) followed by a varint length.
            // Two prefix bytes cover names up to 127 bytes and three cover names up to 16383; a
            // 40-byte name follows 0x0A 0x28.
            for (int tagLength = 2; tagLength <= 3; tagLength++)
            {
                int tagAt = nameStart - tagLength;
                // The length varint must end exactly where the name starts, and the name must fit
                // in the image, be 1 to 4096 bytes long and end in ".proto".
                if (tagAt >= 0
                    && image[tagAt] == 0x0A
                    && TryReadVarint(image, tagAt + 1, out ulong nameLength, out int afterName)
                    && afterName == nameStart
                    && nameStart + (long)nameLength <= image.Length
                    && nameLength is > 0 and <= 4096
                    && image.AsSpan(nameStart, checked((int)nameLength)).EndsWith(".proto"u8))
                {
                    // Caps each walk at 4 MiB past the tag, or at the end of the image.
                    byte[] candidate = Walk(image, tagAt, Math.Min(
                        image.Length,
                        tagAt + (4 * 1024 * 1024)));
                    try
                    {
                        FileDescriptorProto descriptor = FileDescriptorProto.Parser.ParseFrom(candidate);
                        // A parse without a name is skipped; continue moves on to the next prefix
                        // length.
                        if (string.IsNullOrEmpty(descriptor.Name))
                        {
                            continue;
                        }

                        // Overlapping occurrences: keep whichever parse projected the most descriptor content.
                        if (!files.TryGetValue(descriptor.Name, out FileDescriptorProto? previous)
                            || descriptor.CalculateSize() > previous.CalculateSize())
                        {
                            files[descriptor.Name] = descriptor;
                        }
                    }
                    catch
                    {
                        // A near miss has data after FileDescriptorProto.name. Keep scanning.
                    }
                }
            }

            searchStart = nameStart + 1;
        }

        List<FileDescriptorProto> ordered = OrderByDependency(files);
        FileDescriptorSet fds = new();
        foreach (FileDescriptorProto file in ordered)
        {
            fds.File.Add(file);
        }

        return fds;
    }

    /// <summary>
    /// True when one of the files declares the telemetry service.
    /// </summary>
    public static bool HasService(FileDescriptorSet fds)
    {
        foreach (FileDescriptorProto file in fds.File)
        {
            foreach (ServiceDescriptorProto service in file.Service)
            {
                // Qualifies the service with the package when there is one, then compares
                // ordinally.
                string full = string.IsNullOrEmpty(file.Package) ? service.Name : $"{file.Package}.{service.Name}";
                if (full == ServiceName)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Each pass moves every file whose imports are already ordered, or were never found, into the
    /// output. Missing imports therefore never block a file. If a pass moves nothing, the remaining
    /// files import each other circularly and are appended as they stand.
    /// </summary>
    private static List<FileDescriptorProto> OrderByDependency(
        Dictionary<string, FileDescriptorProto> found)
    {
        List<FileDescriptorProto> ordered = new();
        Dictionary<string, FileDescriptorProto> remaining = new(found, StringComparer.Ordinal);
        while (remaining.Count > 0)
        {
            bool progressed = false;
            // ToList snapshots the entries so they can be removed while iterating. A file ordered
            // earlier in the same pass already satisfies later ones.
            foreach ((string name, FileDescriptorProto file) in remaining.ToList())
            {
                bool ready = file.Dependency.All(dependency =>
                    ordered.Any(o => o.Name == dependency) || !found.ContainsKey(dependency));
                if (ready)
                {
                    ordered.Add(file);
                    remaining.Remove(name);
                    progressed = true;
                }
            }

            if (!progressed)
            {
                ordered.AddRange(remaining.Values);
                break;
            }
        }

        return ordered;
    }

    /// <summary>
    /// Returns the bytes of one serialized descriptor. The walk stops at the first tag that does not match
    /// the FileDescriptorProto wire types, or at a second name field, which starts the next record.
    /// </summary>
    private static byte[] Walk(byte[] buffer, int start, int endLimit)
    {
        int position = start;
        int end = Math.Min(buffer.Length, endLimit);
        bool seenNameField = false;
        // Each tag splits into field number (tag >> 3) and wire type (low 3 bits); tag 0x12 is
        // field 2, type 2. Position advances only after a whole field fits inside end, so the
        // slice always ends on a field boundary.
        while (position < end
            && TryReadVarint(buffer, position, out ulong tag, out int next))
        {
            int field = (int)(tag >> 3);
            int wire = (int)(tag & 0x7);
            if (!FdpFields.TryGetValue(field, out int expected)
                || expected != wire
                || (field == 1 && seenNameField))
            {
                break;
            }

            // Type 0 is a varint value. Every other accepted type is length-delimited: a varint
            // length, then that many bytes.
            if (wire == 0)
            {
                if (!TryReadVarint(buffer, next, out _, out next))
                {
                    break;
                }
            }
            else
            {
                if (!TryReadVarint(buffer, next, out ulong length, out int afterLength))
                {
                    break;
                }

                // Adding in long keeps a huge length from overflowing int before the bounds check.
                long tentative = afterLength + (long)length;
                if (tentative > end || tentative > buffer.Length)
                {
                    break;
                }

                next = (int)tentative;
            }

            // A varint value can run past end while still inside the buffer; this check stops it.
            if (next > end)
            {
                break;
            }

            seenNameField |= field == 1;
            position = next;
        }

        return buffer[start..position];
    }

    /// <summary>
    /// Decodes a base-128 varint, low 7 bits per byte with the high bit as continuation, so 0xAC
    /// 0x02 gives 44 + (2 &lt;&lt; 7) = 300. It returns false if the buffer ends mid-value or if
    /// more than 10 bytes are read.
    /// </summary>
    private static bool TryReadVarint(byte[] buffer, int position, out ulong value, out int next)
    {
        value = 0;
        next = position;
        int shift = 0;
        while (next < buffer.Length)
        {
            byte b = buffer[next++];
            value |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0)
            {
                return true;
            }

            shift += 7;
            if (shift > 63)
            {
                break;
            }
        }

        return false;
    }

    private static bool TryReadVarint(byte[] buffer, int position, out ulong value) =>
        TryReadVarint(buffer, position, out value, out _);
}
