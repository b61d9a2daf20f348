using NAudio.Wave;

namespace DSDPlayerWpf.Tests;

/// <summary>Generated test audio: tones as stereo PCM, read back through a filter.</summary>
internal static class Signal
{
    public static float[] Tone(double hz, double amplitude, double seconds, int rate) =>
        Enumerable.Range(0, (int)(seconds * rate))
            .Select(n => (float)(amplitude * Math.Sin(2 * Math.PI * hz * n / rate)))
            .ToArray();

    /// <summary>Stereo PCM provider of the given channels (right defaults to left).</summary>
    public static IWaveProvider Pcm(float[] left, float[]? right = null, int rate = 44100, int bits = 16)
    {
        var format = new WaveFormat(rate, bits, 2);
        // BlockAlign covers both channels: 16-bit stereo is 4 bytes per frame.
        var bytes = new byte[left.Length * format.BlockAlign];
        for (int n = 0; n < left.Length; n++)
        {
            PcmHelper.WriteSample(bytes, n * format.BlockAlign, bits, left[n]);
            // The right sample follows the left one, bits / 8 bytes later in the frame.
            PcmHelper.WriteSample(bytes, n * format.BlockAlign + bits / 8, bits, (right ?? left)[n]);
        }
        return new RawSourceWaveStream(bytes, 0, bytes.Length, format);
    }

    /// <summary>Reads the provider to its end, in blocks as a sound device would.</summary>
    public static (float[] left, float[] right) ReadAll(IWaveProvider provider)
    {
        var format = provider.WaveFormat;
        var left = new List<float>();
        var right = new List<float>();
        // 1000 frames per read; idx steps in whole frames, so each read is taken to return whole
        // frames.
        var block = new byte[format.BlockAlign * 1000];
        int read;
        while ((read = provider.Read(block, 0, block.Length)) > 0)
            for (int idx = 0; idx < read; idx += format.BlockAlign)
            {
                left.Add(PcmHelper.ReadSample(block, idx, format.BitsPerSample));
                // Samples are decoded with the provider's own format, which may differ from the
                // input's.
                right.Add(PcmHelper.ReadSample(block, idx + format.BitsPerSample / 8, format.BitsPerSample));
            }
        return (left.ToArray(), right.ToArray());
    }

    /// <summary>RMS of the left channel after the filter, over its second half (once settled),
    /// relative to the input tone's.</summary>
    public static double Gain(Func<IWaveProvider, IWaveProvider> filter, double hz, int rate = 44100, int bits = 16, double amplitude = 0.5)
    {
        var tone = Tone(hz, amplitude, 2.0, rate);
        var (left, _) = ReadAll(filter(Pcm(tone, rate: rate, bits: bits)));
        // At 44100 Hz the 2 s tone has 88200 samples; only the last half is compared, after the
        // filter has settled.
        return Rms(left[(left.Length / 2)..]) / Rms(tone[(tone.Length / 2)..]);
    }

    /// <summary>
    /// Squares are summed in double to avoid float rounding.
    /// </summary>
    public static double Rms(float[] x) => Math.Sqrt(x.Average(v => (double)v * v));

    /// <summary>Writes a tone (same on both channels) as a 16-bit stereo WAV file.</summary>
    public static string WavFile(double hz, double amplitude, double seconds, int rate = 44100)
    {
        string path = Path.Combine(Path.GetTempPath(), $"dsdplayer-test-{Guid.NewGuid():N}.wav");
        var tone = Tone(hz, amplitude, seconds, rate);
        using var writer = new WaveFileWriter(path, new WaveFormat(rate, 16, 2));
        foreach (var sample in tone)
        {
            // Each sample is written twice, left then right, to fill one stereo frame.
            writer.WriteSample(sample);
            writer.WriteSample(sample);
        }
        return path;
    }
}
