using System.IO;
using System.Text;

namespace dorvonix.Services.Ai;

/// <summary>
/// Mono 16-bit PCM helpers: WAV writing, resampling to the 16 kHz every speech-to-text provider
/// expects, and the level meter used for silence detection.
/// </summary>
public static class PcmAudio
{
    private const int TargetRate = 16000;

    public static byte[] ToWavBytes(short[] pcm, int sampleRate)
    {
        using var stream = new MemoryStream(44 + pcm.Length * 2);
        using (var writer = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true))
        {
            writer.Write("RIFF"u8);
            writer.Write(36 + pcm.Length * 2);
            writer.Write("WAVE"u8);
            writer.Write("fmt "u8);
            writer.Write(16);
            writer.Write((short)1); // PCM
            writer.Write((short)1); // mono
            writer.Write(sampleRate);
            writer.Write(sampleRate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write("data"u8);
            writer.Write(pcm.Length * 2);
            foreach (var sample in pcm) writer.Write(sample);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Downsampling averages the source samples that fall into each output sample (48 kHz gives
    /// groups of three); upsampling interpolates linearly.
    /// </summary>
    public static short[] ResampleTo16k(short[] pcm, int sourceRate)
    {
        if (sourceRate == TargetRate || pcm.Length == 0) return pcm;
        var ratio = (double)sourceRate / TargetRate;
        var output = new short[(int)(pcm.Length / ratio)];
        for (var i = 0; i < output.Length; i++)
        {
            if (ratio > 1)
            {
                var start = (int)(i * ratio);
                var end = Math.Min(pcm.Length, Math.Max(start + 1, (int)((i + 1) * ratio)));
                long sum = 0;
                for (var j = start; j < end; j++) sum += pcm[j];
                output[i] = (short)(sum / (end - start));
            }
            else
            {
                var position = i * ratio;
                var index = (int)position;
                var next = Math.Min(index + 1, pcm.Length - 1);
                output[i] = (short)Math.Round(pcm[index] + (pcm[next] - pcm[index]) * (position - index));
            }
        }
        return output;
    }

    /// <summary>Root mean square of the samples, on a 0..1 scale.</summary>
    public static float Rms(short[] samples, int offset, int count)
    {
        if (count <= 0) return 0;
        double sum = 0;
        for (var i = offset; i < offset + count; i++)
        {
            var value = samples[i] / 32768.0;
            sum += value * value;
        }
        return (float)Math.Sqrt(sum / count);
    }

    /// <summary>
    /// Reads a WAV file (16-bit PCM or 32-bit float, any channel count and rate), mixes it to mono
    /// and writes it again as 16 kHz mono 16-bit WAV.
    /// </summary>
    public static byte[] ResampleWavTo16k(byte[] wav)
    {
        using var reader = new BinaryReader(new MemoryStream(wav));
        if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
            throw new InvalidDataException("The recording is not a WAV file.");
        reader.BaseStream.Position = 12;
        int format = 0, channels = 0, rate = 0, bits = 0;
        byte[]? data = null;
        while (reader.BaseStream.Position + 8 <= wav.Length)
        {
            var id = Encoding.ASCII.GetString(reader.ReadBytes(4));
            var size = reader.ReadInt32();
            var next = reader.BaseStream.Position + size + (size & 1);
            if (id == "fmt ")
            {
                format = reader.ReadInt16();
                channels = reader.ReadInt16();
                rate = reader.ReadInt32();
                reader.ReadInt32();
                reader.ReadInt16();
                bits = reader.ReadInt16();
                // WAVE_FORMAT_EXTENSIBLE carries the real format at the start of its sub-format GUID.
                if (format == 0xFFFE && size >= 26) { reader.ReadInt16(); reader.ReadInt16(); reader.ReadInt32(); format = reader.ReadInt16(); }
            }
            else if (id == "data")
            {
                data = reader.ReadBytes((int)Math.Min(size, wav.Length - reader.BaseStream.Position));
            }
            reader.BaseStream.Position = Math.Min(next, wav.Length);
        }
        if (data is null || channels <= 0 || rate <= 0 || !((format == 1 && bits == 16) || (format == 3 && bits == 32)))
            throw new InvalidDataException("Only 16-bit PCM or 32-bit float WAV audio is supported.");

        var frameBytes = channels * bits / 8;
        var mono = new short[data.Length / frameBytes];
        for (var frame = 0; frame < mono.Length; frame++)
        {
            double sum = 0;
            for (var channel = 0; channel < channels; channel++)
            {
                var at = frame * frameBytes + channel * bits / 8;
                sum += bits == 16 ? BitConverter.ToInt16(data, at) / 32768.0 : BitConverter.ToSingle(data, at);
            }
            mono[frame] = (short)Math.Clamp(Math.Round(sum / channels * 32768.0), short.MinValue, short.MaxValue);
        }
        return ToWavBytes(ResampleTo16k(mono, rate), TargetRate);
    }
}
