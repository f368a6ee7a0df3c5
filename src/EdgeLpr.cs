/*
 * Reads vehicle number plates from camera frames with two local ONNX models, one to find plate
 * boxes and one to read their text. If the three files are missing, empty or fail to load, both
 * sessions stay null and every public method returns an empty or null result instead of throwing.
 * The region methods take the bounding box of a polygon and pass it to GatherReads. GatherReads
 * widens that box at three scales, runs detection on each window and OCR on each candidate, and
 * keeps only reads that match the plate pattern. The callers then filter those reads by confidence
 * and keep the best one.
 */
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using Size = OpenCvSharp.Size;
using System.Text;
using System.Text.RegularExpressions;

namespace ParkingCapture;

/// <summary>
/// 엣지 번호판 판독기 — 로컬 ONNX 두 모델(검출/OCR)로 영역 안의 번호판을 판독.
/// 두 모델은 출력폴더의 plate_detect/plate_ocr.onnx + charset.txt.
/// </summary>
public sealed class EdgeLpr : IDisposable
{
    /// <summary>
    /// Side of the square detector input; any crop is letterboxed into a 320×320 canvas before
    /// detection.
    /// </summary>
    private const int DetSize = 320;
    /// <summary>
    /// OCR input height and width; plate crops are scaled to fit inside 192×96 without changing
    /// their aspect ratio.
    /// </summary>
    private const int OcrH = 96, OcrW = 192;
    /// <summary>
    /// Only sizes the StringBuilder's initial capacity; the CTC loop does not limit how many
    /// characters it appends.
    /// </summary>
    private const int MaxLen = 10;
    // 검출 확신도 임계 / OCR 확신도(글자별 softmax 최소값) 임계.
    private const float DetConf = 0.1f;
    private const float OcrConf = 0.4f;
    /// <summary>
    /// Null when loading was skipped or failed; every entry point checks these first.
    /// </summary>
    private readonly InferenceSession? _det, _ocr;
    /// <summary>
    /// Fallback names, overwritten in the constructor with each model's first declared input name.
    /// </summary>
    private readonly string _detIn = "image", _ocrIn = "image";
    /// <summary>
    /// Each character is one OCR class, and its index is the class id; the CTC blank is the id just
    /// past the last character.
    /// </summary>
    private readonly char[] _charset = [];
    /// <summary>
    /// Accepts either an optional 2–3 Hangul prefix, 1–3 digits, one Hangul letter and four digits,
    /// or 3–6 Hangul letters and four digits; reads that do not match are dropped before any
    /// confidence check.
    /// </summary>
    private static readonly Regex Plate = new(@"^(?:[가-힣]{2,3})?\d{1,3}[가-힣]\d{4}$|^[가-힣]{3,6}\d{4}$", RegexOptions.Compiled);

    public bool Available => _det != null && _ocr != null;
    public static string DetPath => Path.Combine(AppContext.BaseDirectory, "plate_detect.onnx");
    public static string OcrPath => Path.Combine(AppContext.BaseDirectory, "plate_ocr.onnx");
    public static string CharsetPath => Path.Combine(AppContext.BaseDirectory, "charset.txt");

    /// <summary>
    /// Any failure here only logs and leaves the reader disabled; the constructor itself never
    /// throws.
    /// </summary>
    public EdgeLpr()
    {
        try
        {
            if (!File.Exists(DetPath) || !File.Exists(OcrPath) || !File.Exists(CharsetPath))
            {
                FileLog.Write("[lpr] 모델 파일 없음 — 엣지 LPR 비활성(서버 LPR 사용)");
                return;
            }
            // Only a BOM, CR or LF at either end is trimmed, so spaces or inner newlines would
            // still count as classes.
            _charset = File.ReadAllText(CharsetPath).Trim('\uFEFF', '\r', '\n').ToCharArray();
            if (_charset.Length == 0) { FileLog.Write("[lpr] charset.txt 비어있음"); return; }
            _det = OrtSession.Create(DetPath);
            _ocr = OrtSession.Create(OcrPath);
            _detIn = _det.InputMetadata.Keys.First();
            _ocrIn = _ocr.InputMetadata.Keys.First();
            FileLog.Write($"[lpr] ONNX LPR 활성 — 문자 {_charset.Length}종");
        }
        catch (Exception ex)
        {
            FileLog.Write("[lpr] 모델 로드 실패: " + ex.Message);
            // Disposes a detector session that was already created if the OCR load throws, so no
            // half-loaded state survives.
            _det?.Dispose(); _ocr?.Dispose(); _det = null; _ocr = null;
        }
    }

