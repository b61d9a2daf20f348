/*
 * Reads PCM from the wrapped source and rewrites it in place. Each of the first two channels
 * passes through three first-order pole-zero sections and then one fixed gain, which turns
 * RIAA-based equalization into the target curve's. Each section keeps its previous input and
 * output, so that state carries over from one Read call to the next. The gain is fixed in the
 * constructor from the analog magnitudes of the same three sections at 1 kHz.
 */
using NAudio.Wave;

namespace DSDPlayerWpf;

/// <summary>
/// Audio filter that re-equalizes audio decoded with the RIAA curve so that it
/// matches the specified vinyl EQ curve.
/// Implements three cascaded first-order pole-zero sections per channel.
/// </summary>
internal sealed class VinylEqProvider : IWaveProvider
{
    private readonly IWaveProvider _source;
    /// <summary>
    /// Each channel has its own array because every section stores its prior sample, and sharing
    /// sections would mix left and right history.
    /// </summary>
    private readonly FilterSection[] _sectionsL;
    private readonly FilterSection[] _sectionsR;
    private readonly float _gainNormalize;

    public WaveFormat WaveFormat => _source.WaveFormat;
    public bool Enabled { get; set; } = true;

    public VinylEqProvider(IWaveProvider source, VinylEqCurve targetCurve)
    {
        _source = source;
        double fs = source.WaveFormat.SampleRate;
        var riaa = VinylEqCurve.RIAA;

        // Sections 1 and 3 use RIAA's time constant as the zero and the target's as the pole,
        // while section 2 swaps the roles. If the target equals RIAA, every section has equal
        // taus, outputs y = x, and the normalizing gain is 1.
        _sectionsL = new FilterSection[]
        {
            new FilterSection(riaa.Tau1, targetCurve.Tau1, fs),
            new FilterSection(targetCurve.Tau2, riaa.Tau2, fs),
            new FilterSection(riaa.Tau3, targetCurve.Tau3, fs)
        };

        _sectionsR = new FilterSection[]
        {
            new FilterSection(riaa.Tau1, targetCurve.Tau1, fs),
            new FilterSection(targetCurve.Tau2, riaa.Tau2, fs),
            new FilterSection(riaa.Tau3, targetCurve.Tau3, fs)
        };

        // Normalize the gain so that the correction is unity at 1 kHz.
        double omega = 2 * Math.PI * 1000.0;
        double gainAt1kHz = 1.0;
        gainAt1kHz *= SectionGainAtFreq(riaa.Tau1, targetCurve.Tau1, omega);
        gainAt1kHz *= SectionGainAtFreq(targetCurve.Tau2, riaa.Tau2, omega);
        gainAt1kHz *= SectionGainAtFreq(riaa.Tau3, targetCurve.Tau3, omega);
        // Inverting the product makes the combined analog response exactly 1 at 1 kHz; for
        // example, a product of 2 gives a gain of 0.5.
        _gainNormalize = (float)(1.0 / gainAt1kHz);
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        // When disabled, samples pass through unchanged and the sections' state does not advance.
        if (read == 0 || !Enabled)
            return read;

        int bits = WaveFormat.BitsPerSample;
        int bytesPerSample = bits / 8;
        int channels = WaveFormat.Channels;
        int blockAlign = bytesPerSample * channels;
        if (blockAlign == 0) return read;
        // Integer division drops a trailing partial frame, and channels past the second are left
        // as read.
        int frames = read / blockAlign;

        for (int n = 0; n < frames; n++)
        {
            int idx = offset + (n * blockAlign);

            // Left channel
            float l = PcmHelper.ReadSample(buffer, idx, bits);
            foreach (var section in _sectionsL)
                l = section.Process(l);
            l *= _gainNormalize;
            PcmHelper.WriteSample(buffer, idx, bits, l);

            // Right channel
            if (channels >= 2)
            {
                int rIdx = idx + bytesPerSample;
                float r = PcmHelper.ReadSample(buffer, rIdx, bits);
                foreach (var section in _sectionsR)
                    r = section.Process(r);
                r *= _gainNormalize;
                PcmHelper.WriteSample(buffer, rIdx, bits, r);
            }
        }

        return read;
    }

    private static double SectionGainAtFreq(double tauNum, double tauDen, double omega)
    {
        double magnitudeNum = Math.Sqrt(1 + omega * omega * tauNum * tauNum);
        double magnitudeDen = Math.Sqrt(1 + omega * omega * tauDen * tauDen);
        return magnitudeNum / magnitudeDen;
    }

    private sealed class FilterSection
    {
        private readonly float _b0, _b1, _a1;
        private float _x1, _y1;

        public FilterSection(double tauNum, double tauDen, double fs)
        {
            // This is the bilinear transform of (1 + s·tauNum)/(1 + s·tauDen) with s = 2fs(1 −
            // z⁻¹)/(1 + z⁻¹). Dividing through by 1 + B makes the output coefficient 1.
            double A = 2.0 * fs * tauNum;
            double B = 2.0 * fs * tauDen;
            _b0 = (float)((1.0 + A) / (1.0 + B));
            _b1 = (float)((1.0 - A) / (1.0 + B));
            _a1 = (float)((1.0 - B) / (1.0 + B));
        }

        public float Process(float x)
        {
            // This is the first-order difference equation, and _x1 and _y1 start at zero.
            float y = _b0 * x + _b1 * _x1 - _a1 * _y1;
            _x1 = x;
            _y1 = y;
            return y;
        }
    }
}
