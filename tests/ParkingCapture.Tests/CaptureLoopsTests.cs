/*
 * Runs the capture scheduler end to end against the test server. It draws synthetic frames into an
 * MJPG clip or a BMP still and saves each file's path as a camera's server-side capture URL. It
 * then starts the scheduler and polls its log until three things appear: a gate entry, a plate
 * read and a parking-space photo upload. Each camera's earlier server settings are read before the
 * run and written back in the finally block. Await and Until come from DeviceJobsTests through the
 * static using.
 */
using Cv = OpenCvSharp;
using static ParkingCapture.Tests.DeviceJobsTests;

namespace ParkingCapture.Tests;

// 촬영 루프(CaptureScheduler): 서버 설정의 역할·URL대로 입출차(1002)·번호판(1003)·주차면(1001) 루프가 작은 모델로 판독해 서버로 보낸다.
public class CaptureLoopsTests
{
    static readonly string Url = TestEnv.ServerUrl;

    /// <summary>그림들을 MJPG 영상으로 (WindowJobsTests.MakeVideo와 같은 FFmpeg 인코더).</summary>
    static string Clip(string dir, string name, IEnumerable<Pic> frames)
    {
        var path = Path.Combine(dir, name);
        Cv.VideoWriter? w = null;
        foreach (var p in frames)
        {
            using var m = Cv.Cv2.ImDecode(p.Bmp(), Cv.ImreadModes.Color);
            w ??= new Cv.VideoWriter(path, Cv.FourCC.FromString("MJPG"), 5, m.Size());
            Assert.True(w.IsOpened());
            w.Write(m);
        }
        w!.Dispose();
        return path;
    }

    [Fact]
    public void Scheduler_GateIn_PlateSighting_SpaceOccupancy_ReachServer()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "loops-" + Guid.NewGuid().ToString("N"))).FullName;
        // In the gate clip below, the box centre y is cy: 150, 190, … 390, then it stays at 390
        // for the last frames. It passes the 0.6 line (288 of 480) between frames 3 and 4.
        var server = new ServerClient(Url);
        // 입출차: 빨간 차(번호판 34나5678)가 위에서 아래로 통과선(y=0.6)을 넘어 안쪽(y=0.9)으로
        var gate = Clip(dir, "gate.avi", Enumerable.Range(0, 9).Select(i => Math.Min(i, 6) * 40 + 150)
            .Select(cy => new Pic(640, 480).Car(200, cy - 75, 240, 150).Plate(260, cy - 15, "34나5678")));
        // Eight identical frames give the plate loop repeated reads of one plate to vote on.
        var plate = Clip(dir, "plate.avi", Enumerable.Range(0, 8).Select(_ => new Pic(640, 480).Car(120, 120, 400, 260).Plate(260, 290, "12가3456")));
        // The car is drawn inside the first space's bounding box, inset 15 px on each side, so it
        // lies within that space.
        var spaces = Await(() => server.GetSpacesAsync("cam-1001-key"));
        var (xs, ys) = (spaces[0].Points.Select(p => (int)p[0]).ToList(), spaces[0].Points.Select(p => (int)p[1]).ToList());
        var space = Path.Combine(dir, "space.bmp");
        File.WriteAllBytes(space, new Pic(1280, 800).Car(xs.Min() + 15, ys.Min() + 15, xs.Max() - xs.Min() - 30, ys.Max() - ys.Min() - 30).Bmp());

        // Dictionary insertion order drives the loop at 50, so cameras are configured and started
        // in this order.
        var urls = new Dictionary<long, string> { [1002] = gate, [1003] = plate, [1001] = space };   // 순서 = 시작 지연 순
        // Snapshot of each camera's current server config, used for the restore in finally.
        var saved = urls.Keys.ToDictionary(id => id, id => Await(() => server.GetConfigAsync($"cam-{id}-key")));
        // Closes any session left open for this plate, so the loop's entry opens a fresh one and
        // the final check at 73 reflects this run only.
        Await(() => server.PostGateAsync("cam-1002-key", "34나5678", "out", DateTime.UtcNow));        // 남은 입차 세션 정리
        var log = new System.Collections.Concurrent.ConcurrentQueue<string>();
        var cfg = new AppConfig { ServerBaseUrl = Url };
        CaptureScheduler? sch = null;
        try
        {
            foreach (var kv in urls)
            {
                // The arguments follow the order used at 70: URL, enabled, interval in seconds
                // (60), colour.
                Await(async () => { await server.SaveCaptureSettingsAsync($"cam-{kv.Key}-key", kv.Value, true, 60, true); return 0; });   // 창의 [저장]과 같이
                cfg.Cameras.Add(new CameraConfig { CameraId = kv.Key, Name = $"cam{kv.Key}", ApiKey = $"cam-{kv.Key}-key", RtspUrl = "rtsp://unused", RtspEnabled = true });
            }
            // Removing old crops means VehicleCropStore.Get at 64 can only succeed on a crop
            // written during this run.
            var crops = Path.Combine(AppContext.BaseDirectory, "vehicle_crops");                  // 앞선 실행이 남긴 차량 사진을 비운다
            if (Directory.Exists(crops)) Directory.Delete(crops, true);
            sch = new CaptureScheduler(cfg, log.Enqueue, (_, _) => { }, isGui: true);
            sch.Start();
            // Until polls for up to 60 s. On timeout the whole log becomes the failure message.
            bool Has(string s) => log.Any(l => l.Contains(s));
            Assert.True(Until(() => Has("[cam1002] 입차 34나5678 전송(session ") && Has("[cam1003] 판독 번호: 12가3456(")
                                    && Has("[cam1001] 사진 전송 완료 · 주차 1대"), 60), string.Join("\n", log));
            Assert.Contains(log, l => l.StartsWith("[cam1003] 판독 번호: 12가3456(") && l.Contains("→ 채택 1대: 12가3456("));
            Assert.DoesNotContain(log, l => l.Contains("전송 실패") || l.Contains("판독 실패"));
            Assert.NotNull(VehicleCropStore.Get("12가3456"));                                      // 번호판 루프가 보관한 차량 사진
        }
        finally
        {
            // The scheduler is stopped before the settings are rewritten.
            if (sch != null) Await(async () => { await sch.StopAsync(); return 0; });
            foreach (var kv in saved)
                Await(async () => { var c = kv.Value; await server.SaveCaptureSettingsAsync($"cam-{kv.Key}-key", c.RtspUrl ?? "", c.RtspEnabled, c.CaptureIntervalSec, c.CaptureColor); return 0; });
            Directory.Delete(dir, true);
        }
        // An "exited" reply means the entry posted by the gate loop was still open, because 44 had
        // closed any earlier one.
        Assert.Equal("exited", Await(() => server.PostGateAsync("cam-1002-key", "34나5678", "out", DateTime.UtcNow)).Action);   // 루프가 보낸 입차가 열려 있었다
    }
}
