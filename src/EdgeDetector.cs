/*
 * Runs an ONNX instance-segmentation model on a BGR frame, turns its output into per-vehicle
 * binary masks at frame size, and counts those masks against polygon parking spaces. A frame goes
 * through Preprocess (optional CLAHE and gamma), Letterbox, a planar float tensor, the session
 * run, box decoding, optional NMS, mask assembly from prototype maps, and finally Dedupe.
 * InferDedupe is the shared core: DetectVehicles reduces its result to boxes, and Detect measures
 * how much of each mask lies inside each space. Every Det owns its mask Mat, and both detection
 * methods dispose all of them before returning.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using Point = OpenCvSharp.Point;
using Size = OpenCvSharp.Size;
using OpenCvSharp.Dnn;
using System.Runtime.InteropServices;

namespace ParkingCapture;

/// YOLO26-seg ONNX를 OnnxRuntime으로 직접 실행. (Python: detect_edge.py — ultralytics predict 재현)
/// - letterbox(회색 114) + "BGR원본 그대로 → CLAHE(L채널) → gamma → RGB"
/// - 동일 클래스(car/bus/truck/motorcycle) NMS(conf 0.01, iou 0.7)
/// - NMS 통과 박스별 마스크 = det32 @ proto32 → sigmoid → 원본 크기, 좌표 0.5 임계
public sealed class EdgeDetector : IDisposable
{
    /// <summary>
    /// Class ids that count as vehicles. Both decoding branches drop any detection whose class is
    /// not in this list.
    /// </summary>
    private static readonly int[] VehicleClasses = { 2, 3, 5, 7 }; // car/motorcycle/bus/truck (COCO)
    /// <summary>
    /// IoU threshold passed to NMSBoxes. It only matters for the raw channel-by-anchor layout,
    /// because the row-per-detection layout keeps every row.
    /// </summary>
    private const float NmsIou = 0.7f;  // edge NMS iou
    /// <summary>
    /// Score floor used during decoding. In the raw layout it is also NMSBoxes' score threshold.
    /// Public minConf filters apply later, on top of it.
    /// </summary>
    private const float InferConf = 0.01f;   // 추론 conf 하한 (ultralytics predict 기본)

    /// <summary>
    /// Created once and reused for every frame. Dispose releases it.
    /// </summary>
    private readonly InferenceSession _sess;
    /// <summary>
    /// Only the first model input is fed.
    /// </summary>
    private readonly string _inputName;
    private readonly int _imgsz;
    private readonly DetectParams _p;

    /// <summary>
    /// Throws FileNotFoundException before touching the runtime if the model file is missing. A
    /// non-positive imgsz falls back to 1600, and a null params object is replaced by a default
    /// DetectParams.
    /// </summary>
    public EdgeDetector(string onnxPath, int imgsz, DetectParams p)
    {
        if (!File.Exists(onnxPath)) throw new FileNotFoundException("ONNX 모델 없음: " + onnxPath);
        _sess = OrtSession.Create(onnxPath);
        _inputName = _sess.InputMetadata.Keys.First();
        _imgsz = imgsz > 0 ? imgsz : 1600;
        _p = p ?? new DetectParams();
    }

    public static string DefaultModelPath =>
        Path.Combine(AppContext.BaseDirectory, "yolo26m-seg.onnx");

    // ---------------- 전처리 ----------------
    private Mat Preprocess(Mat bgr)
    {
        // Works on a clone so the caller's frame is never altered. The caller disposes the
        // returned Mat, which is a plain copy when both steps are disabled.
        Mat work = bgr.Clone();
        // CLAHE runs only on the Lab lightness channel with 8x8 tiles, so contrast changes without
        // shifting hue. A ClaheClip of zero or less skips it.
        if (_p.ClaheClip > 0)
        {
            using var lab = new Mat();
            Cv2.CvtColor(work, lab, ColorConversionCodes.BGR2Lab);
            var ch = Cv2.Split(lab);
            using var clahe = Cv2.CreateCLAHE(_p.ClaheClip, new Size(8, 8));
            clahe.Apply(ch[0], ch[0]);
            Cv2.Merge(ch, lab);
            Cv2.CvtColor(lab, work, ColorConversionCodes.Lab2BGR);
            // The channel Mats from Split are new objects and must be released here.
            foreach (var c in ch) c.Dispose();
        }
        // Skipped when Gamma is zero or negative, or within 1e-6 of 1, where the table would be
        // the identity.
        if (_p.Gamma > 0 && Math.Abs(_p.Gamma - 1.0) > 1e-6)
        {
            using var lut = new Mat(1, 256, MatType.CV_8UC1);
            var ix = lut.GetGenericIndexer<byte>();
            // Maps i to 255·(i/255)^(1/Gamma), truncated to a byte. For example, Gamma 2 maps 64
            // to 127, brightening dark tones. Math.Min keeps rounding from exceeding 255.
            for (int i = 0; i < 256; i++)
                ix[0, i] = (byte)Math.Min(255, Math.Pow(i / 255.0, 1.0 / _p.Gamma) * 255.0);
            Cv2.LUT(work, lut, work);
        }
        return work;
    }

    // ---------------- letterbox (ultralytics) + NCHW float ----------------
    private (Mat padded, int padX, int padY, Size inner) Letterbox(Mat im)
    {
        int srcH = im.Height, srcW = im.Width;
        // One scale factor fits the larger side into _imgsz, which preserves the aspect ratio.
        double r = Math.Min((double)_imgsz / srcH, (double)_imgsz / srcW);
        int nw = (int)Math.Round(srcW * r), nh = (int)Math.Round(srcH * r);
        // Padding is only the remainder modulo 32, so the result is the smallest 32-aligned size
        // around the resized image, not an _imgsz square. Example: 1920x1080 at 1600 gives r≈0.833
        // and a 1600x900 resize; dh = 700 % 32 = 28, so 14 rows go on top and 14 on the bottom,
        // giving 1600x928.
        double dw = (_imgsz - nw) % 32, dh = (_imgsz - nh) % 32;
        double dwH = dw / 2.0, dhH = dh / 2.0;
        // The ±0.1 nudges send an odd pixel to the bottom or right. For example, dh 27 gives top
        // 13 and bottom 14.
        int top = (int)Math.Round(dhH - 0.1), bottom = (int)Math.Round(dhH + 0.1);
        int left = (int)Math.Round(dwH - 0.1), right = (int)Math.Round(dwH + 0.1);
        using var resized = new Mat();
        Cv2.Resize(im, resized, new Size(nw, nh), 0, 0, InterpolationFlags.Linear);
        var padded = new Mat();
        Cv2.CopyMakeBorder(resized, padded, top, bottom, left, right, BorderTypes.Constant, Scalar.All(114));
        // Left and top padding plus the resized size are returned so masks can later be cropped
        // back to image content.
        return (padded, left, top, new Size(nw, nh));
    }

    /// <summary>
    /// Applies the logistic function element-wise through whole-matrix operations, writing back
    /// into m. At x = 0 the result is 0.5, so the later 0.5 threshold equals a raw logit of zero.
    /// </summary>
    private static void SigmoidInPlace(Mat m)
    {
        // 1 / (1 + exp(-x))  — in-place
        Cv2.Multiply(m, Scalar.All(-1.0), m);
        Cv2.Exp(m, m);
        Cv2.Add(m, Scalar.All(1.0), m);
        using var one = new Mat(m.Size(), m.Type(), Scalar.All(1.0));
        Cv2.Divide(one, m, m);
    }

    // ---------------- 재사용 추론 코어 (NMS+마스크+dedupe) ----------------
    private readonly struct Det
    {
        /// <summary>
        /// Mask is a frame-sized 8-bit 0/255 Mat owned by this record. Area is its nonzero count,
        /// and Bbox is the bounding rect of mask pixels rather than the model's box.
        /// </summary>
        public readonly Mat Mask; public readonly float Conf; public readonly int Area; public readonly Rect Bbox;
        public Det(Mat m, float c, int a, Rect b) { Mask = m; Conf = c; Area = a; Bbox = b; }
    }

    /// <summary>
    /// Returns deduplicated detections with frame-sized masks. The caller must dispose every Mask.
    /// </summary>
    private List<Det> InferDedupe(Mat colorFrame)
    {
        int origW = colorFrame.Width, origH = colorFrame.Height;
        using var prep = Preprocess(colorFrame);             // BGR 전처리
        var (lb, padX, padY, inner) = Letterbox(prep);       // letterbox 1600
        int lh = lb.Height, lw = lb.Width;

        // --- NCHW float: ultralytics ≡ BGR2RGB 후 블롭 ---
        var data = new float[3 * lh * lw];
        // The letterboxed Mat is disposed when this block ends, after its pixels have been
        // flattened into data.
        using (lb) using (var rgb = new Mat())
        {
            Cv2.CvtColor(lb, rgb, ColorConversionCodes.BGR2RGB);
            using var f32 = new Mat();
            rgb.ConvertTo(f32, MatType.CV_32FC3, 1.0 / 255.0);
            var chs = Cv2.Split(f32);
            for (int c = 0; c < 3; c++)
            {
                using var m = chs[c].IsContinuous() ? chs[c] : chs[c].Clone();
                // Each channel plane is copied to offset c·H·W, which produces the planar layout
                // the tensor expects.
                Marshal.Copy(m.Data, data, c * lh * lw, lh * lw);   // HxW float 순서 평탄화
                chs[c].Dispose();
            }
        }
        // A batch of one at the padded size, which can differ from _imgsz on either axis.
        var input = new DenseTensor<float>(data, new[] { 1, 3, lh, lw });

        // Run 결과(DisposableNamedOnnxValue)와 텐서 float[]를 안전하게 꺼내며, Run 스코프 끝에 dispose (lease 누수 방지)
        Tensor<float> out0, proto;
        float[] out0Copy;
        float[] protoCopy;
        int protoNM, side, C, A, no;
        bool det2axis;

        // Outputs are picked by rank: the first 3-D tensor holds detections and the first 4-D
        // tensor holds mask prototypes. Both are copied to managed arrays before the results are
        // disposed.
        using (var results = _sess.Run(new[] { NamedOnnxValue.CreateFromTensor(_inputName, input) }))
        {
            out0 = results.First(r => r.AsTensor<float>().Dimensions.Length == 3).AsTensor<float>();
            proto = results.First(r => r.AsTensor<float>().Dimensions.Length == 4).AsTensor<float>();
            C = out0.Dimensions[1]; A = out0.Dimensions[2];
            protoNM = proto.Dimensions[2]; side = proto.Dimensions[3];
            // 네이티브 메모리 복사 후 results dispose
            out0Copy = out0.ToArray();
            protoCopy = proto.ToArray();
        }
        // Mask coefficients per detection. protoMat below also takes this as the prototype channel
        // count.
        no = 32;
        // The layout is inferred from shape. More rows than columns means one row per detection
        // (for example [1, N, 38] with N > 38); otherwise rows are channels and columns are
        // anchors.
        det2axis = C > A;

        var rects = new List<Rect>();
        var scores = new List<float>();
        var maskCoefs = new List<float[]>();
        if (det2axis) // [N,6+32]: x1,y1,x2,y2,conf,cls + 32 mask   (yolo26 end2end: NMS-free)
        {
            int nA = C;
            for (int ai = 0; ai < nA; ai++)
            {
                // Each detection occupies A consecutive floats.
                int off = ai * A;
                float maxConf = out0Copy[off + 4];
                if (maxConf < InferConf) continue;
                // The class id is stored as a float and is rounded before lookup.
                int cls = (int)MathF.Round(out0Copy[off + 5]);
                if (Array.IndexOf(VehicleClasses, cls) < 0) continue;
                float x1 = out0Copy[off], y1 = out0Copy[off + 1], x2 = out0Copy[off + 2], y2 = out0Copy[off + 3];
                // Corner coordinates are truncated to ints and become x, y, width and height in
                // letterbox pixels.
                rects.Add(new Rect((int)x1, (int)y1, (int)(x2 - x1), (int)(y2 - y1)));
                scores.Add(maxConf);
                var coef = new float[no];
                for (int k = 0; k < no; k++) coef[k] = out0Copy[off + 6 + k];
                maskCoefs.Add(coef);
            }
        }
        else // [4+80+32,A]: cx,cy,w,h + 80 cls + 32 mask
        {
            int nA = A;
            float At(int row, int ai) => out0Copy[row * nA + ai]; // strided access
            for (int ai = 0; ai < nA; ai++)
            {
                // 차량 클래스 중 최대 점수
                float best = 0f; int bestCls = -1;
                for (int k = 0; k < VehicleClasses.Length; k++)
                {
                    float v = At(4 + VehicleClasses[k], ai); if (v > best) { best = v; bestCls = VehicleClasses[k]; }
                }
                // bestCls stays -1 when every vehicle score is 0 or below.
                if (best < InferConf || bestCls < 0) continue;
                // 차량 클래스 점수가 전체 80 클래스(4..83) 중 최대여야 함
                bool isMaxVeh = true;
                // The strict > means that a tie with a non-vehicle class still keeps the anchor.
                for (int k = 4; k < 84; k++) { if (At(k, ai) > best) { isMaxVeh = false; break; } }
                if (!isMaxVeh) continue;
                float cx = At(0, ai), cy = At(1, ai), bw = At(2, ai), bh = At(3, ai);
                // Center format is converted to a top-left origin, with truncation.
                rects.Add(new Rect((int)(cx - bw / 2f), (int)(cy - bh / 2f), (int)bw, (int)bh));
                scores.Add(best);
                var coef = new float[no];
                for (int k = 0; k < no; k++) coef[k] = At(84 + k, ai);
                maskCoefs.Add(coef);
            }
        }

        var dets = new List<Det>();
        if (rects.Count > 0)
        {
            int[] idx;
            // End-to-end rows skip NMS and keep every decoded row in order.
            if (det2axis) idx = Enumerable.Range(0, rects.Count).ToArray();
            else CvDnn.NMSBoxes(rects, scores, InferConf, NmsIou, out idx);

            int nKeep = idx.Length;
            using var maskCoefMat = new Mat(nKeep, no, MatType.CV_32FC1);
            {
                var mix = maskCoefMat.GetGenericIndexer<float>();
                for (int ki = 0; ki < nKeep; ki++)
                {
                    var mc = maskCoefs[idx[ki]];
                    for (int k = 0; k < no; k++) mix[ki, k] = mc[k];
                }
            }
            using var protoMat = new Mat(no, protoNM * side, MatType.CV_32FC1);
            // The whole prototype tensor becomes a 32 × (H·W) matrix, one flattened prototype map
            // per row.
            Marshal.Copy(protoCopy, 0, protoMat.Data, protoCopy.Length);
            using var maskFlat = new Mat();
            using var noSrc3 = new Mat();
            // Row ki of the product holds the linear mask logits for kept detection ki. noSrc3 is
            // an empty addend weighted 0.
            Cv2.Gemm(maskCoefMat, protoMat, 1.0, noSrc3, 0.0, maskFlat, GemmFlags.None);

            for (int ki = 0; ki < nKeep; ki++)
            {
                using var row = maskFlat.Row(ki);
                using var proto32 = row.Clone();
                using var protoMap = proto32.Reshape(1, protoNM); // 160x160
                SigmoidInPlace(protoMap);
                using var up = new Mat();
                // Upsampled to the full padded size so it lines up with boxes in letterbox
                // coordinates.
                Cv2.Resize(protoMap, up, new Size(lw, lh), 0, 0, InterpolationFlags.Linear); // letterbox 좌표계 1600²
                // letterbox 크롭: pad_x/pad_y → [pad_x : pad_x+리사이즈 폭]
                // bbox 밖을 0으로 둔 뒤 패딩을 잘라 원본 크기로 리샘플 (Ultralytics process_mask letterbox crop-and-resize)
                Rect r = rects[idx[ki]] & new Rect(0, 0, lw, lh);   // bbox (letterbox 좌표)
                using var origFull = new Mat(lh, lw, MatType.CV_32FC1, Scalar.All(0.0));
                // The box was clipped to the padded frame, so an empty intersection leaves an
                // all-zero map, which the area check below drops.
                if (r.Width > 0 && r.Height > 0) { using var upR = up[r]; using var fullR = origFull[r]; upR.CopyTo(fullR); }   // up: letterbox 좌표의 원본 값
                Rect boxOrig = new Rect(padX, padY, inner.Width, inner.Height);     // 패딩 제외(오른쪽·아래 패딩이 1 더 클 수 있음)
                using var crop = new Mat(origFull, boxOrig);               // 패딩 제외 영역 CV_32FC1
                using var origMask = new Mat();
                // A single linear resize to frame size undoes the letterbox scale without
                // recomputing r.
                Cv2.Resize(crop, origMask, new Size(origW, origH), 0, 0, InterpolationFlags.Linear);

                var maskBin = new Mat();
                // Writes 255 where the probability is strictly above 0.5. The output is still
                // float and is converted to 8-bit next.
                Cv2.Threshold(origMask, maskBin, 0.5, 255, ThresholdTypes.Binary);
                maskBin.ConvertTo(maskBin, MatType.CV_8UC1, 1.0, 0);
                int area = Cv2.CountNonZero(maskBin);
                // A mask that vanished after cropping or thresholding is dropped and its Mat
                // freed.
                if (area <= 0) { maskBin.Dispose(); continue; }
                Rect bbox = Cv2.BoundingRect(maskBin);
                dets.Add(new Det(maskBin, scores[idx[ki]], area, bbox));
            }
        }
        return Dedupe(dets);
    }

    // ---------------- 차량 박스(완전포함 제외) ----------------
    /// Python detect_edge._detect 를 C#으로 재현 — 신뢰도 이상 박스 반환
    public List<VehicleBox> DetectVehicles(Mat colorFrame, double minConf = 0.25)
    {
        var res = new List<VehicleBox>();
        // Every mask is disposed whether or not it passes minConf. Returned boxes are mask
        // bounding rects in frame pixels.
        foreach (var d in InferDedupe(colorFrame))
        {
            if (d.Conf >= minConf)
                res.Add(new VehicleBox { X = d.Bbox.X, Y = d.Bbox.Y, W = d.Bbox.Width, H = d.Bbox.Height, Conf = d.Conf });
            d.Mask.Dispose();
        }
        return res;
    }

    // ---------------- 메인 detect ----------------
    /// colorFrame: BGR 원본. 반환: 공간별 결과.
    public List<DetectResult> Detect(Mat colorFrame, List<SpaceDto> spaces,
        double defThr, double defConf, List<VehicleBox>? outBoxes = null)
    {
        int origW = colorFrame.Width, origH = colorFrame.Height;
        // The masks are frame-sized, so they can be ANDed directly with a polygon mask of the same
        // size.
        var dets = InferDedupe(colorFrame); // 원본 크기 마스크 + 모든 dets
        var results = new List<DetectResult>();
        // Detections counted in at least one space. Used only to set the Counted flag in outBoxes.
        var used = new HashSet<Det>();

        foreach (var sp in spaces)
        {
            double minConf = sp.MinConfidence ?? defConf;
            double thr = sp.OccupyThreshold ?? defThr;

            using var spaceMask = new Mat(origH, origW, MatType.CV_8UC1, Scalar.All(0.0));
            // Vertices are truncated to ints and filled as one polygon at frame size.
            var pts = sp.Points.Select(p => new Point((int)p[0], (int)p[1])).ToArray();
            Cv2.FillPoly(spaceMask, new[] { pts }, Scalar.All(255.0));

            int occ = 0;
            foreach (var d in dets)
            {
                if (d.Conf < minConf) continue;
                // Comparison is limited to the detection's box, which holds all its mask pixels.
                // The ROI Mats share memory with the full masks, so nothing is copied.
                Rect inter = d.Bbox & new Rect(0, 0, origW, origH);
                if (inter.Width <= 0 || inter.Height <= 0) continue;
                using var spc = new Mat(spaceMask, inter);
                using var dmk = new Mat(d.Mask, inter);
                using var inside = new Mat();
                Cv2.BitwiseAnd(spc, dmk, inside);
                int ov = Cv2.CountNonZero(inside);
                // Measures the share of the vehicle mask inside the space, not the share of the
                // space that is covered. A 10000-pixel mask with 6000 pixels inside gives 0.6,
                // which counts at thr 0.5. One detection can count toward several spaces.
                if ((double)ov / d.Area >= thr) { occ++; used.Add(d); }
            }

            // ForceOccupied replaces the count with Capacity, or with 1 when Capacity is not
            // positive. Otherwise the count is capped at a positive Capacity.
            if (sp.ForceOccupied) occ = sp.Capacity > 0 ? sp.Capacity : 1;
            else if (sp.Capacity > 0) occ = Math.Min(occ, sp.Capacity);

            results.Add(new DetectResult { SpaceId = sp.Id ?? 0, OccupiedCount = occ, Occupied = occ > 0 });
        }

        // Receives every deduplicated detection regardless of confidence. Counted marks those that
        // filled at least one space.
        if (outBoxes != null)
            foreach (var d in dets)
                outBoxes.Add(new VehicleBox { X = d.Bbox.X, Y = d.Bbox.Y, W = d.Bbox.Width, H = d.Bbox.Height, Conf = d.Conf, Counted = used.Contains(d) });

        // The masks are released here and no Det leaves this method.
        foreach (var d in dets) d.Mask.Dispose();
        return results;
    }

    // ---------------- dedupe (IoU 또는 한쪽이 다른 쪽 안에 포함) ----------------
    private List<Det> Dedupe(List<Det> dets)
    {
        // Greedy pass: higher confidence is kept first, so in any overlapping pair the
        // lower-confidence detection is the one dropped, even if it is larger.
        var sorted = dets.OrderByDescending(d => d.Conf).ToList();
        var keep = new List<Det>();
        foreach (var d in sorted)
        {
            bool drop = false;
            foreach (var k in keep)
            {
                // bbox로 bitwiseAnd → mask 픽셀 공유 개수 (Python 마스크 AND 카운트)
                Rect inter = d.Bbox & k.Bbox;
                // Boxes enclose all mask pixels, so disjoint boxes mean no shared pixels.
                if (inter.Width <= 0 || inter.Height <= 0) continue;
                using var aM = new Mat(d.Mask, inter);
                using var bM = new Mat(k.Mask, inter);
                using var andM = new Mat();
                Cv2.BitwiseAnd(aM, bM, andM);
                int inter1 = Cv2.CountNonZero(andM);
                if (inter1 == 0) continue;
                // Example: areas 8000 and 10000 sharing 6000 pixels give IoU 6000/12000 = 0.5 and
                // an area ratio of 0.8. The candidate is dropped if 0.5 reaches DedupeIou, or if
                // it reaches DedupeIouLo while 0.8 reaches DedupeArea.
                double iou = (double)inter1 / (d.Area + k.Area - inter1);
                double ar = (double)Math.Min(d.Area, k.Area) / Math.Max(d.Area, k.Area);
                if (iou >= _p.DedupeIou || (iou >= _p.DedupeIouLo && ar >= _p.DedupeArea)) { drop = true; break; }
                if (_p.DedupeContain > 0)
                {
                    Rect small, big;
                    int smallArea;
                    // With equal areas, d is treated as the smaller one.
                    if (d.Area > k.Area) { small = k.Bbox; big = d.Bbox; smallArea = k.Area; }
                    else { small = d.Bbox; big = k.Bbox; smallArea = d.Area; }
                    double cov = (double)inter1 / smallArea;          // 작은 마스크가 큰 마스크에 갇힌 비율
                    // Tolerance scales with the smaller box. DedupeNestTol 0.1 on a 100-pixel-wide
                    // box lets it extend 10 pixels past the bigger box horizontally.
                    double tol = _p.DedupeNestTol * Math.Max(1, small.Width), tolY = _p.DedupeNestTol * Math.Max(1, small.Height);
                    if (small.Left >= big.Left - tol && small.Top >= big.Top - tolY && small.Right <= big.Right + tol && small.Bottom <= big.Bottom + tolY && cov >= _p.DedupeContain)
                    { drop = true; break; }
                }
            }
            // Masks of dropped candidates are freed here. Kept ones pass to the caller, who must
            // dispose them.
            if (!drop) keep.Add(d); else d.Mask.Dispose();
        }
        return keep;
    }

    /// <summary>
    /// Releases the inference session. Per-frame Mats are released inside the detection methods.
    /// </summary>
    public void Dispose() => _sess.Dispose();
}
