/*
 * Edits one camera's settings in a modal dialog. The constructor copies an existing CameraConfig
 * into the controls, or keeps the designer defaults when given null. It shows or hides the RTSP
 * and FTP sub-panels, resizes the form to match, and inserts a detection-preset panel built in
 * code. Once the form is shown, it fetches per-camera detection options from the server to
 * preselect the preset combos. On Save, Result is rebuilt from the fields, and callers read Result
 * plus DetectMinConf and DetectOccThr after the dialog closes.
 */
using Krypton.Toolkit;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ParkingCapture
{
    public partial class CameraEditForm : KryptonForm
    {
        /// <summary>
        /// Values of 0 or below mean "no id": ShowCamId then shows a placeholder and a blank FTP
        /// user, and btnOk_Click refuses to save with FTP on.
        /// </summary>
        private long _camId;                          // 서버 camera_id (로그인+동기화 후)
        /// <summary>
        /// Replaced only in btnOk_Click after its check passes, so after Cancel or a refused save
        /// it keeps its earlier value.
        /// </summary>
        public CameraConfig Result { get; private set; } = new();

        // 검출 설정(서버 저장). 사용자 친화 프리셋 → 내부 값. null = 기본값 사용.
        private static readonly (string Label, double? Value)[] SensItems =
        {
            ("기본 (권장)", null),
            ("높게 — 흐릿한 차도 감지", 0.15),
            ("낮게 — 확실한 차만", 0.40),
        };
        /// <summary>
        /// In both arrays, index i must match combo item i as added in BuildDetectPanel, and the
        /// null entry must stay at index 0, which SelectPreset uses as its fallback.
        /// </summary>
        private static readonly (string Label, double? Value)[] OverlapItems =
        {
            ("기본 (권장)", null),
            ("느슨 — 살짝 걸쳐도 인정", 0.15),
            ("엄격 — 많이 겹쳐야 인정", 0.50),
        };
        /// <summary>
        /// Created in BuildDetectPanel rather than the designer, so they are null on the
        /// parameterless path; PresetValue checks for that.
        /// </summary>
        private KryptonComboBox _cboSens, _cboOverlap;

        /// <summary>감지 민감도(내부 값). null = 기본값 사용.</summary>
        public double? DetectMinConf => PresetValue(_cboSens, SensItems);
        /// <summary>주차면 판정(내부 값). null = 기본값 사용.</summary>
        public double? DetectOccThr => PresetValue(_cboOverlap, OverlapItems);

        private string _serverUrl = "https://capture-server.example";
        /// <summary>
        /// Stays empty for an unregistered camera; an empty key disables the detection combos and
        /// blocks polygon editing.
        /// </summary>
        private string _apiKey = "";

        /// <summary>
        /// Builds only the designer controls and theme; without the detection panel, both detection
        /// properties return null.
        /// </summary>
        public CameraEditForm()
        {
            InitializeComponent();
            UiTheme.Apply(this);
        }

        public CameraEditForm(CameraConfig? cam, string serverUrl = "https://capture-server.example") : this()
        {
            _serverUrl = serverUrl;
            Text = cam == null ? "카메라 추가" : "카메라 편집";

            if (cam != null)
            {
                _camId = cam.CameraId;
                _apiKey = cam.ApiKey;
                txtName.Text = cam.Name;
                chkRtsp.Checked = cam.RtspEnabled;
                txtRtsp.Text = cam.RtspUrl;
                // Keeps the value inside the designer's Minimum of 2 and Maximum of 3600, so 1
                // becomes 2 and 7200 becomes 3600 instead of an out-of-range assignment.
                numInterval.Value = Math.Clamp(cam.IntervalSec, 2, 3600);
                chkFtp.Checked = cam.FtpEnabled;
                txtFtpPass.Text = cam.FtpPassword;
                txtFtpHome.Text = cam.FtpHomeDir;
                chkEnabled.Checked = cam.Enabled;
                chkColor.Checked = cam.Color;
            }

            ShowCamId();
            // The handlers are attached after the Checked values are loaded, so loading fires
            // nothing. ApplyVisibility is then called once to sync the panels, which start hidden.
            chkRtsp.CheckedChanged += (_, _) => ApplyVisibility();
            chkFtp.CheckedChanged += (_, _) => ApplyVisibility();
            ApplyVisibility();
            BuildDetectPanel();
            // Runs after the form is visible, so the network call does not delay opening; its
            // exceptions are swallowed inside LoadDetectOptionsAsync.
            Shown += async (_, _) => await LoadDetectOptionsAsync();
        }

        /// <summary>검출 설정(프리셋) 패널 — 폴리곤 패널 위쪽에 삽입(동적 레이아웃).</summary>
        private void BuildDetectPanel()
        {
            var detectPanel = new Krypton.Toolkit.KryptonPanel { Size = new System.Drawing.Size(582, 100), Name = "detectPanel" };

            var lblHdr = new Krypton.Toolkit.KryptonLabel { Location = new System.Drawing.Point(10, 2), AutoSize = false, Size = new System.Drawing.Size(560, 24) };
            lblHdr.Values.Text = "검출 설정 (서버 저장 · 잘 모르면 '기본' 유지)";

            var lblSens = new Krypton.Toolkit.KryptonLabel { Location = new System.Drawing.Point(13, 34), AutoSize = false, Size = new System.Drawing.Size(140, 29) };
            lblSens.Values.Text = "감지 민감도";
            _cboSens = new KryptonComboBox { Location = new System.Drawing.Point(156, 30), Size = new System.Drawing.Size(410, 30), DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList };
            foreach (var it in SensItems) _cboSens.Items.Add(it.Label);
            _cboSens.SelectedIndex = 0;

            var lblOverlap = new Krypton.Toolkit.KryptonLabel { Location = new System.Drawing.Point(13, 68), AutoSize = false, Size = new System.Drawing.Size(140, 29) };
            lblOverlap.Values.Text = "주차면 판정";
            _cboOverlap = new KryptonComboBox { Location = new System.Drawing.Point(156, 64), Size = new System.Drawing.Size(410, 30), DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList };
            foreach (var it in OverlapItems) _cboOverlap.Items.Add(it.Label);
            _cboOverlap.SelectedIndex = 0;

            detectPanel.Controls.Add(lblHdr);
            detectPanel.Controls.Add(lblSens);
            detectPanel.Controls.Add(_cboSens);
            detectPanel.Controls.Add(lblOverlap);
            detectPanel.Controls.Add(_cboOverlap);

            flowLayoutPanel1.Controls.Add(detectPanel);
            // Taking panel5's index places the new panel just before it in flow order, pushing
            // panel5 down.
            flowLayoutPanel1.Controls.SetChildIndex(detectPanel, flowLayoutPanel1.Controls.GetChildIndex(panel5));
            // Grows the form by 106 (panel height 100 plus 6) so the inserted panel does not push
            // the buttons out of view.
            Height += detectPanel.Height + 6;   // 자동 높이 보정
        }

        /// <summary>카메라별 검출 설정 로드(GET) → 효과적값 기준으로 콤보 선택.</summary>
        private async Task LoadDetectOptionsAsync()
        {
            // Both combos stay on index 0, so both properties then return null.
            if (string.IsNullOrWhiteSpace(_apiKey)) { _cboSens.Enabled = _cboOverlap.Enabled = false; return; }
            try
            {
                // A null response gives null to both SelectPreset calls, which selects index 0.
                var o = await new ServerClient(_serverUrl).GetDetectOptionsAsync(_apiKey);
                SelectPreset(_cboSens, SensItems, o?.MinConfidence);
                SelectPreset(_cboOverlap, OverlapItems, o?.OccupyThreshold);
            }
            catch { /* 무시(기본값) */ }
        }

        /// <summary>
        /// Matches presets within 1e-6, so 0.15 selects index 1. An unmatched value such as 0.35
        /// appends a "현재값: 0.35" item past the presets and selects it, so the server value is shown
        /// rather than lost.
        /// </summary>
        private static void SelectPreset(KryptonComboBox cbo, (string Label, double? Value)[] items, double? val)
        {
            for (int i = 0; i < items.Length; i++)
                if ((items[i].Value == null && val == null) || (items[i].Value != null && val != null && Math.Abs(items[i].Value!.Value - val.Value) < 1e-6)) { cbo.SelectedIndex = i; return; }
            if (val != null) { cbo.Items.Add($"현재값: {val.Value:0.##}"); cbo.SelectedIndex = cbo.Items.Count - 1; }
            else cbo.SelectedIndex = 0;
        }

        /// <summary>
        /// Indexes inside the array return the preset value. The extra item added by SelectPreset
        /// is parsed after its colon, so "현재값: 0.35" yields 0.35, and text that fails to parse
        /// yields null.
        /// </summary>
        private static double? PresetValue(KryptonComboBox cbo, (string Label, double? Value)[] items)
        {
            if (cbo == null) return null;
            int i = cbo.SelectedIndex;
            if (i >= 0 && i < items.Length) return items[i].Value;
            var s = cbo.SelectedItem?.ToString() ?? "";   // "현재값: 0.35" 형태
            int p = s.IndexOf(':');
            if (p >= 0 && double.TryParse(s[(p + 1)..].Trim(), out var v)) return v;
            return null;
        }

        // 카메라 ID는 입력 받지 않음: 로그인 + "내 카메라 동기화"가 서버에서 받아온 값을 표시만 함.
        private void ShowCamId()
        {
            txtCamId.Text = _camId > 0 ? _camId.ToString() : "(미조회)";
            txtFtpUserVal.Text = _camId > 0 ? _camId.ToString() : "";   // FTP 계정명 = camera_id(읽기전용)
        }

        private void ApplyVisibility()
        {
            bool r = chkRtsp.Checked;
            lblRtsp.Visible = txtRtsp.Visible = r;
            lblInterval.Visible = numInterval.Visible = r;
            // 패널 가시성 변경 → 빈 영역이 남지 않도록 전체 높이 조정(패널 높이만큼)
            if (chkRtspPanel.Visible != r) { Height += r ? chkRtspPanel.Height : -chkRtspPanel.Height; chkRtspPanel.Visible = r; }

            bool f = chkFtp.Checked;
            lblFtpUser.Visible = txtFtpUserVal.Visible = f;
            lblFtpPass.Visible = txtFtpPass.Visible = f;
            lblFtpHome.Visible = txtFtpHome.Visible = btnBrowseHome.Visible = f;
            if (chkFtpPanel.Visible != f) { Height += f ? chkFtpPanel.Height : -chkFtpPanel.Height; chkFtpPanel.Visible = f; }
        }

        /// <summary>
        /// Text fields are trimmed, except the FTP password, which is kept exactly as typed.
        /// </summary>
        private CameraConfig BuildFromFields() => new()
        {
            CameraId = _camId,                                   // 서버 발급값(없으면 0 → 신규)
            Name = txtName.Text.Trim(),
            ApiKey = _apiKey,                                     // 로그인+동기화로 받은 per-camera 인증키(서버 저장 후 보유)
            RtspEnabled = chkRtsp.Checked,
            RtspUrl = txtRtsp.Text.Trim(),
            IntervalSec = (int)numInterval.Value,
            FtpEnabled = chkFtp.Checked,
            FtpPassword = txtFtpPass.Text,                        // 계정명은 camId 자동
            FtpHomeDir = txtFtpHome.Text.Trim(),
            Enabled = chkEnabled.Checked,
            Color = chkColor.Checked,
        };

        private void btnOk_Click(object? sender, EventArgs e)
        {
            // The FTP account name is the camera id, so FTP cannot be saved without one. Setting
            // DialogResult to None cancels the close that btnOk's OK result would trigger.
            if (chkFtp.Checked && _camId <= 0)
            {
                MessageBox.Show("카메라 ID가 없습니다. 메인 화면에서 로그인해 [내 카메라 동기화]로 카메라를 먼저 등록하세요(FTP 계정명 = 카메라 ID).");
                DialogResult = DialogResult.None;
                return;
            }
            Result = BuildFromFields();
        }

        private void btnBrowseHome_Click(object? sender, EventArgs e)
        {
            using var dlg = new FolderBrowserDialog
            {
                Description = "이 카메라의 홈/감시 디렉토리 선택"
            };
            // Preselects the current folder only when it exists on disk.
            if (!string.IsNullOrWhiteSpace(txtFtpHome.Text) && System.IO.Directory.Exists(txtFtpHome.Text))
                dlg.SelectedPath = txtFtpHome.Text;
            if (dlg.ShowDialog(this) == DialogResult.OK) txtFtpHome.Text = dlg.SelectedPath;
        }

        private void btnPolygon_Click(object? sender, EventArgs e)
        {
            // Uses the unsaved field values, so the editor sees edits made in this dialog before
            // Save.
            var cfg = BuildFromFields();
            if (string.IsNullOrWhiteSpace(cfg.ApiKey))
            {
                MessageBox.Show(
                    "이 카메라는 아직 서버에 등록되지 않아 인증키가 없어 폴리곤을 편집할 수 없습니다.\n\n" +
                    "· 새 카메라라면: 메인 화면 [카메라 추가]로 주차장을 골라 서버에 등록하세요(인증키 자동 발급).\n" +
                    "· 이미 서버에 있는 카메라라면: 로그인 후 [내 카메라 동기화]로 받아오세요.\n\n" +
                    "등록되어 인증키가 있는 카메라만 폴리곤 편집/저장이 됩니다.",
                    "폴리곤 편집", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var dummyCfg = new AppConfig { ServerBaseUrl = _serverUrl };
            // The callback ignores its argument, so nothing from the editor flows back into this
            // form's fields or Result.
            using var dlg = new EditorForm(dummyCfg, cfg, _ => { });
            dlg.ShowDialog(this);
        }

        /// <summary>
        /// Load fires after the constructor, so this fixed height replaces the size set by the
        /// constructor's adjustments. Later checkbox toggles add or subtract panel heights from
        /// 646.
        /// </summary>
        private void CameraEditForm_Load(object? sender, EventArgs e) => Height = 646;
    }
}
