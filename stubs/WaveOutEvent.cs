// STAND-IN for NAudio.WinMM's WaveOutEvent, the Windows sound device (winmm.dll), which
// cannot be had off Windows. It sounds nothing: a background thread reads the provider in
// blocks of half DesiredLatency at the format's real-time rate, as the device does, and
// applies Volume. When the environment variable WAVEOUT_FILE names a file, what it "played"
// is written there as a 32-bit float WAV file, so that what the device would have sounded
// can be checked. Only the members that the engine calls are here.
using System.Diagnostics;

namespace NAudio.Wave;

public class WaveOutEvent : IDisposable
{
    private IWaveProvider? _provider;
    private Thread? _thread;
    private volatile PlaybackState _state = PlaybackState.Stopped;
    private volatile bool _stopRequested;

    public int DesiredLatency { get; set; } = 300;
    public float Volume { get; set; } = 1f;
    public PlaybackState PlaybackState => _state;
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider provider) => _provider = provider;

    public void Play()
    {
        if (_provider is null) throw new InvalidOperationException("Must call Init first");
        if (_state == PlaybackState.Stopped)
        {
            _stopRequested = false;
            _state = PlaybackState.Playing;
            _thread = new Thread(PlaybackThread) { IsBackground = true, Name = "WaveOutEvent" };
            _thread.Start();
        }
        else _state = PlaybackState.Playing;
    }

    public void Pause()
    {
        if (_state == PlaybackState.Playing) _state = PlaybackState.Paused;
    }

    public void Stop()
    {
        _stopRequested = true;
        if (_thread is not null && _thread != Thread.CurrentThread) _thread.Join();
    }

    public void Dispose() => Stop();

    private void PlaybackThread()
    {
        var format = _provider!.WaveFormat;
        var samples = _provider.ToSampleProvider();
        var block = new float[Math.Max(1, format.SampleRate * DesiredLatency / 2000) * format.Channels];
        string? path = Environment.GetEnvironmentVariable("WAVEOUT_FILE");
        Exception? error = null;
        try
        {
            using var writer = string.IsNullOrEmpty(path) ? null
                : new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(format.SampleRate, format.Channels));
            var clock = Stopwatch.StartNew();
            double playedMs = 0;
            while (!_stopRequested)
            {
                if (_state == PlaybackState.Paused)
                {
                    Thread.Sleep(10);
                    clock.Restart();
                    playedMs = 0;
                    continue;
                }
                int read = samples.Read(block, 0, block.Length);
                if (read == 0) break;
                for (int i = 0; i < read; i++) block[i] *= Volume;
                writer?.WriteSamples(block, 0, read);

                playedMs += 1000.0 * read / format.Channels / format.SampleRate;
                int ahead = (int)(playedMs - clock.ElapsedMilliseconds);
                if (ahead > 0) Thread.Sleep(ahead);
            }
        }
        catch (Exception ex) { error = ex; }
        _state = PlaybackState.Stopped;
        PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
    }
}