    /// <summary>
    /// 인식 영역(polygon)에서 번호판 판독. 영역 바운드를 1·2·3.2배로 넓혀 가며
    /// 후보를 모으고, 확신도 임계 이상 중 최고를 채택. null = 번호판 없음.
    /// </summary>
    public string? Recognize(Mat colorFrame, List<List<double>> points)
        => RecognizeBox(colorFrame, points).Plate;

    /// <summary>
    /// 판독 번호판의 박스(원본좌표 [x0,y0,x1,y1])도 반환.
    /// null = 번호판 없음(박스도 null).
    /// </summary>
    public (string? Plate, int[]? Box) RecognizeBox(Mat colorFrame, List<List<double>> points)
    {
        var (p, b, _) = RecognizeBoxConf(colorFrame, points);
        return (p, b);
    }

    /// <summary>
    /// RecognizeBox + 번호판 판독 확신도.
    /// </summary>
    public (string? Plate, int[]? Box, float Conf) RecognizeBoxConf(Mat colorFrame, List<List<double>> points)
    {
        // A polygon needs at least three points; with fewer, no bounding box is formed.
        if (_det == null || _ocr == null || points.Count < 3) return (null, null, 0f);
        int W = colorFrame.Width, H = colorFrame.Height;
        // Coordinates are truncated to int and clamped to the frame, so a polygon partly outside
        // the frame is cut down to the visible part.
        int rx0 = Math.Max(0, (int)points.Min(p => p[0]));
        int ry0 = Math.Max(0, (int)points.Min(p => p[1]));
        int rx1 = Math.Min(W, (int)points.Max(p => p[0]));
        int ry1 = Math.Min(H, (int)points.Max(p => p[1]));
        // Regions narrower or shorter than 24 px are rejected here, and the same limit is applied
        // again to each window and vehicle box.
        if (rx1 - rx0 < 24 || ry1 - ry0 < 24) return (null, null, 0f);
        try
        {
            var reads = GatherReads(colorFrame, rx0, ry0, rx1, ry1);
            (string Plate, float Conf, int[] Box) best = default;
            bool any = false;
            // Despite its name, this holds the last read in the loop, not the one with the
            // smallest confidence; it is only logged when nothing passes the threshold.
            string? lowest = null; float lowestConf = 0f;
            foreach (var r in reads)
            {
                lowest = r.Plate; lowestConf = r.Conf;
                if (r.Conf < OcrConf) continue;  // 확신도 미달은 판독 폐기(정확도 우선)
                // A strict comparison keeps the earliest read when confidences tie.
                if (!any || r.Conf > best.Conf) { best = r; any = true; }  // 그 중 확신도 최고
            }
            if (!any)
            {
                if (lowest != null) FileLog.Write($"[lpr] 폐기(확신도 미달): '{lowest}' conf {lowestConf:F2} < {OcrConf}");
                return (null, null, 0f);
            }
            return (best.Plate, best.Box, best.Conf);
        }
        catch (Exception ex) { FileLog.Write("[lpr] 인식 실패: " + ex.Message); return (null, null, 0f); }
    }

