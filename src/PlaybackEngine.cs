#nullable enable
using System.Diagnostics;
using System.IO;
using NAudio.Wave;

namespace DSDPlayerWpf;

/// <summary>
/// 재생 엔진. 두 모드:
///   (A) NAudio 네이티브: MP3/FLAC/WAV/OGG/AAC/WMA — MediaFoundationReader로 직접 재생, seek 가능
///   (B) FFMPEG 파이프: DSD/APE/WavPack → 정수 PCM 디코딩. 재생 시작 시 지정 위치로 seek.
/// </summary>
internal sealed class PlaybackEngine : IDisposable
{
    public enum State { Stopped, Playing, Paused }
    private enum Mode { None, Native, Ffmpeg }

    // ── 콜백 ──────────────────────────────────────────────────────
    public event Action<State>? StateChanged;
    public event Action<string>? Error;
    public event Action<int, int>? PlaybackStarted; // (rate, bits)

    // ── 상태 ──────────────────────────────────────────────────────
    public State  CurrentState  { get; private set; } = State.Stopped;
    public double TotalSeconds  { get; set; }
    public int    OutputSampleRate { get; private set; }
    public int    OutputBitsPerSample { get; private set; }

    /// <summary>
    /// In ffmpeg mode this stays false until the aggregator reports consumed audio, even after the
    /// device exists.
    /// </summary>
    public bool   AudioFlowing
    {
        get
        {
            if (_mode == Mode.Native) return _waveOut?.PlaybackState == PlaybackState.Playing;
            return (_ffmpegAggregator?.HasConsumedAudio ?? false);
        }
    }

    /// <summary>현재 모드에서 seek 가능 여부. Native(MP3/FLAC/WAV)는 true.</summary>
    public bool IsSeekable => _mode == Mode.Native;

    /// <summary>
    /// Position is the start offset plus the seconds read through the chain. For example, starting
    /// at 60 s, 352800 bytes read at 176400 B/s (44.1 kHz, 16 bit, stereo) gives 62 s.
    /// </summary>
    public double ElapsedSeconds
    {
        get
        {
            if (_mode == Mode.Native)
            {
                double elapsed = _vuProvider?.PlayedSeconds ?? 0;
                return _nativeStartSeconds + elapsed;
            }
            double played = _ffmpegAggregator?.PlayedSeconds ?? 0;
            return _ffmpegStartSeconds + played;
        }
    }

    /// <summary>
    /// These match the DesiredLatency given to WaveOutEvent in each mode: 300 ms native and 400 ms
    /// ffmpeg.
    /// </summary>
    public double OutputLatencySeconds
        => _mode == Mode.Native ? 0.30 : 0.40;

    // 볼륨 0..1.
    private float _volume = 0.8f;
    public float Volume
    {
        // The getter reads back from the device when there is one. The setter also stores the
        // value so the next WaveOutEvent starts at it.
        get => _waveOut?.Volume ?? _volume;
        set { _volume = value; if (_waveOut is not null) _waveOut.Volume = value; }
    }

    // ── 재생 ──────────────────────────────────────────────────────
    private string? _currentFilePath;
    private Mode _mode;
    private WaveOutEvent? _waveOut;
    private VuMeterProvider? _vuProvider;

    // 속도 보정 비율 (1.0 = 원본)
    public double SpeedCorrectionRatio { get; set; } = 1.0;

    /// <summary>
    /// Stop runs first so the previous device, reader, ffmpeg process and pump are gone before new
    /// ones are made. The path is stored before Stop so SeekAsync can restart the same file.
    /// </summary>
    public async Task PlayAsync(string filePath, double startSeconds = 0)
    {
        _currentFilePath = filePath;
        Stop();
        await Task.Delay(50);
        // Speed correction exists only in the ffmpeg filter graph, so any ratio more than 0.001
        // away from 1 sends even a native format through ffmpeg.
        bool useFfmpeg = NeedsFfmpeg(filePath) || Math.Abs(SpeedCorrectionRatio - 1.0) > 0.001;
        if (useFfmpeg) await PlayFfmpegAsync(filePath, startSeconds);
        else           PlayNative(filePath, startSeconds);
    }

