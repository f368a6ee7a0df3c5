/*
 * Opens camera streams through OpenCV's FFmpeg backend and grabs frames from them, with a small
 * append-only diagnostic log alongside. For RTSP URLs, every open attempt first rewrites the
 * process-wide OPENCV_FFMPEG_CAPTURE_OPTIONS variable with the transport to try, TCP first and
 * then UDP; other URLs get a single attempt. OpenRobustAsync returns a capture whose first frame
 * has already been read, with the open and the first read each bounded by a timeout. Capture opens
 * the stream, keeps the last of up to five frames and closes the stream. The caller owns the
 * returned capture or frame and must dispose it.
 */
using OpenCvSharp;

namespace ParkingCapture;

/// <summary>캡처 진단 로그(파일). 읽기 전용 서비스에서도 쓸 수 있도록 ProgramData 단일 파일에 누적.</summary>
public static class FileLog
{
    /// <summary>
    /// Serializes appends from concurrent callers in this process so lines from different threads
    /// do not interleave in the one log file.
    /// </summary>
    private static readonly object _lock = new();
    private static readonly string Path = System.IO.Path.Combine(ConfigStore.Dir, "service.log");

    public static void Write(string msg)
    {
        // Every failure, including directory creation or a locked file, is swallowed, so logging
        // never throws into the caller.
        try
        {
            Directory.CreateDirectory(ConfigStore.Dir);
            lock (_lock)
                File.AppendAllText(Path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {msg}{Environment.NewLine}");
        }
        catch { }
    }
}

/// <summary>캡처 결과: 사람 인식·타임랩스 저장용 컬러 원본(BGR). CarBrain 입력은 여기서 그레이로 변환해 인코드.</summary>
public sealed record CapturedFrame(byte[] JpegGray, Mat ColorFrame, int Width, int Height) : IDisposable
{
    public byte[] JpegGray { get; init; } = JpegGray;      // CarBrain(그레이 입력) 전용
    public Mat ColorFrame { get; init; } = ColorFrame;      // 컬러 원본(BGR) — 사람 인식/타임랩스용
    public int Width { get; init; } = Width;
    public int Height { get; init; } = Height;

    /// <summary>
    /// Releases only the native color Mat; the JPEG bytes are a managed array and need no disposal.
    /// </summary>
    public void Dispose() => ColorFrame.Dispose();
}

/// <summary>
/// RTSP 스냅샷. RTSP는 TCP/UDP(인터리브) 선택 가능 — 실패 시 순환 시도.
/// + FFmpeg 캡처 옵션 환경변수를 C#에서 설정.
/// </summary>
public static class FrameCapture
{
    /// <summary>
    /// Guards InitFfmpeg so the default TCP options are written once; OpenOne later overwrites the
    /// same variable on each RTSP attempt.
    /// </summary>
    private static bool _ffmpegInit;

    /// <summary>
    /// Runs before first use of the class, so explicit InitFfmpeg calls later are no-ops.
    /// </summary>
    static FrameCapture() => InitFfmpeg();

    /// <summary>FFmpeg 캡처 옵션을 프로세스 시작 시 한 번만 설정.</summary>
    public static void InitFfmpeg()
    {
        if (_ffmpegInit) return;
        _ffmpegInit = true;
        Environment.SetEnvironmentVariable("OPENCV_FFMPEG_CAPTURE_OPTIONS", CapOpts("tcp"));
    }

    /// <summary>
    /// Produces FFmpeg key;value pairs joined by '|'; both timeouts are in microseconds, so 5000000
    /// means 5 seconds.
    /// </summary>
    static string CapOpts(string transport) =>
        "rtsp_transport;" + transport + "|stimeout;5000000|rw_timeout;5000000";

    private static bool IsRtsp(string url) => url.StartsWith("rtsp", StringComparison.OrdinalIgnoreCase);

    private static VideoCapture OpenOne(string url, string transport)
    {
        // The variable must be set before the VideoCapture constructor on the next line, because
        // that is where the FFmpeg backend opens the stream.
        if (IsRtsp(url)) Environment.SetEnvironmentVariable("OPENCV_FFMPEG_CAPTURE_OPTIONS", CapOpts(transport));   // ★ url/transport 호출마다 전역 env 재설정
        var cap = new VideoCapture(url, VideoCaptureAPIs.FFMPEG);
        if (cap.IsOpened())
        {
            try { cap.Set(VideoCaptureProperties.BufferSize, 1); } catch { }    // 미지원 백엔드 무시(Read 시 최신 프레임만).
        }
        return cap;
    }

    /// <summary>
    /// The empty entry for non-RTSP URLs only makes the loops run once; OpenOne never passes it to
    /// CapOpts.
    /// </summary>
    private static string[] Transports(string url) => IsRtsp(url) ? ["tcp", "udp"] : [""];

