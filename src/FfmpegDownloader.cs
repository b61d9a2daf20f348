namespace DSDPlayerWpf;

/// <summary>
/// Locates the ffmpeg executable that decodes DSD/APE/WavPack files:
/// ffmpeg.exe (Windows) or ffmpeg (elsewhere) in the app folder, else on PATH.
/// </summary>
internal static class FfmpegDownloader
{
    private static string ExeName => OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";

    /// <summary>Full path of ffmpeg, or null when it is neither in the app folder nor on PATH.</summary>
    public static string? FfmpegPath =>
        new[] { AppContext.BaseDirectory }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            .Where(dir => dir.Length > 0)
            .Select(dir => Path.Combine(dir, ExeName))
            .FirstOrDefault(File.Exists);
}
