/*
 * Runs an embedded FTP server on all interfaces where each enabled camera handled on this machine
 * logs in with its own user and uploads images into its home folder. FileSystemWatchers on those
 * folders start processing. A per-user semaphore taken without waiting lets only one loop run per
 * camera: it deletes all but the newest image, waits for that file to be released, decodes it,
 * hands it to the scheduler, deletes it and repeats while images remain. ConfigMembership checks
 * logins against the same camera settings, and GetDirectories maps the authenticated name to that
 * camera's folder relative to the server root.
 */
using Microsoft.Extensions.DependencyInjection;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement;
using FubarDev.FtpServer.AccountManagement.Directories;
using FubarDev.FtpServer.FileSystem;
using FubarDev.FtpServer.FileSystem.DotNet;
using OpenCvSharp;
using System.Collections.Concurrent;

namespace ParkingCapture;

/// <summary>
/// 카메라 FTP 상시 캡처(언바운드). 각 카메라 계정(user/pw, user당 홈=config.FtpHomeDir)으로 FTP에
/// JPEG 업로드 → 홈 폴더 감시 → 도착 즉시 최신 1장만 분석하고 나머지 삭제.
/// 같은 user 재업로드는 이전 처리 끝날 때까지 무시(바운스 리미트). 타임랩스 주기 캡처와 별개 동작.
/// </summary>
public sealed class FtpService : IAccountDirectoryQuery
{
    private readonly CaptureScheduler _sched;
    private readonly AppConfig _cfg;
    private readonly string _root;
    private readonly List<FileSystemWatcher> _watchers = [];
    /// <summary>
    /// One semaphore per FTP user, created lazily under a lock on the dictionary and never removed.
    /// </summary>
    private readonly Dictionary<string, SemaphoreSlim> _locks = new();
    private ServiceProvider? _provider;
    private IFtpServerHost? _host;

    public FtpService(CaptureScheduler sched) { _sched = sched; _cfg = sched.Config; _root = Path.Combine(ConfigStore.Dir, "ftp"); }

    /// <summary>
    /// Without FtpHomeDir, user "cam1" gets the folder "ftp/cam1" under ConfigStore.Dir.
    /// </summary>
    private string HomeDir(CameraConfig c) => string.IsNullOrWhiteSpace(c.FtpHomeDir) ? Path.Combine(_root, c.FtpUser) : c.FtpHomeDir;

    // 계정 루트 = 그 카메라의 홈 폴더(감시하는 곳). 파일 시스템 루트(_root) 기준 상대 경로.
    public IAccountDirectories GetDirectories(IAccountInformation a) => new GenericAccountDirectories(Path.GetRelativePath(_root,
        HomeDir(_cfg.Cameras.First(c => c.FtpEnabled && c.OperateHere && c.FtpUser == a.FtpUser.Identity?.Name))));

