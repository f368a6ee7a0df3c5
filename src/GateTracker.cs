namespace ParkingCapture;

/// <summary>
/// 경계선(입구/출구 게이트) 통과 인식 — 중심점 지속 추적(Centroid Tracking) + 선분 횡단 판정.
///
/// 설계:
///  1) 전체 차량 후보(VehicleBox) 프레임 간 최근접 중심 1:1 매칭으로 트랙 유지.
///     매칭 비용은 "직전 중심 vs 박스중심" 거리.
///  2) 유지각 Δ = cross(seg1 방향, 중심 − seg1 A1). 부호 s=sign(Δ).
///     s가 +1/−1 로 뒤집히면 "선분을 실제로 가로지른 교차" 이벤트(세그먼트 횡단 판정).
///  3) 교차 1회당 1건만 — 교차 즉시 Counted=true(중심이 선을 넘어 왕복하면 재교차 미발생).
///  4) 방향: 교차 쪽(s) == InsideSide 이면 "in", 아니면 "out". 기준점(inX,inY)이 있는 선
///     쪽을 입고로 정의.
/// </summary>
public sealed class GateTracker
{
    /// <summary>
    /// Dir is "in" or "out"; TrackId is the track that crossed.
    /// </summary>
    public sealed record Crossing(string Dir, VehicleBox Box, int TrackId);

    private sealed class Trk
    {
        public int Id;
        public double Cx, Cy;
        public int Side;          // 직전 확정 부호(0 = 선 위)
        public bool Counted;      // 이 트랙으로 이미 교차 이벤트를 냈는지
        public int Missed;        // 연속 미관측 프레임
    }

    private readonly List<Trk> _tracks = new();
    private readonly List<(int trackId, VehicleBox box)> _matched = new();  // Update마다 재사용
    private readonly List<int> _dropped = new();
    private int _nextId = 1;

    public IReadOnlyList<(int trackId, VehicleBox box)> Matched => _matched;
    public IReadOnlyList<int> Dropped => _dropped;   // 직전 Update에서 삭제된 트랙 id

    private readonly double _x1, _y1, _x2, _y2;
    private readonly int _insideSide;
    private readonly double _maxDist;
    private readonly int _maxMissed;

    /// <param name="x1">선분 시작 x(원본 픽셀 좌표)</param>
    /// <param name="y1">선분 시작 y</param>
    /// <param name="x2">선분 끝 x</param>
    /// <param name="y2">선분 끝 y</param>
    /// <param name="insideX">안쪽 기준점 x — 이 점이 있는 선 쪽이 "입고"</param>
    /// <param name="insideY">안쪽 기준점 y</param>
    /// <param name="maxDist">차량 매칭 최대거리(픽셀, 직전 중심 기준)</param>
    /// <param name="maxMissed">이 프레임 수를 넘겨 연속 미관측이면 트랙 삭제</param>
    public GateTracker(double x1, double y1, double x2, double y2,
                       double insideX, double insideY, double maxDist, int maxMissed = 8)
    {
        _x1 = x1; _y1 = y1; _x2 = x2; _y2 = y2;
        _maxDist = maxDist; _maxMissed = maxMissed;
        // If the reference point lies on the line, its side is 0, which no crossing can equal.
        // Every crossing is then reported "out".
        _insideSide = Side(insideX, insideY);
    }

    /// <summary>유지각 부호(+1/−1/0): cross(segDir, (px−A1)).</summary>
    private int Side(double px, double py)
    {
        // Example: for line (0,0)→(10,0), point (5,3) gives 10·3 − 0·5 = 30, side +1. Point (5,−3)
        // gives side −1.
        double cr = (_x2 - _x1) * (py - _y1) - (_y2 - _y1) * (px - _x1);
        // Values within ±1e-6 count as on the line.
        if (cr > 1e-6) return 1;
        if (cr < -1e-6) return -1;
        return 0;
    }

