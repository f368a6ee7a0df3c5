using System;
using System.IO;
using System.Net.Http;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Application = System.Windows.Forms.Application;

namespace ParkingCapture;

/// <summary>
/// 프로그램 자동 업데이트.
/// - 서버 버전을 확인 → 새 버전이면 변경분(델타) 또는 전체 zip 다운로드 → 사용자 확인/강제적용
///   → 파일 교체 배치를 실행한 뒤 프로그램을 종료/재기동합니다.
/// - 실행 중인 exe는 잠겨 있으므로 별도 배치 파일이 프로세스 종료를 기다린 뒤 파일을 교체하고 다시 띄웁니다.
/// </summary>
public static class UpdateChecker
{
    /// <summary>
    /// One shared client. The 10-minute timeout bounds each whole request, including a full zip
    /// download.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Set before applying and cleared only on failure. On success the process is ended, so it
    /// never needs resetting.
    /// </summary>
    private static volatile bool _applying;   // 무인 적용 동시 중복 방지(타이머 콜백 재진입)

    public static string CurrentVersion
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>
    /// 대화형 업데이트 점검. GUI(WinForms) 전용.
    /// 무인 모드는 <see cref="CheckSilentAsync"/>를 사용한다.
    /// </summary>
    public static async Task CheckInteractiveAsync(IWin32Window owner, string? serverBaseUrl, Action<string>? log = null, bool manual = false)
    {
        if (string.IsNullOrWhiteSpace(serverBaseUrl)) return;
        try
        {
            var info = await FetchAsync(serverBaseUrl);
            if (info is null || string.IsNullOrWhiteSpace(info.Version))
            {
                if (manual) MessageBox.Show(owner as Form, "서버에 배포된 업데이트가 없습니다.", "업데이트", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!IsNewer(info.Version, CurrentVersion))
            {
                log?.Invoke($"최신 버전입니다 (v{CurrentVersion}).");
                if (manual) MessageBox.Show(owner as Form, $"최신 버전을 사용 중입니다 (v{CurrentVersion}).", "업데이트", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Plain string equality with the marker, so only the exact rolled-back version string
            // is held back.
            if (info.Version == FailedVersion())
            {
                log?.Invoke($"v{info.Version} 은(는) 직전 적용 실패로 롤백된 버전 — 재시도 보류.");
                if (manual) MessageBox.Show(owner as Form, $"v{info.Version} 은(는) 직전 설치 시 기동에 실패해 자동 롤백된 버전입니다.\n서버가 정상 payload로 재배포하면 자동으로 다시 시도합니다.", "업데이트", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            log?.Invoke($"새 버전 v{info.Version} 발견 — 다운로드 중… ({info.Size / 1024} KB)");
            string? deltaStaging = null;
            try
            {
                deltaStaging = await TryBuildDeltaStagingAsync(serverBaseUrl, info, log);
            }
            catch (Exception dEx)
            {
                log?.Invoke("델타 실패(" + dEx.Message + ") — 전체 다운로드로 전환");
                deltaStaging = null;
            }
            // An empty string means every local file already matches the manifest, so there is
            // nothing to copy.
            if (deltaStaging == "") return;
            string? zipPath;
            if (deltaStaging == null)
            {
                zipPath = await DownloadAsync(serverBaseUrl, info);
            }
            else
            {
                // With a delta the zip is never downloaded. ApplyAndRestart below only runs when
                // deltaStaging is null.
                zipPath = null;
            }
            log?.Invoke("다운로드 완료 — 적용 대기.");
            string notes = string.IsNullOrWhiteSpace(info.Notes) ? "" : "\n\n" + info.Notes;
            string msg = $"새 버전 v{info.Version} 이(가) 있습니다. (현재 v{CurrentVersion}){notes}\n\n지금 재시작하여 적용할까요?";
            // A mandatory update offers only OK, so it is applied however the box is closed.
            var buttons = info.Mandatory ? MessageBoxButtons.OK : MessageBoxButtons.YesNo;
            var r = MessageBox.Show(owner as Form, msg, "업데이트", buttons, MessageBoxIcon.Information);
            if (info.Mandatory || r == DialogResult.Yes)
            {
                if (deltaStaging != null) ApplyStagingAndRestart(deltaStaging, info.Version, log, Relaunch.Gui);
                else ApplyAndRestart(zipPath!, info.Version, log, Relaunch.Gui);
            }
        }
        catch (Exception ex)
        {
            log?.Invoke("업데이트 확인 실패: " + ex.Message);
            if (manual) MessageBox.Show(owner as Form, "업데이트 확인 실패: " + ex.Message, "업데이트", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
    private static async Task<AppVersionDto?> FetchAsync(string serverBaseUrl)
    {
        string url = serverBaseUrl.TrimEnd('/') + "/api/ingest/app-version";
        string json = await Http.GetStringAsync(url);
        return System.Text.Json.JsonSerializer.Deserialize<AppVersionDto>(json, Json.Opts);
    }
    private static async Task<string> DownloadAsync(string serverBaseUrl, AppVersionDto info)
    {
        string tmp = Path.Combine(Path.GetTempPath(), "ParkingCaptureUpdate");
        Directory.CreateDirectory(tmp);
        // Named by version, so a second download of the same version overwrites the earlier file.
        string zipPath = Path.Combine(tmp, "update_" + info.Version + ".zip");
        using (var resp = await Http.GetAsync(serverBaseUrl.TrimEnd('/') + "/api/ingest/app-download", HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();
            using (var fs = File.Create(zipPath))
                await resp.Content.CopyToAsync(fs);
        }
        // Verified only when the server sends a hash; the case of the hex is ignored.
        if (!string.IsNullOrEmpty(info.Sha256))
        {
            using var fs = File.OpenRead(zipPath);
            var hash = await System.Security.Cryptography.SHA256.HashDataAsync(fs);
            var hex = Convert.ToHexString(hash).ToLowerInvariant();
            if (!hex.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new Exception("체크섬 불일치 — 다운로드가 손상되었습니다.");
        }
        return zipPath;
    }

    /// <summary>
    /// 델타 전송 — 서버 매니페스트를 받아 로컬 exe 디렉터리와
    /// SHA256을 대조, 변경/누락된 파일만 받아 staging을 만든다. 받은 뒤 해시 검증.
    /// 서버 엔드포인트 없음/매니페스트 실패/대용량 변경이면 null을 반환해서 호출자가 전체 다운로드로 폴백한다.
    /// 로컬 파일이 모두 같으면 빈 문자열 — 호출자는 아무 것도 안 한다.
    /// </summary>
    private static async Task<string?> TryBuildDeltaStagingAsync(string serverBaseUrl, AppVersionDto info, Action<string>? log)
    {
        string baseUrl = serverBaseUrl.TrimEnd('/');
        UpdateManifestDto? manifest;
        try
        {
            string json = await Http.GetStringAsync(baseUrl + "/api/ingest/app-manifest?version=" + Uri.EscapeDataString(info.Version));
            manifest = System.Text.Json.JsonSerializer.Deserialize<UpdateManifestDto>(json, Json.Opts);
        }
        catch { return null; }   // 엔드포인트 미배포/404/파싱 실패 → 전체
        if (manifest?.Files == null || manifest.Files.Count == 0) return null; // 매니페스트 없음 → 전체

        string appDir = AppContext.BaseDirectory.TrimEnd('\\');
        var need = new System.Collections.Generic.List<ManifestFileDto>();
        foreach (var f in manifest.Files)
        {
            // One entry without a path or hash abandons the delta in favour of the full download.
            if (string.IsNullOrEmpty(f.Path) || string.IsNullOrEmpty(f.Sha256)) return null;
            string localPath = Path.Combine(appDir, f.Path.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(localPath)) { need.Add(f); continue; }
            // Size is compared first so that files of a different length are not hashed.
            if (new FileInfo(localPath).Length != f.Size) { need.Add(f); continue; }
            var local = await Sha256FileAsync(localPath);
            if (!local.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase)) need.Add(f);
        }
        if (need.Count == 0) return ""; // 차이 없음 — 아무 것도 안 함
        long deltaBytes = 0;
        foreach (var f in need) deltaBytes += f.Size;
        // info.Size is the full package size. With 10,000 KB, more than 6,000 KB of changed files
        // means the full download.
        if (deltaBytes > info.Size * 0.6) // 델타가 전체의 60%를 넘으면 그냥 전체가 더 낫다
        {
            log?.Invoke($"[업데이트] 델타 변경분 과다({deltaBytes / 1024}KB) — 전체 다운로드로 전환");
            return null;
        }

        // staging/(변경분만)에 받는다 — ApplyStagingAndRestart를 그대로 재사용.
        string tmp = Path.Combine(Path.GetTempPath(), "ParkingCaptureUpdate");
        string staging = Path.Combine(tmp, "staging");
        // Staging is shared with ApplyAndRestart. It is wiped so that files from an earlier
        // attempt are not copied in.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);
        log?.Invoke($"[업데이트] 델타 — 변경 {need.Count}개 파일 {deltaBytes / 1024}KB 다운로드(전체 {info.Size / 1024}KB 회피)");
        foreach (var f in need)
        {
            string url = baseUrl + "/api/ingest/app-file?version=" + Uri.EscapeDataString(info.Version) + "&path=" + Uri.EscapeDataString(f.Path);
            string dst = Path.Combine(staging, f.Path.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            using (var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                using (var fs = File.Create(dst))
                    await resp.Content.CopyToAsync(fs);
            }
            var got = await Sha256FileAsync(dst);
            // Throwing here makes both callers fall back to the full download.
            if (!got.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new Exception("델타 파일 체크섬 불일치: " + f.Path);
        }
        return staging; // ← ApplyStagingAndRestart 의 입력
    }
    private static async Task<string> Sha256FileAsync(string path)
    {
        using var fs = File.OpenRead(path);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(fs);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static bool IsNewer(string server, string current)
    {
        // If either string fails to parse, the result is not newer. Missing parts compare lower:
        // server 1.2 parses with Build -1, so it is not newer than current 1.2.0.
        return Version.TryParse(server, out var s) && Version.TryParse(current, out var c) && s > c;
    }

    /// <summary>이 PC에 ParkingCapture 서비스가 설치돼 있는지(레지스트리 HKLM 서비스 키).</summary>
    public static bool ServiceInstalled()
    {
        try
        {
            // Must name the same service as SvcName in ApplyStagingAndRestart.
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\ParkingCapture");
            return k != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// 무인 업데이트 점검.
    /// 새 버전이 있으면 확인 절차 없이 적용하고 프로세스를 종료/재기동한다.
    /// relaunch: 비서비스 환경에서 재기동할 모드(Tray면 --tray로 재기동).
    /// </summary>
    public static async Task CheckSilentAsync(string? serverBaseUrl, Action<string>? log, Relaunch relaunch)
    {
        // Skips while an earlier call is still applying. Unlike the interactive check, fetch and
        // download errors reach the caller.
        if (_applying || string.IsNullOrWhiteSpace(serverBaseUrl)) return;
        var info = await FetchAsync(serverBaseUrl);
        if (info is null || string.IsNullOrWhiteSpace(info.Version)) return;
        if (!IsNewer(info.Version, CurrentVersion)) return;
        if (info.Version == FailedVersion())
        {
            log?.Invoke($"[업데이트] v{info.Version} 은(는) 이전 적용 실패로 롤백된 버전 — 재시도 보류(서버가 payload 재배포하면 자동 해제).");
            return;
        }
        log?.Invoke($"[업데이트] 새 버전 v{info.Version} 발견 — 무인 적용 시작 ({info.Size / 1024} KB)");
        // 델타 우선, 실패하거나 해당 없으면 전체 다운로드로 폴백.
        string? staging = null;
        try { staging = await TryBuildDeltaStagingAsync(serverBaseUrl, info, log); }
        catch (Exception dEx) { log?.Invoke("[업데이트] 델타 실패(" + dEx.Message + ") — 전체 다운로드로 전환"); staging = null; }
        if (staging == "") return;
        // Set before the download so that a timer tick during a long download returns at the check
        // above.
        _applying = true; // 배치/종료 진행 중 재진입 차단
        try
        {
            if (staging != null) ApplyStagingAndRestart(staging, info.Version, log, relaunch);
            else ApplyAndRestart(await DownloadAsync(serverBaseUrl, info), info.Version, log, relaunch);
        }
        catch { _applying = false; throw; }   // 받기·체크섬·풀기 실패 → 다음 점검에서 다시
    }

    /// <summary>
    /// 직전 적용이 기동 검증 실패로 롤백됐는지 표시하는 마커(version 파일). 롤백된 버전은 재시도 루프
    /// 방지를 위해 자동 재적용하지 않는다(서버가 재배포하면 버전이 바뀌어 해제됨).
    /// </summary>
    private static string FailedMarkerPath => Path.Combine(ConfigStore.Dir, "update_failed.txt");
    /// <summary>
    /// Any read error counts as no rolled-back version.
    /// </summary>
    private static string? FailedVersion() { try { return File.Exists(FailedMarkerPath) ? File.ReadAllText(FailedMarkerPath).Trim() : null; } catch { return null; } }

    /// <summary>
    /// 다운로드한 zip을 staging에 풀고 <see cref="ApplyStagingAndRestart"/>에 위임.
    /// </summary>
    private static void ApplyAndRestart(string zipPath, string version, Action<string>? log, Relaunch relaunch)
    {
        string tmp = Path.Combine(Path.GetTempPath(), "ParkingCaptureUpdate");
        string staging = Path.Combine(tmp, "staging");
        // ExtractToDirectory does not overwrite and throws on existing files, so staging must
        // start empty.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        Directory.CreateDirectory(staging);
        System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, staging);
        ApplyStagingAndRestart(staging, version, log, relaunch);
    }

    /// <summary>
    /// staging(교체할 파일 트리) → 교체 배치 실행 → 재기동.
    /// 교체 배치는 서비스 설치 여부에 따라 "OS 서비스"(sc stop/start) 또는 "직접 실행 프로세스"(taskkill, exe 재기동)로 분기한다.
    /// 기동 검증에 실패하면 백업으로 롤백하고 실패 마커를 남긴다.
    /// </summary>
    private static void ApplyStagingAndRestart(string staging, string version, Action<string>? log, Relaunch relaunch)
    {
        var dir = AppContext.BaseDirectory.TrimEnd('\\');
        var exe = Environment.ProcessPath ?? Path.Combine(dir, "ParkingCapture.exe");
        string tmp = Path.Combine(Path.GetTempPath(), "ParkingCaptureUpdate");
        string bat = Path.Combine(tmp, "apply_update.bat");

        // 기동 검증 실패 시 되돌릴 수 있도록 덮어쓸 현재 파일을 백업
        string backup = Path.Combine(tmp, "backup");
        if (Directory.Exists(backup)) Directory.Delete(backup, true);
        Directory.CreateDirectory(backup);
        // Only files that staging will overwrite and that exist now are saved. Rollback copies
        // these back over the new ones.
        foreach (var src in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(staging, src);
            var cur = Path.Combine(dir, rel);
            if (File.Exists(cur))
            {
                var bk = Path.Combine(backup, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(bk)!);
                File.Copy(cur, bk, true);
            }
        }

        const string SvcName = "ParkingCapture";
        string failedMarker = FailedMarkerPath;
        bool svc = ServiceInstalled();

        // 서비스형이면 tray 재기동 플래그를 남긴다.
        if (svc) { try { File.WriteAllText(Path.Combine(ConfigStore.Dir, "tray_relaunch.flag"), ""); } catch { } }
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("@echo off");
        sb.AppendLine("setlocal enableextensions");
        // 1) 프로세스 정지.
        //    서비스형: sc stop 후 STOPPED까지 대기. 이어서 공통: 프로세스 강제 종료 후 사라질 때까지 대기,
        //    그 다음 staging 파일을 복사한다.
        if (svc)
        {
            sb.AppendLine($"sc stop \"{SvcName}\" >nul 2>&1");
            sb.AppendLine(":waitstop");
            sb.AppendLine($"sc query \"{SvcName}\" | find \"STOPPED\" >nul");
            sb.AppendLine("if errorlevel 1 ( timeout /t 1 /nobreak >nul & goto waitstop )");
        }
        // Kills every ParkingCapture.exe, including this one and a tray. The loop then waits until
        // none remain, because the files stay locked while any of them runs.
        sb.AppendLine($"taskkill /IM ParkingCapture.exe /F >nul 2>&1");
        sb.AppendLine(":waitproc");
        sb.AppendLine("tasklist /FI \"IMAGENAME eq ParkingCapture.exe\" | find /I \"ParkingCapture.exe\" >nul");
        sb.AppendLine("if not errorlevel 1 ( timeout /t 1 /nobreak >nul & goto waitproc )");
        // /I with the trailing backslash makes xcopy treat the target as a folder without asking.
        sb.AppendLine($"xcopy /E /Y /I \"{staging}\\*\" \"{dir}\\\" >nul");
        // 2) 기동 검증 — 서비스형: sc start 후 최대 ~60s(30×2s) RUNNING 상태를 폴링. 실패 시 백업으로 롤백 후 재기동.
        //    직접실행형: 8s 지연 후 프로세스 생존 확인, 실패 시 백업으로 롤백 후 재기동.
        if (svc)
        {
            sb.AppendLine($"sc start \"{SvcName}\" >nul 2>&1");
            sb.AppendLine("set \"HEALTHY=\"");
            // 30 tries, 2 s apart: about 60 s for the service to reach RUNNING.
            sb.AppendLine("for /L %%i in (1,1,30) do (");
            sb.AppendLine($"  sc query \"{SvcName}\" | find \"RUNNING\" >nul && ( set \"HEALTHY=1\" & goto :svcdone )");
            sb.AppendLine("  timeout /t 2 /nobreak >nul");
            sb.AppendLine(")");
            sb.AppendLine(":svcdone");
            sb.AppendLine("if not defined HEALTHY (");
            sb.AppendLine($"  sc stop \"{SvcName}\" >nul 2>&1");
            sb.AppendLine("  :rwaitstop");
            sb.AppendLine($"  sc query \"{SvcName}\" | find \"STOPPED\" >nul");
            sb.AppendLine("  if errorlevel 1 ( timeout /t 1 /nobreak >nul & goto rwaitstop )");
            sb.AppendLine("  taskkill /IM ParkingCapture.exe /F >nul 2>&1");
            sb.AppendLine($"  xcopy /E /Y /I \"{backup}\\*\" \"{dir}\\\" >nul");
            // Putting the redirection first keeps a trailing space out of the marker;
            // FailedVersion trims it anyway.
            sb.AppendLine($"  > \"{failedMarker}\" echo {version}");
            sb.AppendLine($"  sc start \"{SvcName}\" >nul 2>&1");
            sb.AppendLine(")");
            // 위 블록 안 goto 뒤엔 블록 밖처럼 한 줄씩 실행된다 — else 대신 따로 검사해야 방금 남긴 실패 표시가 지워지지 않는다
            sb.AppendLine($"if defined HEALTHY if exist \"{failedMarker}\" del \"{failedMarker}\" >nul 2>&1");
        }
        else
        {
            // tray 재기동: 원본이 --tray 였으면 배치도 --tray 로 재기동(트레이→일반 전환 방지).
            string trayArg = relaunch == Relaunch.Tray ? " --tray" : "";
            // start takes its first quoted argument as a window title, hence the empty one before
            // the exe path.
            sb.AppendLine($"start \"\" \"{exe}\"{trayArg}");
            sb.AppendLine("timeout /t 8 /nobreak >nul");
            // Any ParkingCapture.exe still alive after 8 s counts as a good start.
            sb.AppendLine("tasklist /FI \"IMAGENAME eq ParkingCapture.exe\" | find /I \"ParkingCapture.exe\" >nul");
            sb.AppendLine("if errorlevel 1 (");
            sb.AppendLine($"  xcopy /E /Y /I \"{backup}\\*\" \"{dir}\\\" >nul");
            sb.AppendLine($"  > \"{failedMarker}\" echo {version}");
            sb.AppendLine($"  start \"\" \"{exe}\"{trayArg}");
            sb.AppendLine(") else (");
            sb.AppendLine($"  if exist \"{failedMarker}\" del \"{failedMarker}\" >nul 2>&1");
            sb.AppendLine(")");
        }
        sb.AppendLine("timeout /t 2 /nobreak >nul");
        sb.AppendLine($"rmdir /S /Q \"{staging}\" >nul 2>&1");
        sb.AppendLine($"rmdir /S /Q \"{backup}\" >nul 2>&1");
        // As its last line, the batch deletes itself.
        sb.AppendLine("del \"%~f0\"");
        System.IO.File.WriteAllText(bat, sb.ToString(), System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage));   // cmd는 OEM 코드 페이지로 읽음

        bool interactive = Environment.UserInteractive;
        // A non-interactive run, such as the service, starts the batch with its own rights and no
        // prompt.
        bool requestAdmin = interactive && !IsElevated(); // 대화형이고 관리자 권한이 없으면 UAC 승격 요청
        var psi = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c \"" + bat + "\"")
        {
            WorkingDirectory = tmp
        };
        if (requestAdmin)
        {
            // The runas verb needs shell execute, which ignores CreateNoWindow, so the window is
            // hidden through WindowStyle instead.
            psi.UseShellExecute = true;
            psi.Verb = "runas";
            psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
        }
        else
        {
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
        }
        // 배치를 띄우고, 실패하면 로그/안내 후 적용을 보류한다.
        try { System.Diagnostics.Process.Start(psi); }
        catch (Exception ex)
        {
            // Cleared so that the next check tries again.
            _applying = false;
            log?.Invoke("[업데이트] 적용 실행 실패(관리자 권한 취소?): " + ex.Message);
            if (interactive)
                MessageBox.Show("업데이트 적용에는 관리자 권한이 필요합니다.\n권한 요청이 취소되어 지금은 적용하지 못했습니다.\n\n백그라운드 서비스가 이후(최대 3시간 내) 자동으로 적용합니다.", "업데이트", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        log?.Invoke("[업데이트] 적용 배치 실행 — 교체 후 기동 검증, 실패 시 이전 버전으로 자동 롤백합니다.");
        // Application.Exit only closes the forms; Environment.Exit ends the process at once so the
        // batch's wait loop can finish. A non-interactive process is left for the batch to stop.
        if (interactive)
        {
            System.Windows.Forms.Application.Exit();
            Environment.Exit(0);
        }
    }

    private static bool IsElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            // Any failure counts as not elevated, so an interactive run asks for UAC.
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    public enum Relaunch { Gui, Tray }
}