    /// <summary>
    /// 영역에 '번호판처럼 생긴 것'이 있는지 — 형식 유효 판독 중 확신도가
    /// minConf 이상인 것이 하나라도 있으면 true.
    /// </summary>
    public bool HasPlate(Mat colorFrame, List<List<double>> points, float minConf = 0.15f)
    {
        // Uses the same bounds and size checks as RecognizeBoxConf, so both methods reject the
        // same regions.
        if (_det == null || _ocr == null || points.Count < 3) return false;
        int W = colorFrame.Width, H = colorFrame.Height;
        int rx0 = Math.Max(0, (int)points.Min(p => p[0]));
        int ry0 = Math.Max(0, (int)points.Min(p => p[1]));
        int rx1 = Math.Min(W, (int)points.Max(p => p[0]));
        int ry1 = Math.Min(H, (int)points.Max(p => p[1]));
        if (rx1 - rx0 < 24 || ry1 - ry0 < 24) return false;
        try
        {
            // GatherReads already drops reads that fail the pattern, so minConf (default 0.15,
            // below OcrConf) is the only test left; the method returns on the first read that
            // passes.
            foreach (var r in GatherReads(colorFrame, rx0, ry0, rx1, ry1))
                if (r.Conf >= minConf) return true;
        }
        catch (Exception ex) { FileLog.Write("[lpr] HasPlate 실패: " + ex.Message); }
        return false;
    }

    /// <summary>
    /// 후보 스케일 스윕: 바운드 ×[1, 2, 3.2] 순으로 잘라 번호판 후보를 검출·OCR하고,
    /// 형식 유효 판독만 (번호판,확신도) 중복 없이 모은다. 잘라낸 영역이 프레임
    /// 전체에 이르면 중단.
    /// </summary>
    private List<(string Plate, float Conf, int[] Box)> GatherReads(Mat frame, int vx0, int vy0, int vx1, int vy1)
    {
        var reads = new List<(string Plate, float Conf, int[] Box)>();
        var bw = vx1 - vx0; var bh = vy1 - vy0;
        int cx = (vx0 + vx1) / 2, cy = (vy0 + vy1) / 2;
        var seen = new HashSet<string>();  // (번호판,확신도) 동일 반복 제거
        foreach (double scale in new[] { 1.0, 2.0, 3.2 }) // 바운드 ×[1,2,3.2] 순
        {
            // Windows are centred on the region. Example: a 100×50 region centred at (200,150) in
            // a 640×480 frame gives windows (150,125)-(250,175), then (100,100)-(300,200), then
            // (40,70)-(360,230).
            int nw = (int)(bw * scale), nh = (int)(bh * scale);
            // At the left or top edge, the start is clamped and the end is computed from it, so
            // the window keeps its full size by shifting. At the right or bottom edge, the end
            // clamp cuts the window short.
            int nx0 = Math.Clamp(cx - nw / 2, 0, frame.Width - 1), ny0 = Math.Clamp(cy - nh / 2, 0, frame.Height - 1);
            int nx1 = Math.Clamp(nx0 + nw, 1, frame.Width), ny1 = Math.Clamp(ny0 + nh, 1, frame.Height);
            if (nx1 - nx0 < 24 || ny1 - ny0 < 24) continue;
            using var window = new Mat(frame, new Rect(nx0, ny0, nx1 - nx0, ny1 - ny0));
            // Each window is a view into the frame, and at most five detector candidates are read
            // from it.
            foreach (var (bx, by, bw2, bh2, _) in DetectPlateCandidates(window, 5))
            {
                var (cand, conf, cbox) = OcrCandidate(window, bx, by, bw2, bh2, nx0, ny0);
                if (cand == null || !Plate.IsMatch(cand)) continue;
                // The key includes the confidence rounded to two decimals, so the same text read
                // at a different confidence is kept as a separate entry.
                if (seen.Add($"{cand}|{conf:F2}")) reads.Add((cand, conf, cbox));
            }
            // Once the scaled size covers the whole frame, a larger scale would give the same
            // window, so the sweep stops.
            if (nw >= frame.Width && nh >= frame.Height) break;  // 프레임 최대 도달
        }
        return reads;
    }

