using Xunit;

namespace DSDPlayerWpf.Tests;

/// <summary>PlaybackEngine as the start drives it, on generated files played in real time.</summary>
public class EngineTests
{
    private static async Task WaitFor(Func<bool> condition, double seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(20);
        }
    }

    [Fact]
    public async Task A_filter_set_on_the_engine_reaches_what_is_played()
    {
        string wav = Signal.WavFile(60, 0.5, 2.0);

        async Task<float> PeakAfterOneSecond(double humHz)
        {
            using var engine = new PlaybackEngine { HumFrequencyHz = humHz };
            await engine.PlayAsync(wav);
            await Task.Delay(1000);
            engine.GetPeaks();   // drops the peaks of the first second, while the notch settles
            await WaitFor(() => engine.CurrentState == PlaybackEngine.State.Stopped);
            return engine.GetPeaks().left;
        }

        Assert.InRange(await PeakAfterOneSecond(0), 0.45, 0.55);
        Assert.InRange(await PeakAfterOneSecond(60), 0, 0.05);
        File.Delete(wav);
    }
}
