// 창 작업(issue 7) 나머지: 지금 캡처·시작/중지(영상 파일을 RTSP 주소로, FTP 수신), 서비스 버튼, 업데이트 확인 — 그리고 공용 도구.
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Cv = OpenCvSharp;
using WinTimer = System.Windows.Forms.Timer;

namespace ParkingCapture.Tests;

public sealed partial class WindowJobsTests
{

    /// <summary>
    /// Cam(1001, video) makes cam1001 run on this PC with its RTSP address set to the AVI file. The
    /// handler is called directly. It passes when three things hold: the success line appears in
    /// the log, the server's latest frame has the generated video's 176x144 size, and the preview
    /// caption switches to the live form.
    /// </summary>
    [Fact]
    public void CaptureNow_SendsVideoFrameToServer()
    {
        // TempDir also records the folder in _temps so Dispose deletes it; the video file itself
        // is only written inside the UI body.
        var video = Path.Combine(TempDir(), "cam.avi");
        Ui(async () =>
        {
            using var f = await OpenMain(Cam(1001, video));
            MakeVideo(video);                                                     // 앱처럼 창(GDI+)이 먼저, OpenCV는 나중(libjpeg 충돌 회귀 확인)
            // Selecting a row needs the list handle that NewMain creates; the click handler gets
            // no camera argument, so this selection is what picks cam1001.
            List(f).Items[0].Selected = true;
            Click(f, "btnCaptureNow_Click");
            await Until(() => Text(f, "txtLog").Contains("사진 전송 완료"), "수동 캡처", 60);
            // The frame is read back by the same API key that Cam derives as cam-{id}-key.
            AssertVideoFrame(await Api.GetLatestFrameAsync("cam-1001-key"));
            Assert.StartsWith("● 실시간", Get<string>(f, "_previewCaption"));
        });
    }

