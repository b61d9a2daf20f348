using NAudio.Wave;

namespace DSDPlayerWpf;

/// <summary>
/// Tape hiss reduction. Each channel is split at 4 kHz by a Linkwitz-Riley crossover (two
/// cascaded Butterworth sections a side, so that the two bands add up flat and in phase);
/// the upper band, where hiss lives, is lowered by the reduction fraction (0..1) and the
/// lower band passes as it is.
/// </summary>
internal sealed class TapeHissFilter : IWaveProvider
{
    private const double CrossoverHz = 4000.0;
    private const double ButterworthQ = 0.7071;

    private readonly IWaveProvider _source;
    private readonly float _highGain;
    private readonly Biquad[][] _low, _high;   // [channel][stage]

    public WaveFormat WaveFormat => _source.WaveFormat;

    public TapeHissFilter(IWaveProvider source, double reduction)
    {
        _source = source;
        double fs = source.WaveFormat.SampleRate;
        _highGain = (float)(1.0 - Math.Clamp(reduction, 0.0, 1.0));

        _low = new Biquad[2][];
        _high = new Biquad[2][];
        for (int ch = 0; ch < 2; ch++)
        {
            _low[ch] = [Biquad.LowPass(CrossoverHz, ButterworthQ, fs), Biquad.LowPass(CrossoverHz, ButterworthQ, fs)];
            _high[ch] = [Biquad.HighPass(CrossoverHz, ButterworthQ, fs), Biquad.HighPass(CrossoverHz, ButterworthQ, fs)];
        }
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        PcmHelper.ProcessFrames(buffer, offset, read, WaveFormat, (ch, sample) =>
        {
            float low = _low[ch][1].Process(_low[ch][0].Process(sample));
            float high = _high[ch][1].Process(_high[ch][0].Process(sample));
            return low + _highGain * high;
        });
        return read;
    }
}
