/*
 * Sets the invariant culture, then either runs the lyrics subcommand or reads the arguments into
 * engine properties and plays one file. After PlayAsync returns, a loop runs every 50 ms until the
 * engine stops or reports an error. Each pass checks for a typed line, read on a pool thread, and
 * prints a status line at most once a second while playing. The exit code is 1 after a usage
 * message or an Error event, else 0.
 */
using System.Globalization;

namespace DSDPlayerWpf;

/// <summary>
/// The console start: plays one file through <see cref="PlaybackEngine"/> with the options
/// set on it, prints its events and a status line a second, and takes typed commands.
/// </summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        // The invariant culture makes numbers parse and print with a period whatever the system
        // locale, so "--speed 1.5" parses as 1.5 and the F1 and F2 status fields print as 1.5.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        if (args.FirstOrDefault() == "lyrics") return await Lyrics(args);

        var engine = new PlaybackEngine();
        string? file = null;
        double start = 0;
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                // An argument without "--" is the file; a second one throws FormatException, which
                // the catch below turns into the usage text.
                if (!args[i].StartsWith("--")) { file = file is null ? args[i] : throw new FormatException(); continue; }
                // ++i takes the option's value; an option given last makes args[++i] throw
                // IndexOutOfRangeException. Either way, args[i - 1] is the option name.
                string value = args[++i];
                switch (args[i - 1])
                {
                    case "--start":     start = double.Parse(value); break;
                    case "--volume":    engine.Volume = float.Parse(value); break;
                    case "--speed":     engine.SpeedCorrectionRatio = double.Parse(value); break;
                    // First throws InvalidOperationException when no curve name matches, ignoring
                    // case, and the catch below handles that too.
                    case "--eq":        engine.ActiveEqCurve = VinylEqCurve.AllCurves.First(c => c.Name.Equals(value, StringComparison.OrdinalIgnoreCase)); break;
                    case "--subsonic":  engine.SubsonicCutoffHz = double.Parse(value); break;
                    case "--declick":   engine.DeclickSensitivity = double.Parse(value); break;
                    case "--hum":       engine.HumFrequencyHz = double.Parse(value); break;
                    case "--harmonics": engine.HumHarmonics = int.Parse(value); break;
                    case "--hiss":      engine.HissReduction = double.Parse(value); break;
                    case "--gate":      engine.NoiseGateDb = double.Parse(value); break;
                    case "--azimuth":   engine.AzimuthSamples = int.Parse(value); break;
                    default: throw new FormatException();
                }
            }
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or IndexOutOfRangeException or InvalidOperationException)
        {
            // Dropping the file on any parse failure sends every bad command line to Usage, which
            // returns 1.
            file = null;
        }
        if (file is null) return Usage();

        int exitCode = 0;
        engine.PlaybackStarted += (rate, bits) => Console.WriteLine($"Output: {rate} Hz, {bits} bit");
        engine.StateChanged += state => Console.WriteLine($"State: {state}");
        // The lambda captures exitCode, so an error reported from anywhere ends the loop below on
        // its next pass.
        engine.Error += message => { Console.WriteLine($"Error: {message}"); exitCode = 1; };

        await engine.PlayAsync(file, start);

        // ReadLine blocks, so it runs on the pool; the loop only checks IsCompleted, and waiting
        // for input never holds up the status lines.
        var input = Task.Run(Console.In.ReadLine);
        var nextStatus = DateTime.UtcNow;
        while (exitCode == 0 && engine.CurrentState != PlaybackEngine.State.Stopped)
        {
            if (input.IsCompleted)
            {
                string? line = input.Result;
                // Null means the input has closed. A task that never completes stops further
                // reads, so playback goes on until the engine stops by itself.
                if (line is null) input = new TaskCompletionSource<string?>().Task;   // end of input: keep playing
                else
                {
                    // RunCommand returns false only for "stop", after it has already stopped the
                    // engine.
                    if (!await RunCommand(engine, line.Trim())) break;
                    input = Task.Run(Console.In.ReadLine);
                }
            }

            // nextStatus is set one second after each print, so status lines come about a second
            // apart and only while Playing.
            if (engine.CurrentState == PlaybackEngine.State.Playing && DateTime.UtcNow >= nextStatus)
            {
                var (left, right) = engine.GetPeaks();
                Console.WriteLine($"{engine.ElapsedSeconds:F1}s / {engine.TotalSeconds:F1}s  L {left:F2}  R {right:F2}");
                nextStatus = DateTime.UtcNow.AddSeconds(1);
            }
            await Task.Delay(50);
        }

        // The engine is left stopped however the loop ended, including after an error.
        if (engine.CurrentState != PlaybackEngine.State.Stopped) engine.Stop();
        return exitCode;
    }

    /// <summary>lyrics &lt;title&gt; &lt;artist&gt; [album] [seconds]: prints the lyrics found, synced or plain.</summary>
    private static async Task<int> Lyrics(string[] args)
    {
        // 3 to 5 arguments are accepted: "lyrics", the title and the artist, then an optional
        // album (empty when absent) and optional seconds (0 when absent). Seconds that do not
        // parse give the usage text.
        if (args.Length is < 3 or > 5 || !double.TryParse(args.ElementAtOrDefault(4) ?? "0", out double seconds))
            return Usage();

        var result = await LyricsService.FetchAsync(args[1], args[2], args.ElementAtOrDefault(3) ?? "", seconds);
        if (!result.Found)
        {
            Console.WriteLine($"Error: {result.Error}");
            return 1;
        }
        Console.WriteLine($"Source: {result.Source}");
        // Synced lines print as [mm:ss.xx]: for 83.5 seconds, (int)83.5 / 60 = 1 and 83.5 % 60 =
        // 23.5, giving [01:23.50].
        if (!result.IsSynced) Console.WriteLine(result.PlainText);
        else foreach (var line in result.Lines)
            Console.WriteLine($"[{(int)line.Seconds / 60:00}:{line.Seconds % 60:00.00}] {line.Text}");
        return 0;
    }

    /// <summary>Runs one typed command; false when it ends the program.</summary>
    private static async Task<bool> RunCommand(PlaybackEngine engine, string line)
    {
        // RemoveEmptyEntries ignores repeated spaces. A blank line gives no words, so
        // FirstOrDefault is null and the null case does nothing.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (words.FirstOrDefault())
            {
                case "pause":  engine.Pause(); break;
                case "resume": engine.Resume(); break;
                // A missing number makes words[1] throw IndexOutOfRangeException, and the help
                // line is printed instead.
                case "seek":   await engine.SeekAsync(double.Parse(words[1])); break;
                case "volume": engine.Volume = float.Parse(words[1]); break;
                case "stop":   engine.Stop(); return false;
                case null: break;
                default: throw new FormatException();
            }
        }
        catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException)
        {
            Console.WriteLine("Commands: pause, resume, seek S, volume V, stop");
        }
        return true;
    }

    private static int Usage()
    {
        Console.WriteLine("""
            DSDPlayer <file> [--start S] [--volume V] [--speed R] [--eq NAME] [--subsonic HZ] [--declick S]
                             [--hum HZ] [--harmonics N] [--hiss R] [--gate DB] [--azimuth N]
            DSDPlayer lyrics <title> <artist> [album] [seconds]
            """);
        Console.WriteLine("EQ curves (--eq):");
        foreach (var curve in VinylEqCurve.AllCurves) Console.WriteLine($"  {curve.Name}  ({curve.Era}) {curve.Description}");
        Console.WriteLine("Subsonic presets (--subsonic):");
        foreach (var (hz, label) in SubsonicFilter.Presets) Console.WriteLine($"  {hz}  {label}");
        Console.WriteLine("Declick presets (--declick):");
        foreach (var (sensitivity, label) in DeclickFilter.Presets) Console.WriteLine($"  {sensitivity}  {label}");
        // Returning 1 lets Main and Lyrics pass the failure code straight back.
        return 1;
    }
}