    /// <summary>
    /// 차량 바운드별 번호판 판독. 판독이 없어도 차량 바운드는 hit(Plate=null)으로
    /// 담아 반환한다.
    /// </summary>
    public List<PlateHit> RecognizeAllPlates(Mat colorFrame, IReadOnlyList<(int x, int y, int w, int h)> vehicleBoxes)
    {
        var hits = new List<PlateHit>();
        if (_det == null || _ocr == null) return hits;
        int W = colorFrame.Width, H = colorFrame.Height;
        foreach (var (bxRaw, byRaw, bwRaw, bhRaw) in vehicleBoxes)
        {
            // Vehicle boxes arrive as x,y,w,h and are turned into clamped corner coordinates,
            // which are also stored as the hit's VehicleBox.
            int bx0 = Math.Clamp(bxRaw, 0, W - 1), by0 = Math.Clamp(byRaw, 0, H - 1);
            int bx1 = Math.Clamp(bxRaw + bwRaw, 1, W), by1 = Math.Clamp(byRaw + bhRaw, 1, H);
            var rawBox = new[] { bx0, by0, bx1, by1 };
            // Exactly one hit is added per vehicle box on every path, so the result stays in the
            // same order as vehicleBoxes.
            if (bx1 - bx0 < 24 || by1 - by0 < 24) { hits.Add(new PlateHit(rawBox, null, 0f, null)); continue; }
            try
            {
                // 차량 바운드 ×[1,2,3.2] 순으로 모은 판독 중, 중심이 차량 바운드 안에
                // 있고 확신도 임계 이상인 것 가운데 최고를 채택.
                var reads = GatherReads(colorFrame, bx0, by0, bx1, by1);
                (string Plate, float Conf, int[] Box) best = default;
                bool any = false;
                foreach (var r in reads)
                {
                    // Uses the centre of the padded plate box in frame coordinates; the bounds
                    // test below is inclusive on all four edges.
                    int mcx = (r.Box[0] + r.Box[2]) / 2, mcy = (r.Box[1] + r.Box[3]) / 2;
                    if (mcx < bx0 || mcx > bx1 || mcy < by0 || mcy > by1) continue; // 차량 바운드 안 판독만
                    if (r.Conf < OcrConf) continue;  // 확신도 미달은 판독 폐기
                    if (!any || r.Conf > best.Conf) { best = r; any = true; }
                }
                // A vehicle with no read that is both inside its box and above the threshold still
                // gets a hit, with a null plate and zero confidence.
                hits.Add(any ? new PlateHit(rawBox, best.Plate, best.Conf, best.Box) : new PlateHit(rawBox, null, 0f, null));
            }
            catch (Exception ex) { FileLog.Write("[lpr] 다중판독 실패: " + ex.Message); hits.Add(new PlateHit(rawBox, null, 0f, null)); }
        }
        return hits;
    }

    /// <summary>번호판 크롭만 OCR로 판독.</summary>
    public (string? Text, float Conf) OcrOnly(Mat plateCrop)
        => _ocr != null ? ReadPlate(plateCrop) : (null, 0f);

