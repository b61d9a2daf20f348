using NAudio.Wave;

namespace DSDPlayerWpf;

/// <summary>
/// Azimuth correction: a tape head out of alignment plays one channel slightly after the
/// other. This delays one channel by |samples| frames to line them up again:
/// positive samples delay the right channel, negative samples delay the left.
/// The other channel passes as it is.
/// </summary>
internal sealed class AzimuthCorrection : IWaveProvider
{
    private readonly IWaveProvider _source;
    private readonly int _delayedChannel;
    private readonly float[] _delayLine;   // the delayed channel's last |samples| samples
    private int _position;

    public WaveFormat WaveFormat => _source.WaveFormat;

    public AzimuthCorrection(IWaveProvider source, int samples)
    {
        _source = source;
        _delayedChannel = samples > 0 ? 1 : 0;
        _delayLine = new float[Math.Abs(samples)];
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        PcmHelper.ProcessFrames(buffer, offset, read, WaveFormat, (ch, sample) =>
        {
            if (ch != _delayedChannel) return sample;
            float delayed = _delayLine[_position];
            _delayLine[_position] = sample;
            _position = (_position + 1) % _delayLine.Length;
            return delayed;
        });
        return read;
    }
}
