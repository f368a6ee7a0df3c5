/*
 * Edits the parking-space polygons and the exclusion ("shadow") mask polygons of one camera over a
 * background frame. All geometry is kept in image pixels and mapped to the canvas through `_scale`
 * and `_off`, which `ComputeFit` recomputes on every paint. `LoadSpaces` pulls detection
 * parameters, spaces, masks and the latest frame from the server, falling back to a one-shot RTSP
 * grab. `Detect` runs the edge detectors on a copy of the frame with the masks blacked out, and
 * `SaveSpaces` sends everything back and reloads. The mouse and key handlers share one set of mode
 * flags and check them in a fixed priority: box-select, mask editing, group adjust, drawing, then
 * vertex or body editing of the selected polygon.
 */
using OpenCvSharp;
using Krypton.Toolkit;
using Point = System.Drawing.Point;

namespace ParkingCapture;

/// <summary>
/// A Krypton-themed form that owns every editing state for one camera: the polygons, masks,
/// detection boxes, selection and drag state.
/// </summary>
public class EditorForm : KryptonForm
{
    /// <summary>
    /// Placeholders for the parameterless constructor (used by the designer); the three-argument
    /// constructor replaces all three before any server call runs.
    /// </summary>
    private AppConfig _cfg = new();
    private CameraConfig _cam = new();
    private Action<string> _log = _ => { };

    /// <summary>
    /// The same frame is held twice: `_bmp` for painting and `_mat` (BGR) for detection. Both are
    /// always disposed and replaced together, so their sizes match and the polygon image
    /// coordinates fit either.
    /// </summary>
    private Bitmap? _bmp;
    private Mat? _mat;

    /// <summary>
    /// The list index is what `_sel`, `_dragPoly`, `_movePoly` and the detection results refer to.
    /// `Detect` sends the index as the space id, so any removal or insertion shifts these
    /// references.
    /// </summary>
    private readonly List<EditPoly> _polys = new();
    private readonly List<VehicleBox> _boxes = new();
    /// <summary>
    /// Index into `_polys` of the selected polygon, or -1 for none. `SyncSelUI` must run after each
    /// change so the side panel and the delete button follow it.
    /// </summary>
    private int _sel = -1;
    /// <summary>
    /// Vertices (image px) of the polygon being drawn while `_drawing` is on. `FinishDraft` turns
    /// them into a polygon once there are at least 3.
    /// </summary>
    private readonly List<PointF> _draft = new();
    private bool _drawing;
    /// <summary>
    /// Vertex being dragged (polygon index, vertex index). Both are reset to -1 on every mouse up
    /// and before a double-click deletes a vertex.
    /// </summary>
    private int _dragPoly = -1, _dragVert = -1;
    private bool _showBoxes = true;
    // ⬚ 박스선택 모드: 검출 결과 차량 박스를 클릭/드래그로 골라 주차면으로 승격
    private bool _boxSelMode;
    /// <summary>
    /// Indices into `_boxes` picked in box-select mode. `ToggleBoxSelMode` clears the set on every
    /// toggle, and `CommitSelectedBoxes` clears it after use.
    /// </summary>
    private readonly HashSet<int> _boxSel = new();
    private bool _boxMouseDown;
    /// <summary>
    /// Created in the three-argument constructor and not by `InitializeComponent`, hence nullable.
    /// </summary>
    private System.Windows.Forms.ToolStripButton? _btnBoxSel;
    private System.Windows.Forms.ToolStripButton? _btnBoxCommit;

    // 🌑 음영(오인식 제외) 폴리곤
    private bool _maskMode;
    /// <summary>
    /// Mask polygons in image px. Only masks with 3 or more points are filled into the detection
    /// frame or saved. Masks with 2 points are still drawn and hit-tested by their edge.
    /// </summary>
    private readonly List<List<PointF>> _masks = new();
    private readonly List<PointF> _maskDraft = new();
    /// <summary>
    /// Set whenever a mask is added, moved or deleted. Cleared after a load or a successful save.
    /// </summary>
    private bool _maskDirty;

    // 음영편집 다중선택/이동
    private readonly HashSet<int> _maskSel = new();
    private bool _maskMouseDown;
    /// <summary>
    /// The rubber band is shared by mask mode and box-select mode. Start and current corners are in
    /// image px, and it only counts as active once the cursor has moved more than 4 screen px.
    /// </summary>
    private bool _rubberActive;
    private PointF _rubberStart, _rubberCur;
    /// <summary>
    /// Mask hit at mouse down (-1 means empty space). On mouse up it decides between select, move,
    /// and adding a draft vertex.
    /// </summary>
    private int _maskDownIdx = -1;
    private bool _maskMoving;
    /// <summary>
    /// Copies of the selected masks' points taken when a drag starts. Each move is computed as
    /// original plus total offset, so rounding does not accumulate over many mouse-move events.
    /// </summary>
    private readonly Dictionary<int, List<PointF>> _maskMoveOrig = new();

    // 폴리곤 몸통 드래그 이동
    private int _movePoly = -1;
    /// <summary>
    /// Snapshot of the dragged polygon's points plus the image point where the drag began, used the
    /// same way as the mask move snapshot.
    /// </summary>
    private List<PointF>? _moveOrig;
    private PointF _moveStartImg;

    /// <summary>
    /// Fallback occupancy threshold and minimum confidence passed to detection. `LoadSpaces`
    /// overwrites them from the server config when one is returned.
    /// </summary>
    private double _defThr = 0.1, _defConf = 0.1;
    private DetectParams? _dp;

    /// <summary>
    /// Image-to-screen mapping: screen = image * `_scale` + `_off`. `HitR` is a radius in screen
    /// px, so hit areas keep the same on-screen size at any zoom.
    /// </summary>
    private float _scale = 1f;
    private const float HitR = 8f;
    private PointF _off;

    // ------------------------------------------------------------------ controls
    private System.ComponentModel.IContainer? components = null;
    private System.Windows.Forms.ToolStrip _tools = null!;
    private System.Windows.Forms.ToolStripButton _btnOpen = null!;
    private System.Windows.Forms.ToolStripButton _btnLoad = null!;
    private System.Windows.Forms.ToolStripButton _btnDetect = null!;
    private System.Windows.Forms.ToolStripSeparator _sep1 = null!;
    private System.Windows.Forms.ToolStripButton _btnDraw = null!;
    private System.Windows.Forms.ToolStripButton _btnDel = null!;
    private System.Windows.Forms.ToolStripSeparator _sep2 = null!;
    private System.Windows.Forms.ToolStripButton _btnSave = null!;
    private System.Windows.Forms.ToolStripButton _btnMask = null!;
    private System.Windows.Forms.ToolStripButton _btnGrpMode = null!;
    private System.Windows.Forms.ToolStripSeparator _sep3 = null!;
    private System.Windows.Forms.ToolStripLabel _lblGrp = null!;
    private System.Windows.Forms.ToolStripButton _btnGrpScaleUp = null!;
    private System.Windows.Forms.ToolStripButton _btnGrpScaleDown = null!;
    private System.Windows.Forms.ToolStripButton _btnGrpLeft = null!;
    private System.Windows.Forms.ToolStripButton _btnGrpRight = null!;
    private System.Windows.Forms.ToolStripButton _btnGrpUp = null!;
    private System.Windows.Forms.ToolStripButton _btnGrpDown = null!;
    private KryptonPanel _panel = null!;
    private KryptonLabel _lblSel = null!;
    private KryptonLabel _lblLabelCap = null!;
    private KryptonTextBox _txtLabel = null!;
    private KryptonLabel _lblCapCap = null!;
    private KryptonNumericUpDown _numCap = null!;
    private KryptonLabel _lblTypeCap = null!;
    private KryptonComboBox _cboType = null!;
    private EditorCanvas _canvas = null!;
    private KryptonLabel _status = null!;

    /// <summary>
    /// Fills the type combo in the same order as `SpaceTypeItems`, so a combo index is also an
    /// index into that array.
    /// </summary>
    public EditorForm()
    {
        InitializeComponent();
        foreach (var (_, label) in SpaceTypeItems) _cboType.Items.Add(label);
        UiTheme.Apply(this);
    }

    /// <summary>
    /// Chains to the parameterless constructor, so the designer controls exist before the title is
    /// set, handlers are wired and the box-select buttons are appended to the toolbar.
    /// </summary>
    public EditorForm(AppConfig cfg, CameraConfig cam, Action<string> log) : this()
    {
        _cfg = cfg; _cam = cam; _log = log;
        // The title shows "?" when `CameraId` is 0 or negative.
        Text = "폴리곤 편집 · 카메라 #" + (cam.CameraId > 0 ? cam.CameraId.ToString() : "?") + " " + cam.Name;
        SetStatus("폴리곤·최신 프레임 불러오는 중…");
        _canvas.Resize += (_, _) => _canvas.Invalidate();   // 화면(창) 크기 변경 시 캔버스 다시 맞추기
        // Loading starts once the form is first shown. `LoadSpaces` catches its own exceptions, so
        // this async void handler does not throw.
        Shown += async (_, _) => await LoadSpaces();   // 페이지 진입 시 바로 불러오기

        // 도구줄: ⬚ 박스선택 (검출된 차량 박스 → 주차면)
        _btnBoxSel = new System.Windows.Forms.ToolStripButton("⬚ 박스선택") { CheckOnClick = true };
        _btnBoxSel.ToolTipText = "검출된 차량 박스를 클릭/드래그로 골라 주차면으로 만들기(먼저 🚗 검출)";
        // `CheckOnClick` flips `Checked` before `CheckedChanged` fires, so the handler receives
        // the new state.
        _btnBoxSel.CheckedChanged += (_, _) => ToggleBoxSelMode(_btnBoxSel.Checked);
        _btnBoxCommit = new System.Windows.Forms.ToolStripButton("＋ 주차면 만들기") { Visible = false };
        _btnBoxCommit.Click += (_, _) => CommitSelectedBoxes();
        _tools.Items.Add(new System.Windows.Forms.ToolStripSeparator()); // "⬚ 박스선택" 좌측 파이프
        _tools.Items.Add(_btnBoxSel);
        _tools.Items.Add(_btnBoxCommit);
    }

    // ------------------------------------------------------------------ file / image
    private void btnOpen_Click(object? s, EventArgs e) => OpenImage();

