using NAudio.Wave;

namespace DSDPlayerWpf;

/// <summary>
/// Reads and writes normalized [-1.0, +1.0] floating-point samples from/to raw
/// PCM byte buffers, supporting 16, 24, and 32-bit signed integer formats.
///
/// The filters use this to convert to/from a consistent float representation
/// for the per-sample DSP loop.
/// </summary>
internal static class PcmHelper
{
    /// <summary>Read one sample as float in [-1.0, 1.0] from the byte buffer.</summary>
    public static float ReadSample(byte[] buf, int idx, int bits)
    {
        // A sample that would run past the buffer end reads as silence instead of throwing.
        // Unsupported bit depths also read as 0.
        if (idx + (bits / 8) > buf.Length) return 0f;
        return bits switch
        {
            16 => (short)(buf[idx] | (buf[idx + 1] << 8)) / 32768f,
            // 24-bit: sign-extend by shifting in a 32-bit int then arithmetic right-shift
            24 => (((buf[idx] | (buf[idx + 1] << 8) | (buf[idx + 2] << 16)) << 8) >> 8) / 8388608f,
            32 => BitConverter.ToInt32(buf, idx) / 2147483648f,
            _ => 0f
        };
    }

    /// <summary>Write a float in [-1.0, 1.0] back to the byte buffer, clamping for safety.</summary>
    public static void WriteSample(byte[] buf, int idx, int bits, float sample)
    {
        // The clamp keeps the 16- and 24-bit products inside their integer ranges, and the casts
        // truncate toward zero. Unsupported bit depths are left unwritten.
        sample = Math.Clamp(sample, -1f, 1f);
        switch (bits)
        {
            case 16:
                {
                    var v = (short)(sample * 32767f);
                    buf[idx] = (byte)v;
                    buf[idx + 1] = (byte)(v >> 8);
                    break;
                }
            case 24:
                {
                    int v = (int)(sample * 8388607f);
                    buf[idx] = (byte)v;
                    buf[idx + 1] = (byte)(v >> 8);
                    buf[idx + 2] = (byte)(v >> 16);
                    break;
                }
            case 32:
                {
                    int v = (int)(sample * 2147483647f);
                    BitConverter.TryWriteBytes(new Span<byte>(buf, idx, 4), v);
                    break;
                }
        }
    }

    /// <summary>
    /// Runs <paramref name="process"/>(channel, sample) over the left and right samples of
    /// every whole frame in the buffer and writes the results back in place.
    /// </summary>
    public static void ProcessFrames(byte[] buf, int offset, int count, WaveFormat format,
                                     Func<int, float, float> process)
    {
        int bits = format.BitsPerSample;
        int bytesPerSample = bits / 8;
        int blockAlign = bytesPerSample * format.Channels;
        if (blockAlign == 0) return;
        // Only channels 0 and 1 are passed to process; any others keep their bytes.
        int channels = Math.Min(2, format.Channels);

        // The loop stops before a trailing partial frame, leaving those bytes unchanged.
        for (int idx = offset; idx + blockAlign <= offset + count; idx += blockAlign)
            for (int ch = 0; ch < channels; ch++)
            {
                int sIdx = idx + ch * bytesPerSample;
                WriteSample(buf, sIdx, bits, process(ch, ReadSample(buf, sIdx, bits)));
            }
    }
}