    /// <summary>
    /// 명시적 인식 버튼용 — 실패 사유와 검출된 번호판 박스까지 반환.
    /// </summary>
    public (bool HasDet, int[]? PlateBox, string? Plate, float Conf, bool Recognized, string Reason) RecognizeDebug(Mat colorFrame, List<List<double>> points)
    {
        if (_det == null || _ocr == null) return (false, null, null, 0f, false, "모델 미로드");
        if (points.Count < 3) return (false, null, null, 0f, false, "영역 좌표 부족");
        int W = colorFrame.Width, H = colorFrame.Height;
        int rx0 = Math.Max(0, (int)points.Min(p => p[0]));
        int ry0 = Math.Max(0, (int)points.Min(p => p[1]));
        int rx1 = Math.Min(W, (int)points.Max(p => p[0]));
        int ry1 = Math.Min(H, (int)points.Max(p => p[1]));
        if (rx1 - rx0 < 24 || ry1 - ry0 < 24) return (false, null, null, 0f, false, "영역 너무 작음");
        try
        {
            // GatherReads 경로 = 실제 인식(Recognize)과 동일한 판정.
            var reads = GatherReads(colorFrame, rx0, ry0, rx1, ry1);
            // An empty list means the detector found nothing, OCR produced no text, or no text
            // matched the plate pattern.
            if (reads.Count == 0)
                return (false, null, null, 0f, false, "형식 유효 번호판 없음(탐지/OCR/형식 미달)");
            // Unlike Recognize, the best read is chosen without the OcrConf threshold, and the
            // shortfall is reported only in the reason text.
            var best = reads[0];
            foreach (var r in reads) if (r.Conf > best.Conf) best = r;
            var reason = best.Conf >= OcrConf ? "정상 인식" : $"확신도 미달({best.Conf:F2} < {OcrConf})";
            return (true, best.Box, best.Plate, best.Conf, true, reason);
        }
        catch (Exception ex) { return (false, null, null, 0f, false, "예외: " + ex.Message); }
    }

    /// <summary>진단용 — 스케일별 상위 topK 후보 박스·OCR 결과/확신도·형식.</summary>
    public List<string> DebugCandidates(Mat colorFrame, List<List<double>> points, int topK = 10)
    {
        var info = new List<string>();
        if (_det == null || _ocr == null) { info.Add("모델 미로드"); return info; }
        if (points.Count < 3) { info.Add("영역 좌표 부족"); return info; }
        int W = colorFrame.Width, H = colorFrame.Height;
        int x0 = Math.Max(0, (int)points.Min(p => p[0]));
        int y0 = Math.Max(0, (int)points.Min(p => p[1]));
        int x1 = Math.Min(W, (int)points.Max(p => p[0]));
        int y1 = Math.Min(H, (int)points.Max(p => p[1]));
        if (x1 - x0 < 24 || y1 - y0 < 24) { info.Add("영역 너무 작음"); return info; }
        try
        {
            // 진단: 스윕의 각 스케일마다 후보를 보여준다.
            int bw = x1 - x0, bh = y1 - y0;
            int cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
            info.Add($"멀티스케일 스윕 (DetConf≥{DetConf}, OcrConf={OcrConf})");
            foreach (double scale in new[] { 1.0, 2.0, 3.2 })
            {
                int nw = (int)(bw * scale), nh = (int)(bh * scale);
                int nx0 = Math.Clamp(cx - nw / 2, 0, W - 1), ny0 = Math.Clamp(cy - nh / 2, 0, H - 1);
                int nx1 = Math.Clamp(nx0 + nw, 1, W), ny1 = Math.Clamp(ny0 + nh, 1, H);
                if (nx1 - nx0 < 24 || ny1 - ny0 < 24) continue;
                using var window = new Mat(colorFrame, new Rect(nx0, ny0, nx1 - nx0, ny1 - ny0));
                // Unlike GatherReads, this lists every candidate, including pattern failures and
                // duplicates, and uses topK (default 10) instead of 5.
                var cands = DetectPlateCandidates(window, topK);
                info.Add($" x{scale} 영역 {nx1 - nx0}x{ny1 - ny0}: 후보 {cands.Count}개");
                int idx = 0;
                foreach (var (bx, by, bw2, bh2, det) in cands)
                {
                    idx++;
                    var (text, conf, cbox) = OcrCandidate(window, bx, by, bw2, bh2, nx0, ny0);
                    bool formatOk = text != null && Plate.IsMatch(text);
                    info.Add($"   #{idx} det={det:F2} box=[{cbox[0]},{cbox[1]},{cbox[2]},{cbox[3]}] ocr='{text ?? "-"}' ocrConf={conf:F3} 형식={(formatOk ? "O" : "X")}");
                }
                // Uses the same stop rule as GatherReads, so the scales listed match those the
                // real read would visit.
                if (nw >= W && nh >= H) break;
            }
        }
        catch (Exception ex) { info.Add("예외: " + ex.Message); }
        return info;
    }

