/*
 * Runs diagnostic passes of the plate recognizer, either on a single image or stream frame or
 * across a burst of stream frames, and reports to a console and to files in the executable's
 * folder. Run loads one frame and builds EdgeLpr. It then either runs OCR on the whole image, or
 * detects vehicles with EdgeDetector, times detection and per-vehicle recognition, and reads each
 * vehicle's plate while saving annotated and cropped images. If nothing is found it falls back to
 * reading the whole frame. RunVote reads up to a set number of frames, tallies each plate's count
 * and summed confidence, and picks a winner by count and average thresholds. Both routes log every
 * line through a local P helper and end in Finish, which writes that log to a text file.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using OpenCvSharp;
using Point = OpenCvSharp.Point;
using Size = OpenCvSharp.Size;

namespace ParkingCapture
{
    /// <summary>
    /// 엣지 게이트 LPR(EdgeLpr) 작동 테스트 도우미.
    /// 이미지 경로 또는 rtsp://... 입력 → 결과 이미지/로그를 exe 폴더에 저장.
    /// 엔진 필수 조건: plate_detect / plate_ocr .onnx + charset.txt 가 exe 옆에 있어야 함.
    /// </summary>
    internal static class LprTest
    {
        /// <summary>
        /// Win32 call that gives the process a console window, so the Console output below is
        /// visible; its return value is ignored.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool AllocConsole();

        /// <summary>
        /// ocrOnly=true : plate_detect 를 건너뛰고 입력 이미지 전체를 번호판 크롭으로 간주해
        ///                OCR 만 수행 — OCR 하나의 순수 성능(정확도/ms) 측정.
        /// </summary>
        public static void Run(string src, bool pause = true, bool ocrOnly = false)
        {
            // 픽셀 사각형(x, y, w, h) → 4점 폴리곤
            List<List<double>> BoxPts(int x, int y, int w, int h) => new List<List<double>>
            {
                new List<double>{x, y}, new List<double>{x + w, y},
                new List<double>{x + w, y + h}, new List<double>{x, y + h},
            };

            // UTF-8 output is set so the Korean text and symbols such as ✔ print correctly in the
            // new console.
            AllocConsole();
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            var log = new List<string>();
            // Every message goes both to the console and into log, which Finish later writes to
            // disk as the text report.
            void P(string s) { Console.WriteLine(s); log.Add(s); }

            P("===== 엣지 번호판 인식(LPR) 작동 테스트 =====");
            P($"시각: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            P("입력: " + src);
            P("모델 폴더: " + AppContext.BaseDirectory);

            // Declared outside the try so the finally block can dispose them on every exit path,
            // including exceptions.
            Mat? frame = null;
            EdgeDetector? det = null;
            try
            {
                // 1) 프레임 확보 — 파일 또는 RTSP
                bool isStream = src.StartsWith("rtsp", StringComparison.OrdinalIgnoreCase)
                             || src.StartsWith("http", StringComparison.OrdinalIgnoreCase);
                // One stopwatch covers both branches, so for streams the reported time includes
                // connecting and waiting for a usable frame.
                var swFrame = System.Diagnostics.Stopwatch.StartNew();
                if (isStream)
                {
                    P("RTSP/HTTP 스트림에서 1프레임 취득 중...");
                    // frm is disposed when this block ends, so the color frame is cloned to keep a
                    // copy that outlives it.
                    using var frm = FrameCapture.Capture(src);
                    frame = frm.ColorFrame.Clone();
                }
                else
                {
                    // Early exits call Finish themselves, because return skips the Finish call
                    // after the try; the finally block still runs.
                    if (!System.IO.File.Exists(src)) { P("✗ 파일을 찾을 수 없음: " + src); Finish(log, pause); return; }
                    // The file is read by File.ReadAllBytes and decoded in memory, so OpenCV never
                    // opens the path itself.
                    frame = Cv2.ImDecode(File.ReadAllBytes(src), ImreadModes.Color);
                }
                swFrame.Stop();
                // Undecodable data yields an empty Mat rather than an exception, hence the Empty
                // check.
                if (frame == null || frame.Empty()) { P("✗ 프레임 로드 실패(빈 이미지)"); Finish(log, pause); return; }
                P($"프레임 크기: {frame.Width} x {frame.Height}");
                P($"⏱ 프레임 취득(RTSP 접속+키프레임 대기 포함): {swFrame.ElapsedMilliseconds} ms");

                // 2) 인식기 초기화 + 테스트
                var swLoad = System.Diagnostics.Stopwatch.StartNew();
                using var lpr = new EdgeLpr();
                swLoad.Stop();
                P($"⏱ 모델 로드(1회성, 실운영엔 없음): {swLoad.ElapsedMilliseconds} ms");
                P("EdgeLpr 활성(모델 로드): " + (lpr.Available ? "예" : "아니오"));
                if (!lpr.Available)
                {
                    P("  → plate_detect.onnx / plate_ocr.onnx / charset.txt 가 exe 옆에 있는지 확인하세요.");
                    Finish(log, pause); return;
                }

                // 3) OCR 단독 성능 테스트 — plate_detect 없이 OCR 만
                if (ocrOnly)
                {
                    P("");
                    P("── OCR 직접 (plate_detect 건너뜀 · 입력을 번호판 크롭으로 간주) ──");
                    // Whole input frame goes straight to OCR; a null plate prints as "(없음)".
                    var (ocrPlate, ocrConf) = lpr.OcrOnly(frame);
                    P("  OCR 결과  : " + (ocrPlate ?? "(없음)"));
                    P($"  확신도    : {ocrConf:F3}");
                    Finish(log, pause: pause); return;
                }

                // 4) 번호판 검출 + OCR
                string rawPath = Path.Combine(AppContext.BaseDirectory, "lpr_test_frame.jpg");
                // The raw frame is saved before any drawing, and annotated is a separate clone so
                // the boxes never reach the pixels used for recognition.
                Cv2.ImWrite(rawPath, frame);
                P("원본 프레임 저장: " + rawPath);
                using var annotated = frame.Clone();
                // hit counts final reads from both the vehicle path and the whole-frame fallback;
                // vehCount alone decides which fallback message appears.
                int hit = 0; int vehCount = 0;

                // 영역(폴리곤 4점) 하나를 판독해 로그 — 검출bin · OCR텍스트 · 확신도 · 판정 사유.
                void TryRegion(string label, List<List<double>> pts)
                {
                    // box is used as [x1, y1, x2, y2] corner coordinates when drawn.
                    var (detFound, box, plate, conf, patternOk, reject) = lpr.RecognizeDebug(frame, pts);
                    P($"  [{label}]  번호판탐지={(detFound ? "O" : "X")}  OCR='{plate ?? "-"}'  conf={conf:F3}  형식={(patternOk ? "O" : "X")}  판정={reject}");
                    foreach (var ln in lpr.DebugCandidates(frame, pts, 10))
                        P("    " + ln);
                    if (box != null)
                        Cv2.Rectangle(annotated, new Point(box[0], box[1]), new Point(box[2], box[3]),
                                      new Scalar(0, 220, 0), 3);
                    // Whether this region counts as a hit is decided by this separate
                    // RecognizeBoxConf call, not by the RecognizeDebug verdict above.
                    var (ptxt, _, pconf) = lpr.RecognizeBoxConf(frame, pts);
                    if (ptxt != null) { hit++; P($"        ✔ 최종 인식: {ptxt} (conf {pconf:F2})"); }
                }

                // 추론(모델 로드 제외) 합산용 계측 — 실운영 1프레임 처리시간 = 차량 1회 + 차량별 판독 합
                long detMs = 0, recogMs = 0;

                // (1) ★ 실운영 경로와 동일하게 YOLO 차량 탐지 → 차량별 번호판 판독
                try
                {
                    // Without the model file det stays null, the vehicle path is skipped, vehCount
                    // remains 0 and the whole-frame fallback runs.
                    if (System.IO.File.Exists(EdgeDetector.DefaultModelPath))
                        det = new EdgeDetector(EdgeDetector.DefaultModelPath, 1280, new DetectParams());
                }
                catch (Exception ex) { P("차량 판독기 로드 실패: " + ex.Message); }

                if (det != null)
                {
                    // A throwaway 10x10 region at the origin is recognized once, and its result is
                    // discarded, so first-call setup cost stays out of the timings below.
                    lpr.RecognizeBoxConf(frame, BoxPts(0, 0, 10, 10)); // 워밍업(첫 추론의 JIT/lazy 초기화 제외)
                    var swDet = System.Diagnostics.Stopwatch.StartNew();
                    // Timing-only pass; its results are not reused, and detection is run again
                    // below for reporting, so logging and drawing stay out of the measured time.
                    var timedVehicles = det.DetectVehicles(frame);
                    swDet.Stop(); detMs = swDet.ElapsedMilliseconds;
                    var swR = new System.Diagnostics.Stopwatch();
                    foreach (var v in timedVehicles)
                    {
                        swR.Restart();
                        lpr.RecognizeBoxConf(frame, BoxPts(v.X, v.Y, v.W, v.H));
                        // ElapsedMilliseconds truncates, so each sub-millisecond read adds 0; for
                        // example, three reads of 0.9 ms each sum to 0 ms.
                        swR.Stop(); recogMs += swR.ElapsedMilliseconds;
                    }
                    P($"⏱ 추론(실운영 1프레임 상당): 차량탐지 {detMs}ms + 번호판인식 {recogMs}ms(차량 {timedVehicles.Count}대) = {detMs + recogMs}ms");
                }

                if (det != null)
                {
                    List<VehicleBox> vehicles = det.DetectVehicles(frame);
                    vehCount = vehicles.Count;
                    P("");
                    P($"차량 탐지: {vehicles.Count}대 — 다중 차량 개별 판독(RecognizeAllPlates)");
                    var vb = new List<(int X, int Y, int W, int H)>();
                    foreach (var v in vehicles) vb.Add((v.X, v.Y, v.W, v.H));
                    // Results are matched to vehicles by index; if the list is shorter, the
                    // missing vehicles are reported as unread.
                    var dets = lpr.RecognizeAllPlates(frame, vb);
                    for (int vi = 0; vi < vehicles.Count; vi++)
                    {
                        var v = vehicles[vi];
                        var d = vi < dets.Count ? dets[vi] : null;
                        Cv2.Rectangle(annotated, new Rect(v.X, v.Y, v.W, v.H), new Scalar(0, 180, 255), 2);
                        if (d != null && d.Plate != null)
                        {
                            hit++;
                            if (d.PlateBox != null)
                                Cv2.Rectangle(annotated, new Point(d.PlateBox[0], d.PlateBox[1]),
                                              new Point(d.PlateBox[2], d.PlateBox[3]), new Scalar(0, 220, 0), 3);
                            P($"  차량 {vi + 1} [{v.W}x{v.H}]  →  {d.Plate}  (conf {d.Conf:F2})");
                            if (d.PlateBox != null)
                            {
                                // Corners are clamped into the frame before cropping. Example:
                                // width 1920, PlateBox x from 1900 to 1950 gives cx 1900 and cw
                                // clamp(50, 1, 20) = 20. Width and height are never below 1.
                                int cx = Math.Clamp(d.PlateBox[0], 0, frame.Width - 1);
                                int cy = Math.Clamp(d.PlateBox[1], 0, frame.Height - 1);
                                int cw = Math.Clamp(d.PlateBox[2] - d.PlateBox[0], 1, frame.Width - cx);
                                int ch = Math.Clamp(d.PlateBox[3] - d.PlateBox[1], 1, frame.Height - cy);
                                P($"        └ 번호판 크롭 native 해상도: {cw} x {ch} px  (OCR 입력 192x96 로 종횡비유지 축소)");
                                try
                                {
                                    using var plateCrop = new Mat(frame, new Rect(cx, cy, cw, ch));
                                    // The file name comes from the plate text, so the same plate
                                    // read twice overwrites one file; a name the file system
                                    // rejects ends in the catch below.
                                    string cropPath = Path.Combine(AppContext.BaseDirectory, "plate_" + d.Plate + ".jpg");
                                    Cv2.ImWrite(cropPath, plateCrop);           // 원본 네이티브 해상도(확대 없이 그대로)
                                    using var plateX8 = new Mat();              // 판단용 육안 확인 확대본(OCR 입력 아님)
                                    // Nearest-neighbour scaling keeps each source pixel as a sharp
                                    // 8x8 block, for viewing only.
                                    Cv2.Resize(plateCrop, plateX8, new Size(cw * 8, ch * 8), 0, 0, InterpolationFlags.Nearest);
                                    Cv2.ImWrite(Path.Combine(AppContext.BaseDirectory, "plate_" + d.Plate + "_x8.jpg"), plateX8);
                                    P("        └ 크롭 저장: " + cropPath + " (+ _x8 확대본)");
                                }
                                catch (Exception exc) { P("        └ 크롭 저장 실패: " + exc.Message); }
                            }
                            // 차량 전체 크롭을 따로 저장
                            try
                            {
                                var vb2 = d.VehicleBox;
                                // VehicleBox is taken as [x1, y1, x2, y2] without clamping; any
                                // failure building or writing this crop is silently ignored.
                                using var vcrop = new Mat(frame, new Rect(vb2[0], vb2[1], vb2[2] - vb2[0], vb2[3] - vb2[1]));
                                Cv2.ImWrite(Path.Combine(AppContext.BaseDirectory, "veh_" + d.Plate + ".jpg"), vcrop);
                            }
                            catch { }
                        }
                        else
                            P($"  차량 {vi + 1} [{v.W}x{v.H}]  →  (번호 미상)");
                    }
                    det.Dispose();
                }

                // (2) 차량 미검출/판독 0건 → 기존 전체프레임 경로로 보조 진단
                if (vehCount == 0 || hit == 0)
                {
                    P(vehCount == 0 ? "차량 미검출 → 전체 프레임 직접 판독 시도" : "차량 크롭 인식 0건 → 전체 프레임 직접 판독 보조 시도");
                    TryRegion("전체프레임", BoxPts(0, 0, frame.Width, frame.Height));
                }
                P("");
                P(hit > 0 ? $"✔ 번호판 인식 정상 작동 — 최종 {hit}건" : "△ 이 프레임 최종 인식 0건 — 위 진단(탐지 위치/OCR/확신도/판정) 참고");

                string outPath = Path.Combine(AppContext.BaseDirectory, "lpr_test_result.jpg");
                // Saved even when nothing was recognized; orange boxes mark vehicles and green
                // boxes mark plates.
                Cv2.ImWrite(outPath, annotated);
                P("결과 이미지(차량=주황/번호판=초록 박스): " + outPath);
            }
            catch (Exception ex) { P("✗ 오류: " + ex.Message); }
            finally { frame?.Dispose(); det?.Dispose(); }

            // Reached after normal completion or a caught exception, but not after the early
            // returns, which call Finish themselves.
            Finish(log, pause);
        }

        /// <summary>
        /// ★ 다중프레임 투표 검증 진단.
        /// 스트림에서 최대 N프레임을 읽어 차량별 번호판을 판독하고, 번호별
        /// (관측수≥2 · 평균확신도≥0.50 · 최다득표) 로 채택 → PlateLoop 와 동일 로직을 단일 스레드로 재현.
        /// </summary>
        public static void RunVote(string src, int frames = 20)
        {
            AllocConsole();
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            var log = new List<string>();
            void P(string s) { Console.WriteLine(s); log.Add(s); }

            P("===== 다중프레임 투표 검증 (PlateLoop 동일 로직) =====");
            P($"시각: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            P($"입력: {src}   목표 프레임: {frames}   채택기준: 관측≥2·평균≥0.50");
            VideoCapture? cap = null;
            try
            {
                using var lpr = new EdgeLpr();
                if (!lpr.Available) { P("✗ LPR 모델 없음 — plate_detect/plate_ocr/charset 확인"); Finish(log); return; }
                if (!System.IO.File.Exists(EdgeDetector.DefaultModelPath)) { P("✗ 차량 판독기(yolo) 없음"); Finish(log); return; }
                // RunVote needs both models; unlike Run it has no whole-frame fallback.
                using var det = new EdgeDetector(EdgeDetector.DefaultModelPath, 1280, new DetectParams());

                // Opening is asynchronous but is blocked on here; its progress messages go through
                // P into the log.
                cap = FrameCapture.OpenRobustAsync(src, 15, m => P("  " + m)).GetAwaiter().GetResult();
                P("스트림 열림 — 버스트 캡처 시작");

                // Maps plate text to (times seen, summed confidence) across all frames.
                var votes = new Dictionary<string, (int n, double sum)>();
                using var frame = new Mat();
                var sw = System.Diagnostics.Stopwatch.StartNew();
                int got = 0;
                // Stops at the frame target or after 15 s, checked only before each read, so the
                // last iteration can run past 15 s.
                while (got < frames && sw.ElapsedMilliseconds < 15000)
                {
                    // The same Mat is refilled on each read; a failed read or an empty frame ends
                    // the burst.
                    if (!cap.Read(frame) || frame.Empty()) break; // 스트림 종료
                    got++;
                    var veh = det.DetectVehicles(frame);
                    var vb = new List<(int X, int Y, int W, int H)>();
                    foreach (var v in veh) vb.Add((v.X, v.Y, v.W, v.H));
                    var dets = lpr.RecognizeAllPlates(frame, vb);
                    var frameTags = new List<string>();
                    foreach (var d in dets)
                    {
                        if (d.Plate == null) continue;
                        frameTags.Add($"{d.Plate}({d.Conf:F2})");
                        // For an unseen plate cur stays (0, 0), so the first sighting stores (1,
                        // conf).
                        votes.TryGetValue(d.Plate, out var cur);
                        votes[d.Plate] = (cur.n + 1, cur.sum + d.Conf);
                    }
                    P($"  프레임 {got:D2}: 차량 {veh.Count}대 · 판독 [{(frameTags.Count > 0 ? string.Join(", ", frameTags) : "-")}]");
                    // With 20 frames this alone adds at least 2.8 s.
                    System.Threading.Thread.Sleep(140); // PlateLoop 간격과 동일
                }

                P("");
                P($"── 투표 집계 ({got}프레임) ──");
                foreach (var kv in votes.OrderByDescending(x => x.Value.n).ThenByDescending(x => x.Value.sum / x.Value.n))
                {
                    double avg = kv.Value.sum / kv.Value.n;
                    // Example: confidences 0.4, 0.5 and 0.7 give 3 votes and an average of 0.533,
                    // so the plate is accepted; a single 0.99 read is rejected for having one
                    // vote.
                    bool ok = kv.Value.n >= 2 && avg >= 0.5;
                    P($"  {kv.Key} : {kv.Value.n}표 · 평균확신도 {avg:F2}  {(ok ? "✔ 채택" : "✗ 기각(기준미달)")}");
                }
                // Applies the same acceptance rule and ordering as the listing above and takes the
                // first plate, or null if none qualifies.
                var winner = votes.Where(x => x.Value.n >= 2 && x.Value.sum / x.Value.n >= 0.5)
                                  .OrderByDescending(x => x.Value.n).ThenByDescending(x => x.Value.sum / x.Value.n)
                                  .Select(x => x.Key).FirstOrDefault();
                P("");
                P(winner != null ? $"✔ 최종 확정(최다득표·채택): {winner}" : "△ 확정 없음 — 관측 부족 또는 확신도 미달");
            }
            catch (Exception ex) { P("✗ 오류: " + ex.Message); }
            finally { cap?.Dispose(); }

            Finish(log);
        }

        /// <summary>
        /// Run and RunVote write the same report file, so each run replaces the previous one.
        /// </summary>
        private static void Finish(List<string> log, bool pause = true)
        {
            try
            {
                string txt = Path.Combine(AppContext.BaseDirectory, "lpr_test_result.txt");
                // The UTF8Encoding(true) argument writes a byte order mark, and write errors are
                // swallowed so reporting never throws.
                File.WriteAllText(txt, string.Join(Environment.NewLine, log), new System.Text.UTF8Encoding(true));
                Console.WriteLine("\n결과 저장: " + txt);
            }
            catch { }
            if (!pause) return;
            Console.WriteLine("\n[Enter] 키로 종료");
            // The window stays open until Enter is pressed; ReadLine failures are ignored.
            try { Console.ReadLine(); } catch { }
        }
    }
}
