/*
 * Runs unattended capture for the cameras configured on this PC. Start launches one background
 * task per enabled local RTSP camera, plus status-poll, metrics and watchdog loops and, for the
 * GUI, a heartbeat loop, all sharing one cancellation token. Each camera task reads its server
 * config once and then runs one of three loops by role: parking-space occupancy (capture, local
 * detection, then a status or photo upload), plate watching (short frame bursts with majority
 * voting), or gate crossing (continuous tracking against a line). The loops record per-camera
 * attempt, success and timing data in shared concurrent dictionaries, which the watchdog and
 * metrics loops read. Remote commands arrive by MQTT, status polling or upload responses, and all
 * pass through HandleControl, which flips volatile flags that every loop checks on each pass.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using OpenCvSharp;

namespace ParkingCapture;

/// <summary>
/// 카메라별 독립 루프: 서버 설정 → RTSP 캡처 → 업로드. 캡처는 UI 스레드를 막지 않게 백그라운드.
/// </summary>
public sealed class CaptureScheduler
{
    /// <summary>
    /// Half the logical processors, kept between 1 and 3: 8 cores gives 4, clamped to 3; 2 cores
    /// gives 1; 1 core gives 0, raised to 1.
    /// </summary>
    private static readonly int InferSlots = Math.Clamp(Environment.ProcessorCount / 2, 1, 3);
    /// <summary>
    /// Shared with the UI and the FTP service; the camera loops write server-supplied settings into
    /// its CameraConfig objects.
    /// </summary>
    private readonly AppConfig _cfg;
    private readonly Action<string> _log;
    /// <summary>
    /// Receives every preview JPEG, from all three loop kinds, before any detection or upload
    /// happens.
    /// </summary>
    private readonly Action<CameraConfig, byte[]> _onFrame;
    private readonly Action<CameraConfig, bool>? _onStatus;  // 서버연동 상태 변경(UI 표시용)
    private EdgeDetector? _edge;
    private RtdetrDetector? _rtdetr;
    private IGateOutput? _gateOut;
    private EdgeLpr? _lpr;
    private CancellationTokenSource? _cts;
    private FtpService? _ftp;
    private EdgeMqtt? _mqtt;
    private readonly List<Task> _tasks = new();
    private readonly bool _isGui;  // GUI(Windows 사용자세션)가 촬영 주체면 서비스는 양보
    /// <summary>
    /// Sent as this PC's identity in every lease request, sighting post and metrics report, so the
    /// server can tell which PC holds a camera.
    /// </summary>
    private readonly string _localIp = NetUtil.LocalIPv4();
    /// <summary>
    /// Only the occupancy detection in ProcessFrameAsync waits on this gate; the plate and gate
    /// loops call their detectors without it.
    /// </summary>
    private readonly SemaphoreSlim _inferGate = new(InferSlots, InferSlots);  // 판독(CUDA/CPU) 동시 실행 제한
    // 카메라별 직전 추론 소요 ms
    private readonly ConcurrentDictionary<long, int> _inferMs = new();
    // 카메라별 직전 캡처 성공 여부(장비 지표로 카메라별 상태 보고)
    private readonly ConcurrentDictionary<long, bool> _captureOk = new();
    // 자가복구: 카메라별 (마지막 캡처 시도, 마지막 캡처 성공) + 과거 정상 여부
    private readonly ConcurrentDictionary<long, DateTime> _attemptAt = new();
    /// <summary>
    /// Read by the watchdog to decide how long a camera has gone without a good capture.
    /// </summary>
    private readonly ConcurrentDictionary<long, DateTime> _lastGoodAt = new();
    /// <summary>
    /// Set by MarkGood and never cleared, so a camera that has never worked is not counted as
    /// stuck.
    /// </summary>
    private readonly ConcurrentDictionary<long, bool> _everHealthy = new();
    /// <summary>
    /// MinValue means the first self-heal is not held back by the cooldown.
    /// </summary>
    private DateTime _lastSelfHealAt = DateTime.MinValue;
    /// <summary>
    /// Replaced by PollSeconds from server status replies; callers read it through Math.Max(30, …),
    /// so it never waits under 30 seconds.
    /// </summary>
    private int _pollSeconds = 300;  // 상태 조회 주기(초)
    // 변화 없으면 사진 미전송: 카메라별 직전 전송 시그니처·시각
    private readonly ConcurrentDictionary<string, string> _lastSentSig = new();
    /// <summary>
    /// Keyed by API key, like the other upload-gate maps, while the health maps above are keyed by
    /// CameraId.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _lastSentAt = new();
    /// <summary>
    /// Holds the time of the last full photo upload per API key; ProcessFrameAsync compares it with
    /// FrameUploadIntervalSec.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _lastFrameAt = new();      // 사진 업로드 주기 게이트
    /// <summary>
    /// Holds the latest JPEG and sensing JSON per camera, so a remote "now" photo request can be
    /// answered without a fresh capture.
    /// </summary>
    private readonly ConcurrentDictionary<long, (byte[] jpeg, string? sensing, DateTime grabbedAt)> _lastFrameCache = new();
    // 번호판 감시: OCR 트리거 게이트 + 마지막 판독 메타 보관
    private readonly ConcurrentDictionary<string, byte[]> _plateRefSig = new();
    /// <summary>
    /// Holds the last plate-watch result per API key; the still-frame path resends it instead of
    /// running OCR.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<(string plate, double conf, bool consensus)>> _plateLastMeta = new();
    /// <summary>
    /// Holds the time of the last real OCR pass; once it is PlateForceRereadSeconds old, a still
    /// frame no longer skips OCR.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _plateLastReadAt = new();
    /// <summary>
    /// The volatile flags are written from MQTT, polling and loop threads and read by every loop
    /// without a lock.
    /// </summary>
    private volatile bool _deviceStop;      // 원격 완전중지: 재개 신호까지 대기
    private volatile bool _restartTriggered;
    private volatile bool _uninstalling;
    /// <summary>
    /// Also checked by the watchdog, so a self-heal is not started while a reload is running.
    /// </summary>
    private volatile bool _reloading;       // 재시작(HandleControl "reload" 경로) 중 중첩 방지
    private LocalStore? _store;

    /// <summary>
    /// Sets how often, in seconds, the watchdog checks camera health.
    /// </summary>
    private const int WatchdogPeriodSec = 30;
    /// <summary>
    /// A camera that worked before and is still being tried counts as stuck once it has gone this
    /// many minutes without a good capture.
    /// </summary>
    private const int StuckHealMinutes = 8;
    /// <summary>
    /// An attempt within this many seconds counts as ongoing; this also sets the gap after which
    /// MarkAttempt resets the success clock.
    /// </summary>
    private const int AttemptFreshSec = 150;
    /// <summary>
    /// At least this many minutes must pass between two self-heal restarts.
    /// </summary>
    private const int HealCooldownMin = 30;
    /// <summary>
    /// An unchanged occupancy result is still uploaded after this many seconds; the plate loop also
    /// adds it to its lease length.
    /// </summary>
    private const int HeartbeatSeconds = 120;
    /// <summary>
    /// Passed to LocalStore as the window, in minutes, for the departure-rate estimate.
    /// </summary>
    private const int DepartureWindowMin = 60;

    /// <summary>
    /// Only the LocalStore setup is guarded; if it throws, _store stays null and departure rates
    /// come back null without stopping capture.
    /// </summary>
    public CaptureScheduler(AppConfig cfg, Action<string> log, Action<CameraConfig, byte[]> onFrame, Action<CameraConfig, bool>? onStatus = null, bool isGui = false)
    {
        _cfg = cfg; _log = log; _onFrame = onFrame; _onStatus = onStatus; _isGui = isGui;
        try { _store = new LocalStore(null); }
        catch
        {
            _store = null;
            _log.Invoke("대기시간 예측 기능을 쓸 수 없습니다 (촬영은 정상)");
        }
    }

    /// <summary>
    /// Reads _cts once into a local, because StopAsync can set the field to null between the null
    /// check and the IsCancellationRequested read.
    /// </summary>
    public bool Running
    {
        get
        {
            var cts = _cts;
            return cts != null && !cts.IsCancellationRequested;
        }
    }

    public AppConfig Config => _cfg;

    public void Log(string msg) => _log.Invoke(msg);

    /// <summary>캡처 시도 기록. 오래 시도가 없었다면(대기 후 재개) 성공 시각도 지금으로 맞춰 고착 오판을 막는다.</summary>
    private void MarkAttempt(CameraConfig cam)
    {
        // Cameras not yet registered (CameraId ≤ 0) are left out of all health tracking.
        if (cam.CameraId <= 0) return;
        var now = DateTime.UtcNow;
        // With no earlier attempt, or one more than 150 s ago (for example after a 10-minute
        // pause), the success time is also reset to now, so the watchdog does not read the idle
        // gap as a stuck camera.
        bool stale = !_attemptAt.TryGetValue(cam.CameraId, out var prev) || (now - prev).TotalSeconds > AttemptFreshSec;
        _attemptAt[cam.CameraId] = now;
        if (stale) _lastGoodAt[cam.CameraId] = now;
    }

    /// <summary>
    /// Called after each good frame; it feeds the metrics report (_captureOk) and the watchdog
    /// (_lastGoodAt, _everHealthy).
    /// </summary>
    private void MarkGood(CameraConfig cam)
    {
        if (cam.CameraId <= 0) return;
        _captureOk[cam.CameraId] = true;
        _lastGoodAt[cam.CameraId] = DateTime.UtcNow;
        _everHealthy[cam.CameraId] = true;
    }

    /// <summary>
    /// Feeds each space's occupied count into the local store and returns its rate; a null result
    /// is simply left out of the upload.
    /// </summary>
    private double? UpdateDepartureRate(string apiKey, List<DetectResult> results)
    {
        if (_store == null) return null;
        try
        {
            return _store.UpdateDepartureRate(apiKey, results.Select(r => (r.SpaceId, r.OccupiedCount)), DateTime.UtcNow, DepartureWindowMin);
        }
        catch
        {
            _log.Invoke("대기시간 예측 계산을 잠시 건너뜁니다 (촬영은 정상)");
            return null;
        }
    }

    /// <summary>
    /// Synchronized on an instance method locks the whole scheduler object, so TryEdge, TryRtdetr
    /// and TryLpr all run one at a time with each other.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]   // 여러 카메라 루프가 동시에 불러도 판독기는 하나만
    private EdgeDetector? TryEdge(ConfigDto? conf)
    {
        // The first caller's conf fixes the image size and detection parameters; later callers get
        // the same instance whatever conf they pass.
        if (_edge != null) return _edge;
        try
        {
            // If the model file is missing, nothing is cached and null is returned, so the file is
            // checked again on the next call; the caller then leaves detection to the server.
            if (File.Exists(EdgeDetector.DefaultModelPath))
            {
                // When no config or parameters came from the server, a YOLO input size of 1600 is
                // used.
                int imgsz = conf?.DetectParams?.YoloImgsz ?? 1600;
                _edge = new EdgeDetector(EdgeDetector.DefaultModelPath, imgsz, conf?.DetectParams ?? new DetectParams());
                _log.Invoke("판독 엔진 준비 완료");
            }
        }
        catch { _log.Invoke("차량 판독기 준비 실패 — 서버에서 판독합니다"); }
        return _edge;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    private RtdetrDetector? TryRtdetr()
    {
        // Like TryEdge, this builds the secondary detector at most once, and a missing model file
        // is checked again on the next call.
        if (_rtdetr != null) return _rtdetr;
        try
        {
            if (File.Exists(RtdetrDetector.DefaultModelPath))
            {
                _rtdetr = new RtdetrDetector(RtdetrDetector.DefaultModelPath);
                _log.Invoke("2차 판독기(보완) 준비 완료");
            }
        }
        catch { _log.Invoke("2차 판독기 준비 실패 — 1차 판독만 사용합니다"); }
        return _rtdetr;
    }

    /// <summary>
    /// Called only from GateLoopAsync; StopAsync disposes and clears the instance, so a restart
    /// opens the device again.
    /// </summary>
    private IGateOutput? GateOut()
    {
        if (_gateOut != null) return _gateOut;
        // 릴레이 또는 시리얼 키트를 구성 설정(gate_output)으로 연다.
        _gateOut = GateOutput.Create(_cfg.GateOutput, _log);
        // The log line appears only when the configured output is enabled; a disabled output is
        // still created and returned.
        if (_cfg.GateOutput.Enabled) _log.Invoke("게이트 출력장치 준비(" + _cfg.GateOutput.Transport + ") — 미정산 입차 시 차단기 미개방·경보");
        return _gateOut;
    }

    /// <summary>
    /// Available is checked by every caller; a cached instance with no recognizer still counts as
    /// present, so callers log and fall back.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private EdgeLpr? TryLpr()
    {
        if (_lpr != null) return _lpr;
        _lpr = new EdgeLpr();
        if (!_lpr.Available) _log.Invoke("번호판 인식기 미설치 — 서버에서 인식합니다");
        return _lpr;
    }

    /// <summary>
    /// Does nothing while already running. After StopAsync clears _cts, it can be called again,
    /// which is how RestartCapture reloads.
    /// </summary>
    public void Start()
    {
        if (Running) return;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _tasks.Clear();

        // Only cameras that are enabled, assigned to this PC and using RTSP get capture tasks;
        // FTP-only cameras are served by FtpService.
        var active = _cfg.Cameras.Where(c => c.Enabled && c.OperateHere && c.RtspEnabled).ToList();
        int n = active.Count;
        for (int idx = 0; idx < n; idx++)
        {
            var c = active[idx];
            // Spreads start times evenly across 30 seconds: 4 cameras start after 0, 7.5, 15 and
            // 22.5 s; a single camera starts at once.
            double offset = n > 1 ? (idx * 30.0 / n) : 0;  // 시작 지연(부하 분산)
            _tasks.Add(Task.Run(() => DispatchCameraAsync(c, offset, token), token));
        }

        // FTP is started when any enabled local camera uses FTP, even if no camera uses RTSP.
        if (_cfg.Cameras.Any(c => c.Enabled && c.OperateHere && c.FtpEnabled))
        {
            _ftp = new FtpService(this);
            _ftp.Start();
        }

        // 서버연동 상태 주기 조회
        _tasks.Add(Task.Run(() => StatusPollLoopAsync(token), token));
        // 장비 지표(CPU·GPU·메모리 등) — 카메라별 보고
        _tasks.Add(Task.Run(() => MetricsLoopAsync(token), token));
        // 자가복구 감시 — 지표 루프와 분리된 독립 루프
        _tasks.Add(Task.Run(() => WatchdogLoopAsync(token), token));

        // 관리자 GUI가 촬영 중이면 살아있음 신호를 주기적으로 남긴다.
        if (_isGui) _tasks.Add(Task.Run(() => GuiHeartbeatLoopAsync(token), token));

        // PhotoStore.Cleanup runs once on every start, with 30 as its argument.
        PhotoStore.Cleanup(30);

        // 원격 명령은 MQTT 채널로 — 카메라별 구독
        var camIds = _cfg.Cameras.Where(c => c.CameraId > 0).Select(c => c.CameraId).ToList();
        // MQTT commands go through the same HandleControl path as polled and upload-response
        // controls.
        Action<long, string> onControl = (camId, control) =>
        {
            var cam = _cfg.Cameras.FirstOrDefault(x => x.CameraId == camId);
            if (cam != null) { _log.Invoke($"[{cam.Name}] 원격 신호: {control}"); HandleControl(cam, control); }
        };
        // 원격 사진 요청 처리: "now"=현재 사진, 그 외=보관된 입출차 사진
        Func<long, long, string, Task> onPhoto = async (camId, sid, which) =>
        {
            var cam = _cfg.Cameras.FirstOrDefault(x => x.CameraId == camId);
            if (cam == null || string.IsNullOrEmpty(cam.ApiKey)) return;
            if (which == "now")
            {
                // 다중 PC: 담당 PC만 보낸다
                if (cam.CameraId > 0 && !string.IsNullOrEmpty(cam.ApiKey))
                {
                    try
                    {
                        // Takes the lease for three capture intervals, at least 90 s: a 20 s
                        // interval gives 90, a 60 s interval gives 180. A lease error is ignored
                        // and the request goes ahead.
                        var ls = await new ServerClient(_cfg.ServerBaseUrl).AcquireLeaseAsync(cam.ApiKey, _localIp, Math.Max(90, cam.IntervalSec * 3));
                        if (ls != null && !ls.Granted) { _log.Invoke($"[{cam.Name}] 요청하신 사진 — 다른 PC가 담당 중이라 그 PC가 보냅니다"); return; }
                    }
                    catch { }
                }
                // 보관 사진 우선 — 재캡처 없이 즉답
                if (cam.CameraId > 0 && _lastFrameCache.TryGetValue(cam.CameraId, out var lf)
                    && lf.jpeg is { Length: > 0 })
                {
                    try
                    {
                        // Sends the cached frame with the time it was grabbed, not the current
                        // time, and passes null for the departure rate.
                        await new ServerClient(_cfg.ServerBaseUrl).UploadFrameAsync(cam.ApiKey, lf.jpeg, lf.grabbedAt, lf.sensing, null);
                        _log.Invoke($"[{cam.Name}] 요청하신 사진 — 보관 중인 최근 캡처 전송(재캡처 생략)");
                    }
                    catch (Exception ex) { _log.Invoke($"[{cam.Name}] 보관 사진 전송 실패: {ex.Message}"); }
                    return;
                }
                try
                {
                    // A live capture runs the full ProcessFrameAsync path, including its
                    // unchanged-result check and control handling.
                    await CaptureAndUploadAsync(cam);
                    _log.Invoke($"[{cam.Name}] 요청하신 현재 사진 전송");
                }
                catch (Exception ex) { _log.Invoke($"[{cam.Name}] 현재 사진 전송 실패: {ex.Message}"); }
                return;
            }
            // The which values match the "entry" and "exit" names GateLoopAsync uses with
            // PhotoStore.Save.
            var bytes = PhotoStore.Get(sid, which);
            if (bytes == null) { _log.Invoke($"[{cam.Name}] 요청하신 차량 사진이 이 PC에 없습니다"); return; }
            try
            {
                await new ServerClient(_cfg.ServerBaseUrl).UploadGatePhotoAsync(cam.ApiKey, sid, which, bytes);
                _log.Invoke($"[{cam.Name}] 요청하신 차량 사진 전송");
            }
            catch (Exception ex) { _log.Invoke($"[{cam.Name}] 사진 업로드 실패: {ex.Message}"); }
        };

        // 차량 사진 회수: 에지가 보관한 차량 크롭(VehicleCropStore)을 요청 번호판으로 찾아 전송
        Func<long, string, string, Task> onVehiclePhoto = async (camId, reqId, plate) =>
        {
            var cam = _cfg.Cameras.FirstOrDefault(x => x.CameraId == camId);
            if (cam == null || string.IsNullOrEmpty(cam.ApiKey)) return;
            var jpeg = VehicleCropStore.Get(plate);
            if (jpeg == null) { _log.Invoke($"[{cam.Name}] 요청하신 차량({plate}) 사진이 이 PC에 없습니다"); return; }
            try
            {
                await new ServerClient(_cfg.ServerBaseUrl).PostVehiclePhotoAsync(cam.ApiKey, reqId, jpeg);
                _log.Invoke($"[{cam.Name}] 요청하신 차량({plate}) 사진 전송");
            }
            catch (Exception ex) { _log.Invoke($"[{cam.Name}] 차량 사진 업로드 실패: {ex.Message}"); }
        };

        // 실시간 명령 채널(MQTT) 연결 — 서버가 발급한 자격을 받아 연결. 발급 전엔 폴링만으로 동작.
        _ = Task.Run(async () =>
        {
            // 이 단말의 첫 등록 카메라에서 API키를 구한다.
            var keyCam = _cfg.Cameras.FirstOrDefault(c => c.CameraId > 0 && !string.IsNullOrWhiteSpace(c.ApiKey));
            var key = keyCam?.ApiKey;
            if (string.IsNullOrEmpty(key)) return;
            MqttCredsDto? creds = null;
            try
            {
                creds = await new ServerClient(_cfg.ServerBaseUrl).GetMqttCredentialsAsync(key);
            }
            catch (Exception ex) { _log.Invoke("서버 실시간 연결 없이 계속합니다: " + ex.Message); }
            // Without a password no MQTT client is created, and the other loops keep working on
            // polling alone.
            if (creds == null || string.IsNullOrEmpty(creds.Password)) { _log.Invoke("서버 실시간 연결 없이 계속 동작합니다"); return; }
            _mqtt = new EdgeMqtt(creds.Host, creds.Port, creds.Tls, creds.User, creds.Password,
                                 creds.E2eKey, camIds, _log, onControl, onPhoto, onVehiclePhoto);
            await _mqtt.StartAsync();
        });

        _log.Invoke($"▶ 촬영 시작 — 카메라 {active.Count}대" +
                    (_ftp != null ? $" (사진 수신 대기 포트 {_cfg.FtpPort})" : ""));
    }

    /// <summary>Stop → Start 비동기 재시작. HandleControl에서 호출되며 중첩을 방지한다.</summary>
    private void RestartCapture()
    {
        // The check and the set are not atomic, but a second reload that arrives while one is
        // running is dropped; finally clears the flag even if Start throws.
        if (_reloading) return;
        _reloading = true;
        _ = Task.Run(async () =>
        {
            try
            {
                await StopAsync();
                Start();
                _log.Invoke("▶ 캡처 재시작 완료 — 최신 설정 반영됨");
            }
            catch (Exception ex) { _log.Invoke("캡처 재시작 실패: " + ex.Message); }
            finally { _reloading = false; }
        });
    }

    /// <summary>
    /// Order matters: cancel first so loops exit, stop MQTT so no new commands arrive, wait for the
    /// tasks, then release FTP and gate hardware. Clearing _cts last makes Running false and lets
    /// Start run again.
    /// </summary>
    public async Task StopAsync()
    {
        if (_cts == null) return;
        _cts.Cancel();
        if (_mqtt != null) { await _mqtt.StopAsync(); _mqtt = null; }
        // Loop faults and cancellations are swallowed here so that shutdown always continues.
        try { await Task.WhenAll(_tasks); } catch { }
        if (_ftp != null) { await _ftp.StopAsync(); _ftp = null; }
        if (_gateOut != null) { try { _gateOut.Dispose(); } catch { } _gateOut = null; }
        // 의도적 정지 — 관리자 GUI 살아있음 표시 즉시 내림
        if (_isGui) GuiCaptureFlag.Clear();
        _cts = null;
        _log.Invoke("■ 중지");
    }

    /// <summary>GUI(관리자) 촬영 중 — 5초마다 살아있음 표시를 갱신.</summary>
    private async Task GuiHeartbeatLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            GuiCaptureFlag.Touch();
            try { await Task.Delay(TimeSpan.FromSeconds(5), token); } catch (TaskCanceledException) { break; }
        }
    }

    /// <summary>현재 시각이 [start,end) 구간(자정 넘김 포함) 안인지. start==end 면 비활성(false).</summary>
    private static bool InHourWindow(int hour, int start, int end)
    {
        // Folds any integer into 0–23 first: −1 becomes 23 and 25 becomes 1. The window includes
        // its start and excludes its end.
        start = ((start % 24) + 24) % 24; end = ((end % 24) + 24) % 24;
        if (start == end) return false;
        // A window that wraps past midnight, such as 22 to 6, matches hour 23 and hour 3 but not
        // hour 12.
        return start < end ? hour >= start && hour < end : hour >= start || hour < end;
    }

    /// <summary>카메라별 야간절전 계획: (심야 정지 여부, 실제 촬영 주기). 유선 전원은 항상 (false, 기본 주기).</summary>
    private (bool pause, int interval) NightPlan(CameraConfig cam)
    {
        // Every returned interval is at least 2 seconds.
        int baseInterval = Math.Max(2, cam.IntervalSec);
        if (!string.Equals(cam.PowerSource, "solar", StringComparison.OrdinalIgnoreCase))
            return (false, baseInterval);
        int h = DateTime.Now.Hour;
        // The pause window is checked before the night window, so pause wins where the two
        // overlap.
        if (InHourWindow(h, cam.PauseStartHour, cam.PauseEndHour))
            return (true, baseInterval);
        if (InHourWindow(h, cam.NightStartHour, cam.NightEndHour))
            return (false, Math.Max(baseInterval, Math.Max(10, cam.NightIntervalSec)));
        return (false, baseInterval);
    }

    /// <summary>
    /// The occupancy loop: each pass checks pauses, GUI activity, the night plan and the lease,
    /// then captures once and sleeps for a time that depends on which condition held.
    /// </summary>
    private async Task LoopAsync(CameraConfig cam, CancellationToken token)
    {
        int fails = 0;
        // Three-valued so that the first grant after start is not logged as a takeover, while the
        // first denial is logged.
        bool? hadLease = null;
        while (!token.IsCancellationRequested)
        {
            // A stop covers the whole device; IngestEnabled set to false pauses only this
            // registered camera.
            bool devicePause = _deviceStop || (cam.CameraId > 0 && !cam.IngestEnabled);
            // 관리자 창(GUI)이 촬영 중이면 이 서비스는 양보한다.
            bool guiBusy = !_isGui && GuiCaptureFlag.IsActive();
            // 심야 정지/야간 주기 — 유선 전원은 항상 기본 주기·정지 없음
            var plan = NightPlan(cam);
            bool nightPause = plan.pause;
            int interval = plan.interval;
            // 다중 PC: 촬영 담당이 아니면 대기 — 담당 PC만 찍고 보낸다
            bool leaseOk = true; string holder = null;
            // The lease is asked for only when this PC would actually capture, so a paused PC does
            // not hold the camera.
            if (!devicePause && !guiBusy && !nightPause && cam.CameraId > 0 && !string.IsNullOrEmpty(cam.ApiKey))
            {
                try
                {
                    // 촬영 주기의 3배(최소 90초) 동안 담당 유지
                    var lease = await new ServerClient(_cfg.ServerBaseUrl).AcquireLeaseAsync(cam.ApiKey, _localIp, Math.Max(90, interval * 3));
                    if (lease != null) { leaseOk = lease.Granted; holder = lease.Holder; }
                }
                catch { leaseOk = true; } // 서버 연결 불가 시 촬영 유지(안전측: 끊김보다 중복 촬영이 낫다)
                if (leaseOk && hadLease == false) _log.Invoke($"[{cam.Name}] 촬영 담당 인계받음 — 이 PC가 캡처");
                if (!leaseOk && hadLease != false) _log.Invoke($"[{cam.Name}] 다른 PC({holder})가 촬영 담당 중 — 이 PC 대기");
                // Updating this after every check logs each takeover and each loss once, not on
                // every pass.
                hadLease = leaseOk;
            }
            if (!devicePause && !guiBusy && !nightPause && leaseOk)
            {
                try
                {
                    // The attempt is recorded before the capture, so a capture that keeps throwing
                    // still looks like an ongoing attempt to the watchdog.
                    MarkAttempt(cam);
                    await CaptureAndUploadAsync(cam);
                    MarkGood(cam);
                    if (fails > 0) { _log.Invoke($"[{cam.Name}] 카메라 재연결됨 — 캡처 재개(실패 {fails}회 후)"); fails = 0; }
                }
                catch (Exception ex)
                {
                    fails++;
                    // Marks the failure for the metrics report; _lastGoodAt is left alone, so the
                    // stuck timer keeps running.
                    if (cam.CameraId > 0) _captureOk[cam.CameraId] = false;
                    _log.Invoke($"[{cam.Name}] 오류({fails}회): {ex.Message}");
                }
            }
            else if (nightPause) _log.Invoke($"[{cam.Name}] 태양광 야간절전 — 심야 정지 구간, 캡처 생략");
            else if (guiBusy) _log.Invoke($"[{cam.Name}] 지금 창에서 직접 촬영 중 — 자동 촬영은 잠시 쉽니다");
            // 대기: 중지 중엔 상태 조회 주기 / 창 촬영 중은 5초 / 심야 정지는 5분 / 담당 아님은 최대 30초 /
            // 오류 중엔 단축 / 평소엔 설정 주기
            int sleepSec = devicePause ? Math.Max(30, _pollSeconds) : guiBusy ? 5 : nightPause ? 300 : !leaseOk ? Math.Min(Math.Max(2, interval), 30)
                         : (fails > 0 ? Math.Min(Math.Max(2, cam.IntervalSec), 20) : interval);
            try { await Task.Delay(TimeSpan.FromSeconds(sleepSec), token); }
            catch (TaskCanceledException) { break; }
        }
    }

    /// <summary>서버 설정(역할)에 따라 주차면·번호판·입출차 루프 중 하나를 실행.</summary>
    private async Task DispatchCameraAsync(CameraConfig cam, double startOffsetSec, CancellationToken token)
    {
        if (startOffsetSec > 0)
        {
            _log.Invoke($"[{cam.Name}] 부하 분산 — 시작 {startOffsetSec:0.#}s 지연");
            try { await Task.Delay(TimeSpan.FromSeconds(startOffsetSec), token); }
            catch (TaskCanceledException) { return; }
        }

        // If the config call fails, the camera runs as a plain occupancy camera with its local
        // settings.
        string role = "space";
        GateLineDto? line = null;
        ConfigDto? conf = null;
        try
        {
            conf = await new ServerClient(_cfg.ServerBaseUrl).GetConfigAsync(cam.ApiKey);
            role = conf?.Role ?? "space";
            line = conf?.GateLine;
            // The server's RTSP and capture settings replace local ones only when it supplies a
            // URL; the power settings are applied whenever any config arrives.
            if (conf != null && !string.IsNullOrWhiteSpace(conf.RtspUrl))
            {
                cam.RtspUrl = conf.RtspUrl;
                cam.RtspEnabled = conf.RtspEnabled;
                if (conf.CaptureIntervalSec > 0) cam.IntervalSec = conf.CaptureIntervalSec;
                cam.Color = conf.CaptureColor;
            }
            if (conf != null)
            {
                // A blank power source is treated as wired, which turns off NightPlan's night and
                // pause windows.
                cam.PowerSource = string.IsNullOrWhiteSpace(conf.PowerSource) ? "wired" : conf.PowerSource;
                cam.NightStartHour = conf.NightStartHour;
                cam.NightEndHour = conf.NightEndHour;
                cam.NightIntervalSec = conf.NightIntervalSec;
                cam.PauseStartHour = conf.PauseStartHour;
                cam.PauseEndHour = conf.PauseEndHour;
                if (string.Equals(cam.PowerSource, "solar", StringComparison.OrdinalIgnoreCase))
                    _log.Invoke($"[{cam.Name}] 태양광 야간절전: {cam.NightStartHour}~{cam.NightEndHour}시 {cam.NightIntervalSec}초, {cam.PauseStartHour}~{cam.PauseEndHour}시 정지");
            }
        }
        catch { _log.Invoke($"[{cam.Name}] 설정을 불러오지 못해 기본값으로 진행합니다"); }

        // Any role other than these five, including a missing one, falls back to the occupancy
        // loop.
        if (role is "gate" or "entry" or "exit")
            await GateLoopAsync(cam, role, line, conf, token);
        else if (role == "plate")
            await PlateLoopAsync(cam, conf, token);
        else
            await LoopAsync(cam, token);
    }

    /// <summary>
    /// Line and inside coordinates are scaled by frame width and height, so they are fractions of
    /// the frame. Returns null if either endpoint lacks two values.
    /// </summary>
    private static GateTracker? BuildTracker(GateLineDto? line, int W, int H)
    {
        if (line?.Line == null || line.Line.Count < 2 || line.Line[0].Count < 2 || line.Line[1].Count < 2) return null;
        double x1 = line.Line[0][0] * W;
        double y1 = line.Line[0][1] * H;
        double x2 = line.Line[1][0] * W;
        double y2 = line.Line[1][1] * H;
        double insideX, insideY;
        if (line.Inside != null && line.Inside.Count >= 2)
        {
            insideX = line.Inside[0] * W;
            insideY = line.Inside[1] * H;
        }
        else
        {
            // With no inside point, one is taken 1 pixel below the line's midpoint, so the inside
            // is the side toward larger y.
            insideX = (x1 + x2) / 2;
            insideY = (y1 + y2) / 2 + 1;
        }
        // The maximum match distance is 18% of the shorter frame side, at least 40 px: 1920×1080
        // gives 194.4 and 200×150 gives 40.
        double maxDist = Math.Max(40, Math.Min(W, H) * 0.18);
        return new GateTracker(x1, y1, x2, y2, insideX, insideY, maxDist, 8);
    }

    /// <summary>마스크 다각형 영역을 검게 칠해 판독에서 제외.</summary>
    private static void ApplyMasks(Mat frame, List<List<List<double>>> masks)
    {
        foreach (var poly in masks)
        {
            if (poly == null || poly.Count < 3) continue;
            var pts = poly.Where(p => p.Count >= 2)
                          .Select(p => new OpenCvSharp.Point((int)Math.Round(p[0]), (int)Math.Round(p[1])))
                          .ToArray();
            if (pts.Length >= 3)
                Cv2.FillPoly(frame, new[] { pts }, Scalar.Black, LineTypes.Link8);
        }
    }

    /// <summary>
    /// Both paths use JPEG quality 80; with color off, the frame is turned to one-channel gray
    /// before encoding.
    /// </summary>
    private static byte[] EncodeJpeg(Mat frame, bool color)
    {
        if (color)
        {
            Cv2.ImEncode(".jpg", frame, out var colorBuf, new ImageEncodingParam(ImwriteFlags.JpegQuality, 80));
            return colorBuf;
        }
        using var gray = new Mat();
        Cv2.CvtColor(frame, gray, ColorConversionCodes.BGR2GRAY);
        Cv2.ImEncode(".jpg", gray, out var buf, new ImageEncodingParam(ImwriteFlags.JpegQuality, 80));
        return buf;
    }

    private static byte[]? CropJpeg(Mat frame, VehicleBox b)
    {
        // Intersecting with the frame bounds clips boxes that cross the edge; a box lying wholly
        // outside the frame gives an empty rectangle and null.
        var rect = new Rect(b.X, b.Y, b.W, b.H) & new Rect(0, 0, frame.Width, frame.Height);
        if (rect.Width <= 0 || rect.Height <= 0) return null;
        using var crop = new Mat(frame, rect);
        Cv2.ImEncode(".jpg", crop, out var buf, new ImageEncodingParam(ImwriteFlags.JpegQuality, 85));
        return buf;
    }

    /// <summary>
    /// Turns a box into its four corners, clockwise from the top-left, in the point-list form the
    /// plate recognizer takes.
    /// </summary>
    private static List<List<double>> RectPoints(VehicleBox b) => new()
    {
        new List<double> { b.X, b.Y },
        new List<double> { b.X + b.W, b.Y },
        new List<double> { b.X + b.W, b.Y + b.H },
        new List<double> { b.X, b.Y + b.H },
    };

    /// <summary>차량 박스 중심이 들어가는 첫 주차면 ID.</summary>
    private static long? MatchSpace(List<SpaceDto> spaces, VehicleBox b)
    {
        double cx = b.X + b.W / 2.0;
        double cy = b.Y + b.H / 2.0;
        foreach (var s in spaces)
        {
            if (s.Id is null or <= 0) continue;
            if (s.Points != null && s.Points.Count >= 3 && PointInPoly(s.Points, cx, cy)) return s.Id;
        }
        return null;
    }

    /// <summary>
    /// Even-odd ray casting: each edge from vertex j to i that crosses the horizontal line through
    /// y to the right of x flips the result. j trails i, so the closing edge is included.
    /// </summary>
    private static bool PointInPoly(List<List<double>> poly, double x, double y)
    {
        bool inside = false;
        int n = poly.Count;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            if (poly[i].Count < 2 || poly[j].Count < 2) continue;
            double xi = poly[i][0], yi = poly[i][1];
            double xj = poly[j][0], yj = poly[j][1];
            double dy = yj - yi;
            // The 1e-9 stands in for a zero dy to avoid dividing by zero on horizontal edges.
            if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (dy == 0 ? 1e-9 : dy) + xi)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>정지화면 판정용 축소 흑백 시그니처(PlateSigSide×PlateSigSide).</summary>
    private static byte[] FrameSignature(Mat frame)
    {
        using var gray = new Mat();
        if (frame.Channels() == 1) frame.CopyTo(gray);
        else Cv2.CvtColor(frame, gray, ColorConversionCodes.BGR2GRAY);
        using var small = new Mat();
        Cv2.Resize(gray, small, new OpenCvSharp.Size(PlateSigSide, PlateSigSide), 0, 0, InterpolationFlags.Area);
        var sig = new byte[PlateSigSide * PlateSigSide];
        for (int y = 0; y < PlateSigSide; y++)
            for (int x = 0; x < PlateSigSide; x++)
                sig[y * PlateSigSide + x] = small.At<byte>(y, x);
        return sig;
    }

    /// <summary>두 시그니처의 픽셀 절대차 평균. 비교 불가면 최대값.</summary>
    private static double SigDiff(byte[]? a, byte[]? b)
    {
        // Returns MaxValue for missing or mismatched signatures, so the still-frame test (≤ 6)
        // fails and OCR runs.
        if (a == null || b == null || a.Length == 0 || a.Length != b.Length) return double.MaxValue;
        long sum = 0;
        for (int i = 0; i < a.Length; i++)
        {
            int d = a[i] - b[i];
            sum += d < 0 ? -d : d;
        }
        // The result is the mean gray difference per pixel, 0–255: if every pixel differs by 10,
        // the result is 10, above the 6.0 threshold.
        return (double)sum / a.Length;
    }

    // 번호판 감시: 정지화면이면 이전 판독을 재전송하고 OCR 생략(최대 PlateForceRereadSeconds까지)
    private const int PlateForceRereadSeconds = 300;
    private const double PlateSigDiffThreshold = 6.0;
    private const int PlateSigSide = 32;   // 정지화면 판정 샘플 해상도(절대차 평균)
    // 채택 기준: 관측 2장 이상·평균 신뢰도 0.5 이상 / 후보: 그 외 평균 0.4 이상
    private const int PlateConsensusReads = 2;
    private const double PlateConsensusConf = 0.5;
    private const double PlateCandidateConf = 0.4;
    /// <summary>
    /// A burst ends after 12 frames or 3 s, whichever comes first.
    /// </summary>
    private const int PlateMaxFrames = 12;
    private const int PlateBurstMs = 3000;

    /// <summary>번호판 감시(RTSP 직결): 주기마다 짧은 연속 프레임을 판독해 번호판별로 집계(다수결) → 채택·후보를 서버로 전송.</summary>
    private async Task PlateLoopAsync(CameraConfig cam, ConfigDto? conf, CancellationToken token)
    {
        var edge = TryEdge(conf);
        if (edge == null) { _log.Invoke($"[{cam.Name}] 번호판 감시: 차량 판독기가 없어 시작할 수 없습니다"); return; }
        var lpr = TryLpr();
        if (lpr == null || !lpr.Available) { _log.Invoke($"[{cam.Name}] 번호판 감시: 번호판 인식기가 없어 시작할 수 없습니다"); return; }

        double minConf = conf?.MinConfidence ?? 0.25;
        // A config value of 0 gives max(10, 0) = 10 s; with no config the interval is 300 s.
        int intervalSec = Math.Max(10, conf?.CaptureIntervalSec ?? PlateForceRereadSeconds);  // 스냅샷 주기(설정값)
        _log.Invoke($"[{cam.Name}] 번호판 감시 시작(주기 {intervalSec}s 스냅샷 · 설정값)");
        int fails = 0;
        while (!token.IsCancellationRequested)
        {
            // 다중 PC: 담당이 아니면 캡처·판독·업로드 모두 생략 — 다른 PC가 촬영한다
            bool guiBusy = !_isGui && GuiCaptureFlag.IsActive();
            bool leaseOk = true; string holder = null;
            if (cam.CameraId > 0 && !string.IsNullOrEmpty(cam.ApiKey) && !_deviceStop && cam.IngestEnabled && !guiBusy)
            {
                try
                {
                    // The lease lasts one interval plus 120 s, so it should still be held at the
                    // next pass.
                    var lease = await new ServerClient(_cfg.ServerBaseUrl).AcquireLeaseAsync(cam.ApiKey, _localIp, intervalSec + HeartbeatSeconds);
                    if (lease != null) { leaseOk = lease.Granted; holder = lease.Holder; }
                }
                catch { leaseOk = true; }
            }
            // When any pause condition holds, the camera is not opened at all; the wait is 5 s for
            // GUI activity, 30 s for a lost lease, otherwise one interval.
            if (_deviceStop || (cam.CameraId > 0 && !cam.IngestEnabled) || guiBusy || !leaseOk)
            {
                if (!leaseOk) _log.Invoke($"[{cam.Name}] 다른 PC({holder})가 담당 중 — 이 PC 대기");
                int sleep = guiBusy ? 5 : (!leaseOk ? 30 : intervalSec);
                try { await Task.Delay(TimeSpan.FromSeconds(sleep), token); }
                catch (TaskCanceledException) { break; }
                continue;
            }
            // Declared outside the try so that finally can release them on every exit path,
            // including continue and break.
            VideoCapture? cap = null;
            Mat? lastGood = null;
            try
            {
                MarkAttempt(cam);
                cap = await OpenCaptureGuardedAsync(cam.RtspUrl, 15,
                    m => _log.Invoke($"[{cam.Name}] {m}"));
                if (fails > 0) { _log.Invoke($"[{cam.Name}] 카메라 재연결됨(실패 {fails}회 후)"); fails = 0; }
                // A one-frame buffer is asked for so reads return current frames; backends that
                // reject the property throw, which is ignored.
                try { cap.Set(VideoCaptureProperties.BufferSize, 1); } catch { }

                var client = new ServerClient(_cfg.ServerBaseUrl);
                byte[]? curSig = null;
                bool shown = false;
                using (var probe = new Mat())
                {
                    // The probe frame always shows a preview and marks the camera healthy, even
                    // when no OCR follows.
                    if (cap.Read(probe) && !probe.Empty())
                    {
                        curSig = FrameSignature(probe);
                        _onFrame(cam, EncodeJpeg(probe, cam.Color));
                        shown = true;
                        MarkGood(cam);
                        // 정지화면(변화 없음)이면 이전 판독을 재전송하고 OCR 생략
                        if (_plateLastReadAt.TryGetValue(cam.ApiKey, out var lastRead)
                            && (DateTime.UtcNow - lastRead).TotalSeconds < PlateForceRereadSeconds
                            && _plateRefSig.TryGetValue(cam.ApiKey, out var refSig)
                            && _plateLastMeta.TryGetValue(cam.ApiKey, out var prevMeta) && prevMeta.Count > 0
                            && SigDiff(curSig, refSig) <= PlateSigDiffThreshold)
                        {
                            // The stream is closed before the wait, so it is not held open through
                            // the interval; finally then finds cap already null.
                            cap.Dispose();
                            cap = null;
                            // Resends the earlier plates with the current time. The reference
                            // signature and read time are not updated, so 300 s after the last
                            // real OCR a pass is made even if the scene has not changed.
                            try { await client.PostVehicleSightingsAsync(cam.ApiKey, prevMeta, _localIp, DateTime.UtcNow); }
                            catch (Exception ex) { _log.Invoke($"[{cam.Name}] 정차 재전송 실패: {ex.Message}"); }
                            _log.Invoke($"[{cam.Name}] 정차 중(변화 없음) — 이전 판독 {prevMeta.Count}대 유지(OCR 생략)");
                            try { await Task.Delay(TimeSpan.FromSeconds(intervalSec), token); }
                            catch (TaskCanceledException) { break; }
                            continue;
                        }
                    }
                }

                // Plate text is the key, so reads of one plate from different frames and vehicles
                // add into a single tally.
                var agg = new Dictionary<string, PlateAgg>();
                int grabbed = 0, vehMax = 0;
                using (var frame = new Mat())
                {
                    var burst = System.Diagnostics.Stopwatch.StartNew();
                    while (grabbed < PlateMaxFrames && burst.ElapsedMilliseconds < PlateBurstMs && !token.IsCancellationRequested)
                    {
                        // A failed read ends the burst early; a pass with no frames still reaches
                        // the posting and logging steps with an empty tally.
                        if (!cap.Read(frame) || frame.Empty()) break;
                        grabbed++;
                        // Shows a preview here only when the probe read failed.
                        if (!shown) { _onFrame(cam, EncodeJpeg(frame, cam.Color)); shown = true; }
                        var boxes = new List<(int, int, int, int)>();
                        foreach (var v in edge.DetectVehicles(frame, minConf)) boxes.Add((v.X, v.Y, v.W, v.H));
                        if (boxes.Count > vehMax) vehMax = boxes.Count;
                        foreach (var hit in lpr.RecognizeAllPlates(frame, boxes))
                        {
                            if (hit.Plate == null) continue;
                            if (!agg.TryGetValue(hit.Plate, out var a))
                            {
                                a = new PlateAgg();
                                agg[hit.Plate] = a;
                            }
                            a.Count++;
                            a.ConfSum += hit.Conf;
                            // Only the box from the latest read is kept; it is later cut out of
                            // lastGood, the final burst frame.
                            a.LastVehicleBox = hit.VehicleBox;
                        }
                        lastGood?.Dispose();
                        // frame is reused by the next Read, so a clone is needed to keep the last
                        // frame for cropping.
                        lastGood = frame.Clone();
                    }
                }
                cap.Dispose();
                cap = null;

                var now = DateTime.UtcNow;
                int posted = 0, cand = 0;
                var meta = new List<(string plate, double conf, bool consensus)>();
                foreach (var kv in agg)
                {
                    var a = kv.Value;
                    if (a.LastVehicleBox == null) continue;
                    // Count is at least 1 here, because a tally is created only together with its
                    // first read.
                    double avg = a.ConfSum / a.Count;
                    bool consensus = a.Count >= PlateConsensusReads && avg >= PlateConsensusConf;
                    bool candidate = !consensus && avg >= PlateCandidateConf;
                    if (!consensus && !candidate) continue;
                    if (lastGood != null)
                    {
                        try
                        {
                            var vb = a.LastVehicleBox;
                            // The box is taken as x1,y1,x2,y2 and clamped to the frame: in
                            // 1920×1080, [1800,900,2000,1100] becomes x 1800, y 900, w 120, h 180.
                            int x = Math.Clamp(vb[0], 0, lastGood.Width - 1);
                            int y = Math.Clamp(vb[1], 0, lastGood.Height - 1);
                            int w = Math.Clamp(vb[2] - vb[0], 1, lastGood.Width - x);
                            int h = Math.Clamp(vb[3] - vb[1], 1, lastGood.Height - y);
                            using var crop = new Mat(lastGood, new Rect(x, y, w, h));
                            // Saved under the plate text, so a later vehicle-photo request for
                            // that plate can find the crop; crop errors are ignored.
                            VehicleCropStore.Save(kv.Key, EncodeJpeg(crop, cam.Color));
                        }
                        catch { }
                    }
                    meta.Add((kv.Key, avg, consensus));
                    if (consensus) posted++; else cand++;
                }
                if (meta.Count > 0)
                {
                    try { await client.PostVehicleSightingsAsync(cam.ApiKey, meta, _localIp, now); }
                    catch (Exception ex) { _log.Invoke($"[{cam.Name}] 다중 관측 전송 실패: {ex.Message}"); }
                }
                // The reference is updated only when the probe read worked; the stored result and
                // read time are replaced even when empty, and an empty result keeps the
                // still-frame shortcut off.
                if (curSig != null) _plateRefSig[cam.ApiKey] = curSig;
                _plateLastMeta[cam.ApiKey] = meta;
                _plateLastReadAt[cam.ApiKey] = now;
                lastGood?.Dispose();

                if (grabbed == 0) _log.Invoke($"[{cam.Name}] 판독: 프레임 수신 실패(스트림 확인)");
                else if (vehMax == 0) _log.Invoke($"[{cam.Name}] 판독: 차량 미감지(프레임 {grabbed})");
                else if (agg.Count == 0) _log.Invoke($"[{cam.Name}] 판독: 차량 {vehMax}대 감지 → 번호판 인식 0건(프레임 {grabbed})");
                else
                {
                    // Lists every plate read in this burst, including ones below the candidate
                    // level, as average confidence × count, highest first.
                    string all = string.Join(", ", agg.OrderByDescending(kv => kv.Value.ConfSum / kv.Value.Count)
                        .Select(kv => $"{kv.Key}({kv.Value.ConfSum / kv.Value.Count:0.00}×{kv.Value.Count})"));
                    string adopted = string.Join(", ", meta.Where(m => m.consensus).Select(m => $"{m.plate}({m.conf:0.00})"));
                    string candidates = string.Join(", ", meta.Where(m => !m.consensus).Select(m => $"{m.plate}({m.conf:0.00})"));
                    if (posted > 0)
                        _log.Invoke($"[{cam.Name}] 판독 번호: {all} → 채택 {posted}대: {adopted}{(cand > 0 ? $" · 후보 {cand}: {candidates}" : "")}");
                    else if (cand > 0)
                        _log.Invoke($"[{cam.Name}] 판독 번호: {all} → 채택 0 · 오독후보만 {cand}: {candidates}(사후 회수용 보관)");
                    else
                        _log.Invoke($"[{cam.Name}] 판독 번호: {all} → 채택 0(관측≥{PlateConsensusReads}장·평균≥{PlateConsensusConf:P0} 미달)");
                }
                // Success depends on burst frames; when the burst got none, the camera is reported
                // as failed even if the probe worked.
                if (grabbed > 0) MarkGood(cam);
                else if (cam.CameraId > 0) _captureOk[cam.CameraId] = false;
            }
            catch (TaskCanceledException) { break; }
            catch (Exception ex)
            {
                fails++;
                if (cam.CameraId > 0) _captureOk[cam.CameraId] = false;
                // Logs failures 1, 2 and 3, then every tenth (10, 20, …), to keep a long outage
                // from flooding the log.
                if (fails <= 3 || fails % 10 == 0) _log.Invoke($"[{cam.Name}] 번호판 감시 오류(재시도 {fails}): {ex.Message}");
            }
            finally { cap?.Dispose(); lastGood?.Dispose(); }
            // Backs off by 10 s per failure, capped at the interval: with a 300 s interval, 1
            // failure waits 25 s and 5 failures wait 65 s.
            int waitSec = fails > 0 ? Math.Min(intervalSec, 15 + fails * 10) : intervalSec;
            try { await Task.Delay(TimeSpan.FromSeconds(waitSec), token); }
            catch (TaskCanceledException) { break; }
        }
        _log.Invoke($"[{cam.Name}] 번호판 감시 종료");
    }

    /// <summary>
    /// Keeps the stream open and processes a frame about every 300 ms; vehicles are tracked against
    /// the gate line, each track gathers plate votes, and each crossing posts one entry or exit.
    /// Tracker and votes start fresh on every reconnect.
    /// </summary>
    private async Task GateLoopAsync(CameraConfig cam, string role, GateLineDto? line, ConfigDto? conf, CancellationToken token)
    {
        var edge = TryEdge(conf);
        if (edge == null) { _log.Invoke($"[{cam.Name}] 입출차 감시: 차량 판독기가 없어 시작할 수 없습니다"); return; }
        var lpr = TryLpr();
        if (lpr == null || !lpr.Available) { _log.Invoke($"[{cam.Name}] 입출차 감시: 번호판 인식기가 없어 시작할 수 없습니다"); return; }
        // Only the point count is checked here; BuildTracker later also rejects endpoints that
        // lack two coordinates.
        if (line?.Line == null || line.Line.Count < 2)
        {
            _log.Invoke($"[{cam.Name}] 입출차 감시: 통과선이 설정되지 않았습니다 — 관리자 웹에서 지정하세요");
            return;
        }

        double minConf = conf?.MinConfidence ?? 0.25;
        _log.Invoke($"[{cam.Name}] 입출차 감시 시작");
        int gateFails = 0;
        while (!token.IsCancellationRequested)
        {
            // 다중 PC: 담당이 아니면 감시하지 않음 — 다른 PC가 처리
            bool guiBusy = !_isGui && GuiCaptureFlag.IsActive();
            bool leaseOk = true; string holder = null;
            if (cam.CameraId > 0 && !string.IsNullOrEmpty(cam.ApiKey) && !_deviceStop && cam.IngestEnabled && !guiBusy)
            {
                try
                {
                    // A fixed 180 s lease, renewed inside the frame loop about every 60 s.
                    var lease = await new ServerClient(_cfg.ServerBaseUrl).AcquireLeaseAsync(cam.ApiKey, _localIp, 180);
                    if (lease != null) { leaseOk = lease.Granted; holder = lease.Holder; }
                }
                catch { leaseOk = true; }
            }
            if (_deviceStop || (cam.CameraId > 0 && !cam.IngestEnabled) || guiBusy || !leaseOk)
            {
                if (guiBusy) _log.Invoke($"[{cam.Name}] 창에서 직접 촬영 중 — 잠시 대기");
                else if (!leaseOk) _log.Invoke($"[{cam.Name}] 다른 PC({holder})가 담당 중 — 이 PC 대기");
                // Waits 5 s while the GUI is capturing, 15 s without the lease, and max(30, poll)
                // when stopped or paused.
                int sleep = guiBusy ? 5 : (!leaseOk ? 15 : Math.Max(30, _pollSeconds));
                try { await Task.Delay(TimeSpan.FromSeconds(sleep), token); }
                catch (TaskCanceledException) { break; }
                continue;
            }
            VideoCapture? cap = null;
            try
            {
                MarkAttempt(cam);
                cap = await OpenCaptureGuardedAsync(cam.RtspUrl, 15,
                    m => _log.Invoke($"[{cam.Name}] {m}"));
                if (gateFails > 0) { _log.Invoke($"[{cam.Name}] 카메라 재연결됨 — 감시 재개(실패 {gateFails}회 후)"); gateFails = 0; }
                try { cap.Set(VideoCaptureProperties.BufferSize, 1); } catch { }

                GateTracker? tracker = null;
                var voter = new PlateVoter();
                var client = new ServerClient(_cfg.ServerBaseUrl);
                var statusSw = System.Diagnostics.Stopwatch.StartNew();
                int hbVehMax = 0, hbReads = 0;
                var hbPlates = new HashSet<string>();
                using var frame = new Mat();
                while (!token.IsCancellationRequested)
                {
                    // Checked every frame, so a stop, pause or GUI capture closes the stream
                    // within one cycle; the outer loop then waits under the pause rules.
                    if (_deviceStop || (cam.CameraId > 0 && !cam.IngestEnabled) || (!_isGui && GuiCaptureFlag.IsActive()))
                        break;  // 원격 중지·서버연동 중지·관리자 창 촬영 중
                    if (!cap.Read(frame) || frame.Empty())
                        throw new Exception("프레임 읽기 실패(스트림 끊김)");
                    MarkGood(cam);
                    // The tracker is built on the first frame because pixel coordinates need the
                    // frame size; the preview is sent once per connection.
                    if (tracker == null)
                    {
                        tracker = BuildTracker(line, frame.Width, frame.Height);
                        // A bad line ends this connection; the outer loop reconnects after 3 s and
                        // meets the same check again.
                        if (tracker == null) { _log.Invoke($"[{cam.Name}] 통과선 설정 오류 — 관리자 웹에서 다시 지정하세요"); break; }
                        voter.Clear();
                        _onFrame(cam, EncodeJpeg(frame, cam.Color));
                    }

                    var vehs = edge.DetectVehicles(frame, minConf);
                    var crossings = tracker.Update(vehs);
                    if (tracker.Matched.Count > hbVehMax) hbVehMax = tracker.Matched.Count;
                    // 트랙별 OCR 투표(추적 중 지속 수행 — 통과 순간 1회가 아님)
                    foreach (var (trackId, box) in tracker.Matched)
                    {
                        var (plate, _, plateConf) = lpr.RecognizeBoxConf(frame, RectPoints(box));
                        if (!string.IsNullOrEmpty(plate)) { voter.Add(trackId, plate, plateConf); hbReads++; hbPlates.Add(plate); }
                    }
                    // Tracks the tracker has lost have their votes dropped so they do not pile up.
                    foreach (int dropped in tracker.Dropped) voter.Drop(dropped);

                    foreach (var cr in crossings)
                    {
                        // Entry and exit cameras force the direction; a "gate" camera uses the
                        // direction the tracker found.
                        string dir = role == "entry" ? "in" : role == "exit" ? "out" : cr.Dir;
                        // The track is dropped right after voting so one track posts only once.
                        var (plate, plateConf, votes, samples) = voter.Vote(cr.TrackId); voter.Drop(cr.TrackId);
                        if (string.IsNullOrEmpty(plate))
                        {
                            _log.Invoke($"[{cam.Name}] {(dir == "in" ? "입차" : "출차")} 통과 감지 — 번호 미인식(스킵, 관측 {samples}장)");
                        }
                        else
                        {
                            _log.Invoke($"[{cam.Name}] 번호 확정 {plate} (동의 {votes}/{samples}장, conf {plateConf:F2})");
                            // Cropped from the current frame before any await, because frame is
                            // overwritten by the next Read.
                            var carJpeg = CropJpeg(frame, cr.Box);
                            var capturedUtc = DateTime.UtcNow;
                            try
                            {
                                var resp = await client.PostGateAsync(cam.ApiKey, plate, dir, capturedUtc);
                                // Stored under "entry" or "exit" with the server's session id, the
                                // names the remote photo handler later looks up.
                                if (resp.SessionId > 0 && carJpeg != null)
                                    PhotoStore.Save(resp.SessionId, dir == "in" ? "entry" : "exit", carJpeg);
                                _log.Invoke($"[{cam.Name}] {(dir == "in" ? "입차" : "출차")} {plate} 전송(session {resp.SessionId})");
                                // Barrier output is driven only on entries the server confirms as
                                // entered; exits never drive it.
                                if (dir == "in" && resp.Action == "entered")
                                {
                                    try
                                    {
                                        var go = GateOut();
                                        if (go.Enabled)
                                        {
                                            if (resp.Deny)
                                            {
                                                // 미정산 재입차 — 차단기 미개방·경보
                                                go.DenyEntry();
                                                _log.Invoke($"[{cam.Name}] ⛔ 미정산 {resp.UnpaidCount}건({resp.UnpaidTotal:N0}원) — 차단기 미개방·경보");
                                            }
                                            else go.AllowEntry();
                                        }
                                    }
                                    catch (Exception gex) { _log.Invoke($"[{cam.Name}] 게이트 출력 제어 오류: {gex.Message}"); }
                                }
                            }
                            catch (Exception ex)
                            {
                                // 통신 단절 → 로컬 큐잉 — 이벤트는 버리지 않고 복구 후 자동 전송
                                GateEventQueue.Enqueue(cam.ApiKey, plate, dir, capturedUtc, carJpeg);
                                _log.Invoke($"[{cam.Name}] 입출차 전송 실패({ex.Message}) — 재시도 큐 보관(대기 {GateEventQueue.PendingCount()}건)");
                            }
                        }
                    }

                    // 약 60초마다: 감시중 로그 + 재시도 큐 전송 + 상태조회 + 담당 재확인
                    if (statusSw.Elapsed.TotalSeconds >= 60)
                    {
                        statusSw.Restart();
                        string platesInfo = hbPlates.Count > 0 ? " · 번호 " + string.Join(", ", hbPlates.Take(10)) : "";
                        _log.Invoke($"[{cam.Name}] 감시중 · 최근60s 차량 최대 {hbVehMax}대 추적 · 번호판 인식 {hbReads}회{platesInfo}");
                        hbVehMax = 0; hbReads = 0; hbPlates.Clear();
                        if (GateEventQueue.PendingCount() > 0)
                        {
                            try { await GateEventQueue.FlushAsync(client, s => _log.Invoke($"[{cam.Name}] {s}")); }
                            catch { /* 다음 주기에 재시도 */ }
                        }
                        // 원격 제어 신호 확인
                        try
                        {
                            var status = await client.GetIngestStatusAsync(cam.ApiKey);
                            if (status != null)
                            {
                                if (status.PollSeconds > 0) _pollSeconds = status.PollSeconds;
                                // Applied every 60 s even while running, because the gate loop
                                // never makes the upload whose reply carries controls for
                                // occupancy cameras.
                                HandleControl(cam, status.Control);
                            }
                        }
                        catch { }
                        // return leaves the whole gate loop, not just this connection; finally
                        // still disposes the capture.
                        if (_uninstalling || _restartTriggered) return; // 원격 비상신호 처리됨 — 즉시 종료
                        // 다중 PC: 담당이 넘어갔으면 감시 중단
                        try
                        {
                            var l = await client.AcquireLeaseAsync(cam.ApiKey, _localIp, 180);
                            if (l != null && !l.Granted) { _log.Invoke($"[{cam.Name}] 촬영 담당이 다른 PC로 넘어감 — 이 PC는 대기"); break; }
                        }
                        catch { }
                    }

                    // The 300 ms pause between frames keeps processing to at most about three
                    // frames a second.
                    try { await Task.Delay(300, token); }
                    catch (TaskCanceledException) { break; }
                }
            }
            catch (Exception ex)
            {
                // Stream, tracker and server errors all land here; the connection is closed in
                // finally and opened again after 3 s.
                gateFails++;
                if (cam.CameraId > 0) _captureOk[cam.CameraId] = false;
                _log.Invoke($"[{cam.Name}] 입출차 감시 오류({gateFails}회): {ex.Message} — 3초 후 재연결");
            }
            finally
            {
                cap?.Dispose();
            }
            try { await Task.Delay(TimeSpan.FromSeconds(3), token); }
            catch (TaskCanceledException) { break; }
        }
    }

    /// <summary>
    /// 원격 제어 처리.
    ///   run=정상 가동, pause=서버연동 중지, stop=완전 중지(재개 신호까지),
    ///   restart=컴퓨터 재시작, uninstall=언인스톨, reload=캡처 재시작(설정 반영).
    /// </summary>
    private void HandleControl(CameraConfig cam, string? control)
    {
        switch (control)
        {
            case "uninstall":
                if (_uninstalling) return;  // 중복 실행 방지
                _uninstalling = true;
                _log.Invoke("■ 원격 명령: 앱 언인스톨");
                try { DeviceControl.Uninstall(_log); } catch (Exception ex) { _log.Invoke("언인스톨 실패: " + ex.Message); }
                break;
            case "restart":
                if (_restartTriggered) return;
                _restartTriggered = true;
                _log.Invoke("■ 원격 명령: 컴퓨터 재시작(10초 후)");
                try { DeviceControl.RestartComputer(10); } catch (Exception ex) { _log.Invoke("재시작 실패: " + ex.Message); }
                break;
            case "stop":
                // 완전 중지: 로컬 캡처·전송 모두 중단. 재개 신호(run)까지 유지.
                if (!_deviceStop) { _deviceStop = true; _log.Invoke("■ 원격 완전중지 — 촬영을 멈춥니다(재개 신호 대기)."); }
                // A stop sets the device-wide flag and also pauses this camera; only a later run
                // signal clears both.
                SetCamIngest(cam, false);
                break;
            case "pause":
                // 운영 중지 — 이 카메라 촬영·전송 중지, 지표·상태 조회는 계속.
                SetCamIngest(cam, false);
                break;
            case "reload":
                _log.Invoke($"[{cam.Name}] 설정이 변경되어 다시 시작합니다");
                // Starts the reload on its own task, so this call returns at once even when made
                // from inside a capture loop.
                RestartCapture();
                break;
            default: // run — 정상 가동
                // Any run clears the device-wide stop, not just a stop from the same camera.
                if (_deviceStop) { _deviceStop = false; _log.Invoke("▶ 원격 재개 — 촬영을 다시 시작합니다."); }
                SetCamIngest(cam, true);
                break;
        }
    }

    /// <summary>카메라 서버연동 상태 동기화 — 값이 바뀔 때만 로그.</summary>
    private void SetCamIngest(CameraConfig cam, bool enabled)
    {
        // Only a real change is logged; _onStatus is called every time, so the UI also receives
        // unchanged states.
        if (cam.IngestEnabled != enabled)
        {
            cam.IngestEnabled = enabled;
            _log.Invoke($"[{cam.Name}] 서버연동 {(enabled ? "정상 — 다시 시작합니다" : "중지됨 — 촬영을 멈춥니다")}");
        }
        _onStatus?.Invoke(cam, enabled);
    }

    /// <summary>
    /// 장비 상태를 45초마다 카메라별로 전송.
    /// </summary>
    private async Task MetricsLoopAsync(CancellationToken token)
    {
        SystemMetrics.CpuPercent(); // 차이 기준 시점 초기화
        string ver = UpdateChecker.CurrentVersion;
        // The camera list is fixed when the loop starts; changes to the configured cameras take
        // effect after a restart.
        var cams = _cfg.Cameras.Where(c => c.CameraId > 0 && c.OperateHere && !string.IsNullOrEmpty(c.ApiKey)).ToList();
        while (!token.IsCancellationRequested)
        {
            // The wait comes first, so the first report is sent about 45 s after start.
            try { await Task.Delay(TimeSpan.FromSeconds(45), token); }
            catch (TaskCanceledException) { break; }
            double cpu = SystemMetrics.CpuPercent();
            double mem = SystemMetrics.MemPercent();
            var gpu = SystemMetrics.GpuStat();
            var client = new ServerClient(_cfg.ServerBaseUrl);
            foreach (var cam in cams)
            {
                // A camera with no measurement yet sends null for inference time or capture status
                // instead of a default value.
                int? ms = _inferMs.TryGetValue(cam.CameraId, out var v) ? v : null;
                bool? ok = _captureOk.TryGetValue(cam.CameraId, out var o) ? o : null;
                try
                {
                    await client.PostMetricsAsync(cam.ApiKey, cpu, mem, _localIp, ms, ver, gpu?.Util, gpu?.MemPct, gpu?.TempC, ok);
                }
                catch { /* 다음 주기 재시도 */ }
            }
        }
    }

    /// <summary>자가복구 감시(독립 루프): 캡처를 시도하고 있는데 StuckHealMinutes분 넘게 성공이 없는 카메라(과거 정상)가 있으면
    /// 캡처 서비스를 재시작. 정상 카메라가 하나도 없으면 네트워크/전원 장애로 보고 보류.</summary>
    private async Task WatchdogLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(WatchdogPeriodSec), token); }
            catch (TaskCanceledException) { break; }
            // Skips checks while stopped, uninstalling, reloading or restarting, because capture
            // is meant to be idle then.
            if (_deviceStop || _uninstalling || _reloading || _restartTriggered) continue;
            var now = DateTime.UtcNow;
            var cams = _cfg.Cameras.Where(c => c.CameraId > 0 && c.OperateHere).ToList();
            var suspects = new List<CameraConfig>();
            bool anyHealthy = false;
            foreach (var c in cams)
            {
                bool attempting = _attemptAt.TryGetValue(c.CameraId, out var at) && (now - at).TotalSeconds <= AttemptFreshSec;
                if (_lastGoodAt.TryGetValue(c.CameraId, out var gt) && (now - gt).TotalMinutes < 1) anyHealthy = true;
                // Example: a camera that worked before, was tried 60 s ago and last succeeded 9
                // min ago is a suspect. A suspect's last success is at least 8 min old, so it can
                // never be the camera that shows anyHealthy.
                if (attempting && _everHealthy.TryGetValue(c.CameraId, out var eh) && eh
                    && (!_lastGoodAt.TryGetValue(c.CameraId, out var g) || (now - g).TotalMinutes >= StuckHealMinutes))
                    suspects.Add(c);
            }
            if (suspects.Count == 0) continue;
            if (!anyHealthy)
            { _log.Invoke($"자가복구: {suspects.Count}대 무응답이나 정상 카메라가 없어 네트워크/전원 장애로 보고 재시작을 보류합니다"); continue; }
            if ((now - _lastSelfHealAt).TotalMinutes < HealCooldownMin) continue;
            // The time is set before the restart call, so a failed restart still waits out the
            // cooldown.
            _lastSelfHealAt = now;
            var names = string.Join(", ", suspects.Select(c => c.Name));
            _log.Invoke($"⚠ 자가복구: [{names}] 카메라가 {StuckHealMinutes}분 이상 무응답(고착) — 캡처 서비스를 재시작합니다");
            SelfHeal.RestartService(_log);
        }
    }

    /// <summary>중지 중인 카메라의 서버 상태를 주기 확인해 재개 등 원격 제어를 적용.</summary>
    private async Task StatusPollLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(30, _pollSeconds)), token); }
            catch (TaskCanceledException) { break; }
            if (_uninstalling) return;
            var client = new ServerClient(_cfg.ServerBaseUrl);
            foreach (var cam in _cfg.Cameras.Where(c => c.CameraId > 0 && !string.IsNullOrWhiteSpace(c.ApiKey)
                                                        && (_deviceStop || !c.IngestEnabled)).ToList())
            {
                try
                {
                    var res = await client.GetIngestStatusAsync(cam.ApiKey);
                    if (res != null)
                    {
                        if (res.PollSeconds > 0) _pollSeconds = res.PollSeconds;
                        HandleControl(cam, res.Control);
                    }
                }
                catch { /* 조회 실패는 다음 주기 */ }
                // Stops after an uninstall or restart signal so that no other camera's control
                // runs after it.
                if (_uninstalling || _restartTriggered) return;
            }
        }
    }

    public async Task CaptureOnceAsync(CameraConfig cam)
    {
        // Public single capture with no timeout, unlike CaptureAndUploadAsync.
        using var captured = FrameCapture.Capture(cam.RtspUrl);
        await ProcessFrameAsync(cam, captured.ColorFrame);
    }

    private async Task CaptureAndUploadAsync(CameraConfig cam)
    {
        // A capture that takes over 15 s throws, and the caller counts it as a failed attempt.
        using var captured = await CaptureFrameGuardedAsync(cam.RtspUrl, 15);
        await ProcessFrameAsync(cam, captured.ColorFrame);
    }

    // 응답 시간 제한 포함 캡처
    private static async Task<CapturedFrame> CaptureFrameGuardedAsync(string url, int timeoutSec)
    {
        // Runs the blocking capture on the pool so the time limit can be enforced with WhenAny.
        var capture = Task.Run(() => FrameCapture.Capture(url));
        if (await Task.WhenAny(capture, Task.Delay(TimeSpan.FromSeconds(timeoutSec))) != capture)
        {
            // 늦게 끝나도 자원을 회수한다.
            _ = capture.ContinueWith(static t => { if (t.Status == TaskStatus.RanToCompletion) t.Result.Dispose(); },
              TaskScheduler.Default);
            throw new Exception($"카메라 응답 없음(>{timeoutSec}s) — 연결/네트워크 확인");
        }
        return await capture;
    }

    // 스트림 연결(재시도·진행상황 로그 포함)
    private static Task<VideoCapture> OpenCaptureGuardedAsync(string url, int timeoutSec, Action<string>? log = null)
        => FrameCapture.OpenRobustAsync(url, timeoutSec, log);

    /// <summary>한 프레임 처리: 주차면 판독(가능하면 이 PC에서) → 변화 없으면 생략, 아니면 상태 또는 사진 전송 → 응답의 원격 제어 적용.</summary>
    public async Task ProcessFrameAsync(CameraConfig cam, Mat colorFrame)
    {
        if (string.IsNullOrWhiteSpace(cam.ApiKey))
        {
            _log.Invoke($"[{cam.Name}] 아직 서버 등록 전 카메라 — 건너뜁니다");
            return;
        }
        if (_uninstalling || _deviceStop) return;
        if (cam.CameraId > 0 && !cam.IngestEnabled) return;

        var client = new ServerClient(_cfg.ServerBaseUrl);
        byte[] jpeg = EncodeJpeg(colorFrame, cam.Color);
        // The preview is sent before detection, so the UI updates even if detection or upload
        // fails later.
        _onFrame(cam, jpeg);

        string? sensing = null;
        string summary = "서버 판독";
        string? sig = null;
        double? departureRate = null;
        ConfigDto? conf = null;
        try
        {
            conf = await client.GetConfigAsync(cam.ApiKey);
            var edge = TryEdge(conf);
            // With no local detector, sensing and sig stay null, so the photo is uploaded every
            // time for the server to read.
            if (edge != null)
            {
                var spaces = await client.GetSpacesAsync(cam.ApiKey);
                double occupyThreshold = conf?.OccupyThreshold ?? 0.3;
                double minConf = conf?.MinConfidence ?? 0.25;
                Mat input = colorFrame;
                Mat? masked = null;
                if (conf?.MaskPolygons != null && conf.MaskPolygons.Count > 0)
                {
                    // Masks are painted on a copy, so the preview, plate reads and uploaded JPEG
                    // keep the unmasked frame.
                    masked = colorFrame.Clone();
                    ApplyMasks(masked, conf.MaskPolygons);
                    input = masked;
                }

                await _inferGate.WaitAsync(_cts?.Token ?? CancellationToken.None);
                List<DetectResult> results;
                var inferSw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    results = edge.Detect(input, spaces, occupyThreshold, minConf, null);
                    var rtdetr = TryRtdetr();
                    if (rtdetr != null)
                    {
                        try
                        {
                            var extra = rtdetr.DetectVehicles(input, minConf);
                            // The secondary detector only turns empty spaces into occupied; its
                            // errors are ignored, keeping the primary result.
                            int filled = RtdetrDetector.FillMisses(results, spaces, extra, occupyThreshold, minConf);
                            if (filled > 0) _log.Invoke($"[{cam.Name}] 2차 판독으로 {filled}개 면 보완(빈→점유)");
                        }
                        catch { }
                    }
                    // Plate-based fill runs only when the server turns it on and some space is
                    // still empty; it checks each empty space's polygon for a plate.
                    if ((conf?.PlateOccupancyFill ?? false) && results.Any(r => !r.Occupied))
                    {
                        var plateLpr = TryLpr();
                        if (plateLpr != null && plateLpr.Available)
                        {
                            var byId = spaces.Where(s => s.Id.HasValue).ToDictionary(s => s.Id!.Value);
                            int plateFilled = 0;
                            foreach (var r in results)
                            {
                                if (!r.Occupied && byId.TryGetValue(r.SpaceId, out var space)
                                    && space.Points != null && space.Points.Count >= 3
                                    && plateLpr.HasPlate(colorFrame, space.Points, 0.15f))
                                {
                                    r.Occupied = true;
                                    if (r.OccupiedCount < 1) r.OccupiedCount = 1;
                                    plateFilled++;
                                }
                            }
                            if (plateFilled > 0) _log.Invoke($"[{cam.Name}] 번호판 기반 {plateFilled}개 면 보완(빈→점유)");
                        }
                    }
                    // Covers primary, secondary and plate fill time, measured while holding an
                    // inference slot.
                    if (cam.CameraId > 0) _inferMs[cam.CameraId] = (int)inferSw.ElapsedMilliseconds;
                }
                finally
                {
                    // Released in finally, so a detector error cannot use up a slot for good.
                    _inferGate.Release();
                    masked?.Dispose();
                }

                // Paid-lot plate reads run after the slot is released, on occupied spaces marked
                // PaidEnabled, and clear PlateBox when no plate is found.
                if (conf?.PaidLot ?? false)
                {
                    var paidLpr = TryLpr();
                    if (paidLpr != null && paidLpr.Available)
                    {
                        var byId = spaces.Where(s => s.Id.HasValue).ToDictionary(s => s.Id!.Value);
                        foreach (var r in results)
                        {
                            if (r.Occupied && byId.TryGetValue(r.SpaceId, out var space) && space.PaidEnabled)
                            {
                                var (plate, plateBox) = paidLpr.RecognizeBox(colorFrame, space.Points);
                                r.Plate = plate;
                                r.PlateBox = plate != null ? plateBox : null;
                            }
                        }
                    }
                }

                sensing = JsonSerializer.Serialize(results);
                departureRate = UpdateDepartureRate(cam.ApiKey, results);
                summary = $"주차 {results.Sum(r => r.OccupiedCount)}대";
                if (conf?.PaidLot != true)
                    sig = string.Join(",", results.OrderBy(r => r.SpaceId).Select(r => $"{r.SpaceId}:{r.OccupiedCount}"));
            }
        }
        catch (Exception ex)
        {
            _log.Invoke($"[{cam.Name}] 이 PC 판독 실패 — 사진만 서버로 보냅니다: {ex.Message}");
            sensing = null;
            sig = null;
        }

        // Caches the frame before the unchanged-result check, so the remote "now" photo is current
        // even when the upload is skipped.
        if (cam.CameraId > 0) _lastFrameCache[cam.CameraId] = (jpeg, sensing, DateTime.UtcNow);

        // 변화 없으면 전송 생략(하트비트 주기마다는 전송)
        if (sig != null)
        {
            // Example: with a 30 s interval and no change, only every fourth capture or so is
            // sent, once 120 s have passed.
            bool heartbeatDue = !_lastSentAt.TryGetValue(cam.ApiKey, out var sentAt)
                                || (DateTime.UtcNow - sentAt).TotalSeconds >= HeartbeatSeconds;
            if (!heartbeatDue && _lastSentSig.TryGetValue(cam.ApiKey, out var prevSig) && prevSig == sig)
            {
                _log.Invoke($"[{cam.Name}] 변화 없음 — 그대로 유지");
                // A skipped cycle reads no reply, so controls for a running camera arrive only
                // with actual uploads or other channels.
                return;
            }
        }

        // Status-only posts need server permission, local sensing and a lot that is not paid;
        // otherwise the full photo is sent.
        bool statusOnly = conf != null && conf.StatusReportEnabled && sensing != null && !conf.PaidLot;
        int frameEvery = conf?.FrameUploadIntervalSec ?? 0;
        // An interval of 0 or below makes every send a photo. Example: with 600 s, sends between
        // photos are JSON status only.
        bool frameDue = frameEvery <= 0 || !_lastFrameAt.TryGetValue(cam.ApiKey, out var frameAt)
                        || (DateTime.UtcNow - frameAt).TotalSeconds >= frameEvery;
        string resp;
        if (statusOnly && !frameDue)
        {
            resp = await client.PostStatusAsync(cam.ApiKey, sensing, departureRate, DateTime.UtcNow);
        }
        else
        {
            resp = await client.UploadFrameAsync(cam.ApiKey, jpeg, DateTime.UtcNow, sensing, departureRate);
            // Only photo uploads reset the photo timer; status posts do not.
            _lastFrameAt[cam.ApiKey] = DateTime.UtcNow;
        }
        // Saved only after a send goes through; if the send throws, the error reaches the caller
        // and the next cycle sends again.
        if (sig != null)
        {
            _lastSentSig[cam.ApiKey] = sig;
            _lastSentAt[cam.ApiKey] = DateTime.UtcNow;
        }

        string control = "run";
        string detect = "";
        try
        {
            // An unparsable or non-JSON reply leaves control at "run".
            using var doc = JsonDocument.Parse(resp);
            if (doc.RootElement.TryGetProperty("control", out var c)) control = c.GetString() ?? "run";
            if (doc.RootElement.TryGetProperty("detect", out var d)) detect = d.GetString() ?? "";
        }
        catch { }
        // A server reply of detect "disabled" with run is treated as a pause for this camera.
        if (control == "run" && detect == "disabled") control = "pause";
        _log.Invoke($"[{cam.Name}] 사진 전송 완료 · {summary}");
        HandleControl(cam, control);
    }

    /// <summary>
    /// Tallies one plate text within a single burst: read count, confidence sum for the average,
    /// and the latest vehicle box as x1,y1,x2,y2.
    /// </summary>
    private sealed class PlateAgg
    {
        public int Count;
        public double ConfSum;
        public int[]? LastVehicleBox;
    }
}
