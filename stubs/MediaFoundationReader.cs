// STAND-IN for NAudio.Wasapi's MediaFoundationReader, the Windows Media Foundation decoder,
// which cannot be had off Windows. It has ffmpeg (from PATH) decode the whole file to a
// temporary 16-bit PCM WAV file and reads that with NAudio.Core's WaveFileReader, so that
// CurrentTime and TotalTime work. It throws when ffmpeg can't decode the file, and deletes
// the temporary file on Dispose.
using System.Diagnostics;

namespace NAudio.Wave;

public class MediaFoundationReader : WaveStream
{
    private readonly string _tempFile = Path.Combine(Path.GetTempPath(), $"mfreader-{Guid.NewGuid():N}.wav");
    private readonly WaveFileReader _reader;

    public MediaFoundationReader(string file)
    {
        var psi = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true, UseShellExecute = false };
        foreach (var arg in new[] { "-v", "error", "-nostdin", "-y", "-i", file, "-vn", "-c:a", "pcm_s16le", "-f", "wav", _tempFile })
            psi.ArgumentList.Add(arg);
        using (var ffmpeg = Process.Start(psi)!)
        {
            string errors = ffmpeg.StandardError.ReadToEnd();
            ffmpeg.WaitForExit();
            if (ffmpeg.ExitCode != 0)
            {
                File.Delete(_tempFile);
                throw new InvalidDataException(errors.Trim());
            }
        }
        _reader = new WaveFileReader(_tempFile);
    }

    public override WaveFormat WaveFormat => _reader.WaveFormat;
    public override long Length => _reader.Length;
    public override long Position
    {
        get => _reader.Position;
        set => _reader.Position = value;
    }

    public override int Read(byte[] buffer, int offset, int count) => _reader.Read(buffer, offset, count);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _reader.Dispose();
            File.Delete(_tempFile);
        }
        base.Dispose(disposing);
    }
}