    /// <summary>현재 파일에서 seek. 지정 위치부터 재생을 다시 시작.</summary>
    public async Task SeekAsync(double seconds)
    {
        if (string.IsNullOrWhiteSpace(_currentFilePath)) return;
        if (seconds < 0) seconds = 0;
        // TotalSeconds of 0 means the length is unknown, and then there is no upper clamp.
        if (TotalSeconds > 0 && seconds > TotalSeconds) seconds = TotalSeconds;

        // A seek is a full restart through PlayAsync, which ends in Playing when it succeeds. A
        // player that was not Playing is paused again, so a seek from Stopped also ends Paused.
        bool wasPlaying = CurrentState == State.Playing;
        await PlayAsync(_currentFilePath, seconds);

        if (!wasPlaying && CurrentState == State.Playing) Pause();
    }

    public void Pause()
    {
        _waveOut?.Pause();
        CurrentState = State.Paused;
        StateChanged?.Invoke(CurrentState);
    }

    public void Resume()
    {
        _waveOut?.Play();
        CurrentState = State.Playing;
        StateChanged?.Invoke(CurrentState);
    }

    public void Stop()
    {
        // Cancel comes first so the pump and the header parse stop before the fields they read are
        // cleared.
        try { _cts?.Cancel(); } catch { }
        // This is set before _waveOut.Stop() so the PlaybackStopped handler, which only acts while
        // Playing, raises no second Stopped.
        CurrentState = State.Stopped;

        try { _waveOut?.Stop();      } catch { }
        try { _waveOut?.Dispose();   } catch { }
        _waveOut = null;
        _vuProvider = null;
        _vinylEqProvider = null;

        try { _nativeReader?.Dispose(); } catch { }
        _nativeReader = null;

        // The pump checks _ffmpegBuffer for null and leaves its loop once it is cleared.
        _ffmpegAggregator = null;
        _ffmpegBuffer     = null;
        // Kill(true) ends the whole process tree. The process may exit between the check and the
        // kill, so failures are ignored.
        try { if (_ffmpegProc is not null && !_ffmpegProc.HasExited) _ffmpegProc.Kill(true); } catch { }
        try { _ffmpegProc?.Dispose(); } catch { }
        _ffmpegProc = null;
        try { _cts?.Dispose(); } catch { }
        _cts = null;
        _pumpTask = null;
        _ffmpegStartSeconds = 0;
        _nativeStartSeconds = 0;
        _mode = Mode.None;
        // Stopped is raised on every call, even when already stopped. Each PlayAsync therefore
        // reports Stopped before Playing.
        StateChanged?.Invoke(CurrentState);
    }

    // ── 모드 A: NAudio 네이티브 ─────────────────────────────────
    private MediaFoundationReader? _nativeReader;
    private double _nativeStartSeconds;

    private void PlayNative(string filePath, double startSeconds)
    {
        _mode = Mode.Native;
        _nativeStartSeconds = startSeconds;
        try
        {
            _nativeReader = new MediaFoundationReader(filePath);
        }
        catch (Exception ex) { Error?.Invoke($"Cannot open file:\n{ex.Message}\n\nFormat may not be supported by Windows Media Foundation."); return; }

        // Offsets of 0.5 s or less are not applied to the reader. A failed seek leaves the reader
        // at the start.
        if (startSeconds > 0.5)
        {
            try { _nativeReader.CurrentTime = TimeSpan.FromSeconds(startSeconds); } catch { }
        }

        // A reported length of 1 s or less keeps the TotalSeconds already set.
        if (_nativeReader.TotalTime.TotalSeconds > 1) TotalSeconds = _nativeReader.TotalTime.TotalSeconds;

        // 네이티브 파일은 MF가 자동으로 PCM로 변환해 줌. MF가 주는 포맷 그대로 사용.
        IWaveProvider provider = WrapWithFilters(_nativeReader);
        // The VU provider goes last, so peaks and PlayedSeconds reflect the filtered output.
        _vuProvider = new VuMeterProvider(provider);

        _waveOut = new WaveOutEvent { DesiredLatency = 300, Volume = _volume };
        _waveOut.Init(_vuProvider);
        // This fires on end of stream and on Stop. Only a natural end while Playing turns into a
        // Stopped event.
        _waveOut.PlaybackStopped += (_, _) =>
        {
            if (CurrentState == State.Playing)
            {
                CurrentState = State.Stopped;
                StateChanged?.Invoke(CurrentState);
            }
        };
        _waveOut.Play();

        var fmt = _nativeReader.WaveFormat;
        OutputSampleRate    = fmt.SampleRate;
        OutputBitsPerSample = fmt.BitsPerSample;
        CurrentState = State.Playing;
        StateChanged?.Invoke(CurrentState);
        PlaybackStarted?.Invoke(fmt.SampleRate, fmt.BitsPerSample);
    }

