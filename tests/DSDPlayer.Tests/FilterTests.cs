/*
 * Checks each restoration filter by passing generated tones through it and comparing what comes
 * out with what went in. Most tests use Signal.Gain, which plays a two-second tone at one
 * frequency through the filter and returns the RMS ratio over the second half, so start-up
 * transients are excluded. The other tests read samples back with Signal.ReadAll and compare them
 * one by one or by RMS. A gain of 0.97 to 1.03 counts as passed and below 0.1 as cut.
 */
using NAudio.Wave;
using Xunit;

namespace DSDPlayerWpf.Tests;

/// <summary>The restoration filters (jobs 8-14) on generated tones.</summary>
public class FilterTests
{
    [Fact]
    public void Subsonic_cuts_10_Hz_and_keeps_1_kHz()
    {
        Assert.InRange(Signal.Gain(p => new SubsonicFilter(p, 30), 10), 0, 0.1);
        Assert.InRange(Signal.Gain(p => new SubsonicFilter(p, 30), 1000), 0.97, 1.03);
    }

    [Fact]
    public void Declick_removes_an_isolated_spike_and_keeps_the_tone()
    {
        var tone = Signal.Tone(1000, 0.05, 0.5, 44100);
        var clicked = (float[])tone.Clone();
        // One sample of the 0.5-amplitude tone is set to 0.9, so it stands out as an isolated
        // click.
        clicked[10000] = 0.9f;

        var (left, _) = Signal.ReadAll(new DeclickFilter(Signal.Pcm(clicked), 1.5));

        Assert.InRange(Math.Abs(left[10000]), 0, 0.1);
        // The RMS from sample 11000 on, past the spike, must stay within 1% of the clean tone's,
        // so the rest of the signal is untouched.
        Assert.InRange(Signal.Rms(left[11000..]) / Signal.Rms(tone[11000..]), 0.99, 1.01);
    }

    [Fact]
    public void VinylEq_leaves_RIAA_as_it_is_and_reshapes_the_bass_for_another_curve()
    {
        var tone = Signal.Tone(100, 0.3, 0.5, 44100);
        var (riaa, _) = Signal.ReadAll(new VinylEqProvider(Signal.Pcm(tone), VinylEqCurve.RIAA));
        // With the RIAA curve the output must equal the input sample by sample, within 0.001.
        for (int n = 0; n < tone.Length; n++)
            Assert.Equal(tone[n], riaa[n], 0.001f);

        var columbia = VinylEqCurve.AllCurves.Single(c => c.Name == "Columbia LP");
        double bassAgainst1k = Signal.Gain(p => new VinylEqProvider(p, columbia), 100, amplitude: 0.2)
                             / Signal.Gain(p => new VinylEqProvider(p, columbia), 1000, amplitude: 0.2);
        // A Columbia LP decoded with RIAA has about 1.4 dB too much bass against 1 kHz: the curve takes it off.
        Assert.InRange(20 * Math.Log10(bassAgainst1k), -1.6, -1.3);
    }

    [Fact]
    public void Hum_notches_the_mains_frequency_and_its_harmonics_at_192_kHz_32_bit()
    {
        IWaveProvider Hum(IWaveProvider p) => new HumFilter(p, 60, 5, 40.0);

        Assert.InRange(Signal.Gain(Hum, 60, 192000, 32), 0, 0.1);
        // 180 Hz is three times the 60 Hz mains frequency, so this checks a harmonic notch rather
        // than the fundamental.
        Assert.InRange(Signal.Gain(Hum, 180, 192000, 32), 0, 0.1);
        Assert.InRange(Signal.Gain(Hum, 1000, 192000, 32), 0.97, 1.03);
    }

    [Fact]
    public void TapeHiss_cuts_8_kHz_by_about_the_fraction_and_passes_500_Hz()
    {
        Assert.InRange(Signal.Gain(p => new TapeHissFilter(p, 0.6), 8000), 0.35, 0.5);
        Assert.InRange(Signal.Gain(p => new TapeHissFilter(p, 0.6), 500), 0.97, 1.03);
    }

    [Fact]
    public void NoiseGate_mutes_below_the_threshold_and_passes_above_it()
    {
        // These levels are 10^(-70/20) ≈ 0.000316 and 10^(-20/20) = 0.1, one on each side of the
        // -50 dB threshold. At 24 bits the quiet tone has finer resolution than 16 bits would give
        // it.
        double quiet = Math.Pow(10, -70 / 20.0), loud = Math.Pow(10, -20 / 20.0);
        Assert.InRange(Signal.Gain(p => new NoiseGate(p, -50), 1000, bits: 24, amplitude: quiet), 0, 0.01);
        Assert.InRange(Signal.Gain(p => new NoiseGate(p, -50), 1000, bits: 24, amplitude: loud), 0.99, 1.01);
    }

    [Fact]
    public void Azimuth_delays_the_right_channel_for_positive_and_the_left_for_negative_samples()
    {
        var left = Signal.Tone(440, 0.5, 0.1, 44100);
        var right = Signal.Tone(1234, 0.5, 0.1, 44100);

        var (outL, outR) = Signal.ReadAll(new AzimuthCorrection(Signal.Pcm(left, right), 3));
        // The loop starts at n = 3 because the delayed channel has no earlier input before then.
        // With a delay of 3, outR[n] must equal right[n - 3].
        for (int n = 3; n < left.Length; n++)
        {
            Assert.Equal(left[n], outL[n], 0.001f);
            Assert.Equal(right[n - 3], outR[n], 0.001f);
        }

        (outL, outR) = Signal.ReadAll(new AzimuthCorrection(Signal.Pcm(left, right), -3));
        // With -3 the roles swap: left is delayed and right passes unchanged.
        for (int n = 3; n < left.Length; n++)
        {
            Assert.Equal(left[n - 3], outL[n], 0.001f);
            Assert.Equal(right[n], outR[n], 0.001f);
        }
    }
}