    /// <summary>
    /// Loads a local image as the background. The dialog starts in the camera's FTP home folder
    /// when that folder exists.
    /// </summary>
    private void OpenImage()
    {
        using var ofd = new OpenFileDialog { Filter = "이미지|*.jpg;*.jpeg;*.png;*.bmp" };
        // Any failure while resolving the home folder is ignored, and the dialog opens at its
        // default location.
        try { var home = HomeDir(); if (Directory.Exists(home)) ofd.InitialDirectory = home; } catch { }
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The previous frame is released before both fields are replaced.
            _bmp?.Dispose(); _mat?.Dispose();
            var bytes = File.ReadAllBytes(ofd.FileName);
            // The file is read once and decoded twice. Decoding from bytes rather than from a path
            // lets OpenCV read files whose path contains Korean characters.
            _bmp = BitmapFromBytes(bytes);
            _mat = Cv2.ImDecode(bytes, ImreadModes.Color);                      // BGR (경로에 한글이 있어도 읽힘)
            // Occupancy results and vehicle boxes belong to the previous frame, so they are reset.
            // Occ = -1 means "not detected" in painting and in the totals.
            foreach (var p in _polys) p.Occ = -1;
            _boxes.Clear();
            // Detection needs `_mat`, so the button is enabled only once a frame exists.
            _btnDetect.Enabled = true;
            SetStatus($"사진 로드: {Path.GetFileName(ofd.FileName)} ({_bmp.Width}x{_bmp.Height})");
            _canvas.Invalidate();
        }
        catch (Exception ex) { MessageBox.Show("이미지 로드 실패: " + ex.Message); }
    }

    private async void btnLoad_Click(object? s, EventArgs e) => await LoadSpaces();

    /// <summary>기존 폴리곤·음영 불러오기 + 서버가 보관한 최신 카메라 프레임으로 배경 채움.
    /// 필요하면 [📂 사진 열기]로 직접 선택. fail-soft.</summary>
    private async Task LoadSpaces()
    {
        // Steps run in order: config, spaces, masks, frame, then the live fallback. An exception
        // stops the remaining steps with a message, and whatever was already replaced stays
        // replaced.
        try
        {
            var client = new ServerClient(_cfg.ServerBaseUrl);
            var cfg = await client.GetConfigAsync(_cam.ApiKey);   // 카메라 config에서 파라미터 수신 (EP-S가 보낸 것)
            // Detection parameters from the server config. They are read by `Edge()` only when the
            // detector is first created.
            _dp = cfg?.DetectParams;
            if (cfg != null) { _defThr = cfg.OccupyThreshold; _defConf = cfg.MinConfidence; }
            _plateFill = cfg?.PlateOccupancyFill ?? false;
            var spaces = await client.GetSpacesAsync(_cam.ApiKey);
            _polys.Clear();
            // Capacity is clamped to at least 1, and each point arrives as a list whose elements 0
            // and 1 are X and Y.
            foreach (var sp in spaces)
                _polys.Add(new EditPoly
                {
                    Id = sp.Id, Label = sp.Label, Capacity = Math.Max(1, sp.Capacity), SpaceType = sp.SpaceType,
                    MinConf = sp.MinConfidence, OccThr = sp.OccupyThreshold,
                    Points = sp.Points.Select(p => new PointF((float)p[0], (float)p[1])).ToList()
                });
            // The old selection index no longer points at the same polygon after the reload, so it
            // is cleared.
            _sel = -1; SyncSelUI();

            // 🌑 기존 음영(오인식 제외) 폴리곤 불러오기
            var masks = await client.GetMasksAsync(_cam.ApiKey);
            _masks.Clear();
            foreach (var mset in masks)
                _masks.Add(mset.Select(p => new PointF((float)p[0], (float)p[1])).ToList());
            _maskDirty = false;

            // Null or empty bytes mean the server has no frame yet, which triggers the RTSP
            // fallback below.
            var bytes = await client.GetLatestFrameAsync(_cam.ApiKey);
            if (bytes != null && bytes.Length > 0)
            {
                _bmp?.Dispose(); _mat?.Dispose();
                _bmp = BitmapFromBytes(bytes); _mat = Cv2.ImDecode(bytes, ImreadModes.Color);
                foreach (var p in _polys) p.Occ = -1;
                _boxes.Clear();
                _btnDetect.Enabled = true;
                SetStatus($"폴리곤 {_polys.Count}개 · 최신 프레임 로드({_bmp.Width}x{_bmp.Height}) · {_cam.Name}");
            }
            else
            {
                // 서버에 아직 프레임이 없으면 카메라에서 직접 한 장 캡처(이 PC에서 RTSP 접속 가능 시)
                SetStatus($"폴리곤 {_polys.Count}개 · 카메라 라이브 프레임 가져오는 중… · {_cam.Name}");
                // A null result (RTSP off, no URL, or capture failure) leaves the previous
                // background in place and asks the user to open a photo.
                var live = await TryGrabLiveAsync();
                if (live != null)
                {
                    _bmp?.Dispose(); _mat?.Dispose();
                    // The tuple's Bitmap and Mat are owned by the form from here on and are
                    // disposed on the next replacement.
                    _bmp = live.Value.bmp; _mat = live.Value.mat;
                    foreach (var p in _polys) p.Occ = -1;
                    _boxes.Clear();
                    _btnDetect.Enabled = true;
                    SetStatus($"폴리곤 {_polys.Count}개 · 카메라 라이브 프레임({_bmp.Width}x{_bmp.Height}) · {_cam.Name}");
                }
                else
                    SetStatus($"폴리곤 {_polys.Count}개 · 프레임 없음 — 캡처 후 다시 열거나 [📂 사진 열기] · {_cam.Name}");
            }
            _canvas.Invalidate();
        }
        catch (Exception ex) { MessageBox.Show("불러오기 실패: " + ex.Message); }
    }

    /// <summary>서버에 프레임이 없을 때, 카메라 RTSP에서 한 장 캡처해 배경으로 사용(fail-soft).
    /// RTSP가 꺼져 있거나 PC에서 카메라에 닿지 않으면 null → 사용자가 [📂 사진 열기].</summary>
    private async Task<(Bitmap bmp, Mat mat)?> TryGrabLiveAsync()
    {
        // Without RTSP enabled and a URL there is nothing to grab, and the caller shows the "no
        // frame" status.
        if (!_cam.RtspEnabled || string.IsNullOrWhiteSpace(_cam.RtspUrl)) return null;
        try
        {
            // Capture runs off the UI thread. The captured frame is disposed by `using`, so the
            // color Mat is cloned to outlive it. A JPEG round trip produces the display Bitmap.
            return await Task.Run<(Bitmap bmp, Mat mat)?>(() =>
            {
                using var frame = FrameCapture.Capture(_cam.RtspUrl);
                Cv2.ImEncode(".jpg", frame.ColorFrame, out var jpg);
                return (BitmapFromBytes(jpg), frame.ColorFrame.Clone());
            });
        }
        catch { return null; }
    }

    // ------------------------------------------------------------------ detect
    private EdgeDetector? _edge;
    /// <summary>
    /// Lazily creates and caches the segmentation detector. It returns null after a message box
    /// when the model file is missing. The input size comes from the server parameters (1600
    /// otherwise), and once built the detector is not rebuilt when a later load brings new
    /// parameters.
    /// </summary>
    private EdgeDetector? Edge()
    {
        if (_edge != null) return _edge;
        if (!File.Exists(EdgeDetector.DefaultModelPath))
        { MessageBox.Show("엣지 모델이 없습니다:\n" + EdgeDetector.DefaultModelPath + "\n(yolov8m-seg.onnx 를 exe 옆에 두세요)"); return null; }
        var size = _dp?.YoloImgsz ?? 1600;   // 서버(EP-S)에서 보낸 값 사용
        _edge = new EdgeDetector(EdgeDetector.DefaultModelPath, size, _dp ?? new DetectParams());
        return _edge;
    }

    // 보완 검출: 비전(엣지 RT-DETR)·번호판(엣지 LPR)
    private RtdetrDetector? _edRtdetr;
    /// <summary>
    /// Optional second-stage detector. It stays null when the model file is missing or construction
    /// throws, so each call retries until one succeeds.
    /// </summary>
    private RtdetrDetector? EdRtdetr()
    {
        if (_edRtdetr != null) return _edRtdetr;
        try { if (File.Exists(RtdetrDetector.DefaultModelPath)) _edRtdetr = new RtdetrDetector(RtdetrDetector.DefaultModelPath); }
        catch { }
        return _edRtdetr;
    }
    private EdgeLpr? _edLpr;
    private bool _plateFill;   // "번호판 보완" 토글 — 서버 config에서 수신
    /// <summary>
    /// Never returns null. Whether LPR can run is reported through `Available`, which the caller
    /// checks.
    /// </summary>
    private EdgeLpr? EdLpr()
    {
        if (_edLpr != null) return _edLpr;
        _edLpr = new EdgeLpr();   // LPR 모델 없으면 Available=false (보완 생략)
        return _edLpr;
    }
    /// <summary>
    /// Releases the cached detectors when the form closes. Disposal errors are ignored so closing
    /// always completes.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        try { _edge?.Dispose(); _edRtdetr?.Dispose(); _edLpr?.Dispose(); } catch { }
        base.OnFormClosed(e);
    }

    private void btnDetect_Click(object? s, EventArgs e) => Detect();

    /// <summary>
    /// Runs the detectors on the current frame and writes each polygon's occupied count into `Occ`.
    /// It runs synchronously on the UI thread.
    /// </summary>
    private void Detect()
    {
        if (_mat == null) { SetStatus("먼저 사진(프레임)이 필요합니다."); return; }
        var det = Edge(); if (det == null) return;
        // `DoEvents` lets the "detecting" status repaint before the blocking detection call.
        SetStatus("검출 중…"); Application.DoEvents();
        try
        {
            // The space id sent to the detector is the list index, not the server id, so results
            // map straight back onto `_polys`.
            var spaces = _polys.Select((p, i) => new SpaceDto { Id = i, Capacity = p.Capacity,
                Points = p.Points.Select(pt => new List<double> { pt.X, pt.Y }).ToList(),
                MinConfidence = p.MinConf, OccupyThreshold = p.OccThr }).ToList();
            _boxes.Clear();
            // 🌑 음영(오인식 제외) 폴리곤을 마스킹한 프레임으로 검출(EP-S도 동일) — 차량박스·배경발 오인식 감소
            Mat target = _mat; Mat? masked = null;
            // Masks are painted black on a clone, so `_mat` itself stays unmasked for display and
            // later runs. Vertices are rounded to integer pixels.
            if (_masks.Count > 0)
            {
                masked = _mat.Clone();
                foreach (var m in _masks)
                    if (m.Count >= 3)
                        Cv2.FillPoly(masked, new[] { m.Select(p => new OpenCvSharp.Point((int)Math.Round(p.X), (int)Math.Round(p.Y))).ToArray() }, Scalar.Black);
                target = masked;
            }
            List<DetectResult> results;
            int rtdetrFilled = 0, plateFilled = 0;
            try
            {
                // The detector appends vehicle boxes into `_boxes` (cleared just above) and
                // returns one result per space.
                results = det.Detect(target, spaces, _defThr, _defConf, _boxes);
                // EP-S와 동일하게 엣지(RT-DETR→LPR) 보완까지 적용 — 자주 틀리는 면은 오인식이 아니라 '놓침'
                var rtdetr = EdRtdetr();
                if (rtdetr != null)
                {
                    // The second stage marks spaces the first pass missed and returns how many it
                    // filled. Its failure is swallowed, keeping the first-pass results.
                    try { rtdetrFilled = RtdetrDetector.FillMisses(results, spaces,
                        rtdetr.DetectVehicles(target, _defConf), _defThr, _defConf); }
                    catch { /* 비전 실패해도 EdgeDetector 결과는 유지 */ }
                }
                if (_plateFill)
                {
                    // LPR 보완: 비어 있는 면(정밀·비전·타일 모두 실패)에서 번호판을 찾으면 차량 존재로 판정.
                    // 무거운 LPR은 '비어 있는 면'이 있을 때만 호출 — 전부 검출된 프레임은 공짜.
                    if (results.Any(r => !r.Occupied))
                    {
                        var lpr = EdLpr();
                        if (lpr != null && lpr.Available)
                        {
                            // Every id was set from the index above, so each space is in this
                            // dictionary.
                            var spById = spaces.Where(s => s.Id.HasValue).ToDictionary(s => s.Id!.Value);
                            foreach (var r in results)
                            {
                                if (r.Occupied) continue;
                                if (!spById.TryGetValue(r.SpaceId, out var sp)) continue;
                                if (sp.Points == null || sp.Points.Count < 3) continue;
                                // The plate search uses `_mat`, the unmasked frame, on the space's
                                // outline.
                                if (lpr.HasPlate(_mat, sp.Points, 0.15f))
                                {
                                    r.Occupied = true;
                                    // A plate makes the space occupied with a count of at least 1.
                                    // A count already above 1 is kept.
                                    if (r.OccupiedCount < 1) r.OccupiedCount = 1;
                                    plateFilled++;
                                }
                            }
                        }
                    }
                }
            }
            finally { masked?.Dispose(); }
            // Results are written back by index. For example, the result for space 2 sets
            // `_polys[2].Occ`.
            foreach (var r in results) _polys[(int)r.SpaceId].Occ = r.OccupiedCount;
            // Spaces never detected (Occ = -1) count as 0. For example, capacities 2 and 1 with
            // Occ 1 and -1 give 1/3 occupied and 2 available.
            int occ = _polys.Sum(p => Math.Max(0, p.Occ)), cap = _polys.Sum(p => p.Capacity);
            // The suffix appears only when a later stage filled at least one space.
            var extra = (rtdetrFilled > 0 || plateFilled > 0) ? $" · 보완 2차 {rtdetrFilled}·3차 {plateFilled}면" : "";
            SetStatus($"검출 완료 — 차량 {_boxes.Count}대 · 점유 {occ}/{cap}면 (가용 {Math.Max(0, cap - occ)}){extra}");
            _canvas.Invalidate();
        }
        catch (Exception ex) { MessageBox.Show("검출 실패: " + ex.Message); SetStatus("검출 실패"); }
    }

    // ------------------------------------------------------------------ save / delete / draw
    private async void btnSave_Click(object? s, EventArgs e) => await SaveSpaces();

    /// <summary>
    /// Saves spaces and masks to the server, then reloads. In-progress drafts with 3 or more points
    /// are finished first so they are included. Outlines under 3 points are dropped, and
    /// coordinates are rounded to whole pixels.
    /// </summary>
    private async Task SaveSpaces()
    {
        try
        {
            // `FinishDraft` only acts while drawing and `FinishMaskDraft` only in mask mode, so
            // calling both is harmless.
            FinishDraft(); FinishMaskDraft();
            var spaces = _polys.Where(p => p.Points.Count >= 3).Select(p => new SpaceDto
            {
                Id = p.Id, Label = p.Label, Capacity = p.Capacity, SpaceType = p.SpaceType,
                Points = p.Points.Select(pt => new List<double> { Math.Round(pt.X), Math.Round(pt.Y) }).ToList()
            }).ToList();
            var client = new ServerClient(_cfg.ServerBaseUrl);
            // Spaces are sent before masks, so if the mask call throws, the spaces are already
            // stored and no reload happens.
            await client.SaveSpacesAsync(_cam.ApiKey, spaces);
            var maskOut = _masks.Where(m => m.Count >= 3)
                .Select(m => m.Select(pt => new List<double> { Math.Round(pt.X), Math.Round(pt.Y) }).ToList()).ToList();
            await client.SaveMasksAsync(_cam.ApiKey, maskOut);
            _maskDirty = false;
            SetStatus($"서버 저장 완료 (폴리곤 {spaces.Count} · 음영 {maskOut.Count}) · 다시 불러오는 중…");
            // The reload replaces the local polygons with what the server returned, clears the
            // selection, and resets occupancy through the new frame.
            await LoadSpaces();   // 저장한 뒤 서버에서 다시 불러와 검증·갱신
        }
        catch (Exception ex) { MessageBox.Show("저장 실패: " + ex.Message); }
    }

    /// <summary>
    /// Reads the button's already-toggled `Checked` state. Entering draw mode clears the selection
    /// so the next clicks add vertices rather than select.
    /// </summary>
    private void ToggleDraw()
    {
        _drawing = _btnDraw.Checked;
        _draft.Clear();
        if (_drawing)
        {
            _sel = -1; SyncSelUI();
            SetStatus("새 폴리곤: 클릭=꼭짓점 추가 · 더블클릭/Enter=완료 · Esc=취소 · 완료 후 [💾 서버 저장]");
        }
        _canvas.Invalidate();
    }

    private void btnDraw_Click(object? s, EventArgs e) => ToggleDraw();

    // ------------------------------------------------------------------ 음영편집 (mask polygons)
    private void btnMask_CheckedChanged(object? s, EventArgs e) => ToggleMask(_btnMask.Checked);

    /// <summary>
    /// Resets every mask interaction field on each toggle, so no half-finished drag or draft
    /// survives a mode change.
    /// </summary>
    private void ToggleMask(bool on)
    {
        _maskMode = on;
        _maskDraft.Clear();
        _maskSel.Clear();
        _maskMouseDown = false;
        _rubberActive = false;
        _maskDownIdx = -1;
        _maskMoving = false;
        _maskMoveOrig.Clear();
        if (on)
        {
            // Draw mode is turned off directly because it would also consume left clicks.
            if (_drawing) { _drawing = false; _btnDraw.Checked = false; _draft.Clear(); }   // 폴리곤 그리기와 충돌 방지
            _sel = -1; SyncSelUI();   // 음영편집 중엔 폴리곤 선택 해제(아래 [🗑]는 음영삭제로 전환됨)
            // While in mask mode, the delete button acts on masks and is enabled only while at
            // least one mask is selected.
            _btnDel.Enabled = false;  // 음영 선택 시 UpdateMaskDelButton이 다시 켬
            SetStatus("음영편집: 빈 곳 클릭=새 음영(더블클릭 완료) · 음영 클릭=선택 → 드래그·방향키=이동, Del=삭제 · 빈 곳 드래그=범위 다중선택 · 우클릭=즉시삭제");
        }
        else
        {
            SyncSelUI();
            SetStatus("");
        }
        _canvas.Invalidate();
    }

    /// <summary>진행 중인 음영 초안이 있으면 완료시켜 목록에 추가(폴리곤의 FinishDraft 짝).</summary>
    private bool FinishMaskDraft()
    {
        // Returns false (and does nothing) outside mask mode or with fewer than 3 points. The
        // double-click handler uses the result to stop further handling.
        if (!_maskMode || _maskDraft.Count < 3) return false;
        _masks.Add(new List<PointF>(_maskDraft));
        _maskDraft.Clear(); _maskDirty = true;
        SetStatus($"음영 추가됨 ({_masks.Count}개) — [💾 서버 저장]으로 반영");
        _canvas.Invalidate();
        return true;
    }

    /// <summary>캔버스 화면 좌표에 있는 음영 폴리곤 인덱스(없으면 -1).</summary>
    private int HitMask(Point screen, PointF img)
    {
        // Searches from the last mask down, so the one painted on top wins where masks overlap.
        var cs = new PointF(screen.X, screen.Y);
        for (int i = _masks.Count - 1; i >= 0; i--)
        {
            var m = _masks[i];
            if (m.Count < 2) continue;
            // The inside test uses image coordinates. The edge and centroid tests use screen
            // coordinates, so their 11 px and 13 px tolerances stay fixed on screen.
            if (m.Count >= 3 && PointInPoly(m, img)) return i;   // 채운 면 안
            var scr = m.Select(ToScreen).ToArray();
            for (int k = 0; k < scr.Length; k++)
                if (DistToSeg(cs, scr[k], scr[(k + 1) % scr.Length]) <= 11) return i;   // 가장자리
            if (Dist(Centroid(scr), screen) <= 13) return i;                            // 라벨(중심) 근처
        }
        return -1;
    }

    private void SelectMasksInRect(PointF a, PointF b, bool add)
    {
        // A mask is selected when its bounding box overlaps the band, not only when it lies
        // inside. For example, a band from (0,0) to (50,50) picks a mask spanning x 40..200.
        double x0 = Math.Min(a.X, b.X), y0 = Math.Min(a.Y, b.Y);
        double x1 = Math.Max(a.X, b.X), y1 = Math.Max(a.Y, b.Y);
        // Without Ctrl the band replaces the selection, and with Ctrl it adds to it.
        if (!add) _maskSel.Clear();
        for (int i = 0; i < _masks.Count; i++)
        {
            double bx0 = double.MaxValue, by0 = double.MaxValue, bx1 = double.MinValue, by1 = double.MinValue;
            foreach (var pt in _masks[i])
            { bx0 = Math.Min(bx0, pt.X); by0 = Math.Min(by0, pt.Y); bx1 = Math.Max(bx1, pt.X); by1 = Math.Max(by1, pt.Y); }
            if (bx1 < x0 || bx0 > x1 || by1 < y0 || by0 > y1) continue;
            _maskSel.Add(i);
        }
        SetStatus($"음영 {_maskSel.Count}개 선택 — Del 또는 [🗑 폴리곤 삭제]로 삭제");
    }

    private void DeleteSelectedMasks()
    {
        if (_maskSel.Count == 0) return;
        var n = _maskSel.Count;
        // Removing highest index first keeps the others valid. For selection {1,3}, index 3 goes
        // first, then 1.
        foreach (var i in _maskSel.OrderByDescending(x => x))
            if (i >= 0 && i < _masks.Count) _masks.RemoveAt(i);
        _maskSel.Clear(); _maskDirty = true;
        UpdateMaskDelButton();
        SetStatus($"음영 {n}개 삭제됨 ({_masks.Count}개 남음) — [💾 서버 저장]으로 반영");
        _canvas.Invalidate();
    }

    /// <summary>
    /// Only applies in mask mode, where the button deletes masks instead of the selected polygon.
    /// </summary>
    private void UpdateMaskDelButton() { if (_maskMode) _btnDel.Enabled = _maskSel.Count > 0; }

    /// <summary>
    /// Stores original points only for the selected masks. Unselected masks are not moved.
    /// </summary>
    private void SnapshotMaskMove()
    {
        _maskMoveOrig.Clear();
        foreach (var i in _maskSel)
            if (i >= 0 && i < _masks.Count) _maskMoveOrig[i] = _masks[i].Select(p => new PointF(p.X, p.Y)).ToList();
    }

    /// <summary>
    /// Shifts every selected mask by whole image pixels (1, or 10 with Shift, from
    /// `ProcessCmdKey`).
    /// </summary>
    private void NudgeSelectedMasks(int dx, int dy)
    {
        if (_maskSel.Count == 0) return;
        foreach (var i in _maskSel)
        {
            if (i < 0 || i >= _masks.Count) continue;
            for (int k = 0; k < _masks[i].Count; k++) _masks[i][k] = new PointF(_masks[i][k].X + dx, _masks[i][k].Y + dy);
        }
        _maskDirty = true;
        // The format shows a sign on non-zero values. For example, 10 prints as "+10", -1 as "-1"
        // and 0 as "0".
        SetStatus($"음영 이동 ({dx:+#;-#;0},{dy:+#;-#;0}) · [💾 서버 저장]으로 반영");
        _canvas.Invalidate();
    }

    private void btnDel_Click(object? s, EventArgs e) => DeleteSelected();

    /// <summary>
    /// Depends on the mode: masks in mask mode, otherwise the selected polygon.
    /// </summary>
    private void DeleteSelected()
    {
        if (_maskMode) { DeleteSelectedMasks(); return; }
        if (_sel < 0) return;
        _polys.RemoveAt(_sel); _sel = -1; SyncSelUI(); _canvas.Invalidate();
    }

    /// <summary>
    /// Copies the selected polygon into the side panel. Setting those controls raises their change
    /// handlers, which write the same values back to `_polys[_sel]`.
    /// </summary>
    private void SyncSelUI()
    {
        _btnDel.Enabled = _sel >= 0;
        _cboType.Enabled = _sel >= 0;
        if (_sel >= 0)
        {
            var p = _polys[_sel];
            _txtLabel.Text = p.Label ?? "";
            // The numeric box accepts 1..99, so the displayed capacity is clamped into that range.
            _numCap.Value = Math.Min(_numCap.Maximum, Math.Max(1, p.Capacity));
            // A null type counts as "normal", and an unknown code falls back to the first combo
            // entry.
            int ti = Array.FindIndex(SpaceTypeItems, x => x.value == (p.SpaceType ?? "normal"));
            _cboType.SelectedIndex = ti >= 0 ? ti : 0;
            _lblSel.Text = "선택: " + (p.Label ?? ("#" + (p.Id?.ToString() ?? "새"))) + (p.Occ >= 0 ? $"  {p.Occ}/{p.Capacity}" : "");
        }
        else { _txtLabel.Text = ""; _cboType.SelectedIndex = -1; _lblSel.Text = "선택: -"; }
    }

    /// <summary>
    /// Mouse down dispatches by mode in a fixed priority: box-select, mask, group handles, drawing,
    /// vertices of the selected polygon, edge insert, then body selection.
    /// </summary>
    private void OnMouseDown(object? s, MouseEventArgs e)
    {
        // Focuses the canvas so arrow and Delete keys reach `ProcessCmdKey` rather than a panel
        // control.
        if (!_canvas.Focused) _canvas.Focus();   // 클릭해도 포커스 ← 화살표 단축키 적용
        if (_bmp == null) return;
        var img = ToImg(e.Location);

        if (_boxSelMode)                                          // ⬚ 박스선택: 박스 클릭/드래그로 고르기
        {
            // Only records the press point here. Mouse move decides whether it becomes a band, and
            // mouse up does the picking.
            if (e.Button == MouseButtons.Left) { _boxMouseDown = true; _rubberStart = img; _rubberCur = img; _rubberActive = false; }
            return;
        }

        if (_maskMode)                                            // 🌑 음영(오인식 제외) 편집
        {
            if (e.Button == MouseButtons.Right)                   // 우클릭 = 즉시 삭제(기존 동작 유지)
            {
                var h = HitMask(e.Location, img);
                if (h >= 0) { _masks.RemoveAt(h); _maskSel.Clear(); _maskDirty = true; UpdateMaskDelButton(); SetStatus($"음영 삭제됨 ({_masks.Count}개) — [💾 서버 저장]으로 반영"); _canvas.Invalidate(); }
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            // While a new mask draft has points, each left click adds a vertex directly, bypassing
            // selection.
            if (_maskDraft.Count > 0) { _maskDraft.Add(img); _canvas.Invalidate(); return; }   // 신규 음영 그리기 진행 중(더블클릭으로 완료)
            _maskMouseDown = true; _rubberStart = img; _rubberCur = img; _rubberActive = false; _maskMoving = false;
            _maskDownIdx = HitMask(e.Location, img);
            if (_maskDownIdx >= 0)
            {
                // Ctrl toggles the hit mask. A plain click on an unselected mask makes it the only
                // selection, while a plain click on an already selected one keeps the whole
                // selection so it can be dragged together.
                if ((ModifierKeys & Keys.Control) != 0) { if (!_maskSel.Add(_maskDownIdx)) _maskSel.Remove(_maskDownIdx); }
                else if (!_maskSel.Contains(_maskDownIdx)) { _maskSel.Clear(); _maskSel.Add(_maskDownIdx); }
                UpdateMaskDelButton(); _canvas.Invalidate();
            }
            // 빈 곳이면 rubber band(범위 다중선택) / 미세 드래그면 새 음영 점 추가 — MouseMove·MouseUp에서 처리
            return;
        }
        // A handle within 13 screen px starts a scale drag (1). A press inside the bounding box
        // starts a move (2). Otherwise handling falls through to the normal polygon editing below.
        if (_groupMode && e.Button == MouseButtons.Left)      // 전체 핸들(이동/배율) 우선
        {
            var gb = GroupBBox();
            if (gb != null)
            {
                foreach (var h in GroupHandles())
                    if (Dist(ToScreen(new PointF((float)h.HX, (float)h.HY)), e.Location) <= 13)
                    { _grpDrag = 1; _grpAx = h.AX; _grpAy = h.AY; _grpHx = h.HX; _grpHy = h.HY; _grpDoX = h.DoX; _grpDoY = h.DoY; SnapshotGroup(); return; }
                var (bx0, by0, bx1, by1) = gb.Value;
                if (img.X >= bx0 && img.X <= bx1 && img.Y >= by0 && img.Y <= by1)
                { _grpDrag = 2; _grpStartImg = img; SnapshotGroup(); return; }   // 내부 드래그 = 전체 이동
            }
        }
        if (_drawing)
        {
            if (e.Button == MouseButtons.Left) { _draft.Add(img); _canvas.Invalidate(); }
            return;
        }

        // selected polygon: handle vertices
        if (_sel >= 0)
        {
            // Vertex handles of the selected polygon take priority over its edges and body.
            var pts = _polys[_sel].Points;
            for (int i = 0; i < pts.Count; i++)
            {
                if (Dist(ToScreen(pts[i]), e.Location) <= HitR)
                {
                    if (e.Button == MouseButtons.Right)
                    {
                        // Right-click on a vertex removes it only while more than 3 remain, so the
                        // outline stays a polygon.
                        if (pts.Count > 3) { pts.RemoveAt(i); _canvas.Invalidate(); }   // CVAT-like remove on right click
                        return;
                    }
                    _dragPoly = _sel; _dragVert = i;
                    return;
                }
            }
            // click on an edge → insert vertex
            if (e.Button == MouseButtons.Left)
            {
                // The edge distance is in image px, so it is scaled to screen px before comparing
                // to `HitR`. At `_scale` 0.5, a distance of 12 image px is 6 screen px, and a
                // vertex is inserted after `hitEdge` and dragged immediately.
                int hitEdge = NearestEdge(pts, img, out float d);
                if (hitEdge >= 0 && d * _scale <= HitR)       // d는 이미지 px → 화면 px로 환산하여 비교
                { pts.Insert(hitEdge + 1, img); _dragPoly = _sel; _dragVert = hitEdge + 1; _canvas.Invalidate(); return; }
            }
        }

        // click inside a polygon → select + start body-move drag (left button)
        for (int i = _polys.Count - 1; i >= 0; i--)
        {
            // The topmost (last) polygon containing the point wins. A left press also snapshots
            // its points for a body drag.
            if (PointInPoly(_polys[i].Points, img))
            {
                _sel = i; SyncSelUI();
                if (e.Button == MouseButtons.Left)
                {
                    _movePoly = i; _moveStartImg = img;
                    _moveOrig = _polys[i].Points.Select(p => new PointF(p.X, p.Y)).ToList();
                }
                SetStatus("선택됨 — 드래그=이동 · 방향키=미세이동(Shift=10px) · 꼭짓점 드래그=이동 · 우클릭/더블클릭 꼭짓점=삭제 · Del=폴리곤 삭제 · [💾 서버 저장]");
                _canvas.Invalidate(); return;
            }
        }
        // A click that hits nothing clears the selection.
        _sel = -1; SyncSelUI(); _canvas.Invalidate();
    }

    private void OnMouseMove(object? s, MouseEventArgs e)
    {
        // Box-select drag: the band becomes active after 4 screen px, and only then is a repaint
        // needed.
        if (_boxSelMode && _boxMouseDown) { _rubberCur = ToImg(e.Location); if (!_rubberActive && Dist(ToScreen(_rubberStart), e.Location) > 4) _rubberActive = true; if (_rubberActive) _canvas.Invalidate(); return; }
        if (_maskMode && _maskMouseDown)                      // 음영편집: 범위 다중선택 / 음영 이동
        {
            var img = ToImg(e.Location);
            _rubberCur = img;
            // Past the 4 px threshold, a press on a mask turns into a move and a press on empty
            // space into a band. The choice is made once per press.
            if (!_rubberActive && !_maskMoving && Dist(ToScreen(_rubberStart), e.Location) > 4)
            {
                if (_maskDownIdx >= 0) { _maskMoving = true; SnapshotMaskMove(); }   // 선택된 음영 몸통 드래그 → 이동
                else _rubberActive = true;                                            // 빈 곳 드래그 → 범위 선택
            }
            if (_maskMoving)
            {
                // The offset is measured from the press point and applied to the snapshots, so the
                // masks follow the cursor exactly.
                double dx = img.X - _rubberStart.X, dy = img.Y - _rubberStart.Y;
                foreach (var kv in _maskMoveOrig)
                {
                    if (kv.Key < 0 || kv.Key >= _masks.Count) continue;
                    var pts = _masks[kv.Key];
                    for (int i = 0; i < pts.Count && i < kv.Value.Count; i++) pts[i] = new PointF((float)(kv.Value[i].X + dx), (float)(kv.Value[i].Y + dy));
                }
                _canvas.Invalidate(); return;
            }
            if (_rubberActive) _canvas.Invalidate();
            return;
        }
        if (_grpDrag != 0 && _grpOrig != null)      // 전체 핸들 조정/이동
        {
            var img = ToImg(e.Location);
            if (_grpDrag == 1)
            {
                // The scale per axis is (cursor - anchor) / (handle - anchor), clamped to 0.1..6,
                // or 1 for an axis the handle does not scale. For example, anchor x 100, handle x
                // 300 and cursor x 400 give 1.5, so a point at x 200 moves to 250.
                double sx = _grpDoX && (_grpHx - _grpAx) != 0 ? Math.Max(0.1, Math.Min(6.0, (img.X - _grpAx) / (_grpHx - _grpAx))) : 1.0;
                double sy = _grpDoY && (_grpHy - _grpAy) != 0 ? Math.Max(0.1, Math.Min(6.0, (img.Y - _grpAy) / (_grpHy - _grpAy))) : 1.0;
                // Assumes `_grpOrig` has the same shape as `_polys`. The snapshot taken at mouse
                // down guarantees this, since nothing adds or removes polygons during the drag.
                for (int pi = 0; pi < _polys.Count; pi++)
                    for (int vi = 0; vi < _polys[pi].Points.Count; vi++)
                    { var o = _grpOrig[pi][vi]; _polys[pi].Points[vi] = new PointF((float)((o.X - _grpAx) * sx + _grpAx), (float)((o.Y - _grpAy) * sy + _grpAy)); }
            }
            else
            {
                double dx = img.X - _grpStartImg.X, dy = img.Y - _grpStartImg.Y;
                for (int pi = 0; pi < _polys.Count; pi++)
                    for (int vi = 0; vi < _polys[pi].Points.Count; vi++)
                    { var o = _grpOrig[pi][vi]; _polys[pi].Points[vi] = new PointF((float)(o.X + dx), (float)(o.Y + dy)); }
            }
            _canvas.Invalidate(); return;
        }
        // Body drag: each vertex becomes its snapshot plus the total cursor offset in image px.
        if (_movePoly >= 0 && _moveOrig != null)    // polygon body move
        {
            var img = ToImg(e.Location);
            double dx = img.X - _moveStartImg.X, dy = img.Y - _moveStartImg.Y;
            var pts = _polys[_movePoly].Points;
            for (int i = 0; i < pts.Count && i < _moveOrig.Count; i++)
                pts[i] = new PointF((float)(_moveOrig[i].X + dx), (float)(_moveOrig[i].Y + dy));
            _canvas.Invalidate(); return;
        }
        // Vertex drag puts the vertex exactly under the cursor. The bounds check guards against
        // the vertex having been removed.
        if (_dragPoly >= 0 && _dragVert >= 0 && _dragVert < _polys[_dragPoly].Points.Count)
        { _polys[_dragPoly].Points[_dragVert] = ToImg(e.Location); _canvas.Invalidate(); }
    }

    /// <summary>
    /// Ends whichever press is active, in the same priority order as mouse down.
    /// </summary>
    private void OnMouseUp(object? s, MouseEventArgs e)
    {
        if (_boxSelMode && _boxMouseDown)
        {
            _boxMouseDown = false; bool add = (ModifierKeys & Keys.Control) != 0;
            if (_rubberActive) { SelectBoxesInRect(_rubberStart, _rubberCur, add); _rubberActive = false; }
            else { var h = HitBox(ToImg(e.Location)); if (h >= 0) { if (!_boxSel.Add(h)) _boxSel.Remove(h); } else if (!add) _boxSel.Clear(); }
            UpdateBoxSelStatus(); _canvas.Invalidate();
            return;
        }
        if (_maskMode && _maskMouseDown)
        {
            _maskMouseDown = false;
            // A finished move discards the snapshots and marks the masks dirty.
            if (_maskMoving) { _maskMoving = false; _maskMoveOrig.Clear(); _maskDirty = true; SetStatus($"음영 {_maskSel.Count}개 이동됨 · [💾 서버 저장]으로 반영"); }
            else if (_rubberActive) { SelectMasksInRect(_rubberStart, _rubberCur, (ModifierKeys & Keys.Control) != 0); _rubberActive = false; }
            else if (_maskDownIdx >= 0) SetStatus($"음영 {_maskSel.Count}개 선택 — 드래그·방향키=이동 · Del/[🗑 폴리곤 삭제]=삭제");
            else { _maskSel.Clear(); _maskDraft.Add(_rubberStart); }   // 빈 곳 단순 클릭 → 새 음영 꼭짓점
            _maskDownIdx = -1;
            UpdateMaskDelButton();
            _canvas.Invalidate();
            return;
        }
        // Ends a group adjust. The polygons keep their transformed points, and the snapshot is
        // dropped.
        if (_grpDrag != 0)
        {
            _grpDrag = 0; _grpOrig = null; SetStatus("전체 일괄조정 반영됨 · [💾 서버 저장]으로 저장");
        }
        if (_movePoly >= 0)
        {
            _movePoly = -1; _moveOrig = null;
            SetStatus("폴리곤 이동됨 · [💾 서버 저장]으로 반영");
        }
        // Always cleared, since a vertex drag needs no completion step.
        _dragPoly = -1; _dragVert = -1;
    }

    // ------------------------------------------------------------------ 박스선택 (검출 박스 → 주차면)
    private void ToggleBoxSelMode(bool on)
    {
        // Turning box-select on switches off mask mode, group mode and drawing. Setting those
        // buttons' `Checked` raises their own toggle handlers.
        _boxSelMode = on;                // 주차면↔차량박스 선택 세트는 인덱스가 달라 매번 비움
        _boxSel.Clear();
        _rubberActive = false; _boxMouseDown = false;
        if (on)
        {
            if (_maskMode) _btnMask.Checked = false;     // 음영편집과 충돌 방지
            if (_groupMode) _btnGrpMode.Checked = false; // 전체조정과 충돌 방지
            if (_drawing) { _drawing = false; _btnDraw.Checked = false; _draft.Clear(); }   // 폴리곤 그리기와 충돌 방지
            _sel = -1; SyncSelUI();
        }
        // The commit button is shown only while box-select is on.
        if (_btnBoxCommit != null) _btnBoxCommit.Visible = on;
        SetStatus(on
            ? (_boxes.Count == 0 ? "박스선택: 먼저 [🚗 검출]을 실행해 차량 박스를 만드세요." : "박스선택: 차량 박스를 클릭 또는 빈 곳에서 드래그(범위)로 골라 [＋ 주차면 만들기]. Ctrl=추가선택.")
            : "");
        _canvas.Invalidate();
    }

    /// <summary>
    /// Tests from the last box down, with edges inclusive. Returns an index into `_boxes` or -1.
    /// </summary>
    private int HitBox(PointF img)
    {
        for (int i = _boxes.Count - 1; i >= 0; i--)
        {
            var b = _boxes[i];
            if (img.X >= b.X && img.X <= b.X + b.W && img.Y >= b.Y && img.Y <= b.Y + b.H) return i;
        }
        return -1;
    }

    private void SelectBoxesInRect(PointF a, PointF b, bool additive)
    {
        // A box is picked when it overlaps the band at all, edges inclusive, not only when fully
        // inside.
        double x0 = Math.Min(a.X, b.X), x1 = Math.Max(a.X, b.X), y0 = Math.Min(a.Y, b.Y), y1 = Math.Max(a.Y, b.Y);
        if (!additive) _boxSel.Clear();
        for (int i = 0; i < _boxes.Count; i++)
        {
            var bx = _boxes[i];
            if (bx.X <= x1 && bx.X + bx.W >= x0 && bx.Y <= y1 && bx.Y + bx.H >= y0) _boxSel.Add(i);
        }
    }

    private void UpdateBoxSelStatus() => SetStatus($"박스 {_boxSel.Count}개 선택 — [＋ 주차면 만들기]로 등록 · Ctrl클릭=추가 · 드래그=범위선택");

    /// <summary>
    /// Turns each selected vehicle box into a 4-point polygon (top-left, top-right, bottom-right,
    /// bottom-left) with capacity 1 and no id or label, in ascending box order.
    /// </summary>
    private void CommitSelectedBoxes()
    {
        if (_boxSel.Count == 0) { SetStatus("선택된 박스가 없습니다 — 박스를 클릭/드래그로 고르세요."); return; }
        int added = 0;
        foreach (var i in _boxSel.OrderBy(x => x))
        {
            if (i < 0 || i >= _boxes.Count) continue;
            var bx = _boxes[i];
            _polys.Add(new EditPoly                      // 차량 박스를 그대로 주차면(폴리곤)으로 승격
            {
                Points = new List<PointF>
                {
                    new(bx.X, bx.Y), new(bx.X + bx.W, bx.Y),
                    new(bx.X + bx.W, bx.Y + bx.H), new(bx.X, bx.Y + bx.H)
                },
                Capacity = 1, Label = null
            });
            added++;
        }
        _boxSel.Clear();
        SetStatus($"{added}개 주차면 추가됨 — 위치/라벨 조정 후 [💾 서버 저장]으로 반영");
        _canvas.Invalidate();
    }

    /// <summary>
    /// Returns false outside draw mode or with fewer than 3 points. On success it ends draw mode
    /// and selects the new polygon so the panel can label it at once.
    /// </summary>
    private bool FinishDraft()
    {
        if (!_drawing || _draft.Count < 3) return false;
        _polys.Add(new EditPoly { Points = new List<PointF>(_draft), Capacity = 1, Label = null });
        _draft.Clear(); _drawing = false; _btnDraw.Checked = false;
        _sel = _polys.Count - 1; SyncSelUI();
        SetStatus("새 폴리곤 추가됨 — 라벨/구분/수용 설정 후 [💾 서버 저장]");
        _canvas.Invalidate();
        return true;
    }

    /// <summary>
    /// Tries the mask draft, then the polygon draft, and only then vertex deletion within 10 screen
    /// px of a vertex of the selected polygon.
    /// </summary>
    private void OnMouseDoubleClick(object? s, MouseEventArgs e)
    {
        if (FinishMaskDraft()) return;             // 🌑 음영편집 중 더블클릭 = 음영 완료
        if (FinishDraft()) return;
        if (_sel >= 0)
        {
            var pts = _polys[_sel].Points;
            for (int i = 0; i < pts.Count; i++)
                if (Dist(ToScreen(pts[i]), e.Location) <= 10)
                {
                    _dragPoly = -1; _dragVert = -1;     // cancel any drag the MouseDown/Up pair left behind
                    if (pts.Count > 3) { pts.RemoveAt(i); SetStatus($"꼭짓점 삭제됨 ({pts.Count}개) · [💾 서버 저장]"); }
                    else SetStatus("꼭짓점은 최소 3개 필요 — 폴리곤을 삭제하려면 Del");
                    _canvas.Invalidate();
                    return;
                }
        }
    }

    /// <summary>
    /// Reaches the form through `KeyPreview`. Escape discards the active draft, and Enter finishes
    /// it.
    /// </summary>
    private void OnKeyDown(object? s, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
        {
            if (_maskMode && _maskDraft.Count > 0) { _maskDraft.Clear(); _canvas.Invalidate(); return; }
            if (_drawing) { _drawing = false; _btnDraw.Checked = false; _draft.Clear(); _canvas.Invalidate(); }
        }
        else if (e.KeyCode == Keys.Enter) { if (_maskMode) { FinishMaskDraft(); e.Handled = true; } else if (_drawing) { FinishDraft(); e.Handled = true; } }
    }

    /// <summary>
    /// Handles Delete and the arrow keys before child controls get them. While a text, combo or
    /// numeric field has focus, the keys keep their usual editing behavior.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // 한 페이지(에디터) 안에서만 — 텍스트 입력칸가 숫자칸에선 기본 방향키 편집 유지
        var ctl = ActiveControl;
        bool inEdit = ctl is System.Windows.Forms.TextBox || ctl is System.Windows.Forms.ComboBox || ctl is System.Windows.Forms.NumericUpDown ||
                      (ctl?.Parent is System.Windows.Forms.NumericUpDown);
        if (_maskMode)
        {
            var k = keyData & Keys.KeyCode;
            if (!inEdit && k == Keys.Delete && _maskSel.Count > 0) { DeleteSelectedMasks(); return true; }   // 선택 음영 삭제
            if (!inEdit && _maskSel.Count > 0 && (k == Keys.Left || k == Keys.Right || k == Keys.Up || k == Keys.Down))
            { int nsteps = (keyData & Keys.Shift) != 0 ? 10 : 1; NudgeSelectedMasks(k == Keys.Right ? nsteps : k == Keys.Left ? -nsteps : 0, k == Keys.Down ? nsteps : k == Keys.Up ? -nsteps : 0); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        // Drawing and group mode leave the arrows and Delete to the default handling.
        if (inEdit || _drawing || _groupMode) return base.ProcessCmdKey(ref msg, keyData);
        var key = keyData & Keys.KeyCode;
        if (key == Keys.Delete && _sel >= 0) { DeleteSelected(); return true; }   // 폴리곤 삭제(키)
        if (_sel >= 0 && (key == Keys.Left || key == Keys.Right || key == Keys.Up || key == Keys.Down))
        {
            int steps = (keyData & Keys.Shift) != 0 ? 10 : 1;   // Shift = 큰 보폭
            NudgeSelected(key == Keys.Right ? steps : key == Keys.Left ? -steps : 0,
                          key == Keys.Down ? steps : key == Keys.Up ? -steps : 0);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Moves every vertex of the selected polygon by whole image pixels.
    /// </summary>
    private void NudgeSelected(int dx, int dy)
    {
        if (_sel < 0) return;
        var pts = _polys[_sel].Points;
        for (int i = 0; i < pts.Count; i++) pts[i] = new PointF(pts[i].X + dx, pts[i].Y + dy);
        _canvas.Invalidate();
        SetStatus($"폴리곤 미세이동 ({dx:+#;-#;0},{dy:+#;-#;0}) · [💾 서버 저장]으로 반영");
    }

    // ------------------------------------------------------------------ render
    private void OnPaint(object? s, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The fit is recomputed on every paint, so resizing needs only an `Invalidate`.
        ComputeFit();
        if (_bmp == null)
        {
            using var f0 = new Font("맑은 고딕", 11f);
            g.DrawString("📂 사진 열기 → ↻ 폴리곤 불러오기 → 🚗 검출 실행", f0, Brushes.Gray, 20, 20);
            return;
        }
        // The whole bitmap is drawn scaled at the offset. Everything below converts through
        // `ToScreen` to line up with it.
        g.DrawImage(_bmp, _off.X, _off.Y, _bmp.Width * _scale, _bmp.Height * _scale);

        if (_showBoxes)
        {
            for (int i = 0; i < _boxes.Count; i++)
            {
                var b = _boxes[i];
                var tl = ToScreen(new PointF(b.X, b.Y));
                var br = ToScreen(new PointF(b.X + b.W, b.Y + b.H));
                // Picked boxes are only highlighted while box-select mode is on.
                bool picked = _boxSelMode && _boxSel.Contains(i);
                if (picked) using (var fill = new SolidBrush(Color.FromArgb(80, 16, 185, 129)))   // 박스선택 중 선택된 박스
                        g.FillRectangle(fill, tl.X, tl.Y, br.X - tl.X, br.Y - tl.Y);
                using var pen = new Pen(picked ? Color.FromArgb(16, 185, 129) : Color.FromArgb(160, 0, 220, 255), picked ? 2.5f : 1.5f);
                g.DrawRectangle(pen, tl.X, tl.Y, br.X - tl.X, br.Y - tl.Y);
            }
        }

        using var font = new Font("맑은 고딕", 9f, FontStyle.Bold);
        for (int i = 0; i < _polys.Count; i++)
        {
            var p = _polys[i];
            if (p.Points.Count < 2) continue;
            var scr = p.Points.Select(ToScreen).ToArray();
            // Full when Occ reaches capacity. For example, Occ 1 of capacity 2 is drawn green, 2
            // of 2 red, and -1 (not detected) blue.
            bool occ = p.Occ >= 0 && p.Occ >= p.Capacity;
            var fill = p.Occ < 0 ? Color.FromArgb(60, 120, 160, 255) : (occ ? Color.FromArgb(70, 239, 68, 68) : Color.FromArgb(70, 16, 185, 129));
            var line = i == _sel ? Color.Yellow : (p.Occ < 0 ? Color.FromArgb(120, 200, 230) : (occ ? Color.FromArgb(239, 68, 68) : Color.FromArgb(16, 185, 129)));
            using (var fb = new SolidBrush(fill)) g.FillPolygon(fb, scr);
            using (var pen = new Pen(line, i == _sel ? 2.5f : 1.5f)) g.DrawPolygon(pen, scr);
            // Unnamed polygons show "#" plus their id, and a "·" replaces the count before
            // detection.
            string lab = (p.Label ?? ("#" + (p.Id?.ToString() ?? "?"))) + (p.Occ >= 0 ? $"  {p.Occ}/{p.Capacity}" : $"  ·/{p.Capacity}");
            // The label sits at the vertex average, which can fall outside a strongly concave
            // outline.
            var c = Centroid(scr);
            var sz = g.MeasureString(lab, font);
            using (var bg = new SolidBrush(Color.FromArgb(150, 0, 0, 0))) g.FillRectangle(bg, c.X - sz.Width / 2 - 2, c.Y - sz.Height / 2, sz.Width + 4, sz.Height);
            g.DrawString(lab, font, Brushes.White, c.X - sz.Width / 2, c.Y - sz.Height / 2);
            if (i == _sel) foreach (var v in scr) g.FillEllipse(Brushes.Yellow, v.X - 4, v.Y - 4, 8, 8);
        }

        // 🌑 음영(오인식 제외 영역) — 반투명 검정+빨간 대시 테두리 / 선택된 것: 노란 실선 테두리+꼭짓점
        for (int i = 0; i < _masks.Count; i++)
        {
            var mp = _masks[i];
            if (mp.Count < 2) continue;
            var scr = mp.Select(ToScreen).ToArray();
            bool sel = _maskSel.Contains(i);
            // Masks are filled darker while mask mode is on. Masks with only 2 points are drawn as
            // an outline only.
            if (scr.Length >= 3)
                using (var fb = new SolidBrush(Color.FromArgb(_maskMode ? 150 : 90, 0, 0, 0)))   // 음영 안
                    g.FillPolygon(fb, scr);
            using (var pen = new Pen(sel ? Color.Yellow : Color.FromArgb(244, 63, 94), sel ? 2.5f : 1.5f) { DashStyle = sel ? System.Drawing.Drawing2D.DashStyle.Solid : System.Drawing.Drawing2D.DashStyle.Dash })
                g.DrawPolygon(pen, scr);
            if (sel) foreach (var v in scr) g.FillEllipse(Brushes.Yellow, v.X - 3, v.Y - 3, 6, 6);   // 꼭짓점
        }

        // 음영편집·박스선택 범위 선택(rubber band)
        if ((_maskMode || _boxSelMode) && _rubberActive)
        {
            // The band corners are stored in image px and converted here, so the band stays
            // correct if the fit changes mid-drag.
            var r0 = ToScreen(_rubberStart); var r1 = ToScreen(_rubberCur);
            float rx = Math.Min(r0.X, r1.X), ry = Math.Min(r0.Y, r1.Y); float rw = Math.Abs(r1.X - r0.X), rh = Math.Abs(r1.Y - r0.Y);
            using (var fb = new SolidBrush(Color.FromArgb(40, 250, 204, 21))) g.FillRectangle(fb, rx, ry, rw, rh);
            using (var pen = new Pen(Color.FromArgb(250, 204, 21), 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                g.DrawRectangle(pen, rx, ry, rw, rh);
        }
        // 진행 중인 음영 초안(신규 음영): 빨간색·대시
        if (_maskMode && _maskDraft.Count > 0)
        {
            var dscr = _maskDraft.Select(ToScreen).ToArray();
            using (var pen = new Pen(Color.FromArgb(244, 63, 94), 2f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
            {
                if (dscr.Length >= 2) g.DrawLines(pen, dscr);
                foreach (var p in dscr) g.FillEllipse(Brushes.DeepPink, p.X - 4, p.Y - 4, 8, 8);
            }
        }

        // 🔍 전체조정 바운딩박스 + 8핸들
        if (_groupMode)
        {
            // Draws the group bounding box and the 8 handles from the same `GroupHandles` list
            // that mouse down hit-tests.
            var gb = GroupBBox();
            if (gb != null)
            {
                var (x0, y0, x1, y1) = gb.Value;
                var tl = ToScreen(new PointF((float)x0, (float)y0));
                var br = ToScreen(new PointF((float)x1, (float)y1));
                using (var pen = new Pen(Color.FromArgb(52, 211, 153), 1.5f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                    g.DrawRectangle(pen, tl.X, tl.Y, br.X - tl.X, br.Y - tl.Y);
                using (var fb = new SolidBrush(Color.FromArgb(52, 211, 153)))
                    foreach (var h in GroupHandles())
                    {
                        var sp = ToScreen(new PointF((float)h.HX, (float)h.HY));
                        g.FillRectangle(fb, sp.X - 6, sp.Y - 6, 12, 12);
                        g.DrawRectangle(Pens.DarkGreen, sp.X - 6, sp.Y - 6, 12, 12);
                    }
            }
        }

        // The orange dashed draft shows only its open path. The closing edge appears once the
        // draft becomes a polygon.
        if (_drawing && _draft.Count > 0)
        {
            var scr = _draft.Select(ToScreen).ToArray();
            using var pen = new Pen(Color.Orange, 2f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            if (scr.Length >= 2) g.DrawLines(pen, scr);
            foreach (var p in scr) g.FillEllipse(Brushes.Orange, p.X - 4, p.Y - 4, 8, 8);
        }
    }

    // ------------------------------------------------------------------ geometry & hit-testing
    private void ComputeFit()
    {
        // Fits the image inside the canvas while keeping its aspect ratio, then centers it. For
        // example, 1920x1080 in 960x700 gives scale min(0.5, 0.648) = 0.5, a 960x540 image and
        // offset (0, 80).
        if (_bmp == null) { _scale = 1; _off = new PointF(0, 0); return; }
        // 캔버스에 맞춰 비율 유지 축소/확대 후 가운데 정렬
        float cw = _canvas.ClientSize.Width, ch = _canvas.ClientSize.Height;
        _scale = Math.Min(cw / _bmp.Width, ch / _bmp.Height);
        _off = new PointF((cw - _bmp.Width * _scale) / 2f, (ch - _bmp.Height * _scale) / 2f);
    }
    /// <summary>
    /// `ToScreen` and `ToImg` are exact inverses for the current `_scale` and `_off`.
    /// </summary>
    private PointF ToScreen(PointF p) => new(p.X * _scale + _off.X, p.Y * _scale + _off.Y);
    private PointF ToImg(Point p) => new((p.X - _off.X) / _scale, (p.Y - _off.Y) / _scale);

    // ------------------------------------------------------------------ 전체조정(일괄 변형)
    private bool _groupMode;
    // ▣ 전체 바운딩박스 핸들 조정(8핸들: 모서리=가로·세로 자유, 변=한 축, 내부=이동) — 일괄조정 승격
    private int _grpDrag;                                 // 0=없음,1=핸들조정,2=내부이동
    /// <summary>
    /// Per-polygon copies of all points taken at the start of a group drag. Null when no group drag
    /// is active.
    /// </summary>
    private List<List<PointF>>? _grpOrig;
    private double _grpAx, _grpAy, _grpHx, _grpHy;        // 고정축(앵커) 좌표, 드래그한 핸들 좌표(이미지px)
    private bool _grpDoX, _grpDoY;                        // 해당 축은 배율 조정할지
    private PointF _grpStartImg;

    /// <summary>
    /// Length of the vector (dx, dy).
    /// </summary>
    private static double Dist2(double dx, double dy) => Math.Sqrt(dx * dx + dy * dy);

    /// <summary>
    /// Bounding box of every vertex of every polygon in image px, or null when there are no
    /// polygons.
    /// </summary>
    private (double x0, double y0, double x1, double y1)? GroupBBox()
    {
        if (_polys.Count == 0) return null;
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var p in _polys) foreach (var pt in p.Points)
        { x0 = Math.Min(x0, pt.X); y0 = Math.Min(y0, pt.Y); x1 = Math.Max(x1, pt.X); y1 = Math.Max(y1, pt.Y); }
        return (x0, y0, x1, y1);
    }

    /// <summary>
    /// Deep copies the points so the drag can rebuild every vertex from its starting position.
    /// </summary>
    private void SnapshotGroup() => _grpOrig = _polys.Select(p => p.Points.Select(pt => new PointF(pt.X, pt.Y)).ToList()).ToList();

    private void ToggleGroupMode(bool on)
    {
        _groupMode = on; _grpDrag = 0; _grpOrig = null;
        SetStatus(on ? "전체 일괄조정: 모서리=가로·세로 자유 · 변=한 축 · 내부 드래그=이동 · [💾 서버 저장]" : "");
        _canvas.Invalidate();
    }

    /// <summary>전체조정 핸들 8개(모서리 4 + 변 4): (HX,HY 핸들좌표, AX,AY 앵커좌표, DoX, DoY).</summary>
    private (double HX, double HY, double AX, double AY, bool DoX, bool DoY)[] GroupHandles()
    {
        // Each handle is paired with an anchor on the opposite side, which stays fixed while
        // scaling. Corners scale both axes, top and bottom edges only Y, and left and right edges
        // only X.
        var gb = GroupBBox(); if (gb == null) return Array.Empty<(double, double, double, double, bool, bool)>();
        var (x0, y0, x1, y1) = gb.Value;
        double mx = (x0 + x1) / 2, my = (y0 + y1) / 2;
        return new[] {
            (x0,y0,x1,y1,true,true), (x1,y0,x0,y1,true,true), (x1,y1,x0,y0,true,true), (x0,y1,x1,y0,true,true), // 모서리: 가로·세로
            (mx,y0,mx,y1,false,true), (x1,my,x0,my,true,false), (mx,y1,mx,y0,false,true), (x0,my,x1,my,true,false) // 변: 한 축
        };
    }

    // ▣ 전체 바운딩박스 핸들 이동/가로·세로 조정(상단 ▣ 전체조정 버튼으로 켜고 끈다)
    private void btnGrpMode_CheckedChanged(object? s, EventArgs e) => ToggleGroupMode(_btnGrpMode.Checked);
    /// <summary>
    /// The buttons scale by 1.05 (or its inverse) around the group center, or shift by 10 image px.
    /// </summary>
    private void btnGrpScaleUp_Click(object? s, EventArgs e) => TransformAll(1.05, 0, 0);
    private void btnGrpScaleDown_Click(object? s, EventArgs e) => TransformAll(1 / 1.05, 0, 0);
    private void btnGrpLeft_Click(object? s, EventArgs e) => TransformAll(1, -10, 0);
    private void btnGrpRight_Click(object? s, EventArgs e) => TransformAll(1, +10, 0);
    private void btnGrpUp_Click(object? s, EventArgs e) => TransformAll(1, 0, -10);
    private void btnGrpDown_Click(object? s, EventArgs e) => TransformAll(1, 0, +10);

    /// <summary>모든 폴리곤을 전체 바운딩박스 중심 기준 scale+deltaX/Y로 일괄 이동/확대(즉시 반영, undo 없음).</summary>
    private void TransformAll(double scale, int dx, int dy)
    {
        // Does nothing when there are no polygons, since the bounding box would be undefined.
        if (_polys.Count == 0) return;
        double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        foreach (var p in _polys)
            foreach (var pt in p.Points)
            { minX = Math.Min(minX, pt.X); minY = Math.Min(minY, pt.Y); maxX = Math.Max(maxX, pt.X); maxY = Math.Max(maxY, pt.Y); }
        double mx = (minX + maxX) / 2, my = (minY + maxY) / 2;     // 바운딩박스 중심
        foreach (var p in _polys)
            for (int i = 0; i < p.Points.Count; i++)
            {
                var pt = p.Points[i];
                // Each point is scaled about the bounding box center, then shifted. For example,
                // with center x 500 and scale 1.05, x 600 becomes 605.
                p.Points[i] = new PointF((float)((pt.X - mx) * scale + mx + dx),
                                         (float)((pt.Y - my) * scale + my + dy));
            }
        _canvas.Invalidate();
        SetStatus($"전체 일괄변형: 배율 {scale:0.00} 이동 ({dx},{dy}) · [💾 서버 저장]으로 반영");
    }

    private void txtLabel_TextChanged(object? s, EventArgs e)
    {
        // An empty text box stores null, so the polygon shows its "#id" label again.
        if (_sel >= 0) _polys[_sel].Label = _txtLabel.Text.Length > 0 ? _txtLabel.Text : null;   // 빈 칸 = 이름 없음(#번호 표시)
    }

    private void numCap_ValueChanged(object? s, EventArgs e)
    {
        if (_sel >= 0)
        {
            // The numeric box enforces 1..99, so capacity stays in that range when edited here.
            _polys[_sel].Capacity = (int)_numCap.Value;
            _canvas.Invalidate();
        }
    }

    private void cboType_SelectedIndexChanged(object? s, EventArgs e)
    {
        if (_sel >= 0 && _cboType.SelectedIndex >= 0)
        {
            // Stores the type code for the selected index, not its display name.
            _polys[_sel].SpaceType = SpaceTypeItems[_cboType.SelectedIndex].value;
            _canvas.Invalidate();
        }
    }

    /// <summary>
    /// Every message goes to the bottom status label. An empty string clears it.
    /// </summary>
    private void SetStatus(string s) => _status.Text = s;

    // 주차면 구분 코드 ↔ 표시명
    private static readonly (string value, string label)[] SpaceTypeItems =
    {
        ("normal", "일반"), ("disabled", "장애인"), ("compact", "경차"), ("ev", "전기차"),
        ("female", "여성전용"), ("emergency", "긴급차량"), ("reserved", "지정주차"),
    };

    /// <summary>
    /// `Image.FromStream` needs its stream to stay open, so the image is copied into a new Bitmap
    /// before the stream is disposed.
    /// </summary>
    private static Bitmap BitmapFromBytes(byte[] data)
    {
        using var ms = new MemoryStream(data);
        using var img = Image.FromStream(ms);
        return new Bitmap(img);
    }
    // 카메라 FTP 홈 폴더(ConfigStore.Dir/ftp/<user> 기본값)
    private string HomeDir() => string.IsNullOrWhiteSpace(_cam.FtpHomeDir)
        ? Path.Combine(ConfigStore.Dir, "ftp", _cam.FtpUser) : _cam.FtpHomeDir;

    // ------------------------------------------------------------------ geometry helpers
    private static float Dist(PointF a, Point b) => (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    /// <summary>
    /// Vertex average, not the area centroid. It is used only to place labels and for the mask
    /// label hit test.
    /// </summary>
    private static PointF Centroid(PointF[] pts)
    {
        float sx = 0, sy = 0; foreach (var p in pts) { sx += p.X; sy += p.Y; }
        return new PointF(sx / pts.Length, sy / pts.Length);
    }
    /// <summary>
    /// Even-odd ray casting. The Y check before the division guarantees the two Y values differ, so
    /// the division is defined.
    /// </summary>
    private static bool PointInPoly(List<PointF> poly, PointF pt)
    {
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
            if ((poly[i].Y > pt.Y) != (poly[j].Y > pt.Y) &&
                pt.X < (poly[j].X - poly[i].X) * (pt.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) inside = !inside;
        return inside;
    }
    /// <summary>
    /// Includes the closing edge from the last vertex back to the first. Returns -1 with
    /// `float.MaxValue` for an empty polygon.
    /// </summary>
    private static int NearestEdge(List<PointF> poly, PointF pt, out float dist)
    {
        dist = float.MaxValue; int best = -1;
        for (int i = 0; i < poly.Count; i++)
        {
            var a = poly[i]; var b = poly[(i + 1) % poly.Count];
            float d = DistToSeg(pt, a, b);
            if (d < dist) { dist = d; best = i; }
        }
        return best;
    }
    /// <summary>
    /// Projects p onto segment ab, clamped to its ends. For example, p (5,5) on a (0,0), b (10,0)
    /// projects to (5,0) at distance 5. A zero-length segment measures to a.
    /// </summary>
    private static float DistToSeg(PointF p, PointF a, PointF b)
    {
        float dx = b.X - a.X, dy = b.Y - a.Y;
        float len2 = dx * dx + dy * dy;
        float t = len2 <= 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2, 0, 1);
        float cx = a.X + t * dx, cy = a.Y + t * dy;
        return (float)Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy));
    }

    // ------------------------------------------------------------------ types
    private sealed class EditPoly
    {
        /// <summary>
        /// The server id, or null for polygons created in this editor.
        /// </summary>
        public long? Id;
        public string? Label;
        public int Capacity = 1;
        public string SpaceType = "normal";
        /// <summary>
        /// Per-space thresholds received from the server and passed to detection.
        /// </summary>
        public double? MinConf, OccThr;
        public List<PointF> Points = new();
        /// <summary>
        /// Occupied count from the last detection. -1 means not detected for the current frame.
        /// </summary>
        public int Occ = -1;
    }

    /// <summary>
    /// Releases the designer components, the segmentation detector and both frame copies. The other
    /// detectors are released in `OnFormClosed`.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            components?.Dispose();
            _edge?.Dispose();
            _bmp?.Dispose(); _mat?.Dispose();
        }
        base.Dispose(disposing);
    }

    // ------------------------------------------------------------------ layout
    private void InitializeComponent()
    {
        _tools = new System.Windows.Forms.ToolStrip();
        _btnOpen = new System.Windows.Forms.ToolStripButton();
        _btnLoad = new System.Windows.Forms.ToolStripButton();
        _btnDetect = new System.Windows.Forms.ToolStripButton();
        _sep1 = new System.Windows.Forms.ToolStripSeparator();
        _btnDraw = new System.Windows.Forms.ToolStripButton();
        _btnDel = new System.Windows.Forms.ToolStripButton();
        _sep2 = new System.Windows.Forms.ToolStripSeparator();
        _btnSave = new System.Windows.Forms.ToolStripButton();
        _btnMask = new System.Windows.Forms.ToolStripButton();
        _btnGrpMode = new System.Windows.Forms.ToolStripButton();
        _sep3 = new System.Windows.Forms.ToolStripSeparator();
        _lblGrp = new System.Windows.Forms.ToolStripLabel();
        _btnGrpScaleUp = new System.Windows.Forms.ToolStripButton();
        _btnGrpScaleDown = new System.Windows.Forms.ToolStripButton();
        _btnGrpLeft = new System.Windows.Forms.ToolStripButton();
        _btnGrpRight = new System.Windows.Forms.ToolStripButton();
        _btnGrpUp = new System.Windows.Forms.ToolStripButton();
        _btnGrpDown = new System.Windows.Forms.ToolStripButton();
        _panel = new KryptonPanel();
        _lblSel = new KryptonLabel();
        _lblLabelCap = new KryptonLabel();
        _txtLabel = new KryptonTextBox();
        _lblCapCap = new KryptonLabel();
        _numCap = new KryptonNumericUpDown();
        _lblTypeCap = new KryptonLabel();
        _cboType = new KryptonComboBox();
        _canvas = new EditorCanvas();
        _status = new KryptonLabel();
        _tools.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_panel).BeginInit();
        _panel.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_cboType).BeginInit();
        SuspendLayout();
        //
        // _tools
        //
        _tools.Font = new Font("Segoe UI", 9f);
        _tools.GripStyle = ToolStripGripStyle.Hidden;
        _tools.ImageScalingSize = new System.Drawing.Size(24, 24);
        _tools.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { _btnOpen, _btnLoad, _btnDetect, _sep1, _btnDraw, _btnMask, _btnDel, _sep2, _btnSave, _btnGrpMode, _sep3, _lblGrp, _btnGrpScaleUp, _btnGrpScaleDown, _btnGrpLeft, _btnGrpRight, _btnGrpUp, _btnGrpDown });
        _tools.Location = new Point(0, 0);
        _tools.Name = "_tools";
        _tools.Padding = new Padding(0, 0, 3, 0);
        _tools.Size = new System.Drawing.Size(1714, 34);
        _tools.TabIndex = 3;
        //
        // _btnOpen
        //
        _btnOpen.Name = "_btnOpen";
        _btnOpen.Size = new System.Drawing.Size(123, 29);
        _btnOpen.Text = "📂 사진 열기";
        _btnOpen.Click += btnOpen_Click;
        //
        // _btnLoad
        //
        _btnLoad.Name = "_btnLoad";
        _btnLoad.Size = new System.Drawing.Size(167, 29);
        _btnLoad.Text = "↻ 폴리곤 불러오기";
        _btnLoad.Click += btnLoad_Click;
        //
        // _btnDetect
        //
        _btnDetect.Enabled = false;
        _btnDetect.Name = "_btnDetect";
        _btnDetect.Size = new System.Drawing.Size(123, 29);
        _btnDetect.Text = "🚗 검출 실행";
        _btnDetect.Click += btnDetect_Click;
        //
        // _sep1
        //
        _sep1.Name = "_sep1";
        _sep1.Size = new System.Drawing.Size(6, 34);
        //
        // _btnDraw
        //
        _btnDraw.CheckOnClick = true;
        _btnDraw.Name = "_btnDraw";
        _btnDraw.Size = new System.Drawing.Size(116, 29);
        _btnDraw.Text = "＋ 새 폴리곤";
        _btnDraw.Click += btnDraw_Click;
        //
        // _btnMask
        //
        _btnMask.CheckOnClick = true;
        _btnMask.Name = "_btnMask";
        _btnMask.Size = new System.Drawing.Size(116, 29);
        _btnMask.Text = "🌑 음영편집";
        _btnMask.ToolTipText = "오인식 유발 영역을 폴리곤으로 그려 검출에서 제외. 빈 곳 클릭=꼭짓점·더블클릭=완료 · 기존 음영 클릭/우클릭=삭제";
        _btnMask.CheckedChanged += btnMask_CheckedChanged;
        //
        // _btnDel
        //
        _btnDel.Enabled = false;
        _btnDel.Name = "_btnDel";
        _btnDel.Size = new System.Drawing.Size(141, 29);
        _btnDel.Text = "🗑 폴리곤 삭제";
        _btnDel.ToolTipText = "선택 폴리곤 삭제 (Del 키). 몸통 드래그·방향키=이동, 꼭짓점 우클릭·더블클릭=점 삭제";
        _btnDel.Click += btnDel_Click;
        //
        // _sep2
        //
        _sep2.Name = "_sep2";
        _sep2.Size = new System.Drawing.Size(6, 34);
        //
        // _btnSave
        //
        _btnSave.Name = "_btnSave";
        _btnSave.Size = new System.Drawing.Size(123, 29);
        _btnSave.Text = "💾 서버 저장";
        _btnSave.Click += btnSave_Click;
        //
        // _btnGrpMode
        //
        _btnGrpMode.CheckOnClick = true;
        _btnGrpMode.Name = "_btnGrpMode";
        _btnGrpMode.Size = new System.Drawing.Size(109, 29);
        _btnGrpMode.Text = "▣ 전체조정";
        _btnGrpMode.ToolTipText = "바운딩박스 8핸들 드래그: 모서리=가로·세로 자유, 변=한 축, 내부=이동";
        _btnGrpMode.CheckedChanged += btnGrpMode_CheckedChanged;
        //
        // _sep3
        //
        _sep3.Name = "_sep3";
        _sep3.Size = new System.Drawing.Size(6, 34);
        //
        // _lblGrp
        //
        _lblGrp.Name = "_lblGrp";
        _lblGrp.Size = new System.Drawing.Size(52, 29);
        _lblGrp.Text = "전체:";
        //
        // _btnGrpScaleUp
        //
        _btnGrpScaleUp.Name = "_btnGrpScaleUp";
        _btnGrpScaleUp.Size = new System.Drawing.Size(34, 29);
        _btnGrpScaleUp.Text = "＋";
        _btnGrpScaleUp.ToolTipText = "전체 확대";
        _btnGrpScaleUp.Click += btnGrpScaleUp_Click;
        //
        // _btnGrpScaleDown
        //
        _btnGrpScaleDown.Name = "_btnGrpScaleDown";
        _btnGrpScaleDown.Size = new System.Drawing.Size(34, 29);
        _btnGrpScaleDown.Text = "－";
        _btnGrpScaleDown.ToolTipText = "전체 축소";
        _btnGrpScaleDown.Click += btnGrpScaleDown_Click;
        //
        // _btnGrpLeft
        //
        _btnGrpLeft.Name = "_btnGrpLeft";
        _btnGrpLeft.Size = new System.Drawing.Size(34, 29);
        _btnGrpLeft.Text = "◀";
        _btnGrpLeft.Click += btnGrpLeft_Click;
        //
        // _btnGrpRight
        //
        _btnGrpRight.Name = "_btnGrpRight";
        _btnGrpRight.Size = new System.Drawing.Size(34, 29);
        _btnGrpRight.Text = "▶";
        _btnGrpRight.Click += btnGrpRight_Click;
        //
        // _btnGrpUp
        //
        _btnGrpUp.Name = "_btnGrpUp";
        _btnGrpUp.Size = new System.Drawing.Size(34, 29);
        _btnGrpUp.Text = "▲";
        _btnGrpUp.Click += btnGrpUp_Click;
        //
        // _btnGrpDown
        //
        _btnGrpDown.Name = "_btnGrpDown";
        _btnGrpDown.Size = new System.Drawing.Size(34, 29);
        _btnGrpDown.Text = "▼";
        _btnGrpDown.Click += btnGrpDown_Click;
        //
        // _panel
        //
        _panel.Controls.Add(_lblSel);
        _panel.Controls.Add(_lblLabelCap);
        _panel.Controls.Add(_txtLabel);
        _panel.Controls.Add(_lblCapCap);
        _panel.Controls.Add(_numCap);
        _panel.Controls.Add(_lblTypeCap);
        _panel.Controls.Add(_cboType);
        _panel.Dock = DockStyle.Top;
        _panel.Location = new Point(0, 34);
        _panel.Margin = new Padding(4, 5, 4, 5);
        _panel.Name = "_panel";
        _panel.Size = new System.Drawing.Size(1714, 53);
        _panel.TabIndex = 2;
        //
        // _lblSel
        //
        _lblSel.Location = new Point(11, 12);
        _lblSel.Margin = new Padding(4, 5, 4, 5);
        _lblSel.Name = "_lblSel";
        _lblSel.Size = new System.Drawing.Size(129, 30);
        _lblSel.TabIndex = 0;
        _lblSel.Values.Text = "선택: -";
        //
        // _lblLabelCap
        //
        _lblLabelCap.Location = new Point(271, 12);
        _lblLabelCap.Margin = new Padding(4, 5, 4, 5);
        _lblLabelCap.Name = "_lblLabelCap";
        _lblLabelCap.Size = new System.Drawing.Size(59, 30);
        _lblLabelCap.TabIndex = 1;
        _lblLabelCap.Values.Text = "라벨";
        //
        // _txtLabel
        //
        _txtLabel.Location = new Point(330, 11);
        _txtLabel.Margin = new Padding(4, 5, 4, 5);
        _txtLabel.Name = "_txtLabel";
        _txtLabel.Size = new System.Drawing.Size(171, 31);
        _txtLabel.TabIndex = 2;
        _txtLabel.TextChanged += txtLabel_TextChanged;
        //
        // _lblCapCap
        //
        _lblCapCap.Location = new Point(514, 12);
        _lblCapCap.Margin = new Padding(4, 5, 4, 5);
        _lblCapCap.Name = "_lblCapCap";
        _lblCapCap.Size = new System.Drawing.Size(59, 30);
        _lblCapCap.TabIndex = 3;
        _lblCapCap.Values.Text = "수용";
        //
        // _numCap
        //
        _numCap.Increment = 1;
        _numCap.Location = new Point(573, 11);
        _numCap.Margin = new Padding(4, 5, 4, 5);
        _numCap.Maximum = 99;
        _numCap.Minimum = 1;
        _numCap.Name = "_numCap";
        _numCap.Size = new System.Drawing.Size(79, 30);
        _numCap.TabIndex = 4;
        _numCap.Value = 1;
        _numCap.ValueChanged += numCap_ValueChanged;
        //
        // _lblTypeCap
        //
        _lblTypeCap.Location = new Point(657, 12);
        _lblTypeCap.Margin = new Padding(4, 5, 4, 5);
        _lblTypeCap.Name = "_lblTypeCap";
        _lblTypeCap.Size = new System.Drawing.Size(59, 30);
        _lblTypeCap.TabIndex = 5;
        _lblTypeCap.Values.Text = "구분";
        //
        // _cboType
        //
        _cboType.DropDownStyle = ComboBoxStyle.DropDownList;
        _cboType.Location = new Point(716, 11);
        _cboType.Margin = new Padding(4, 5, 4, 5);
        _cboType.Name = "_cboType";
        _cboType.Size = new System.Drawing.Size(136, 30);
        _cboType.TabIndex = 6;
        _cboType.SelectedIndexChanged += cboType_SelectedIndexChanged;
        //
        // _canvas
        //
        _canvas.BackColor = Color.FromArgb(20, 24, 30);
        _canvas.Dock = DockStyle.Fill;
        _canvas.Location = new Point(0, 87);
        _canvas.Margin = new Padding(4, 5, 4, 5);
        _canvas.Name = "_canvas";
        _canvas.Size = new System.Drawing.Size(1714, 1176);
        _canvas.TabIndex = 0;
        _canvas.TabStop = true;
        _canvas.Paint += OnPaint;
        _canvas.MouseDoubleClick += OnMouseDoubleClick;
        _canvas.MouseDown += OnMouseDown;
        _canvas.MouseMove += OnMouseMove;
        _canvas.MouseUp += OnMouseUp;
        //
        // _status
        //
        _status.Dock = DockStyle.Bottom;
        _status.Location = new Point(0, 1263);
        _status.Margin = new Padding(4, 5, 4, 5);
        _status.Name = "_status";
        _status.Size = new System.Drawing.Size(1714, 37);
        _status.TabIndex = 1;
        //
        // EditorForm
        //
        AutoScaleDimensions = new SizeF(10f, 25f);
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(1714, 1300);
        Controls.Add(_canvas);
        Controls.Add(_status);
        Controls.Add(_panel);
        Controls.Add(_tools);
        KeyPreview = true;
        Margin = new Padding(4, 5, 4, 5);
        Name = "EditorForm";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "폴리곤 편집";
        KeyDown += OnKeyDown;
        _tools.ResumeLayout(false);
        _tools.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_panel).EndInit();
        _panel.ResumeLayout(false);
        _panel.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_cboType).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