    /// <summary>
    /// Runs the loop end to end. The server-side address for cam1001 points at the video with a 2 s
    /// interval. Start must run periodic captures and an FTP server on a free port, and an upload
    /// as camera 1003 must reach the server. Stop must halt sending, and closing while capturing
    /// must finish stopping before FormClosed fires.
    /// </summary>
    [Fact]
    public void StartStop_LoopCapturesAndFtpReceivesUntilStopped()
    {
        var video = Path.Combine(TempDir(), "cam.avi");
        // Port for the built-in FTP server, written into the form's config before start so the
        // server binds there.
        int port = DeviceJobsTests.FreePort();
        var ftpCam = new CameraConfig { CameraId = 1003, Name = "cam1003", ApiKey = "cam-1003-key", OperateHere = true, FtpEnabled = true, FtpPassword = "ftp-1003-pw", FtpHomeDir = TempDir() };   // 홈 폴더 지정: 업로드가 감시 폴더로
        // Latest frame before the FTP upload, used at the end to prove a new frame arrived; it is
        // null when the server has none yet.
        var before = DeviceJobsTests.Await(() => Api.GetLatestFrameAsync(ftpCam.ApiKey));
        // The 2 is the capture interval in seconds, which the 5 s wait after stopping relies on;
        // finally puts back the RTSP address and a 30 s interval.
        Sync(() => Api.SaveCaptureSettingsAsync("cam-1001-key", video, true, 2, false));   // 루프는 서버의 카메라 주소를 쓴다
        try
        {
            Ui(async () =>
            {
                using var f = await OpenMain(Cam(1001, video), ftpCam);
                // Changes the form's in-memory _cfg after OpenMain saved config.json, so the saved
                // file keeps its own port value.
                Cfg(f).FtpPort = port;
                MakeVideo(video);
                Click(f, "btnStartStop_Click");                                   // UI 스레드에서 FTP 서버까지 시작(멈추면 Ui가 시간 초과)
                // Read after start so the Running flag can be polled again during stop.
                var sched = Get<CaptureScheduler>(f, "_scheduler");
                Assert.Equal((true, "■ 중지"), (sched.Running, Text(f, "btnStartStop")));
                // Count matches whole log lines, so two success lines for cam1001 mean at least
                // two loop iterations.
                await Until(() => Count(f, "[cam1001] 사진 전송 완료") >= 2, "주기 캡처", 60);
                AssertVideoFrame(await Api.GetLatestFrameAsync("cam-1001-key"));
                Assert.True(GuiCaptureFlag.IsActive());                           // 창이 촬영 중 → 서비스는 양보

                var shot = $"shot_{DateTime.UtcNow.Ticks}.jpg";                   // 카메라처럼 FTP로 JPEG 업로드(계정 = 카메라 번호)
                // Task.Run keeps the blocking FtpWebRequest off the UI thread, whose messages Ui
                // must keep pumping; the 176x144 image matches the size AssertVideoFrame reads.
                using (var m = new Cv.Mat(144, 176, Cv.MatType.CV_8UC3, new Cv.Scalar(200, 80, 20))) await Task.Run(() => FtpPut(port, "1003", "ftp-1003-pw", shot, m.ToBytes(".jpg")));
                await Until(() => Text(f, "txtLog").Contains("[FTP] 수신 cam1003 ← " + shot) && Count(f, "[cam1003] 사진 전송 완료") >= 1, "FTP 수신", 30);
                var after = await Api.GetLatestFrameAsync(ftpCam.ApiKey);
                AssertVideoFrame(after);
                // Passes when there was no earlier frame or the bytes differ; SequenceEqual
                // compares content.
                Assert.False(before != null && after.SequenceEqual(before), "서버에 새 프레임 없음");

                Click(f, "btnStartStop_Click");
                // Stop is awaited on both the scheduler flag and the log line, since either can
                // come first.
                await Until(() => !sched.Running && Text(f, "txtLog").Contains("■ 중지"), "중지");
                // Snapshot of success lines for both cameras, compared again after the delay.
                var sent = Count(f, "사진 전송 완료");
                await Task.Delay(5000);                                           // 주기 2초: 멈췄으면 더 보내지 않는다
                // After stopping, three things must hold: no extra sends, the button text back to
                // start, and the capture flag cleared.
                Assert.Equal((sent, "▶ 시작", false), (Count(f, "사진 전송 완료"), Text(f, "btnStartStop"), GuiCaptureFlag.IsActive()));

                // The handler below records, at the moment FormClosed fires, whether both stop
                // lines exist and the flag is cleared.
                Click(f, "btnStartStop_Click");                                   // 촬영 중에 창을 닫으면: 중지를 마친 뒤에 닫힌다
                bool? stoppedFirst = null;
                f.FormClosed += (_, _) => stoppedFirst = Count(f, "■ 중지") == 2 && !GuiCaptureFlag.IsActive();
                f.Show();
                f.Close();
                // stoppedFirst stays null until FormClosed runs, so this waits for the close
                // itself, then the recorded result is checked.
                await Until(() => stoppedFirst != null, "창 닫힘");
                Assert.True(stoppedFirst);
            });
        }
        finally { Sync(() => Api.SaveCaptureSettingsAsync("cam-1001-key", "rtsp://127.0.0.1:8554/cam1001", true, 30, false)); }
    }