    // 오디오 필터 체인 조립
    private VinylEqProvider? _vinylEqProvider;

    /// <summary>
    /// The order is fixed; each stage wraps the previous one. Every stage is off until its property
    /// passes its threshold, and with the defaults the source comes back unwrapped.
    /// </summary>
    private IWaveProvider WrapWithFilters(IWaveProvider source)
    {
        IWaveProvider result = source;

        // 1. Subsonic highpass — 워프/리프터 노이즈의 주원인
        if (SubsonicCutoffHz > 5.0)
            result = new SubsonicFilter(result, SubsonicCutoffHz);

        // 2. Declick (스크래치·딸각딸각·seam 노이즈)
        if (DeclickSensitivity > 0.01)
            result = new DeclickFilter(result, DeclickSensitivity);

        // 3. Vinyl EQ 곡선
        if (ActiveEqCurve != null)
        {
            _vinylEqProvider = new VinylEqProvider(result, ActiveEqCurve);
            result = _vinylEqProvider;
        }

        // 4. Mains hum notch (50/60Hz + harmonics)
        if (HumFrequencyHz > 10.0)
            result = new HumFilter(result, HumFrequencyHz, HumHarmonics, 40.0);

        // 5. Tape hiss reduction
        if (HissReduction > 0.01)
            result = new TapeHissFilter(result, HissReduction);

        // 6. Noise gate (무음 구간 차단)
        if (NoiseGateDb < -1.0)
            result = new NoiseGate(result, NoiseGateDb);

        // 7. 아지무스(Azimuth) — L↔R 타임슬립
        if (AzimuthSamples != 0)
            result = new AzimuthCorrection(result, AzimuthSamples);

        return result;
    }

    // EQ 곡선 (외부에서 설정)
    public VinylEqCurve? ActiveEqCurve { get; set; }

    // 서브소닉 필터 차단 주파수
    public double SubsonicCutoffHz { get; set; } = 0.0;
    // Declick 강도
    public double DeclickSensitivity { get; set; } = 0.0;
    // Hiss 강도
    public double HissReduction { get; set; } = 0.0;
    // Hum 주파수 (50 or 60Hz)
    public double HumFrequencyHz { get; set; } = 0.0;
    public int    HumHarmonics { get; set; } = 5;
    // Noise gate 임계값
    public double NoiseGateDb { get; set; } = 0.0;
    // 아지무스 오프셋 (샘플)
    public int AzimuthSamples { get; set; } = 0;


    // 실제 지원되는 출력 포맷을 찾아내기 위해 임시 WaveOut로 테스트.
    // WaveOutEvent는 지원하지 않는 포맷이면 Init()에서 에러를 내므로
    // "probe → 측정된 포맷으로 재생" 2단계 수행.
    private int _probedRate   = 0;
    private int _probedBits   = 32;

    private static readonly int[] CANDIDATE_RATES = [192000, 176400, 96000, 88200, 48000, 44100];

