using NAudio.Wave;

namespace DSDPlayerWpf;

/// <summary>
/// Removes mains hum: per channel, a notch at the mains frequency (50 or 60 Hz) and at each
/// multiple of it up to harmonics × frequency that lies below Nyquist.
/// The notch width is set by q (-3 dB bandwidth = frequency / q).
/// </summary>
internal sealed class HumFilter : IWaveProvider
{
    private readonly IWaveProvider _source;
    private readonly Biquad[][] _notches;   // [channel][harmonic]

    public WaveFormat WaveFormat => _source.WaveFormat;

    public HumFilter(IWaveProvider source, double frequencyHz, int harmonics, double q)
    {
        _source = source;
        double fs = source.WaveFormat.SampleRate;

        _notches = new Biquad[2][];
        for (int ch = 0; ch < 2; ch++)
            _notches[ch] = Enumerable.Range(1, Math.Max(1, harmonics))
                .Select(k => k * frequencyHz)
                .Where(hz => hz < fs / 2)
                .Select(hz => Biquad.Notch(hz, q, fs))
                .ToArray();
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        PcmHelper.ProcessFrames(buffer, offset, read, WaveFormat, (ch, sample) =>
        {
            foreach (var notch in _notches[ch])
                sample = notch.Process(sample);
            return sample;
        });
        return read;
    }
}
