/*
 * Runs the capture PC's management window around one AppConfig loaded from ConfigStore. Almost
 * every action edits that shared object, saves it, then rebuilds the camera list view from it with
 * RefreshList. Server calls that need the operator token go through WithReauthAsync, which on
 * AuthExpiredException re-logs in silently or through the login dialog and retries once. Three
 * WinForms timers poll service state (2.5 s), the server's latest frame (8 s) and camera health
 * (15 s); the async polls use bool flags so that overlapping runs are skipped. A lazily created
 * CaptureScheduler is shared by manual capture, start/stop, logout and closing, and its callbacks
 * are marshalled back to the UI thread.
 */
namespace ParkingCapture;

/// <summary>
/// 현장 캡처 PC 관리 화면 — 로그인, 카메라 등록·담당 지정, 캡처 시작/중지, 서비스 제어, 미리보기와 로그.
/// </summary>
public partial class MainForm : Krypton.Toolkit.KryptonForm
{
    /// <summary>
    /// Read once when the type is initialised; `??` replaces only a missing variable. The
    /// constructor copies this value into the config and the hidden server text box, and later code
    /// reads either one, so the two must stay equal.
    /// </summary>
    public static readonly string WebUrl = Environment.GetEnvironmentVariable("PARKING_SERVER_URL") ?? "https://parking.example";

    // 항상 웹 서버에 접속(WebUrl). 서버 주소 입력칸은 숨김(값은 WebUrl로 유지).
    private AppConfig _cfg = ConfigStore.Load();
    /// <summary>
    /// Stays null until EnsureScheduler first runs; every check uses `is { Running: true }`, so a
    /// null scheduler counts as not running.
    /// </summary>
    private CaptureScheduler? _scheduler;
    /// <summary>
    /// Drives UpdateServiceButtons; each tick queues a status query off the UI thread.
    /// </summary>
    private readonly System.Windows.Forms.Timer _svcTimer = new() { Interval = 2500 };
    /// <summary>
    /// An empty string means no address was found. ReportAssignmentAsync then does nothing, and the
    /// list shows "(이 PC)" without an IP.
    /// </summary>
    private readonly string _localIp = NetUtil.LocalIPv4();                               // 이 PC의 IPv4(담당 기준)
    private bool _refreshingList;                                                          // 목록 다시 채우는 중: ItemChecked·선택 변경 처리 생략(재진입 방지)
    /// <summary>
    /// Keyed by server CameraId. RefreshLocalCameras replaces it entirely, ReportAssignmentAsync
    /// patches it in place, and RefreshList reads it to build the assignment column.
    /// </summary>
    private Dictionary<long, List<string>> _assignedIps = new();                           // 카메라별 담당 IP 목록
    // 서버 최신 프레임 미리보기(캡처 중이면 이 PC의 실시간 프레임 표시)
    private readonly System.Windows.Forms.Timer _previewTimer = new() { Interval = 8000 };
    /// <summary>
    /// Both the preview timer and selection changes call PollServerPreviewAsync; while one fetch is
    /// awaiting, later calls return at once.
    /// </summary>
    private bool _previewPolling;
    /// <summary>
    /// Drawn over the preview by PicPreview_Paint; an empty value draws no caption.
    /// </summary>
    private string _previewCaption = "";
    private readonly System.Windows.Forms.Timer _healthTimer = new() { Interval = 15000 };
    /// <summary>
    /// Set for the whole of RefreshCameraHealthAsync so that a slow status request is not
    /// overlapped by the next 15 s tick.
    /// </summary>
    private bool _healthPolling;
    private readonly System.Windows.Forms.ToolTip _tips = new() { AutoPopDelay = 9000, InitialDelay = 400, ReshowDelay = 100, ShowAlways = true };

    /// <summary>
    /// InitializeComponent must run first because every later step touches designer controls. The
    /// server URL is forced before the auth label and list are drawn. Login and the update check
    /// wait for the Shown event, so their dialogs open over a visible main window.
    /// </summary>
    public MainForm()
    {
        InitializeComponent();
        _cfg.ServerBaseUrl = WebUrl;                       // 항상 웹에 접속
        txtServer.Text = WebUrl;
        UiTheme.Apply(this);
        UpdateAuthUi();
        RefreshList();
        SetupTooltips();
        // Keeps the last column filling the leftover width whenever the list is resized.
        lvCameras.SizeChanged += (_, _) => StretchLastColumn();
        UpdateServiceButtons();
        _svcTimer.Tick += (_, _) => UpdateServiceButtons();
        _svcTimer.Start();
        picPreview.Paint += PicPreview_Paint;
        // The timer ticks on the UI thread; PollServerPreviewAsync catches its own errors, so this
        // async lambda does not throw.
        _previewTimer.Tick += async (_, _) => await PollServerPreviewAsync();
        _previewTimer.Start();
        // RefreshList clears and reselects items, which raises this event; the flag stops that
        // from triggering a preview fetch in the middle of a rebuild.
        lvCameras.SelectedIndexChanged += async (_, _) => { if (_refreshingList) return; UpdateSelectionButtons(); await PollServerPreviewAsync(); };
        _healthTimer.Tick += async (_, _) => await RefreshCameraHealthAsync();
        _healthTimer.Start();
        // Replaces the designer's window title with one that carries the running version.
        Text = $"그린주차 현장 캡처 관리  ·  v{UpdateChecker.CurrentVersion}";
        Log($"준비됨 (v{UpdateChecker.CurrentVersion}). 로그인 후 소유 주차면 카메라가 자동 등록됩니다.");
        Log($"🖥 이 컴퓨터(캡처 PC) IP: {(_localIp == "" ? "확인 불가" : _localIp)} — 목록의 체크박스로 '이 PC가 담당(캡처)할 카메라'를 지정하세요.");
        Log("💡 목록에서 카메라를 선택하면 편집·삭제·폴리곤 편집·지금 캡처 버튼이 활성화됩니다. (선택 전에는 비활성)");
        // Runs once per Shown event. The update check finishes before the forced login, so any
        // update prompt appears first.
        Shown += async (_, _) =>
        {
            await UpdateChecker.CheckInteractiveAsync(this, _cfg.ServerBaseUrl, Log, manual: false);
            await EnsureLoggedInAsync();
        };
    }

