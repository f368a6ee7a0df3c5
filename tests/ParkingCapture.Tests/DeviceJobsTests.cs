/*
 * Tests device-side jobs. These are MQTT remote commands, gate relay output, single-instance tray
 * mode, the lpr-test command, the polygon editor's detect button and the FTP settings window. The
 * tray and lpr-test tests launch the built program under mono as a child process. The others
 * create WinForms forms in-process and reach into Mono WinForms internals by reflection. The
 * shared helpers are used by the other test classes too: Await, Until, FreePort and the Pic BMP
 * painter.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using WF = System.Windows.Forms;

namespace ParkingCapture.Tests;

// 장치 쪽 작업: MQTT 원격 명령, 게이트 출력, 트레이 단일 실행, lpr-test, 편집기 검출, FTP 설정. 그림은 BMP로 직접 쓴다.
public class DeviceJobsTests
{
    static readonly string Url = TestEnv.ServerUrl;
    /// <summary>
    /// Test output folder. ParkingCapture.exe and charset.txt are read from here.
    /// </summary>
    static readonly string Dir = AppContext.BaseDirectory;

    // 프로그램의 async 코드는 ConfigureAwait 없이 await 한다 — 폼이 남긴 WinForms 컨텍스트를 피해 풀에서 기다린다
    internal static T Await<T>(Func<Task<T>> f) => Task.Run(f).GetAwaiter().GetResult();

    /// <summary>
    /// Checks ok every 100 ms, or every 20 ms with pump, for up to sec seconds. A final check after
    /// the deadline still counts a condition met at the last moment. With pump, DoEvents runs first
    /// so form timers and UI-posted continuations can advance on this thread.
    /// </summary>
    internal static bool Until(Func<bool> ok, double sec, bool pump = false)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < sec) { if (pump) WF.Application.DoEvents(); if (ok()) return true; Thread.Sleep(pump ? 20 : 100); }
        return ok();
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose a free loopback port. It is released at once for the
    /// caller to bind.
    /// </summary>
    internal static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    /// <summary>
    /// Stdin and stdout are redirected so tests can close input and read output decoded as UTF-8.
    /// </summary>
    static Process Mono(string args) => Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(Dir, "ParkingCapture.exe")}\" {args}")
    {
        UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Dir,
        StandardOutputEncoding = Encoding.UTF8,
    })!;

    // 앱의 UI 스레드처럼 async 이어받기가 이 스레드로 돌아오게 한다. Mono의 WindowsFormsSynchronizationContext는 정적
    // invoke_control(처음 쓴 스레드의 것 — 테스트 호스트에선 다른 테스트의 끝난 스레드일 수 있음)로 Post 하므로 잠시 바꿔 둔다.
    static void OnUiThreadContext(Action body)
    {
        // If the field is not found, ic is null and only the synchronization context is swapped.
        var ic = typeof(WF.WindowsFormsSynchronizationContext).GetField("invoke_control", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        var (old, prev, mine) = (ic?.GetValue(null), SynchronizationContext.Current, new WF.Control());
        // Creating the handle here ties the control, and so every Post through it, to the current
        // thread.
        mine.CreateControl();
        ic?.SetValue(null, mine);
        SynchronizationContext.SetSynchronizationContext(new WF.WindowsFormsSynchronizationContext());
        try { body(); }
        finally { SynchronizationContext.SetSynchronizationContext(prev); ic?.SetValue(null, old); mine.Dispose(); }
    }

    /// <summary>
    /// Searches all nested controls. Single throws unless exactly one control has that name.
    /// </summary>
    static T Find<T>(WF.Control form, string name) where T : WF.Control => (T)form.Controls.Find(name, true).Single();

    // 모달 창(메시지 상자)을 닫고 "제목: 내용"을 모은다 (Mono MessageBoxForm의 내용은 msgbox_text 필드)
    static WF.Timer CloseModals(List<string> seen)
    {
        var t = new WF.Timer { Interval = 100 };
        t.Tick += (_, _) =>
        {
            foreach (var f in WF.Application.OpenForms.Cast<WF.Form>().Where(f => f.Modal).ToList())
            {
                var text = f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(f);
                seen.Add(f.Text + ": " + text);
                f.DialogResult = WF.DialogResult.OK;
            }
        };
        t.Start();
        return t;
    }

    // ---- 그림: 24비트 BMP (tests/models/make_models.py 머리말의 규칙: 어두운 바탕, 빨간 차, 흰 번호판)
    internal sealed class Pic(int w, int h)
    {
        readonly byte[] _bgr = Enumerable.Repeat((byte)30, w * h * 3).ToArray();

        /// <summary>
        /// There is no clipping. A rectangle past the right edge spills into the next row, and one
        /// past the buffer throws.
        /// </summary>
        public Pic Box(int x, int y, int bw, int bh, byte b, byte g, byte r)
        {
            for (int yy = y; yy < y + bh; yy++)
                for (int xx = x; xx < x + bw; xx++) { int i = (yy * w + xx) * 3; _bgr[i] = b; _bgr[i + 1] = g; _bgr[i + 2] = r; }
            return this;
        }

        /// <summary>
        /// BGR (0, 0, 220), which is red.
        /// </summary>
        public Pic Car(int x, int y, int bw, int bh) => Box(x, y, bw, bh, 0, 0, 220);

        /// <summary>
        /// The white plate is (2n+1)·u wide and 9u tall; for 7 characters at u=8 that is 120×72,
        /// the plate.bmp size at 360. Each character becomes its 1-based index in charset.txt,
        /// drawn as 7 bits with the top band as the high bit in column 1+2i. For example, index 4
        /// gives 5 = 0000101, so bands 4 and 6 are black. A character missing from the charset
        /// gives 0 and an all-white column.
        /// </summary>
        public Pic Plate(int x, int y, string text, int u = 8)
        {
            var cs = File.ReadAllText(Path.Combine(Dir, "charset.txt")).Trim();
            Box(x, y, (2 * text.Length + 1) * u, 9 * u, 255, 255, 255);
            for (int i = 0; i < text.Length; i++)
                for (int band = 0; band < 7; band++)
                    if (((cs.IndexOf(text[i]) + 1) >> (6 - band) & 1) == 1) Box(x + (1 + 2 * i) * u, y + (1 + band) * u, u, u, 0, 0, 0);
            return this;
        }

        /// <summary>
        /// Writes a 54-byte header (14-byte file header plus 40-byte info header) for 24-bit BMP.
        /// BinaryWriter is little-endian, as BMP requires. Rows are padded to a multiple of 4
        /// bytes, e.g. w=5 gives 15 → 16. The height is positive, so rows are stored bottom-up,
        /// which is why the loop starts at h−1.
        /// </summary>
        public byte[] Bmp()
        {
            int row = (w * 3 + 3) / 4 * 4;
            using var ms = new MemoryStream();
            var o = new BinaryWriter(ms);
            o.Write((byte)'B'); o.Write((byte)'M'); o.Write(54 + row * h); o.Write(0); o.Write(54);
            o.Write(40); o.Write(w); o.Write(h); o.Write((short)1); o.Write((short)24); o.Write(0); o.Write(row * h); o.Write(2835); o.Write(2835); o.Write(0); o.Write(0);
            for (int y = h - 1; y >= 0; y--) { o.Write(_bgr, y * w * 3, w * 3); o.Write(new byte[row - w * 3]); }
            return ms.ToArray();
        }
    }

    // ================================================================ MQTT 원격 명령
    [Fact]
    public void Mqtt_ControlAndPhotoRequests_PlainAndEncrypted_AreHandledByScheduler()
    {
        const string key = "cam-1002-key";
        var server = new ServerClient(Url);
        var creds = Await(() => server.GetMqttCredentialsAsync(key));
        var e2e = MqttCrypto.ParseKey(creds.E2eKey);
        Assert.NotNull(e2e);
        // 서버에 실제 입차 세션을 만들고, 이 PC에 그 입·출차 사진을 보관해 둔다
        long sid = Await(() => server.PostGateAsync(key, "77무" + (1000 + DateTime.UtcNow.Ticks % 9000), "in", DateTime.UtcNow)).SessionId;
        PhotoStore.Save(sid, "entry", new Pic(8, 8).Bmp());
        PhotoStore.Save(sid, "exit", new Pic(8, 8).Bmp());

        var cam = new CameraConfig { CameraId = 1002, Name = "정문 입출구", ApiKey = key };
        var log = new ConcurrentQueue<string>();
        var status = new ConcurrentQueue<bool>();
        // The last callback receives each ingest on/off change and feeds status.
        var sched = new CaptureScheduler(new AppConfig { ServerBaseUrl = Url, Cameras = { cam } }, log.Enqueue, (_, _) => { }, (_, on) => status.Enqueue(on));
        void Pub(string kind, string payload)
        {
            // Double quotes in the payload are escaped so they reach the broker unchanged.
            // Messages go at QoS 1.
            using var p = Process.Start(new ProcessStartInfo("mosquitto_pub",
                $"-h {creds.Host} -p {creds.Port} -u {creds.User} -P {creds.Password} -q 1 -t parking/cmd/cam/1002/{kind} -m \"{payload.Replace("\"", "\\\"")}\"")
                { UseShellExecute = false })!;
            Assert.True(p.WaitForExit(10_000) && p.ExitCode == 0, "mosquitto_pub failed");
        }
        int Sent() => log.Count(l => l.Contains("[정문 입출구] 요청하신 차량 사진 전송"));

        sched.Start();
        try
        {
            // Publishing waits for the subscription, because MQTT drops a non-retained message
            // when no one is subscribed.
            Assert.True(Until(() => log.Any(l => l.Contains("명령 구독")), 20), "no MQTT subscription: " + string.Join(" | ", log));

            Pub("control", "{\"control\":\"pause\"}");                                   // 평문
            // cam is the same instance handed to the scheduler, so its IngestEnabled reflects the
            // applied command.
            Assert.True(Until(() => !cam.IngestEnabled && status.Contains(false), 10), "plain pause not applied");
            Pub("control", MqttCrypto.Encrypt(e2e, "{\"control\":\"run\"}"));             // E1: 암호문
            Assert.True(Until(() => cam.IngestEnabled && status.Contains(true), 10), "encrypted run not applied");

            Pub("photo", $"{{\"which\":\"entry\",\"session_id\":{sid}}}");
            // Each handled photo request adds exactly one log line, so the count goes 1 then 2.
            Assert.True(Until(() => Sent() == 1, 15), "plain photo request: " + string.Join(" | ", log));
            Pub("photo", MqttCrypto.Encrypt(e2e, $"{{\"which\":\"exit\",\"session_id\":{sid}}}"));
            Assert.True(Until(() => Sent() == 2, 15), "encrypted photo request: " + string.Join(" | ", log));
            Assert.DoesNotContain(log, l => l.Contains("서버 신호 처리 오류"));
        }
        finally { Task.Run(sched.StopAsync).Wait(30_000); }
    }

    // ================================================================ 게이트 출력 (설정 창 + 허용/거부 시험)
    [Fact]
    public void Gate_SettingsFormTests_Tcp_ThenHttpAndDryRun()
    {
        // Formats bytes as "A0 01 00 A1", the spelling used by the channel commands below.
        static string Hex(byte[] b) => BitConverter.ToString(b).Replace('-', ' ');
        var got = new ConcurrentQueue<string>();
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        // Each command is expected on its own connection. It is read until the client closes and
        // recorded as hex. tcp.Stop makes Accept throw, which ends the loop.
        _ = Task.Run(() =>
        {
            try
            {
                while (true)
                {
                    using var c = tcp.AcceptTcpClient();
                    using var ms = new MemoryStream();
                    c.GetStream().CopyTo(ms);
                    got.Enqueue(Hex(ms.ToArray()));
                }
            }
            catch { /* 종료 */ }
        });
        // Enabled is false on purpose: the test buttons send even when output is switched off.
        var cfg = new AppConfig
        {
            GateOutput = new GateOutputConfig
            {
                Enabled = false, Transport = "tcp", Host = "127.0.0.1", TcpPort = ((IPEndPoint)tcp.LocalEndpoint).Port, BarrierPulseMs = 50, AlarmMs = 50,
                Barrier = { Enabled = true, On = "A0 01 01 A2", Off = "A0 01 00 A1" },
                Horn = { Enabled = true, On = "A0 02 01 A3", Off = "A0 02 00 A2" },
                Beacon = { Enabled = true, On = "A0 03 01 A4", Off = "A0 03 00 A3" },
            },
        };
        try
        {
            using var form = new GateControlSettingsForm(cfg);
            form.Show();
            var boxes = new List<string>();
            using var closer = CloseModals(boxes);   // 시험 결과 창

            // 거부: 차단기 OFF 유지 + 경적·경광등 펄스 (사용 체크가 꺼져 있어도 시험은 보낸다)
            Find<WF.Button>(form, "btnTestDeny").PerformClick();
            Assert.True(Until(() => got.Count >= 5, 5), "deny sent: " + string.Join(", ", got));
            // Sorting allows the horn and beacon sends to interleave. Only the barrier OFF command
            // must come first (274).
            Assert.Equal(new[] { "A0 01 00 A1", "A0 02 00 A2", "A0 02 01 A3", "A0 03 00 A3", "A0 03 01 A4" }, got.OrderBy(s => s));
            Assert.Equal("A0 01 00 A1", got.First());
            while (got.TryDequeue(out _)) { }
            // 허용: 차단기 ON → OFF 펄스만
            Find<WF.Button>(form, "btnTestAllow").PerformClick();
            Assert.True(Until(() => got.Count >= 2, 5));
            // The wait lets any extra send arrive before the exact comparison of the two commands.
            Thread.Sleep(200);
            Assert.Equal(new[] { "A0 01 01 A2", "A0 01 00 A1" }, got);
            Assert.Equal(2, boxes.Count(b => b.StartsWith("게이트 출력 테스트: ")));

            // 저장: 바꾼 전송 방식과 그대로 둔 채널 명령
            Find<WF.ComboBox>(form, "cboTransport").SelectedIndex = 3;   // HTTP 스마트릴레이
            Find<WF.Button>(form, "btnOk").PerformClick();
            Assert.Equal("http", cfg.GateOutput.Transport);
            Assert.Equal("A0 03 01 A4", cfg.GateOutput.Beacon.On);
        }
        finally { tcp.Stop(); }

        // HTTP: 채널 명령 = 호출 URL
        int port = FreePort();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var urls = new ConcurrentQueue<string>();
        _ = Task.Run(() =>
        {
            // Records each request path and answers with an empty response.
            try { while (true) { var ctx = http.GetContext(); urls.Enqueue(ctx.Request.RawUrl); ctx.Response.Close(); } }
            catch { /* 종료 */ }
        });
        var logs = new List<string>();
        using (var gate = GateOutput.Create(new GateOutputConfig
               {
                   Enabled = true, Transport = "http", BarrierPulseMs = 50,
                   Barrier = { Enabled = true, On = $"http://127.0.0.1:{port}/relay/1/on", Off = $"http://127.0.0.1:{port}/relay/1/off" },
               }, logs.Add))
        {
            // The barrier pulse calls the ON URL and then the OFF URL after BarrierPulseMs.
            gate.AllowEntry();
            Assert.True(Until(() => urls.Count >= 2, 10), "http: " + string.Join(", ", logs));
        }
        Assert.Equal(new[] { "/relay/1/on", "/relay/1/off" }, urls);

        // 드라이런: 보낼 명령을 로그로만
        var dry = new List<string>();
        // Transport "null" writes each command to the log with a dry-run prefix instead of sending
        // it.
        using (var gate = GateOutput.Create(new GateOutputConfig { Enabled = true, Transport = "null", Barrier = { Enabled = true, Off = "A0 01 00 A1" } }, dry.Add))
            gate.DenyEntry();
        Assert.Equal(new[] { "[게이트출력:드라이런] A0 01 00 A1" }, dry);
    }

    // ================================================================ --tray 단일 실행
    [Fact]
    public void Tray_OnlyOneInstanceAcrossProcesses()
    {
        // Both processes start almost together. One must exit with code 0 and the other must still
        // be running 3 s later.
        using var a = Mono("--tray");
        using var b = Mono("--tray");
        try
        {
            Assert.True(Until(() => a.HasExited || b.HasExited, 30), "neither tray exited");
            Thread.Sleep(3000);
            var (gone, kept) = a.HasExited ? (a, b) : (b, a);
            Assert.Equal(0, gone.ExitCode);
            Assert.False(kept.HasExited, "the first tray must keep running");
        }
        finally
        {
            // Kills any survivor so no tray process outlives the test.
            foreach (var p in new[] { a, b }) if (!p.HasExited) { p.Kill(); p.WaitForExit(5000); }
        }
    }

    // ================================================================ lpr-test
    static string RunLprTest(string args, bool closeStdin = true)
    {
        // Closing stdin lets any "press Enter" wait end. Reading stdout asynchronously before
        // WaitForExit keeps the child from blocking on a full pipe. After 60 s the child is
        // killed.
        using var p = Mono("lpr-test " + args);
        if (closeStdin) p.StandardInput.Close();
        var outp = p.StandardOutput.ReadToEndAsync();
        bool done = p.WaitForExit(60_000);
        if (!done) p.Kill();
        Assert.True(done, "lpr-test did not end: " + args);
        return outp.Result;
    }

    [Fact]
    public void LprTest_ReadsDrawnPlate_Image_OcrAndVoteModes()
    {
        var tmp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "lprtest-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            // The plate sits inside the car box so it can be read from the full image. plate.bmp
            // holds only a plate, for the ocr mode.
            File.WriteAllBytes(Path.Combine(tmp, "car.bmp"), new Pic(800, 600).Car(200, 200, 400, 260).Plate(340, 370, "12가3456").Bmp());
            File.WriteAllBytes(Path.Combine(tmp, "plate.bmp"), new Pic(15 * 8, 9 * 8).Plate(0, 0, "34나5678").Bmp());
            var frame = new Pic(640, 480).Car(120, 120, 400, 260).Plate(260, 290, "12가3456").Bmp();
            for (int i = 0; i < 4; i++) File.WriteAllBytes(Path.Combine(tmp, $"clip{i:00}.bmp"), frame);   // 그림 묶음 = 영상

            Assert.Contains("→  12가3456", RunLprTest($"\"{tmp}/car.bmp\" nopause"));
            Assert.Contains("OCR 결과  : 34나5678", RunLprTest($"\"{tmp}/plate.bmp\" nopause ocr"));
            // clip%02d.bmp names the four-frame sequence clip00…clip03, read as a video for vote
            // mode.
            Assert.Contains("최종 확정(최다득표·채택): 12가3456", RunLprTest($"\"{tmp}/clip%02d.bmp\" vote"));
        }
        finally { Directory.Delete(tmp, true); }
    }

    // 'nopause' = Enter 없이 끝나야 한다 (표준입력이 열린 터미널처럼)
    [Fact]
    public void LprTest_NoPause_ExitsWithoutEnter()
    {
        var img = Path.Combine(Path.GetTempPath(), "lprtest-nopause.bmp");
        File.WriteAllBytes(img, new Pic(200, 100).Bmp());
        // stdin stays open, so only nopause can end the run without input.
        RunLprTest($"\"{img}\" nopause", closeStdin: false);
        RunLprTest($"\"{img}.없음.bmp\" nopause", closeStdin: false);             // 파일 없음으로 일찍 끝나도
    }

    // ================================================================ 폴리곤 편집기 [검출]
    [Fact]
    public void Editor_Detect_MarksSpaceUnderDrawnCarOccupied()
    {
        const string key = "cam-1001-key";
        var server = new ServerClient(Url);
        var spaces = Await(() => server.GetSpacesAsync(key));
        Assert.NotEmpty(spaces);
        var xs = spaces[0].Points.Select(p => (int)p[0]).ToList();
        var ys = spaces[0].Points.Select(p => (int)p[1]).ToList();
        // 편집기가 불러올 서버의 최신 프레임 (BMP — 머리말 참고)
        var frame = new Pic(1280, 800).Car(xs.Min() + 15, ys.Min() + 15, xs.Max() - xs.Min() - 30, ys.Max() - ys.Min() - 30).Bmp();
        Await(() => server.UploadFrameAsync(key, frame, DateTime.UtcNow, ""));

        var cam = new CameraConfig { CameraId = 1001, Name = "A동 1번", ApiKey = key };
        // The editor runs under the swapped context so its async loads continue on this thread,
        // which Until pumps.
        OnUiThreadContext(() =>
        {
            using var ed = new EditorForm(new AppConfig { ServerBaseUrl = Url }, cam, _ => { });   // MainForm.btnPolygon_Click 과 같이
            var boxes = new List<string>();
            using var closer = CloseModals(boxes);
            ed.Show();                                                                                 // Shown → 폴리곤·프레임 불러오기
            var detect = (WF.ToolStripButton)Find<WF.ToolStrip>(ed, "_tools").Items["_btnDetect"];
            var status = Find<WF.Control>(ed, "_status");
            // && binds tighter than ||, so the wait also ends early when a message box appears,
            // and the test then fails.
            Assert.True(Until(() => detect.Enabled && status.Text.Contains("최신 프레임 로드") || boxes.Count > 0, 30, pump: true) && boxes.Count == 0,
                status.Text + string.Join(" | ", boxes));
            detect.PerformClick();
            Assert.Empty(boxes);
            int cap = spaces.Sum(s => s.Capacity);
            // cap is the total capacity of all spaces, so exactly one drawn car must occupy one
            // space.
            Assert.Equal($"검출 완료 — 차량 1대 · 점유 1/{cap}면 (가용 {cap - 1})", status.Text);

            // 이름 있는 면을 고른 뒤 새로 그린(이름 없는) 면을 고르면: 빈 이름이 아니라 #새 로 보인다
            const System.Reflection.BindingFlags bf = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            var canvas = Find<WF.Control>(ed, "_canvas");
            // Converts image coordinates to canvas coordinates through the private ToScreen. It
            // then calls the protected mouse handler on the canvas directly.
            void Mouse(string ev, double x, double y)
            {
                var p = (System.Drawing.PointF)typeof(EditorForm).GetMethod("ToScreen", bf)!.Invoke(ed, new object[] { new System.Drawing.PointF((float)x, (float)y) })!;
                typeof(WF.Control).GetMethod(ev, bf)!.Invoke(canvas, new object[] { new WF.MouseEventArgs(WF.MouseButtons.Left, 1, (int)p.X, (int)p.Y, 0) });
            }
            void Click(double x, double y) { Mouse("OnMouseDown", x, y); Mouse("OnMouseUp", x, y); }
            ((WF.ToolStripButton)Find<WF.ToolStrip>(ed, "_tools").Items["_btnDraw"]).PerformClick();
            // Draws a triangle and closes it with a double click.
            Click(900, 100); Click(1000, 100); Click(1000, 200); Mouse("OnMouseDoubleClick", 1000, 200);
            // The vertex average selects the existing, named space.
            Click(xs.Average(), ys.Average());
            Click(950, 150);
            // Selecting the unnamed shape after a named one must show "#새", not a blank name.
            Assert.StartsWith("선택: #새", Find<WF.Control>(ed, "_lblSel").Text);
        });
    }

    // ================================================================ FTP 설정 창
    [Fact]
    public void FtpSettings_ListsFtpAccounts_SavesPort_OpensRoot()
    {
        var cfg = new AppConfig
        {
            FtpPort = 2121,
            Cameras = { new CameraConfig { CameraId = 1003, Name = "1층 번호판", FtpEnabled = true }, new CameraConfig { CameraId = 1004, Name = "옥상" } },
        };
        using var f = new FtpSettingsForm(cfg);
        f.Show();
        // Only cameras with FtpEnabled are listed, so camera 1004 is absent and exactly one row
        // remains.
        var row = Find<WF.ListView>(f, "lstAccounts").Items.Cast<WF.ListViewItem>().Single();
        // The columns are name, camera id, the folder under ConfigStore.Dir/ftp/<id> and the
        // enabled mark.
        Assert.Equal(new[] { "1층 번호판", "1003", Path.Combine(ConfigStore.Dir, "ftp", "1003"), "✓" }, row.SubItems.Cast<WF.ListViewItem.ListViewSubItem>().Select(s => s.Text));

        Find<WF.NumericUpDown>(f, "numPort").Value = 2222;
        Find<WF.Button>(f, "btnOk").PerformClick();
        Assert.Equal(2222, cfg.FtpPort);

        // The test environment sets STUB_LOG to a file where the explorer.exe command line ends
        // up.
        string stubLog = Environment.GetEnvironmentVariable("STUB_LOG")!;
        Find<WF.Button>(f, "btnOpenRoot").PerformClick();
        Assert.True(Until(() => File.Exists(stubLog) && File.ReadAllText(stubLog).Contains("explorer.exe " + Path.Combine(ConfigStore.Dir, "ftp")), 10),
            "explorer.exe not asked to open the FTP root");
    }
}
