/*
 * Tests the rules the jobs rely on. They cover gate-line crossing, plate voting, the offline gate
 * queue, config migration, hex parsing, version comparison, server error messages, GPU polling,
 * departure rate and filling missed spaces. Some tests touch shared state and restore it
 * afterwards: files under ConfigStore.Dir, the PATH variable and data on the test server.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using CvRect = OpenCvSharp.Rect;

namespace ParkingCapture.Tests;

// 작업들이 기대는 규칙(통과선, 번호 투표, 게이트 큐, 설정 이전, HEX, 버전, 서버 오류, 출차 속도, 빈칸 보정).
public class RulesTests
{
    /// <summary>
    /// A 20×20 box centred on (cx, cy), so the tracked centre is exactly (cx, cy).
    /// </summary>
    static VehicleBox B(int cx, int cy) => new() { X = cx - 10, Y = cy - 10, W = 20, H = 20, Conf = 0.8f };
    static readonly VehicleBox[] None = Array.Empty<VehicleBox>();

    // 수평선 y=100. 기준점이 선 아래(+1 쪽)면 아래로 넘는 차가 입차, 위(−1 쪽)면 출차.
    [Theory]
    [InlineData(200, "in", "out")]
    [InlineData(0, "out", "in")]
    public void GateTracker_DirectionFromInsidePoint_OneEventPerTrack(double insideY, string down, string up)
    {
        // The line runs from (0,100) to (400,100) and the inside point is (200, insideY). Track A
        // moves 40→70→100→130 and track B moves 160→130→100→70. Reaching exactly y=100 is not yet
        // a crossing; each event fires on the frame where the centre reaches the other side.
        var t = new GateTracker(0, 100, 400, 100, 200, insideY, maxDist: 60, maxMissed: 2);
        Assert.Empty(t.Update(new[] { B(50, 40), B(350, 160) }));    // 새 트랙
        Assert.Empty(t.Update(new[] { B(50, 70), B(350, 130) }));    // 같은 쪽에서 이동
        Assert.Empty(t.Update(new[] { B(50, 100), B(350, 100) }));   // 선 위: 아직 교차 아님
        var ev = t.Update(new[] { B(50, 130), B(350, 70) });
        Assert.Equal(new[] { down, up }, ev.Select(e => e.Dir));
        // Box.Y + 10 recovers the centre y, showing that the event carries the box from the
        // crossing frame.
        Assert.Equal(new[] { 130, 70 }, ev.Select(e => e.Box.Y + 10));
        Assert.Empty(t.Update(new[] { B(50, 90), B(350, 110) }));    // 되넘어도 트랙당 1건
        Assert.Empty(t.Matched);                                     // 센 트랙은 OCR 대상에서 빠짐
    }

    // 교차는 같은 트랙이 선분을 넘을 때만: 선분 끝 바깥 통과는 아님, maxDist 밖 점프·maxMissed 초과 후 재등장은 새 트랙.
    [Fact]
    public void GateTracker_CrossingNeedsContinuousTrack()
    {
        GateTracker New() => new(0, 100, 400, 100, 200, 200, maxDist: 60, maxMissed: 2);

        var kept = New();
        // After two misses the next box is 40 px away (within maxDist 60), so it continues the
        // track and crosses.
        kept.Update(new[] { B(100, 80) }); kept.Update(None); kept.Update(None);   // 2프레임 놓침 ≤ maxMissed
        Assert.Equal("in", Assert.Single(kept.Update(new[] { B(100, 120) })).Dir);

        var beside = New();
        beside.Update(new[] { B(450, 80) });
        Assert.Empty(beside.Update(new[] { B(450, 120) }));                        // 선분(x 0~400) 끝 바깥

        var jump = New();
        jump.Update(new[] { B(100, 60) });
        Assert.Empty(jump.Update(new[] { B(100, 130) }));                          // 70px > maxDist

        var lost = New();
        lost.Update(new[] { B(100, 80) });
        lost.Update(None); lost.Update(None);
        Assert.Empty(lost.Dropped);
        lost.Update(None);
        // The third consecutive miss exceeds maxMissed, so track 1 is dropped. Its reappearance at
        // 525 starts a new track with no previous side.
        Assert.Equal(new[] { 1 }, lost.Dropped);                                   // 3프레임 > maxMissed
        Assert.Empty(lost.Update(new[] { B(100, 120) }));
    }

    [Fact]
    public void PlateVoter_ConfidentSingleOrRepeatedPlate_HighestConfSumWins()
    {
        // Track 1: one sample at 0.95 is enough. Track 2: one at 0.85 is not, but a repeat is.
        // Track 3: two different single reads stay undecided, and the empty plate is not counted
        // (samples 2). Track 4: sums of 0.6 vs 1.4 make the rarer plate win. Track 5: only the
        // first 12 samples count.
        var v = new PlateVoter();
        v.Add(1, "12가3456", 0.95f);
        Assert.Equal("12가3456", v.Vote(1).plate);                 // 단일 신뢰 샘플
        v.Add(2, "12가3456", 0.85f);
        Assert.Null(v.Vote(2).plate);                              // 단일·저신뢰
        v.Add(2, "12가3456", 0.3f);
        Assert.Equal(("12가3456", 0.85f, 2, 2), v.Vote(2));         // 반복 2회
        v.Add(3, "12가3456", 0.95f); v.Add(3, "34나5678", 0.5f); v.Add(3, "", 0.99f);
        Assert.Equal((null, 0.95f, 1, 2), v.Vote(3));               // 상충하는 단일 관측은 미확정
        foreach (var c in new[] { 0.2f, 0.2f, 0.2f }) v.Add(4, "11다1111", c);
        foreach (var c in new[] { 0.7f, 0.7f }) v.Add(4, "22라2222", c);
        Assert.Equal("22라2222", v.Vote(4).plate);                 // 횟수가 아니라 conf 합
        for (int i = 0; i < 12; i++) v.Add(5, "33마3333", 0.1f);
        for (int i = 0; i < 5; i++) v.Add(5, "44바4444", 0.9f);
        Assert.Equal(("33마3333", 12), (v.Vote(5).plate, v.Vote(5).samples));   // 12장 이후는 무시
        v.Drop(5);
        Assert.Null(v.Vote(5).plate);
    }

    /// <summary>
    /// Lives under the real config folder, so tests reach it through WithEmptyQueue.
    /// </summary>
    static string QueueDir => Path.Combine(ConfigStore.Dir, "gate_queue");

    /// <summary>
    /// Moves existing queue files aside and runs body on an empty folder. Afterwards it deletes
    /// whatever body left, moves the originals back and removes the folder if it did not exist
    /// before.
    /// </summary>
    static async Task WithEmptyQueue(Func<Task> body)
    {
        var aside = Path.Combine(Path.GetTempPath(), "gq-" + Guid.NewGuid().ToString("N"));
        bool existed = Directory.Exists(QueueDir);
        Directory.CreateDirectory(aside);
        Directory.CreateDirectory(QueueDir);
        foreach (var f in Directory.GetFiles(QueueDir)) File.Move(f, Path.Combine(aside, Path.GetFileName(f)));
        try { await body(); }
        finally
        {
            foreach (var f in Directory.GetFiles(QueueDir)) File.Delete(f);
            foreach (var f in Directory.GetFiles(aside)) File.Move(f, Path.Combine(QueueDir, Path.GetFileName(f)));
            Directory.Delete(aside);
            if (!existed) Directory.Delete(QueueDir);
        }
    }

    // 서버 불통 중 쌓인 이벤트는 디스크에 남고, 복구되면 순서대로 스탠드인에 전달된다.
    [Fact]
    public Task GateEventQueue_StoresWhileOffline_ForwardsInOrderLater() => WithEmptyQueue(async () =>
    {
        const string key = "cam-1002-key";
        string p1 = "11가" + Num(), p2 = "22나" + Num();
        var now = DateTime.UtcNow;
        GateEventQueue.Enqueue(key, p1, "in", now, null);
        GateEventQueue.Enqueue(key, p2, "in", now, null);
        GateEventQueue.Enqueue(key, p2, "out", now.AddSeconds(5), null);

        // This address gets nothing forwarded, as the assert requires, and all three files stay
        // queued.
        Assert.Equal(0, await GateEventQueue.FlushAsync(new ServerClient("http://127.0.0.1:9")));
        Assert.Equal(3, GateEventQueue.PendingCount());

        var server = new ServerClient(TestEnv.ServerUrl);
        Assert.Equal(3, await GateEventQueue.FlushAsync(server));
        Assert.Equal(0, GateEventQueue.PendingCount());
        // "exited" proves p1's entry was delivered. "no_session" for p2 shows its in and out
        // arrived in that order and closed the session.
        Assert.Equal("exited", (await server.PostGateAsync(key, p1, "out", now.AddSeconds(9))).Action);     // p1 입차 전달됨
        Assert.Equal("no_session", (await server.PostGateAsync(key, p2, "out", now.AddSeconds(9))).Action); // p2 입→출 순서
    });

    /// <summary>
    /// Random four-digit suffix so plates differ between runs.
    /// </summary>
    static string Num() => new Random().Next(1000, 9999).ToString();

    // MaxAgeDays(3일)를 넘긴 이벤트는 서버 불통이어도 폐기, 그 안쪽은 보관.
    [Fact]
    public Task GateEventQueue_DropsEventsOlderThanMaxAge() => WithEmptyQueue(async () =>
    {
        long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // CapturedUtc is current for both files. Only the enqueue time, in the file name and
        // EnqueuedMs, differs: 4 days versus 2 days ago.
        foreach (var days in new[] { 4, 2 })
        {
            long ms = nowMs - days * 86_400_000L;
            File.WriteAllText(Path.Combine(QueueDir, $"{ms:D13}_0001.json"), JsonSerializer.Serialize(new
            { ApiKey = "cam-1002-key", Plate = "old" + days, Dir = "in", CapturedUtc = DateTime.UtcNow, EnqueuedMs = ms }));
        }
        // Even with the flush failing, the 4-day-old event is removed and only the 2-day one
        // stays.
        Assert.Equal(0, await GateEventQueue.FlushAsync(new ServerClient("http://127.0.0.1:9")));
        var left = Assert.Single(Directory.GetFiles(QueueDir, "*.json"));
        Assert.Contains("old2", File.ReadAllText(left));
    });

    // 옛 config.json(Source/FtpUser만 있음)은 Load 때 RtspEnabled/FtpEnabled/CameraId로 옮겨 저장된다.
    [Fact]
    public void ConfigStore_MigratesLegacyCamerasOnLoad_AndSaves()
    {
        var path = Path.Combine(ConfigStore.Dir, "config.json");
        // Keeps the real config bytes so finally can restore the file or delete a file the test
        // created.
        var backup = File.Exists(path) ? File.ReadAllBytes(path) : null;
        try
        {
            File.WriteAllText(path, """
                { "ServerBaseUrl": "http://legacy", "Cameras": [
                  { "Name": "a", "Source": "rtsp", "FtpUser": "1001" },
                  { "name": "b", "source": "ftp", "ftpUser": "77" },
                  { "Name": "c", "Source": "rtsp", "RtspEnabled": false, "FtpEnabled": true, "FtpUser": "5" } ] }
                """);
            var cams = ConfigStore.Load().Cameras;
            // "Source" maps to the enable flags and a numeric FtpUser becomes CameraId; lower-case
            // names are read too. For c, its explicit flags are kept and CameraId stays 0.
            Assert.Equal(new[] { (true, false, 1001L), (false, true, 77L), (false, true, 0L) },
                cams.Select(c => (c.RtspEnabled, c.FtpEnabled, c.CameraId)));
            // Load must also write the migrated fields back to disk.
            using var saved = JsonDocument.Parse(File.ReadAllText(path));
            var s0 = saved.RootElement.GetProperty("Cameras")[0];
            Assert.True(s0.GetProperty("RtspEnabled").GetBoolean());
            Assert.Equal(1001, s0.GetProperty("CameraId").GetInt64());
        }
        finally
        {
            if (backup != null) File.WriteAllBytes(path, backup); else File.Delete(path);
        }
    }

    [Theory]
    [InlineData("ff,01;0a-A2", "FF010AA2")]    // 어떤 구분자든 무시, 대소문자 무관
    [InlineData("F01", "0F01")]                // 홀수 자릿수는 앞에 0
    [InlineData("zz !", "")]                   // HEX 없음 → 빈 배열(전송 안 함)
    [InlineData(null, "")]
    public void GateOutput_ParseHex(string? input, string hex) =>
        Assert.Equal(hex, BitConverter.ToString(GateOutput.ParseHex(input)).Replace("-", ""));

    [Theory]
    [InlineData("0.9.100", "0.9.99", true)]    // 숫자 비교(문자열 비교면 실패)
    [InlineData("0.9.93", "0.9.93", false)]
    [InlineData("latest", "0.9.93", false)]    // 해석 불가 → 업데이트 안 함
    public void UpdateChecker_IsNewer(string server, string current, bool newer) =>
        Assert.Equal(newer, UpdateChecker.IsNewer(server, current));

    [Fact]
    public async Task ServerClient_ErrorMapping()
    {
        var api = new ServerClient(TestEnv.ServerUrl);
        var login = await Assert.ThrowsAnyAsync<Exception>(() => api.LoginUserAsync(TestEnv.Email, ""));
        Assert.Equal("username 과 password 를 form 으로 보내야 합니다.", login.Message);           // FastAPI detail
        await Assert.ThrowsAsync<AuthExpiredException>(() => api.GetMyLotsAsync("bogus-token")); // 401
        var token = await api.LoginUserAsync(TestEnv.Email, TestEnv.Password);
        var forbidden = await Assert.ThrowsAsync<AuthExpiredException>(() => api.GetLotCamerasAsync(token, 201));
        Assert.Contains("(403)", forbidden.Message);
        await Assert.ThrowsAnyAsync<Exception>(() => api.SaveRtspAsync("bogus-key", "rtsp://127.0.0.1/x", true, 30, false));   // 저장 실패를 성공으로 넘기지 않음
        var missing = await Assert.ThrowsAnyAsync<Exception>(() => api.GetLotCamerasAsync(token, 999));
        Assert.IsNotType<AuthExpiredException>(missing);
        Assert.Equal("주차장 카메라 불러오기 실패 (404): 주차장을 찾을 수 없습니다.", missing.Message);

        // HTML 오류 본문(다른 서버·잘못된 주소)과 5xx: 본문을 옮기지 않는다.
        int port = DeviceJobsTests.FreePort();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        // Answers exactly two requests: 502 for lot 2 paths and 404 otherwise, each with an HTML
        // body.
        var serve = Task.Run(async () =>
        {
            for (int i = 0; i < 2; i++)
            {
                var ctx = await http.GetContextAsync();
                ctx.Response.StatusCode = ctx.Request.Url!.AbsolutePath.Contains("/lots/2/") ? 502 : 404;
                ctx.Response.ContentType = "text/html";
                var b = Encoding.UTF8.GetBytes("<!DOCTYPE html><html><body><h1>Not Found</h1></body></html>");
                ctx.Response.OutputStream.Write(b, 0, b.Length);
                ctx.Response.Close();
            }
        });
        var other = new ServerClient($"http://127.0.0.1:{port}");
        var html = await Assert.ThrowsAnyAsync<Exception>(() => other.GetLotCamerasAsync(token, 1));
        Assert.Equal("주차장 카메라 불러오기 실패 (서버 응답 오류 404)", html.Message);
        var bad = await Assert.ThrowsAnyAsync<Exception>(() => other.GetLotCamerasAsync(token, 2));
        Assert.IsNotType<AuthExpiredException>(bad);
        Assert.Contains("일시 오류 502", bad.Message);
        // Ensures both requests were served.
        await serve;
    }

    // 무인 업데이트: 받기가 실패해도(체크섬 불일치) 다음 점검에서 다시 받는다. 이 PC 파일이 매니페스트와 모두 같으면 받지 않는다.
    [Fact]
    public async Task UpdateChecker_SilentCheck_RetriesAfterFailedDownload()
    {
        // The fake server always offers version 98.0.0. The 2-byte "zz" body fails its checksum,
        // as the throws require. The manifest answers 404 until it is set, which forces a full
        // download.
        int port = DeviceJobsTests.FreePort(), downloads = 0;
        string? manifest = null;
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var ctx = await http.GetContextAsync();
                var path = ctx.Request.Url!.AbsolutePath;
                if (path.EndsWith("app-download")) downloads++;
                ctx.Response.StatusCode = path.EndsWith("app-manifest") && manifest == null ? 404 : 200;   // 델타 없음 → 전체 받기
                var b = Encoding.UTF8.GetBytes(path.EndsWith("app-version") ? $"{{\"version\":\"98.0.0\",\"size\":2,\"sha256\":\"{new string('0', 64)}\"}}" : path.EndsWith("app-manifest") ? manifest ?? "" : "zz");
                ctx.Response.OutputStream.Write(b, 0, b.Length);
                ctx.Response.Close();
            }
        });
        // Two failed checks both download, so a failure does not stop later retries.
        for (int i = 1; i <= 2; i++)
        {
            await Assert.ThrowsAnyAsync<Exception>(() => UpdateChecker.CheckSilentAsync($"http://127.0.0.1:{port}", null, UpdateChecker.Relaunch.Gui));
            Assert.Equal(i, downloads);
        }
        var dll = Path.Combine(AppContext.BaseDirectory, "OpenCvSharp.dll");
        var sha = BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(File.ReadAllBytes(dll))).Replace("-", "");
        // Lists one installed file with its real size and hash. When everything matches, nothing
        // is downloaded and the count stays at 2.
        manifest = $"{{\"files\":[{{\"path\":\"OpenCvSharp.dll\",\"size\":{new FileInfo(dll).Length},\"sha256\":\"{sha}\"}}]}}";
        await UpdateChecker.CheckSilentAsync($"http://127.0.0.1:{port}", null, UpdateChecker.Relaunch.Gui);
        Assert.Equal(2, downloads);
    }

    // GPU 지표: nvidia-smi가 멈춰도 5초 뒤 끊고 null (장비 지표 루프가 멈추지 않는다)
    [Fact]
    public void GpuStat_StalledTool_GivesUpAfterTimeout()
    {
        var bin = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "smi-" + Guid.NewGuid().ToString("N"))).FullName;
        // A fake nvidia-smi that sleeps 60 s is placed first on PATH.
        File.WriteAllText(Path.Combine(bin, "nvidia-smi"), "#!/bin/sh\nsleep 60\n");
        System.Diagnostics.Process.Start("chmod", $"+x \"{bin}/nvidia-smi\"")!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var stat = Task.Run(SystemMetrics.GpuStat);
            // The 20 s cap is well short of the 60 s sleep, so success shows that GpuStat gives up
            // on its own.
            Assert.True(stat.Wait(TimeSpan.FromSeconds(20)), "GpuStat이 멈춘 도구를 기다림");
            Assert.Null(stat.Result);
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); Directory.Delete(bin, true); }
    }

    // 출차 = 연속 스냅샷 사이 점유 감소 합 / 창 안 시간. 스냅샷 2개 전엔 null, 창 밖은 버림, 디스크에 유지.
    [Fact]
    public void LocalStore_DepartureRate()
    {
        var dir = Path.Combine(Path.GetTempPath(), "ls-" + Guid.NewGuid().ToString("N"));
        var t0 = new DateTime(2025, 1, 1, 9, 0, 0, DateTimeKind.Utc);
        // Each call builds a new LocalStore on the same folder, so history must persist through
        // the disk. Snapshots hold spaces 1 and 2; the window is 60.
        double? At(int min, int s1, int s2, string key = "k") =>
            new LocalStore(dir).UpdateDepartureRate(key, new[] { (1L, s1), (2L, s2) }, t0.AddMinutes(min), 60);
        try
        {
            Assert.Null(At(0, 2, 1));
            Assert.Equal(4.0, At(30, 1, 0));    // 2대 감소 / 0.5h
            Assert.Equal(2.0, At(60, 2, 0));    // 증가는 출차 아님: 2대 / 1h
            Assert.Null(At(60, 0, 0, "other")); // 카메라(키)별로 따로
            // At 100 min the window starts at 40. Only the 60 and 100 snapshots remain, (2,0) →
            // (0,0): a drop of 2 over 40 min = 3/h.
            Assert.Equal(3.0, At(100, 0, 0)!.Value, 6); // t0·t0+30 창 밖 → (60→100분) 2대 / 40분
        }
        finally { Directory.Delete(dir, true); }
    }

    // 빈칸으로 판정된 면을 차량 박스가 임계값 이상 덮으면 점유로 보정(면별 임계·신뢰도 우선, 강제점유 제외).
    [Fact]
    public void RtdetrDetector_FillMisses()
    {
        // A rectangle spanning x0..x1 and y 0..99.
        List<List<double>> Poly(double x0, double x1) => new() { new() { x0, 0 }, new() { x1, 0 }, new() { x1, 99 }, new() { x0, 99 } };
        var spaces = new List<SpaceDto>
        {
            new() { Id = 1, Points = Poly(0, 49) },                         // 박스의 정확히 50%
            new() { Id = 2, Points = Poly(0, 49), OccupyThreshold = 0.6 },
            new() { Id = 3, Points = Poly(0, 49), MinConfidence = 0.6 },
            new() { Id = 4, Points = Poly(0, 99), ForceOccupied = true },
            new() { Id = 5, Points = Poly(0, 99) },
            new() { Id = 6, Points = Poly(200, 299) },
        };
        // Only space 5 starts occupied.
        var results = spaces.Select(s => new DetectResult { SpaceId = s.Id!.Value, Occupied = s.Id == 5, OccupiedCount = s.Id == 5 ? 1 : 0 }).ToList();
        var boxes = new List<(CvRect, float)> { (new CvRect(0, 0, 100, 100), 0.5f) };
        // One space is newly filled. Space 1 reaches the 0.5 threshold. Space 2 needs 0.6 overlap
        // and space 3 needs box confidence 0.6, so those per-space values override the last two
        // arguments. Space 4 is forced, space 5 was already occupied and space 6 lies outside the
        // box.
        Assert.Equal(1, RtdetrDetector.FillMisses(results, spaces, boxes, 0.5, 0.3));
        Assert.Equal(new[] { true, false, false, false, true, false }, results.Select(r => r.Occupied));
        Assert.Equal(1, results[0].OccupiedCount);
    }
}