    /// <summary>
    /// 번호판 검출: carCrop → 320² 레터박스 → conf 내림차순 상위 topK.
    /// 좌표는 carCrop 기준(레터박스 보정 완료).
    /// </summary>
    private List<(int x, int y, int w, int h, float conf)> DetectPlateCandidates(Mat carCrop, int topK)
    {
        var res = new List<(int, int, int, int, float)>();
        // Letterbox scale factor. Example: a 640×480 crop gives scale 0.5, resized to 320×240,
        // with pw 0 and ph 40.
        double scale = Math.Min((double)DetSize / carCrop.Width, (double)DetSize / carCrop.Height);
        int nw = Math.Max(1, (int)Math.Round(carCrop.Width * scale));
        int nh = Math.Max(1, (int)Math.Round(carCrop.Height * scale));
        int pw = (DetSize - nw) / 2;
        int ph = (DetSize - nh) / 2;
        // The canvas is filled with gray 114 so the padding around the resized crop has a fixed
        // value.
        using var canvas = new Mat(DetSize, DetSize, MatType.CV_8UC3, new Scalar(114, 114, 114));
        using (var rs = new Mat()) { Cv2.Resize(carCrop, rs, new Size(nw, nh), 0, 0, InterpolationFlags.Linear); using var roi = new Mat(canvas, new Rect(pw, ph, nw, nh)); rs.CopyTo(roi); }

        var input = ToTensor(canvas, DetSize, DetSize, normalize: false);
        // The canvas is already 320×320, so ToTensor only converts it to RGB in CHW order with
        // values in [0,1]; no mean normalisation is applied.
        using var outs = _det!.Run([NamedOnnxValue.CreateFromTensor(_detIn, input)]);
        var t = outs.First().AsTensor<float>();
        var arr = t.ToArray();
        // Expects the first output as [1,N,cols], with each row holding a normalised cx, cy, w, h
        // and a confidence; with any other rank, only one row is read.
        int N = t.Dimensions.Length == 3 ? t.Dimensions[1] : 1;
        int cols = t.Dimensions[^1];
        if (cols < 5 || N < 1) return res;
        for (int i = 0; i < N && res.Count < topK; i++)
        {
            int o = i * cols;
            float conf = arr[o + 4];
            if (conf < DetConf) break; // conf 내림차순 — 이하는 쓸모없음
            // Undoes the letterbox mapping. Example, with scale 0.5 and ph 40: a row (0.5, 0.5,
            // 0.25, 0.1) gives cx 160, cy 160, w 80, h 32, which maps to x0 240, y0 208, bw 160,
            // bh 64 in crop pixels.
            float cx = arr[o] * DetSize, cy = arr[o + 1] * DetSize, w = arr[o + 2] * DetSize, h = arr[o + 3] * DetSize;
            int x0 = (int)Math.Round((cx - w / 2 - pw) / scale);
            int y0 = (int)Math.Round((cy - h / 2 - ph) / scale);
            int bw = (int)Math.Round(w / scale), bh = (int)Math.Round(h / scale);
            x0 = Math.Clamp(x0, 0, carCrop.Width - 1); y0 = Math.Clamp(y0, 0, carCrop.Height - 1);
            bw = Math.Clamp(bw, 1, carCrop.Width - x0); bh = Math.Clamp(bh, 1, carCrop.Height - y0);
            // Boxes under 8×4 px after clamping are skipped but do not end the loop, so later rows
            // can still fill topK.
            if (bw < 8 || bh < 4) continue;
            res.Add((x0, y0, bw, bh, conf));
        }
        return res;
    }