    /// <summary>한 프레임의 박스 전체를 받아 교차 이벤트 목록을 반환.</summary>
    public List<Crossing> Update(IReadOnlyList<VehicleBox> boxes)
    {
        var results = new List<Crossing>();

        // 1) 기존 트랙 ↔ 박스 최근접 중심 1:1 연관(그리디, 트랙 순서대로).
        //    어떤 트랙에도 연관되지 않은 박스는 아래 3)에서 신규 트랙으로 등록.
        var used = new bool[boxes.Count];
        _matched.Clear();
        _dropped.Clear();
        // Matching is greedy in track order. An earlier track takes its nearest box first, so a
        // later track may match a farther box or none.
        foreach (var t in _tracks)
        {
            int idx = -1;
            // The comparison below is strict, so a box exactly maxDist away is not matched.
            double best = _maxDist;                                       // 게이팅
            for (int i = 0; i < boxes.Count; i++)
            {
                if (used[i]) continue;
                double cx = boxes[i].X + boxes[i].W / 2.0;
                double cy = boxes[i].Y + boxes[i].H / 2.0;
                double dx = cx - t.Cx, dy = cy - t.Cy;
                double d = Math.Sqrt(dx * dx + dy * dy);
                if (d < best) { best = d; idx = i; }
            }

            // An unmatched track keeps its last centre and side.
            if (idx < 0) { t.Missed++; continue; }
            used[idx] = true;
            t.Missed = 0;

            var box = boxes[idx];
            double cx2 = box.X + box.W / 2.0;
            double cy2 = box.Y + box.H / 2.0;
            int s = Side(cx2, cy2);

            // 선분 횡단 판정: 부호가 +1/−1 로 뒤집히면 한 번의 교차(s==0 중간점은 대기).
            //  이벤트 시점은 "뒤집힌 바로 프레임"(중심이 선을 넘어 관측된 즉시) — 이후 중심이
            //  미세 왕복해도 재교차 미발생(Counted). 중심이 s==0 밴드 안에 머문 프레임은
            //  교차로 보지 않고 직전 부호를 유지.
            //  선분 판정: 이동(직전 중심→현재 중심)의 양쪽에 선분 두 끝점이 갈려야 선분 안에서 넘은 것.
            double mx = cx2 - t.Cx, my = cy2 - t.Cy;
            // e1 and e2 place the two segment ends relative to the motion line. A product ≤ 0
            // means the motion passed between them, not beyond the segment's ends.
            double e1 = mx * (_y1 - t.Cy) - my * (_x1 - t.Cx), e2 = mx * (_y2 - t.Cy) - my * (_x2 - t.Cx);
            bool counted = t.Counted;
            // A track that has never been off the line (Side 0) cannot cross until it first
            // settles on one side.
            if (!t.Counted && t.Side != 0 && s != 0 && s != t.Side && e1 * e2 <= 0)
            {
                results.Add(new Crossing(s == _insideSide ? "in" : "out", box, t.Id));
                t.Counted = true;
            }
            // Checked against the value before this frame, so the crossing frame itself is still
            // reported; later frames of a counted track are not.
            if (!counted) _matched.Add((t.Id, box));

            t.Cx = cx2; t.Cy = cy2;
            // A centre inside the band keeps the previous side, so a pass that lingers on the line
            // still flips when it leaves.
            if (s != 0) t.Side = s;
        }

        // A track is removed after more than maxMissed consecutive misses; with the default of 8,
        // on the ninth.
        _dropped.AddRange(_tracks.Where(t => t.Missed > _maxMissed).Select(t => t.Id));
        _tracks.RemoveAll(t => t.Missed > _maxMissed);

        // 3) 미연관 박스는 신규 트랙으로 등록(이번 프레임 교차는 불가 — 다음 프레임부터 추적).
        for (int i = 0; i < boxes.Count; i++)
        {
            if (used[i]) continue;
            var box = boxes[i];
            double cx = box.X + box.W / 2.0, cy = box.Y + box.H / 2.0;
            // A new track only gets a side here; it cannot cross before its next match.
            var t = new Trk { Id = _nextId++, Cx = cx, Cy = cy, Side = Side(cx, cy), Counted = false, Missed = 0 };
            _tracks.Add(t);
            _matched.Add((t.Id, box));
        }

        return results;
    }
}
