namespace DSDPlayerWpf;

/// <summary>
/// Read-only stream that reads the first stream to its end, then the second.
/// The engine uses it to put back the PCM bytes read past the WAV header in front of the
/// rest of ffmpeg's output. Disposing it disposes both.
/// </summary>
internal sealed class ConcatenateStream : Stream
{
    private readonly Stream _first, _second;
    private bool _firstDone;

    public ConcatenateStream(Stream first, Stream second)
    {
        _first = first;
        _second = second;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int read = _firstDone ? 0 : _first.Read(buffer, offset, count);
        if (read > 0) return read;
        _firstDone = true;
        return _second.Read(buffer, offset, count);
    }

    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token)
    {
        int read = _firstDone ? 0 : await _first.ReadAsync(buffer.AsMemory(offset, count), token);
        if (read > 0) return read;
        _firstDone = true;
        return await _second.ReadAsync(buffer.AsMemory(offset, count), token);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _first.Dispose();
            _second.Dispose();
        }
        base.Dispose(disposing);
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