    // 창의 서비스 버튼: sc 대역 상태·상태 표시·트레이 자동시작, 실행 중인 서비스(--service)가 창이 저장한 설정으로 FTP 사진을 받는다
    [Fact]
    public void ServiceButtons_InstallStartStopRemove_ServiceReceivesFtpFrame()
    {
        const string key = "cam-1003-key";
        int port = DeviceJobsTests.FreePort();
        // The folder under SC_STATE_DIR is named by the lowercased ServiceHost.ServiceName; the
        // test reads its binpath file and expects the folder to be gone after removal.
        var sc = Path.Combine(Environment.GetEnvironmentVariable("SC_STATE_DIR")!, ServiceHost.ServiceName.ToLowerInvariant());
        var svcLog = Path.Combine(ConfigStore.Dir, "service.log");
        // Length of service.log before the test, so Added returns only text written during this
        // run.
        long from = File.Exists(svcLog) ? new FileInfo(svcLog).Length : 0;
        string Added()
        {
            if (!File.Exists(svcLog)) return "";                              // 새 PC: 서비스가 첫 줄을 쓰기 전
            // FileShare.ReadWrite lets the log be read while the service still has it open for
            // writing.
            using var fs = new FileStream(svcLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) { Position = from };
            return new StreamReader(fs).ReadToEnd();
        }
        // Reads the per-user Run value ParkingCaptureTray; it is null when the key or value is
        // absent, which is what removal must leave.
        object? RunEntry() { using var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"); return k?.GetValue("ParkingCaptureTray"); }
        // Frame before the upload; the final check accepts any new JPEG when this is null.
        var before = DeviceJobsTests.Await(() => Api.GetLatestFrameAsync(key));
        Ui(async () =>
        {
            using var f = await OpenMain(new CameraConfig { CameraId = 1003, Name = "1층 번호판", ApiKey = key, OperateHere = true, FtpEnabled = true, FtpPassword = "ftp-1003-pw" });
            // The answer callback fills this dialog with the free port and confirms it; the port
            // must then be in config.json, because the service reads its settings from there.
            Click(f, "btnFtp_Click");                                            // 포트는 FTP 설정 창에서 → config.json(서비스가 읽는다)
            Assert.Equal(port, ConfigStore.Load().FtpPort);
            // Waits up to 40 s for the status label to show the given state text.
            Task State(string s) => Until(() => Text(f, "lblSvc") == "│ 서비스: " + s, s, 40);
            await State("미설치");
            Click(f, "btnSvcInstall_Click");
            await State("⚪ 중지됨");
            // binpath must end with --service, the argument that starts the program as a service.
            Assert.EndsWith("--service", File.ReadAllText(Path.Combine(sc, "binpath")));
            // Installing also registers the tray for auto-start, run through mono with --tray.
            Assert.Equal($"mono \"{TrayLauncher.ExePath}\" --tray", RunEntry());
            Click(f, "btnSvcStart_Click");
            await State("🟢 실행중");
            // Service start is confirmed from the service's own log line for its FTP server on the
            // chosen port.
            await Until(() => Added().Contains($"[FTP] 서버 :{port}"), "서비스 FTP 서버", 30);

            // A wrong password must be refused, and FtpWebRequest surfaces that refusal as
            // WebException.
            await Task.Run(() => Assert.Throws<WebException>(() => FtpPut(port, "1003", "wrong", "bad.jpg", new byte[] { 1 })));
            var shot = $"shot_{DateTime.UtcNow.Ticks}.jpg";
            using (var m = new Cv.Mat(198, 352, Cv.MatType.CV_8UC3, new Cv.Scalar(0, 0, 220))) await Task.Run(() => FtpPut(port, "1003", "ftp-1003-pw", shot, m.ToBytes(".jpg")));
            // The service logs the camera by its configured name, so both the receive line and the
            // send line use the name given in the config.
            await Until(() => Added().Contains("[FTP] 수신 1층 번호판 ← " + shot) && Added().Contains("[1층 번호판] 사진 전송 완료"), "서비스 FTP 수신", 30);
            var after = await Api.GetLatestFrameAsync(key);
            // The list pattern checks the JPEG start bytes 0xFF 0xD8; the frame must also differ
            // from the earlier one when there was one.
            Assert.True(after is [0xFF, 0xD8, ..] && (before == null || !after.SequenceEqual(before)), "서버에 새 JPEG 프레임 없음");

            Click(f, "btnSvcStop_Click");
            await State("⚪ 중지됨");
            // After stop, the service log must contain its shutdown line.
            Assert.Contains("[서비스] 종료", Added());
            Click(f, "btnSvcRemove_Click");
            await State("미설치");
            // Removal must delete the service's state folder and the Run entry.
            Assert.False(Directory.Exists(sc));
            Assert.Null(RunEntry());
        }, d =>
        {
            // The callback is called every 100 ms for each open modal form; only the FTP settings
            // dialog is handled here.
            if (d is not FtpSettingsForm ftp) return;
            Get<NumericUpDown>(ftp, "numPort").Value = port;
            Get<Button>(ftp, "btnOk").PerformClick();
        });
    }

    [Fact]
    public void UpdateCheck_DeltaStaged_FullDownloadChecksum()
    {
        // Update folder served by the second server: VERSION 99.0.0, one file identical to the
        // installed copy, and one new file in a subfolder.
        var upd = TempDir();
        // Fixed staging folder under the temp path; finally removes it so the next run starts
        // empty.
        var stage = Path.Combine(Path.GetTempPath(), "ParkingCaptureUpdate");
        File.WriteAllText(Path.Combine(upd, "VERSION"), "99.0.0");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "OpenCvSharp.dll"), Path.Combine(upd, "OpenCvSharp.dll"));   // 같은 파일: 받지 않아야 함
        Directory.CreateDirectory(Path.Combine(upd, "plugins"));
        File.WriteAllText(Path.Combine(upd, "plugins", "new.txt"), "v99");
        // Offset into STUB_LOG so only entries written after this point are read.
        var mark = StubLogLength();
        var (server, url) = StartServer(upd);
        try
        {
            Ui(async () =>
            {
                using var f = await OpenMain();
                // Points only this form's update URL at the second server; login already used the
                // main one.
                Cfg(f).ServerBaseUrl = url;
                Click(f, "btnUpdate_Click");
                // Waits up to 60 s for the log line showing the apply batch was started.
                await Until(() => Text(f, "txtLog").Contains("적용 배치 실행"), "업데이트 적용", 60);
                Assert.Contains("새 버전 v99.0.0 발견", Text(f, "txtLog"));
                var staged = Directory.GetFiles(Path.Combine(stage, "staging"), "*", SearchOption.AllDirectories);
                // Assert.Single fails if the unchanged OpenCvSharp.dll was downloaded too, so only
                // the new plugin file may be staged.
                Assert.Equal("v99", File.ReadAllText(Assert.Single(staged)));           // 델타: 바뀐 파일만
                Assert.EndsWith(Path.Combine("plugins", "new.txt"), staged[0]);

                // FetchAsync and DownloadAsync are non-public statics on UpdateChecker, reached
                // through Static and cast to their task types.
                var info = await (Task<AppVersionDto?>)Static("FetchAsync", url);   // 전체 받기 + 체크섬
                var zip = await (Task<string>)Static("DownloadAsync", url, info);
                // The downloaded zip must have exactly the size the server reports.
                Assert.Equal(info!.Size, new FileInfo(zip).Length);
                // After Sha256 is overwritten, the download must throw with the checksum-mismatch
                // message.
                info.Sha256 = new string('0', 64);
                var bad = await Assert.ThrowsAsync<Exception>(() => (Task<string>)Static("DownloadAsync", url, info));
                Assert.Contains("체크섬 불일치", bad.Message);
                await Until(() => StubLogSince(mark).Contains("----- end -----"), "교체 배치 기록", 10);   // 대역 프로세스는 따로 돈다
            }, d => { if (d.Text == "업데이트") d.DialogResult = DialogResult.Yes; });
            // Read after Ui returns, from the mark taken before the test.
            var log = StubLogSince(mark);                                               // 교체 배치는 cmd.exe 대역이 받아 기록만
            Assert.Contains("apply_update.bat", log);
            // The staging folder's contents must be copied recursively over the install by this
            // exact xcopy line.
            Assert.Contains($"xcopy /E /Y /I \"{Path.Combine(stage, "staging")}\\*\"", log);
        }
        finally
        {
            // Kill runs whether or not the test passed, so the second server never outlives the
            // test.
            server.Kill();
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
        }
    }

    // ---------------------------------------------------------------- 공용 도구
    const BindingFlags Bf = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
    static readonly string[] Kept = { "config.json", "departures.json", "gui_capturing.flag" };   // ConfigStore.Dir에서 되돌릴 것
    /// <summary>
    /// A new client on each use, bound to the server address from TestEnv.
    /// </summary>
    static ServerClient Api => new(TestEnv.ServerUrl);
    /// <summary>
    /// This PC's IPv4, used to check camera assignments and to clear them on Dispose.
    /// </summary>
    static readonly string Ip = NetUtil.LocalIPv4();
    /// <summary>
    /// Built with each test instance before its body runs, since xunit creates a new instance per
    /// test; null means the file did not exist and Dispose deletes it.
    /// </summary>
    readonly Dictionary<string, byte[]?> _before = Kept.ToDictionary(n => n, n => File.Exists(Path.Combine(ConfigStore.Dir, n)) ? File.ReadAllBytes(Path.Combine(ConfigStore.Dir, n)) : null);
    readonly List<string> _temps = new();

    /// <summary>
    /// Undoes a test's side effects. It kills trays this process started, clears this IP's
    /// assignment by sending an empty camera list, restores or deletes the kept files, and removes
    /// temp folders. Each step swallows its own errors so the rest still run.
    /// </summary>
    public void Dispose()
    {
        foreach (var pid in OwnTrays()) try { Process.GetProcessById(pid).Kill(); } catch { }
        try { Sync(async () => await Api.SetCaptureAssignmentAsync(await Api.LoginUserAsync(TestEnv.Email, TestEnv.Password), Ip, new long[0])); } catch { }
        foreach (var kv in _before)
            if (kv.Value != null) File.WriteAllBytes(Path.Combine(ConfigStore.Dir, kv.Key), kv.Value); else File.Delete(Path.Combine(ConfigStore.Dir, kv.Key));
        foreach (var d in _temps) try { Directory.Delete(d, true); } catch { }
    }

    /// <summary>전용 STA 스레드에서 body를 WinForms 메시지 루프로 돌린다. 모달 창은 100ms마다 answer에 넘기고(시간이 다 되면 취소),
    /// 떠오른 모달 창 제목을 처음 본 순서로 돌려준다.</summary>
    static List<string> Ui(Func<Task> body, Action<Form>? answer = null, int sec = 120)
    {
        var seen = new List<string>();
        // The first error wins through ??=, whether it comes from the body, a thread exception, or
        // the answer callback; it is rethrown on the calling thread with its original stack.
        ExceptionDispatchInfo? err = null;
        var th = new Thread(() =>
        {
            // Mono의 WindowsFormsSynchronizationContext는 정적 컨트롤(처음 쓴 스레드 것, 테스트 호스트에선 xunit 스레드)로 Post한다:
            // 앱에서처럼 이 UI 스레드의 컨트롤로 바꿔 두고 끝나면 되돌린다.
            var ic = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static);
            var (old, mine) = (ic?.GetValue(null), new Control());
            mine.CreateControl();
            ic?.SetValue(null, mine);
            // Installed after the control swap so awaits in the body resume on this thread's
            // message loop.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // Unhandled exceptions in UI handlers come here instead of showing a dialog, and they
            // end the wait loop.
            ThreadExceptionEventHandler onErr = (_, e) => err ??= ExceptionDispatchInfo.Capture(e.Exception);
            Application.ThreadException += onErr;
            // One deadline is shared by the pump loop and the timer; past it the timer cancels
            // open modal forms so a blocking ShowDialog returns.
            var end = DateTime.UtcNow.AddSeconds(sec);
            using var timer = new WinTimer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                // ToList copies the forms first, because answering a modal may close it and change
                // OpenForms.
                foreach (var d in Application.OpenForms.Cast<Form>().Where(x => x.Modal).ToList())
                {
                    if (!seen.Contains(d.Text)) seen.Add(d.Text);
                    // Once timed out or failed, every modal form is cancelled instead of answered
                    // so the body can unwind.
                    try { if (DateTime.UtcNow > end || err != null) d.DialogResult = DialogResult.Cancel; else answer?.Invoke(d); }
                    catch (Exception e) { err ??= ExceptionDispatchInfo.Capture(e); }
                }
            };
            timer.Start();
            try
            {
                // body runs synchronously up to its first await; the rest continues through posted
                // messages that DoEvents dispatches.
                var t = body();
                // Pumps messages every 10 ms until the task finishes, an error is recorded, or the
                // deadline passes.
                while (!t.IsCompleted && err == null && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(10); }
                // GetResult rethrows a faulted body's exception, which the catch below records.
                if (err == null) { if (!t.IsCompleted) throw new TimeoutException("UI 작업 시간 초과"); t.GetAwaiter().GetResult(); }
            }
            catch (Exception e) { err ??= ExceptionDispatchInfo.Capture(e); }
            finally { Application.ThreadException -= onErr; ic?.SetValue(null, old); mine.Dispose(); }
        });
        th.SetApartmentState(ApartmentState.STA);
        th.IsBackground = true;                                                   // 멈춘 UI 스레드가 테스트 실행을 붙잡지 않게
        th.Start();
        // The join allows 30 s beyond the UI deadline for cleanup; a thread still alive after that
        // is reported as a hung window.
        if (!th.Join(TimeSpan.FromSeconds(sec + 30))) throw new TimeoutException("UI 스레드가 응답하지 않음(창 멈춤)");
        // Throw keeps the recorded exception's original stack trace.
        err?.Throw();
        return seen;
    }

    /// <summary>xunit 스레드의 동기화 문맥을 피해 기다린다(그대로 .Result 하면 교착).</summary>
    static void Sync(Func<Task> f) => Task.Run(f).GetAwaiter().GetResult();

    /// <summary>
    /// Checks ok before the deadline on every pass, 50 ms apart, so a condition that is already
    /// true returns without delay.
    /// </summary>
    static async Task Until(Func<bool> ok, string what, int sec = 30)
    {
        for (var end = DateTime.UtcNow.AddSeconds(sec); !ok(); await Task.Delay(50))
            if (DateTime.UtcNow > end) throw new TimeoutException("기다리다 시간 초과: " + what);
    }

    /// <summary>
    /// Bf reaches instance, static, public and non-public members, so private fields of forms can
    /// be read; a wrong name throws MissingFieldException with that name.
    /// </summary>
    static T Get<T>(object o, string name) => (T)(o.GetType().GetField(name, Bf) ?? throw new MissingFieldException(name)).GetValue(o)!;
    static object? Run(object o, string name, params object?[] a) => o.GetType().GetMethod(name, Bf)!.Invoke(o, a);
    static object Static(string name, params object?[] a) => typeof(UpdateChecker).GetMethod(name, Bf)!.Invoke(null, a)!;
    /// <summary>
    /// Calls an event handler by name with a null sender and empty args, as if the control had
    /// raised it.
    /// </summary>
    static void Click(object o, string handler) => Run(o, handler, null, EventArgs.Empty);
    static Task Call(object o, string name) => (Task)Run(o, name)!;
    /// <summary>
    /// Invokes the timer's protected OnTick so its Tick handlers run at once instead of after the
    /// interval.
    /// </summary>
    static void Tick(WinTimer t) => Run(t, "OnTick", EventArgs.Empty);
    static string Text(Form f, string control) => Get<Control>(f, control).Text;
    /// <summary>
    /// Splits txtLog on newlines and counts the lines that contain s.
    /// </summary>
    static int Count(Form f, string s) => Text(f, "txtLog").Split('\n').Count(l => l.Contains(s));
    static AppConfig Cfg(MainForm f) => Get<AppConfig>(f, "_cfg");
    static ListView List(MainForm f) => Get<ListView>(f, "lvCameras");

    /// <summary>
    /// A video path makes the camera run here with RTSP enabled at that path; without one the
    /// camera is listed but not operated here.
    /// </summary>
    static CameraConfig Cam(long id, string video = "") =>
        new() { CameraId = id, Name = $"cam{id}", ApiKey = $"cam-{id}-key", OperateHere = video != "", RtspUrl = video, RtspEnabled = video != "" };

    static MainForm NewMain() { var f = new MainForm(); _ = f.Handle; _ = List(f).Handle; return f; }   // 핸들: 로그·미리보기가 UI 스레드로, 목록 선택이 된다

    /// <summary>
    /// Logs in for a real token and saves the config with the given cameras before building the
    /// form, so the form starts from that config.
    /// </summary>
    static async Task<MainForm> OpenMain(params CameraConfig[] cams)
    {
        var cfg = new AppConfig { UserEmail = TestEnv.Email, UserToken = await Api.LoginUserAsync(TestEnv.Email, TestEnv.Password) };
        cfg.Cameras.AddRange(cams);
        ConfigStore.Save(cfg);
        return NewMain();
    }

    static byte[] Png(int w, int h)
    {
        // Blank w x h bitmap encoded as PNG; only its size matters to the tests.
        using var b = new System.Drawing.Bitmap(w, h);
        using var ms = new MemoryStream();
        b.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return ms.ToArray();
    }

    /// <summary>
    /// A GUID in each name keeps tests from sharing a folder, and _temps lets Dispose remove them
    /// all.
    /// </summary>
    string TempDir() { var d = Path.Combine(Path.GetTempPath(), "wj-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); _temps.Add(d); return d; }

    /// <summary>176x144 단색 MJPG 영상(FFmpeg 인코더).</summary>
    static void MakeVideo(string path)
    {
        // Ten identical frames at 5 fps make a two-second 176x144 clip.
        using var w = new Cv.VideoWriter(path, Cv.FourCC.FromString("MJPG"), 5, new Cv.Size(176, 144));
        // Fails early when the writer cannot be opened for this codec.
        Assert.True(w.IsOpened());
        using var m = new Cv.Mat(144, 176, Cv.MatType.CV_8UC3, new Cv.Scalar(40, 120, 220));
        for (int i = 0; i < 10; i++) w.Write(m);
    }

    /// <summary>서버가 돌려준 JPEG이 그 영상의 프레임(176x144)인지 — SOF 머리에서 크기를 읽는다(디코더 없이).</summary>
    static void AssertVideoFrame(byte[] jpg)
    {
        // Starts after the 2-byte start marker and hops one segment at a time. Each hop skips the
        // 2-byte marker plus the big-endian length in the next two bytes, and that length counts
        // itself. For example, a segment with length 0x0010 moves i by 18.
        int i = 2;
        while (i + 9 < jpg.Length && !(jpg[i] == 0xFF && jpg[i + 1] is 0xC0 or 0xC2)) i += 2 + (jpg[i + 2] << 8 | jpg[i + 3]);
        // The i + 9 bound keeps the later reads of height and width inside the array.
        Assert.True(i + 9 < jpg.Length, "JPEG SOF 없음");
        // From the marker at i, bytes 5-6 hold height and 7-8 hold width, so the tuple is (width,
        // height) compared with (176, 144).
        Assert.Equal((176, 144), (jpg[i + 7] << 8 | jpg[i + 8], jpg[i + 5] << 8 | jpg[i + 6]));
    }

    /// <summary>카메라처럼 내장 FTP 서버에 파일 하나를 올린다.</summary>
    static void FtpPut(int port, string user, string pass, string file, byte[] data)
    {
        // The file name is the URL path, so the file lands in the FTP account's home directory.
        var req = (FtpWebRequest)WebRequest.Create($"ftp://127.0.0.1:{port}/{file}");
        req.Method = WebRequestMethods.Ftp.UploadFile;
        req.Credentials = new NetworkCredential(user, pass);
        // A 15 s timeout makes a server that never answers fail the test instead of hanging it.
        req.Timeout = 15_000;
        using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
        // GetResponse completes the upload; a refused login surfaces here or at GetRequestStream
        // as WebException.
        using (req.GetResponse()) { }
    }

    static string? StubLog => Environment.GetEnvironmentVariable("STUB_LOG");
    /// <summary>
    /// Zero when the log does not exist yet, so StubLogSince reads from the start once it appears.
    /// </summary>
    static long StubLogLength() => File.Exists(StubLog) ? new FileInfo(StubLog).Length : 0;
    static string StubLogSince(long mark)
    {
        if (!File.Exists(StubLog)) return "";
        using var s = File.OpenRead(StubLog!);
        s.Position = mark;
        return new StreamReader(s).ReadToEnd();
    }

    /// <summary>업데이트 폴더를 내보내는 두 번째 서버 스탠드인(빈 포트).</summary>
    static (Process, string) StartServer(string updDir)
    {
        // FreePort picks the port; the URL is returned so the caller can point the config at it.
        var url = $"http://127.0.0.1:{DeviceJobsTests.FreePort()}";
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "ParkingCapture.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        var dll = Path.Combine(root, "stubs/server/bin/Debug/net10.0/server.dll");
        // exec replaces the bash process with dotnet, so Kill on this Process stops the server
        // itself; its output is discarded.
        var p = Process.Start(new ProcessStartInfo("bash", $"-c 'exec dotnet \"{dll}\" --urls {url} --update-dir \"{updDir}\" >/dev/null 2>&1'") { UseShellExecute = false })!;
        using var http = new System.Net.Http.HttpClient();
        // Up to 120 tries 250 ms apart, about 30 s, until the app-version endpoint answers with
        // success.
        for (int i = 0; i < 120; i++)
        {
            // Task.Run keeps .Result off the caller's synchronization context; connection errors
            // while the server is starting are ignored.
            try { if (Task.Run(() => http.GetAsync(url + "/api/ingest/app-version")).Result.IsSuccessStatusCode) return (p, url); } catch { }
            Thread.Sleep(250);
        }
        p.Kill();
        throw new TimeoutException("두 번째 서버가 뜨지 않음");
    }

    /// <summary>이 테스트 프로세스가 띄운 트레이(로그인 뒤 TrayLauncher.Launch) 프로세스 번호.</summary>
    static IEnumerable<int> OwnTrays()
    {
        // Scans /proc for processes whose parent is this test process and whose command line
        // contains --tray.
        var me = Process.GetCurrentProcess().Id.ToString();
        foreach (var d in Directory.GetDirectories("/proc"))
        {
            string stat, cmd;
            try { stat = File.ReadAllText(d + "/stat"); cmd = File.ReadAllText(d + "/cmdline"); } catch { continue; }
            // In /proc/<pid>/stat the command name is in parentheses and may contain spaces, so
            // parsing starts after the last ')'; there the fields are state then parent PID, hence
            // index 1.
            if (stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1] == me && cmd.Contains("--tray")) yield return int.Parse(Path.GetFileName(d));
        }
    }
}
