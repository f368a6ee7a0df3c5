/*
 * Keeps one JSON settings file that the service and the GUI both read, in a directory chosen once
 * when the type loads, with a fallback to the per-user folder when the common one fails. Load
 * deserializes the file, upgrades old camera entries in place and writes them back; Save
 * overwrites the whole file. A flag file in the same directory marks a running GUI capture and
 * goes stale twelve seconds after the last Touch. Device control restarts the machine, or removes
 * the service and schedules deletion of the app folder once this process has exited.
 */
using System.Text.Json;

namespace ParkingCapture;

public static class ConfigStore
{
    // 서비스(SYSTEM, 세션0)와 GUI(설치자 계정)가 같은 설정을 봐야 합니다.
    // %ProgramData%를 우선하고, 쓸 수 없으면 LocalApplicationData를 씁니다.
    public static readonly string Dir = ResolveDir();
    /// <summary>
    /// Any exception from creating, opening or probing the common folder selects
    /// LocalApplicationData instead; the fallback itself has no catch, so a failure there escapes
    /// the static initializer.
    /// </summary>
    private static string ResolveDir()
    {
        string pd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ParkingCapture");
        try
        {
            Directory.CreateDirectory(pd);
            // 기존 config.json이 있으면 읽기/쓰기로 열리는지만 확인
            string probe2 = Path.Combine(pd, "config.json");
            // Opening the existing file for ReadWrite tests write access without changing it, so
            // no probe file is written in this case.
            if (File.Exists(probe2)) { using var _f = File.Open(probe2, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite); return pd; }
            string probe = Path.Combine(pd, ".probe");
            // Writing and then deleting a scratch file checks that new files can be created in the
            // directory.
            File.WriteAllText(probe, "x"); File.Delete(probe);
            return pd;
        }
        catch
        {
            string ld = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ParkingCapture");
            Directory.CreateDirectory(ld);
            return ld;
        }
    }
    /// <summary>
    /// Static initializers run in textual order, so this must stay below Dir or it would combine a
    /// null path.
    /// </summary>
    private static readonly string FilePath = Path.Combine(Dir, "config.json");

    public static AppConfig Load()
    {
        try
        {
            // A missing file, a JSON literal null, or any exception below all yield a default
            // config.
            if (!File.Exists(FilePath)) return new AppConfig();
            string json = File.ReadAllText(FilePath);
            var cfg = JsonSerializer.Deserialize<AppConfig>(json, Json.Opts) ?? new AppConfig();
            // The file is written back only when at least one camera changed; if that Save throws,
            // the catch discards the loaded config and defaults are returned.
            if (MigrateLegacy(json, cfg)) Save(cfg);
            return cfg;
        }
        catch { }
        return new AppConfig();
    }

    // RtspEnabled/FtpEnabled 프로퍼티가 없는 옛 파일은 Source로 복원:
    //   Source=="rtsp" → RtspEnabled, Source=="ftp" → FtpEnabled.
    private static bool MigrateLegacy(string json, AppConfig cfg)
    {
        if (cfg.Cameras == null) return false;   // 카메라 목록 없는 config도 정상
        bool migrated = false;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!TryGetProp(doc.RootElement, "Cameras", out var camsEl) || camsEl.ValueKind != JsonValueKind.Array) return false;
            int i = 0;
            // Array elements are paired with the deserialized cameras by index; any extra elements
            // are ignored.
            foreach (var c in camsEl.EnumerateArray())
            {
                if (i >= cfg.Cameras.Count) break;
                var cc = cfg.Cameras[i++];
                // If either new property is present, the whole entry is skipped, including the
                // CameraId step.
                if (TryGetProp(c, "RtspEnabled", out _) || TryGetProp(c, "FtpEnabled", out _)) continue;   // 이미 새 모델
                string src = GetStr(c, "Source");
                if (src == "rtsp") { cc.RtspEnabled = true; migrated = true; }
                else if (src == "ftp") { cc.FtpEnabled = true; migrated = true; }
                // CameraId 기본값 복원(FtpUser가 양의 숫자면 그 값으로)
                if (cc.CameraId <= 0 && long.TryParse(GetStr(c, "FtpUser"), out long fid) && fid > 0)
                { cc.CameraId = fid; migrated = true; }
            }
        }
        catch { }
        return migrated;
    }

    // 정규 키를 먼저 보고 없으면 첫 글자를 소문자로 바꾼 키를 찾는다.
    private static bool TryGetProp(JsonElement el, string name, out JsonElement val)
    {
        if (el.ValueKind == JsonValueKind.Object)
        {
            if (el.TryGetProperty(name, out val)) return true;
            // Example: "Cameras" also matches "cameras"; an empty name would throw here.
            string alt = char.ToLowerInvariant(name[0]) + name[1..];
            if (el.TryGetProperty(alt, out val)) return true;
        }
        val = default;
        return false;
    }

    /// <summary>
    /// Returns null when the property is missing or is not a JSON string, such as a number.
    /// </summary>
    private static string GetStr(JsonElement el, string name)
        => TryGetProp(el, name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public static void Save(AppConfig cfg)
    {
        Directory.CreateDirectory(Dir);
        // Replaces the entire file with no merge; unlike Load, errors reach the caller.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(cfg, Json.Opts));
    }

    internal static void GrantUsersModify(string path)   // GUI 플래그(GuiCapturing) 쓰기용. config.json은 SYSTEM 서비스가 따르므로 Users 쓰기를 주지 않음
    {
        try
        {
            var fi = new FileInfo(path); var acl = fi.GetAccessControl();
            var users = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);
            // Adds an Allow Modify rule for the built-in Users group; any failure is silently
            // ignored.
            acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(users, System.Security.AccessControl.FileSystemRights.Modify, System.Security.AccessControl.AccessControlType.Allow));
            fi.SetAccessControl(acl);
        }
        catch { }
    }
}