    /// <summary>URL로 캡처를 연다(타임아웃 + Open/첫 프레임을 각각 태스크로 분리 + RTSP TCP→UDP 폴백).
    /// 진단 메시지는 log.</summary>
    public static async Task<VideoCapture> OpenRobustAsync(string url, int timeoutSec = 15, Action<string>? log = null)
    {
        InitFfmpeg();
        var transports = Transports(url);
        Exception? lastEx = null;
        for (int i = 0; i < transports.Length; i++)
        {
            var tr = transports[i];
            VideoCapture? cap = null;
            try
            {
                // The open runs on a pool thread so a blocking constructor cannot stall the await,
                // and WhenAny races it against timeoutSec.
                var openTask = Task.Run(() => OpenOne(url, tr));
                if (await Task.WhenAny(openTask, Task.Delay(TimeSpan.FromSeconds(timeoutSec))).ConfigureAwait(false) != openTask)
                {
                    // After a timeout the open keeps running; this continuation disposes the
                    // capture if it eventually completes.
                    _ = openTask.ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion) t.Result?.Dispose(); }, TaskScheduler.Default);
                    throw new Exception($"열기 응답 없음(>{timeoutSec}s)");
                }
                cap = await openTask.ConfigureAwait(false);
                if (cap is null || !cap.IsOpened()) throw new Exception("열기 실패");

                // The read task and its continuation use capRef because cap is set to null on a
                // read timeout.
                var capRef = cap;
                var readTask = Task.Run(() =>
                {
                    using var f = new Mat();
                    return capRef.Read(f) && !f.Empty();
                });
                if (await Task.WhenAny(readTask, Task.Delay(TimeSpan.FromSeconds(timeoutSec))).ConfigureAwait(false) != readTask)
                {
                    // Clearing cap keeps the catch block from disposing a capture that a read is
                    // still using; the continuation disposes it once the read ends.
                    cap = null;
                    _ = readTask.ContinueWith(_ => { try { capRef.Dispose(); } catch { } }, TaskScheduler.Default);
                    throw new Exception($"첫 프레임 수신 없음(>{timeoutSec}s)");
                }
                if (!await readTask.ConfigureAwait(false)) throw new Exception("첫 프레임 수신 실패");
                return cap;
            }
            catch (Exception ex)
            {
                // With the default 15 s, an RTSP URL can wait up to 15 s to open plus 15 s to read
                // per transport, so 60 s across TCP and UDP, before the last exception is thrown.
                lastEx = ex;
                try { cap?.Dispose(); } catch { }
                if (IsRtsp(url) && i + 1 < transports.Length)
                    log?.Invoke($"RTSP {tr.ToUpperInvariant()} 실패({ex.Message}) → {transports[i + 1].ToUpperInvariant()} 대체 시도");
            }
        }
        throw lastEx ?? new Exception("RTSP 열기 실패");
    }

    /// <summary>스냅샷 1장: 최대 5프레임 읽어 최신 것을 컬러 원본으로, 그레이 JPEG(품질 80)을 CarBrain 입력으로.</summary>
    public static CapturedFrame Capture(string url)
    {
        InitFfmpeg();
        Exception? lastEx = null;
        // This path has no Task timeout of its own; for RTSP it relies on the 5-second FFmpeg
        // timeouts.
        foreach (var tr in Transports(url))
        {
            VideoCapture? cap = null;
            try
            {
                cap = OpenOne(url, tr);
                if (!cap.IsOpened()) throw new Exception("카메라 열기 실패 (URL/네트워크 확인)");

                Mat? frame = null;
                // Each good read replaces and disposes the previous frame, so buffered older
                // frames are skipped. A failed read stops the loop but keeps the last good frame;
                // for example, if reads 1 to 3 succeed and read 4 fails, frame 3 is returned.
                for (int i = 0; i < 5; i++)
                {
                    var m = new Mat();
                    if (!cap.Read(m) || m.Empty()) { m.Dispose(); break; }
                    frame?.Dispose();
                    frame = m;
                }
                // frame is null only when even the first read failed.
                if (frame is null || frame.Empty())
                {
                    frame?.Dispose();
                    throw new Exception("프레임 읽기 실패");
                }
                // The stream is closed before encoding, and cap is nulled so the catch block
                // cannot dispose it a second time.
                cap.Dispose();
                cap = null;

                using var gray = new Mat();
                Cv2.CvtColor(frame, gray, ColorConversionCodes.BGR2GRAY);
                Cv2.ImEncode(".jpg", gray, out var jpeg, new[] { (int)ImwriteFlags.JpegQuality, 80 });
                // Ownership of frame passes to the returned CapturedFrame; only the temporary gray
                // Mat is disposed here.
                return new CapturedFrame(jpeg, frame, frame.Width, frame.Height);
            }
            catch (Exception ex)
            {
                lastEx = ex;
                try { cap?.Dispose(); } catch { }
            }
        }
        throw lastEx ?? new Exception("카메라 캡처 실패");
    }
}
