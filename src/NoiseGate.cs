using NAudio.Wave;

namespace DSDPlayerWpf;

/// <summary>
/// Noise gate: mutes a channel while its level stays below the threshold (dBFS, e.g. -50)
/// and passes it otherwise.
/// The level is a peak envelope (instant rise, 50 ms fall, so that it holds across the
/// cycles of a tone); the gain moves toward open with a 1 ms attack and toward closed with
/// a 20 ms release, so the gate opens and closes without clicks.
/// </summary>
internal sealed class NoiseGate : IWaveProvider
{
    private readonly IWaveProvider _source;
    private readonly float _threshold;
    private readonly float _envelopeFall, _attack, _release;
    private readonly float[] _envelope = new float[2];   // per channel
    private readonly float[] _gain = new float[2];

    public WaveFormat WaveFormat => _source.WaveFormat;

    public NoiseGate(IWaveProvider source, double thresholdDb)
    {
        _source = source;
        double fs = source.WaveFormat.SampleRate;
        _threshold = (float)Math.Pow(10.0, thresholdDb / 20.0);

        float Coefficient(double seconds) => (float)Math.Exp(-1.0 / (seconds * fs));
        _envelopeFall = Coefficient(0.050);
        _attack = Coefficient(0.001);
        _release = Coefficient(0.020);
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        PcmHelper.ProcessFrames(buffer, offset, read, WaveFormat, (ch, sample) =>
        {
            _envelope[ch] = MathF.Max(MathF.Abs(sample), _envelope[ch] * _envelopeFall);
            float target = _envelope[ch] >= _threshold ? 1f : 0f;
            float coefficient = target > _gain[ch] ? _attack : _release;
            _gain[ch] = target + (_gain[ch] - target) * coefficient;
            return sample * _gain[ch];
        });
        return read;
    }
}
