/*
 * Runs an RT-DETR ONNX model on a frame to find vehicle boxes, then uses those boxes to mark
 * parking spaces judged empty as occupied. DetectVehicles builds a CHW tensor, runs the session
 * created once in the constructor, and maps kept queries back to frame pixels. FillMisses compares
 * those boxes with each space polygon through BoxPolyOverlap. The instance owns the session and
 * releases it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;
using Point = OpenCvSharp.Point;
using Size = OpenCvSharp.Size;

namespace ParkingCapture;

/// <summary>RT-DETR-L ONNX(80클래스 COCO) 추론. NMS-free — post-process 없음.
/// 출력 (1, 300, 6): [cx, cy, w, h, conf, cls] (0~1 정규화).</summary>
public sealed class RtdetrDetector : IDisposable
{
    /// <summary>
    /// Model input side; the tensor shape and the per-channel offsets below all derive from it.
    /// </summary>
    private const int Imgsz = 640;
    private static readonly int[] VehicleClasses = { 2, 3, 5, 7 }; // COCO: car, motorcycle, bus, truck
    private readonly InferenceSession _sess;
    private readonly string _inputName;

    public RtdetrDetector(string onnxPath)
    {
        if (!File.Exists(onnxPath)) throw new FileNotFoundException("RT-DETR ONNX 모델 없음: " + onnxPath);
        _sess = OrtSession.Create(onnxPath);
        // The first declared input name is used for every Run call.
        _inputName = _sess.InputMetadata.Keys.First();
    }

    public static string DefaultModelPath
    {
        get { return Path.Combine(AppContext.BaseDirectory, "rtdetr-l.onnx"); }
    }

    /// <param name="colorFrame">BGR 컬러 프레임. 입력은 640×640으로 리사이즈(레터박스 없음).</param>
    /// <param name="minConf">이 값 미만 신뢰도의 검출은 버림</param>
    public List<(Rect box, float conf)> DetectVehicles(Mat colorFrame, double minConf)
    {
        int canvasW = colorFrame.Width, canvasH = colorFrame.Height;
        using var resized = new Mat();
        Cv2.Resize(colorFrame, resized, new Size(Imgsz, Imgsz), 0, 0, InterpolationFlags.Linear);
        using var rgb = new Mat();
        Cv2.CvtColor(resized, rgb, ColorConversionCodes.BGR2RGB);
        using var norm = new Mat();
        rgb.ConvertTo(norm, MatType.CV_32FC3, 1.0 / 255.0);

        // HWC → CHW
        var input = new float[3 * Imgsz * Imgsz];
        Mat[] planes = Cv2.Split(norm);
        for (int k = 0; k < 3; k++)
        {
            // Marshal.Copy reads raw contiguous memory, so a non-continuous plane is cloned first;
            // plane k fills offset k*640*640, giving R, G, B channel blocks in order.
            using (var plane = planes[k].IsContinuous() ? planes[k] : planes[k].Clone())
            {
                Marshal.Copy(plane.Data, input, k * Imgsz * Imgsz, Imgsz * Imgsz);
                planes[k].Dispose();
            }
        }
        var tensor = new DenseTensor<float>(input, new[] { 1, 3, Imgsz, Imgsz });
        var boxes = new List<(Rect box, float conf)>();

        using (var outputs = _sess.Run(new[] { NamedOnnxValue.CreateFromTensor(_inputName, tensor) }))
        {
            // 출력 [1, 300, 6]: 행 = 쿼리, 열 = {cx, cy, w, h, conf, cls}
            var output = outputs.First(v => v.AsTensor<float>().Dimensions.Length == 3).AsTensor<float>();
            int rows = output.Dimensions[1];
            int stride = output.Dimensions[2];
            float[] data = output.ToArray();
            for (int j = 0; j < rows; j++)
            {
                int o = j * stride;
                float conf = data[o + 4];
                if (conf < minConf) continue;
                // The class id arrives as a float and is rounded to the nearest integer before it
                // is matched.
                int cls = (int)MathF.Round(data[o + 5]);
                if (Array.IndexOf(VehicleClasses, cls) < 0) continue;
                // Output is scaled by the original frame size rather than 640, because there is no
                // letterbox; on a 1920x1080 frame, cx=0.5 and w=0.1 give cx=960, w=192 and a left
                // edge of 864.
                float cx = data[o] * canvasW;
                float cy = data[o + 1] * canvasH;
                float w = data[o + 2] * canvasW;
                float h = data[o + 3] * canvasH;
                // Casts truncate toward zero and boxes are not clipped, so edges may fall outside
                // the frame.
                boxes.Add((new Rect((int)(cx - w / 2f), (int)(cy - h / 2f), (int)w, (int)h), conf));
            }
        }
        return boxes;
    }

    /// <summary>bbox 면적 대비 주차면 다각형이 덮는 비율.</summary>
    private static double BoxPolyOverlap(Rect box, Point[] poly)
    {
        if (box.Width <= 0 || box.Height <= 0) return 0;
        Rect polyRect = Cv2.BoundingRect(poly);
        // Only the overlap of the box with the polygon's bounding rectangle is rasterized, with
        // the polygon shifted into that local space and drawn with value 1.
        Rect inter = box & polyRect;
        if (inter.Width <= 0 || inter.Height <= 0) return 0;
        using var mask = new Mat(inter.Height, inter.Width, MatType.CV_8UC1, Scalar.All(0));
        var shifted = poly.Select(p => new Point(p.X - inter.X, p.Y - inter.Y)).ToArray();
        Cv2.FillPoly(mask, new[] { shifted }, Scalar.All(1));
        // Dividing by the full box area means a 100x100 box holding a 50x100 polygon strip scores
        // 5000/10000 = 0.5.
        return (double)Cv2.CountNonZero(mask) / (box.Width * box.Height);
    }

    /// <summary>빈칸으로 판정된 주차면 중 차량 bbox와 충분히 겹치는 곳을 점유로 보정. 보정한 개수를 반환.</summary>
    public static int FillMisses(List<DetectResult> results, List<SpaceDto> spaces, List<(Rect box, float conf)> boxes, double defThr, double defConf)
    {
        if (boxes.Count == 0) return 0;
        // Spaces without an Id are skipped; ToDictionary throws if two spaces share an Id.
        var bySpaceId = spaces.Where(s => s.Id.HasValue).ToDictionary(s => s.Id!.Value);
        int filled = 0;
        foreach (var r in results)
        {
            // Only results already judged empty are examined; occupied ones are never changed
            // here.
            if (r.Occupied) continue;
            if (!bySpaceId.TryGetValue(r.SpaceId, out var s)) continue;
            if (s.Points == null || s.Points.Count < 3 || s.ForceOccupied) continue;
            // Per-space threshold and confidence override the defaults when set.
            double thr = s.OccupyThreshold ?? defThr;
            double minConf = s.MinConfidence ?? defConf;

            var pts = s.Points.Select(p => new Point((int)p[0], (int)p[1])).ToArray();

            foreach (var (box, cf) in boxes)
            {
                if (cf < minConf) continue;
                if (BoxPolyOverlap(box, pts) < thr) continue;
                // The first qualifying box marks the space and ends the search, so the returned
                // count is of spaces, not boxes.
                r.Occupied = true;
                // The count becomes at least 1, then is capped at Capacity only when Capacity is
                // positive.
                r.OccupiedCount = Math.Max(1, r.OccupiedCount);
                if (s.Capacity > 0) r.OccupiedCount = Math.Min(r.OccupiedCount, s.Capacity);
                filled++;
                break;
            }
        }
        return filled;
    }

    public void Dispose() { _sess.Dispose(); }
}
