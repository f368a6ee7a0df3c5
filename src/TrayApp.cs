using System.Text;

namespace ParkingCapture;

/// <summary>
/// 트레이 아이콘(--tray): 더블클릭 → 서비스 로그(service.log) 실시간 보기.
/// 메뉴: 로그 보기 / 관리 화면 열기 / 종료. 서비스가 없는 PC에서는 트레이가 무인 업데이트 점검을 맡는다.
/// </summary>
public sealed class TrayApp : ApplicationContext
{
    private static FileStream? _instanceLock;   // 프로세스 수명 동안 열어 둠(단일 인스턴스 표시)
    private static readonly TimeSpan UpdateEvery = TimeSpan.FromHours(3);

    private readonly NotifyIcon _icon;
    /// <summary>
    /// 3 h is 10,800,000 ms, within the int Interval.
    /// </summary>
    private readonly System.Windows.Forms.Timer _updateTimer = new() { Interval = (int)UpdateEvery.TotalMilliseconds };
    private LogViewerForm? _viewer;
    private bool _checking;

    /// <summary>
    /// 사용자별 잠금 파일(ConfigStore.Dir/tray_사용자.lock)을 독점으로 열고 잠근다. 이미 잠겨 있으면 false.
    /// 이름 있는 Mutex는 Mono에서 프로세스 간에 공유되지 않으므로 파일 잠금(Windows LockFile / 리눅스 fcntl)을 쓴다.
    /// </summary>
    public static bool TryAcquireSingleInstance()
    {
        string path = Path.Combine(ConfigStore.Dir, $"tray_{Environment.UserName}.lock");
        FileStream? fs = null;
        try
        {
            Directory.CreateDirectory(ConfigStore.Dir);
            // FileShare.None makes a second opener fail with IOException. The byte lock on offset
            // 0 adds an OS-level lock on top.
            fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            fs.Lock(0, 1);
            // Kept in a static field so the lock lasts until ExitThreadCore disposes it.
            _instanceLock = fs;
            return true;
        }
        catch (IOException)   // 공유 위반/잠금 실패 = 다른 트레이가 실행 중
        {
            fs?.Dispose();
            return false;
        }
        catch (Exception ex)  // 잠금 파일을 만들 수 없는 환경 — 트레이 실행 자체는 막지 않음
        {
            fs?.Dispose();
            FileLog.Write("[트레이] 단일 실행 잠금 실패(계속 진행): " + ex.Message);
            return true;
        }
    }

    public TrayApp()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("서비스 로그 보기", null, (_, _) => ShowLog());
        menu.Items.Add("관리 화면 열기", null, (_, _) => OpenManager());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("트레이 종료", null, (_, _) => ExitThread());
        _icon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "주차 캡처 — 더블클릭: 서비스 로그",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => ShowLog();
        // Ticks and await continuations run on the UI thread, so the plain _checking flag is
        // enough to stop overlapping checks.
        _updateTimer.Tick += async (_, _) => await CheckUpdateAsync();
        _updateTimer.Start();
        _ = CheckUpdateAsync();   // 시작 시 1회 + 3시간마다
    }

    private void ShowLog()
    {
        if (_viewer is { IsDisposed: false }) { _viewer.WindowState = FormWindowState.Normal; _viewer.Activate(); return; }
        _viewer = new LogViewerForm(Path.Combine(ConfigStore.Dir, "service.log"));
        _viewer.Show();
    }

    private static void OpenManager()
    {
        // Only the Process handle is disposed; the started process keeps running.
        try { TrayLauncher.StartSelf("")?.Dispose(); }
        catch (Exception ex) { MessageBox.Show("관리 화면을 열지 못했습니다: " + ex.Message, "주차 캡처", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    /// <summary>
    /// 무인 업데이트 점검. 서비스가 설치된 PC는 서비스가 3시간마다 적용하므로 건너뛰고,
    /// 서비스가 없는(비서비스) 환경에서만 트레이가 점검해 적용 후 --tray로 재기동되게 한다.
    /// </summary>
    private async Task CheckUpdateAsync()
    {
        // Service presence is re-checked on every tick, so the tray takes over at the next tick
        // after the service is removed.
        if (_checking || UpdateChecker.ServiceInstalled()) return;
        _checking = true;
        try { await UpdateChecker.CheckSilentAsync(ConfigStore.Load().ServerBaseUrl, FileLog.Write, UpdateChecker.Relaunch.Tray); }
        catch (Exception ex) { FileLog.Write("[트레이] 업데이트 확인 실패: " + ex.Message); }
        finally { _checking = false; }
    }

    protected override void ExitThreadCore()
    {
        _updateTimer.Stop();
        _updateTimer.Dispose();
        _icon.Visible = false;
        _icon.Dispose();
        if (_viewer is { IsDisposed: false }) _viewer.Close();
        // Releasing the lock lets a new tray instance start.
        _instanceLock?.Dispose();
        _instanceLock = null;
        base.ExitThreadCore();
    }

    /// <summary>service.log 보기: 내용을 표시하고 1초마다 새로 붙은 줄을 이어 붙인다(tail -f).</summary>
    private sealed class LogViewerForm : Form
    {
        private readonly string _path;
        private readonly TextBox _box;
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
        private long _pos;

        public LogViewerForm(string path)
        {
            _path = path;
            Text = "서비스 로그 — " + path;
            Size = new Size(980, 620);
            StartPosition = FormStartPosition.CenterScreen;
            Icon = SystemIcons.Application;
            _box = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false,
                ScrollBars = ScrollBars.Both, Font = new Font(FontFamily.GenericMonospace, 9f),
                BackColor = Color.FromArgb(30, 30, 30), ForeColor = Color.Gainsboro,
            };
            Controls.Add(_box);
            _timer.Tick += (_, _) => ReadNew();
            Load += (_, _) => { ReadNew(); _timer.Start(); };
            FormClosed += (_, _) => { _timer.Stop(); _timer.Dispose(); };
        }

        private void ReadNew()
        {
            try
            {
                // -1 marks the file as missing, so the placeholder text is cleared once the log
                // appears.
                if (!File.Exists(_path)) { _box.Text = $"(아직 로그가 없습니다 — 서비스가 기록을 시작하면 여기에 표시됩니다: {_path})"; _pos = -1; return; }
                // Shared read/write/delete access lets the service keep writing to, replacing or
                // deleting the log while it is open here.
                using var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // A file shorter than the read position means the log was truncated or recreated,
                // so it is re-read from the start.
                if (_pos < 0 || fs.Length < _pos) { _box.Clear(); _pos = 0; }   // 처음 생김 / 로그가 새로 시작됨
                if (fs.Length == _pos) return;
                fs.Seek(_pos, SeekOrigin.Begin);
                var buf = new byte[fs.Length - _pos];
                // The position advances by the bytes actually read, not the buffer size.
                _pos += fs.Read(buf, 0, buf.Length);
                // CRLF is collapsed to LF first so existing CRLF pairs are not doubled. Everything
                // then becomes CRLF for the TextBox.
                _box.AppendText(Encoding.UTF8.GetString(buf).Replace("\r\n", "\n").Replace("\n", "\r\n"));
            }
            catch (Exception ex) { Text = "서비스 로그 — 읽기 실패: " + ex.Message; }
        }
    }
}
