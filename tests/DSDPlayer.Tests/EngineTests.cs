/*
 * Exercises PlaybackEngine end to end on WAV files made by Signal.WavFile, played in real time.
 * The tests check the events, the state sequence, the elapsed and total seconds, and the peaks,
 * polling with WaitFor. The tests are one collection with parallel runs turned off, because two of
 * them change the process-wide PATH and restore it in a finally block.
 */
using System.Diagnostics;
using Xunit;
using static DSDPlayerWpf.PlaybackEngine.State;

namespace DSDPlayerWpf.Tests;

/// <summary>Runs alone: two of its tests change PATH to take ffmpeg off it or put a stalling one first.</summary>
[CollectionDefinition(nameof(EngineTests), DisableParallelization = true)]
public class EngineCollection { }

/// <summary>PlaybackEngine as the start drives it, on generated files played in real time.</summary>
[Collection(nameof(EngineTests))]
public class EngineTests
{
    /// <summary>
    /// WaitFor polls the condition every 20 ms and fails the test with "timed out" once the
    /// deadline passes, 10 seconds by default.
    /// </summary>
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
    public async Task An_ordinary_file_plays_to_its_end()
    {
        string wav = Signal.WavFile(440, 0.5, 1.5);
        using var engine = new PlaybackEngine { Volume = 0.4f };
        var states = new List<PlaybackEngine.State>();
        (int rate, int bits) started = default;
        engine.StateChanged += states.Add;
        engine.PlaybackStarted += (rate, bits) => started = (rate, bits);

        await engine.PlayAsync(wav);
        // The ordinary WAV is opened at its own format, 44100 Hz and 16 bits.
        Assert.Equal((44100, 16), started);
        Assert.Equal(1.5, engine.TotalSeconds, 3);
        Assert.Equal(0.4f, engine.Volume);   // read back from the device
        await Task.Delay(500);
        Assert.True(engine.AudioFlowing);
        Assert.InRange(engine.GetPeaks().left, 0.45, 0.55);

        await WaitFor(() => engine.CurrentState == Stopped);
        // StateChanged must report Stopped, then Playing, then Stopped at the end.
        Assert.Equal([Stopped, Playing, Stopped], states);
        // Elapsed time reaches the file's full 1.5 seconds, to three decimal places.
        Assert.Equal(1.5, engine.ElapsedSeconds, 3);
        File.Delete(wav);
    }

    [Fact]
    public async Task A_WavPack_file_plays_through_ffmpeg_until_its_audio_runs_out()
    {
        string wav = Signal.WavFile(440, 0.5, 1.0);
        string wv = Path.ChangeExtension(wav, ".wv");
        // The WavPack copy is made with the ffmpeg found on PATH, so this test needs ffmpeg
        // installed.
        Process.Start("ffmpeg", ["-v", "error", "-y", "-i", wav, "-c:a", "wavpack", wv]).WaitForExit();
        using var engine = new PlaybackEngine();
        (int rate, int bits) started = default;
        engine.PlaybackStarted += (rate, bits) => started = (rate, bits);

        await engine.PlayAsync(wv);
        Assert.Equal((192000, 32), started);   // the first format the (stand-in) device accepts
        await Task.Delay(500);
        Assert.True(engine.AudioFlowing);
        Assert.InRange(engine.GetPeaks().left, 0.45, 0.55);
        await WaitFor(() => engine.CurrentState == Stopped);   // stops by itself at the end of the audio
        // The range allows a little past the 1.0 second of audio the file holds.
        Assert.InRange(engine.ElapsedSeconds, 0.98, 1.05);
        File.Delete(wav);
        File.Delete(wv);
    }

    [Fact]
    public async Task Speed_correction_plays_an_ordinary_file_through_ffmpeg_at_the_ratio()
    {
        string wav = Signal.WavFile(440, 0.5, 2.0);
        using var engine = new PlaybackEngine { SpeedCorrectionRatio = 2.0 };

        await engine.PlayAsync(wav);
        // Speed correction sends even a plain WAV through ffmpeg, which gives the 192000 Hz
        // output.
        Assert.Equal(192000, engine.OutputSampleRate);
        await WaitFor(() => engine.CurrentState == Stopped);
        // At ratio 2.0, the 2.0-second file plays in about 1 second of elapsed time.
        Assert.InRange(engine.ElapsedSeconds, 0.98, 1.05);
        File.Delete(wav);
    }