    // 검출 박스 → padded 크롭 → OCR → 그리디 CTC.
    // 반환: (텍스트, 확신도, 원본 좌표 박스[x0,y0,x1,y1] — padding 포함)
    private (string? Text, float Conf, int[] Box) OcrCandidate(Mat carCrop, int bx, int by, int bw, int bh, int ox, int oy)
    {
        // padding 6% + 크롭 경계 clamp, Box = 원본 좌표
        int px = (int)(bw * 0.06), py = (int)(bh * 0.06);
        // Pads each side by 6% of the box size, clipped to the crop. Example: a 160×64 box gets 9
        // px of horizontal and 3 px of vertical padding.
        int x0 = Math.Max(0, bx - px), y0 = Math.Max(0, by - py);
        int x1 = Math.Min(carCrop.Width, bx + bw + px), y1 = Math.Min(carCrop.Height, by + bh + py);
        // Adds the window origin so the returned box is in frame coordinates, even when the read
        // fails.
        var box = new[] { ox + x0, oy + y0, ox + x1, oy + y1 };
        if (x1 - x0 < 8 || y1 - y0 < 4) return (null, 0f, box);
        using var padded = new Mat(carCrop, new Rect(x0, y0, x1 - x0, y1 - y0));
        var read = ReadPlate(padded);
        return (read.Text, read.Conf, box);
    }

    private (string? Text, float Conf) ReadPlate(Mat plateCrop)
    {
        // The OCR output is read as [1,T,D], one row of D class scores per time step.
        var input = ToTensorGray(plateCrop, OcrW, OcrH);
        using var outs = _ocr!.Run([NamedOnnxValue.CreateFromTensor(_ocrIn, input)]);
        var t = outs.First().AsTensor<float>();
        int T = t.Dimensions[1], D = t.Dimensions[2];
        var arr = t.ToArray();
        int blank = _charset.Length; // 블랭크 인덱스 == len(charset)
        var sb = new StringBuilder(MaxLen);
        float minConf = 1f;
        int last = -1;
        for (int ti = 0; ti < T; ti++)
        {
            int o = ti * D;
            // 최대 로짓 위치만 선택(argmax), 확신도는 출력 글자별 softmax의 최소값.
            float best = float.MinValue; int bestI = 0;
            for (int i = 0; i < D; i++) if (arr[o + i] > best) { best = arr[o + i]; bestI = i; }
            // Greedy CTC decoding: blanks are skipped and repeats collapse unless a blank comes
            // between them. Example: argmax steps a,a,blank,a,b decode to "aab".
            if (bestI == blank || bestI == last) { last = bestI; continue; }
            // An index that is neither a character nor the blank is skipped; it still updates
            // last, so an immediate repeat of it is also skipped.
            if (bestI >= 0 && bestI < _charset.Length)
            {
                double s = 0;
                // Softmax computed relative to the maximum logit, which avoids overflow in Exp.
                // Example: logits 2,0,0 give s = 1 + 2e⁻² ≈ 1.271, so p ≈ 0.787.
                for (int i = 0; i < D; i++) s += Math.Exp(arr[o + i] - best);
                float p = (float)(1.0 / s); // exp(0)/Σexp = 글자 softmax 확률
                sb.Append(_charset[bestI]); if (p < minConf) minConf = p;
            }
            last = bestI;
        }
        // A read's confidence is its weakest character's probability, so one uncertain character
        // pulls the whole plate below OcrConf.
        return sb.Length == 0 ? (null, 0f) : (sb.ToString(), minConf);
    }

