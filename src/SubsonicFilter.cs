using NAudio.Wave;

namespace DSDPlayerWpf;

/// <summary>
/// High-pass filter that removes subsonic content below a configurable cutoff.
/// Uses two cascaded 2nd-order Butterworth IIR biquad sections per channel,
/// giving a 4th-order filter (24 dB/octave rolloff).
///
/// On vinyl, large platter/warp movements can produce sub-15 Hz energy that
/// oscillates the woofer/bass driver without producing audible bass, and can
/// overload the amplifier.
///
/// Presets:
///   20 Hz — minimal: removes warp energy only
///   25 Hz — moderate
///   30 Hz — standard
///   40 Hz — aggressive: also removes the deepest bass
/// </summary>
internal sealed class SubsonicFilter : IWaveProvider
{
    private readonly IWaveProvider _source;

    // Two biquad sections per channel — Butterworth Q values: 0.541 and 1.307
    private readonly Biquad _leftA, _leftB;
    /// <summary>
    /// Each channel keeps its own sections because they hold sample history; sharing them would mix
    /// left into right.
    /// </summary>
    private readonly Biquad _rightA, _rightB;

    public WaveFormat WaveFormat => _source.WaveFormat;
    public bool Enabled { get; set; } = true;

    public SubsonicFilter(IWaveProvider source, double cutoffHz)
    {
        _source = source;
        double fs = source.WaveFormat.SampleRate;

        // Butterworth Q values for 4th-order HPF
        const double q1 = 0.5412;
        // These are 1/(2·cos(3π/8)) and 1/(2·cos(π/8)), the Q values of the two pole pairs of a
        // 4th-order Butterworth. Cascaded at the same cutoff, they form that response.
        const double q2 = 1.3066;

        _leftA = Biquad.HighPass(cutoffHz, q1, fs);
        _leftB = Biquad.HighPass(cutoffHz, q2, fs);
        _rightA = Biquad.HighPass(cutoffHz, q1, fs);
        _rightB = Biquad.HighPass(cutoffHz, q2, fs);
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        // While disabled the sections are not fed. On re-enable they resume from the history held
        // when switched off.
        if (read == 0 || !Enabled)
            return read;

        int bits = WaveFormat.BitsPerSample;
        int bytesPerSample = bits / 8;
        int channels = WaveFormat.Channels;
        int blockAlign = bytesPerSample * channels;
        if (blockAlign == 0) return read;
        // A trailing partial frame is left untouched. Channels beyond the second pass through
        // unfiltered.
        int frames = read / blockAlign;

        for (int n = 0; n < frames; n++)
        {
            int idx = offset + (n * blockAlign);

            // Left channel — two cascaded HPF stages
            float l = PcmHelper.ReadSample(buffer, idx, bits);
            l = _leftA.Process(l);
            l = _leftB.Process(l);
            PcmHelper.WriteSample(buffer, idx, bits, l);

            // Right channel
            if (channels >= 2)
            {
                int rIdx = idx + bytesPerSample;
                float r = PcmHelper.ReadSample(buffer, rIdx, bits);
                r = _rightA.Process(r);
                r = _rightB.Process(r);
                PcmHelper.WriteSample(buffer, rIdx, bits, r);
            }
        }

        return read;
    }

    public static readonly (double hz, string label)[] Presets =
    {
        (20, "20 Hz — minimal (warp only)"),
        (25, "25 Hz — moderate"),
        (30, "30 Hz — standard"),
        (40, "40 Hz — aggressive (removes deepest bass)")
    };
}