    [Fact]
    public async Task Start_position_seek_pause_resume_and_stop()
    {
        string wav = Signal.WavFile(440, 0.5, 3.0);
        using var engine = new PlaybackEngine();

        await engine.PlayAsync(wav, 1.0);
        // Starting at 1.0 second, the range leaves up to 0.3 second of play before the check.
        Assert.InRange(engine.ElapsedSeconds, 1.0, 1.3);

        engine.Pause();
        await Task.Delay(300);
        double paused = engine.ElapsedSeconds;
        await Task.Delay(400);
        // The paused position is compared exactly: it must not move at all while paused.
        Assert.Equal(paused, engine.ElapsedSeconds);

        await engine.SeekAsync(2.0);
        Assert.Equal(Paused, engine.CurrentState);   // a paused player stays paused
        Assert.InRange(engine.ElapsedSeconds, 2.0, 2.3);

        engine.Resume();
        await WaitFor(() => engine.ElapsedSeconds > 2.5);
        engine.Stop();
        Assert.Equal(Stopped, engine.CurrentState);

        // Stop while ffmpeg playback is still buffering: an ffmpeg that sends a header, then stalls.
        string dir = Directory.CreateTempSubdirectory("dsdplayer-test-").FullName;
        string ffmpeg = Path.Combine(dir, "ffmpeg");
        // The script writes a short fixed byte sequence and then sleeps for 30 seconds, so the
        // engine is left waiting for audio that never comes.
        File.WriteAllText(ffmpeg, "#!/bin/sh\nprintf 'data\\377\\377\\377\\377\\0\\0\\0\\0'\nexec sleep 30\n");
        // The script needs sh and chmod, so this part runs only on a Unix-like system.
        Process.Start("chmod", ["+x", ffmpeg]).WaitForExit();
        string? path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
        try
        {
            // The script ignores its input, so the .wv path never has to exist.
            var play = engine.PlayAsync(Path.ChangeExtension(wav, ".wv"));
            await Task.Delay(1000);
            engine.Stop();
            await play;   // ends quietly, throws nothing
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        Assert.Equal(Stopped, engine.CurrentState);
        Directory.Delete(dir, true);
        File.Delete(wav);
    }

    [Fact]
    public async Task Errors_are_reported_not_thrown()
    {
        string fake = Path.Combine(Path.GetTempPath(), $"dsdplayer-test-{Guid.NewGuid():N}.mp3");
        File.WriteAllText(fake, "not audio");
        using var engine = new PlaybackEngine();
        var errors = new List<string>();
        engine.Error += errors.Add;

        await engine.PlayAsync(fake);
        // Unreadable data in an .mp3 file gives exactly one Error message and leaves the engine
        // Stopped.
        Assert.StartsWith("Cannot open file", Assert.Single(errors));
        Assert.Equal(Stopped, engine.CurrentState);

        string? path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", "");
        // With PATH empty, the second error must name ffmpeg, though no .dsf file was ever
        // written.
        try { await engine.PlayAsync(Path.ChangeExtension(fake, ".dsf")); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        Assert.StartsWith("ffmpeg not found", errors[1]);
        File.Delete(fake);
    }

    [Fact]
    public async Task A_filter_set_on_the_engine_reaches_what_is_played()
    {
        string wav = Signal.WavFile(60, 0.5, 2.0);

        // Each run builds a fresh engine, so no filter state carries from one run into the next.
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
        // With the notch at 60 Hz, the 60 Hz tone falls below 0.05, against 0.45 to 0.55 when
        // HumFrequencyHz is 0.
        Assert.InRange(await PeakAfterOneSecond(60), 0, 0.05);
        File.Delete(wav);
    }
}