    // ---- 전처리 ----
    // gray: grayscale → 종횡비 유지 resize Linear → 좌상단 정렬 0 패딩 → /255
    // → NCHW[1,1,H,W].
    private static DenseTensor<float> ToTensorGray(Mat src, int w, int h)
    {
        using var gs = new Mat();
        if (src.Channels() == 1) src.CopyTo(gs);
        else Cv2.CvtColor(src, gs, ColorConversionCodes.BGR2GRAY);
        // Example: a 300×100 crop gives r0 = min(0.64, 0.96) = 0.64 and resizes to 192×64, leaving
        // rows 64–95 as zero padding.
        double r0 = Math.Min((double)w / gs.Width, (double)h / gs.Height);
        int rw = Math.Max(1, (int)(gs.Width * r0)), rh = Math.Max(1, (int)(gs.Height * r0));
        using var resized = new Mat();
        Cv2.Resize(gs, resized, new Size(rw, rh), 0, 0, InterpolationFlags.Linear);
        // The image is aligned to the top-left corner with zero padding; the detector path instead
        // centres its image on gray 114.
        using var canvas = new Mat(h, w, MatType.CV_8UC1, new Scalar(0));
        using (var roi = new Mat(canvas, new Rect(0, 0, rw, rh))) resized.CopyTo(roi);
        using var f32 = new Mat();
        canvas.ConvertTo(f32, MatType.CV_32FC1, 1.0 / 255.0);
        var data = new float[h * w];
        // Marshal.Copy needs contiguous memory, so a non-contiguous Mat is cloned into a
        // contiguous one first.
        if (f32.IsContinuous()) Marshal.Copy(f32.Data, data, 0, h * w);
        else { using var c = f32.Clone(); Marshal.Copy(c.Data, data, 0, h * w); }
        return new DenseTensor<float>(data, [1, 1, h, w]);
    }

    // src(BGR8) → resize(w,h) → [0,1] CHW → (x-0.5)/0.5(normalize시).
    private static DenseTensor<float> ToTensor(Mat src, int w, int h, bool normalize)
    {
        using var resized = new Mat();
        // When the source is already the target size, it is copied as is and the resize is
        // skipped, which is the case for the detector canvas.
        if (src.Width != w || src.Height != h) Cv2.Resize(src, resized, new Size(w, h), 0, 0, InterpolationFlags.Linear);
        else src.CopyTo(resized);
        using var rgb = new Mat(); Cv2.CvtColor(resized, rgb, ColorConversionCodes.BGR2RGB);
        using var f32 = new Mat(); rgb.ConvertTo(f32, MatType.CV_32FC3, 1.0 / 255.0);
        var data = new float[3 * h * w];
        // Splitting into channel planes turns OpenCV's interleaved HWC layout into consecutive
        // planes, one per channel, for CHW order.
        var planes = Cv2.Split(f32); // 3 × CV_32FC1
        try
        {
            for (int c = 0; c < 3; c++)
            {
                if (planes[c].IsContinuous()) Marshal.Copy(planes[c].Data, data, c * h * w, h * w);
                else { using var cl = planes[c].Clone(); Marshal.Copy(cl.Data, data, c * h * w, h * w); }
            }
        }
        finally { foreach (var p in planes) p.Dispose(); }
        // Maps [0,1] to [-1,1]; the only call in this class passes false.
        if (normalize) for (int i = 0; i < data.Length; i++) data[i] = (data[i] - 0.5f) / 0.5f;
        return new DenseTensor<float>(data, [1, 3, h, w]);
    }

    /// <summary>
    /// 한 번의 스캔에서 차량 바운드별로 판독한 번호판.
    /// Plate가 null이면 해당 차량 번호판 미판독(차량 바운드는 그대로 유지).
    /// 좌표는 원본 프레임 기준.
    /// </summary>
    public sealed record PlateHit(int[] VehicleBox, string? Plate, float Conf, int[]? PlateBox);

    /// <summary>
    /// Disposes both sessions; either one may be null if loading never happened.
    /// </summary>
    public void Dispose() { _det?.Dispose(); _ocr?.Dispose(); }
}
