using NAudio.Wave;

namespace DSDPlayerWpf;

/// <summary>
/// Hands on the audio that the ffmpeg pump puts into the buffer, padding with silence when
/// the buffer runs dry, and counts only the real audio handed on, so that the elapsed time
/// stops when the decoded audio runs out.
/// </summary>
internal sealed class FfmpegSampleAggregator : IWaveProvider
{
    private readonly BufferedWaveProvider _buffer;
    private long _realBytes;

    public WaveFormat WaveFormat { get; }

    public FfmpegSampleAggregator(BufferedWaveProvider buffer, WaveFormat format)
    {
        _buffer = buffer;
        WaveFormat = format;
    }

    /// <summary>Seconds of real (not padded) audio handed on so far.</summary>
    public double PlayedSeconds => (double)Interlocked.Read(ref _realBytes) / WaveFormat.AverageBytesPerSecond;

    public bool HasConsumedAudio => Interlocked.Read(ref _realBytes) > 0;

    public int Read(byte[] buffer, int offset, int count)
    {
        int available = Math.Min(count, _buffer.BufferedBytes);
        available -= available % WaveFormat.BlockAlign;
        int real = available > 0 ? _buffer.Read(buffer, offset, available) : 0;
        Array.Clear(buffer, offset + real, count - real);
        Interlocked.Add(ref _realBytes, real);
        return count;
    }
}