    /// <summary>
    /// The result is cached for the engine's lifetime, including the 44.1 kHz/16 fallback, so
    /// probing runs once. Rates are tried highest first, and 24 bit before 16 at each rate.
    /// </summary>
    private (int rate, int bits) ProbeOutputFormat()
    {
        if (_probedRate > 0) return (_probedRate, _probedBits);

        // 높은 샘플레이트부터 시도. 사용 중인 DAC가 특정 포맷만 받는다면
        // 여기에서 감지되는 포맷으로 파이프라인을 맞춤.
        int[] candidateBits  = [24, 16];

        foreach (var rate in CANDIDATE_RATES)
            foreach (var bits in candidateBits)
            {
                try
                {
                    using var tester = new WaveOutEvent();
                    tester.Init(new SilenceProvider(new WaveFormat(rate, bits, 2)));
                    _probedRate = rate; _probedBits = bits;
                    return (rate, bits);
                }
                catch { /* try next */ }
            }

        // 모든 조합이 실패하면 44.1kHz/16으로 가정
        _probedRate = 44100; _probedBits = 16;
        return (44100, 16);
    }

    // ── 모드 B: FFMPEG 파이프 ────────────────────────────────────
    private BufferedWaveProvider? _ffmpegBuffer;
    private FfmpegSampleAggregator? _ffmpegAggregator;
    private Process? _ffmpegProc;
    private CancellationTokenSource? _cts;
    private Task? _pumpTask;
    private double _ffmpegStartSeconds;

    private static string? FindFfmpeg()
    {
        // FFmpeg 경로, 없으면 null
        return FfmpegDownloader.FfmpegPath;
    }