// 실행 중 캡처 상태 플래그(config 동기화와 별개)
public static class GuiCaptureFlag
{
    // ConfigStore와 같은 디렉터리에 두는 플래그 파일
    private static readonly string Path = System.IO.Path.Combine(ConfigStore.Dir, "gui_capturing.flag");
    private const int FreshSeconds = 12;   // Touch가 끊기면 12초 뒤 자동 무효
    public static void Touch()
    { try { File.WriteAllText(Path, DateTime.UtcNow.Ticks.ToString()); ConfigStore.GrantUsersModify(Path); } catch { } }  // 에디터(사용자)도 Clear/읽기 — 같이 명시
    public static void Clear() { try { if (File.Exists(Path)) File.Delete(Path); } catch { } }
    /// <summary>
    /// Freshness comes from the file's last-write time, not from the ticks written into it; a
    /// missing file or any error reads as inactive.
    /// </summary>
    public static bool IsActive()
    { try { return File.Exists(Path) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(Path)).TotalSeconds < FreshSeconds; } catch { return false; } }
}

public static class DeviceControl
{
    /// <summary>
    /// Example: the default 10 makes Windows reboot ten seconds after this call.
    /// </summary>
    public static void RestartComputer(int delaySec = 10) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("shutdown", $"/r /t {delaySec} /c \"주차 원격제어: 컴퓨터 재시작\"") { CreateNoWindow = true, UseShellExecute = false });

    // 원격 언인스톨 ─ 서비스를 지우고, 이 프로세스가 끝난 뒤 앱 폴더를 지우는 배치를 띄운 다음 종료합니다.
    public static void Uninstall(Action<string> log = null)
    {
        try { ServiceControl.Uninstall(); } catch { }   // 서비스 중지+삭제
        string appDir = AppContext.BaseDirectory.TrimEnd('\\');
        int pid = Environment.ProcessId;
        string work = Path.Combine(Path.GetTempPath(), "ParkingCaptureUninstall");
        Directory.CreateDirectory(work);
        string batPath = Path.Combine(work, "uninstall.bat");
        // 본체가 파일 잠금을 풀 때까지 기다렸다가(tasklist) 지운다
        string script =
            "@echo off\n" +
            ":waitloop\n" +
            $"tasklist /FI \"PID eq {pid}\" 2>nul | find \"{pid}\" >nul\n" +
            "if not errorlevel 1 (\n" +
            "  timeout /t 1 /nobreak >nul\n" +
            "  goto waitloop\n" +
            ")\n" +
            "sc stop ParkingCapture >nul 2>&1\n" +
            "sc delete ParkingCapture >nul 2>&1\n" +
            $"rmdir /S /Q \"{appDir}\" >nul 2>&1\n" +
            "del \"%~f0\"\n";
        File.WriteAllText(batPath, script, System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage));   // cmd는 OEM 코드 페이지로 읽음
        // The batch checks every second whether this PID is still listed, then stops and deletes
        // the service, removes the app folder and deletes itself.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c \"" + batPath + "\"")
        { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = work });
        log?.Invoke("원격 언인스톨을 실행합니다 — 앱을 종료합니다.");
        // Exits right after starting the batch; the batch waits for this PID to disappear before
        // it deletes anything.
        Environment.Exit(0);   // 남은 스레드까지 확실히 종료
    }
}