    // 시작 시 로그인 강제: 저장된 계정으로 자동 로그인 우선 → 토큰이 유효하지 않으면 로그인창 → 창 닫으면 앱 종료.
    private async System.Threading.Tasks.Task EnsureLoggedInAsync()
    {
        // The text box is hidden and holds WebUrl, so this re-applies the same address.
        _cfg.ServerBaseUrl = txtServer.Text.Trim();
        var client = new ServerClient(_cfg.ServerBaseUrl);

        // 1) 저장된 계정으로 무입력 자동 로그인
        if (_cfg.AutoLogin && !string.IsNullOrEmpty(_cfg.UserEmail) && !string.IsNullOrEmpty(_cfg.UserPasswordEnc))
        {
            // An empty result skips auto-login, and the code falls through to validating whatever
            // token is already stored.
            var pwd = Secrets.Unprotect(_cfg.UserPasswordEnc);
            if (!string.IsNullOrEmpty(pwd))
            {
                // On success the new token is saved immediately. On failure the old token stays in
                // place, and ValidateUserAsync below decides whether the dialog is needed.
                try { _cfg.UserToken = await client.LoginUserAsync(_cfg.UserEmail, pwd); ConfigStore.Save(_cfg); Log($"자동 로그인: {_cfg.UserEmail}"); }
                catch (Exception ex) { Log($"자동 로그인 실패: {ex.Message}"); }
            }
        }

        // 2) 토큰 유효성 검사(서버에서 확인) — 유효하지 않으면 로그인창
        var valid = await client.ValidateUserAsync(_cfg.UserToken);
        // Every pass through the body either returns or sets valid to true, so the dialog opens at
        // most once here; a token returned by the dialog is not validated again.
        while (!valid)
        {
            using var f = new LoginForm(_cfg.ServerBaseUrl, _cfg.UserEmail, _cfg.AutoLogin);
            if (f.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
            {
                System.Windows.Forms.MessageBox.Show("로그인이 필요합니다. 앱을 종료합니다.", "로그인", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                // Closes the main form and returns, so neither the tray launch nor the camera
                // refresh below runs.
                Close();
                return;
            }
            _cfg.UserEmail = f.Email;
            _cfg.UserToken = f.Token;
            _cfg.AutoLogin = f.AutoLogin;
            // The password is kept, protected, only when auto-login is chosen. Otherwise it is
            // cleared, which makes ReauthOperatorSilentAsync return false later.
            _cfg.UserPasswordEnc = f.AutoLogin ? Secrets.Protect(f.Password) : "";
            ConfigStore.Save(_cfg);
            valid = true;
        }
        UpdateAuthUi();
        // 3) 로그인되면 시스템 트레이 실행
        TrayLauncher.Launch();
        // Runs after the auth UI update and tray launch, so a server error here still leaves the
        // operator logged in with the locally saved list.
        try { await RefreshLocalCameras(); } catch { /* 서버 일시 오류 — 로컬 목록으로 표시 */ }
    }

    /// <summary>진행 중 작업 중 토큰이 만료되면 저장된 자동 로그인으로 조용히 재로그인해 토큰을 갱신한다. 자동 로그인 정보가 없거나 실패하면 false(호출부가 화면 단위로 로그인 안내).</summary>
    private async System.Threading.Tasks.Task<bool> ReauthOperatorSilentAsync()
    {
        // Silent re-login needs all three: auto-login on, an email, and a stored protected
        // password.
        if (!_cfg.AutoLogin || string.IsNullOrEmpty(_cfg.UserEmail) || string.IsNullOrEmpty(_cfg.UserPasswordEnc)) return false;
        var pwd = Secrets.Unprotect(_cfg.UserPasswordEnc);
        if (string.IsNullOrEmpty(pwd)) return false;
        try
        {
            // On success the token is replaced in the shared config before WithReauthAsync
            // retries, because the retry reads _cfg.UserToken again.
            _cfg.UserToken = await new ServerClient(_cfg.ServerBaseUrl).LoginUserAsync(_cfg.UserEmail, pwd);
            ConfigStore.Save(_cfg);
            Log($"세션 만료 감지 → 자동 재로그인: {_cfg.UserEmail}");
            // UpdateAuthUi marshals itself to the UI thread, so calling it after an await is
            // allowed.
            UpdateAuthUi();
            return true;
        }
        catch (Exception ex) { Log($"자동 재로그인 실패: {ex.Message}"); return false; }
    }

    /// <summary>로그인창을 띄워 토큰을 갱신한다(자동 재로그인 실패 시). OK면 true.</summary>
    private bool InteractiveLogin()
    {
        // Same dialog handling as in EnsureLoggedInAsync and btnLogin_Click; the config fields
        // written on OK must match in all three.
        using var f = new LoginForm(_cfg.ServerBaseUrl, _cfg.UserEmail, _cfg.AutoLogin);
        if (f.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return false;
        _cfg.UserEmail = f.Email;
        _cfg.UserToken = f.Token;
        _cfg.AutoLogin = f.AutoLogin;
        _cfg.UserPasswordEnc = f.AutoLogin ? Secrets.Protect(f.Password) : "";
        ConfigStore.Save(_cfg);
        UpdateAuthUi();
        return true;
    }

    /// <summary>토큰이 만료돼 실패하면(자동 재로그인→로그인창) 새 토큰으로 작업을 한 번 더 시도하는 방어 래퍼. 창을 닫으면 원래 만료 예외를 던져 호출부가 기존대로 처리한다.</summary>
    private async System.Threading.Tasks.Task<T> WithReauthAsync<T>(Func<string, System.Threading.Tasks.Task<T>> op, bool interactive = true)
    {
        // The token is passed as an argument, so the retry below receives the new token rather
        // than the expired one captured here.
        try { return await op(_cfg.UserToken); }
        catch (AuthExpiredException)
        {
            // interactive=false(빈번한 백그라운드/폴링)은 조용한 재로그인만 시도 — 창 폭격 방지
            var ok = await ReauthOperatorSilentAsync();
            // Background callers pass interactive=false, so a failed silent re-login never opens a
            // dialog from a timer.
            if (!ok && interactive) ok = InteractiveLogin();
            // A bare throw rethrows the original AuthExpiredException with its stack, letting the
            // caller's existing error handling run.
            if (!ok) throw;
            // Only one retry: if this call fails too, its exception propagates with no further
            // re-login.
            return await op(_cfg.UserToken);
        }
    }
    /// <summary>
    /// Adapts a void operation to the generic wrapper by returning a dummy true.
    /// </summary>
    private System.Threading.Tasks.Task WithReauthAsync(Func<string, System.Threading.Tasks.Task> op, bool interactive = true)
        => WithReauthAsync<bool>(async t => { await op(t); return true; }, interactive);

    private void UpdateAuthUi()
    {
        // Called from async continuations and silent re-login, so it re-posts itself to the UI
        // thread when needed.
        if (InvokeRequired) { BeginInvoke(new Action(UpdateAuthUi)); return; }
        // Token and email being non-empty only counts as logged in for display; the token is not
        // checked against the server here.
        if (!string.IsNullOrEmpty(_cfg.UserToken) && !string.IsNullOrEmpty(_cfg.UserEmail))
        {
            lblUser.Text = $"● 로그인됨 — {_cfg.UserEmail}" + (_cfg.AutoLogin ? "   (자동 로그인)" : "");
            lblUser.ForeColor = System.Drawing.Color.FromArgb(52, 211, 153);
            btnLogin.Text = "🔄 계정 전환";
            btnLogout.Visible = true;
        }
        else
        {
            lblUser.Text = "● 로그아웃 상태 — 로그인이 필요합니다";
            lblUser.ForeColor = System.Drawing.Color.FromArgb(248, 113, 113);
            btnLogin.Text = "🔑 로그인";
            btnLogout.Visible = false;
        }
    }

    // 수동 업데이트 확인(웹 서버 기준).
    private async void btnUpdate_Click(object? sender, EventArgs e)
    {
        // Disabled for the whole check so repeated clicks cannot start several checks at once;
        // finally re-enables it even on error.
        btnUpdate.Enabled = false;
        Log("수동 업데이트 확인 중…");
        try { await UpdateChecker.CheckInteractiveAsync(this, _cfg.ServerBaseUrl, Log, manual: true); }
        catch (Exception ex) { Log($"업데이트 확인 실패: {ex.Message}"); }
        finally { btnUpdate.Enabled = true; }
    }

    private async void btnLogout_Click(object? sender, EventArgs e)
    {
        if (System.Windows.Forms.MessageBox.Show("로그아웃하시겠습니까?\n저장된 자동 로그인 정보와 내 카메라 목록이 제거됩니다.", "로그아웃",
                System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes) return;
        // Capture is stopped before the token and server cameras are removed, so the scheduler is
        // not left working on cameras that are being dropped.
        if (_scheduler is { Running: true })                       // 실행중이면 중지
        { await _scheduler.StopAsync(); btnStartStop.Text = "▶ 시작"; }
        _cfg.UserToken = "";
        _cfg.AutoLogin = false;
        _cfg.UserPasswordEnc = "";
        // Cameras with a positive CameraId came from the server; entries with CameraId 0 or less
        // are local-only and survive logout.
        _cfg.Cameras.RemoveAll(c => c.CameraId > 0);                // 로그인으로 받은 내 서버 카메라 제거(로컬 지정 카메라는 유지)
        ConfigStore.Save(_cfg);
        RefreshList();
        UpdateAuthUi();
        Log("로그아웃되었습니다.");
        // Reopens the forced login flow; cancelling it closes the form.
        await EnsureLoggedInAsync();                                 // 운영앱 강제: 로그인창 다시 띄움(취소 시 앱 종료)
    }

    private async void btnLogin_Click(object? sender, EventArgs e)
    {
        // Keeps the URL in sync with the hidden text box before the dialog uses it.
        _cfg.ServerBaseUrl = txtServer.Text.Trim();
        using var f = new LoginForm(_cfg.ServerBaseUrl, _cfg.UserEmail, _cfg.AutoLogin);
        if (f.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
        _cfg.UserEmail = f.Email;
        _cfg.UserToken = f.Token;
        _cfg.AutoLogin = f.AutoLogin;
        _cfg.UserPasswordEnc = f.AutoLogin ? Secrets.Protect(f.Password) : "";
        ConfigStore.Save(_cfg);
        UpdateAuthUi();
        // 로그인되면 트레이 실행
        TrayLauncher.Launch();
        Log($"로그인: {f.Email}" + (f.AutoLogin ? " (자동 로그인 설정됨)" : ""));
        // A failure is only logged; the login itself has already been saved above.
        try { await RefreshLocalCameras(); }            // 로그인 시 로컬 등록 카메라를 서버 현재 상태로 빠르게 갱신
        catch (Exception ex) { Log($"등록 카메라 상태 갱신 실패: {ex.Message}"); }
        // Counts only server cameras, so local-only entries still trigger this hint.
        if (_cfg.Cameras.Count(c => c.CameraId > 0) == 0)
            Log("이 PC에 등록된 카메라가 없습니다. [➕ 추가]에서 주차장을 선택해 카메라를 등록하세요.");
    }

    // 로그인 시: 로컬 등록 카메라(CameraId>0)만 서버 현재 상태로 갱신 — 다른 PC 담당 카메라까지 끌어오지 않음
    private async System.Threading.Tasks.Task RefreshLocalCameras()
    {
        // Only cameras already registered on this PC are queried, never the full server list.
        var ids = _cfg.Cameras.Where(c => c.CameraId > 0).Select(c => c.CameraId).ToList();
        // With nothing to query, or no token, the list is simply redrawn from the saved config.
        if (ids.Count == 0 || string.IsNullOrEmpty(_cfg.UserToken)) { RefreshList(); return; }
        // interactive=false because this also runs right after login, where a second dialog would
        // be unwanted.
        var statuses = await WithReauthAsync(t => new ServerClient(_cfg.ServerBaseUrl).GetCamerasStatusAsync(t, ids), interactive: false);
        // ToDictionary throws if the same Id appears twice in the response, and that exception
        // reaches the caller.
        var byId = statuses.ToDictionary(s => s.Id);
        // A null AssignedIps becomes an empty list, so RefreshList can read every entry without
        // null checks.
        _assignedIps = statuses.ToDictionary(s => s.Id, s => s.AssignedIps ?? new List<string>());
        foreach (var cam in _cfg.Cameras)
            if (cam.CameraId > 0 && byId.TryGetValue(cam.CameraId, out var st))
            { cam.LastFrameMinutes = st.LastFrameMinutes; cam.IngestEnabled = st.IngestEnabled; }
        // Saved before redrawing so that the on-disk status matches what the list shows.
        ConfigStore.Save(_cfg);
        RefreshList();
        // Runs after the redraw; it may adjust _assignedIps, and that change appears on the next
        // RefreshList.
        await ReportAssignmentAsync();                                      // 담당 PC 표시가 재시작 후에도 유지되도록 서버에 보고
    }

    private void btnPolygon_Click(object? sender, EventArgs e)
    {
        // Polygon editing needs a selected camera; the button is normally disabled without one.
        var cam = Selected();
        if (cam == null) { Log("카메라를 선택하세요"); return; }
        // The editor receives the shared config, so its base URL is synced first.
        _cfg.ServerBaseUrl = txtServer.Text.Trim();
        using var ed = new EditorForm(_cfg, cam, Log);
        ed.ShowDialog(this);
    }

    private void btnFtp_Click(object? sender, EventArgs e)
    {
        // On OK the shared config is saved and the list redrawn, because the info column can show
        // the FTP account.
        using var f = new FtpSettingsForm(_cfg);
        if (f.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
        { ConfigStore.Save(_cfg); RefreshList(); Log($"FTP 설정 저장됨 (포트 {_cfg.FtpPort})"); }
    }

    private void btnGate_Click(object? sender, EventArgs e)
    {
        // Settings are only saved here; the log notes that they take effect on the next entry/exit
        // watch.
        using var f = new GateControlSettingsForm(_cfg);     // 게이트(차단기) 출력장치 설정
        if (f.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
        {
            ConfigStore.Save(_cfg);
            var go = _cfg.GateOutput;
            Log(go.Enabled ? $"게이트 출력장치 설정 저장됨 (전송={go.Transport}) — 다음 입출차 감시부터 적용(재시작 권장)" : "게이트 출력장치 설정 저장됨 (사용 안 함)");
        }
    }

    private void RefreshList()
    {
        // Suppresses ItemChecked and SelectedIndexChanged handling while items are cleared and
        // re-added.
        _refreshingList = true;
        // Reselection compares by reference, so an entry replaced with a new object (as
        // btnEdit_Click does) is not reselected.
        var sel = Selected();                              // 다시 채운 뒤 같은 카메라를 다시 선택
        lvCameras.Items.Clear();
        foreach (var c in _cfg.Cameras)
        {
            // Info column: the RTSP URL when RTSP is on, otherwise the FTP account when FTP is on,
            // otherwise "-".
            var info = c.RtspEnabled ? c.RtspUrl : (c.FtpEnabled ? $"FTP 계정 {c.FtpUser}" : "-");
            // The interval applies only to RTSP capture, so it is hidden for other cameras.
            var interval = c.RtspEnabled ? c.IntervalSec.ToString() : "-";
            var displayName = c.CameraId > 0 ? $"#{c.CameraId} {c.Name}" : c.Name;
            // 연동 + 서버 사진 수신 상태
            string status;
            // Checked in order. For example, a server camera with ingest on and LastFrameMinutes 5
            // shows "끊김(5분)", with 2 it shows normal, and with null it shows no reception.
            if (c.CameraId <= 0) status = "-";                                  // 서버 등록 전
            else if (!c.IngestEnabled) status = "⛔ 연동중지";
            else if (c.LastFrameMinutes is null) status = "⚪ 수신없음";
            else if (c.LastFrameMinutes >= 3) status = $"🔌 끊김({c.LastFrameMinutes}분)";
            else status = "● 정상";
            // 담당 PC(IP) — 서버에서 받은 담당 IP(이 PC 제외) + 이 PC
            var all = (c.CameraId > 0 && _assignedIps.TryGetValue(c.CameraId, out var sIps) ? sIps : new List<string>())
                .Where(ip => ip != _localIp).ToList();
            // This PC comes first, followed by the other IPs the server reports; this PC's own IP
            // was filtered out of that server list above.
            var combined = new List<string>();
            if (c.OperateHere) combined.Add(_localIp == "" ? "(이 PC)" : _localIp + "(이 PC)");
            combined.AddRange(all);
            // No assignee anywhere reads as unassigned, meaning any PC may capture.
            var assignText = combined.Count == 0 ? "미지정(모든 PC)" : string.Join(", ", combined);
            // Warns when this PC is ticked and at least one other PC is also listed. For example,
            // this PC is ticked and the server lists A and B: A is dropped as this PC, B remains,
            // and the text starts with ⚠.
            if (all.Count > 0 && c.OperateHere) assignText = "⚠ " + assignText;
            // Cell order must match the six designer columns: name, RTSP/URL, interval, enabled,
            // status, assignee.
            var item = new System.Windows.Forms.ListViewItem(new[] { displayName, info, interval, c.Enabled ? "✓" : "", status, assignText })
            {
                Tag = c,
                Checked = c.OperateHere,
            };
            // Red uses exactly the non-normal status cases above: ingest off, no frame, or 3
            // minutes or more.
            if (c.CameraId > 0 && (!c.IngestEnabled || c.LastFrameMinutes is null || c.LastFrameMinutes >= 3))
                item.ForeColor = System.Drawing.Color.FromArgb(248, 113, 113);   // 빨강: 끊김/중지/수신없음
            lvCameras.Items.Add(item);
            // Selecting here raises SelectedIndexChanged, but the flag makes that handler return
            // early.
            if (c == sel) item.Selected = true;
        }
        _refreshingList = false;
        StretchLastColumn();
        // Called after the flag is cleared, since reselection may have changed whether anything is
        // selected.
        UpdateSelectionButtons();
    }

    private void UpdateSelectionButtons()
    {
        // The four buttons that act on one camera follow whether a row is selected.
        bool hasSel = Selected() != null;
        btnEdit.Enabled = hasSel;           // 선택 없으면 비활성
        btnDelete.Enabled = hasSel;
        btnPolygon.Enabled = hasSel;
        btnCaptureNow.Enabled = hasSel;
    }

    /// <summary>
    /// Tooltips explain why the selection-dependent buttons can be disabled.
    /// </summary>
    private void SetupTooltips()                // 버튼 풍선도움말(선택 관련 버튼 비활성 안내)
    {
        _tips.SetToolTip(btnEdit, "선택한 카메라의 연결(RTSP)·촬영 주기·감지 설정을 편집합니다.\n먼저 목록에서 카메라를 선택하세요.");
        _tips.SetToolTip(btnDelete, "선택한 카메라를 이 목록에서 제거합니다.\n먼저 목록에서 카메라를 선택하세요.");
        _tips.SetToolTip(btnPolygon, "선택한 카메라의 주차면 폴리곤·음영을 편집합니다.\n먼저 목록에서 카메라를 선택하세요.");
        _tips.SetToolTip(btnCaptureNow, "선택한 카메라로 지금 한 장 촬영해 서버로 올립니다.\n먼저 목록에서 카메라를 선택하세요.");
        _tips.SetToolTip(btnRefresh, "서버에 등록된 내 카메라 목록을 다시 불러옵니다.");
        _tips.SetToolTip(btnAdd, "카메라 추가 안내 — 웹 관리자에서 등록 후 여기서 새로고침합니다.");
    }

    // 담당(체크) 토글 → 저장 후 서버에 반영하고 목록 갱신.
    private async void lvCameras_ItemChecked(object? sender, System.Windows.Forms.ItemCheckedEventArgs e)
    {
        // Setting Checked while RefreshList builds items raises this event; those calls are
        // ignored.
        if (_refreshingList) return;
        if (e.Item?.Tag is not CameraConfig c) return;
        // Skips events that do not change the stored flag.
        if (c.OperateHere == e.Item.Checked) return;
        c.OperateHere = e.Item.Checked;
        ConfigStore.Save(_cfg);
        Log($"'{c.Name}' 이 PC 담당 {(c.OperateHere ? "지정" : "해제")}. 캡처 시작/재시작 시 반영됩니다.");
        // The server update comes before the redraw, so the assignment column shows the cache that
        // ReportAssignmentAsync just patched.
        await ReportAssignmentAsync();   // 서버에도 즉시 반영
        RefreshList();                   // 담당 표시 즉시 갱신
    }

    // 내 카메라의 담당 지정을 서버에 반영(이 PC IP + 담당으로 표시된 카메라들). 성공하면 로컬 담당 IP 목록도 갱신
    private async System.Threading.Tasks.Task ReportAssignmentAsync()
    {
        // Without a local IP or a token there is nothing to report, and the method returns without
        // logging.
        if (string.IsNullOrEmpty(_localIp) || string.IsNullOrEmpty(_cfg.UserToken)) return;
        try
        {
            // Sends only server cameras ticked for this PC; the server receives the complete set
            // for this IP.
            var ids = _cfg.Cameras.Where(c => c.CameraId > 0 && c.OperateHere).Select(c => c.CameraId);
            // interactive=false: this runs from checkbox toggles and refreshes, where a login
            // dialog would be intrusive.
            await WithReauthAsync(t => new ServerClient(_cfg.ServerBaseUrl).SetCaptureAssignmentAsync(t, _localIp, ids), interactive: false);
            foreach (var c in _cfg.Cameras.Where(c => c.CameraId > 0))
            {
                if (!_assignedIps.TryGetValue(c.CameraId, out var set))
                { set = new List<string>(); _assignedIps[c.CameraId] = set; }
                // The local cache is updated only after the server call succeeds. A ticked
                // camera's list becomes just this PC, dropping other PCs until the next server
                // refresh; an unticked one loses this PC's IP.
                if (c.OperateHere) { set.Clear(); set.Add(_localIp); }
                else set.RemoveAll(ip => ip == _localIp);
            }
        }
        catch (Exception ex) { Log($"담당 지정 서버 반영 실패: {ex.Message}"); }
    }

    private void StretchLastColumn()
    {
        // Sums every column width except the last and gives the last column the remaining client
        // width.
        int n = lvCameras.Columns.Count;
        if (n == 0) return;
        int sum = 0;
        for (int i = 0; i < n - 1; i++) sum += lvCameras.Columns[i].Width;
        // With the designer widths 230+200+100+80+130=740 and a client width of 921, the last
        // column becomes 921−740−2=179.
        int last = lvCameras.ClientSize.Width - sum - 2;
        // Widths of 60 or less are left alone, so a narrow window does not shrink the column to
        // nothing.
        if (last > 60 && lvCameras.Columns[n - 1].Width != last) lvCameras.Columns[n - 1].Width = last;
    }

    /// <summary>
    /// MultiSelect is off, so at most one item is selected; every item's Tag is set to its
    /// CameraConfig in RefreshList.
    /// </summary>
    private CameraConfig? Selected() =>
        lvCameras.SelectedItems.Count > 0 ? (CameraConfig)lvCameras.SelectedItems[0].Tag : null;

    /// <summary>
    /// Double-clicking a row opens the same edit dialog as the Edit button.
    /// </summary>
    private void lvCameras_DoubleClick(object? sender, EventArgs e) => btnEdit_Click(sender, e);

    private void btnOpenWeb_Click(object? sender, EventArgs e)
    {
        // A failure to open the page is only logged.
        try { MonoShell.Open(WebUrl); }
        catch (Exception ex) { Log($"웹페이지 열기 실패: {ex.Message}"); }
    }

    private async void btnKiosk_Click(object? sender, EventArgs e)
    {
        if (string.IsNullOrEmpty(_cfg.UserToken))
        {
            System.Windows.Forms.MessageBox.Show(this, "먼저 로그인하세요. 로그인 후 소유 주차면으로 키오스크를 열 수 있습니다.", "키오스크 열기", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }
        // Disabled before the first await so repeated clicks during the lot request cannot open
        // several dialogs.
        btnKiosk.Enabled = false;                                      // 다중 클릭으로 브라우저 여러 개 열림 방지(finally에서 복구)
        try
        {
            // Interactive re-login is allowed here because the user clicked the button.
            var lots = await WithReauthAsync(t => new ServerClient(_cfg.ServerBaseUrl).GetMyLotsAsync(t));
            if (lots.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show(this, "소유한 주차면이 없습니다. 웹에서 주차면 등록 후 이용하세요.", "키오스크 열기", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            // The dialog receives the current token, read after any re-login done above.
            using var f = new KioskLaunchForm(_cfg.ServerBaseUrl, _cfg.UserToken, lots);
            if (f.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) Log("손님 셀프 키오스크를 브라우저로 열었습니다.");
        }
        catch (Exception ex) { Log($"키오스크 열기 실패: {ex.Message}"); System.Windows.Forms.MessageBox.Show(this, ex.Message, "키오스크 열기 실패", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error); }
        finally { btnKiosk.Enabled = true; }
    }

    private async void btnAdd_Click(object? sender, EventArgs e)
    {
        // Adding cameras requires a token, because lots and cameras come from the server.
        if (string.IsNullOrWhiteSpace(_cfg.UserToken))
        {
            System.Windows.Forms.MessageBox.Show(this, "먼저 [🔑 로그인]하세요. 로그인은 서버에서 카메라 정보를 한 번 가져오기 위한 것입니다.",
                "카메라 등록", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }
        List<MyLotDto> lots;
        // Any failure, including a re-login that was cancelled, ends the add flow with a message
        // box.
        try { lots = await WithReauthAsync(t => new ServerClient(_cfg.ServerBaseUrl).GetMyLotsAsync(t)); }
        catch (Exception ex)
        {
            System.Windows.Forms.MessageBox.Show(this, ex.Message + "\n\n(로그인이 만료됐다면 [🔑 로그인]으로 다시 로그인하세요.)",
                "주차장 목록 실패", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            return;
        }
        // The dialog receives the IDs already registered on this PC so it can show them as
        // existing.
        using var f = new AddCamerasForm(_cfg.ServerBaseUrl, _cfg.UserToken, _localIp, lots,
            new HashSet<long>(_cfg.Cameras.Where(c => c.CameraId > 0).Select(c => c.CameraId)));   // 표시는 로컬 등록 카메라 기준(다른 PC 담당도 체크해서 등록·이관 가능)
        // A cancelled dialog or an empty selection changes nothing.
        if (f.ShowDialog(this) != System.Windows.Forms.DialogResult.OK || f.Selected.Count == 0) return;
        int added = 0, updated = 0;
        foreach (var mc in f.Selected)
        {
            // Display name joins lot, zone and camera names.
            var name = $"{mc.LotName}·{mc.ZoneName}·{mc.Name}";
            // Matching by server Id updates an existing entry instead of adding a duplicate.
            var existing = _cfg.Cameras.FirstOrDefault(c => c.CameraId == mc.Id);   // 같은 카메라는 절대 중복 추가하지 않음
            CameraConfig target;
            if (existing != null)
            {
                existing.Name = name;                                   // 최신 서버 정보로 갱신
                existing.ApiKey = mc.ApiKey;
                existing.IngestEnabled = mc.IngestEnabled;
                existing.LastFrameMinutes = mc.LastFrameMinutes;
                target = existing;
                updated++;
            }
            else
            {
                // This PC takes the camera only if it has an address and the server already lists
                // that address.
                var opHere = _localIp != "" && mc.AssignedIps.Contains(_localIp);
                // With no assignee at all, the new entry is ticked for this PC; if another PC
                // holds it, it starts unticked.
                var nobody = mc.AssignedIps.Count == 0;
                target = new CameraConfig
                {
                    CameraId = mc.Id,
                    Name = name,
                    ApiKey = mc.ApiKey,
                    IngestEnabled = mc.IngestEnabled,
                    OperateHere = opHere || nobody,                     // 담당 미지정이면 이 PC가 담당, 다른 PC 담당이면 OFF(필요 시 여기서 ON으로 이관)
                    LastFrameMinutes = mc.LastFrameMinutes,
                };
                _cfg.Cameras.Add(target);
                added++;
            }
            // Capture settings are copied only when the server returned an RTSP URL; otherwise the
            // local ones are kept.
            if (!string.IsNullOrWhiteSpace(mc.RtspUrl))                  // 웹에 저장된 캡처 설정이 있으면 이 PC에 바로 반영
            {
                target.RtspUrl = mc.RtspUrl;
                target.RtspEnabled = mc.RtspEnabled;
                // A zero or negative interval from the server keeps the local value.
                if (mc.CaptureIntervalSec > 0) target.IntervalSec = mc.CaptureIntervalSec;
                target.Color = mc.CaptureColor;
            }
        }
        // Saved and redrawn before the server report, so a network error there does not lose the
        // additions.
        ConfigStore.Save(_cfg);
        RefreshList();
        try { await ReportAssignmentAsync(); } catch { /* 네트워크 일시 오류는 무시 */ }
        Log($"카메라 등록 완료(추가 {added} · 갱신 {updated}). [✏️ 편집]에서 RTSP 등 연결정보를 확인·입력하세요.");
    }

    private async void btnRefresh_Click(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_cfg.UserToken))
        {
            System.Windows.Forms.MessageBox.Show(this, "먼저 [🔑 로그인]하세요. 로그인하면 등록된 카메라의 상태를 갱신할 수 있습니다.",
                "새로고침", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }
        // Disabled during the request so fast repeated clicks cannot send several requests at
        // once.
        btnRefresh.Enabled = false;                                    // 빠른 연타로 동시 여러 요청 방지
        try { await RefreshLocalCameras(); Log("등록 카메라 상태 새로고침 완료."); }
        catch (Exception ex)
        {
            Log($"새로고침 실패: {ex.Message}");
            System.Windows.Forms.MessageBox.Show(this, ex.Message + "\n\n(로그인이 만료됐다면 [🔑 로그인]으로 다시 로그인하세요.)",
                "새로고침 실패", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
        finally { btnRefresh.Enabled = true; }
    }

    private async void btnEdit_Click(object? sender, EventArgs e)
    {
        // Does nothing without a selection; double-click routes here too.
        if (Selected() is not { } cam) return;
        using var f = new CameraEditForm(cam, txtServer.Text.Trim());
        if (f.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
        {
            // IndexOf compares references, so this replaces the selected entry in place with the
            // dialog's result object.
            _cfg.Cameras[_cfg.Cameras.IndexOf(cam)] = f.Result;
            ConfigStore.Save(_cfg);
            RefreshList();
            // RTSP(카메라 연결)·촬영 주기 + 감지 설정을 서버에도 저장
            if (!string.IsNullOrWhiteSpace(f.Result.ApiKey))
            {
                // These calls authenticate with the camera's ApiKey rather than the operator
                // token, so they skip WithReauthAsync.
                var sc = new ServerClient(_cfg.ServerBaseUrl);
                var r = f.Result;
                // Each save is tried and logged on its own, so a failure in the first does not
                // skip the detection save.
                try { await sc.SaveCaptureSettingsAsync(r.ApiKey, r.RtspUrl, r.RtspEnabled, r.IntervalSec, r.Color); Log($"[{r.Name}] 카메라 연결·촬영 주기 저장됨 (주기 {r.IntervalSec}초)"); }
                catch (Exception ex) { Log($"카메라 연결·주기 저장 실패: {ex.Message}"); }
                try { await sc.SaveDetectOptionsAsync(r.ApiKey, f.DetectMinConf, f.DetectOccThr); Log($"[{r.Name}] 감지 설정 저장됨"); }
                catch (Exception ex) { Log($"감지 설정 저장 실패: {ex.Message}"); }
            }
        }
    }

    private void btnDelete_Click(object? sender, EventArgs e)
    {
        if (Selected() is not { } cam) return;
        if (System.Windows.Forms.MessageBox.Show("'" + cam.Name + "' 삭제?", "확인", System.Windows.Forms.MessageBoxButtons.YesNo) != System.Windows.Forms.DialogResult.Yes) return;
        // Removed from the local config only; no server call is made.
        _cfg.Cameras.Remove(cam);
        ConfigStore.Save(_cfg);
        RefreshList();
    }

    private void btnCaptureNow_Click(object? sender, EventArgs e)
    {
        if (Selected() is not { } cam) { Log("카메라를 선택하세요"); return; }
        // A manual shot needs RTSP; FTP-only cameras cannot be captured on demand.
        if (!cam.RtspEnabled) { Log($"[{cam.Name}] 카메라 연결(RTSP) 미설정 — 수동 촬영 불가"); return; }
        // Creates the scheduler if needed, even when periodic capture is not running.
        var sched = EnsureScheduler();
        Log($"[{cam.Name}] 수동 캡처…");
        // Fire-and-forget on the thread pool; Log marshals its messages back to the UI thread.
        _ = Task.Run(async () =>
        {
            try { await sched.CaptureOnceAsync(cam); }
            catch (Exception ex) { Log($"[{cam.Name}] 캡처 실패: {ex.Message}"); }
        });
    }

    private async void btnStartStop_Click(object? sender, EventArgs e)
    {
        // The same scheduler instance serves both start and stop, so its Running state decides the
        // button's action.
        var sched = EnsureScheduler();
        if (sched.Running)
        {
            await sched.StopAsync();
            btnStartStop.Text = "▶ 시작";
        }
        else
        {
            // The config is saved before capture starts, so the file on disk matches the settings
            // that capture begins with.
            ConfigStore.Save(_cfg);
            sched.Start();
            btnStartStop.Text = "■ 중지";
        }
    }

    /// <summary>
    /// Logs success or failure, then always refreshes the service buttons.
    /// </summary>
    private void SvcAction(string name, Action act)
    {
        try { act(); Log($"서비스 {name} 요청"); }
        catch (Exception ex) { Log($"서비스 {name} 실패: {ex.Message}"); }
        UpdateServiceButtons();
    }

    // 서비스 상태 조회는 느릴 수 있어 UI 스레드 밖에서 실행
    private async void UpdateServiceButtons()
    {
        // The status query runs on the thread pool; the continuation returns to the UI thread.
        ServiceControl.SvcState st = await System.Threading.Tasks.Task.Run(ServiceControl.Status);
        // The form may have closed while the query was awaited.
        if (IsDisposed || !IsHandleCreated) return;
        // Running, stopped and pending all mean the service exists; any other state enables only
        // Install.
        bool installed = st is ServiceControl.SvcState.Running or ServiceControl.SvcState.Stopped or ServiceControl.SvcState.Pending;
        bool running = st == ServiceControl.SvcState.Running;
        bool stopped = st == ServiceControl.SvcState.Stopped;
        btnSvcInstall.Enabled = !installed;
        btnSvcRemove.Enabled = installed;
        btnSvcStart.Enabled = installed && stopped;
        btnSvcStop.Enabled = installed && running;
        lblSvc.Text = st switch
        {
            ServiceControl.SvcState.Running => "│ 서비스: 🟢 실행중",
            ServiceControl.SvcState.Stopped => "│ 서비스: ⚪ 중지됨",
            ServiceControl.SvcState.Pending => "│ 서비스: 🟡 전환중",
            ServiceControl.SvcState.NotInstalled => "│ 서비스: 미설치",
            _ => "│ 서비스:",
        };
    }

    // 설치와 함께 트레이(로그 뷰어) 자동시작 등록 후 실행
    private void btnSvcInstall_Click(object? sender, EventArgs e)
    {
        // After installing, the tray viewer is registered for autostart and launched.
        SvcAction("설치", ServiceControl.Install);
        TrayLauncher.SetAutostart(true);
        TrayLauncher.Launch();
        Log("트레이 로그 뷰어 자동실행 등록됨 (트레이 아이콘 더블클릭 → 로그).");
    }
    private void btnSvcStart_Click(object? sender, EventArgs e) => SvcAction("시작", ServiceControl.Start);
    private void btnSvcStop_Click(object? sender, EventArgs e) => SvcAction("중지", ServiceControl.Stop);
    /// <summary>
    /// Removing the service also removes the tray autostart entry.
    /// </summary>
    private void btnSvcRemove_Click(object? sender, EventArgs e) { SvcAction("제거", ServiceControl.Uninstall); TrayLauncher.SetAutostart(false); }

    private CaptureScheduler EnsureScheduler()
    {
        // Synced before first creation, since the scheduler receives the shared config.
        _cfg.ServerBaseUrl = txtServer.Text.Trim();
        // OnFrame: 이 PC가 캡처한 실시간 프레임을 미리보기에 표시
        return _scheduler ??= new CaptureScheduler(_cfg, Log, OnFrame, OnIngestStatus, true);
    }

    // 내 카메라 프레임 자동 수신 상태(연동·마지막 수신) 주기 갱신 → 목록에 반영
    private async System.Threading.Tasks.Task RefreshCameraHealthAsync()
    {
        // Skipped while a previous poll is still running, or when there is no token.
        if (_healthPolling || string.IsNullOrEmpty(_cfg.UserToken)) return;
        _healthPolling = true;
        try
        {
            var ids = _cfg.Cameras.Where(c => c.CameraId > 0).Select(c => c.CameraId).ToList();
            // This return still runs finally, which clears the flag.
            if (ids.Count == 0) return;
            var statuses = await WithReauthAsync(t => new ServerClient(_cfg.ServerBaseUrl).GetCamerasStatusAsync(t, ids), interactive: false);
            var byId = statuses.ToDictionary(s => s.Id);
            bool changed = false;
            foreach (var cam in _cfg.Cameras.Where(c => c.CameraId > 0))
            {
                if (byId.TryGetValue(cam.CameraId, out var st))
                {
                    // The list is redrawn only when a status field actually changed, so an idle
                    // poll does not rebuild the view every 15 s.
                    if (cam.LastFrameMinutes != st.LastFrameMinutes || cam.IngestEnabled != st.IngestEnabled) changed = true;
                    cam.LastFrameMinutes = st.LastFrameMinutes;
                    cam.IngestEnabled = st.IngestEnabled;
                }
            }
            // The form may have closed during the await; redrawing then is skipped.
            if (changed && !IsDisposed && IsHandleCreated) RefreshList();
        }
        catch { /* 네트워크 일시 오류 — 다음 주기에 재시도 */ }
        finally { _healthPolling = false; }
    }

    private void OnIngestStatus(CameraConfig cam, bool enabled)
    {
        // The scheduler can call this from another thread, so it re-posts to the UI thread.
        if (InvokeRequired) { BeginInvoke(new Action(() => OnIngestStatus(cam, enabled))); return; }
        // The arguments are not used; the list is rebuilt from the shared config.
        RefreshList();                                     // 연동 상태 변경 → 목록 갱신
    }

    private void Log(string msg)
    {
        // Safe to call from any thread; off the UI thread it posts itself and returns at once.
        if (InvokeRequired) { BeginInvoke(new Action(() => Log(msg))); return; }
        txtLog.AppendText($"{DateTime.Now:HH:mm:ss}  {msg}{Environment.NewLine}");
    }

    // 이 PC가 방금 캡처한 실시간 프레임을 미리보기에 표시
    private void OnFrame(CameraConfig cam, byte[] jpeg)
    {
        // Frames arrive from capture threads, so drawing is posted to the UI thread.
        if (InvokeRequired) { BeginInvoke(new Action(() => OnFrame(cam, jpeg))); return; }
        try
        {
            // The MemoryStream is left open because GDI+ images loaded with FromStream need their
            // stream for the image's lifetime.
            var img = System.Drawing.Image.FromStream(new System.IO.MemoryStream(jpeg));
            // The old image is disposed before the new one replaces it, so GDI+ handles do not
            // pile up across frames.
            picPreview.Image?.Dispose();                   // 이전 이미지 해제 후 교체
            picPreview.Image = img;
            _previewCaption = $"● 실시간 · 이 PC 캡처 · {cam.Name}";
            picPreview.Invalidate();
        }
        catch { /* 표시 실패는 캡처에 영향 없음 */ }
    }

    // 서버가 보관한 최신 프레임을 주기적으로 보여줌. 이 PC가 캡처 중이면 건너뜀(실시간 프레임이 표시됨).
    private async System.Threading.Tasks.Task PollServerPreviewAsync()
    {
        // Guards and early returns come before the flag is set, so none of them need to reset it.
        if (_previewPolling) return;
        if (_scheduler is { Running: true }) return;       // 캡처 중이면 실시간 프레임 표시 — 혼동 방지
        if (string.IsNullOrEmpty(_cfg.UserToken)) return;  // 미로그인이면 갱신하지 않음

        // 선택한 카메라, 없으면 ApiKey가 있는 첫 서버 카메라
        var cam = Selected() ?? _cfg.Cameras.FirstOrDefault(c => c.CameraId > 0 && !string.IsNullOrEmpty(c.ApiKey));
        // Without any camera that has an ApiKey there is nothing to fetch.
        if (cam is null || string.IsNullOrEmpty(cam.ApiKey)) return;

        _previewPolling = true;
        try
        {
            var jpg = await new ServerClient(_cfg.ServerBaseUrl).GetLatestFrameAsync(cam.ApiKey);
            // An empty response, or a form closed during the fetch, leaves the current image.
            if (jpg is null || jpg.Length == 0 || IsDisposed || !IsHandleCreated) return;
            // Checked again because capture may have started during the await; live frames then
            // take priority.
            if (_scheduler is { Running: true }) return;   // 가져오는 사이 캡처가 시작됐으면 교체하지 않음
            var img = System.Drawing.Image.FromStream(new System.IO.MemoryStream(jpg));
            picPreview.Image?.Dispose();                   // 이전 이미지 해제 후 교체
            picPreview.Image = img;
            _previewCaption = $"● 서버 최신 · 서비스 촬영 · {cam.Name}";
            picPreview.Invalidate();
        }
        catch { /* 네트워크 일시 오류는 다음 주기에 */ }
        finally { _previewPolling = false; }
    }

    // 미리보기 좌상단에 프레임 출처 캡션 표시
    private void PicPreview_Paint(object? sender, System.Windows.Forms.PaintEventArgs e)
    {
        // Nothing is drawn before a caption and an image both exist.
        if (string.IsNullOrEmpty(_previewCaption) || picPreview.Image == null) return;
        var g = e.Graphics;
        using var font = new System.Drawing.Font("Malgun Gothic", 9F, System.Drawing.FontStyle.Bold);
        var size = g.MeasureString(_previewCaption, font);
        // Box at (6,6), padded 14 wide and 6 high around the measured text; the text is offset 7
        // and 3 inside it.
        var rect = new System.Drawing.RectangleF(6, 6, size.Width + 14, size.Height + 6);
        // Alpha 170 of 255 gives a semi-transparent black backing so the caption stays readable
        // over bright frames.
        using var bg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(170, 0, 0, 0));
        g.FillRectangle(bg, rect);
        using var fg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(52, 211, 153));
        g.DrawString(_previewCaption, font, fg, rect.X + 7, rect.Y + 3);
    }

    // 창 닫힘: 캡처 중이면 중지하고 설정 저장
    private async void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // The first close is cancelled while capture stops; the second Close re-enters this
        // handler, finds the scheduler stopped, and saves the config below.
        if (_scheduler is { Running: true }) { e.Cancel = true; await _scheduler.StopAsync(); Close(); return; }   // 중지를 마친 뒤 다시 닫는다
        // Runs on every close that is not cancelled above, so config changes are saved before the
        // form goes away.
        ConfigStore.Save(_cfg);
    }
}
