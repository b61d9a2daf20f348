using NAudio.Wave;

namespace DSDPlayerWpf;

/// <summary>
/// Detects and suppresses short impulse artifacts (clicks, pops, scratches) in PCM audio.
///
/// Algorithm:
///   1. Maintain a rolling RMS estimate of the signal (~2ms window).
///   2. When an individual sample exceeds RMS * threshold, mark a click event.
///   3. For a short hold period, replace the signal with the last clean sample,
///      fading linearly toward silence.
///
/// Sensitivity presets (constructor parameter):
///   0.5 = gentle   (only major pops)
///   1.0 = standard (clicks and pops)
///   1.5 = strong   (clicks, pops, light scratches)
///   2.5 = aggressive (heavy restoration, may affect percussion)
/// </summary>
internal sealed class DeclickFilter : IWaveProvider
{
    private readonly IWaveProvider _source;
    private readonly float _threshold;
    private readonly int _rmsWindow;
    private readonly int _holdSamples;
    private readonly ChannelState _left;
    private readonly ChannelState _right;

    public WaveFormat WaveFormat => _source.WaveFormat;
    public bool Enabled { get; set; } = true;

    public DeclickFilter(IWaveProvider source, double sensitivity = 1.0)
    {
        _source = source;
        // Sensitivity 1.0 gives a threshold of 8, 0.5 gives 16 and 2.5 gives 3.2. Values under 0.1
        // count as 0.1, which caps the threshold at 80.
        int sampleRate = source.WaveFormat.SampleRate;

        // Threshold: how many times louder than RMS a sample must be to count as a click.
        // Higher sensitivity = lower threshold = more clicks detected.
        _threshold = (float)(8.0 / Math.Max(0.1, sensitivity));

        // RMS window: ~2 ms — fast enough to track click-free portions of the signal
        // but slow enough to not be confused by single-sample transients.
        _rmsWindow = Math.Max(16, sampleRate / 500);

        // When a click is detected, how many samples to interpolate across.
        // ~0.2 ms — just covers the click duration which is typically <0.1 ms.
        _holdSamples = Math.Max(4, sampleRate / 5000);

        // At 44.1 kHz the RMS window is 88 samples and the hold is 8. The minimums of 16 and 4
        // only matter below 8 kHz and 20 kHz. Each channel has its own state, so a click on one
        // side never mutes the other.
        _left = new ChannelState(_rmsWindow);
        _right = new ChannelState(_rmsWindow);
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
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

            float l = PcmHelper.ReadSample(buffer, idx, bits);
            l = ProcessChannel(_left, l);
            PcmHelper.WriteSample(buffer, idx, bits, l);

            if (channels >= 2)
            {
                int rIdx = idx + bytesPerSample;
                float r = PcmHelper.ReadSample(buffer, rIdx, bits);
                r = ProcessChannel(_right, r);
                PcmHelper.WriteSample(buffer, rIdx, bits, r);
            }
        }

        return read;
    }

    private float ProcessChannel(ChannelState ch, float sample)
    {
        float absSample = MathF.Abs(sample);

        // Update rolling RMS estimate
        ch.RmsSum -= ch.RmsBuffer[ch.RmsIndex];
        // The raw input enters the window, click included, so the RMS rises after a click and
        // following samples are harder to flag until it leaves the window.
        ch.RmsBuffer[ch.RmsIndex] = absSample * absSample;
        ch.RmsSum += ch.RmsBuffer[ch.RmsIndex];
        ch.RmsIndex = (ch.RmsIndex + 1) % ch.RmsBuffer.Length;

        // The current sample counts in its own RMS. A lone impulse in silence gives |x|/sqrt(88),
        // about |x|/9.4, so thresholds above 9.4 flag it only while the noise floor dominates.
        float rms = MathF.Sqrt(ch.RmsSum / ch.RmsBuffer.Length);
        const float noiseFloor = 0.001f; // ~-60 dBFS — below this, RMS detection is unreliable
        // After silence, threshold 8 flags anything above 0.008.
        float effectiveRms = MathF.Max(rms, noiseFloor);

        // Detect click: sample is much larger than recent RMS
        if (absSample > effectiveRms * _threshold)
        {
            // A new click during a hold restarts the full hold. PrevSample is frozen during holds,
            // so the reference stays the last unflagged sample.
            ch.HoldCounter = _holdSamples;
            ch.LastCleanSample = ch.PrevSample;
        }

        // If we're currently in a click region, output a fade toward silence.
        // The hold counter decays linearly so the fix is smooth at the boundary.
        if (ch.HoldCounter > 0)
        {
            // Progress runs 8/8 down to 1/8 for a hold of 8 and never reaches zero. The sample
            // after the hold passes through unchanged.
            float progress = (float)ch.HoldCounter / _holdSamples;
            sample = ch.LastCleanSample * progress;  // fade to silence
            ch.HoldCounter--;
        }
        else
        {
            ch.PrevSample = sample;
        }

        return sample;
    }

    private sealed class ChannelState
    {
        public float[] RmsBuffer;
        public float RmsSum;
        public int RmsIndex;
        public int HoldCounter;
        public float PrevSample;
        public float LastCleanSample;

        public ChannelState(int rmsWindow)
        {
            RmsBuffer = new float[rmsWindow];
        }
    }

    /// <summary>
    /// These give thresholds of 16, 8, about 5.3 and 3.2.
    /// </summary>
    public static readonly (double sensitivity, string label)[] Presets =
    {
        (0.5, "Gentle — major pops only"),
        (1.0, "Standard — clicks and pops"),
        (1.5, "Strong — clicks, pops, and light scratches"),
        (2.5, "Aggressive — heavy restoration")
    };
}