    public void Start()
    {
        Directory.CreateDirectory(_root);
        // Uses the same filters as OnCreated and, apart from the blank-user check,
        // ConfigMembership, so only these cameras get a folder, a login and a watcher.
        var cams = _cfg.Cameras.Where(c => c.FtpEnabled && c.OperateHere && !string.IsNullOrWhiteSpace(c.FtpUser)).ToList();
        // A folder that cannot be created fails the Directory.Exists filter below and gets no
        // watcher.
        foreach (var c in cams) { try { Directory.CreateDirectory(HomeDir(c)); } catch { } }

        var services = new ServiceCollection();
        services.AddFtpServer(b => b.UseDotNetFileSystem());
        services.AddSingleton<IMembershipProvider>(new ConfigMembership(_cfg));
        services.AddSingleton<IAccountDirectoryQuery>(this);
        services.Configure<DotNetFileSystemOptions>(o => o.RootPath = _root);
        services.Configure<FtpServerOptions>(o => { o.ServerAddress = "0.0.0.0"; o.Port = _cfg.FtpPort; });
        _provider = services.BuildServiceProvider();
        _host = _provider.GetRequiredService<IFtpServerHost>();
        // Blocking on StartAsync means Start returns only after the server is listening, and a
        // startup exception reaches the caller.
        Task.Run(() => _host.StartAsync(CancellationToken.None)).GetAwaiter().GetResult();

        // Folders are compared case-insensitively, so cameras sharing one folder get a single
        // watcher; OnCreated then picks the first camera that matches.
        foreach (var dir in cams.Select(HomeDir).Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var w = new FileSystemWatcher(dir) { IncludeSubdirectories = false, EnableRaisingEvents = true };
                w.Created += OnCreated;
                _watchers.Add(w);
            }
            catch (Exception ex) { _sched.Log("[FTP] 감시 실패 " + dir + ": " + ex.Message); }
        }
        _sched.Log($"[FTP] 서버 :{_cfg.FtpPort} · 감시 폴더 {_watchers.Count}개");
    }

    private static bool IsImg(string p) { var e = Path.GetExtension(p).ToLowerInvariant(); return e is ".jpg" or ".jpeg" or ".png"; }

    private SemaphoreSlim LockFor(string user) { lock (_locks) { if (!_locks.TryGetValue(user, out var s)) { s = new SemaphoreSlim(1, 1); _locks[user] = s; } return s; } }

    private void OnCreated(object sender, FileSystemEventArgs e)
    {
        // Non-image files are left in place; the processing loop lists only images.
        if (!IsImg(e.FullPath)) return;
        var dir = Path.GetDirectoryName(e.FullPath)!;
        var cam = _cfg.Cameras.FirstOrDefault(c => c.FtpEnabled && c.OperateHere && !string.IsNullOrWhiteSpace(c.FtpUser)
                    && string.Equals(HomeDir(c), dir, StringComparison.OrdinalIgnoreCase));
        if (cam == null) return;
        // Fire-and-forget keeps the watcher's event thread free; most of these tasks return at
        // once at the semaphore.
        _ = Task.Run(() => ProcessLatestAsync(cam));
    }

    private async Task ProcessLatestAsync(CameraConfig cam)
    {
        var sem = LockFor(cam.FtpUser);
        if (!await sem.WaitAsync(0)) return;                       // 진행 중 → 이번 건 무시(바운스 리미트)
        try
        {
            var dir = HomeDir(cam);
            while (Directory.Exists(dir))
            {
                var files = Directory.GetFiles(dir).Where(IsImg).ToList();
                if (files.Count == 0) return;
                // Picks by last write time; with a.jpg written at 1 s and b.jpg at 3 s, b.jpg is
                // processed and a.jpg is deleted.
                var newest = files.OrderByDescending(f => new FileInfo(f).LastWriteTimeUtc).First();
                foreach (var f in files) if (f != newest) TryDelete(f);   // 최신 1장만 두고 과거 전부 삭제

                // The upload may still be writing; the wait retries up to 25 times at 200 ms,
                // about 5 s, and then proceeds regardless.
                await WaitFileReady(newest);
                try
                {
                    // A decode or processing failure is logged and the file is still deleted
                    // below, so one bad upload cannot repeat forever.
                    using var img = Cv2.ImDecode(File.ReadAllBytes(newest), ImreadModes.Color);
                    if (!img.Empty()) { _sched.Log("[FTP] 수신 " + cam.Name + " ← " + Path.GetFileName(newest)); await _sched.ProcessFrameAsync(cam, img); }
                }
                catch (Exception ex) { _sched.Log("[FTP] 처리 실패: " + ex.Message); }
                TryDelete(newest);
                // Images that arrived during processing had their Created events dropped at the
                // semaphore; this re-check lets the loop pick them up.
                if (!Directory.GetFiles(dir).Any(IsImg)) return;   // 도착 구간에 새 파일 없음 → 종료
            }
        }
        finally { sem.Release(); }
    }

    private static void TryDelete(string path) { try { File.Delete(path); } catch { } }

    private static async Task WaitFileReady(string path)
    {
        for (int i = 0; i < 25; i++)
        {
            // FileShare.None fails while any other handle, such as the FTP server's writer, is
            // still open.
            try { using var _ = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None); return; }
            catch { await Task.Delay(200); }
        }
    }

    public async Task StopAsync()
    {
        // Watchers stop first so no new processing starts while the server shuts down; tasks
        // already running are not awaited.
        foreach (var w in _watchers) { w.EnableRaisingEvents = false; w.Dispose(); }
        _watchers.Clear();
        if (_host != null) { try { await _host.StopAsync(CancellationToken.None); } catch { } _host = null; }
        _provider?.Dispose(); _provider = null;
    }
}

/// <summary>카메라별 FTP 계정 인증(설정 ftpUser/ftpPassword, 이 PC가 처리하는 카메라만).</summary>
public sealed class ConfigMembership : IMembershipProvider
{
    private readonly AppConfig _cfg;
    public ConfigMembership(AppConfig cfg) { _cfg = cfg; }

    public Task<MemberValidationResult> ValidateUserAsync(string username, string password)
    {
        // User and password must match exactly, case-sensitively, with a non-blank user on a
        // camera that is FTP-enabled and handled here.
        var ok = _cfg.Cameras.Any(c => c.FtpEnabled && c.OperateHere && c.FtpUser == username && c.FtpPassword == password
                                       && !string.IsNullOrWhiteSpace(username));
        if (!ok) return Task.FromResult(new MemberValidationResult(MemberValidationStatus.InvalidLogin));
        // GetDirectories reads this Name claim back through Identity.Name to find the camera's
        // folder.
        var id = new System.Security.Claims.ClaimsIdentity(
            [new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Name, username)], "ftp");
        return Task.FromResult(new MemberValidationResult(MemberValidationStatus.AuthenticatedUser, new System.Security.Claims.ClaimsPrincipal(id)));
    }
}