    private async Task PlayFfmpegAsync(string filePath, double startSeconds)
    {
        _mode = Mode.Ffmpeg;
        var ffmpeg = FindFfmpeg();
        if (ffmpeg is null)
        {
            Error?.Invoke("ffmpeg not found.\n\nDSD/APE/WavPack files require ffmpeg.exe.\nPlace it in the app folder or add it to PATH.");
            return;
        }

        _cts               = new CancellationTokenSource();
        var token          = _cts.Token;   // Stop()가 _cts를 비운 뒤에도 이 재생의 취소를 봄
        // This is set before parsing so ElapsedSeconds adds the aggregator's played time to the
        // requested start.
        _ffmpegStartSeconds = startSeconds;

        var (outRate, outBits) = ProbeOutputFormat();

        // ffmpeg가 내보내는 PCM 포맷 — s32 (32bit int) 또는 s16 (16bit int).
        int outBitsEffective = (outBits == 24) ? 32 : outBits; // 24bit은 s32로 매핑
        string ffFmt = outBitsEffective == 32 ? "s32" : "s16";
        string pcmCode = outBitsEffective == 32 ? "pcm_s32le" : "pcm_s16le";

        var sb = new System.Text.StringBuilder("-hide_banner -nostats ");
        // -ss를 먼저 두어 ffmpeg가 해당 위치부터 디코딩 (DSF의 경우 약간의 지연은 있어도 정확).
        // DSF/DSD는 디코드 속도가 실시간 이상이므로 seek 후 추가 대기 시간을 30초로 넉넉히 설정.
        if (startSeconds > 0.5)
            sb.Append($"-ss {startSeconds.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)} ");
        sb.Append($"-i \"{filePath}\" ");
        // Only the first audio stream is decoded; -vn drops video streams.
        sb.Append("-map 0:a:0 -vn ");

        if (Math.Abs(SpeedCorrectionRatio - 1.0) > 0.001)
        {
            // 원본 주파수 보정 → asetrate(보정주파수) → 원본 주파수 리샘플(속도 왜곡 제거)
            int corrRate = (int)Math.Round(outRate * SpeedCorrectionRatio);
            sb.Append($"-af \"aresample={outRate},asetrate={corrRate},aresample={outRate},aformat=sample_fmts={ffFmt}:channel_layouts=stereo\" ");
        }
        else
        {
            sb.Append($"-ar {outRate} ");   // 샘플레이트 정수 고정(소수부 잡음 제거)
            sb.Append($"-af \"aformat=sample_fmts={ffFmt}:channel_layouts=stereo\" ");
        }

        sb.Append($"-c:a {pcmCode} -f wav pipe:1");

        var psi = new ProcessStartInfo
        {
            FileName              = ffmpeg,
            Arguments             = sb.ToString(),
            UseShellExecute       = false,
            CreateNoWindow        = true,
            RedirectStandardOutput= true,
            RedirectStandardError = true,
        };

        var stderrLines = new List<string>();
        _ffmpegProc = Process.Start(psi);
        if (_ffmpegProc is null) { Error?.Invoke("Could not start ffmpeg."); return; }
        // stderr is collected in the background only to build the failure message.
        _ffmpegProc.ErrorDataReceived += (_, e) => { if (e.Data != null) stderrLines.Add(e.Data); };
        _ffmpegProc.BeginErrorReadLine();

        Stream pipe = _ffmpegProc.StandardOutput.BaseStream;

        // RIFF 헤더(+ 보통 LIST chunk) 스킵 — ffmpeg는 스트리밍 모드에서 `data` 청크 크기를
        // 0xFFFFFFFF sentinel로 출력(실제 끝을 미리 모르기 때문). NAudio WaveFileReader는 이 값을
        // 그대로 읽으면 "Not enough data in the stream"으로 throw 하므로 직접 `data`을 찾아 시작.
        Stream? pcmStream = null;
        try
        {
            pcmStream = await ParseWavHeaderAsync(pipe, token);
        }
        catch (OperationCanceledException) { return; }
        catch
        {
            // 헤더 읽기에 실패하면 잠깐 대기 후 ffmpeg 오류 출력과 함께 보고
            await Task.Delay(200);
            string diag = string.Join("\n", stderrLines);
            // The exit code shows as -1 while ffmpeg is still running.
            Error?.Invoke($"Playback failed:\nffmpeg exited with code {(_ffmpegProc is { HasExited: true } proc ? proc.ExitCode : -1)}\n\n{diag}");
            Stop();
            return;
        }

        var waveFmt = new WaveFormat(outRate, outBitsEffective, 2);
        // ReadFully pads reads with silence when the buffer is empty, so the device never sees an
        // end of stream, and the pump reports the end instead. DiscardOnBufferOverflow drops
        // excess bytes rather than throwing.
        _ffmpegBuffer    = new BufferedWaveProvider(waveFmt)
        {
            BufferDuration           = TimeSpan.FromSeconds(2.0),
            DiscardOnBufferOverflow  = true,
            ReadFully                = true,
        };
        _ffmpegAggregator = new FfmpegSampleAggregator(_ffmpegBuffer, waveFmt);
        IWaveProvider provider = WrapWithFilters(_ffmpegAggregator);
        _vuProvider = new VuMeterProvider(provider);

        // The pump owns pcmStream and disposes it on every exit path. It holds the buffer below
        // 3/4 of its 2 s. At 192000 Hz, 32 bit, stereo that is 1,536,000 B/s, a 3,072,000 B buffer
        // and a 2,304,000 B threshold.
        _pumpTask = Task.Run(async () =>
        {
            byte[] buffer = new byte[16384];
            try
            {
                while (!token.IsCancellationRequested)
                {
                    int read = await pcmStream.ReadAsync(buffer, 0, buffer.Length, token);
                    if (read <= 0) break;
                    while (_ffmpegBuffer is not null
                           && _ffmpegBuffer.BufferedBytes > _ffmpegBuffer.BufferLength * 3 / 4
                           && !token.IsCancellationRequested)
                    {
                        await Task.Delay(10, token);
                    }
                    if (_ffmpegBuffer is null || token.IsCancellationRequested) break;
                    _ffmpegBuffer.AddSamples(buffer, 0, read);
                }
                // After ffmpeg's output ends, the pump waits for the buffer to drain before
                // reporting Stopped. While paused nothing drains, so this waits.
                while (!token.IsCancellationRequested && _ffmpegBuffer?.BufferedBytes > 0)
                    await Task.Delay(50, token);
                if (!token.IsCancellationRequested && CurrentState == State.Playing)
                {
                    CurrentState = State.Stopped;   // 네이티브 모드의 PlaybackStopped처럼 끝에서 정지
                    StateChanged?.Invoke(CurrentState);
                }
            }
            catch (OperationCanceledException) { }
            catch { }
            finally { try { pcmStream.Dispose(); } catch { } }
        }, token);

        // 250ms 버퍼가 쌓이면 즉시 재생.
        // 불필요한 추가 대기는 모두 재생 시작 지연으로 직결되어 UX에 해로움.
        int minBufferBytes = waveFmt.AverageBytesPerSecond / 4;
        for (int i = 0; i < 600 && !token.IsCancellationRequested; i++)
        {
            if (_ffmpegBuffer.BufferedBytes >= minBufferBytes) break;
            try { await Task.Delay(10, token); } catch (OperationCanceledException) { return; }
        }

        // With nothing buffered, no device is made and the state stays Stopped from the earlier
        // Stop.
        if (token.IsCancellationRequested || _ffmpegBuffer.BufferedBytes == 0) return;

        _waveOut = new WaveOutEvent { DesiredLatency = 400, Volume = _volume };
        _waveOut.Init(_vuProvider);   // 체인을 거친 필터 Provider를 WaveOutEvent에 공급
        _waveOut.Play();

        OutputSampleRate    = outRate;
        // This reports the effective bits, 32 when the probe found 24.
        OutputBitsPerSample = outBitsEffective;
        CurrentState = State.Playing;
        StateChanged?.Invoke(CurrentState);
        PlaybackStarted?.Invoke(outRate, outBitsEffective);
    }

