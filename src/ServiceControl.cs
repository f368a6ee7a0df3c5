using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ParkingCapture;

/// <summary>
/// Windows 서비스 "ParkingCapture"(이 exe --service) 설치·시작·중지·제거·상태 — sc.exe로 제어.
/// 실패하면 sc 출력으로 예외를 던져 호출부(관리 화면 로그)가 이유를 보여 준다.
/// </summary>
public static class ServiceControl
{
    public enum SvcState { NotInstalled, Running, Stopped, Pending, Unknown }

    private const string Name = ServiceHost.ServiceName;

    /// <summary>sc query의 "STATE : 4  RUNNING" 줄로 상태 판정. 미설치(1060)면 NotInstalled, sc 실행 불가면 Unknown.</summary>
    public static SvcState Status()
    {
        try
        {
            var (code, output) = Sc($"query {Name}");
            if (IsNotInstalled(code, output)) return SvcState.NotInstalled;
            var m = Regex.Match(output, @"STATE\s*:\s*(\d+)");
            if (!m.Success) return SvcState.Unknown;
            return m.Groups[1].Value switch
            {
                "1" => SvcState.Stopped,
                "4" => SvcState.Running,
                "2" or "3" or "5" or "6" => SvcState.Pending,   // START/STOP/CONTINUE/PAUSE_PENDING
                _ => SvcState.Unknown,
            };
        }
        catch { return SvcState.Unknown; }
    }

    /// <summary>자동 시작 서비스로 등록(binPath = "exe" --service).</summary>
    public static void Install()
    {
        // sc.exe needs a space after "binPath=" and "start=". The exe path is wrapped in escaped
        // quotes so a path with spaces stays one token ahead of --service.
        Run($"create {Name} binPath= \"\\\"{TrayLauncher.ExePath}\\\" --service\" start= auto");
        try { Sc($"description {Name} \"그린주차 현장 캡처 서비스 — 카메라 촬영·판독·업로드\""); } catch { /* 설명은 선택 */ }
    }

    public static void Start() => Run($"start {Name}");

    public static void Stop() => Run($"stop {Name}");

    /// <summary>실행 중이면 중지(대기 최대 20초) 후 삭제.</summary>
    public static void Uninstall()
    {
        if (Status() is SvcState.Running or SvcState.Pending)
        {
            try { Sc($"stop {Name}"); } catch { }
            // Polls at most 40 × 500 ms = 20 s. The delete below runs even if the service is still
            // stopping.
            for (int i = 0; i < 40 && Status() is SvcState.Running or SvcState.Pending; i++) Thread.Sleep(500);
        }
        Run($"delete {Name}");
    }

    /// <summary>
    /// Error 1060 is accepted either as the exit code or inside the text, alongside the English
    /// "does not exist" message.
    /// </summary>
    private static bool IsNotInstalled(int code, string output) =>
        code == 1060 || output.Contains("1060") || output.IndexOf("does not exist", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>sc 실행, 실패(종료 코드 ≠ 0)면 출력 내용으로 예외.</summary>
    private static void Run(string args)
    {
        var (code, output) = Sc(args);
        if (code != 0)
            throw new InvalidOperationException(IsNotInstalled(code, output) ? "서비스가 설치되어 있지 않습니다."
                : $"sc {args.Split(' ')[0]} 실패({code}): " + string.Join(" ", output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim())));
    }

    private static (int code, string output) Sc(string args)
    {
        var psi = new ProcessStartInfo("sc", args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("sc 실행 실패");
        // stderr is drained asynchronously while stdout is read, so a full pipe on either side
        // cannot block sc. The output is stdout followed by stderr.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd() + err.Result;
        // Reached only after both streams hit EOF. The 15 s limit covers sc lingering after
        // closing its pipes.
        if (!p.WaitForExit(15_000)) { try { p.Kill(); } catch { } throw new TimeoutException("sc 응답 없음"); }
        return (p.ExitCode, output);
    }
}