    /// <summary>
    /// ffmpeg stdout 스트림에서 RIFF/WAV 헤더를 파싱해 실제 PCM 데이터 스트림을 반환.
    ///
    /// 배경: ffmpeg는 스트리밍(파이프) 모드에서 전체 길이를 알 수 없으므로 `data` 청크
    /// 길이를 0xFFFFFFFF sentinel로 기록합니다. NAudio WaveFileReader는 이 값을 그대로 읽으면
    /// "Not enough data in the stream"으로 예외를 던집니다. 해결법은 `data` 청크까지 헤더를
    /// 직접 파싱해 PCM 데이터만 앞으로 공급하는 것입니다.
    /// </summary>
    private async Task<Stream> ParseWavHeaderAsync(Stream pipe, CancellationToken token)
    {
        // The scan stops at 64 KiB read or 30 s, whichever comes first, and then throws
        // TimeoutException.
        const int CAP = 65536;   // 헤더+LIST 청크 탐색 한도 (일반적으로 수백 바이트 이내)
        byte[] hdr = new byte[CAP];
        int total = 0;

        DateTime deadline = DateTime.UtcNow.AddSeconds(30);
        while (total < CAP && DateTime.UtcNow < deadline)
        {
            token.ThrowIfCancellationRequested();
            int n = await pipe.ReadAsync(hdr, total, Math.Min(4096, CAP - total), token);
            // A zero read is retried every 20 ms. Only a nonzero exit code ends the wait early; an
            // exit with code 0 and no data polls until the deadline.
            if (n == 0)
            {
                // 아직 데이터가 오지 않음 — ffmpeg가 종료했는지 확인
                if (_ffmpegProc is { HasExited: true } && _ffmpegProc.ExitCode != 0)
                    throw new InvalidOperationException(
                        $"ffmpeg exited with code {_ffmpegProc.ExitCode}");
                await Task.Delay(20, token);
                continue;    // 한 번 더 읽기 시도
            }
            total += n;

            // 'data' 청크를 선형 탐색 — ASCII 비교만으로 충분 (4바이트 배열 비교)
            for (int i = 0; i <= total - 8; i++)
            {
                if (hdr[i] == (byte)'d' && hdr[i + 1] == (byte)'a'
                 && hdr[i + 2] == (byte)'t' && hdr[i + 3] == (byte)'a')
                {
                    int dataPos = i + 8;    // chunk fourCC(4) + size(4) 뒤가 PCM 시작
                    // Everything read so far is header, so the pipe itself starts at the PCM.
                    if (dataPos >= total) return pipe;   // 실제 PCM은 아직 미도착
                    int len = total - dataPos;
                    byte[] firstPart = new byte[len];
                    Buffer.BlockCopy(hdr, dataPos, firstPart, 0, len);
                    // PCM bytes that arrived with the header are replayed ahead of the rest of the
                    // pipe.
                    return new ConcatenateStream(new MemoryStream(firstPart), pipe);
                }
            }
        }
        throw new TimeoutException("No audio data from ffmpeg within 30s.");
    }

    public (float left, float right) GetPeaks() => _vuProvider?.GetAndResetPeaks() ?? (0, 0);

    /// <summary>
    /// The match ignores case. A path without an extension gives false.
    /// </summary>
    public static bool NeedsFfmpeg(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".dsf" or ".dff" or ".dsd" or ".ape" or ".wv";

    public void Dispose() => Stop();
}

/// <summary>
/// WaveProvider 체인의 맨 끝에서 VU 피크를 샘플링하는 유틸.
/// NAudio 2.x의 <c>IWaveProvider.Read(byte[], int, int)</c> 시그니처에 맞춰 구현.
/// </summary>
internal sealed class VuMeterProvider : IWaveProvider
{
    private readonly IWaveProvider _source;
    private float _peakL, _peakR;
    private readonly object _lock = new();
    private float _heldL, _heldR;
    private bool _hasNewData;
    private long _totalBytesRead;

    public VuMeterProvider(IWaveProvider source) => _source = source;
    public WaveFormat WaveFormat => _source.WaveFormat;
    public double PlayedSeconds => WaveFormat.AverageBytesPerSecond > 0
        ? (double)Interlocked.Read(ref _totalBytesRead) / WaveFormat.AverageBytesPerSecond
        : 0;

    public int Read(byte[] buffer, int offset, int count)
    {
        int bytesRead = _source.Read(buffer, offset, count);
        if (bytesRead == 0) return 0;   // 0 = end of stream
        Interlocked.Add(ref _totalBytesRead, bytesRead);

        // 채널별 샘플 추출 (WaveFormat에 따라)
        int bits = WaveFormat.BitsPerSample;
        int bytesPerSample = bits / 8;
        int bytesPerFrame  = bytesPerSample * WaveFormat.Channels;
        // bytesPerFrame is 0 only for formats under 8 bits, which are passed through uncounted for
        // peaks. Trailing partial frames are skipped.
        if (bytesPerFrame == 0) return bytesRead;

        int frames = bytesRead / bytesPerFrame;
        float pL = 0f, pR = 0f;

        int channels = WaveFormat.Channels;
        for (int f = 0; f < frames; f++)
        {
            int idx = offset + f * bytesPerFrame;
            float sL = SampleAt(buffer, idx, bits);
            // A mono source reports its one channel on both sides.
            float sR = channels >= 2 ? SampleAt(buffer, idx + bytesPerSample, bits) : sL;
            float absL = MathF.Abs(sL);
            float absR = MathF.Abs(sR);
            if (absL > pL) pL = absL;
            if (absR > pR) pR = absR;
        }

        lock (_lock)
        {
            if (pL > _peakL) _peakL = pL;
            if (pR > _peakR) _peakR = pR;
            _hasNewData = true;
        }

        return bytesRead;
    }

    public (float left, float right) GetAndResetPeaks()
    {
        lock (_lock)
        {
            // With no Read since the last call, the last held peaks are returned instead of zero.
            if (_hasNewData)
            {
                _heldL = _peakL;
                _heldR = _peakR;
                _peakL = 0f;
                _peakR = 0f;
                _hasNewData = false;
            }

            return (_heldL, _heldR);
        }
    }

    // 16/24/32비트 정수 PCM 샘플을 -1..1 범위의 float로 변환. 그 외 포맷은 0.
    private static float SampleAt(byte[] buf, int idx, int bits)
    {
        if (idx + (bits / 8) > buf.Length) return 0f;
        return bits switch
        {
            16 => (short)(buf[idx] | (buf[idx + 1] << 8)) / 32768f,
            24 => (((buf[idx] | (buf[idx + 1] << 8) | (buf[idx + 2] << 16)) << 8) >> 8) / 8388608f,
            32 => BitConverter.ToInt32(buf, idx) / 2147483648f,
            _  => 0f,
        };
    }
}
